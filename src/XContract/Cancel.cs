/*
 * Voiding sales contract change orders resets the change flag on each referenced contract and its
 * entries, clears the stored bill numbers of the change orders through the contract service, and
 * then deletes the saved version rows for the voided versions. OnPreparePropertys requests the id
 * and version fields that EndOperationTransaction reads from every data entity. Version keys from
 * all entities are collected during the loop and removed together in one batch delete by
 * ClearSoChangeVersionData after it.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using System.ComponentModel;
using Kingdee.K3.Core.SCM.PUR;
using Kingdee.K3.CRM.Contracts;
using Kingdee.K3.CRM.Core;
using Kingdee.BOS;
using Kingdee.BOS.Util;

namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.XContract
{
    /// <summary>
    /// 销售合同变更单作废服务插件
    /// </summary>

    [Description("销售合同变更单作废服务插件")]
    public class Cancel : AbstractContractXOprerationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // Requesting these fields keeps the master id, entry id and version values loaded on
            // the entities handed to EndOperationTransaction.
            e.FieldKeys.Add("FPKIdX");
            e.FieldKeys.Add("FPKIdX_H");
            e.FieldKeys.Add("FVersionNo");
        }

        /// <summary>
        /// 在操作提交完成之后
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // Holds entry ids for the current change order only; it is cleared after each
            // ChangeOrderBillChangeFlag call, so ids never carry over to the next contract.
            List<long> xc_lstEntryId = new List<long>();
            long entryId = 0;
            string versionNo = "";
            long masterId = 0;
            // Pairs of contract master id and version number, gathered for every voided change
            // order and deleted together after the loop.
            List<KeyValuePair<long, string>> listFIdEntryId = new List<KeyValuePair<long, string>>();
            // Maps change order id to bill number; the Id check below keeps a single entry per
            // change order.
            Dictionary<long, string> changeOrderNos = new Dictionary<long, string>();
            foreach (DynamicObject dataEntity in e.DataEntitys)
            {
                versionNo = Convert.ToString(dataEntity["VersionNo"]);
                masterId = Convert.ToInt64(dataEntity["PKIDX"]);
                listFIdEntryId.Add(new KeyValuePair<long, string>(masterId, versionNo));

                // Version "001" is the first change, so the original "000" snapshot is listed as
                // well.
                if (StringUtils.EqualsIgnoreCase(versionNo, "001"))
                {
                    listFIdEntryId.Add(new KeyValuePair<long, string>(masterId, "000"));
                }

                DynamicObjectCollection entryColl = dataEntity["FCRMContractEntry"] as DynamicObjectCollection;
                // Zero ids and repeats are skipped, so each positive entry id is passed to the
                // flag update once.
                foreach (DynamicObject entry in entryColl)
                {
                    entryId = Convert.ToInt64(entry["PKIdX"]);
                    if (entryId > 0 && !xc_lstEntryId.Contains(entryId))
                    {
                        xc_lstEntryId.Add(entryId);
                    }
                }

                // The version text is parsed as a number: "001" gives 1 and yields UnChange, while
                // "002" gives 2 and yields Changed.
                PurchaseOrderChangeFlagEnum.ChangeFlag version = Convert.ToInt32(versionNo) > 1 ? PurchaseOrderChangeFlagEnum.ChangeFlag.Changed : PurchaseOrderChangeFlagEnum.ChangeFlag.UnChange;
                ChangeOrderBillChangeFlag(masterId, xc_lstEntryId, version);
                xc_lstEntryId.Clear();

                string orderNo = Convert.ToString(dataEntity["BillNo"]);
                long fid = Convert.ToInt64(dataEntity["Id"]);

                if (!changeOrderNos.ContainsKey(fid))
                {
                    changeOrderNos.Add(fid, orderNo);
                }
                
                    //订单变更后，变更前订单编号清空
                IContractService contractService = Contracts.ServiceFactory.GetContractService(this.Context);
                // This runs on every pass with all bill numbers collected so far, so change orders
                // from earlier passes are sent again on later ones.
                contractService.BatchUpdateXContractNo(this.Context, changeOrderNos);
                
            }
            // Runs once after the loop with every collected pair, including the extra "000" pair
            // added for first changes.
            ClearSoChangeVersionData(this.Context, listFIdEntryId);
        }
        /// <summary>
        /// 清楚合同单的所有子版 和 当前版
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lstFidVersion"></param>
        public void ClearSoChangeVersionData(Context ctx, List<KeyValuePair<long, string>> lstFidVersion)
        {
            // Null or empty input returns before any table is built or the database is touched.
            if (lstFidVersion == null || lstFidVersion.Count == 0)
            {
                return;
            }

            System.Data.DataTable dtEntryIds = new System.Data.DataTable();
            dtEntryIds.Columns.Add("f1");
            dtEntryIds.Columns.Add("f2");

            System.Data.DataRow dr;
            foreach (KeyValuePair<long, string> kvp in lstFidVersion)
            {
                dr = dtEntryIds.NewRow();
                dr["f1"] = kvp.Key;
                dr["f2"] = kvp.Value;
                dtEntryIds.Rows.Add(dr);
            }

            // Each row becomes one match on FOldFId and FVersion in T_SCM_BILLCHANGEVERSIONS; for
            // example, rows (100, "001") and (100, "000") delete both version rows of contract 100
            // and leave its other versions alone.
            BatchSqlParam sqlParam = new BatchSqlParam("T_SCM_BILLCHANGEVERSIONS", dtEntryIds);
            sqlParam.TableAliases = "t1";
            sqlParam.AddWhereExpression("f1", KDDbType.Int64, "FOldFId", "t1");
            sqlParam.AddWhereExpression("f2", KDDbType.String, "FVersion", "t1");

            Kingdee.BOS.App.Data.DBUtils.BatchDelete(ctx, sqlParam);
        }
    }
}
