/*
 * Tests saving and auditing sales contracts. They cover how the receipt plan is renumbered and
 * balanced against its target amount, and which plan totals and per-material ratios stop a save.
 * They also cover the user-switched BOM check on entry rows and what audit sets on the customer.
 * Contract also saves a receipt condition whose method the test chooses. Errors joins the
 * validation messages with '|', so one equality checks both their text and their count.
 */
using System.Data;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;
using static Crm.Tests.Host;

namespace Crm.Tests
{
    public class ContractTests
    {
        public static long Material(bool tracksBom)
        {
            return Save("BD_MATERIAL", $$"""{"Number": "M01", "Name": "螺丝", "MaterialInvPty": [{"InvPtyId_Id": 6, "IsEnable": {{(tracksBom ? "true" : "false")}}}]}""");
        }

        /// <summary>A contract with entries, its FIN row and the plan rows given.</summary>
        public static string Contract(int recMethod, decimal billAllAmount, string plan, bool haveEntry = true)
        {
            // Each call saves a new receipt condition, so every contract gets its own.
            long condition = Save("BD_RecCondition", $$"""{"RECMETHOD": {{recMethod}}}""");
            // The contract amount is fixed at 900, while billAllAmount is the entries' total.
            // Which of the two the plan must match depends on haveEntry.
            return $$"""
                {"BillNo": "HT001", "FHAVEENTRY": {{(haveEntry ? "true" : "false")}},
                 "CRM_ContractFIN": [{"FRECCONDITIONID_Id": {{condition}}, "FBILLALLAMOUNT": {{billAllAmount}}, "FBILLALLAMOUNT_LC": {{billAllAmount}}, "FCONTRACTAMOUNT": 900, "FCONTRACTAMOUNT_LC": 900}],
                 "FContractPlan": [{{plan}}]}
                """;
        }

        private static string Errors(IOperationResult result)
        {
            return string.Join("|", result.ValidationErrors.Select(e => e.Message));
        }

        [Fact]
        public void SaveRenumbersThePlanByMaterialAndPutsTheRoundingOnTheLastRow()
        {
            long m = Material(false);
            // The plan rows arrive in MaterialSeq order 2, none, 1, 3.
            long id = Save("CRM_Contract", Contract(3, 1000m, $$"""
                {"PlanMaterialId_Id": {{m}}, "MaterialSeq": 2, "FRecAdvanceAmount": 300},
                {"FRecAdvanceAmount": 50},
                {"PlanMaterialId_Id": {{m}}, "MaterialSeq": 1, "FRecAdvanceAmount": 300},
                {"PlanMaterialId_Id": {{m}}, "MaterialSeq": 3, "FRecAdvanceAmount": 399.99}
                """));

            var plan = Rows("SELECT FSEQ,FMATERIALSEQ,FRECADVANCEAMOUNT FROM T_CRM_CONTRACTPLAN WHERE FID=$1 ORDER BY FSEQ", id);
            // The expected plan drops the row without a material and sorts the rest by
            // MaterialSeq. It also raises the last row from 399.99 to 400.00, so 300 + 300 + 400
            // meets the 1000 target.
            Assert.Equal(new[] { "1:1:300", "2:2:300", "3:3:400.00" }, plan.Cast<DataRow>().Select(r => $"{r[0]}:{r[1]}:{r[2]}"));
            // The contract amount, saved as 900, becomes the 1000 total.
            Assert.Equal(1000m, Row("T_CRM_CONTRACTFIN", "FID", id)["FCONTRACTAMOUNT"]);
        }

        [Fact]
        public void SaveWithoutEntriesTakesTheContractAmountAsTarget()
        {
            // Without entries the target is the 900 contract amount, and FBILLALLAMOUNT is
            // expected to be set to it.
            long id = Save("CRM_Contract", Contract(1, 1000m, """{"FRecAdvanceAmount": 900}""", haveEntry: false));

            Assert.Equal(900m, Row("T_CRM_CONTRACTFIN", "FID", id)["FBILLALLAMOUNT"]);
        }

