/*
 * Registers this form plugin in the host database whenever the page loads. Inside one unit-of-work
 * scope it finds the assembly record by namespace, or creates it with a relationship joining
 * Patient and AffiliatePatient on PatientID. It then adds two document types that share one GUID
 * and differ only in ParentIDType. Each part is checked before it is inserted, so a repeated load
 * finds the existing rows and adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data;
using SecondOpinion;
using Lanrazo;
using System.Web.Script.Serialization;
using Newtonsoft.Json;

namespace FormPlugin_AffiliatePatient
{
    public partial class Install : System.Web.UI.Page
    {
        /// <summary>
        /// Both document types carry this GUID, and the installed check matches on it.
        /// </summary>
        private string DocGUID = "05b479b3-1e94-40a5-ad19-d6586f41763b";
        protected void Page_Load(object sender, EventArgs e)
        {
            // Runs on every request, postbacks included, so installPlugin must tolerate being
            // called again after a successful install.
            installPlugin();
        }
        public void installPlugin()
        {
            // Both saves go through this scope's context, so the assembly record found or created
            // here can be attached to the new document types.
            using (var Scope = new UnitOfWorkScope())
            {
                // The namespace string is the key for the installed plugin; the property spelling
                // follows the model. A row saved on an earlier run links the document types added
                // below.
                var PAssemblyRecord = Scope.DbContext.PAssemblys.FirstOrDefault(p => p.Namespece == "FormPlugin_AffiliatePatient");
                if (PAssemblyRecord == null)
                {
                    PAssemblyRecord = new PAssembly()
                    {
                        DLL = "FormPlugin-AffiliatePatient.dll",
                        Namespece = "FormPlugin_AffiliatePatient",
                        DbContextClass = "fpAffiliatePatientDbContext",
                        FormClass = "AffiliatePatientForm"
                    };
                    // The relationship is added only when the assembly record is new; an existing
                    // record keeps whatever relationships it already has.
                    PAssemblyRecord.Relationships.Add(new PRelationship
                    {
                        Table1 = "Patient",
                        Table1Field = "PatientID",
                        Table2 = "AffiliatePatient",
                        Table2Field = "PatientID"
                    });
                    Scope.DbContext.Add(PAssemblyRecord);
                    // Saved before the document types are built, so an existing or just-saved
                    // record backs the reference set on them.
                    Scope.SaveChanges();
                }
                //add to document list
                List<DocumentType> checkList = Scope.DbContext.DocumentTypes.ToList();
                // Loads every document type and then filters in memory.
                var installedDocTypes = checkList.Where(u => u.GUID == DocGUID).ToList();

                // If any row with the GUID exists, both inserts are skipped, so an install with
                // only one of the two rows stays that way.
                if (installedDocTypes.Count <= 0)
                {
                    var parentDocType = new DocumentType();
                    parentDocType.CreatedDt = parentDocType.UpdatedDt = DateTime.Now;
                    parentDocType.isPlugin = true;
                    parentDocType.Name = "Affiliate Patient Form";
                    parentDocType.GUID = DocGUID;
                    parentDocType.ViewPageName = "Plugins/AffiliateProtocol/AffiliatePatientForm.aspx";
                    parentDocType.LargeIcon = "patient-128.png";
                    parentDocType.ParentIDType = "Root";
                    parentDocType.PAssembly = PAssemblyRecord;
                    // A copy of the parent type that differs only in ParentIDType, Site instead of
                    // Root.
                    var siteDocType = new DocumentType();
                    siteDocType.CreatedDt = siteDocType.UpdatedDt = DateTime.Now;
                    siteDocType.isPlugin = true;
                    siteDocType.Name = "Affiliate Patient Form";
                    siteDocType.GUID = DocGUID;
                    siteDocType.ViewPageName = "Plugins/AffiliateProtocol/AffiliatePatientForm.aspx";
                    siteDocType.LargeIcon = "patient-128.png";
                    siteDocType.ParentIDType = "Site";
                    siteDocType.PAssembly = PAssemblyRecord;

                    Scope.DbContext.Add(parentDocType);
                    Scope.DbContext.Add(siteDocType);
                    Scope.SaveChanges();

                }//end if


            }//end using   

        }//end method

    }//end class

}//end namespace
