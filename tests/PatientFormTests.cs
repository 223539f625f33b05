/*
 * Drives the affiliate patient form over HTTP with Browser and checks three things: the returned
 * HTML, the affiliatepatient rows in the plug-in's database, and the server log. A new patient
 * starts at a URL carrying pidt and pid, which shows the verify step. NewPatientForm passes that
 * step with a fresh visible ID and affiliate 1, and Save posts a full valid form. An existing
 * patient opens read-only through ?id=N, and btnEdit switches it to the editor. Each test makes
 * its own patient under a new random visible ID, because every test shares one running site and
 * its stored data.
 */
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
            // With no id in the query the page creates under the parent given by pidt and pid,
            // here site 1.
            var page = Get(Form + "?pidt=Site&pid=1");

            Assert.True(page.Shows("pnlVerify"));
            Assert.False(page.Shows("pnlVerified"));
            // First isolates the affiliate select, then takes the text of each of its options in
            // order.
            var options = Regex.Matches(Regex.Match(page.Html, "id=\"lstSpecialty\">(.*?)</select>", RegexOptions.Singleline).Value, ">([^<]+)</option>");
            // The placeholder comes first, then the two seeded affiliates. Linq is called by full
            // name because the file does not import System.Linq.
            Assert.Equal(new[] { "--Choose an Affiliate--", "Cardiology Partners", "Oncology Partners" },
                System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<Match>(options), m => m.Groups[1].Value));
        }

        [Fact]
        public void NewPatientThroughVerifyIsSavedWithItsAffiliateRowAndShownReadOnly()
        {
            var id = NewVisibleID();
            var form = NewPatientForm(id);
            // The ID typed at the verify step carries over into the full form, and affiliate value
            // "1" shows up as its name.
            Assert.Equal(id, form.Value("txtPatientVisibleID"));
            Assert.Equal("Cardiology Partners", form.Value("txtPatientAffiliate"));
            // The site list starts on site 1 because the page was created under that site.
            Assert.Equal("1", form.Value("lstSites"));
            // A new patient gets the referral panel, so Save also fills in the referral fields.
            Assert.True(form.Shows("pnlReferral"));

            var saved = form.Save();

            // The page HTML is passed as the failure message, so a failed save shows what the
            // server returned.
            Assert.True(saved.Shows("pnlRead"), saved.Html);
            Assert.Equal(id, saved.Text("lblVisibleID"));
            Assert.Equal("Ada", saved.Text("lblFirstName"));
            Assert.Equal("North Clinic", saved.Text("lblSiteName"));
            Assert.Equal("Engines Ltd", saved.Text("lblEmployer"));
            Assert.Equal("P-1", saved.Text("lblInsurancePCN"));
            Assert.Contains("Home: 555-0100", saved.Html);
            Assert.Contains("1 Main St", saved.Html);
            // The dashboard row script appears only when a referral is saved; a plain edit leaves
            // it out.
            Assert.Contains("addDashRow", saved.Html);
            // The four insurance values that Save sends by default reach the plug-in's own table.
            // The row is found by the host patient ID parsed from the saved page.
            Assert.Equal("Carrier|M-1|P-1|01", Scalar("SELECT CONCAT_WS('|', InsuranceCarrier, InsuranceMemberID, InsurancePCN, PersonalRelationshipCode) FROM soeaffiliatepatient.affiliatepatient WHERE PatientID = @p0", saved.SavedPatientID));
        }

        [Fact]
        public void VerifyOpensAnExistingPatientOnlyForItsAffiliateAndWithAccess()
        {
            var id = NewVisibleID();
            var patientID = NewPatientForm(id).Save().SavedPatientID;
            var verify = Get(Form + "?pidt=Site&pid=1");

            // The patient was made under affiliate 1, so a verify with affiliate 2 fails at the
            // affiliate field, even though the ID exists.
            Assert.Equal("The patient specified is not associated with this affiliate.",
                verify.Click("btnVerify", "txtVisibleID", id, "lstSpecialty", "2").ErrorAt("fldSpecialty"));
            // This seeded ID is expected to be refused at the ID field, because the current user
            // has no access to that patient.
            Assert.Equal("You have no access to this patient.",
                verify.Click("btnVerify", "txtVisibleID", "EAST-001", "lstSpecialty", "1").ErrorAt("fldVisibleID"));

            // A matching ID and affiliate open the existing patient straight in the editor with a
            // referral panel. An open through ?id= shows it read-only instead.
            var edit = verify.Click("btnVerify", "txtVisibleID", id, "lstSpecialty", "1");
            Assert.True(edit.Shows("pnlReferral") && edit.Shows("btnSubmit"));
            Assert.Equal("Ada", edit.Value("txtFirstName"));
            // Click fails the test if any of these fields is missing from the edit page, so this
            // also proves the referral fields are present.
            var saved = edit.Click("btnSubmit", "txtLastName", "Byron", "txtInsuranceGroup", "G-2",
                "txtSummary", "Follow-up", "lstUrgency", "1");
            Assert.Equal("Byron", saved.Text("lblLastName"));
            Assert.Contains("addDashRow", saved.Html);
            // The insurance change lands in the plug-in table, not only in the page.
            Assert.Equal("G-2", Scalar("SELECT InsuranceGroup FROM soeaffiliatepatient.affiliatepatient WHERE PatientID = @p0", patientID));
        }

        [Fact]
        public void PhoneNumbersAndAddressesAreAddedChangedAndRemoved()
        {
            var patientID = NewPatientForm(NewVisibleID()).Save().SavedPatientID;

            var edit = Get(Form + "?id=" + patientID).Click("btnEdit");
            // The editor shows one row per saved number plus one blank row. Index 0 is the saved
            // Home number, and index 1 becomes a new number.
            var numbers = edit.Names("txtNumber");
            var saved = edit.Click("btnSubmit", numbers[0], "555-0111", edit.Names("txtType")[1], "Work", numbers[1], "555-0222");
            Assert.Contains("Home: 555-0111", saved.Html);
            Assert.Contains("Work: 555-0222", saved.Html);

            edit = saved.Click("btnEdit");
            // Unchecked boxes are not among the page's fields, so Click lets names ending in
            // chkRemove through. The first remove box belongs to the first phone row. The same
            // post edits address 0 and fills the blank address row 1.
            saved = edit.Click("btnSubmit", edit.Names("chkRemove")[0], "on", edit.Names("txtCity")[0], "Shelbyville",
                edit.Names("txtStreet1")[1], "2 Side St", edit.Names("txtCity")[1], "Ogdenville");
            Assert.DoesNotContain("555-0111", saved.Html);
            Assert.Contains("Work: 555-0222", saved.Html);
            // Street 2 is empty, which gives the empty middle part between the two commas.
            Assert.Contains("1 Main St, , Shelbyville", saved.Html);
            Assert.Contains("2 Side St, , Ogdenville", saved.Html);
        }

        [Fact]
        public void VerifyRequiresAValidIDAndAnAffiliate()
        {
            // Posting verify with nothing entered must give both required-field errors at once.
            // ErrorAt reads them from the page script's pairs of client ID and message.
            var page = Get(Form + "?pidt=Site&pid=1").Click("btnVerify");
            Assert.Equal("The Patient ID is required.", page.ErrorAt("fldVisibleID"));
            Assert.Equal("An affiliate must be selected.", page.ErrorAt("fldSpecialty"));
            // The asterisk is outside the allowed set, so only the character rule fails here.
            Assert.Equal("The Patient ID can only contain letters, numbers, spaces, and the following: ,.()-_'#&.",
                page.Click("btnVerify", "txtVisibleID", "A*B", "lstSpecialty", "1").ErrorAt("fldVisibleID"));
        }

        [Fact]
        public void SaveShowsEveryInvalidFieldAndSavesNothing()
        {
            // Created under the root rather than a site, so no site is preselected and the site
            // error is expected below.
            var form = NewPatientForm(NewVisibleID(), "pidt=Root&pid=0");
            // Each override breaks exactly one field. February 30 is not a date, a single space
            // counts as no gender, urgency 0 means none chosen, the phone number has letters, and
            // the first address loses its street and city.
            var page = form.Save("txtFirstName", "", "txtLastName", "L@st", "txtDateOfBirthMonth", "2", "txtDateOfBirthDay", "30",
                "txtEmail", "ada@", "txtGender", " ", "txtSummary", "", "lstUrgency", "0",
                form.Names("txtNumber")[0], "call me", form.Names("txtStreet1")[0], "", form.Names("txtCity")[0], "");

            Assert.Equal("The first name is required.", page.ErrorAt("fldFirstName"));
            Assert.Equal("The Last Name can only contain letters, numbers, spaces, and the following: ,.()-_'#&.", page.ErrorAt("fldLastName"));
            Assert.Equal("A valid date is required.", page.ErrorAt("fldDateOfBirth"));
            Assert.Equal("The Email Address needs to be in a xxx@xxx.xxx format.", page.ErrorAt("fldEmail"));
            Assert.Equal("Please choose a gender.", page.ErrorAt("fldGender"));
            Assert.Equal("You must specify which site this patient is associated with.", page.ErrorAt("fldSiteName"));
            Assert.Equal("You must provide a summary for this referral.", page.ErrorAt("fldSummary"));
            Assert.Equal("You must specify the urgency of this referral.", page.ErrorAt("fldUrgency"));
            // Client IDs of row fields carry extra text around the field name, so the pattern
            // allows any characters on either side.
            Assert.Equal("The phone number can only contain numbers, spaces, and the following: ()+-.", page.ErrorAt("[^\"]*fldNumber[^\"]*"));
            Assert.Equal("The street is required.", page.ErrorAt("[^\"]*fldStreet1[^\"]*"));
            Assert.Equal("The city is required.", page.ErrorAt("[^\"]*fldCity[^\"]*"));
            Assert.True(page.Shows("pnlEdit"));
            // With no updateDocument script on the page, the failed save stored nothing.
            Assert.DoesNotContain("updateDocument", page.Html);
        }

        [Fact]
        public void APatientIDAlreadyUsedOnTheSiteIsRefused()
        {
            var id = NewVisibleID();
            // Both forms pass verify before either is saved, so verify cannot catch the duplicate.
            // The refusal has to come at save time.
            var first = NewPatientForm(id);
            var second = NewPatientForm(id);
            first.Save();

            var page = second.Save();
            Assert.Equal("This ID is already in use by another patient on this site.", page.ErrorAt("fldVisibleID"));
            Assert.DoesNotContain("updateDocument", page.Html);
        }

        [Fact]
        public void OpenShowsThePatientReadOnlyAndRefusesIDsItCannotOpen()
        {
            var patientID = NewPatientForm(NewVisibleID()).Save().SavedPatientID;

            var page = Get(Form + "?id=" + patientID);
            Assert.True(page.Shows("pnlRead") && page.Shows("btnEdit") && !page.Shows("pnlEdit"));
            Assert.Equal("Lovelace", page.Text("lblLastName"));
            // Save sent month 12, day 10, year 1985, which reads back in month/day/year order.
            Assert.Equal("12/10/1985", page.Text("lblDateOfBirth"));
            Assert.Equal("ada@example.org", page.Text("lblPatientEmail"));
            Assert.Equal("Carrier", page.Text("lblInsuranceCarrier"));
            Assert.Contains("Home: 555-0100", page.Html);
            // The plug-in's own row ID for the patient, which differs from the host patient ID.
            var rowID = Scalar("SELECT AffiliatePatientID FROM soeaffiliatepatient.affiliatepatient WHERE PatientID = @p0", patientID);
            // Opening writes an audit line with action Open. It carries both the host patient ID
            // and the affiliate row ID as the object ID.
            Assert.Matches("\"Action\":\"Open\".*\"PatientID\":" + patientID + ",.*\"ObjectID\":" + rowID + ",", ServerLog);

            // Three failed opens: an ID of zero, an ID with no patient, and patient 1, which
            // exists but which the current user is expected not to reach.
            Assert.Contains("The ID of the patient is required.", Get(Form + "?id=0").Html);
            Assert.Contains("Unable to find the patient ID 999999", Get(Form + "?id=999999").Html);
            Assert.Contains("You do not have access to patient ID 1", Get(Form + "?id=1").Html);
        }

        [Fact]
        public void EditSavesThePatientAndItsAffiliateRowWithoutAReferral()
        {
            var patientID = NewPatientForm(NewVisibleID()).Save().SavedPatientID;

            var edit = Get(Form + "?id=" + patientID).Click("btnEdit");
            Assert.Equal("Ada", edit.Value("txtFirstName"));
            Assert.Equal("Carrier", edit.Value("txtInsuranceCarrier"));
            // Editing an existing patient shows no referral panel.
            Assert.False(edit.Shows("pnlReferral"));

            var saved = edit.Click("btnSubmit", "txtFirstName", "Augusta", "txtInsuranceCarrier", "New Carrier");
            Assert.Equal("Augusta", saved.Text("lblFirstName"));
            Assert.Equal("New Carrier", saved.Text("lblInsuranceCarrier"));
            // No referral is saved, so there is no dashboard row.
            Assert.DoesNotContain("addDashRow", saved.Html);
            Assert.Equal("New Carrier", Scalar("SELECT InsuranceCarrier FROM soeaffiliatepatient.affiliatepatient WHERE PatientID = @p0", patientID));

            // A patient without an affiliate row gets one on its next save.
            Scalar("DELETE FROM soeaffiliatepatient.affiliatepatient WHERE PatientID = @p0", patientID);
            // With its row deleted, another edit and save is expected to recreate the row with the
            // new value.
            saved = saved.Click("btnEdit").Click("btnSubmit", "txtInsuranceCarrier", "Third Carrier");
            Assert.Equal("Third Carrier", saved.Text("lblInsuranceCarrier"));
            Assert.Equal("Third Carrier", Scalar("SELECT InsuranceCarrier FROM soeaffiliatepatient.affiliatepatient WHERE PatientID = @p0", patientID));
        }

        [Fact]
        public void CancelReturnsToTheStoredValuesOrClosesTheTabOfAnUnsavedPatient()
        {
            var patientID = NewPatientForm(NewVisibleID()).Save().SavedPatientID;

            // Cancel posts a changed first name, yet the read view must show the stored value.
            var read = Get(Form + "?id=" + patientID).Click("btnEdit").Click("btnCancel", "txtFirstName", "Changed");
            Assert.True(read.Shows("pnlRead"));
            Assert.Equal("Ada", read.Text("lblFirstName"));

            // The tab index from the query goes into the close script. A value that is not a
            // number, such as x, gives -1.
            Assert.Contains("closeTabByIndex(3)", Get(Form + "?pidt=Site&pid=1&tabIndex=3").Click("btnCancel").Html);
            Assert.Contains("closeTabByIndex(-1)", Get(Form + "?pidt=Site&pid=1&tabIndex=x").Click("btnCancel").Html);
        }
    }
}
