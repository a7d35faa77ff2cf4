/*
 * Runs the account pages of an MVC web app. It covers local password login with captcha and
 * lockout, Azure AD login through an IdentityServer authorize redirect, completing a partial login
 * handed back by IdentityServer, two-factor verification with an optional trusted browser,
 * forgotten password, creating the first admin account, updating an expired password, and log-off.
 * The sign-in and user managers come from the current request's OWIN context. The repository and
 * Helper belong to this controller and are disposed with it. The AD path writes a "TempState"
 * identity holding state and nonce before redirecting, and SignInCallback accepts the returned
 * id_token only when both values match. Password login writes the username and company to session
 * before signing in, so the expired-password page can read them back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Helpers;
using System.Web.Mvc;
using System.Web.Security;
using HtmlAgilityPack;
using IdentityModel.Client;
using IdentityServer3.Core.Extensions;
using braneTra.Common;
using braneTra.GCE.BusinessLayer;
using braneTra.GCE.Model;
using braneTra.Web.Models;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace braneTra.Web.Controllers
{
	/// <summary>
	/// Every action needs an authenticated user unless it carries AllowAnonymous, so OldPath and
	/// LogOff are only reachable after login.
	/// </summary>
	[Authorize]
    public class AccountController : BaseController
	{
		/// <summary>
		/// The field is declared as IRepository but is filled from the injected IGCERepository. It
		/// serves the EF queries and the stored procedure call below, and Dispose releases it.
		/// </summary>
		private IRepository _db;
		private Helper _helper;

		public AccountController(IGCERepository db)
		{
			_db = db;
			// Helper is created here rather than injected, so this controller owns it and disposes
			// it.
			_helper = new Helper();
		}

		/// <summary>
		/// Each read fetches the current request's OWIN context, so the managers below are the
		/// instances registered for this request.
		/// </summary>
		private IOwinContext Context
		{
			get
			{
				return HttpContext.GetOwinContext();
			}
		}
		public ApplicationSignInManager SignInManager
		{
			get
			{
				return Context.Get<ApplicationSignInManager>();
			}
		}

		public ApplicationUserManager UserManager
		{
			get
			{
				return Context.GetUserManager<ApplicationUserManager>();
			}
		}

		/// <summary>
		/// Clears the cached company locations, cleans up returnUrl and company, and then chooses
		/// between the standard login view and the first AD step.
		/// </summary>
		[AllowAnonymous]
		public ActionResult Login(string returnUrl, string company)
		{
			Security.DeleteCookieValue("CurrentCompanyLocations");

			// Any return URL mentioning "logout" is dropped, so a finished login never redirects
			// there.
			if (!string.IsNullOrEmpty(returnUrl) && returnUrl.Contains("logout"))
			{
				returnUrl = string.Empty;
			}

			if (!string.IsNullOrEmpty(returnUrl) && returnUrl.Contains("?Company"))
			{
				// Adding 9 skips the characters of "?Company=". For example, "/#/x?Company=C01/"
				// yields "C01/", and removing the slashes leaves "C01", which overrides the
				// company argument.
				company = returnUrl.Substring(returnUrl.IndexOf("?Company") + 9).Replace("/", "");
			}

			var model = new LoginViewModel();
			// Starts as true, so with no companies the create-admin link stays hidden.
			bool? hasAdmin = true;

			var comps = model.Companies.ToList();
			if (!string.IsNullOrEmpty(company))
			{
				// An unknown company id is blanked so the view never preselects a company that is
				// not in the list.
				if (!comps.Any(a => a.Id == company))
				{
					company = "";
				}

				model.Company = company;
			}

			if (comps.Count > 0)
			{
				// hasAdmin stays true only when every company has an admin. A single company with
				// HasAdmin false turns on ShowCreateAdminAccount.
				hasAdmin = !comps.Where(w => w.HasAdmin == false).Any();
			}

			if (hasAdmin == false)
			{
				model.ShowCreateAdminAccount = true;
			}

			ViewBag.ReturnUrl = returnUrl;
			ViewBag.Company = company;

			// With Azure AD enabled, the first step asks only for email and company. The password
			// form is LoginADStep2.
			if (Startup.isAzureADEnabled)
			{
				return View("LoginADStep1", model);
			}

			return View(model);
		}

		/// <summary>
		/// Completes a partial login from IdentityServer. It strips the configured AD domain prefix
		/// from the account name and signs in the matching local user with a persistent cookie. For
		/// example, ADDomain "CORP" and the name "CORP\jdoe" give "jdoe". If there is no partial
		/// login or no matching user, the Error view is shown.
		/// </summary>
		[HttpGet]
		[AllowAnonymous]
		public async Task<ActionResult> IdSrvi21Login()
		{
			var account = await Context.Environment.GetIdentityServerPartialLoginAsync();
			if (account != null)
			{
				// user's authenticaed, try to get his/her authorization
				var domain = System.Configuration.ConfigurationManager.AppSettings.Get("ADDomain") + "\\";
				var userName = account.Name.Replace(domain, String.Empty);

				var user = await UserManager.FindByNameAsync(userName);
				if (user != null)
				{
					// issue auth ticket here for i21
					await SignInManager.SignInAsync(user, true, false);

					return RedirectToLocal("~/");
				}
			}

            return View("Error");
		}

        /// <summary>
        /// Requires the TempState identity written by SetTempState. The posted state must equal its
        /// "state" claim. The JWT must be signed by the app certificate, with audience
        /// "mvc.owin.hybrid" and issuer equal to the base address plus "/idsrv", and its nonce must
        /// equal the stored one. Any mismatch throws InvalidOperationException out of
        /// SignInCallback.
        /// </summary>
        private async Task<IEnumerable<Claim>> ValidateIdentityTokenAsync(string token, string state)
        {
            var cert = braneTra.Web.Certificate.Get();
            var temp = await Request.GetOwinContext().Authentication.AuthenticateAsync("TempState");
            if (temp == null) throw new InvalidOperationException("No temp cookie");

            if (state != temp.Identity.FindFirst("state").Value) throw new InvalidOperationException("invalid state");

            var tokenValidationParameters = new TokenValidationParameters
            {
                ValidAudience = "mvc.owin.hybrid",
                ValidIssuer = Security.GetBaseAddress() + "/idsrv",
                IssuerSigningToken = new X509SecurityToken(cert)
            };

            var tokenHandler = new JwtSecurityTokenHandler();
            SecurityToken jwt;
            var result = tokenHandler.ValidateToken(token, tokenValidationParameters, out jwt);

            // The nonce ties the token to this login attempt, so a token issued for a different
            // attempt fails here.
            if (result.FindFirst("nonce").Value != temp.Identity.FindFirst("nonce").Value) throw new InvalidOperationException("Invalid nonce");

            // TempState is removed only after both checks pass, so the same state and nonce cannot
            // be replayed.
            Request.GetOwinContext().Authentication.SignOut("TempState");

            return result.Claims;
        }

        /// <summary>
        /// IdentityServer posts id_token and state as form fields because LoginAD requests
        /// form_post. A non-numeric NameIdentifier claim makes int.Parse throw. A found user gets
        /// an application cookie lasting one month. Every path that does not throw ends at the site
        /// root, even when no user matched.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        public async Task<ActionResult> SignInCallback()
        {
            var token = Request.Form["id_token"];
            var state = Request.Form["state"];

            var id = await ValidateIdentityTokenAsync(token, state);
            var userid = id.Where(w => w.Type == ClaimTypes.NameIdentifier).Select(s => s.Value).FirstOrDefault();
            if (userid != null)
            {
                var user = await UserManager.FindByIdAsync(int.Parse(userid));
                if (user != null)
                {
                    var identity = await UserManager.CreateIdentityAsync(user, DefaultAuthenticationTypes.ApplicationCookie);

                    Request.GetOwinContext().Authentication.SignIn(new AuthenticationProperties
                    {
                        IsPersistent = true,
                        ExpiresUtc = new DateTimeOffset?(DateTimeOffset.UtcNow.AddMonths(1))
                    }, identity);
                }
            }

            return Redirect("~/");
        }

        /// <summary>
        /// Signs in a short-lived identity under the "TempState" authentication type so
        /// ValidateIdentityTokenAsync can authenticate it later and read the same claims. This
        /// controller reads back only state and nonce.
        /// </summary>
        private void SetTempState(string state, string nonce, string company)
        {
            var id = new ClaimsIdentity("TempState");
            id.AddClaim(new Claim("state", state));
            id.AddClaim(new Claim("nonce", nonce));
            id.AddClaim(new Claim("company", company));

            Request.GetOwinContext().Authentication.SignIn(id);
        }

        /// <summary>
        /// The first step of AD login. ModelState.Clear leaves only the one relevant error on the
        /// page. The user is matched either by a linked external "AzureAD" login or by a local user
        /// that has strAzureADUserName set. Failing both, the password form LoginADStep2 is shown
        /// instead.
        /// </summary>
        private async Task<ActionResult> LoginAD(LoginViewModel model, string returnUrl)
        {
            if (string.IsNullOrEmpty(model.Email))
            {
                ModelState.Clear();
                ModelState.AddModelError("Email", "Please enter your email or username");
                return View("LoginADStep1", model);
            }

            if (string.IsNullOrEmpty(model.Company))
            {
                ModelState.Clear();
                ModelState.AddModelError("Company", "Please select a company.");
                return View("LoginADStep1", model);
            }

            string username = null;
            var user = await UserManager.FindByNameAsync(model.Email);
            var aduser = await UserManager.FindByExternalUserNameAsync(model.Email, "AzureAD");

            // The assignment inside the condition runs only when a local user exists. For example,
            // with no external login and a local user whose AD name is "a@b", username becomes
            // "a@b" and the redirect continues. When only the external login matches, username
            // stays null and the typed email is used instead.
            if (aduser == null && (user == null || string.IsNullOrEmpty(username = user.strAzureADUserName)))
            {
                // The Password error is removed because step one never asked for a password.
                ModelState.Remove("Password");
                return View("LoginADStep2", model);
            }

            // State and nonce are random 32-character hex strings; the "N" format drops the
            // dashes.
            var state = Guid.NewGuid().ToString("N");
            var nonce = Guid.NewGuid().ToString("N");

            SetTempState(state, nonce, model.Company);

            Security.SetCookieValue<string>("Company", model.Company);
            Security.SetCookieValue<string>("Debug", model.Debug.ToString(), Response.Cookies.Get(Security.CookieName));

            var BaseAddress = Security.GetBaseAddress() + "/";
            var authorizeRequest = new IdentityModel.Client.AuthorizeRequest(BaseAddress + "identityserver/connect/authorize");
            // The arguments are, in order: client id, response type "id_token token", scopes,
            // redirect back to the base address, state, nonce, a login hint of the AD username or
            // else the typed email, acr_values "idp:AzureAD" to pick that identity provider,
            // response mode form_post, and an extra bypass_login_ui parameter.
            var url = authorizeRequest.CreateAuthorizeUrl("i21.mvc", "id_token token", "openid profile roles i21Api", BaseAddress, state, nonce, username ?? model.Email, "idp:AzureAD", "form_post", new { @bypass_login_ui = "login" });
            return Redirect(url);
        }

		/// <summary>
		/// A query-string company overrides the posted one. An idp value of "AzureAD" goes to
		/// LoginAD and skips the antiforgery and model checks here. Cookies and session are written
		/// before the password is checked, so they are stored even when sign-in fails.
		/// </summary>
		[HttpPost]
		[AllowAnonymous]
		public async Task<ActionResult> Login(LoginViewModel model, string returnUrl)
		{
			// The hash is appended so a fragment such as "#/hd/ticket/?ticket=..." survives login
			// and can be matched by IsTicketUrl.
			returnUrl = returnUrl + model.Hash;

			// for url params
			string company = Request.QueryString.Get("Company");
			if (!string.IsNullOrWhiteSpace(company))
			{
				model.Company = company;
				ViewBag.Company = company;
			}

			// get submitted idp identifier
			string idp = Request.Form.Get("idp");

			// idp is azure ad based
			if (Startup.isAzureADEnabled && idp == "AzureAD")
			{
				return await LoginAD(model, returnUrl);
			}
			else
			{
				if (!this.User.Identity.IsAuthenticated)
				{
					// The antiforgery token is checked only for anonymous requests.
					AntiForgery.Validate();
				}
				if (!ModelState.IsValid)
				{
					return View(Startup.isAzureADEnabled ? "LoginADStep2" : "Login", model);
				}

				// UpdateExpiredPassword later reads "i21.username" and "i21.company" from the
				// session written here.
				StoreDataInCookies(model);
				StoreDataInSession(model);

				var user = await UserManager.FindByNameAsync(model.Email);
				if (user != null)
				{
					model.AccessFailedCount = user.AccessFailedCount;
					model.RequireCaptchaAfter = user != null && user.Security != null && user.Security.Policy != null ? user.Security.Policy.intReqCaptchaAfter : 0;
				}

				// check captcha if required, before the password signs the user in.
				string response = string.Empty;
				// The captcha is verified whenever a response is posted, or when the policy
				// threshold is reached. For example, with intReqCaptchaAfter 3 and
				// AccessFailedCount 3, it is checked even if no response was posted. A failed
				// captcha returns before the password is ever tried.
				if (!string.IsNullOrWhiteSpace(response = Request.Form.Get("g-recaptcha-response")) || (model.RequireCaptchaAfter > 0 && model.AccessFailedCount >= model.RequireCaptchaAfter))
				{
					bool captchaResponse = await GoogleReCaptcha.IsValidResponse(response);
					if (!captchaResponse)
					{
						ModelState.AddModelError("", "Invalid Captcha.");
						return View(Startup.isAzureADEnabled ? "LoginADStep2" : "Login", model);
					}
				}

				var result = await SignInManager.PasswordSignInAsync(model.Email, model.Password, model.RememberMe, shouldLockout: true);
				if (user != null)
				{
					model.AccessFailedCount = user.AccessFailedCount;
				}

				switch (result)
				{
					case ApplicationSignInStatus.Success:
						return RedirectToLocal(returnUrl);
					case ApplicationSignInStatus.LockedOut:
						return ViewLockout(user);
					case ApplicationSignInStatus.RequiresVerification:
						// A user whose medium is "Email" gets "Email Code". Anything else,
						// including a null user, gets "Phone Code".
						var provider = user != null && user.strTFACodeNotifMedium == "Email" ? "Email Code" : "Phone Code";
						return RedirectToAction("VerifyCode", new { Provider = provider, ReturnUrl = returnUrl, RememberMe = model.RememberMe, Company = model.Company, User = user });
					case ApplicationSignInStatus.ExpiredPassword:
						ModelState.AddModelError("", "Your password has expired. Please update your password.");
						// The view gets no model. The update form relies on the session values
						// stored above.
						return View("UpdateExpiredPassword");
					case ApplicationSignInStatus.NotAllowedAtThisTime:
						ModelState.AddModelError("", "You are not allowed to login at this point of time.");
						return View(Startup.isAzureADEnabled ? "LoginADStep2" : "Login", model);
					case ApplicationSignInStatus.DisabledUser:
						ModelState.AddModelError("", "This user is disabled. Please contact admin for support.");
						return View(Startup.isAzureADEnabled ? "LoginADStep2" : "Login", model);
					case ApplicationSignInStatus.OriginUserNotFound:
						ModelState.AddModelError("", "Origin user not found.");
						return View(Startup.isAzureADEnabled ? "LoginADStep2" : "Login", model);
					case ApplicationSignInStatus.UnableToLocateOriginDatabase:
						ModelState.AddModelError("", "Unable to locate origin database.");
						return View(Startup.isAzureADEnabled ? "LoginADStep2" : "Login", model);
					case ApplicationSignInStatus.Failure:
					default:
						ModelState.AddModelError("", "Invalid username or password.");
						return View(Startup.isAzureADEnabled ? "LoginADStep2" : "Login", model);
				}
			}
        }

		/// <summary>
		/// Runs only for a user with a pending two-factor sign-in that HasBeenVerifiedAsync
		/// accepts; otherwise it returns to Login. Every GET sends a new code, so reloading the
		/// page sends another one.
		/// </summary>
		[AllowAnonymous]
		public async Task<ActionResult> VerifyCode(string provider, string returnUrl, bool rememberMe, string company)
		{
			// Require that the user has already logged in via username/password or external login
			var userId = await SignInManager.GetVerifiedUserIdAsync();
			var hasBeenVerified = await SignInManager.HasBeenVerifiedAsync();
			if (userId == 0 || !hasBeenVerified)
			{
				return RedirectToAction("Login");
			}

			await SignInManager.SendTwoFactorCodeAsync(provider);

			var model = new VerifyCodeViewModel
			{
				Provider = provider,
				ReturnUrl = returnUrl,
				RememberMe = rememberMe,
				Company = company,
				User = await UserManager.FindByIdAsync(userId)
			};

			return View(model);
		}

		//
		// POST: /Account/VerifyCode
		[HttpPost]
		[AllowAnonymous]
		public async Task<ActionResult> VerifyCode(VerifyCodeViewModel model)
		{
			// The submit button's value tells "Verify" from "Resend Code". Validation errors block
			// only Verify, so a resend works with an empty code field.
			var submitType = Request.Form.Get("submit");
			var userId = SignInManager.GetVerifiedUserId<ApplicationUser, int>();

			// Get user information.
			model.User = await UserManager.FindByIdAsync(userId);

			if (!User.Identity.IsAuthenticated)
			{
				AntiForgery.Validate();
			}

			if (!ModelState.IsValid && submitType == "Verify")
			{
				return View(model);
			}

			// Resend Code
			if (submitType == "Resend Code" && model.User != null)
			{
				// Generate the token and send it
				await UserManager.NotifyTwoFactorTokenAsync(userId, model.Provider, model.User.strTFACurrentCode);

				// Reset the state.
				ModelState.Clear();
				// ModelState was cleared above, so the form comes back after a resend without
				// leftover code errors.
				return View(model);
			}

			// On success with RememberBrowser set, TrustComputer records this browser before
			// redirecting.
			var result = await SignInManager.TwoFactorSignInAsync(model.Provider, model.Code, isPersistent: model.RememberMe, rememberBrowser: model.RememberBrowser);
			switch (result)
			{
				case ApplicationSignInStatus.Success:
					if (model.RememberBrowser)
					{
						await TrustComputer(model.User);
					}
					return RedirectToLocal(model.ReturnUrl);
				case ApplicationSignInStatus.LockedOut:
					return View("Lockout");
				case ApplicationSignInStatus.Failure:
				default:
					ModelState.AddModelError("", "Invalid code.");
					return View(model);
			}
		}

		/// <summary>
		/// Parses the User-Agent with UAParser into browser, OS and device families and issues a
		/// random token. The token expires 30 days after today's UTC midnight, not 30 days from
		/// now: trusting at 23:00 UTC on day D expires at 00:00 on D+30. The cookie is written only
		/// when UpdateAsync succeeds.
		/// </summary>
		private async Task<ApplicationUserTrustedComputer> TrustComputer(ApplicationUser user)
		{
			var agent = UAParser.Parser.GetDefault();
			var client = agent.Parse(Request.UserAgent);
			var computer = new ApplicationUserTrustedComputer
			{
				intEntityId = user.Id,
				strBrowser = client.UserAgent.Family,
				strOS = client.OS.Family,
				strDevice = client.Device.Family,
				strToken = Guid.NewGuid().ToString("N"),
				dtmTokenExpiration = DateTime.UtcNow.Date.AddDays(30),
				dtmLastLogin = DateTime.UtcNow.Date,
				intConcurrencyId = 1
			};

			user.TrustedComputer.Add(computer);
			var updateResult = await UserManager.UpdateAsync(user);
			if (updateResult.Succeeded)
			{
				AddUserTFATokenCookie(user, computer.strToken);
			}

			return computer;
		}

		/// <summary>
		/// The "TfaToken" cookie holds one entry per entity id and company pair. Example: with (5,
		/// "C01") stored, user 5 trusting under "C02" appends a new entry, while trusting again
		/// under "C01" replaces the token at the existing index.
		/// </summary>
		private void AddUserTFATokenCookie(ApplicationUser user, string token)
		{
			List<TfaCookieViewModel> tokens = Security.GetCookieValue<List<TfaCookieViewModel>>("TfaToken");
			var company = Security.GetCompanyName();

			int index;
			var tfaCookieViewModel = new TfaCookieViewModel()
			{
				EntityId = user.Id,
				Company = company,
				Token = token
			};

			if (tokens.Count == 0)
			{
				tokens = new List<TfaCookieViewModel>() { tfaCookieViewModel };
			}
			else
			{
				index = tokens.FindIndex(co => co.EntityId == user.Id && co.Company == company);
				if (index > -1)
				{
					tokens[index] = tfaCookieViewModel;
				}
				else
				{
					tokens.Add(tfaCookieViewModel);
				}
			}

			Security.SetCookieValue<object>("TfaToken", tokens);
		}

		//
		// GET: /Account/ForgotPassword
		[AllowAnonymous]
		public ActionResult ForgotPassword(string company)
		{
			var model = new ForgotPasswordViewModel();
			ViewBag.Company = company;

			return View(model);
		}

		//
		// POST: /Account/ForgotPassword
		[HttpPost]
		[AllowAnonymous]
		[ValidateAntiForgeryToken]
		public async Task<ActionResult> ForgotPassword(ForgotPasswordViewModel model)
		{
			// for url params
			string company = Request.QueryString.Get("Company");
			// A company in the query string overrides the posted value for both the model and the
			// view.
			if (!string.IsNullOrWhiteSpace(company))
			{
				model.Company = company;
				ViewBag.Company = company;
			}

			if (ModelState.IsValid)
			{
				// Looks up the user by email and reads the first company preference row, which
				// holds the SMTP settings.
				var entity = await _db.GetQuery<tblEMEntity>().Where(e => e.strEmail == model.Email).AsNoTracking().FirstOrDefaultAsync();
				var preference = await _db.GetQuery<tblSMCompanyPreference>().FirstOrDefaultAsync();

				// Each failed check below overwrites msg, so only the last failing check is
				// reported. For example, no matching user plus an empty SMTP host shows "SMTP Host
				// cannot be empty!".
				var msg = string.Empty;
				if (entity == null)
				{
					msg = "Invalid email address! There is no user associated with this email address!";
				}

				if (preference == null)
				{
					msg = "SMTP Setup was not found!";
				}
				else
				{
					// check SMTP configuration
					if (string.IsNullOrEmpty(preference.strSMTPHost))
					{
						msg = "SMTP Host cannot be empty!";
					}
					if (!(preference.intSMTPPort > 0))
					{
						msg = "SMTP Port cannot be empty!";
					}
					if (string.IsNullOrEmpty(preference.strSMTPUserName))
					{
						msg = "SMTP Username cannot be empty!";
					}
					if (string.IsNullOrEmpty(preference.strSMTPPassword))
					{
						msg = "SMTP Password cannot be empty!";
					}
					if (string.IsNullOrEmpty(preference.strSMTPFromEmail))
					{
						msg = "SMTP From Email cannot be empty!";
					}
					if (string.IsNullOrEmpty(preference.strSMTPFromName))
					{
						msg = "SMTP From Name cannot be empty!";
					}
					// Only null is rejected here; an empty SSL value passes.
					if (preference.strSMTPSsl == null)
					{
						msg = "SMTP SSL cannot be empty!";
					}
				}

				if (!string.IsNullOrEmpty(msg))
				{
					ModelState.AddModelError("", msg);
					return View(model);
				}

				// A null response from SendPassword counts as a failure. Any non-null string, even
				// an empty one, counts as sent.
				if (await this.SendPassword(model) == null)
				{
					ModelState.AddModelError("", "Your password could not be sent.");
					return View(model);
				}
				ViewBag.Message = "Your password has been sent to your email.";
				return View("ForgotPasswordConfirmation");
			}

			// If we got this far, something failed, redisplay form
			return View(model);
		}

		[AllowAnonymous]
		public ActionResult CreateAdminAccount(string company)
		{
			var model = new CreateAdminAccountViewModel();
			ViewBag.Company = company;

			return View(model);
		}

		[HttpPost]
		[AllowAnonymous]
		[ValidateAntiForgeryToken]
		public async Task<ActionResult> CreateAdminAccount(CreateAdminAccountViewModel model)
		{
			if (ModelState.IsValid)
			{
				// A null result from Hasi21Tables means the company database lacks the expected
				// tables.
				if (_helper.Hasi21Tables(model.Company) == null)
				{
					ModelState.AddModelError("GeneralMessage", "Selected company has no i21 tables. Please upgrade the database.");
					return View(model);
				}

				// Check if email is already taken
				var entity = await _db.GetQuery<tblEMEntity>().Where(e => e.strEmail == model.Email).AsNoTracking().FirstOrDefaultAsync();
				if (entity != null)
				{
					ModelState.AddModelError("Email", "The email address is already in use");
					return View(model);
				}

				// Check if username is already taken
				var userSecurity = await _db.GetQuery<tblSMUserSecurity>().Where(w => w.strUserName == model.Username).AsNoTracking().FirstOrDefaultAsync();
				if (userSecurity != null)
				{
					ModelState.AddModelError("Username", "The username is already in use");
					return View(model);
				}

				// Check if admin account already created for the company
				userSecurity = await _db.GetQuery<tblSMUserSecurity>().Where(w => w.ysnAdmin == true).AsNoTracking().FirstOrDefaultAsync();
				if (userSecurity != null)
				{
					ModelState.AddModelError("GeneralMessage", string.Format("An administrator account already exists in {0}. Please contact '{1}'", model.Company, userSecurity.strUserName));
					return View(model);
				}

				// The values travel as SqlParameters and are never concatenated into the command
				// text.
				var param0 = new SqlParameter("@userName", model.Username);
				var param1 = new SqlParameter("@password", model.Password);
				var param2 = new SqlParameter("@name", model.Name);
				var param3 = new SqlParameter("@email", model.Email);

				var entityId = new SqlParameter();
				entityId.ParameterName = "@entityId";
				// The output parameter receives the new entity id written by the stored procedure.
				entityId.Direction = ParameterDirection.Output;
				entityId.SqlDbType = System.Data.SqlDbType.Int;

				string message = string.Empty;
				try
				{
					await _db.ContextManager.Database.ExecuteSqlCommandAsync("EXEC uspSMCreateAdminAccount @userName, @password, @name, @email, @entityId OUT", param0, param1, param2, param3, entityId);
				}
				catch (Exception ex)
				{
					// The database exception message is shown to the user as a general error.
					ModelState.AddModelError("GeneralMessage", ex.Message);
					return View(model);
				}

				// A NULL output converts to an empty string, so message stays empty while the
				// confirmation view is still returned.
				if (entityId != null && !string.IsNullOrEmpty(entityId.Value.ToString()))
				{
					int userEntityId = int.Parse(entityId.Value.ToString());
					message = string.Format("Successfully created an administrator account with username of '{0}'", model.Username);
				}

				ViewBag.Message = message;
				return View("CreateAdminAccountConfirmation");
			}

			// If we got this far, something failed, redisplay form
			return View(model);
		}

		//
		// POST: /Account/UpdateExpiredPassword
		[HttpPost]
		[AllowAnonymous]
		[ValidateAntiForgeryToken]
		public async Task<ActionResult> UpdateExpiredPassword(UpdateExpiredPasswordViewModel model)
		{
			if (!ModelState.IsValid)
			{
				return View("UpdateExpiredPassword");
			}

			// Without a password login attempt earlier in this session, these values are missing
			// and the Error view is shown.
			var userName = Convert.ToString(Session["i21.username"]);
			var company = Convert.ToString(Session["i21.company"]);
			if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(company))
			{
				return View("Error");
			}

			var user = await UserManager.FindByNameAsync(userName);
			if (user == null)
			{
				return View("Error");
			}

			// The old password must be supplied. Only the first error is shown.
			var result = await UserManager.ChangePasswordAsync(user.Id, model.OldPassword, model.NewPassword);

			if (!result.Succeeded)
			{
				ModelState.AddModelError("", result.Errors.FirstOrDefault());
				return View("UpdateExpiredPassword");
			}
			
			// The flash message carries across the redirect to Login.
			FlashMessage(FlashMessageType.Success, "Your password has been successfully updated.");
			return RedirectToAction("Login");
		}

		//
		// GET: /Account/ForgotPasswordConfirmation
		[AllowAnonymous]
		public ActionResult ForgotPasswordConfirmation()
		{
			return View();
		}

		[AllowAnonymous]
		public ActionResult Terms(string company)
		{
			ViewBag.Company = company;

			return View();
		}

		public ActionResult OldPath()
		{
			// The trailing slash makes relative links in the served page resolve beneath this
			// path.
			if (!Request.Url.OriginalString.EndsWith("/"))
			{
				return Redirect(Request.Url.OriginalString + "/");
			}

			// Loads i21\index.html from the directory returned by GetParent of the app base
			// directory and returns its HTML unchanged.
			var path = System.IO.Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).FullName;
			var doc = new HtmlDocument();
			doc.Load(path + "\\i21\\index.html");
			return Content(doc.DocumentNode.OuterHtml, "text/html");
		}

		//
		// GET: /Account/LogOff
		[HttpGet]
		public ActionResult LogOff(string company)
		{
			Security.DeleteCookieValue("CurrentCompanyLocations");

			// Identify idp associated with current identity
			var identity = User.Identity as System.Security.Claims.ClaimsIdentity;
			// An "idp" claim of "ASP.NET Identity" marks a local login. With AD enabled, any other
			// login signs out of every authentication type; otherwise only the application cookie
			// is removed.
			var idp = identity.Claims.FirstOrDefault(f => f.Type == "idp");
			var localLogin = idp != null && idp.Value == "ASP.NET Identity";

			if (Startup.isAzureADEnabled && !localLogin)
			{
				AuthenticationManager.SignOut();
			}
			else
			{
				AuthenticationManager.SignOut(DefaultAuthenticationTypes.ApplicationCookie);
			}

			// The Concurrency entries are kept, but their GridLayoutVersion is cleared.
			var tokens = Security.GetCookieValue<List<ConcurrencyViewModel>>("Concurrency");
			if (tokens != null && tokens.Count > 0)
			{
				tokens.ForEach(co => { co.GridLayoutVersion = null; });
				Security.SetCookieValue<object>("Concurrency", tokens);
			}

			// AJAX callers get a bare 200 instead of a redirect.
			if (Request.IsAjaxRequest())
			{
				return new HttpStatusCodeResult(HttpStatusCode.OK);
			}
			else
			{
				if (Startup.isAzureADEnabled)
				{
					return Redirect("~/");
				}
				else
				{
					if (string.IsNullOrEmpty(company))
					{
						return RedirectToAction("Login");
					}

					return RedirectToAction("Login", new { company = company });
				}
			}
		}

		/// <summary>
		/// Rounds the remaining lockout time up to whole minutes. For example, 125 minutes gives
		/// rndHr 2 and remainingMins 5, shown as "2 hour(s) and 5 minute(s)", and 0.2 minutes
		/// becomes 1 minute. When the time left is zero or less, the generic message stays.
		/// </summary>
		private ViewResult ViewLockout(ApplicationUser user)
		{
			ViewBag.Message = "This account has been locked out, please try again later.";

			DateTimeOffset cutoff = DateTimeOffset.UtcNow;
			DateTimeOffset lockoutEndDate = new DateTimeOffset(DateTime.SpecifyKind(user.LockoutEndDateUtc.Value, DateTimeKind.Utc));

			double totalmins = Math.Ceiling(lockoutEndDate.Subtract(cutoff).TotalMinutes);
			int timeLeft = (int)totalmins;

			if (timeLeft > 0)
			{
				var displayTime = string.Empty;
				var rndHr = (timeLeft - (timeLeft % 60)) / 60;
				var remainingMins = timeLeft - (rndHr * 60);

				if (rndHr > 0)
				{
					displayTime = rndHr + " hour(s) and " + remainingMins + " minute(s)";
				}
				else
				{
					displayTime = remainingMins + " minute(s)";
				}

				ViewBag.Message = "This user has been locked out due to a number of invalid login attempts. Please try to login after " + displayTime;
			}

			return View("Lockout");
		}

		private void StoreCompanyAsIdentityClaim(LoginViewModel model)
		{
			// Builds a principal from the current identity plus an "i21.Company" claim and sets it
			// on the current thread only. The authentication cookie is not changed.
			Thread.CurrentPrincipal = new ClaimsPrincipal(new ClaimsIdentity(User.Identity, new List<Claim>
			{
				new Claim("i21.Company", model.Company)
			}, "ApplicationCookie", ClaimTypes.Name, ClaimTypes.Role));
		}

		/// <summary>
		/// These keys are read back by UpdateExpiredPassword.
		/// </summary>
		private void StoreDataInSession(LoginViewModel model)
		{
			Session.Add("i21.username", model.Email);
			Session.Add("i21.company", model.Company);
			Session.Add("i21.concurrency", model.Concurrency);
		}

		private void StoreDataInCookies(LoginViewModel model)
		{
			Security.SetCookieValue<string>("Company", model.Company);
			Security.SetCookieValue<string>("Concurrency", model.Concurrency);
			Security.SetCookieValue<string>("CompanyPrefConcurrency", model.CompanyPrefConcurrency);
			Security.SetCookieValue<string>("UserPrefConcurrency", model.UserPrefConcurrency);
			Security.SetCookieValue<string>("Debug", model.Debug.ToString());
		}

		/// <summary>
		/// Posts to the usersecurity/sendpassword API with a Basic Authorization header built by
		/// _helper.CreateAuthorizationToken. The email is escaped so characters such as "+" and
		/// "&amp;" survive in the query string.
		/// </summary>
		private async Task<string> SendPassword(ForgotPasswordViewModel model)
		{
			// must get server token (?)
			var serverCredentials = new tblEMEntityCredential();
			serverCredentials.strUserName = "Z";
			serverCredentials.strPassword = "Z";
			serverCredentials.intEntityId = 0;

			var headers = new Dictionary<string, string>();
			headers.Add("Authorization", "Basic " + _helper.CreateAuthorizationToken(serverCredentials));

			var result = await Security.RequestAsync<string>(RequestType.Post, string.Format("i21/api/usersecurity/sendpassword?email={0}", Uri.EscapeDataString(model.Email)), null, headers: headers);

			return result;
		}

		/// <summary>
		/// The manager getters read from the OWIN context, so disposal reaches this request's
		/// instances.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (_db != null)
				{
					_db.Dispose();
				}
				if (UserManager != null)
				{
					UserManager.Dispose();
				}

				if (SignInManager != null)
				{
					SignInManager.Dispose();
				}

				if (_helper != null)
					_helper.Dispose();
			}

			base.Dispose(disposing);
		}

		#region Helpers
		// Used for XSRF protection when adding external logins
		private const string XsrfKey = "XsrfId";

		/// <summary>
		/// Used by LogOff to remove one or all authentication cookies.
		/// </summary>
		private IAuthenticationManager AuthenticationManager
		{
			get
			{
				return HttpContext.GetOwinContext().Authentication;
			}
		}

		/// <summary>
		/// Copies each identity error into the model-level errors.
		/// </summary>
		private void AddErrors(IdentityResult result)
		{
			foreach (var error in result.Errors)
			{
				ModelState.AddModelError("", error);
			}
		}

		private ActionResult RedirectToLocal(string returnUrl)
		{
			if (Url.IsLocalUrl(returnUrl) || IsTicketUrl(returnUrl))
			{
				return Redirect(returnUrl);
			}
			else
			{
				if (string.IsNullOrEmpty(ViewBag.Company))
				{
					return RedirectToAction("Index", "Home");
				}
				else
				{
					return RedirectToAction("Index", "Home", new { Company = ViewBag.Company });
				}
			}
		}
		private bool IsTicketUrl(string returnUrl)
		{
			if (string.IsNullOrWhiteSpace(returnUrl) || !returnUrl.ToLower().Contains("#/hd/ticket/?ticket="))
			{
				return false;
			}

			var target = returnUrl.Substring(0, returnUrl.IndexOf('#'));
			Uri uri;
			return target.Length == 0
				|| Url.IsLocalUrl(target)
				|| (Uri.TryCreate(target, UriKind.Absolute, out uri)
					&& (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
					&& string.Equals(uri.Host, Request.Url.Host, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// An HTTP 401 result that instead issues an OWIN challenge to the named provider with the
		/// given redirect URI. When a UserId is set, it is stored under XsrfKey in the
		/// authentication properties.
		/// </summary>
		internal class ChallengeResult : HttpUnauthorizedResult
		{
			public ChallengeResult(string provider, string redirectUri)
				: this(provider, redirectUri, null)
			{
			}

			public ChallengeResult(string provider, string redirectUri, string userId)
			{
				LoginProvider = provider;
				RedirectUri = redirectUri;
				UserId = userId;
			}

			public string LoginProvider { get; set; }
			public string RedirectUri { get; set; }
			public string UserId { get; set; }

			public override void ExecuteResult(ControllerContext context)
			{
				var properties = new AuthenticationProperties { RedirectUri = RedirectUri };
				if (UserId != null)
				{
					properties.Dictionary[XsrfKey] = UserId;
				}
				context.HttpContext.GetOwinContext().Authentication.Challenge(properties, LoginProvider);
			}
		}
		#endregion
	}
}
