/*
 * Creates the plug-in's first schema. It makes the AffiliatePatient table, plus DocumentType,
 * PAssembly and PRelationship. DocumentType and PRelationship each point at PAssembly through a
 * nullable, indexed PAssembly_PAssemblyID foreign key. Down removes all four in dependency order.
 * The names carry EF's dbo. prefix, which the MySQL migration generator strips off.
 */
namespace FormPlugin_AffiliatePatient.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class InitialCreate : DbMigration
    {
        public override void Up()
        {
            // AffiliatePatientID becomes the AUTO_INCREMENT primary key, and PatientID is NOT
            // NULL. The text columns have neither a length nor a nullable setting, so the MySQL
            // generator writes each one as longtext NULL.
            CreateTable(
                "dbo.AffiliatePatient",
                c => new
                    {
                        AffiliatePatientID = c.Int(nullable: false, identity: true),
                        PatientID = c.Int(nullable: false),
                        Employer = c.String(),
                        InsuranceCarrier = c.String(),
                        InsurancePhone = c.String(),
                        InsuranceGroup = c.String(),
                        InsuranceBin = c.String(),
                    })
                .PrimaryKey(t => t.AffiliatePatientID);
            
            // isPlugin and both dates are NOT NULL. PAssembly_PAssemblyID is a nullable int, so a
            // document type may have no assembly.
            CreateTable(
                "dbo.DocumentType",
                c => new
                    {
                        DocumentTypeID = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        GUID = c.String(),
                        ViewPageName = c.String(),
                        LargeIcon = c.String(),
                        ParentIDType = c.String(),
                        isPlugin = c.Boolean(nullable: false),
                        CreatedDt = c.DateTime(nullable: false),
                        UpdatedDt = c.DateTime(nullable: false),
                        PAssembly_PAssemblyID = c.Int(),
                    })
                .PrimaryKey(t => t.DocumentTypeID)
                .ForeignKey("dbo.PAssembly", t => t.PAssembly_PAssemblyID)
                .Index(t => t.PAssembly_PAssemblyID);
            
            CreateTable(
                "dbo.PAssembly",
                c => new
                    {
                        PAssemblyID = c.Int(nullable: false, identity: true),
                        DLL = c.String(),
                        Namespece = c.String(),
                        DbContextClass = c.String(),
                        FormClass = c.String(),
                    })
                .PrimaryKey(t => t.PAssemblyID);
            
            // Table1, Table2 and their field names are plain text columns. Only
            // PAssembly_PAssemblyID is tied to another table.
            CreateTable(
                "dbo.PRelationship",
                c => new
                    {
                        PRelationshipID = c.Int(nullable: false, identity: true),
                        Table1 = c.String(),
                        Table1Field = c.String(),
                        Table2 = c.String(),
                        Table2Field = c.String(),
                        PAssembly_PAssemblyID = c.Int(),
                    })
                .PrimaryKey(t => t.PRelationshipID)
                .ForeignKey("dbo.PAssembly", t => t.PAssembly_PAssemblyID)
                .Index(t => t.PAssembly_PAssemblyID);
            
        }
        
        /// <summary>
        /// The foreign keys are dropped first, because MySQL will not drop an index that a foreign
        /// key still uses, nor a table that is still referenced. Only then can the indexes and
        /// PAssembly go.
        /// </summary>
        public override void Down()
        {
            DropForeignKey("dbo.DocumentType", "PAssembly_PAssemblyID", "dbo.PAssembly");
            DropForeignKey("dbo.PRelationship", "PAssembly_PAssemblyID", "dbo.PAssembly");
            DropIndex("dbo.PRelationship", new[] { "PAssembly_PAssemblyID" });
            DropIndex("dbo.DocumentType", new[] { "PAssembly_PAssemblyID" });
            DropTable("dbo.PRelationship");
            DropTable("dbo.PAssembly");
            DropTable("dbo.DocumentType");
            DropTable("dbo.AffiliatePatient");
        }
    }
}
