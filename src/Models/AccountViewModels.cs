/*
 * View models for the account pages: the login form with the company databases it offers, and the
 * expired-password, verification-code, forgot-password and create-admin forms. LoginViewModel
 * fills its company list on the first read of Companies, through a Helper that it creates and
 * disposes itself. The DataAnnotations attributes drive validation and labels. Properties without
 * Required may be left empty on a post and still pass validation.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace braneTra.Web.Models
{
    /// <summary>A company database the login page offers: a connection string of the site.</summary>
    public class Company
    {
        /// <summary>
        /// Id is the value passed to Helper.GetFirstAdmin when HasAdmin is filled in.
        /// </summary>
        public string Id { get; set; }
        public string Name { get; set; }
        public string Logo { get; set; }
        public bool isGlobal { get; set; }
        /// <summary>
        /// Set only by LoginViewModel.Companies: true when GetFirstAdmin returns a non-null result
        /// for Id.
        /// </summary>
        public bool HasAdmin { get; set; }
    }

    public class LoginViewModel
    {
        /// <summary>
        /// Backing field of Companies; it stays null until the property is first read.
        /// </summary>
        private IEnumerable<Company> _companies;

        /// <summary>Every company database with whether it has an administrator yet; read once per model.</summary>
        public IEnumerable<Company> Companies
        {
            get
            {
                if (_companies == null)
                {
                    using (var helper = new Helper())
                    {
                        var companies = helper.GetCompanyList().Result;
                        // Makes one GetFirstAdmin call per company on the same helper before it is
                        // disposed. With three companies that is one list call plus three admin
                        // calls.
                        companies.ForEach(c => c.HasAdmin = helper.GetFirstAdmin(c.Id) != null);
                        _companies = companies;
                    }
                }
                return _companies;
            }
        }

        /// <summary>
        /// Chosen company; it has no Required attribute, so a post without it still validates.
        /// </summary>
        public string Company { get; set; }

        [Required]
        [Display(Name = "Username")]
        public string Email { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        [Display(Name = "Remember me?")]
        public bool RememberMe { get; set; }

        public string Hash { get; set; }
        public bool Debug { get; set; }
        public string Concurrency { get; set; }
        public string CompanyPrefConcurrency { get; set; }
        public string UserPrefConcurrency { get; set; }
        public int AccessFailedCount { get; set; }
        public int RequireCaptchaAfter { get; set; }
        public bool ShowCreateAdminAccount { get; set; }
    }

    public class UpdateExpiredPasswordViewModel
    {
        [Required]
        [DataType(DataType.Password)]
        [Display(Name = "Current password")]
        public string OldPassword { get; set; }

        [Required]
        [DataType(DataType.Password)]
        [Display(Name = "New password")]
        public string NewPassword { get; set; }

        /// <summary>
        /// ConfirmPassword has no Required attribute, but Compare still fails when it differs from
        /// NewPassword, including when only one of the two is empty.
        /// </summary>
        [DataType(DataType.Password)]
        [Display(Name = "Confirm new password")]
        [Compare("NewPassword", ErrorMessage = "The new password and confirmation password do not match.")]
        public string ConfirmPassword { get; set; }
    }

    public class VerifyCodeViewModel
    {
        [Required]
        public string Provider { get; set; }

        [Required]
        [Display(Name = "Code")]
        public string Code { get; set; }

        public string ReturnUrl { get; set; }
        public bool RememberMe { get; set; }

        [Display(Name = "Remember this browser?")]
        public bool RememberBrowser { get; set; }

        public string Company { get; set; }
        /// <summary>
        /// The user being verified travels with the model and is not validated.
        /// </summary>
        public ApplicationUser User { get; set; }
    }

    public class ForgotPasswordViewModel
    {
        public string Company { get; set; }

        [Required]
        [EmailAddress]
        [Display(Name = "Email")]
        public string Email { get; set; }
    }

    public class CreateAdminAccountViewModel
    {
        /// <summary>
        /// All five fields are Required, and Email must also be in e-mail form.
        /// </summary>
        [Required]
        public string Company { get; set; }

        [Required]
        public string Name { get; set; }

        [Required]
        [EmailAddress]
        public string Email { get; set; }

        [Required]
        public string Username { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }
    }
}
