namespace FormPlugin_AffiliatePatient
{
    public partial class AddressesControl
    {
        protected global::System.Web.UI.WebControls.Repeater rptAddresses;
    }
}
