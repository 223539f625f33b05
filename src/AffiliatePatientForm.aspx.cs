/*
 * Drives a Web Forms page that opens, creates and edits a patient together with its companion
 * AffiliatePatient row, which holds the employer and insurance fields, and can also add a referral
 * when the patient is saved. Page_Load registers scripts, sets the database initializer and hands
 * off to ProcessRequest; OpenObject and CreateObject are the overrides that load an existing
 * patient or start a blank one. btnVerify_Click looks a visible ID up first and then either opens
 * that patient or starts a new one. btnSubmit_Click saves Patient data through
 * SecondOpinion.UnitOfWorkScope, then saves the AffiliatePatient row through the unqualified
 * UnitOfWorkScope, whose DbContext exposes AffiliatePatients, and then writes an audit entry.
 * Between postbacks only stillNew persists through ViewState; isNewPatient and thePatientID are
 * plain fields that start over on each request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Globalization;
using System.Data.Entity;
using SecondOpinion;

using MediaFuture.Web;
using MediaFuture.Web.FormInput;
using System.IO;
using AjaxControlToolkit;

namespace FormPlugin_AffiliatePatient
{
    public partial class AffiliatePatientForm : SOFormBasePage
    {
        // other controls are defined as part of the partial classes defined in the .designer.cs files

        private IEnumerable<Site> _UserSites;
        /// <summary>
        /// Created in Page_Load on every request. Page_LoadComplete registers the input controls
        /// through it, and the validation methods add field errors to it.
        /// </summary>
        private FormInputManager _FormInputManager;

        /// <summary>
        /// Kept in ViewState so it survives postbacks. btnVerify_Click sets it when the typed ID
        /// matches an existing patient, and btnSubmit_Click clears it after a save. UpdateControls
        /// reads it to keep the referral panel open while an existing patient is in edit mode.
        /// </summary>
        private Boolean stillNew
        {
            get
            {
                // On the first read of a request with no stored value, false is written, so the
                // unboxing cast below never meets null.
                if (ViewState["stillNew"] == null)
                {
                    ViewState["stillNew"] = false;
                }

                return (Boolean)ViewState["stillNew"];
            }
            set
            {
                ViewState["stillNew"] = value;
            }
        }

        /// <summary>
        /// Scripts and the initializer are set up before ProcessRequest runs, so any open or create
        /// it triggers already has them in place.
        /// </summary>
        protected void Page_Load(object sender, EventArgs e)
        {
            // The version query string changes the script URL whenever Version changes, so a
            // browser does not keep using a cached older copy.
            ScriptManager1.Scripts.Add(new ScriptReference(ResolveUrl("~/scripts/common.js?v=" + Version)));
            ScriptManager1.Scripts.Add(new ScriptReference(ResolveUrl("~/scripts/soform.js?v=" + Version)));

            _FormInputManager = FormInputManager.InitInstance(this);

            // This runs before ProcessRequest, which can reach OpenObject and its
            // AffiliatePatients query.
            setDBInitializer();

            ProcessRequest();
        }

        /// <summary>
        /// LoadComplete fires after the postback click handlers. Registering the inputs here
        /// therefore sees the panel visibility those handlers just set.
        /// </summary>
        protected override void Page_LoadComplete(object sender, EventArgs e)
        {
            _FormInputManager.AddAndRegisterFormInputControls();
            base.Page_LoadComplete(sender, e);
        }

        /// <summary>
        /// Database.SetInitializer is process-wide for each context type. Calling it on every load
        /// replaces the registration for fpAffiliatePatientDbContext; it does not stack
        /// registrations.
        /// </summary>
        public void setDBInitializer()
        {
            using (UnitOfWorkScope unitOfWork = new UnitOfWorkScope())
            {
                Database.SetInitializer<fpAffiliatePatientDbContext>(new AffiliatePatientDbInitializer());
            }
        }
        /// <summary>
        /// Not kept in ViewState, so it is false again at the start of each postback. CreateObject
        /// sets it, and UpdateControls branches on it.
        /// </summary>
        private bool isNewPatient = false; // When true, this is the first time the affiliate has clicked in
        private int thePatientID = 0;      // Holds the PatientID of a newly created patient

        /// <summary>
        /// Loads an existing patient, checks the current user's access, records an Open audit entry
        /// and then fills the list and the controls. The site and visible ID are copied into locals
        /// inside the first scope, and the audit call after both scopes close uses those copies.
        /// </summary>
        protected override void OpenObject(int objectID)
        {
            // Zero and negative IDs mean "no patient" throughout the page; btnSubmit_Click treats
            // PatientID <= 0 as a new patient.
            if (objectID <= 0)
                throw new ArgumentOutOfRangeException("objectID", "The ID of the patient is required.");

            this.PatientID = objectID;

            Patient patient = null;
            int auditSiteID;
            string auditSiteName;
            string auditPatientVisibleID;

            using (SecondOpinion.UnitOfWorkScope unitOfWork = new SecondOpinion.UnitOfWorkScope())
            {
                this.isNewPatient = false;

                patient = this.Bus.Dal.GetPatientByPatientID(this.PatientID);
                if (patient == null)
                    throw new ApplicationException("Unable to find the patient ID " + objectID);

                // Access is enforced by throwing, so a user without access never gets a filled
                // form.
                if (!this.Bus.UserHasAccessToPatient(this.CurrentUser, patient))
                    throw new ApplicationException("You do not have access to patient ID " + objectID);

                this.Patient = patient;
                this.PatientID = patient.PatientID;

                // Passing the patient locks the site list to that patient's site and hides it.
                this.LoadUserSites(patient);

                auditSiteID = patient.Site.SiteID;
                auditSiteName = patient.Site.Name;
                auditPatientVisibleID = patient.VisibleID;
            }

            AffiliatePatient patientRecord = null;
            using (UnitOfWorkScope unitOfWork = new UnitOfWorkScope())
            {
                // A patient with no affiliate row yields null here, and the audit entry then
                // records ObjectID 0.
                patientRecord = unitOfWork.DbContext.AffiliatePatients.Where(x => x.PatientID == PatientID).FirstOrDefault();
            }

            // This holds the final value for Affiliate Patient Table ID
            int auditAffilPatientId = patientRecord != null ? patientRecord.AffiliatePatientID : 0;

            // The audit entry is written before the controls load, so it is recorded even if
            // filling the controls fails afterwards.
            this.Bus.AuditEntry(
                new AuditParams
                {
                    Action = "Open",
                    Source = "Form",
                    CUID = this.CurrentUserID,
                    CUUsername = this.CurrentUser.UserName,

                    SiteID = auditSiteID,
                    SiteName = auditSiteName,
                    PatientID = this.PatientID,
                    PatientVisibleID = auditPatientVisibleID,
                    ReferralID = 0,
                    ReferralVisibleID = "",
                    ObjectType = "Plugin",
                    ObjectID = auditAffilPatientId,
                    ObjectAddtnl = "FormPlugin_AffiliatePatient"
                }
            );

            // The list is bound first because LoadControls copies lstSpecialty.SelectedItem.Text
            // into txtPatientAffiliate. After a verify, LoadSpecialties reselects the item whose
            // text btnVerify_Click placed in txtPatientAffiliate, and LoadControls then copies
            // that same text back.
            LoadSpecialties();

            LoadControls(objectID);
            UpdateControls();
        }

        /// <summary>
        /// Starts a blank patient in edit mode and writes nothing to the database; the patient
        /// exists only after btnSubmit_Click. With isNewPatient true, UpdateControls decides
        /// between the verify and verified panels from txtPatientVisibleID.
        /// </summary>
        protected override void CreateObject(IDType parentIDType, int parentID)
        {
            using (SecondOpinion.UnitOfWorkScope unitOfWork = new SecondOpinion.UnitOfWorkScope())
            {
                this.isNewPatient = true;
                this.InEditMode = true;
                this.LoadUserSites(null);
                UpdateControls();

                // A null source gives empty editors, so every phone number and address entered
                // here comes back as an addition when the form is saved.
                AddressesControl.LoadAddresses(null, 0);
                PhoneNumbersControl.LoadPhoneNumbers(null, 0);
            }

            LoadSpecialties();
        }

        /// <summary>
        /// Binds the user's sites. The "0" placeholder is inserted only when there is more than one
        /// site. With exactly one site that site is the only item, so it is the selection, and
        /// FieldsAreValid never sees "0". Example: three sites give four items, with "--Choose a
        /// site--" at index 0.
        /// </summary>
        private void LoadUserSites(Patient patient)
        {
            // Load the sites this user is a member of:
            this._UserSites = this.CurrentUserAvailableSites;
            lstSites.DataSource = this._UserSites;
            lstSites.DataBind();

            // Count() walks the enumerable to decide whether a placeholder is needed.
            if (this._UserSites.Count() > 1)
                lstSites.Items.Insert(0, new ListItem("--Choose a site--", "0"));

            if (patient != null)
            {
                // This was called in editing a patient (and not creating a new patient)
                // In this case, we want to set and lock the site
                WebUtil.SelectListItemByValue(lstSites, patient.Site.Name, patient.Site.SiteID.ToString());
                // The site of an existing patient is fixed, so the chooser is hidden once it is
                // selected.
                fldlstSites.Visible = false;
            }
            else
            {
                // create action - check for query string to see if we're creating a patient from a site and autochoose
                // their site if it's available to them:
                if (Request["pidt"] != null)
                {
                    String pidt = Request["pidt"];
                    if (pidt == "Site")
                    {
                        // the patient's site's available to this user - set their site list to that site:
                        if (Request["pid"] != null)
                        {
                            // int.Parse needs pid to be numeric here and throws a FormatException
                            // on any other text.
                            int siteID = int.Parse(Request["pid"]);
                            // The site is looked up by ID, and a selection is attempted only when
                            // a site comes back.
                            Site site = Bus.Dal.GetSiteBySiteID(siteID);
                            if (site != null)
                            {
                                // site available to this user - autoselect it:
                                WebUtil.SelectListItemByValue(lstSites, site.Name, site.SiteID.ToString());
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Switches between read mode and edit mode. For new patients the verify step gates the
        /// rest: while txtPatientVisibleID is empty only pnlVerify shows, and once it has text
        /// pnlVerify hides and pnlVerified and pnlReferral show.
        /// </summary>
        private void UpdateControls()
        {
            // Show/hide save button:
            btnSubmit.Visible = this.InEditMode;

            // Show/hide edit buttons:
            btnEdit.Visible = !this.InEditMode;

            // Show/hide cancel button:
            btnCancel.Visible = this.InEditMode;

            // Show/hide read-only panel:
            pnlRead.Visible = !this.InEditMode;

            // Show/hide edit panel:
            pnlEdit.Visible = this.InEditMode;

            // if this is an existing patient then don't show the site they're tied to nor any affilaite-specific information
            if (!this.isNewPatient) {
                // Existing patients skip the verify step entirely, so their panels are set to
                // fixed values.
                fldlstSites.Visible = false;
                pnlVerified.Visible = true;
                pnlVerify.Visible = false;
                // This decides whether a save creates a referral, because FieldsAreValid and
                // SaveControls act only when pnlReferral and pnlVerified are both visible. In read
                // mode the panel shows; in edit mode it shows only while stillNew is true, that
                // is, right after a verify that found the patient.
                pnlReferral.Visible = !this.InEditMode || this.stillNew;
                // We want to hide the original entered text field as their needs to be only one displayed
                fldPatientAffiliate.Visible = false;
            } else {
                // Example: btnVerify_Click finds no match and copies "A100" into
                // txtPatientVisibleID, so both panels show and the verify panel hides.
                pnlVerified.Visible = pnlReferral.Visible = !String.IsNullOrEmpty(txtPatientVisibleID.Text);
                pnlVerify.Visible = String.IsNullOrEmpty(txtPatientVisibleID.Text);
            }
        }

        /// <summary>
        /// Returns null and sets dob when the three boxes form a valid date, and returns a message
        /// otherwise. Example: month "3", day "7", year "1980" join into "3/7/1980", which parses
        /// as 7 March 1980. All three boxes blank give "//", which fails.
        /// </summary>
        private string GetDobOrError(out DateTime dob)
        {
            var dobText = txtDateOfBirthMonth.Text.Trim() + "/"
                + txtDateOfBirthDay.Text.Trim() + "/"
                + txtDateOfBirthYear.Text.Trim();

            // In the format the "/" stands for the culture's date separator. Fixing en-US makes it
            // match the literal "/" used above, whatever the server's culture.
            if (!DateTime.TryParseExact(dobText, "M/d/yyyy", new CultureInfo("en-US"), DateTimeStyles.None, out dob))
                return "A valid date is required.";

            return null;
        }

        /// <summary>
        /// Checks made before the form moves past the verify step: the ID format, that a specialty
        /// is chosen, and, if a patient with that visible ID exists, that the user can access it
        /// and that it has a referral in the chosen specialty. An ID with no matching patient
        /// passes, and the caller then starts a new patient.
        /// </summary>
        private bool VerifyFieldsAreValid()
        {
            var manager = FormInputManager.Instance;

            // Validate form input contents. For any control that gets in error, call the .ShowError(errorMessage) method
            // on the FormInputField that wraps it.

            manager.EnsureFilledIn(txtVisibleID, fldVisibleID.ClientID, "The Patient ID is required.",
               @"^[ ',.()\-\w#&]+$", @"The Patient ID can only contain letters, numbers, spaces, and the following: ,.()-_'#&.");

            // Index 0 is the placeholder LoadSpecialties inserts; -1 (nothing selected) is
            // rejected as well.
            if (lstSpecialty.SelectedIndex < 1)
            {
                _FormInputManager.AddFormInputError(fldSpecialty, "An affiliate must be selected.");
            }

            using (var unitOfWork = new SecondOpinion.UnitOfWorkScope())
            {
                // The match is on the exact visible ID text, across all sites, and the first match
                // is taken.
                var patient = unitOfWork.DbContext.Patients.Where(p => p.VisibleID == txtVisibleID.Text).FirstOrDefault();
                if (patient != null)
                {
                    // check if current user has access:
                    if (!Bus.UserHasAccessToPatient(CurrentUser, patient))
                    {
                        _FormInputManager.AddFormInputError(fldVisibleID, "You have no access to this patient.");
                    }
                    else
                    {
                        // Check to make sure we can associate the patient with this specialty
                        var referrals = patient.Referrals;
                        // Example: if the selected specialty value is 12, the check passes only
                        // when one of the patient's referrals has SpecialtyID 12.
                        if (!referrals.Any(pr => pr.Specialty.SpecialtyID == int.Parse(lstSpecialty.SelectedValue)))
                        {
                            _FormInputManager.AddFormInputError(fldSpecialty, "The patient specified is not associated with this affiliate.");
                        }
                    }
                }
            }

            // Every check runs before the errors are shown, so the user sees all the failing
            // fields at once.
            if (manager.HasFormInputErrors)
            {
                manager.ShowFormInputErrors();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Full validation before a save. It checks the names and ID format, an optional email, the
        /// date of birth, gender, the phone and address editors, the site choice, that the visible
        /// ID is unique within the site, and the referral fields when a referral will be created.
        /// Everything runs inside one SecondOpinion scope so the uniqueness count can query its
        /// DbContext.
        /// </summary>
        private bool FieldsAreValid()
        {

            using (var unitOfWork = new SecondOpinion.UnitOfWorkScope())
            {
                // Validate form input contents. For any control that gets in error, call the .ShowError(errorMessage) method
                // on the FormInputField that wraps it.
                var manager = FormInputManager.Instance;
                // Put some constraints on these fields for odd symbols
                
                manager.EnsureFilledIn(txtVisibleID, fldVisibleID.ClientID, "The patient ID is required.",
                    @"^[ ',.()\-\w#&]+$", @"The Patient ID can only contain letters, numbers, spaces, and the following: ,.()-_'#&.");
                manager.EnsureFilledIn(txtFirstName, fldFirstName.ClientID, "The first name is required.",
                    @"^[ ',.()\-\w#&]+$", @"The First Name can only contain letters, numbers, spaces, and the following: ,.()-_'#&.");
                manager.EnsureFilledIn(txtLastName, fldLastName.ClientID, "The last name is required.",
                    @"^[ ',.()\-\w#&]+$", @"The Last Name can only contain letters, numbers, spaces, and the following: ,.()-_'#&.");
                if (!String.IsNullOrEmpty(txtEmail.Text))
                {
                    _FormInputManager.EnsureFilledIn(txtEmail, fldEmail.ClientID, "The Email Address is invalid.",
                        @"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$", @"The Email Address needs to be in a xxx@xxx.xxx format.");
                }

                DateTime dob;
                // The parsed date is discarded here; SaveControls parses the boxes again when it
                // saves.
                var dobError = GetDobOrError(out dob);
                if (dobError != null)
                    fldDateOfBirth.ShowError(dobError);

                if (String.IsNullOrEmpty(txtGender.Text.Trim()))
                    fldGender.ShowError("Please choose a gender.");

                // verify phone numbers and addresses:
                PhoneNumbersControl.EnsureFieldsAreValid(manager);
                // Like the phone editor on the line above, the address editor validates its own
                // rows into the same manager.
                AddressesControl.EnsureFieldsAreValid(manager);

                // "0" is the placeholder, which exists only when the user has more than one site.
                if (lstSites.SelectedItem.Value == "0")
                    fldSiteName.ShowError("You must specify which site this patient is associated with.");
                else
                {
                    int siteId = int.Parse(lstSites.SelectedValue);
                    // spin through existing patients to make sure the patient visible ID isn't already in use:
                    if (!String.IsNullOrEmpty(txtVisibleID.Text))
                    {
                        int count = 0;
                        if (Patient != null)
                        {
                            // get the actual patient so it's loaded into our DbContext - otherwise the "p.PatientID != Patient.PatientID" will fail because Patient.PatientID will not
                            // match the p.PatientID value since Patient is from a different DbContext:
                            var patient = Bus.Dal.GetPatientByPatientID(Patient.PatientID);
                            // The patient being edited is left out of the count, so saving it
                            // again with its own unchanged ID does not clash. Example: on site 4,
                            // "A100" held only by patient 57 gives a count of 0 when editing 57,
                            // but 1 when creating a new patient.
                            count = unitOfWork.DbContext.Patients.Count(pc => (pc.Site.SiteID == siteId && pc.VisibleID == txtVisibleID.Text && pc.PatientID != patient.PatientID));
                        }
                        else
                        {
                            // A new patient has no row of its own yet, so any patient on the site
                            // with the same ID is a clash.
                            count = unitOfWork.DbContext.Patients.Count(pc => (pc.Site.SiteID == siteId && pc.VisibleID == txtVisibleID.Text));
                        }

                        if (count > 0)
                        {
                            _FormInputManager.AddFormInputError(fldVisibleID, "This ID is already in use by another patient on this site.");
                        }
                    }
                }

                // The same condition SaveControls uses before creating a referral, so these fields
                // are required only when a referral will actually be written.
                if (pnlReferral.Visible && pnlVerified.Visible)
                {
                    manager.EnsureFilledIn(txtSummary, fldSummary.ClientID, "You must provide a summary for this referral.");
                    // Urgency "0" is the placeholder value; SaveControls stores the selected
                    // index, not the value.
                    if (lstUrgency.SelectedItem.Value == "0")
                        fldUrgency.ShowError("You must specify the urgency of this referral.");
                }

                if (manager.HasFormInputErrors)
                {
                    manager.ShowFormInputErrors();
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Saves in two stages: first the Patient and any referral through the SecondOpinion scope,
        /// then the AffiliatePatient row through the plugin scope, and finally an Update or Create
        /// audit entry. Afterwards it resets the page flags, reloads the controls from the database
        /// and tells the parent page to refresh.
        /// </summary>
        protected void btnSubmit_Click(object sender, EventArgs e)
        {
            if (!this.FieldsAreValid())
                return;

            // PatientID is positive once OpenObject or LoadControls has loaded a patient, and 0
            // while a new one is being created.
            Boolean new_patient = (this.PatientID <= 0);
            AffiliatePatient patientRecord = null;
            Patient patient;
            int auditSiteID;
            string auditSiteName;
            string auditPatientVisibleID;

            if (!new_patient)
            {
                // Update patient:
                using (var unitOfWork = new SecondOpinion.UnitOfWorkScope())
                {
                    // Loading the patient through this scope's DbContext means the edits made by
                    // SaveControls are tracked by the SaveChanges below.
                    patient = unitOfWork.DbContext.Patients.SingleOrDefault(p => p.PatientID == PatientID);
                    patient.UpdatedDt = DateTime.Now;
                    patient.Locked = false;

                    // SaveControls may add and save a referral that looks the patient up by ID,
                    // which works here because an existing patient already has one.
                    SaveControls(unitOfWork, patient);

                    unitOfWork.SaveChanges();

                    // Adjust the saved PatientID to reflect the newly saved patient - prevents the zero value variable from marking the referral as a new referral (and hence update the wrong referral)
                    this.thePatientID = patient.PatientID;

                    // Update our instance to the current patient record:
                    this.Patient = patient;
                    this.PatientID = patient.PatientID;

                    // These external updates run after SaveChanges, so they receive the values
                    // just saved.
                    SecondOpinion.ZimbraLink zimbraLink = new SecondOpinion.ZimbraLink();
                    zimbraLink.createZimbraContact(patient);

                    // patient registration complete - update side menu:
                    SecondOpinion.SOOEMRAPI.SOOEMRAPI.updatePatient(patient, CurrentUserID);

                    // Copied while the scope is open for the audit entry written after both scopes
                    // close.
                    auditSiteID = patient.Site.SiteID;
                    auditSiteName = patient.Site.Name;
                    auditPatientVisibleID = patient.VisibleID;
                }

                using (var unitOfWork = new UnitOfWorkScope())
                {
                    // An upsert: the existing affiliate row is updated, or a new one is added if
                    // the patient has none.
                    patientRecord = unitOfWork.DbContext.AffiliatePatients.Where(x => x.PatientID == PatientID).FirstOrDefault();
                    // A patient saved without an affiliate record gets one now.
                    if (patientRecord == null)
                    {
                        patientRecord = unitOfWork.DbContext.Create<AffiliatePatient>();
                        patientRecord.PatientID = PatientID;
                        unitOfWork.DbContext.Add(patientRecord);
                    }
                    // Ensures that the patient id is set correctly
                    this.PatientID = patientRecord.PatientID;

                    // Overwrites every affiliate field with the current text box values, including
                    // ones left blank.
                    this.UpdateAffilPatient(patientRecord, patient);
                    unitOfWork.SaveChanges();
                }

                // The affiliate ID is read after SaveChanges, so a row added just above is
                // recorded with the key it received on save.
                this.Bus.AuditEntry(
                    new AuditParams
                    {
                        Action = "Update",
                        Source = "Form",
                        CUID = this.CurrentUserID,
                        CUUsername = this.CurrentUser.UserName,

                        SiteID = auditSiteID,
                        SiteName = auditSiteName,
                        PatientID = this.PatientID,
                        PatientVisibleID = auditPatientVisibleID,
                        ReferralID = 0,
                        ReferralVisibleID = "",
                        ObjectType = "Plugin",
                        ObjectID = patientRecord.AffiliatePatientID,
                        ObjectAddtnl = "FormPlugin_AffiliatePatient"
                    }
                );
            }
            else
            {
                // Create and save new patient first before adding the affiliate patient
                using (var unitOfWork = new SecondOpinion.UnitOfWorkScope())
                {
                    // A new patient must be saved before anything refers to it.
                    patient = unitOfWork.DbContext.Create<Patient>();
                    patient.UpdatedDt = patient.CreatedDt = DateTime.Now;
                    patient.Locked = false;
                    patient.Author = this.CurrentUser;

                    unitOfWork.DbContext.Add(patient);
                    // This first save gives the patient its PatientID. SaveControls below may
                    // create a referral that looks the patient up by that ID.
                    unitOfWork.SaveChanges();

                    // FieldsAreValid has already rejected the "0" placeholder, so this parse gets
                    // a real site ID.
                    patient.Site = Bus.Dal.GetSiteBySiteID(int.Parse(lstSites.SelectedValue));
                    unitOfWork.SaveChanges();

                    SaveControls(unitOfWork, patient);

                    // Commits the field values, phone numbers and addresses that SaveControls
                    // applied.
                    unitOfWork.SaveChanges();

                    // Adjust the saved PatientID to reflect the newly saved patient - prevents the zero value variable from marking the referral as a new referral (and hence update the wrong referral)
                    this.thePatientID = patient.PatientID;

                    // Update our instance to the current patient record:
                    this.Patient = patient;
                    // From here PatientID is positive, so a later submit takes the update branch.
                    this.PatientID = patient.PatientID;

                    // Create new patient in Zimbra
                    SecondOpinion.ZimbraLink zimbraLink = new SecondOpinion.ZimbraLink();
                    // Runs only after the final save, so the contact is built from the complete
                    // patient.
                    zimbraLink.createZimbraContact(patient);

                    // patient registration complete - update side menu:
                    SecondOpinion.SOOEMRAPI.SOOEMRAPI.updatePatient(patient, this.CurrentUserID);

                    // Navigate to the created patient and jump back to the first tab
                    string script = "parent.ObjHandler.navigate('Patient'," + patient.PatientID + ");parent.Review.$tabs.tabs({ selected: 0 });";
                    // Tells the parent frame to open the new patient by its ID and switch to the
                    // first tab.
                    ScriptManager.RegisterStartupScript(this, GetType(), "Navigate", script, true);

                    // Read while the scope is open, for the audit entry below.
                    auditSiteID = patient.Site.SiteID;
                    auditSiteName = patient.Site.Name;
                    auditPatientVisibleID = patient.VisibleID;
                }


                using (var unitOfWork = new UnitOfWorkScope())
                {
                    // A new patient never has an affiliate row, so one is always created;
                    // UpdateAffilPatient links it through the saved PatientID.
                    patientRecord = unitOfWork.DbContext.Create<AffiliatePatient>();
                    this.UpdateAffilPatient(patientRecord, patient);
                    unitOfWork.DbContext.Add(patientRecord);
                    unitOfWork.SaveChanges();
                }

                this.Bus.AuditEntry(
                    new AuditParams
                    {
                        Action = "Create",
                        Source = "Form",
                        CUID = this.CurrentUserID,
                        CUUsername = this.CurrentUser.UserName,

                        SiteID = auditSiteID,
                        SiteName = auditSiteName,
                        PatientID = this.PatientID,
                        PatientVisibleID = auditPatientVisibleID,
                        ReferralID = 0,
                        ReferralVisibleID = "",
                        ObjectType = "Plugin",
                        ObjectID = patientRecord.AffiliatePatientID,
                        ObjectAddtnl = "FormPlugin_AffiliatePatient"
                    }
                );
            }

            // Clearing stillNew stops later edits of this patient from showing the referral panel
            // again, so they do not create another referral.
            this.stillNew = false;
            this.isNewPatient = false;
            this.InEditMode = false;

            // Reloading from the database makes the read-mode labels show exactly what was stored.
            LoadControls(patient.PatientID);
            UpdateControls();
            RaiseFormChangedForPatient(patient);
        }

        /// <summary>
        /// Asks the parent page to refresh the patient's document and status. The enum concatenates
        /// as its name; example: PatientID 57 with TabName null gives
        /// "parent.ObjHandler.updateDocument('Patient',57,'');".
        /// </summary>
        private void RaiseFormChangedForPatient(Patient patient)
        {
            // Refresh the status bar and the document text so this update can propagate (after save is complete)
            String script = "parent.ObjHandler.updateDocument('" + IDType.Patient + "'," + this.PatientID + ",'" + (this.TabName ?? "") + "');";
            ScriptManager.RegisterStartupScript(this, GetType(), "UpdateDocument", script, true);
        }

        /// <summary>
        /// Asks the parent page to refresh its object list and close a tab. Only a parsed integer
        /// is written into the script, so the call always receives a number. Example: tabIndex=2
        /// gives closeTabByIndex(2), while a missing or non-numeric value leaves -1, which closes
        /// the selected tab.
        /// </summary>
        private void RaiseFormCloseForPatient()
        {
            // Default to closing the currently selected tab
            String tabIndex = "-1";

            // Provide us with a specified tab index
            if ( Request[ "tabIndex"] != null )
            {
                int index;
                if (int.TryParse(Request[ "tabIndex" ], NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                {
                    tabIndex = index.ToString(CultureInfo.InvariantCulture);
                }
            }

            // Refresh the left side listing and close the tab
            String script = "parent.ObjHandler.getObjectList();" +
                            "parent.ObjHandler.closeTabByIndex("+ tabIndex + ");";

            // Registers the script under the key "UpdateObjectList", so it runs when the page
            // loads again in the browser.
            ScriptManager.RegisterStartupScript(this, GetType(), "UpdateObjectList", script, true);
        }

        /// <summary>
        /// Edits start from the stored values, because the controls are reloaded from the database
        /// before the panels switch.
        /// </summary>
        protected void btnEdit_Click(object sender, EventArgs e)
        {
            this.isNewPatient = false;
            this.InEditMode = true;
            this.LoadControls(this.PatientID);
            this.UpdateControls();
        }

        /// <summary>
        /// Discards the input. An unsaved new patient has nothing to go back to, so its tab is
        /// closed; an existing patient is reloaded from the database.
        /// </summary>
        protected void btnCancel_Click(object sender, EventArgs e)
        {
            InEditMode = false;

            if (PatientID <= 0) {   // Handle the creation of a new patient and closing prior to saving
                RaiseFormCloseForPatient();
            } else {
                // Patient was set by the last OpenObject or LoadControls, so the reload uses the
                // stored patient.
                LoadControls(Patient.PatientID);
                UpdateControls();
            }
        }

        /// <summary>
        /// Copies the form onto a patient tracked by unitOfWork; the caller commits with
        /// SaveChanges. The visible ID and names are trimmed, while email and gender are stored as
        /// typed. A referral is added only when both the verified panel and the referral panel are
        /// showing.
        /// </summary>
        private void SaveControls(SecondOpinion.UnitOfWorkScope unitOfWork, Patient patient)
        {
            // Save all the user-modifiable fields in the patient classifier.
            patient.VisibleID = txtVisibleID.Text.Trim();
            patient.FirstName = txtFirstName.Text.Trim();
            patient.LastName = txtLastName.Text.Trim();
            patient.Email = txtEmail.Text;

            // Format DOB text string for input and specify culture
            var dob = new DateTime();
            // The result is ignored because FieldsAreValid has already checked the same boxes, so
            // dob holds the parsed date.
            GetDobOrError(out dob);
            patient.DateOfBirth = dob;
            patient.Gender = txtGender.Text;

            // Records this form's page as the patient's view page.
            patient.ViewPageName = "Plugins/AffiliateProtocol/AffiliatePatientForm.aspx";

            SavePhoneNumbers(unitOfWork, patient);
            SaveAddresses(unitOfWork, patient);

            // If this is a new / unverified patient, then they don't need a referrral - even if they're surrounded by a form that is tied to a referral
            if (pnlVerified.Visible && pnlReferral.Visible)
            {
                // Only the verified path shown in the panels leads here; each save that reaches
                // this point adds a new referral.
                Referral referral = unitOfWork.DbContext.Create<Referral>();
                referral.CreatedDt = referral.UpdatedDt = DateTime.Now;

                referral.Summary = txtSummary.Text;
                referral.Patient = Bus.Dal.GetPatientByPatientID(patient.PatientID);
                referral.Author = CurrentUser;
                // Stores the list position, so the order of lstUrgency items defines the urgency
                // codes.
                referral.Urgency = lstUrgency.SelectedIndex;

                // Make sure we grab the right specialty ID
                int specialtyId = Convert.ToInt32(lstSpecialty.Items.FindByText(txtPatientAffiliate.Text).Value);
                // The specialty is found by matching txtPatientAffiliate to the list item text;
                // that text was copied from the selected specialty by btnVerify_Click or
                // LoadControls.
                referral.Specialty = SecondOpinionBus.Instance.Dal.GetSpecialtyBySpecialtyID(specialtyId);

                referral.Body = txtBody.Text;
                referral.Complete = false;
                referral.Ready = false;
                referral.SecondaryID = txtReferralID.Text;

                unitOfWork.DbContext.Add(referral);
                // Saved at once so the referral has its ID before the dashboard row and the
                // SOOEMRAPI update are built from it.
                unitOfWork.SaveChanges();

                // Adds a row for the new referral to the parent page's tabWRIHC dashboard table.
                string script = "parent.addDashRow('tabWRIHC','" + SecondOpinion.Dashboard.CDM.newRowForWRIHC(referral, true, this.CurrentUser) + "');";
                ScriptManager.RegisterStartupScript(this, GetType(), "addRow", script, true);

                // Keeps only the scheme, host and port: the path is removed first, then everything
                // from "?" on is dropped.
                String url = Request.Url.AbsoluteUri.Replace(Request.Url.AbsolutePath, "").Split('?')[0];
                SecondOpinion.SOOEMRAPI.SOOEMRAPI.updateReferral(referral, CurrentUserID, url);
            }
        }

        /// <summary>
        /// Applies the phone editor's changes to the patient: deletions by ID, updates copied onto
        /// the matching item in patient.PhoneNumbers, and additions appended to that collection.
        /// Nothing is saved here; the caller's SaveChanges commits all of it.
        /// </summary>
        private void SavePhoneNumbers(SecondOpinion.UnitOfWorkScope unitOfWork, Patient patient)
        {
            PhoneNumbersControl.PhoneNumberChanges changes = PhoneNumbersControl.GetPhoneNumberChanges();
            foreach (PhoneNumber p in changes.Deleted)
            {
                unitOfWork.DbContext.RemoveByID<PhoneNumber>(p.PhoneNumberID);
            }
            foreach (PhoneNumber p in changes.Updated)
            {
                // Each updated number is expected to already exist in the patient's collection,
                // matched by PhoneNumberID.
                PhoneNumber phoneNumber = patient.PhoneNumbers.SingleOrDefault(pn => pn.PhoneNumberID == p.PhoneNumberID);
                phoneNumber.Number = p.Number;
                phoneNumber.PhoneNumberType = p.PhoneNumberType;
                phoneNumber.UpdatedDt = DateTime.Now;
            }
            foreach (PhoneNumber p in changes.Added)
            {
                patient.PhoneNumbers.Add(p);
            }
        }

        /// <summary>
        /// Works like SavePhoneNumbers, but for the address editor's deletions, updates and
        /// additions.
        /// </summary>
        private void SaveAddresses(SecondOpinion.UnitOfWorkScope unitOfWork, Patient patient)
        {
            AddressesControl.AddressChanges changes = AddressesControl.GetAddressChanges();
            foreach (Address ad in changes.Deleted)
            {
                unitOfWork.DbContext.RemoveByID<Address>(ad.AddressID);
            }
            foreach (Address ad in changes.Updated)
            {
                // Matched by AddressID within the patient's own addresses, and all the editable
                // address fields are copied across.
                Address address = patient.Addresses.SingleOrDefault(p => p.AddressID == ad.AddressID);
                address.AddressType = ad.AddressType;
                address.Country = ad.Country;
                address.Street1 = ad.Street1;
                address.Street2 = ad.Street2;
                address.City = ad.City;
                address.State = ad.State;
                address.PostalCode = ad.PostalCode;
                address.UpdatedDt = DateTime.Now;
            }
            foreach (Address ad in changes.Added)
            {
                patient.Addresses.Add(ad);
            }
        }

        /// <summary>
        /// Fills both the edit boxes and the read-mode labels from one database read, then fills
        /// the affiliate fields if the patient has an affiliate row. It also sets Patient and
        /// PatientID, which the cancel, edit and save paths use later.
        /// </summary>
        private void LoadControls(int patientID)
        {
            // Load all the user-modifiable fields in the affiliate patient classifier.
            using (var unitOfWork = new SecondOpinion.UnitOfWorkScope())
            {
                Patient patient = unitOfWork.DbContext.Patients.Where(p => p.PatientID == patientID).FirstOrDefault();
                txtVisibleID.Text = lblVisibleID.Text = patient.VisibleID;
                lblPatientEmail.Text = txtEmail.Text = patient.Email;
                txtFirstName.Text = lblFirstName.Text = patient.FirstName;
                txtLastName.Text = lblLastName.Text = patient.LastName;
                // UpdateControls, in its new-patient branch, treats a non-empty
                // txtPatientVisibleID as verified.
                txtPatientVisibleID.Text = patient.VisibleID;
                // Reads the current specialty selection, so the list must already be bound.
                txtPatientAffiliate.Text = lstSpecialty.SelectedItem.Text;
                txtGender.Text = lblGender.Text = patient.Gender;

                // split out DOB into fields:
                if (patient.DateOfBirth != DateTime.MinValue)
                {
                    // A date of DateTime.MinValue counts as unset and leaves the date boxes and
                    // the label untouched.
                    txtDateOfBirthDay.Text = patient.DateOfBirth.Day.ToString();
                    txtDateOfBirthMonth.Text = patient.DateOfBirth.Month.ToString();
                    txtDateOfBirthYear.Text = patient.DateOfBirth.Year.ToString();
                    // The "d" format gives the short date pattern of the request thread's culture.
                    lblDateOfBirth.Text = patient.DateOfBirth.ToString("d");
                }

                // The site label feeds the read view; in edit mode the site list stays hidden for
                // existing patients.
                lblSiteName.Text = patient.Site.Name;

                lstvAddresses.DataSource = patient.Addresses;
                lstvAddresses.DataBind();

                lstvPhoneNumbers.DataSource = patient.PhoneNumbers;
                lstvPhoneNumbers.DataBind();
                

                // load phone number & address configuration controls:
                this.PhoneNumbersControl.LoadPhoneNumbers(patient.PhoneNumbers, 0);
                // The editors start from the stored rows, so their reported changes are
                // differences from these.
                this.AddressesControl.LoadAddresses(patient.Addresses, 0);

                // update instance holders:
                this.Patient = patient;
                this.PatientID = patient.PatientID;
            }

            // This area handles the extended affiliate patient table

            using (var unitOfWork = new UnitOfWorkScope())
            {
                // With no affiliate row the boxes and labels keep whatever values they already
                // held.
                AffiliatePatient patientRecord = unitOfWork.DbContext.AffiliatePatients.Where(a => a.PatientID == PatientID).FirstOrDefault();
                if (patientRecord != null)
                {
                    lblEmployer.Text = txtEmployer.Text = patientRecord.Employer;
                    lblInsuranceBin.Text = txtInsuranceBin.Text = patientRecord.InsuranceBin;
                    lblInsuranceCarrier.Text = txtInsuranceCarrier.Text = patientRecord.InsuranceCarrier;
                    lblInsuranceGroup.Text = txtInsuranceGroup.Text = patientRecord.InsuranceGroup;
                    lblInsurancePhone.Text = txtInsurancePhone.Text = patientRecord.InsurancePhone;
                    lblInsuranceMemberID.Text = txtInsuranceMemberID.Text = patientRecord.InsuranceMemberID;
                    lblInsurancePCN.Text = txtInsurancePCN.Text = patientRecord.InsurancePCN;
                    lblPersonalRelationshipCode.Text = txtPersonalRelationshipCode.Text = patientRecord.PersonalRelationshipCode;
                }
            }
        }

        /// <summary>
        /// Copies the affiliate text boxes as typed, without trimming, and sets PatientID from the
        /// saved patient; for a new row this is what links it to the patient.
        /// </summary>
        private void UpdateAffilPatient(AffiliatePatient patientRecord, Patient patient)
        {
            patientRecord.PatientID = patient.PatientID;
            patientRecord.Employer = txtEmployer.Text;
            patientRecord.InsuranceCarrier = txtInsuranceCarrier.Text;
            patientRecord.InsurancePhone = txtInsurancePhone.Text;
            patientRecord.InsuranceGroup = txtInsuranceGroup.Text;
            patientRecord.InsuranceBin = txtInsuranceBin.Text;
            patientRecord.InsuranceMemberID = txtInsuranceMemberID.Text;
            patientRecord.InsurancePCN = txtInsurancePCN.Text;
            patientRecord.PersonalRelationshipCode = txtPersonalRelationshipCode.Text;
        }

        /// <summary>
        /// Binds the top-level specialties and inserts a placeholder worded from the variation.
        /// Example: "Affiliate" gives "--Choose an Affiliate--", and an empty variation gives
        /// "--Choose a Specialty--". With exactly one real entry, making two items in all, that
        /// entry is selected.
        /// </summary>
        private void LoadSpecialties()
        {
            // Load SO specialties from internal structure
            var variation = Bus.GetSpecialtyVariation();
            lstSpecialty.DataSource = Bus.Dal.GetRootSpecialties(variation, CurrentUser);
            lstSpecialty.DataBind();

            // Put up some defaults
            var placeholder = string.IsNullOrEmpty(variation) ? "--Choose a Specialty--" : "--Choose an " + variation + "--";
            lstSpecialty.Items.Insert(0, new ListItem(placeholder, "0"));
            if (lstSpecialty.Items.Count == 2)
            {
                lstSpecialty.SelectedIndex = 1;
            }

            // Attempt to find the index of the affiliate if we already have data entered for this field
            if (!string.IsNullOrEmpty(txtPatientAffiliate.Text))
            {
                // Restores the earlier choice by its text. If no item has that text, FindByText
                // returns null and IndexOf returns -1, which clears the selection.
                lstSpecialty.SelectedIndex = lstSpecialty.Items.IndexOf(
                    lstSpecialty.Items.FindByText(txtPatientAffiliate.Text));
            }
        }

        /// <summary>
        /// After VerifyFieldsAreValid passes, the typed ID is looked up again. A match opens that
        /// patient with stillNew set, so the referral panel appears. Otherwise the pidt and pid
        /// query values are parsed and a new patient is started with the typed ID carried into the
        /// verified state.
        /// </summary>
        protected void btnVerify_Click(object sender, EventArgs e)
        {
            if (VerifyFieldsAreValid())
            {
                Patient patient = null;

                using (var unitOfWork = new SecondOpinion.UnitOfWorkScope())
                {
                    // The same exact-text match as in VerifyFieldsAreValid, across all sites.
                    patient = unitOfWork.DbContext.Patients.Where(p => p.VisibleID == txtVisibleID.Text).FirstOrDefault();
                }


                // A match means the user has access and a referral in the chosen specialty,
                // because VerifyFieldsAreValid checked both.
                if (patient != null)
                {
                    // Show the affiliation control (everything's valid)
                    this.stillNew = true;
                    // Handle display aspects
                    txtPatientAffiliate.Text = lstSpecialty.SelectedItem.Text;
                    // Jump to open of this patient
                    this.OpenObject(patient.PatientID);
                }
                else
                {
                    IDType pidt;
                    // Both query values must parse, as an IDType name and as an integer; otherwise
                    // this throws before anything is created.
                    if (!Enum.TryParse<IDType>(Request["pidt"], out pidt))
                        throw new ArgumentOutOfRangeException("pidt", "Invalid parameter.");
                    int id;
                    if (!int.TryParse(Request["pid"], out id))
                        throw new ArgumentOutOfRangeException("id", "Invalid parameter.");

                    // fill in the patient ID field in case they didn't find a match
                    txtPatientVisibleID.Text = txtVisibleID.Text;
                    // Carries the chosen specialty into txtPatientAffiliate, so LoadSpecialties
                    // and SaveControls can find it again by text.
                    txtPatientAffiliate.Text = lstSpecialty.SelectedItem.Text;

                    // CreateObject sets isNewPatient and edit mode. With txtPatientVisibleID now
                    // filled, UpdateControls shows the verified and referral panels.
                    CreateObject(pidt, id);
                }
            }
        }
    }
}
