/*
 * Plain data carriers for translated labels and user permissions, with no behaviour.
 */
namespace braneTra.GCE.BusinessLayer
{
    /// <summary>A page label with its translation in the user's language ("" when none).</summary>
    public class LanguageTranslationLight
    {
        public string strLabel { get; set; }
        public string strTranslation { get; set; }
    }

    /// <summary>
    /// Carries tblSMLanguageTranslationHistory's strUnique without its keys, and names the language
    /// by its strLanguage text instead of intLanguageId.
    /// </summary>
    public class LanguageTranslationHistory
    {
        public string strLanguage { get; set; }
        public string strUnique { get; set; }
    }

    /// <summary>
    /// Mirrors the columns of tblSMLanguageTranslationHomepage without its key.
    /// </summary>
    public class LanguageTranslationHomepage
    {
        public int intLanguageId { get; set; }
        public int intLinkTransactionId { get; set; }
        public bool ysnNewTab { get; set; }
        public string strLink { get; set; }
        public string strUnique { get; set; }
        public string strText { get; set; }
    }

    /// <summary>
    /// Mirrors the columns of tblSMLanguageTranslationLabel without its key.
    /// </summary>
    public class LanguageTranslationLabel
    {
        public int intLanguageId { get; set; }
        public int intLabelTransactionId { get; set; }
        public int intLanguageLabelCode { get; set; }
        public int intDataTypeId { get; set; }
        public string strTranslation { get; set; }
    }

    // Permission lists carried on UserViewModel; nothing in the site reads their members.
    public class ScreenPermission { }
    public class ScreenPermissionUserRole { }
    public class MasterContactMenu { }
    public class MenuPermission { }
    public class MenuPermissionUserRole { }
    public class ControlPermission { }
    public class ControlPermissionUserRole { }
}
