using System.Text.RegularExpressions;
using Xunit;
using static FormPlugin_AffiliatePatient.Tests.Browser;

namespace FormPlugin_AffiliatePatient.Tests
{
    public class PatientFormTests
    {
        [Fact]
        public void CreatePageShowsTheVerifyStepWithTheSeededAffiliates()
        {
            var page = Get(Form + "?pidt=Site&pid=1");

            Assert.True(page.Shows("pnlVerify"));
            Assert.False(page.Shows("pnlVerified"));
            var options = Regex.Matches(Regex.Match(page.Html, "id=\"lstSpecialty\">(.*?)</select>", RegexOptions.Singleline).Value, ">([^<]+)</option>");
            Assert.Equal(new[] { "--Choose an Affiliate--", "Cardiology Partners", "Oncology Partners" },
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<Match>(options), m => m.Groups[1].Value));
        }

        [Fact]
        public void NewPatientThroughVerifyIsSavedWithItsAffiliateRowAndShownReadOnly()
        {
            var id = NewVisibleID();
            var form = NewPatientForm(id);
            Assert.Equal(id, form.Value("txtPatientVisibleID"));
            Assert.Equal("Cardiology Partners", form.Value("txtPatientAffiliate"));
            Assert.Equal("1", form.Value("lstSites"));
            Assert.True(form.Shows("pnlReferral"));

            var saved = form.Save();

            Assert.True(saved.Shows("pnlRead"), saved.Html);
            Assert.Equal(id, saved.Text("lblVisibleID"));
            Assert.Equal("Ada", saved.Text("lblFirstName"));
            Assert.Equal("North Clinic", saved.Text("lblSiteName"));
            Assert.Equal("Engines Ltd", saved.Text("lblEmployer"));
            Assert.Equal("P-1", saved.Text("lblInsurancePCN"));
            Assert.Contains("Home: 555-0100", saved.Html);
            Assert.Contains("1 Main St", saved.Html);
            Assert.Contains("addDashRow", saved.Html);
            Assert.Equal("Carrier|M-1|P-1|01", Scalar("SELECT CONCAT_WS('|', InsuranceCarrier, InsuranceMemberID, InsurancePCN, PersonalRelationshipCode) FROM soeaffiliatepatient.affiliatepatient WHERE PatientID = @p0", saved.SavedPatientID));
        }
    }
}
