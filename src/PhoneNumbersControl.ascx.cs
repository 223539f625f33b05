/*
 * Specializes the rows editor for phone numbers. Each row holds an ID, a type and a number.
 * Changed rows come back as PhoneNumber objects sorted into added, updated and deleted. Validation
 * requires a number on each row that is kept.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using SecondOpinion;
using MediaFuture.Web.FormInput;

namespace FormPlugin_AffiliatePatient
{
    public partial class PhoneNumbersControl : RowsEditorControl
    {
        public class PhoneNumberChanges : Changes<PhoneNumber>
        {
        }

        protected override Repeater Rows => rptPhoneNumbers;

        protected override string[] Boxes => new[] { "txtType", "txtNumber" };

        public void LoadPhoneNumbers(ICollection<PhoneNumber> phoneNumbers, int ownerID)
        {
            LoadRows((phoneNumbers ?? new PhoneNumber[0]).Select(p => new[] { p.PhoneNumberID.ToString(), p.PhoneNumberType, p.Number }));
        }

        public PhoneNumberChanges GetPhoneNumberChanges()
        {
            return GetChanges<PhoneNumberChanges, PhoneNumber>(row =>
                new PhoneNumber { PhoneNumberID = row.ID, PhoneNumberType = row.Values[0], Number = row.Values[1] });
        }

        public void EnsureFieldsAreValid(FormInputManager manager)
        {
            // The pattern admits only digits, spaces, parentheses, plus, dot and hyphen, so "+1
            // (555) 010-2000" passes and "ext. 12" fails. A blank box gets only the required
            // message.
            EnsureFilledIn(manager, "Number", "The phone number is required.", @"^[0-9 ()+.\-]+$",
                "The phone number can only contain numbers, spaces, and the following: ()+-.");
        }
    }
}
