// Stand-in for the host application's entities: only the members the plug-in uses, plus the links
// the in-memory store needs (a site's members, a specialty's variation).
using System;
using System.Collections.Generic;

namespace SecondOpinion
{
    public enum IDType
    {
        Root,
        Site,
        Patient,
        Referral
    }

    public class User
    {
        public int UserID { get; set; }
        public string UserName { get; set; }
    }

    public class Site
    {
        public int SiteID { get; set; }
        public string Name { get; set; }
        public List<User> Members { get; set; } = new List<User>();
    }

    public class Specialty
    {
        public int SpecialtyID { get; set; }
        public string Name { get; set; }
        public string Variation { get; set; }
    }

    public class Patient
    {
        public int PatientID { get; set; }
        public string VisibleID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public DateTime DateOfBirth { get; set; }
        public string Gender { get; set; }
        public string ViewPageName { get; set; }
        public bool Locked { get; set; }
        public DateTime CreatedDt { get; set; }
        public DateTime UpdatedDt { get; set; }
        public User Author { get; set; }
        public Site Site { get; set; }
        public ICollection<PhoneNumber> PhoneNumbers { get; set; } = new List<PhoneNumber>();
        public ICollection<Address> Addresses { get; set; } = new List<Address>();
        public ICollection<Referral> Referrals { get; set; } = new List<Referral>();
    }

    public class PhoneNumber
    {
        public int PhoneNumberID { get; set; }
        public string PhoneNumberType { get; set; }
        public string Number { get; set; }
        public DateTime UpdatedDt { get; set; }
    }

    public class Address
    {
        public int AddressID { get; set; }
        public string AddressType { get; set; }
        public string Street1 { get; set; }
        public string Street2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public DateTime UpdatedDt { get; set; }
    }

    public class Referral
    {
        public int ReferralID { get; set; }
        public DateTime CreatedDt { get; set; }
        public DateTime UpdatedDt { get; set; }
        public string Summary { get; set; }
        public string Body { get; set; }
        public int Urgency { get; set; }
        public bool Complete { get; set; }
        public bool Ready { get; set; }
        public string SecondaryID { get; set; }
        public Patient Patient { get; set; }
        public User Author { get; set; }
        public Specialty Specialty { get; set; }
    }

    public class AuditParams
    {
        public string Action { get; set; }
        public string Source { get; set; }
        public int CUID { get; set; }
        public string CUUsername { get; set; }
        public int SiteID { get; set; }
        public string SiteName { get; set; }
        public int PatientID { get; set; }
        public string PatientVisibleID { get; set; }
        public int ReferralID { get; set; }
        public string ReferralVisibleID { get; set; }
        public string ObjectType { get; set; }
        public int ObjectID { get; set; }
        public string ObjectAddtnl { get; set; }
    }
}

namespace Lanrazo
{
    // The host's plug-in registry, written by the plug-in's Install page into the plug-in's database.
    public class PAssembly
    {
        public int PAssemblyID { get; set; }
        public string DLL { get; set; }
        public string Namespece { get; set; }
        public string DbContextClass { get; set; }
        public string FormClass { get; set; }
        public ICollection<PRelationship> Relationships { get; set; } = new List<PRelationship>();
    }

    public class PRelationship
    {
        public int PRelationshipID { get; set; }
        public string Table1 { get; set; }
        public string Table1Field { get; set; }
        public string Table2 { get; set; }
        public string Table2Field { get; set; }
    }

    public class DocumentType
    {
        public int DocumentTypeID { get; set; }
        public string Name { get; set; }
        public string GUID { get; set; }
        public string ViewPageName { get; set; }
        public string LargeIcon { get; set; }
        public string ParentIDType { get; set; }
        public bool isPlugin { get; set; }
        public DateTime CreatedDt { get; set; }
        public DateTime UpdatedDt { get; set; }
        public PAssembly PAssembly { get; set; }
    }
}
