/*
 * Maps the language tables. A language owns its translated labels, and the history, homepage and
 * label tables each point at a language by intLanguageId.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace braneTra.GCE.Model
{
    [Table("tblSMLanguage")]
    public class tblSMLanguage
    {
        public tblSMLanguage()
        {
            // Starts empty rather than null, so a new language can take translations before it is
            // saved.
            tblSMLanguageTranslations = new List<tblSMLanguageTranslation>();
        }

        [Key]
        public int intLanguageId { get; set; }
        public string strLanguage { get; set; }
        /// <summary>
        /// Virtual, so with lazy loading on it loads on first access. The intLanguageId on
        /// tblSMLanguageTranslation matches this key's name, which links the two tables by
        /// convention.
        /// </summary>
        public virtual ICollection<tblSMLanguageTranslation> tblSMLanguageTranslations { get; set; }
    }

    [Table("tblSMLanguageTranslation")]
    public class tblSMLanguageTranslation
    {
        [Key]
        public int intLanguageTranslationId { get; set; }
        public int intLanguageId { get; set; }
        public string strLabel { get; set; }
        public string strTranslation { get; set; }
    }

    [Table("tblSMLanguageTranslationHistory")]
    public class tblSMLanguageTranslationHistory
    {
        [Key]
        public int intLanguageTranslationHistoryId { get; set; }
        public int intLanguageId { get; set; }
        public string strUnique { get; set; }
        /// <summary>
        /// Names intLanguageId as the key that this navigation loads by.
        /// </summary>
        [ForeignKey("intLanguageId")]
        public virtual tblSMLanguage tblSMLanguage { get; set; }
    }

    [Table("tblSMLanguageTranslationHomepage")]
    public class tblSMLanguageTranslationHomepage
    {
        [Key]
        public int intLanguageTranslationHomepageId { get; set; }
        public int intLanguageId { get; set; }
        /// <summary>
        /// intLinkTransactionId, like intLabelTransactionId below, is a plain int with no
        /// navigation mapped.
        /// </summary>
        public int intLinkTransactionId { get; set; }
        public bool ysnNewTab { get; set; }
        public string strLink { get; set; }
        public string strUnique { get; set; }
        public string strText { get; set; }
    }

    [Table("tblSMLanguageTranslationLabel")]
    public class tblSMLanguageTranslationLabel
    {
        [Key]
        public int intLanguageTranslationLabelId { get; set; }
        public int intLanguageId { get; set; }
        public int intLabelTransactionId { get; set; }
        public int intLanguageLabelCode { get; set; }
        public int intDataTypeId { get; set; }
        public string strTranslation { get; set; }
    }
}
