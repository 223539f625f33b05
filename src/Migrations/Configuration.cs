/*
 * Migration settings for the plug-in's context. Only explicit migrations run, and their SQL comes
 * from the MySQL generator registered for the MySql.Data.MySqlClient provider.
 */
namespace FormPlugin_AffiliatePatient.Migrations
{
    using System.Data.Entity.Migrations;
    using MySql.Data.Entity;

    public sealed class Configuration : DbMigrationsConfiguration<fpAffiliatePatientDbContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = false;
            SetSqlGenerator("MySql.Data.MySqlClient", new MySqlMigrationSqlGenerator());
        }
    }
}
