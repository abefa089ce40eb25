/*
 * Deleting sales contract change orders resets the change flag on each referenced contract and its
 * entries, then removes the saved version rows for the deleted versions. OnPreparePropertys
 * requests the id and version fields that EndOperationTransaction reads from each data entity.
 * Flags are updated one contract at a time inside the loop, while version keys are gathered across
 * all entities and removed in one batch delete by ClearSoChangeVersionData afterwards.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using System.ComponentModel;
using Kingdee.K3.Core.SCM.PUR;
using Kingdee.BOS;
using Kingdee.BOS.Util;

namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.XContract
{
    /// <summary>
    /// 销售合同变更单删除服务插件
    /// </summary>
    [Description("销售合同变更单删除服务插件")]
    public class Delete : AbstractContractXOprerationServicePlugIn
    {
        public override void OnPreparePropertys(PreparePropertysEventArgs e)
        {
            // These keys keep the master id, entry id and version values loaded for
            // EndOperationTransaction.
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
            // Collects entry ids for one change order at a time and is cleared after each flag
            // update.
            List<long> xc_lstEntryId = new List<long>();
            long entryId = 0;
            string versionNo = "";
            long masterId = 0;
            // Master id and version pairs for every deleted change order, removed together once
            // the loop ends.
            List<KeyValuePair<long, string>> listFIdEntryId = new List<KeyValuePair<long, string>>();
            foreach (DynamicObject dataEntity in e.DataEntitys)
            {

                versionNo = Convert.ToString(dataEntity["VersionNo"]);
                masterId = Convert.ToInt64(dataEntity["PKIDX"]);
                listFIdEntryId.Add(new KeyValuePair<long, string>(masterId, versionNo));
                // Version "001" is the first change, so the "000" original snapshot of the same
                // contract is deleted as well.
                if (StringUtils.EqualsIgnoreCase(versionNo, "001"))
                {
                    listFIdEntryId.Add(new KeyValuePair<long, string>(masterId, "000"));
                }

                DynamicObjectCollection entryColl = dataEntity["FCRMContractEntry"] as DynamicObjectCollection;
                foreach (DynamicObject entry in entryColl)
                {
                    entryId = Convert.ToInt64(entry["PKIdX"]);
                    // Zero ids and duplicates are skipped, so each positive entry id is passed
                    // only once.
                    if (entryId > 0 && !xc_lstEntryId.Contains(entryId))
                    {
                        xc_lstEntryId.Add(entryId);
                    }
                }

                // "001" parses to 1 and gives UnChange; "002" parses to 2 and gives Changed.
                PurchaseOrderChangeFlagEnum.ChangeFlag
                version = Convert.ToInt32(versionNo) > 1 ? PurchaseOrderChangeFlagEnum.ChangeFlag.Changed : PurchaseOrderChangeFlagEnum.ChangeFlag.UnChange;
                ChangeOrderBillChangeFlag(masterId, xc_lstEntryId, version);
                xc_lstEntryId.Clear();
            }
            // Runs once with all collected pairs after every contract has been flagged.
            ClearSoChangeVersionData(this.Context, listFIdEntryId);
        }

        /// <summary> 
        /// 清楚合同单的所有子版 和 当前版
        /// </summary>
        /// <param name="ctx"></param>
        /// <param name="lstFidVersion"></param>
        public void ClearSoChangeVersionData(Context ctx, List<KeyValuePair<long, string>> lstFidVersion)
        {
            // A null or empty list ends the method without a database call.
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

            // Each table row matches one FOldFId and FVersion pair; rows (100, "001") and (100,
            // "000") remove both version rows of contract 100.
            BatchSqlParam sqlParam = new BatchSqlParam("T_SCM_BILLCHANGEVERSIONS", dtEntryIds);
            sqlParam.TableAliases = "t1";
            sqlParam.AddWhereExpression("f1", KDDbType.Int64, "FOldFId", "t1");
            sqlParam.AddWhereExpression("f2", KDDbType.String, "FVersion", "t1");

            Kingdee.BOS.App.Data.DBUtils.BatchDelete(ctx, sqlParam);
        }
    }
}
