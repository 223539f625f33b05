namespace FormPlugin_AffiliatePatient
{
    public partial class PhoneNumbersControl
    {
        protected global::System.Web.UI.WebControls.Repeater rptPhoneNumbers;
    }
}
