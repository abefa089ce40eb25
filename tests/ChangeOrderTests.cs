/*
 * Tests saving, cancelling and deleting contract change orders, and holds the builders that other
 * test classes share. Contract saves a two-entry contract and returns its id, entry ids and
 * material; Change turns these into change-order JSON that points back at the contract through
 * PKIDX. Flags and Versions read the contract's change state and snapshot rows, so each test can
 * compare whole arrays. The tests expect Save to flag the contract and record snapshots, and
 * Cancel or Delete to undo that unless another version remains.
 */
using System.Data;
using System.Linq;
using Kingdee.BOS.Orm.DataEntity;
using Xunit;
using static Crm.Tests.Host;

namespace Crm.Tests
{
    public class ChangeOrderTests
    {
        /// <summary>A contract with two entries: the first fully executed, the second not at all.</summary>
        public static (long Id, long[] Entries, long Material) Contract(bool tracksBom = false)
        {
            // tracksBom only sets IsEnable on the material's one inventory property row. The BOM
            // checks in these tests fire only when it is true.
            long m = ContractTests.Material(tracksBom);
            // r1's SaleQty equals its Qty of 10, which makes it fully executed; r2 has no SaleQty.
            long id = Save("CRM_Contract", $$"""
                {"BillNo": "HT001", "FHAVEENTRY": true, "FXContractNo": "XC001",
                 "FCRMContractEntry": [{"Seq": 1, "MaterialId_Id": {{m}}, "Qty": 10, "SaleQty": 10, "RowId": "r1"},
                                       {"Seq": 2, "MaterialId_Id": {{m}}, "Qty": 5, "RowId": "r2"}]}
                """);
            // Entry ids exist only after the save, so the bill is loaded back to read them in
            // entry order.
            var entries = (DynamicObjectCollection)Load("CRM_Contract", id)[0]["FCRMContractEntry"];
            return (id, entries.Select(e => (long)e["Id"]).ToArray(), m);
        }

        /// <summary>A change order that sets the first entry's Qty, drops the second and adds one.</summary>
        public static string Change((long Id, long[] Entries, long Material) contract, string version, decimal qty = 8)
        {
            // An entry's PKIDX links it to the contract entry it changes, and 0 marks a new row.
            // The second contract entry is not listed, which is how it is dropped.
            return $$"""
                {"BillNo": "XC{{version}}", "PKIDX": {{contract.Id}}, "VersionNo": "{{version}}", "FSALEORGID_Id": {{contract.Id}},
                 "FCRMContractEntry": [{"Seq": 1, "PKIDX": {{contract.Entries[0]}}, "MaterialId_Id": {{contract.Material}}, "Qty": {{qty}}, "RowId": "r1"},
                                       {"Seq": 2, "PKIDX": 0, "MaterialId_Id": {{contract.Material}}, "Qty": 3, "RowId": "r3"}]}
                """;
        }

        public static string[] Flags(long contract)
        {
            // The contract's FCHANGESTATUS is put first, so index 0 is the header state and the
            // rest are entry flags in FSEQ order.
            return Rows("SELECT FCHANGEFLAG FROM T_CRM_CONTRACTENTRY WHERE FID=$1 ORDER BY FSEQ", contract).Cast<DataRow>()
                .Select(r => (string)r[0]).Prepend((string)Row("T_CRM_CONTRACT", "FID", contract)["FCHANGESTATUS"]).ToArray();
        }

        public static string[] Versions(long contract)
        {
            // Ordering by version, then status, puts 000:C before 001:A.
            return Rows("SELECT FVERSION,FSTATUS FROM T_SCM_BILLCHANGEVERSIONS WHERE FOLDFID=$1 ORDER BY FVERSION,FSTATUS", contract)
                .Cast<DataRow>().Select(r => $"{r[0]}:{r[1]}").ToArray();
        }

