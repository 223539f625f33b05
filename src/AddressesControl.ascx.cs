using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using SecondOpinion;
using MediaFuture.Web.FormInput;

namespace FormPlugin_AffiliatePatient
{
    public partial class AddressesControl : RowsEditorControl
    {
        public class AddressChanges
        {
            public List<Address> Added = new List<Address>();
            public List<Address> Updated = new List<Address>();
            public List<Address> Deleted = new List<Address>();
        }

        protected override Repeater Rows => rptAddresses;

        protected override string[] Boxes => new[] { "txtType", "txtStreet1", "txtStreet2", "txtCity", "txtState", "txtPostalCode", "txtCountry" };

        public void LoadAddresses(ICollection<Address> addresses, int ownerID)
        {
            LoadRows((addresses ?? new Address[0]).Select(a => new[]
                { a.AddressID.ToString(), a.AddressType, a.Street1, a.Street2, a.City, a.State, a.PostalCode, a.Country }));
        }

        public AddressChanges GetAddressChanges()
        {
            var changes = new AddressChanges();
            foreach (var row in ReadRows().Where(r => r.Changed))
            {
                var v = row.Values;
                var address = new Address
                {
                    AddressID = row.ID, AddressType = v[0], Street1 = v[1], Street2 = v[2], City = v[3], State = v[4], PostalCode = v[5], Country = v[6]
                };
                (row.ID == 0 ? changes.Added : row.Removed ? changes.Deleted : changes.Updated).Add(address);
            }
            return changes;
        }

        public void EnsureFieldsAreValid(FormInputManager manager)
        {
            foreach (var row in RowsToCheck())
            {
                manager.EnsureFilledIn((TextBox)row.Item.FindControl("txtStreet1"), row.Item.FindControl("fldStreet1").ClientID, "The street is required.");
                manager.EnsureFilledIn((TextBox)row.Item.FindControl("txtCity"), row.Item.FindControl("fldCity").ClientID, "The city is required.");
            }
        }
    }
}
