/*
 * Tests the shared validator base class through Probe, a small subclass that records what the base
 * exposes. Probe runs the base Validate, then records the bill and operation names and each
 * entity's primary key, and adds one error per entity against two fields. Labels joins the base's
 * status-label lookups for three enum lists. The first test checks all of these on a saved
 * contract's entry rows; the second checks the default key for a row without an id.
 */
using System.Collections.Generic;
using System.Linq;
using Kingdee.BOS;
using Kingdee.BOS.App.Data;
using Kingdee.BOS.Core;
using Kingdee.BOS.Core.Enums;
using Kingdee.BOS.Core.Validation;
using Kingdee.BOS.Orm.DataEntity;
using Kingdee.K3.Core.MFG.EnumConst.Enums;
using Kingdee.K3.CRM.OPP.APP.ServicePlugIn.Contract;
using Xunit;
using static Crm.Tests.Host;

namespace Crm.Tests
{
    public class ValidatorBaseTests
    {
        /// <summary>A validator built on the base class, as MaterialBomValueValidator is.</summary>
        private class Probe : AbstractServiceValidator
        {
            /// <summary>
            /// Seen and Keys hold what the last Validate saw, for the test to assert.
            /// </summary>
            public string Seen;
            public List<long> Keys = new List<long>();

            public override void Validate(ExtendedDataEntity[] dataEntities, ValidateContext validateContext, Context ctx)
            {
                base.Validate(dataEntities, validateContext, ctx);
                Seen = $"{BillName}|{OperationName}|{OperationNumber}";
                // -1 is the fallback. For entry rows, the expected key is the contract id, not the
                // entry id.
                Keys.AddRange(dataEntities.Select(d => GetPkValue(d, -1L)));
                // The expected titles show the material's display name before the quantity's, the
                // reverse of the keys given here.
                AddErrorInfo(validateContext, dataEntities, new List<string> { "FQTY", "FMaterialId" }, d => "row " + d.RowIndex);
            }

            public string Labels()
            {
                // The expected labels keep the order of each list and of the three lookups.
                return string.Join(",", GetBillStatusMsg(new List<BOSEnums.Enu_BillStatus> { BOSEnums.Enu_BillStatus.D, BOSEnums.Enu_BillStatus.Z, BOSEnums.Enu_BillStatus.B })
                    .Concat(GetBillCancelStatusMsg(new List<BOSEnums.Enu_CancelStatus> { BOSEnums.Enu_CancelStatus.B, BOSEnums.Enu_CancelStatus.A }))
                    .Concat(GetMoEntityStatusMsg(new List<Enu_MOREQ_Status> { Enu_MOREQ_Status.FINISHED, Enu_MOREQ_Status.PLANNED })));
            }
        }

        [Fact]
        public void TheBaseClassFindsTheBillReportsErrorsByFieldNameAndLabelsStatuses()
        {
            var contract = ChangeOrderTests.Contract();
            var rows = (DynamicObjectCollection)Load("CRM_Contract", contract.Id)[0]["FCRMContractEntry"];
            // Each row's index becomes its RowIndex, which gives the messages "row 0" and "row 1".
            var entities = rows.Select((row, i) => new ExtendedDataEntity(row, 0, i)).ToArray();
            var validateContext = new ValidateContext(Info("CRM_Contract"), "Save");
            var probe = new Probe();

            probe.Validate(entities, validateContext, Ctx);

            Assert.Equal("销售合同|保存|Save", probe.Seen);
            Assert.Equal(new[] { contract.Id, contract.Id }, probe.Keys);
            Assert.Equal(new[] { "row 0|物料编码,数量", "row 1|物料编码,数量" }, validateContext.Errors.Select(e => $"{e.Message}|{e.Title}"));
            Assert.Equal("暂存,审核中,重新审核,未作废,已作废,计划,完工", probe.Labels());
        }

        [Fact]
        public void AnEntityWithoutAnIdGivesTheDefaultKey()
        {
            // A one-column row read straight from SQL has no Id, so GetPkValue returns the -1
            // default.
            DynamicObject row = DBUtils.ExecuteDynamicObject(Ctx, "SELECT 1 AS FQTY")[0];

            Assert.Equal(-1L, new Probe().GetPkValue(new ExtendedDataEntity(row, 0, 0), -1L));
        }
    }
}
