// Stand-in for the form-input library of the host application's maker: a request's manager of
// field errors, the field wrapper that shows them, and one list helper.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace MediaFuture.Web.FormInput
{
    public class FormInputManager
    {
        private readonly Page _Page;
        // Client ID of the field, and its message, in the order the errors were found.
        private readonly List<KeyValuePair<string, string>> _Errors = new List<KeyValuePair<string, string>>();

        private FormInputManager(Page page)
        {
            _Page = page;
        }

        public static FormInputManager InitInstance(Page page)
        {
            var manager = new FormInputManager(page);
            HttpContext.Current.Items[typeof(FormInputManager)] = manager;
            return manager;
        }

        public static FormInputManager Instance
        {
            get { return (FormInputManager)HttpContext.Current.Items[typeof(FormInputManager)]; }
        }

        public bool HasFormInputErrors
        {
            get { return _Errors.Count > 0; }
        }

        public void AddFormInputError(FormInputField field, string message)
        {
            AddFormInputError(field.ClientID, message);
        }

        private void AddFormInputError(string fieldClientID, string message)
        {
            _Errors.Add(new KeyValuePair<string, string>(fieldClientID, message));
        }

        /// <summary>
        /// A blank box gives the required message; otherwise a given pattern that does not match
        /// gives the pattern message.
        /// </summary>
        public void EnsureFilledIn(TextBox textBox, string fieldClientID, string requiredMessage,
            string pattern = null, string patternMessage = null)
        {
            if (string.IsNullOrWhiteSpace(textBox.Text))
                AddFormInputError(fieldClientID, requiredMessage);
            else if (pattern != null && !Regex.IsMatch(textBox.Text, pattern))
                AddFormInputError(fieldClientID, patternMessage);
        }

        /// <summary>
        /// Each field shows its message; the client script gets every field's ID and message too,
        /// also of fields the page does not render.
        /// </summary>
        public void ShowFormInputErrors()
        {
            var fields = Fields(_Page).ToList();
            foreach (var error in _Errors)
            {
                var field = fields.FirstOrDefault(f => f.ClientID == error.Key);
                if (field != null)
                    field.ErrorText = error.Value;
            }
            ScriptManager.RegisterArrayDeclaration(_Page, "formInputErrors", string.Join(",",
                _Errors.Select(e => HttpUtility.JavaScriptStringEncode(e.Key, true) + "," + HttpUtility.JavaScriptStringEncode(e.Value, true))));
        }

        /// <summary>Hands the client script the IDs of the fields shown on the page.</summary>
        public void AddAndRegisterFormInputControls()
        {
            // Visible is false too when a container of the field is hidden.
            var ids = Fields(_Page).Where(f => f.Visible).Select(f => "'" + f.ClientID + "'");
            ScriptManager.RegisterArrayDeclaration(_Page, "formInputFields", string.Join(",", ids));
        }

        private static IEnumerable<FormInputField> Fields(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is FormInputField)
                    yield return (FormInputField)child;
                foreach (var field in Fields(child))
                    yield return field;
            }
        }
    }

    /// <summary>Wraps its child controls with a label and its error text.</summary>
    public class FormInputField : Panel
    {
        public string Label { get; set; }
        public string ErrorText { get; set; }

        public void ShowError(string message)
        {
            FormInputManager.Instance.AddFormInputError(this, message);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("<label>" + HttpUtility.HtmlEncode(Label) + "</label>");
            base.RenderContents(writer);
            if (!string.IsNullOrEmpty(ErrorText))
                writer.Write("<span class=\"error\">" + HttpUtility.HtmlEncode(ErrorText) + "</span>");
        }
    }
}

namespace MediaFuture.Web
{
    public static class WebUtil
    {
        public static void SelectListItemByValue(ListControl list, string text, string value)
        {
            if (list.Items.FindByValue(value) != null)
                list.SelectedValue = value;
        }
    }
}
