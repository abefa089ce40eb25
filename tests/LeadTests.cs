/*
 * Tests that marketing campaigns and WeChat marketings keep the counts and amounts of the leads
 * and opportunities linked to them. Links saves one of each. Count reads one column from either
 * table, the lead count by default. Each test saves linked bills, then moves or deletes some. It
 * checks both the old and the new targets, so a move shows as a fall on one and a rise on the
 * other.
 */
using System;
using Xunit;
using static Crm.Tests.Host;

namespace Crm.Tests
{
    public class LeadTests
    {
        /// <summary>
        /// A fresh pair on each call keeps other tests' bills out of these counts.
        /// </summary>
        private static (long Campaign, long WeChat) Links()
        {
            return (Save("CRM_MarketActivity", "{}"), Save("CRM_WeiXinMarketing", "{}"));
        }

        /// <summary>
        /// The column comes back as object, so each assertion fixes the type it expects: int for
        /// counts, decimal for amounts, DBNull.Value for an emptied amount.
        /// </summary>
        private static object Count(string table, long id, string column = "FPOTENTIALCLUECOUNT")
        {
            return Row(table, "FID", id)[column];
        }

        [Fact]
        public void SavingLeadsMovesTheirCountFromTheOldCampaignToTheNewOne()
        {
            var (a, wa) = Links();
            var (b, wb) = Links();
            string lead = $$"""{"FMARACTIVITYID_Id": {{a}}, "FWEIXINMARKETINGID_Id": {{wa}}}""";
            long first = Save("CRM_Clue", lead), second = Save("CRM_Clue", lead);
            Assert.Equal(2, Count("T_CRM_MarketActivity", a));

            // Both leads move in one save: a goes from 2 to 0 and b from 0 to 2.
            Assert.True(Run("CRM_Clue", "Save", Bills("CRM_Clue", $$"""
                [{"Id": {{first}}, "FMARACTIVITYID_Id": {{b}}, "FWEIXINMARKETINGID_Id": {{wb}}},
                 {"Id": {{second}}, "FMARACTIVITYID_Id": {{b}}, "FWEIXINMARKETINGID_Id": {{wb}}}]
                """)).IsSuccess);

            Assert.Equal(0, Count("T_CRM_MarketActivity", a));
            Assert.Equal(2, Count("T_CRM_MarketActivity", b));
            Assert.Equal(0, Count("T_CRM_WeiXinMarketing", wa));
            Assert.Equal(2, Count("T_CRM_WeiXinMarketing", wb));
        }

        [Fact]
        public void DeletedLeadsNoLongerCountOnTheirCampaign()
        {
            var (a, wa) = Links();
            string lead = $$"""{"FMARACTIVITYID_Id": {{a}}, "FWEIXINMARKETINGID_Id": {{wa}}}""";
            long first = Save("CRM_Clue", lead), second = Save("CRM_Clue", lead);
            // A third lead stays, so after two are deleted the count is 3 - 2 = 1.
            Save("CRM_Clue", lead);
            Assert.Equal(3, Count("T_CRM_MarketActivity", a));

            Assert.True(Run("CRM_Clue", "Delete", first, second).IsSuccess);

            Assert.Equal(1, Count("T_CRM_MarketActivity", a));
            Assert.Equal(1, Count("T_CRM_WeiXinMarketing", wa));
            Assert.Empty(Rows("SELECT FID FROM T_CRM_CLUE WHERE FID=$1", first));
        }

        [Fact]
        public void SavingAnOpportunityMovesItsCountAndAmounts()
        {
            var (a, wa) = Links();
            var (b, wb) = Links();
            long moved = Save("CRM_Opportunity", $$"""{"FMARACTIVITYID_Id": {{a}}, "FWEIXINMARKETINGID_Id": {{wa}}, "FESTIMATEINCOME": 100, "FWINAMOUNT": 40}""");
            // Estimated incomes of 100 + 50 give a forecast of 150 on a.
            Save("CRM_Opportunity", $$"""{"FMARACTIVITYID_Id": {{a}}, "FWEIXINMARKETINGID_Id": {{wa}}, "FESTIMATEINCOME": 50, "FWINAMOUNT": 10}""");
            Assert.Equal(150m, Count("T_CRM_MarketActivity", a, "FFORCASTDEALAMOUNT"));

            // Only the links change. The moved bill's 100 and 40 leave a, which keeps 50 and 10,
            // and land on wb.
            Save("CRM_Opportunity", $$"""{"Id": {{moved}}, "FMARACTIVITYID_Id": {{b}}, "FWEIXINMARKETINGID_Id": {{wb}}}""");

            Assert.Equal(1, Count("T_CRM_MarketActivity", a, "FPOTENTIALOPPCOUNT"));
            Assert.Equal(50m, Count("T_CRM_MarketActivity", a, "FFORCASTDEALAMOUNT"));
            Assert.Equal(10m, Count("T_CRM_MarketActivity", a, "FACTDEALAMOUNT"));
            Assert.Equal(1, Count("T_CRM_WeiXinMarketing", wb, "FPOTENTIALOPPCOUNT"));
            Assert.Equal(100m, Count("T_CRM_WeiXinMarketing", wb, "FFORCASTDEALAMOUNT"));
            Assert.Equal(40m, Count("T_CRM_WeiXinMarketing", wb, "FACTDEALAMOUNT"));
        }

        [Fact]
        public void DeletingTheLastOpportunitiesLeavesNoCountAndNoAmounts()
        {
            var (a, wa) = Links();
            string opportunity = $$"""{"FMARACTIVITYID_Id": {{a}}, "FWEIXINMARKETINGID_Id": {{wa}}, "FESTIMATEINCOME": 100, "FWINAMOUNT": 40}""";
            long first = Save("CRM_Opportunity", opportunity), second = Save("CRM_Opportunity", opportunity);
            Assert.Equal(2, Count("T_CRM_MarketActivity", a, "FPOTENTIALOPPCOUNT"));

            Assert.True(Run("CRM_Opportunity", "Delete", first, second).IsSuccess);

            Assert.Equal(0, Count("T_CRM_MarketActivity", a, "FPOTENTIALOPPCOUNT"));
            // The count falls to 0, but the amounts become DBNull rather than 0.
            Assert.Equal(DBNull.Value, Count("T_CRM_MarketActivity", a, "FFORCASTDEALAMOUNT"));
            Assert.Equal(DBNull.Value, Count("T_CRM_WeiXinMarketing", wa, "FACTDEALAMOUNT"));
        }
    }
}
