using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using Lanrazo;
using MySql.Data.Entity;

namespace FormPlugin_AffiliatePatient
{
    /// <summary>
    /// The plug-in's own database, soeaffiliatepatient, named by the connection string of the same
    /// name. Migrations may be pointed at another connection, as EF's DbMigrator does.
    /// </summary>
    [DbConfigurationType(typeof(MySqlEFConfiguration))]
    public class fpAffiliatePatientDbContext : DbContext
    {
        public fpAffiliatePatientDbContext()
            : base("fpAffiliatePatientDbContext")
        {
        }

        public DbSet<AffiliatePatient> AffiliatePatients { get; set; }
        public DbSet<PAssembly> PAssemblys { get; set; }
        public DbSet<DocumentType> DocumentTypes { get; set; }

        public T Create<T>() where T : class
        {
            return Set<T>().Create();
        }

        public void Add(object entity)
        {
            Set(entity.GetType()).Add(entity);
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Tables are named as the classes: the SQL in MoreInsuranceFields names affiliatepatient.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
        }
    }

    /// <summary>One context of the plug-in's database for the length of a using block.</summary>
    public class UnitOfWorkScope : System.IDisposable
    {
        public fpAffiliatePatientDbContext DbContext { get; } = new fpAffiliatePatientDbContext();

        public void SaveChanges()
        {
            DbContext.SaveChanges();
        }

        public void Dispose()
        {
            DbContext.Dispose();
        }
    }

    /// <summary>Creates the database, or brings it up to the latest migration, on first use.</summary>
    public class AffiliatePatientDbInitializer : MigrateDatabaseToLatestVersion<fpAffiliatePatientDbContext, Migrations.Configuration>
    {
    }
}
