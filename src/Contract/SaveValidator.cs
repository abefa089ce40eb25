/*
 * Rejects a sales contract save in two cases. CheckAdvanceAmount sums FRecAdvanceAmount over the
 * FContractPlan rows and reports when that sum differs from the bill total (FHAVEENTRY true) or
 * the contract amount. When the receipt condition's RECMETHOD is 3, the receivable rates of plan
 * rows are summed per MaterialSeq. Every sequence whose total exceeds 100 is then listed in one
 * error message for the contract.
 */
using Kingdee.BOS;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Metadata.FieldElement;
using Kingdee.BOS.Orm.Metadata.DataEntity;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.BOS.Resource;
using Kingdee.BOS.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;

namespace Kingdee.K3.CRM.OPP.APP.ServicePlugIn.Contract
{
    /// <summary>
    /// 主单首页-》销售合同 保存操作校验器
    /// </summary>
    [Description("销售合同 保存操作校验器")]
    public class SaveValidator : AbstractValidator
    {
        /// <summary>
        /// 校验方法
        /// </summary>
        /// <param name="dataEntities">数据包</param>
        /// <param name="validateContext">校验上下文参数</param>
        /// <param name="ctx">上下文</param>
        public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
        {
            if (ObjectUtils.IsNullOrEmpty(dataEntities) || dataEntities.Length.Equals(0))
            {
                return;
            }
            foreach (ExtendedDataEntity item in dataEntities)
            {
                long billId = Convert.ToInt64(item["Id"]);

                bool fHaveEntry = Convert.ToBoolean(item["FHAVEENTRY"]);

                decimal dBillAllAmount = 0;
                // With no finance row the target stays 0, so any non-zero plan sum fails the
                // amount check.
                DynamicObjectCollection dycT = item["CRM_ContractFIN"] as DynamicObjectCollection;
  
                if (dycT != null && dycT.Count > 0)
                {
                    if (fHaveEntry)
                    {
                        dBillAllAmount = Convert.ToDecimal(dycT[0]["FBillAllAmount"]);
                    }
                    else
                    {
                        dBillAllAmount = Convert.ToDecimal(dycT[0]["FCONTRACTAMOUNT"]);
                    }
                }

                DynamicObjectCollection planEntrys = (DynamicObjectCollection)item["FContractPlan"];

                this.CheckAdvanceAmount(ctx, item, billId, dBillAllAmount, planEntrys, ref validateContext, fHaveEntry);


                #region 整单收款计划中的物料行应收比例之和不能大于100% 重新增加校验（20191113）
                // Like the Save plug-in, this reads the first finance row directly and expects it
                // to exist.
                DynamicObject recConditionObj = ((DynamicObjectCollection)item["CRM_ContractFIN"])[0]["FRECCONDITIONID"] as DynamicObject;
                bool isOne = recConditionObj != null && Convert.ToInt16(recConditionObj["RECMETHOD"]) == 3;

                if (isOne)
                {
                    Dictionary<int, decimal> materialRatios = new Dictionary<int, decimal>();

                    int iSeq = 0;
                    long materialID = 0;
                    decimal ratiodecimal = 0.0M;
                    bool hasOverRatio = false;

                    StringBuilder sb = new StringBuilder(ResManager.LoadKDString("序号为 ", "005129000022120", SubSystemType.SCM));
                    foreach (var planEntry in planEntrys)
                    {
                      

                        iSeq = planEntry["MaterialSeq"] == null ? 0 : Convert.ToInt32(planEntry["MaterialSeq"]);
                        materialID= planEntry["PlanMaterialId_Id"] == null ? 0 : Convert.ToInt64(planEntry["PlanMaterialId_Id"]);

                        // Rows missing a sequence or a material are skipped, so only material rows
                        // contribute. Example: two rows with MaterialSeq 2 and rates 60 and 50
                        // give 110 for sequence 2, which is reported.
                        if (iSeq != 0&&materialID!=0)
                        {
                            ratiodecimal =Convert.ToDecimal(planEntry["FRECADVANCERATE"]);

                            if (materialRatios.Keys.Contains(iSeq))
                            {
                                materialRatios[iSeq] = materialRatios[iSeq] + ratiodecimal;
                            }
                            else
                            {
                                materialRatios.Add(iSeq, ratiodecimal);
                            }
                        }
                    }
                   
                    // Sorting by key makes the sequences appear in ascending order in the message.
                    materialRatios= materialRatios.OrderBy(p => p.Key).ToDictionary(v => v.Key, v => v.Value);
                    foreach (var sort in materialRatios.Keys)
                    {
                        if (materialRatios[sort]>100.0M)
                        {
                            sb.Append(sort.ToString() + ",");
                            hasOverRatio = true;
                        }
                    }

                    // Drops the comma after the last appended sequence. The message is only used
                    // when hasOverRatio is true, that is when at least one sequence was appended.
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append(ResManager.LoadKDString(" 的物料行在收款计划中应收比例超过100%，请检查！", "005129000022121", SubSystemType.SCM));


                    if (hasOverRatio)
                    {
                        // Adds one error per contract, tied to the FRecAdvanceRate field of
                        // FContractPlan, however many sequences are listed.
                        validateContext.AddError(null, new ValidationErrorInfo("FRecAdvanceRate", billId.ToString(), item.DataEntityIndex, item.RowIndex, "FContractPlan", sb.ToString()));
                    }
                    
                }

                #endregion
            }
        }

        // <summary>
        // 整单收款计划应收金额合计小于等于合同应收金额 KEY：FRecAdvanceAmount
        // </summary>
        private void CheckAdvanceAmount(Context ctx, ExtendedDataEntity item, long billId, decimal dBillAllAmount, DynamicObjectCollection planentrys,
            ref ValidateContext validateContext, bool isFHAVEENTRY)
        {
            // A contract with no plan rows passes this check whatever its totals are.
            if (planentrys == null || planentrys.Count == 0)
            {
                return;
            }

            decimal sumAdvanceAmount = 0.0m;
            foreach (var row in planentrys)
            {
                sumAdvanceAmount += Convert.ToDecimal(row["FRecAdvanceAmount"]);
            }

            string errTxt = "";

            // The comparison is exact decimal equality, so a plan short or over by 0.01 fails.
            if (dBillAllAmount != sumAdvanceAmount)
            {
                if (isFHAVEENTRY)
                {
                    errTxt = ResManager.LoadKDString("整单收款计划应收金额合计不等于整单价税合计，不允许保存", "006020030001548", SubSystemType.CRM);
                }
                else
                {
                    errTxt = ResManager.LoadKDString("整单收款计划应收金额合计不等于合同金额，不允许保存", "006020030001549", SubSystemType.CRM);
                }
                
                // Adds at most one amount error per contract, with row index 0 and the key
                // CheckAdvanceAmount.
                validateContext.AddError(null, new ValidationErrorInfo("", Convert.ToString(billId), item.DataEntityIndex, 0, "CheckAdvanceAmount", errTxt));
                return;
            }
            
        }
    }
}
