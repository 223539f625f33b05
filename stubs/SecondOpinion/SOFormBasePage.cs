// Stand-in for the host application's form page base. Sign-in stand-in: the appSetting
// "CurrentUser" in the site's web.config names the signed-in user.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Web.UI;

namespace SecondOpinion
{
    public abstract class SOFormBasePage : Page
    {
        private Patient _Patient;

        protected abstract void OpenObject(int objectID);

        protected abstract void CreateObject(IDType parentIDType, int parentID);

        protected virtual void Page_LoadComplete(object sender, EventArgs e)
        {
        }

        /// <summary>On the first request opens id=N, or else creates under pidt and pid.</summary>
        protected void ProcessRequest()
        {
            if (IsPostBack)
                return;
            if (Request["id"] != null)
                OpenObject(int.Parse(Request["id"]));
            else
                CreateObject((IDType)Enum.Parse(typeof(IDType), Request["pidt"] ?? "Root"), int.Parse(Request["pid"] ?? "0"));
        }

        public int PatientID
        {
            get { return (int?)ViewState["PatientID"] ?? 0; }
            set { ViewState["PatientID"] = value; }
        }

        public bool InEditMode
        {
            get { return (bool?)ViewState["InEditMode"] ?? false; }
            set { ViewState["InEditMode"] = value; }
        }

        public Patient Patient
        {
            get { return _Patient ?? (_Patient = Bus.Dal.GetPatientByPatientID(PatientID)); }
            set { _Patient = value; }
        }

        public SecondOpinionBus Bus => SecondOpinionBus.Instance;

        public User CurrentUser => Bus.Dal.GetUserByUserName(ConfigurationManager.AppSettings["CurrentUser"]);

        public int CurrentUserID => CurrentUser.UserID;

        public IEnumerable<Site> CurrentUserAvailableSites => Bus.Dal.GetSitesOfUser(CurrentUser);

        public string TabName => Request["TabName"];

        public string Version => typeof(SOFormBasePage).Assembly.GetName().Version.ToString();
    }
}
