/*
 * Saving a sales contract change order marks the referenced contract and its entries as changing,
 * unless the change order is in status "C", and writes version snapshots of the contract.
 * BeginOperationTransaction records each entity's document status before the save so
 * EndOperationTransaction can tell a first save from a later one. For every entity the contract is
 * reloaded by PKIDX and handed, with the change order and the tax-mix system parameter, to a
 * ContractChangeHandler. DoOrderChangeVersionDataSave then passes one or two OrderVersion
 * snapshots to the contract service.
 */
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using System;
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using System.ComponentModel;
using Kingdee.K3.Core.SCM.PUR;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS;
using Kingdee.K3.CRM.Core;
using Kingdee.K3.CRM.Entity;
using Kingdee.K3.CRM.Contracts;
using Kingdee.BOS.Contracts;
using Kingdee.BOS.App;
using Kingdee.BOS.Util;

namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.XContract
{
    /// <summary>
    /// 销售合同变更单保存服务插件
    /// </summary>
    [Description("销售合同变更单保存服务插件")]
    public class Save : AbstractContractXOprerationServicePlugIn
    {
        /// <summary>
        /// 保存前的单据状态（按单据）
        /// </summary>
        private Dictionary<DynamicObject, string> _previousStatus = new Dictionary<DynamicObject, string>();
        /// <summary>
        /// 在操作事务开始时，记录保存前的单据状态
        /// </summary>
        /// <param name="e"></param>
        public override void BeginOperationTransaction(BeginOperationTransactionArgs e)
        {
            base.BeginOperationTransaction(e);
            foreach (DynamicObject dataEntity in e.DataEntitys)
            {
                // Keyed by the data entity so EndOperationTransaction can read the status held
                // before this save.
                _previousStatus[dataEntity] = Convert.ToString(dataEntity["FDocumentStatus"]);
            }
        }
        /// <summary>
        /// 在操作提交完成之后
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            // A null or empty entity set returns before any flag or version work.
            if (null == e.DataEntitys || !e.DataEntitys.Any())
            {
                return;
            }
            foreach (DynamicObject dataEntity in e.DataEntitys)
            {

                List<long> xc_lstEntryId = new List<long>();
                long entryId = 0;
                long masterId = 0;
                // Entities in status "C" are left out of the flag update; all others mark their
                // contract as changing.
                if (!Convert.ToString(dataEntity["FDocumentStatus"]).Equals("C"))
                {
                    masterId = Convert.ToInt64(dataEntity["PKIDX"]);

                    DynamicObjectCollection entryColl = dataEntity["FCRMContractEntry"] as DynamicObjectCollection;
                    foreach (DynamicObject entry in entryColl)
                    {
                        entryId = Convert.ToInt64(entry["PKIdX"]);
                        // Zero ids and duplicates are skipped, so each positive entry id is passed
                        // once.
                        if (entryId > 0 && !xc_lstEntryId.Contains(entryId))
                        {
                            xc_lstEntryId.Add(entryId);
                        }
                    }

                    // Each contract is flagged with its own change order's entry ids.
                    ChangeOrderBillChangeFlag(masterId, xc_lstEntryId, PurchaseOrderChangeFlagEnum.ChangeFlag.Changing);
                }
            }

            //生效合同明细及总表逻辑暂时相同，都存入版本表，变更前保存单据信息，变更后保存单据信息
            bool isUseTaxCombination = false;
            // Read once for the whole batch; when the service returns null the flag stays false.
            object obj = BOS.App.ServiceHelper.GetService<ISystemParameterService>().GetParamter(this.Context, -1, -1, "EnalbeTaxMixSystemParameter", "ENABLEDTAXMIX", 0);
            if (obj != null)
            {
                isUseTaxCombination = Convert.ToBoolean(obj);
            }

            long mid = 0;
            foreach (var dataEntity in e.DataEntitys)
            {
                mid = Convert.ToInt64(dataEntity["PKIDX"]);
                ContractChangeHandler changeHandler = new ContractChangeHandler(this.Context);
                // The contract form metadata is loaded on each pass and supplies both the business
                // info and the object type used to reload the contract.
                var formMetadata = (FormMetadata)BOS.App.ServiceHelper.GetService<IMetaDataService>().Load(this.Context, "CRM_Contract");
                changeHandler.orderBusinessInfo = formMetadata.BusinessInfo;

                //获取变更单变更前数据
                DynamicObject[] beforeChangeSOColl = BOS.App.ServiceHelper.GetService<IViewService>().Load(this.Context, new object[] { mid }, formMetadata.BusinessInfo.GetDynamicObjectType());
                // When no contract exists for the master id, no snapshot is written for that
                // change order.
                if (beforeChangeSOColl == null || beforeChangeSOColl.Count() < 1)
                {
                    continue;    //没找到合同，跳过
                }

                // Fields listed under this option variable are handed to the handler as
                // LstNotFields; when the variable is not set the list is empty.
                changeHandler.LstNotFields = this.Option.GetVariableValue<List<string>>("TakeEffectNotWriteBackFields", new List<string>());
                // BaseOrderData is a copy of the loaded contract, while the uncopied object is
                // what DoOrderChangeVersionDataSave receives as beforeChangeSO.
                changeHandler.BaseOrderData = ObjectUtils.CreateCopy(beforeChangeSOColl[0]) as DynamicObject;
                changeHandler.changeOrderData = dataEntity;
                //是否启用税组合进行同步
                changeHandler.para_IsUseTaxCombination = isUseTaxCombination;
                changeHandler.SetCommonVarValue();
                changeHandler.SetNewDataFromOriginalData(changeHandler.BaseOrderData, changeHandler.changeOrderData, true, changeHandler.LstNotFields);//变更后更新至变更单中的合同数据
                // First save means the entity did not come from the database, or it did and its
                // status moved from "Z" before the save to "A" now; the status lookup only runs in
                // the second case, and it needs an entry recorded in BeginOperationTransaction.
                bool isFirstNewSave = dataEntity.DataEntityState.FromDatabase == false || dataEntity.DataEntityState.FromDatabase == true && _previousStatus[dataEntity] == "Z" && Convert.ToString(dataEntity["FDocumentStatus"]) == "A";//是否为首次新增保存
                DoOrderChangeVersionDataSave(changeHandler, beforeChangeSOColl[0], isFirstNewSave);

            }
        }

        /// <summary>
        /// 销售合同版本数据保存业务逻辑
        /// </summary>
        /// <param name="changeHandler"></param>
        private void DoOrderChangeVersionDataSave(ContractChangeHandler changeHandler, DynamicObject beforeChangeSO, bool isFirstNewSave)
        {
            // A null handler ends the method with nothing saved.
            if (changeHandler == null)
            {
                return;
            }

            IContractService contractService = Contracts.ServiceFactory.GetContractService(this.Context);
            List<OrderVersion> lstOrderVersion = new List<OrderVersion>();

            //合同单变更前首次保存
            if (isFirstNewSave && Convert.ToString(beforeChangeSO["VERSIONNO"]).Equals("000"))
            {
                // Only reached on a first save while the contract is still at version "000"; the
                // original contract is snapshotted with flag "C" unless the service reports one
                // already stored.
                long orderId = Convert.ToInt64(beforeChangeSO["Id"]);
                bool hasOrderOriginalVersionData = contractService.CheckIsHasSaveContractOriginalVersion(this.Context, orderId);
                //系统中还没有存储过此合同原始单据数据
                if (hasOrderOriginalVersionData == false)
                {
                    OrderVersion orderVersion = changeHandler.SetOrderVersionObjectForSave(changeHandler.orderBusinessInfo, beforeChangeSO, "C");
                    lstOrderVersion.Add(orderVersion);
                }
            }
            // The change order's ISACTIVE value becomes the flag of the snapshot built from
            // BaseOrderData.
            string isActive = Convert.ToString(changeHandler.changeOrderData["ISACTIVE"]);
            OrderVersion orderVersion1 = changeHandler.SetOrderVersionObjectForSave(changeHandler.orderBusinessInfo, changeHandler.BaseOrderData, isActive);
            lstOrderVersion.Add(orderVersion1);

            // The list holds one snapshot, or two when the original contract is also being stored,
            // and isFirstNewSave is passed along with them.
            contractService.SaveOrderChangeVersionData(this.Context, lstOrderVersion, isFirstNewSave);

        }

    }
}
