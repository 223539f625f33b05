// Stand-in for AjaxControlToolkit (not served here): the two extenders the form's markup uses, as
// plain controls that hold the properties the markup sets and render nothing.
using System.Web.UI;

namespace AjaxControlToolkit
{
    public class TextBoxWatermarkExtender : Control
    {
        public string TargetControlID { get; set; }
        public string WatermarkText { get; set; }
    }

    public class HtmlEditorExtender : Control
    {
        public string TargetControlID { get; set; }
        public bool EnableSanitization { get; set; }
    }
}
