using Xunit;
using static Crm.Tests.Host;

namespace Crm.Tests
{
    public class LeadTests
    {
        [Fact]
        public void SavingALeadMovesItsCountFromTheOldCampaignToTheNewOne()
        {
            long a = Save("CRM_MarketActivity", "{}"), b = Save("CRM_MarketActivity", "{}");
            long wa = Save("CRM_WeiXinMarketing", "{}"), wb = Save("CRM_WeiXinMarketing", "{}");
            long lead = Save("CRM_Clue", $$"""{"FMARACTIVITYID_Id": {{a}}, "FWEIXINMARKETINGID_Id": {{wa}}}""");
            Assert.Equal(1, Row("T_CRM_MarketActivity", "FID", a)["FPOTENTIALCLUECOUNT"]);

            Save("CRM_Clue", $$"""{"Id": {{lead}}, "FMARACTIVITYID_Id": {{b}}, "FWEIXINMARKETINGID_Id": {{wb}}}""");

            Assert.Equal(0, Row("T_CRM_MarketActivity", "FID", a)["FPOTENTIALCLUECOUNT"]);
            Assert.Equal(1, Row("T_CRM_MarketActivity", "FID", b)["FPOTENTIALCLUECOUNT"]);
            Assert.Equal(0, Row("T_CRM_WeiXinMarketing", "FID", wa)["FPOTENTIALCLUECOUNT"]);
            Assert.Equal(1, Row("T_CRM_WeiXinMarketing", "FID", wb)["FPOTENTIALCLUECOUNT"]);
        }
    }
}
