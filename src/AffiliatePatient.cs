/*
 * Entity class for the plug-in's AffiliatePatient table, reached through the plug-in's DbContext.
 * By EF's naming convention (class name plus ID), AffiliatePatientID is its key.
 */
using System.ComponentModel.DataAnnotations;

namespace FormPlugin_AffiliatePatient
{
    /// <summary>The affiliate fields kept for a host patient, linked by PatientID.</summary>
    public class AffiliatePatient
    {
        public int AffiliatePatientID { get; set; }
        public int PatientID { get; set; }
        public string Employer { get; set; }
        public string InsuranceCarrier { get; set; }
        public string InsurancePhone { get; set; }
        public string InsuranceGroup { get; set; }
        public string InsuranceBin { get; set; }
        /// <summary>
        /// With Required and AllowEmptyStrings, EF maps the column as NOT NULL, and validation
        /// rejects null but accepts an empty string.
        /// </summary>
        [Required(AllowEmptyStrings = true)]
        public string InsuranceMemberID { get; set; }
        [Required(AllowEmptyStrings = true)]
        public string InsurancePCN { get; set; }
        [Required(AllowEmptyStrings = true)]
        public string PersonalRelationshipCode { get; set; }
    }
}