        [Fact]
        public void SaveFlagsTheContractsAndStoresTheOriginalAndTheChangedSnapshots()
        {
            var contract = Contract();
            var other = Contract();

            // Both change orders are saved in one call, and each must flag its own contract.
            Assert.True(Run("CRM_XContract", "Save", Bills("CRM_XContract", $"[{Change(contract, "001")}, {Change(other, "001")}]")).IsSuccess);

            // The third value is r2's flag, which the dropped row leaves empty.
            Assert.Equal(new[] { "Changing", "Changing", "" }, Flags(contract.Id));
            Assert.Equal(new[] { "Changing", "Changing", "" }, Flags(other.Id));
            Assert.Equal(new[] { "000:C", "001:A" }, Versions(contract.Id));
            // The 001 snapshot holds the changed data, here Qty 8 in its JSON.
            Assert.Contains("\"Qty\":8", (string)Rows("SELECT FDATA FROM T_SCM_BILLCHANGEVERSIONS WHERE FOLDFID=$1 AND FVERSION='001'", contract.Id)[0][0]);
        }

        [Fact]
        public void TheOriginalSnapshotIsStoredOnceOnly()
        {
            var contract = Contract();
            long first = Save("CRM_XContract", Change(contract, "001"));

            // Saving the first change order again must not add a second 000 snapshot.
            Save("CRM_XContract", $$"""{"Id": {{first}}, "BillNo": "XC001B"}""");
            // A second version adds only its own 002 row.
            Save("CRM_XContract", Change(contract, "002"));

            Assert.Equal(new[] { "000:C", "001:A", "002:A" }, Versions(contract.Id));
        }

        [Fact]
        public void CancelPutsTheFlagsBackClearsTheChangeOrderNumberAndDropsTheSnapshotsOfItsVersion()
        {
            var contract = Contract();
            long change = Save("CRM_XContract", Change(contract, "001"));

            Assert.True(Run("CRM_XContract", "Cancel", change).IsSuccess);

            Assert.Equal(new[] { "UnChange", "UnChange", "" }, Flags(contract.Id));
            // Cancel also blanks FXCONTRACTNO, which Contract set to XC001.
            Assert.Equal("", Row("T_CRM_CONTRACT", "FID", contract.Id)["FXCONTRACTNO"]);
            Assert.Equal("B", Row("T_CRM_XCONTRACT", "FID", change)["FCANCELSTATUS"]);
            // The expected result is empty: the 000 original goes along with 001.
            Assert.Empty(Versions(contract.Id));
        }

        [Fact]
        public void DeletePutsTheFlagsBackAndDropsTheSnapshotsOfItsVersion()
        {
            var contract = Contract();
            long change = Save("CRM_XContract", Change(contract, "001"));

            Assert.True(Run("CRM_XContract", "Delete", change).IsSuccess);

            Assert.Equal(new[] { "UnChange", "UnChange", "" }, Flags(contract.Id));
            Assert.Empty(Versions(contract.Id));
            // Unlike Cancel, Delete removes the change-order row itself.
            Assert.Empty(Rows("SELECT FID FROM T_CRM_XCONTRACT WHERE FID=$1", change));
        }

        [Fact]
        public void ALaterVersionLeavesTheContractChanged()
        {
            var contract = Contract();
            Save("CRM_XContract", Change(contract, "001"));
            long second = Save("CRM_XContract", Change(contract, "002"));
            long third = Save("CRM_XContract", Change(contract, "003"));

            // Cancelling 002 while 001 and 003 remain leaves the contract Changed, not UnChange.
            Run("CRM_XContract", "Cancel", second);
            Assert.Equal(new[] { "Changed", "Changed", "" }, Flags(contract.Id));
            Run("CRM_XContract", "Delete", third);
            // After 003 is deleted, only 000 and 001 remain; 002's snapshot went with its cancel.
            Assert.Equal(new[] { "000:C", "001:A" }, Versions(contract.Id));
        }
    }
}
