/*
 * Adds three required string columns to AffiliatePatient, then sets them to empty strings in
 * existing rows through raw SQL. Down drops the same columns in reverse order.
 */
namespace FormPlugin_AffiliatePatient.Migrations {
    using System;
    using System.Data.Entity.Migrations;
    
    public partial class MoreInsuranceFields : DbMigration {
        public override void Up() {
            AddColumn("AffiliatePatient", "InsuranceMemberID", c => c.String(nullable: false));
            AddColumn("AffiliatePatient", "InsurancePCN", c => c.String(nullable: false));
            AddColumn("AffiliatePatient", "PersonalRelationshipCode", c => c.String(nullable: false));
            // Backtick quoting and the schema name soeaffiliatepatient tie these statements to
            // MySQL and to that database name.
            Sql("UPDATE `soeaffiliatepatient`.`affiliatepatient` SET `InsuranceMemberID`='' WHERE `affiliatepatientid`>='0';");
            Sql("UPDATE `soeaffiliatepatient`.`affiliatepatient` SET `InsurancePCN`='' WHERE `affiliatepatientid`>='0';");
            Sql("UPDATE `soeaffiliatepatient`.`affiliatepatient` SET `PersonalRelationshipCode`='' WHERE `affiliatepatientid`>='0';");
        }
        
        public override void Down() {
            DropColumn("AffiliatePatient", "PersonalRelationshipCode");
            DropColumn("AffiliatePatient", "InsurancePCN");
            DropColumn("AffiliatePatient", "InsuranceMemberID");
        }
    }
}
