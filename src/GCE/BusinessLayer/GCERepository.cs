/*
 * Gives data access to the current company's database through one Entity Framework context,
 * created on first use. GCERepository creates GCEContext lazily from Security.GetCompanyName(),
 * hands out its sets, stages additions and saves them. GCEContext maps only the types listed in
 * EntityTypes and never creates or changes the schema.
 */
using System;
using System.Data.Entity;
using System.Linq;
using braneTra.GCE.Model;
using FRModel = braneTra.FinancialReportDesigner.Model;

namespace braneTra.GCE.BusinessLayer
{
    /// <summary>
    /// Repository over the current company's database: the connection string named by
    /// Security.GetCompanyName(), read when the repository is first used.
    /// </summary>
    public class GCERepository : IGCERepository
    {
        /// <summary>
        /// This is null until first use and again after Dispose, so a later call makes a fresh
        /// context for whichever company is current at that time.
        /// </summary>
        private GCEContext _context;

        public DbContext ContextManager
        {
            get { return _context ?? (_context = new GCEContext(global::braneTra.Common.Security.GetCompanyName())); }
        }

        public IQueryable<T> GetQuery<T>() where T : class
        {
            // Only the types registered in GCEContext.EntityTypes are part of the model, so Set<T>
            // fails for any other type.
            return ContextManager.Set<T>();
        }

        public void AddNew<T>(T entity) where T : class
        {
            // This only stages the entity; nothing is written until Save.
            ContextManager.Set<T>().Add(entity);
        }

        public void Save()
        {
            // Writes every staged and tracked change of this context together.
            ContextManager.SaveChanges();
        }

        public void Dispose()
        {
            if (_context != null)
            {
                _context.Dispose();
                _context = null;
            }
        }
    }

    /// <summary>Maps the braneTra.GCE.Model entities to the existing schema (no initializer).</summary>
    public class GCEContext : DbContext
    {
        static GCEContext()
        {
            // A null initializer stops Entity Framework from creating or migrating the database,
            // so the tables must already exist.
            Database.SetInitializer<GCEContext>(null);
        }

        /// <summary>
        /// With "name=", the key is read as the name of a configured connection string. If no
        /// connection string has that name, the context fails on first use.
        /// </summary>
        public GCEContext(string companyKey)
            : base("name=" + companyKey)
        {
            // These settings let virtual navigation properties, such as tblSMLicenseModules, load
            // on first access while the context is open.
            Configuration.LazyLoadingEnabled = true;
            Configuration.ProxyCreationEnabled = true;
        }

        /// <summary>
        /// A new entity class must be added here before the repository can query it.
        /// </summary>
        private static readonly Type[] EntityTypes =
        {
            typeof(tblEMEntity), typeof(tblEMEntityCredential), typeof(tblEMEntityToContact), typeof(tblEMEntityToRole),
            typeof(tblEMEntityType), typeof(vyuEMEntityContact),
            typeof(tblSMUserSecurity), typeof(tblSMUserRole), typeof(tblSMCompanyPreference), typeof(tblSMEULA),
            typeof(tblSMLicenseAcceptance), typeof(tblSMLicense), typeof(tblSMLicenseModule), typeof(tblSMOfflineConfiguration),
            typeof(tblSMMultiCompany), typeof(tblSMGridLayout), typeof(tblSMCompanyGridLayout), typeof(tblSMIDPSharedToken),
            typeof(tblCRMHubspotConfig), typeof(tblSMCompanyLocation), typeof(tblSMEntityMenuFavorite), typeof(tblSMUserPreference),
            typeof(tblSMLanguage), typeof(tblSMLanguageTranslation), typeof(tblSMLanguageTranslationHistory),
            typeof(tblSMLanguageTranslationHomepage), typeof(tblSMLanguageTranslationLabel),
            typeof(vyuSMUserRoleMenuLocationMVC), typeof(vyuSMUserRoleMenuSubRoleMVC),
            typeof(tblSRReport), typeof(tblSRReportArchive), typeof(tblSRExportLog), typeof(tblGLAccount), typeof(tblGLDetail),
            typeof(FRModel.tblFRReport), typeof(FRModel.tblFRRow), typeof(FRModel.tblFRRowDesign), typeof(FRModel.tblFRColumn), typeof(FRModel.tblFRColumnDesign),
            typeof(FRModel.tblFRGroupsDetail), typeof(FRModel.tblFRReportHierarchyDetail), typeof(FRModel.tblFRComment), typeof(FRModel.tblFRAuditLog), typeof(FRModel.tblFRArchive)
        };

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            foreach (var type in EntityTypes)
            {
                modelBuilder.RegisterEntityType(type);
            }
        }
    }
}
