using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using SecondOpinion;
using MediaFuture.Web.FormInput;

namespace FormPlugin_AffiliatePatient
{
    public partial class PhoneNumbersControl : RowsEditorControl
    {
        public class PhoneNumberChanges
        {
            public List<PhoneNumber> Added = new List<PhoneNumber>();
            public List<PhoneNumber> Updated = new List<PhoneNumber>();
            public List<PhoneNumber> Deleted = new List<PhoneNumber>();
        }

        protected override Repeater Rows => rptPhoneNumbers;

        protected override string[] Boxes => new[] { "txtType", "txtNumber" };

        public void LoadPhoneNumbers(ICollection<PhoneNumber> phoneNumbers, int ownerID)
        {
            LoadRows((phoneNumbers ?? new PhoneNumber[0]).Select(p => new[] { p.PhoneNumberID.ToString(), p.PhoneNumberType, p.Number }));
        }

        public PhoneNumberChanges GetPhoneNumberChanges()
        {
            var changes = new PhoneNumberChanges();
            foreach (var row in ReadRows().Where(r => r.Changed))
            {
                var phoneNumber = new PhoneNumber { PhoneNumberID = row.ID, PhoneNumberType = row.Values[0], Number = row.Values[1] };
                (row.ID == 0 ? changes.Added : row.Removed ? changes.Deleted : changes.Updated).Add(phoneNumber);
            }
            return changes;
        }

        public void EnsureFieldsAreValid(FormInputManager manager)
        {
            foreach (var row in RowsToCheck())
            {
                manager.EnsureFilledIn((TextBox)row.Item.FindControl("txtNumber"), row.Item.FindControl("fldNumber").ClientID,
                    "The phone number is required.", @"^[0-9 ()+.\-]+$",
                    "The phone number can only contain numbers, spaces, and the following: ()+-.");
            }
        }
    }
}
