/*
 * Server-side save plug-in for the sales contract form. Before the save transaction, it rebuilds
 * FContractPlan for contracts whose receipt condition has RECMETHOD 3. Rows without a material are
 * dropped, the rest are renumbered by MaterialSeq, and the last row absorbs any gap between the
 * plan total and the contract target. At the end of the transaction it copies amounts between the
 * two total column pairs of T_CRM_CONTRACTFIN, in the direction chosen by FHAVEENTRY. It also
 * registers SaveValidator, and adds a material BOM validator when the user parameter asks for it.
 */
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.DynamicForm.PlugIn;
using Kingdee.BOS.Core.DynamicForm.PlugIn.Args;
using Kingdee.BOS.Core.Metadata;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using Kingdee.K3.CRM.Entity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.ComponentModel;
using Kingdee.BOS.Contracts;

namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.Contract
{
    /// <summary>
    /// 主单首页-》销售合同 保存操作服务端插件
    /// </summary>
    [Description("销售合同 保存操作服务端插件")]
    public class Save : AbstractOperationServicePlugIn
    {
        /// <summary>
        /// 在操作事务前调用。在一个操作中仅执行一次。
        /// </summary>
        /// <param name="e"></param>
        public override void BeforeExecuteOperationTransaction(BeforeExecuteOperationTransaction e)
        {
            if (e.SelectedRows != null && e.SelectedRows.Count() > 0)
            {
                foreach (ExtendedDataEntity row in e.SelectedRows)
                {
                    // Reads the receipt condition from the first finance row, so CRM_ContractFIN
                    // is expected to hold at least one row. A missing condition leaves isOne
                    // false, and the plan is then kept exactly as entered.
                    DynamicObject obj = ((DynamicObjectCollection)row.DataEntity["CRM_ContractFIN"])[0]["FRECCONDITIONID"] as DynamicObject;
                   bool isOne= obj != null &&Convert.ToInt16(obj["RECMETHOD"]) == 3;

                    if (isOne)
                    {
                        DynamicObjectCollection dyc = row.DataEntity["FContractPlan"] as DynamicObjectCollection;
                        //调整物料序号，由于现在收款计划物料数量可修改，导致在之前已经生成收款计划但是将不删除，列表删除物料数量不变，导致合同中有重复排序
                        //重新生成序号
                        List<DynamicObject> rMateriaDel = new List<DynamicObject>();
                        //通过物料是否存在判断，将没有物料的行删掉
                        long fMaterialId = 0;
                        foreach (var item in dyc)
                        {
                            // A null or zero material ID marks a plan row for removal. Rows are
                            // collected here and removed in the next loop because this loop is
                            // still enumerating the same collection.
                            fMaterialId = item["PlanMaterialId_Id"] == null? 0: Convert.ToInt64(item["PlanMaterialId_Id"]) ;
                            if (fMaterialId == 0)
                            {
                                rMateriaDel.Add(item);
                            }
                        }

                        foreach (var item in rMateriaDel)
                        {
                            dyc.Remove(item);
                        }

                        // Sorting into a separate list before Clear keeps the rows, and they are
                        // re-added below in MaterialSeq order. OrderBy is stable, so rows sharing
                        // a MaterialSeq keep their relative order.
                        List<DynamicObject> rMaterial =dyc.OrderBy(p => Convert.ToInt32(p["MaterialSeq"])).ToList<DynamicObject>();
                        dyc.Clear();
                        int iSeq = 1;
                        decimal sumamount = 0.0m;

                        var dycT = row.DataEntity["CRM_ContractFIN"] as DynamicObjectCollection;
                        // The target comes from FBILLALLAMOUNT when FHAVEENTRY is true and from
                        // FCONTRACTAMOUNT otherwise. SaveValidator makes the same choice for its
                        // equality check.
                        bool fHaveEntry = Convert.ToBoolean(row.DataEntity["FHAVEENTRY"]);
                        //金额凑整 差异
                        decimal jsamount = 0.0m;

                        if (dycT != null && dycT.Count > 0)
                        {
                            if (fHaveEntry)
                            {
                                jsamount = Convert.ToDecimal(dycT[0]["FBILLALLAMOUNT"]);
                            }
                            else
                            {
                                jsamount = Convert.ToDecimal(dycT[0]["FCONTRACTAMOUNT"]);
                            }
                        }

                        foreach (var item in rMaterial)
                        {
                            // Seq becomes 1..n in sorted order, and iSeq ends one past the row
                            // count, so after n rows it is n+1.
                            item["Seq"] = iSeq++;
                            sumamount += Convert.ToDecimal(item["FRecAdvanceAmount"]);
                            dyc.Add(item);
                        }

                        //金额调整
                        if (iSeq - 2 >= 0)
                        {
                            // iSeq - 2 is the index of the last row and is negative only when no
                            // rows remain. Example: with a target of 1000 and three rows of
                            // 333.33, the sum is 999.99, so the last row becomes 333.33 + 1000 -
                            // 999.99 = 333.34 and the plan total equals the target.
                            dyc[iSeq - 2]["FRecAdvanceAmount"] = Convert.ToDecimal(dyc[iSeq - 2]["FRecAdvanceAmount"]) + jsamount - sumamount;
                        }

                    }
                }
                
            }

            
        }


        /// <summary>
        /// 在操作事务后调用。在一个操作中仅执行一次。
        /// </summary>
        /// <param name="e"></param>
        public override void EndOperationTransaction(EndOperationTransactionArgs e)
        {
            List<string> sqlList = new List<string>();
            foreach (var item in e.DataEntitys)
            {
                int contractID = Convert.ToInt32(item["Id"]);
                
                string sql = "";

                //合同中处理
                if (Convert.ToBoolean(item["FHAVEENTRY"]))
                {
                    // Contracts with entry lines take the bill totals as the contract amount, and
                    // the others the reverse. After save both column pairs hold the same values,
                    // in base and local currency.
                    sql = $@"UPDATE T_CRM_CONTRACTFIN SET FCONTRACTAMOUNT=FBILLALLAMOUNT,FCONTRACTAMOUNT_LC=FBILLALLAMOUNT_LC 
WHERE FID={contractID}";
                }
                else
                {
                    sql= $@"UPDATE T_CRM_CONTRACTFIN SET FBILLALLAMOUNT=FCONTRACTAMOUNT,FBILLALLAMOUNT_LC=FCONTRACTAMOUNT_LC 
WHERE FID={contractID}";
                }


                sqlList.Add(sql);
            }

            // Statements are sent through ExecuteBatch in batches of 100; nothing runs when no
            // entities were saved.
            if (sqlList.Count > 0)
            {
                //批量执行SQL
                DBUtils.ExecuteBatch(this.Context, sqlList, 100);
            }


        }

        /// <summary>
        /// 添加校验器
        /// </summary>
        /// <param name="e"></param>
        public override void OnAddValidators(AddValidatorsEventArgs e)
        {
            // Keyed to FBillHead, so Validate receives one ExtendedDataEntity per contract being
            // saved.
            SaveValidator validator = new SaveValidator();
            validator.AlwaysValidate = true;
            validator.EntityKey = "FBillHead";
            e.Validators.Add(validator);

            #region 物料是否录入BOM校验-低代码
            // 获取元数据
            IMetaDataService metaDataService = ServiceFactory.GetMetaDataService(this.Context);
            // Loads the form's parameter metadata, whose business info the user parameter lookup
            // below needs.
            FormMetadata meta = (FormMetadata)metaDataService.Load(this.Context, this.BusinessInfo.GetForm().ParameterObjectId, true);
            // 获取个人参数
            IUserParameterService userParameterService = Kingdee.BOS.Contracts.ServiceFactory.GetUserParameterService(this.Context);
            DynamicObject userParameter = userParameterService.Load(this.Context, meta.BusinessInfo, this.Context.UserId
                , this.BusinessInfo.GetForm().Id, "UserParameter");
            bool bomMustInput = false;
            // BomMustInput counts only if the parameter object has that property and a non-blank
            // value. Otherwise bomMustInput stays false and the BOM validator is not added.
            if (userParameter != null
                && userParameter.DynamicObjectType.Properties.ContainsKey("BomMustInput")
                && userParameter["BomMustInput"] != null && !string.IsNullOrWhiteSpace(userParameter["BomMustInput"].ToString()))
            {
                bomMustInput = Convert.ToBoolean(userParameter["BomMustInput"]);
            }
            if (bomMustInput)
            {
                // Compares the MaterialId field with BomId on the FCRMContractEntry rows.
                MaterialBomValueValidator materialToBomValidator = new MaterialBomValueValidator();
                materialToBomValidator.AlwaysValidate = true;
                materialToBomValidator.EntityKey = "FCRMContractEntry";
                materialToBomValidator.MaterialName = "MaterialId";
                materialToBomValidator.BomPtyName = "BomId";
                e.Validators.Add(materialToBomValidator);
            }
            #endregion
        }


        
    }
}
