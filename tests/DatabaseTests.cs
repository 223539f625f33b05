/*
 * Checks the plug-in's MySQL database soeaffiliatepatient directly, through the static Get and
 * Scalar helpers of Browser. The first test loads the Install page over HTTP and then reads the
 * registry tables. The second test drives Entity Framework's DbMigrator against the same database
 * that the running site uses. It drops that database and rebuilds it, so it relies on the
 * assembly-wide setting in Browser that turns off parallel test runs.
 */
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using Xunit;
using static FormPlugin_AffiliatePatient.Tests.Browser;

namespace FormPlugin_AffiliatePatient.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// The ID of the first migration. Update with this ID moves the schema to exactly that
        /// point: it migrates up from an empty database, or runs the later migrations' Down steps
        /// from a newer one.
        /// </summary>
        private const string Initial = "201410011200000_InitialCreate";
        private const string DocGUID = "05b479b3-1e94-40a5-ad19-d6586f41763b";

        [Fact]
        public void InstallRegistersThePluginOnceHoweverOftenItLoads()
        {
            // The first load installs the plug-in, or finds it already installed, so the test
            // works on a fresh database or an old one.
            Get("Plugins/AffiliateProtocol/Install.aspx");
            // The assembly row stays; the document types come back linked to it.
            Scalar("DELETE FROM soeaffiliatepatient.documenttype WHERE GUID = @p0", DocGUID);
            Get("Plugins/AffiliateProtocol/Install.aspx");
            // The third load comes after the document types have been put back, so it must report
            // the installed state and not raise an error.
            Assert.Contains("is installed", Get("Plugins/AffiliateProtocol/Install.aspx").Html);

            // GROUP_CONCAT joins every matching row into one string. A single DLL|context|form
            // triple therefore proves that repeated loads left exactly one assembly row for the
            // namespace.
            Assert.Equal("FormPlugin-AffiliatePatient.dll|fpAffiliatePatientDbContext|AffiliatePatientForm", Scalar(
                "SELECT GROUP_CONCAT(CONCAT_WS('|', DLL, DbContextClass, FormClass)) FROM soeaffiliatepatient.passembly WHERE Namespece = @p0", "FormPlugin_AffiliatePatient"));
            // This covers all relationship rows, not only those of this assembly. Exactly one
            // pair, patient ID to affiliate patient ID, is expected.
            Assert.Equal("Patient.PatientID=AffiliatePatient.PatientID", Scalar(
                "SELECT GROUP_CONCAT(CONCAT(Table1, '.', Table1Field, '=', Table2, '.', Table2Field)) FROM soeaffiliatepatient.prelationship"));
            // "Root,Site" means two document type rows with this GUID, one for each parent ID
            // type, both flagged as plug-in rows and both linked to an assembly.
            Assert.Equal("Root,Site", Scalar("SELECT GROUP_CONCAT(ParentIDType ORDER BY ParentIDType) FROM soeaffiliatepatient.documenttype"
                + " WHERE GUID = @p0 AND isPlugin AND PAssembly_PAssemblyID IS NOT NULL", DocGUID));
        }

        [Fact]
        public void MoreInsuranceFieldsUpgradesAnInitialDatabaseAndDownRemovesTheColumns()
        {
            // Points the migration configuration at the test server's database, with the MySQL
            // provider named explicitly.
            var configuration = new Migrations.Configuration
            {
                TargetDatabase = new DbConnectionInfo(Server + ";database=soeaffiliatepatient", "MySql.Data.MySqlClient")
            };
            // Scalar serves here only to run a statement; its result is ignored.
            Scalar("DROP DATABASE IF EXISTS soeaffiliatepatient");
            new DbMigrator(configuration).Update(Initial);
            // A row written under the initial schema, before the later insurance columns exist.
            Scalar("INSERT INTO soeaffiliatepatient.affiliatepatient (PatientID, Employer) VALUES (@p0, @p1)", 42, "Old Employer");

            // Update with no target applies every later migration.
            new DbMigrator(configuration).Update();
            // MySQL's CONCAT_WS skips NULL arguments. The three trailing separators therefore show
            // that the upgraded columns hold empty strings for the old row, not NULL. With NULL
            // the result would be just "Old Employer".
            Assert.Equal("Old Employer|||", Scalar("SELECT CONCAT_WS('|', Employer, InsuranceMemberID, InsurancePCN, PersonalRelationshipCode)"
                + " FROM soeaffiliatepatient.affiliatepatient WHERE PatientID = @p0", 42));

            new DbMigrator(configuration).Update(Initial);
            // COUNT(*) comes back as a 64-bit integer, so the expected value is 0L. A boxed int 0
            // would not equal it.
            Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @p0 AND COLUMN_NAME IN (@p1, @p2, @p3)",
                "soeaffiliatepatient", "InsuranceMemberID", "InsurancePCN", "PersonalRelationshipCode"));

            // The site goes on with its database at the latest migration.
            new DbMigrator(configuration).Update();
        }
    }
}