        [Fact]
        public void APlanTotalUnlikeTheTargetStopsTheSaveForEitherTarget()
        {
            // 900 against the 1000 entry total, and 1000 against the 900 contract amount: each
            // plan misses its own target.
            DynamicObject[] withEntries = Bills("CRM_Contract", Contract(1, 1000m, """{"FRecAdvanceAmount": 900}"""));
            DynamicObject[] withoutEntries = Bills("CRM_Contract", Contract(1, 1000m, """{"FRecAdvanceAmount": 1000}""", haveEntry: false));

            Assert.Equal("整单收款计划应收金额合计不等于整单价税合计，不允许保存", Errors(Run("CRM_Contract", "Save", withEntries)));
            Assert.Equal("整单收款计划应收金额合计不等于合同金额，不允许保存", Errors(Run("CRM_Contract", "Save", withoutEntries)));
            // Id 0 shows the refused bill was never given a key.
            Assert.Equal(0L, withEntries[0]["Id"]);
        }

        [Fact]
        public void RatiosOverAHundredPercentForOneMaterialStopTheSave()
        {
            long m = Material(false);
            // MaterialSeq 2 rows add up to 60 + 50 = 110%, which is refused; row 1 at exactly 100
            // is not named in the error.
            DynamicObject[] bills = Bills("CRM_Contract", Contract(3, 1000m, $$"""
                {"PlanMaterialId_Id": {{m}}, "MaterialSeq": 1, "FRecAdvanceAmount": 400, "FRECADVANCERATE": 100},
                {"PlanMaterialId_Id": {{m}}, "MaterialSeq": 2, "FRecAdvanceAmount": 300, "FRECADVANCERATE": 60},
                {"PlanMaterialId_Id": {{m}}, "MaterialSeq": 2, "FRecAdvanceAmount": 300, "FRECADVANCERATE": 50}
                """));

            IOperationResult result = Run("CRM_Contract", "Save", bills);

            Assert.False(result.IsSuccess);
            Assert.Equal("序号为 2 的物料行在收款计划中应收比例超过100%，请检查！", Errors(result));
            // No plan row with rate 60 exists, so the failed save wrote nothing.
            Assert.Empty(Rows("SELECT FID FROM T_CRM_CONTRACTPLAN WHERE FRECADVANCERATE=60"));
        }

        [Fact]
        public void TheBomCheckStopsARowWithoutBomOnlyWhenTheUserTurnedItOn()
        {
            // The check reads the BomMustInput parameter keyed by this user id.
            var user = new Context { UserId = 201 };
            long tracked = Material(true);
            long bom = Save("ENG_BOM", """{"Number": "BOM01"}""");
            // This local Contract hides the class's own method and builds one entry with the given
            // BomId. "0" is the value the refused save sends.
            string Contract(string bomId) => $$"""
                {"FCRMContractEntry": [{"Seq": 1, "MaterialId_Id": {{tracked}}, "BomId_Id": {{bomId}}, "Qty": 1}]}
                """;
            // Before the parameter row exists, the same row saves.
            Assert.True(Run("CRM_Contract", "Save", Bills("CRM_Contract", Contract("0")), null, user).IsSuccess);

            Rows("INSERT INTO T_PARAMETER (FUSERID,FFORMID,FKEY,FVALUE) VALUES ($1,'CRM_Contract','BomMustInput','true')", user.UserId);
            IOperationResult refused = Run("CRM_Contract", "Save", Bills("CRM_Contract", Contract("0")), null, user);
            // With a saved BOM's id, the row passes even with the parameter on.
            IOperationResult withBom = Run("CRM_Contract", "Save", Bills("CRM_Contract", Contract(bom.ToString())), null, user);

            Assert.Equal("销售合同第1行物料【M01】【螺丝】的BOM版本维度不能为空", Errors(refused));
            Assert.True(withBom.IsSuccess);
        }

        [Fact]
        public void AuditMarksTheCustomerAsTrading()
        {
            // Empty JSON saves a customer with only default values.
            long customer = Save("BD_Customer", "{}");
            long id = Save("CRM_Contract", $$"""{"FCUSTID_Id": {{customer}}}""");

            Assert.True(Run("CRM_Contract", "Audit", id).IsSuccess);

            // After audit the customer's FISTRADE is true, and the contract still has exactly one
            // FIN row.
            Assert.Equal(true, Row("T_BD_CUSTOMER", "FCUSTID", customer)["FISTRADE"]);
            Assert.Equal("C", Row("T_CRM_CONTRACT", "FID", id)["FDOCUMENTSTATUS"]);
            Assert.Single(Rows("SELECT FENTRYID FROM T_CRM_CONTRACTFIN WHERE FID=$1", id));
        }
    }
}
