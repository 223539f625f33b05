// Stand-in for the host application's data layer: its unit of work, context, data access and
// business layer, over data kept in memory for the life of the server process and seeded from
// App_Data/seed.json. Audit, contact sync, EMR sync and the dashboard print one line each to the
// server's console.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web.Hosting;
using Newtonsoft.Json;

namespace SecondOpinion
{
    internal class DataStore
    {
        public static readonly DataStore Current = JsonConvert.DeserializeObject<DataStore>(
            File.ReadAllText(HostingEnvironment.MapPath("~/App_Data/seed.json")));

        public List<User> Users { get; set; }
        public List<Site> Sites { get; set; }
        public List<Specialty> Specialties { get; set; }
        public List<Patient> Patients { get; set; }

        // New entities of every kind take their IDs from this one counter.
        private int _LastID = 1000;

        public int NextID()
        {
            return ++_LastID;
        }
    }

    public class UnitOfWorkScope : IDisposable
    {
        public SODbContext DbContext { get; } = new SODbContext();

        public void SaveChanges()
        {
            DbContext.SaveChanges();
        }

        public void Dispose()
        {
        }
    }

    public class SODbContext
    {
        private readonly List<object> _Added = new List<object>();
        private static DataStore Store => DataStore.Current;

        public IQueryable<Patient> Patients => Store.Patients.AsQueryable();

        public T Create<T>() where T : new()
        {
            return new T();
        }

        public void Add(object entity)
        {
            _Added.Add(entity);
        }

        public void RemoveByID<T>(int id)
        {
            foreach (var patient in Store.Patients)
            {
                patient.PhoneNumbers.Where(p => p is T && p.PhoneNumberID == id).ToList().ForEach(p => patient.PhoneNumbers.Remove(p));
                patient.Addresses.Where(a => a is T && a.AddressID == id).ToList().ForEach(a => patient.Addresses.Remove(a));
            }
        }

        /// <summary>Gives new entities their IDs and links new referrals to their patients.</summary>
        public void SaveChanges()
        {
            lock (Store)
            {
                foreach (var entity in _Added)
                {
                    var patient = entity as Patient;
                    var referral = entity as Referral;
                    if (patient != null)
                    {
                        patient.PatientID = Store.NextID();
                        Store.Patients.Add(patient);
                    }
                    else if (referral != null)
                    {
                        referral.ReferralID = Store.NextID();
                        referral.Patient.Referrals.Add(referral);
                    }
                }
                _Added.Clear();

                foreach (var patient in Store.Patients)
                {
                    foreach (var phoneNumber in patient.PhoneNumbers.Where(p => p.PhoneNumberID == 0))
                        phoneNumber.PhoneNumberID = Store.NextID();
                    foreach (var address in patient.Addresses.Where(a => a.AddressID == 0))
                        address.AddressID = Store.NextID();
                }
            }
        }
    }

    public class SODal
    {
        private static DataStore Store => DataStore.Current;

        public Patient GetPatientByPatientID(int patientID) => Store.Patients.FirstOrDefault(p => p.PatientID == patientID);

        public Site GetSiteBySiteID(int siteID) => Store.Sites.FirstOrDefault(s => s.SiteID == siteID);

        public Specialty GetSpecialtyBySpecialtyID(int specialtyID) => Store.Specialties.FirstOrDefault(s => s.SpecialtyID == specialtyID);

        public IEnumerable<Specialty> GetRootSpecialties(string variation, User user) => Store.Specialties.Where(s => s.Variation == variation);

        internal User GetUserByUserName(string userName) => Store.Users.Single(u => u.UserName == userName);

        internal IEnumerable<Site> GetSitesOfUser(User user) => Store.Sites.Where(s => s.Members.Contains(user));
    }

    public class SecondOpinionBus
    {
        public static SecondOpinionBus Instance { get; } = new SecondOpinionBus();

        public SODal Dal { get; } = new SODal();

        public bool UserHasAccessToPatient(User user, Patient patient) => patient.Site != null && patient.Site.Members.Contains(user);

        public string GetSpecialtyVariation() => ConfigurationManager.AppSettings["SpecialtyVariation"];

        public void AuditEntry(AuditParams auditParams)
        {
            Console.WriteLine("Audit: " + JsonConvert.SerializeObject(auditParams));
        }
    }

    public class ZimbraLink
    {
        public void createZimbraContact(Patient patient)
        {
            Console.WriteLine("Contact sync: patient " + patient.PatientID + " " + patient.FirstName + " " + patient.LastName);
        }
    }

    namespace SOOEMRAPI
    {
        public static class SOOEMRAPI
        {
            public static void updatePatient(Patient patient, int userID)
            {
                Console.WriteLine("EMR sync: patient " + patient.PatientID + " by user " + userID);
            }

            public static void updateReferral(Referral referral, int userID, string url)
            {
                Console.WriteLine("EMR sync: referral " + referral.ReferralID + " by user " + userID + " from " + url);
            }
        }
    }

    namespace Dashboard
    {
        public static class CDM
        {
            /// <summary>The dashboard row for a new referral; it goes inside a quoted script string.</summary>
            public static string newRowForWRIHC(Referral referral, bool isNew, User user)
            {
                Console.WriteLine("Dashboard: referral " + referral.ReferralID + " for " + user.UserName);
                return "<tr><td>" + referral.ReferralID + "</td></tr>";
            }
        }
    }
}
