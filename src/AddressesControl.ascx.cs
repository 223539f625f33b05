/*
 * Specializes the rows editor for addresses. LoadAddresses turns each address into a row of its ID
 * and seven text fields, and a null list still yields the one blank row for adding.
 * GetAddressChanges builds an Address from each changed row and sorts it into added, updated or
 * deleted. EnsureFieldsAreValid requires a street and a city on each row that is kept.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using SecondOpinion;
using MediaFuture.Web.FormInput;

namespace FormPlugin_AffiliatePatient
{
    public partial class AddressesControl : RowsEditorControl
    {
        public class AddressChanges : Changes<Address>
        {
        }

        protected override Repeater Rows => rptAddresses;

        /// <summary>
        /// The order of these boxes fixes the indexes of row.Values that GetAddressChanges reads:
        /// index 0 is the type, 1 is Street1 and 6 is the country.
        /// </summary>
        protected override string[] Boxes => new[] { "txtType", "txtStreet1", "txtStreet2", "txtCity", "txtState", "txtPostalCode", "txtCountry" };

        public void LoadAddresses(ICollection<Address> addresses, int ownerID)
        {
            LoadRows((addresses ?? new Address[0]).Select(a => new[]
                { a.AddressID.ToString(), a.AddressType, a.Street1, a.Street2, a.City, a.State, a.PostalCode, a.Country }));
        }

        public AddressChanges GetAddressChanges()
        {
            return GetChanges<AddressChanges, Address>(row => new Address
            {
                AddressID = row.ID, AddressType = row.Values[0], Street1 = row.Values[1], Street2 = row.Values[2],
                City = row.Values[3], State = row.Values[4], PostalCode = row.Values[5], Country = row.Values[6]
            });
        }

        public void EnsureFieldsAreValid(FormInputManager manager)
        {
            EnsureFilledIn(manager, "Street1", "The street is required.");
            EnsureFilledIn(manager, "City", "The city is required.");
        }
    }
}
