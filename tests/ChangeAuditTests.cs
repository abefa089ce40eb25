/*
 * Tests auditing a contract change order (form CRM_XContract) against its contract. Each test
 * builds a contract and change order with ChangeOrderTests' helpers, and usually writes the
 * organisation parameter row that makes changes take effect at audit. It then runs Audit through
 * Host's pipeline and reads the contract tables back to compare them with expected strings. Entry
 * rows are compared as quantity:close status:change flag:row id strings in sequence order, so one
 * assertion covers quantity, closing and flagging together.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.Core.DynamicForm;
using Kingdee.BOS.Core.Interaction;
using Kingdee.BOS.Orm;
using Xunit;
using static Crm.Tests.ChangeOrderTests;
using static Crm.Tests.Host;

namespace Crm.Tests
{
    public class ChangeAuditTests
    {
        /// <summary>Turns on taking effect at audit for the sales organisation (the tests use the contract's id).</summary>
        private static void EffectiveAfterAudit(long org)
        {
            // Change puts the contract id into FSALEORGID_Id, so this row matches the change
            // order's organisation. Without it, the audit still succeeds but leaves the contract
            // as it was, as WithTheOrganisationsParameterOffNothingChanges checks.
            Rows("INSERT INTO T_PARAMETER (FORGID,FFORMID,FKEY,FVALUE) VALUES ($1,'SAL_SystemParameter','ContractChangeEffectiveAfterAudit','true')", org);
        }

        /// <summary>A contract whose organisation takes changes into effect at audit, and its change order 001.</summary>
        private static ((long Id, long[] Entries, long Material) Contract, long Change) Prepared(bool tracksBom = false)
        {
            var contract = Contract(tracksBom);
            EffectiveAfterAudit(contract.Id);
            // Change order 001 sets entry r1 to 8, leaves out r2 and adds r3 with quantity 3.
            return (contract, Save("CRM_XContract", Change(contract, "001")));
        }

        /// <summary>
        /// An empty change flag shows as nothing between the colons, as in 5:A::r2.
        /// </summary>
        private static string[] Entries(long contract)
        {
            return Rows("SELECT FQTY,FMRPCLOSESTATUS,FCHANGEFLAG,FROWID FROM T_CRM_CONTRACTENTRY WHERE FID=$1 ORDER BY FSEQ", contract)
                .Cast<DataRow>().Select(r => $"{r[0]}:{r[1]}:{r[2]}:{r[3]}").ToArray();
        }

        /// <summary>
        /// Loads the change order again from the database, so the audit sees its saved state. ctx
        /// lets a test run as a given user, so that user's user-keyed parameters apply.
        /// </summary>
        private static IOperationResult Audit(long change, OperateOption option = null, Context ctx = null)
        {
            return Run("CRM_XContract", "Audit", Load("CRM_XContract", change), option, ctx);
        }

        [Fact]
        public void AuditTakesTheChangeIntoEffectOnTheContract()
        {
            var (contract, change) = Prepared();
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");  // a server whose calendar counts other years

            IOperationResult result;
            try
            {
                result = Audit(change);
            }
            finally
            {
                // Restored in finally, so a failing audit still puts back the culture for the
                // later tests that run on this thread.
                CultureInfo.CurrentCulture = culture;
            }

            Assert.Equal("单据编号为【XC001】的销售合同变更单，生效成功！", result.OperateResult.Single().Message);
            DataRow saved = Row("T_CRM_CONTRACT", "FID", contract.Id);
            // By default the contract keeps its bill number HT001 but takes version 001. Compare
            // TheOptionsNotWrittenBackFieldsComeBeforeTheForms, where the option changes which of
            // the two is copied.
            Assert.Equal("HT001|001|Changed|A", $"{saved["FBILLNO"]}|{saved["FVERSIONNO"]}|{saved["FCHANGESTATUS"]}|{saved["FCLOSESTATUS"]}");
            // r1 drops from 10 to 8 while its SaleQty is 10, so it closes as B. r2 is gone, and r3
            // arrives as a new open row of 3.
            Assert.Equal(new[] { "8:B:Changed:r1", "3:A:Changed:r3" }, Entries(contract.Id));
            DataRow active = Row("T_CRM_XCONTRACT", "FID", change);
            // The audit is expected to update the change order itself as well as the contract.
            Assert.Equal("C|B|100", $"{active["FDOCUMENTSTATUS"]}|{active["FISACTIVE"]}|{active["FACTIVERID"]}");
            // Only the date part is compared, so the assertion holds whatever time of day the
            // audit stamps.
            Assert.Equal(System.DateTime.Now.Date, ((System.DateTime)active["FACTIVEDATE"]).Date);
            // The version rows stay as Save wrote them: the original snapshot 000 and the changed
            // 001.
            Assert.Equal(new[] { "000:C", "001:A" }, Versions(contract.Id));
        }

        [Fact]
        public void WithTheOrganisationsParameterOffNothingChanges()
        {
            // EffectiveAfterAudit is not called here, so the organisation has no parameter row.
            var contract = Contract();
            long change = Save("CRM_XContract", Change(contract, "001"));

            Assert.True(Audit(change).IsSuccess);

            // The entries are untouched: r1 is still flagged Changing at 10, and r2 is still
            // present.
            Assert.Equal(new[] { "10:A:Changing:r1", "5:A::r2" }, Entries(contract.Id));
            Assert.Equal("A", Row("T_CRM_XCONTRACT", "FID", change)["FISACTIVE"]);
        }

        [Fact]
        public void AContractSaveThatItsChecksRefuseFailsTheAuditAndKeepsNothing()
        {
            // User 202 differs from the 201 used in ContractTests, so this user-keyed BomMustInput
            // row stays apart from that test's.
            var user = new Context { UserId = 202 };
            Rows("INSERT INTO T_PARAMETER (FUSERID,FFORMID,FKEY,FVALUE) VALUES ($1,'CRM_Contract','BomMustInput','true')", user.UserId);
            var (contract, change) = Prepared(tracksBom: true);

            // The refused contract save comes out of the audit as an interaction exception, not as
            // a failed result.
            var e = Assert.Throws<KDInteractionException>(() => Audit(change, null, user));

            Assert.StartsWith("销售合同变更失败。失败原因：\r\n销售合同第1行物料【M01】【螺丝】的BOM版本维度不能为空\r\n", e.InteractionContext.SimpleMessage);
            // Document status stays A and the entries keep their pre-audit values, so no part of
            // the effect is kept.
            Assert.Equal("A", Row("T_CRM_XCONTRACT", "FID", change)["FDOCUMENTSTATUS"]);
            Assert.Equal(new[] { "10:A:Changing:r1", "5:A::r2" }, Entries(contract.Id));
        }

        [Fact]
        public void RowsCloseWhenExecutedAndReopenWhenTheQuantityGrows()
        {
            var contract = Contract();
            EffectiveAfterAudit(contract.Id);
            // Version 001 sets r1 to 10, equal to its SaleQty of 10, and the row closes.
            Audit(Save("CRM_XContract", Change(contract, "001", qty: 10)));
            Assert.Equal("10:B:Changed:r1", Entries(contract.Id)[0]);

            // Raising the quantity to 12 leaves 2 unexecuted, so the row is expected back at A.
            Audit(Save("CRM_XContract", Change(contract, "002", qty: 12)));

            Assert.Equal("12:A:Changed:r1", Entries(contract.Id)[0]);
        }

        [Fact]
        public void AContractWithoutEntriesClosesWhenItsAmountIsReceived()
        {
            // FHAVEENTRY is not set and no entries are given; ReceiveAmount equals the 1000
            // contract amount.
            long id = Save("CRM_Contract", """{"CRM_ContractFIN": [{"FCONTRACTAMOUNT": 1000, "ReceiveAmount": 1000}]}""");
            EffectiveAfterAudit(id);
            // The change order has no entry list. Its sales organisation is the contract id, so
            // the parameter row above applies to it.
            long change = Save("CRM_XContract", $$"""{"BillNo": "XC001", "PKIDX": {{id}}, "VersionNo": "001", "FSALEORGID_Id": {{id}}}""");

            Audit(change);

            DataRow closed = Row("T_CRM_CONTRACT", "FID", id);
            Assert.Equal("B|100", $"{closed["FCLOSESTATUS"]}|{closed["FCLOSERID"]}");
        }

        [Fact]
        public void TheOptionsNotWrittenBackFieldsComeBeforeTheForms()
        {
            var (contract, change) = Prepared();
            var option = new OperateOption();
            // The option names only VersionNo.
            option.SetVariableValue("TakeEffectNotWriteBackFields", new List<string> { "VersionNo" });

            Audit(change, option);

            DataRow saved = Row("T_CRM_CONTRACT", "FID", contract.Id);
            // With the option, the version stays 000 but the bill number becomes XC001, the
            // reverse of the default result in AuditTakesTheChangeIntoEffectOnTheContract. The
            // option's list is used in place of the form's list.
            Assert.Equal("XC001|000", $"{saved["FBILLNO"]}|{saved["FVERSIONNO"]}");
        }

        [Fact]
        public void AttachmentsAreCarriedToTheContractOnce()
        {
            var (contract, change) = Prepared();
            // FPKIDX 0 marks the row the change order adds (r3), which has no contract entry yet.
            long addedRow = (long)Rows("SELECT FENTRYID FROM T_CRM_XCONTRACTENTRY WHERE FID=$1 AND FPKIDX=0", change)[0][0];
            Save("BOS_Attachment", $$"""{"BillType": "CRM_XContract", "InterID": {{change}}, "EntryInterID": {{addedRow}}, "AttachmentName": "a.pdf", "AttachmentSize": 10, "CreateTime": "2026-12-01T10:00:00"}""");

            Audit(change);
            // The contract entry r3 only exists after the first audit, so its id is read between
            // the two audits.
            long newEntry = (long)Rows("SELECT FENTRYID FROM T_CRM_CONTRACTENTRY WHERE FID=$1 AND FROWID='r3'", contract.Id)[0][0];
            // A second audit must not copy the attachment again; Single below fails on a
            // duplicate.
            Audit(change);

            var carried = Rows("SELECT FENTRYINTERID FROM T_BAS_Attachment WHERE FBILLTYPE='CRM_Contract' AND FINTERID=$1", contract.Id);
            Assert.Equal(newEntry, (long)carried.Cast<DataRow>().Single()[0]);
        }
    }
}
