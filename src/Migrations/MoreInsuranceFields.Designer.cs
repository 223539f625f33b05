namespace FormPlugin_AffiliatePatient.Migrations {
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    public sealed partial class MoreInsuranceFields : IMigrationMetadata {
        private readonly ResourceManager Resources = new ResourceManager(typeof(MoreInsuranceFields));
        
        string IMigrationMetadata.Id {
            get { return "201410012214540_MoreInsuranceFields"; }
        }
        
        string IMigrationMetadata.Source {
            get { return null; }
        }
        
        string IMigrationMetadata.Target {
            get { return Resources.GetString("Target"); }
        }
    }
}
