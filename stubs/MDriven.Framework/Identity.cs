// Stand-in for the framework's sign-in service (MDriven.ASPNETIdentity): users are SysUser objects of the
// model (UserName, Email, PasswordHash, SecurityStamp, Guid) in the request's object space, handed to ASP.NET
// Core Identity through a user store; the current user is SysSingleton.CurrentUser. Passwords are hashed with
// Identity's PasswordHasher. Also the account controller base with login, register and log off.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MDriven.ASPNETIdentity.core;

namespace MDriven.ASPNETIdentity
{
    public static class OpenIdExtraSettings
    {
        public static bool AllowUserToChooseSocialLoginEmail { get; set; }
        public static bool SkipExternalAccountConfirmationScreen { get; set; }
    }

    public static class IdentityExtensions
    {
        public static string GetUserId(this IIdentity identity) => (identity as ClaimsIdentity)?.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? identity?.Name;
    }

    /// <summary>Where the model's users are read and written.</summary>
    public class SysUserInModelImplementation
    {
        static Action<string> _log = s => { };
        public static void InstallLoggingHook(Action<string> log) => _log = log ?? (s => { });
        internal static void Log(string s) => _log(s);

        internal static IClass UserClass(IEcoServiceProvider sp) => sp.GetTypeSystemService().TypeSystem.GetClassifierByName("SysUser") as IClass;

        internal static IObject FindUser(IEcoServiceProvider sp, string member, string value)
        {
            var c = UserClass(sp);
            if (c == null || value == null) return null;
            var list = sp.GetOclService().Evaluate("SysUser.allInstances") as IObjectList;
            return list?.FirstOrDefault(u => string.Equals(u.Properties[member].GetValue<string>(), value, StringComparison.OrdinalIgnoreCase));
        }

        internal static SysUserAdaptor ToAdaptor(IObject u) => u == null ? null : new SysUserAdaptor
        {
            Id = u.Properties["Guid"].GetValue<string>(),
            UserName = u.Properties["UserName"].GetValue<string>(),
            NormalizedUserName = u.Properties["UserName"].GetValue<string>()?.ToUpperInvariant(),
            Email = u.Properties["Email"].GetValue<string>(),
            NormalizedEmail = u.Properties["Email"].GetValue<string>()?.ToUpperInvariant(),
            EmailConfirmed = true,
            PasswordHash = u.Properties["PasswordHash"].GetValue<string>(),
            SecurityStamp = u.Properties.TryGetName("SecurityStamp")?.GetValue<string>()
        };
    }

    /// <summary>The user store over SysUser objects of the space assigned for the request.</summary>
    public class SysUserAdaptorStore : IUserPasswordStore<SysUserAdaptor>, IUserEmailStore<SysUserAdaptor>, IUserSecurityStampStore<SysUserAdaptor>
    {
        EcoSpace _es;
        public void AssignSp(EcoSpace es) => _es = es;
        EcoSpace Es => _es ?? throw new InvalidOperationException("No object space is assigned to the user store");

        IObject Find(SysUserAdaptor user) => SysUserInModelImplementation.FindUser(Es, "Guid", user.Id) ?? SysUserInModelImplementation.FindUser(Es, "UserName", user.UserName);

        void Write(IObject u, SysUserAdaptor user)
        {
            u.Properties["UserName"].SetValue(user.UserName);
            u.Properties["Email"].SetValue(user.Email);
            u.Properties["PasswordHash"].SetValue(user.PasswordHash);
            u.Properties["Guid"].SetValue(user.Id);
            u.Properties.TryGetName("SecurityStamp")?.SetValue(user.SecurityStamp);
            Es.Persistence.UpdateDatabaseWithList(new ObjectList(Es, null, new[] { u }));
        }

        public Task<IdentityResult> CreateAsync(SysUserAdaptor user, CancellationToken ct)
        {
            lock (Es.SyncRoot)
            {
                if (SysUserInModelImplementation.FindUser(Es, "UserName", user.UserName) != null)
                    return Task.FromResult(IdentityResult.Failed(new IdentityError { Code = "DuplicateUserName", Description = "User name " + user.UserName + " is already taken." }));
                var u = Es.Cache.CreateNew(SysUserInModelImplementation.UserClass(Es));
                Write(u, user);
                SysUserInModelImplementation.Log("Created user " + user.UserName);
            }
            return Task.FromResult(IdentityResult.Success);
        }

        public Task<IdentityResult> UpdateAsync(SysUserAdaptor user, CancellationToken ct)
        {
            lock (Es.SyncRoot)
            {
                var u = Find(user);
                if (u == null) return Task.FromResult(IdentityResult.Failed(new IdentityError { Code = "NotFound", Description = "No such user" }));
                Write(u, user);
            }
            return Task.FromResult(IdentityResult.Success);
        }

        public Task<IdentityResult> DeleteAsync(SysUserAdaptor user, CancellationToken ct)
        {
            lock (Es.SyncRoot)
            {
                var u = Find(user);
                if (u != null)
                {
                    u.Delete();
                    Es.Persistence.UpdateDatabaseWithList(new ObjectList(Es, null, new[] { u }));
                }
            }
            return Task.FromResult(IdentityResult.Success);
        }

        public Task<SysUserAdaptor> FindByIdAsync(string userId, CancellationToken ct)
        {
            lock (Es.SyncRoot) return Task.FromResult(SysUserInModelImplementation.ToAdaptor(SysUserInModelImplementation.FindUser(Es, "Guid", userId)));
        }

        public Task<SysUserAdaptor> FindByNameAsync(string normalizedUserName, CancellationToken ct)
        {
            // Identity passes the upper-cased name here; FindUser compares ignoring case, so it
            // still matches the stored UserName.
            lock (Es.SyncRoot) return Task.FromResult(SysUserInModelImplementation.ToAdaptor(SysUserInModelImplementation.FindUser(Es, "UserName", normalizedUserName)));
        }

        public Task<SysUserAdaptor> FindByEmailAsync(string normalizedEmail, CancellationToken ct)
        {
            lock (Es.SyncRoot) return Task.FromResult(SysUserInModelImplementation.ToAdaptor(SysUserInModelImplementation.FindUser(Es, "Email", normalizedEmail)));
        }

        public Task<string> GetUserIdAsync(SysUserAdaptor user, CancellationToken ct) => Task.FromResult(user.Id);
        public Task<string> GetUserNameAsync(SysUserAdaptor user, CancellationToken ct) => Task.FromResult(user.UserName);
        public Task SetUserNameAsync(SysUserAdaptor user, string userName, CancellationToken ct) { user.UserName = userName; return Task.CompletedTask; }
        public Task<string> GetNormalizedUserNameAsync(SysUserAdaptor user, CancellationToken ct) => Task.FromResult(user.NormalizedUserName);
        public Task SetNormalizedUserNameAsync(SysUserAdaptor user, string normalizedName, CancellationToken ct) { user.NormalizedUserName = normalizedName; return Task.CompletedTask; }
        public Task SetPasswordHashAsync(SysUserAdaptor user, string passwordHash, CancellationToken ct) { user.PasswordHash = passwordHash; return Task.CompletedTask; }
        public Task<string> GetPasswordHashAsync(SysUserAdaptor user, CancellationToken ct) => Task.FromResult(user.PasswordHash);
        public Task<bool> HasPasswordAsync(SysUserAdaptor user, CancellationToken ct) => Task.FromResult(!string.IsNullOrEmpty(user.PasswordHash));
        public Task SetEmailAsync(SysUserAdaptor user, string email, CancellationToken ct) { user.Email = email; return Task.CompletedTask; }
        public Task<string> GetEmailAsync(SysUserAdaptor user, CancellationToken ct) => Task.FromResult(user.Email);
        /// <summary>
        /// Fixed to true in this stub, so a flag stored through SetEmailConfirmedAsync is never
        /// read back, and Identity's RequireConfirmedEmail check never refuses a sign-in.
        /// </summary>
        public Task<bool> GetEmailConfirmedAsync(SysUserAdaptor user, CancellationToken ct) => Task.FromResult(true);
        public Task SetEmailConfirmedAsync(SysUserAdaptor user, bool confirmed, CancellationToken ct) { user.EmailConfirmed = confirmed; return Task.CompletedTask; }
        public Task<string> GetNormalizedEmailAsync(SysUserAdaptor user, CancellationToken ct) => Task.FromResult(user.NormalizedEmail);
        public Task SetNormalizedEmailAsync(SysUserAdaptor user, string normalizedEmail, CancellationToken ct) { user.NormalizedEmail = normalizedEmail; return Task.CompletedTask; }
        public Task SetSecurityStampAsync(SysUserAdaptor user, string stamp, CancellationToken ct) { user.SecurityStamp = stamp; return Task.CompletedTask; }
        public Task<string> GetSecurityStampAsync(SysUserAdaptor user, CancellationToken ct) => Task.FromResult(user.SecurityStamp ?? "");
        public void Dispose() { }
    }

    /// <summary>Roles are not part of the model pattern; the role store only keeps what is made at runtime.</summary>
    public class SysRoleAdaptorStore : IRoleStore<SysRoleAdaptor>
    {
        /// <summary>
        /// Static in this stub, so every store instance shares these roles, and they last only as
        /// long as the process.
        /// </summary>
        static readonly List<SysRoleAdaptor> _roles = new List<SysRoleAdaptor>();
        public Task<IdentityResult> CreateAsync(SysRoleAdaptor role, CancellationToken ct) { lock (_roles) _roles.Add(role); return Task.FromResult(IdentityResult.Success); }
        /// <summary>
        /// Nothing is written in this stub. A changed role is seen only because the Find methods
        /// return the same instance that is held in the list.
        /// </summary>
        public Task<IdentityResult> UpdateAsync(SysRoleAdaptor role, CancellationToken ct) => Task.FromResult(IdentityResult.Success);
        public Task<IdentityResult> DeleteAsync(SysRoleAdaptor role, CancellationToken ct) { lock (_roles) _roles.Remove(role); return Task.FromResult(IdentityResult.Success); }
        public Task<string> GetRoleIdAsync(SysRoleAdaptor role, CancellationToken ct) => Task.FromResult(role.Id);
        public Task<string> GetRoleNameAsync(SysRoleAdaptor role, CancellationToken ct) => Task.FromResult(role.Name);
        public Task SetRoleNameAsync(SysRoleAdaptor role, string name, CancellationToken ct) { role.Name = name; return Task.CompletedTask; }
        public Task<string> GetNormalizedRoleNameAsync(SysRoleAdaptor role, CancellationToken ct) => Task.FromResult(role.NormalizedName);
        public Task SetNormalizedRoleNameAsync(SysRoleAdaptor role, string name, CancellationToken ct) { role.NormalizedName = name; return Task.CompletedTask; }
        public Task<SysRoleAdaptor> FindByIdAsync(string id, CancellationToken ct) { lock (_roles) return Task.FromResult(_roles.FirstOrDefault(r => r.Id == id)); }
        public Task<SysRoleAdaptor> FindByNameAsync(string name, CancellationToken ct) { lock (_roles) return Task.FromResult(_roles.FirstOrDefault(r => r.NormalizedName == name)); }
        public void Dispose() { }
    }

    public class SysUserManager : UserManager<SysUserAdaptor>
    {
        public SysUserManager(IUserStore<SysUserAdaptor> store, IOptions<IdentityOptions> optionsAccessor, IPasswordHasher<SysUserAdaptor> passwordHasher,
            IEnumerable<IUserValidator<SysUserAdaptor>> userValidators, IEnumerable<IPasswordValidator<SysUserAdaptor>> passwordValidators,
            ILookupNormalizer keyNormalizer, IdentityErrorDescriber errors, IServiceProvider services, ILogger<UserManager<SysUserAdaptor>> logger)
            : base(store, optionsAccessor, passwordHasher, userValidators, passwordValidators, keyNormalizer, errors, services, logger) { }

        public void AssignSp(EcoSpace es) => (Store as SysUserAdaptorStore)?.AssignSp(es);

        public static bool DoWeEvenHaveUserModelPattern(IEcoServiceProvider sp)
        {
            var ts = sp?.GetTypeSystemService()?.TypeSystem;
            var user = ts?.GetClassifierByName("SysUser") as IClass;
            var single = ts?.GetClassifierByName("SysSingleton") as IClass;
            return user != null && single?.AllStructuralFeatures.GetItemByName("CurrentUser") is IAssociationEnd
                   && new[] { "UserName", "Email", "PasswordHash", "Guid" }.All(n => user.AllStructuralFeatures.GetItemByName(n) is IAttribute);
        }

        /// <summary>Sets SysSingleton.CurrentUser to the user with the name, or to nothing.</summary>
        public static void InstallUserInSysSingletonFromName(EcoSpace es, string userName, string sessionId)
        {
            if (!DoWeEvenHaveUserModelPattern(es)) return;
            var user = string.IsNullOrEmpty(userName) ? null : SysUserInModelImplementation.FindUser(es, "UserName", userName);
            var single = es.Ocl.Evaluate("SysSingleton.oclSingleton") as IObject;
            if (single.Properties["CurrentUser"].AsObject != user)
                single.Properties["CurrentUser"].AsObject = user;
        }

        public static bool HasExistingUser(EcoSpace es) =>
            DoWeEvenHaveUserModelPattern(es) && es.Ocl.Evaluate("SysSingleton.oclSingleton.CurrentUser").AsObject != null;

        /// <summary>"Basic base64(user:password)" is checked against the user's password hash.</summary>
        public static bool CommonAccount_TryLoginBasicHeader(IEcoServiceProvider sp, string header, out string userName)
        {
            userName = null;
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase) || !DoWeEvenHaveUserModelPattern(sp)) return false;
            string decoded;
            try { decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim())); }
            catch (FormatException) { return false; }
            var i = decoded.IndexOf(':');
            if (i < 0) return false;
            var name = decoded.Substring(0, i);
            var u = SysUserInModelImplementation.FindUser(sp, "UserName", name);
            if (u == null) return false;
            var adaptor = SysUserInModelImplementation.ToAdaptor(u);
            if (new PasswordHasher<SysUserAdaptor>().VerifyHashedPassword(adaptor, adaptor.PasswordHash ?? "", decoded.Substring(i + 1)) == PasswordVerificationResult.Failed)
            {
                SysUserInModelImplementation.Log("Basic header login refused for " + name);
                return false;
            }
            userName = adaptor.UserName;
            return true;
        }
    }

    /// <summary>Model methods of the sign-in pattern; this stand-in handles none of them.</summary>
    public static class PatternBasedMethodsPrio2
    {
        public static bool CheckAndHandleSupportedImports(EcoSpace es, System.Net.Http.HttpClient client, IClassifier classifier, IObject theobject, IMethod method, IModifiableVariableList variables, ref IElement result) => false;
    }
}

namespace MDriven.ASPNETIdentity.core
{
    public class SysUserAdaptor
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string UserName { get; set; }
        public string NormalizedUserName { get; set; }
        public string Email { get; set; }
        public string NormalizedEmail { get; set; }
        public bool EmailConfirmed { get; set; }
        public string PasswordHash { get; set; }
        public string SecurityStamp { get; set; }
    }

    public class SysRoleAdaptor
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; }
        public string NormalizedName { get; set; }
    }

    public class LoginViewModel
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool RememberMe { get; set; }
    }

    public class RegisterViewModel
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
        public string ConfirmPassword { get; set; }
    }

    /// <summary>
    /// Login, register and log off against the model's users. The object space is made by CreateEcoSpace
    /// before the action runs and released by ReleaseEcoSpace when the controller is done.
    /// </summary>
    public abstract class AccountControllerBase<TEcoSpace, TUserImpl> : Controller where TEcoSpace : EcoSpace
    {
        protected readonly UserManager<SysUserAdaptor> UserManager;
        protected readonly SignInManager<SysUserAdaptor> SignInManager;
        protected readonly ILogger Logger;
        TEcoSpace _es;

        public static string UrlToTreatAsLocal { get; set; } = "";
        public static string OptionalAfterLogOutUrl { get; set; }
        public static string ManageUserUrl { get; set; }

        public string AccountOverride { get; set; }
        public string AccountOverride2Login { get; set; }
        public string AccountOverride2Register { get; set; }
        public string AccountOverride2Manage { get; set; }

        protected AccountControllerBase(IMemoryCache memoryCache, UserManager<SysUserAdaptor> userManager, SignInManager<SysUserAdaptor> signInManager, IUserStore<SysUserAdaptor> userstore, ILogger<AccountControllerBase<TEcoSpace, TUserImpl>> logger)
        {
            UserManager = userManager;
            SignInManager = signInManager;
            Logger = logger;
            (userstore as SysUserAdaptorStore)?.AssignSp(null);
        }

        public TEcoSpace EcoSpace => _es;
        protected string RemoteIPDetails => HttpContext?.Connection?.RemoteIpAddress?.ToString() ?? "";

        protected abstract TEcoSpace CreateEcoSpace();
        protected abstract void ReleaseEcoSpace();
        protected virtual void AfterEcoSpaceEnsured() { }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            _es = CreateEcoSpace();
            AfterEcoSpaceEnsured();
            base.OnActionExecuting(context);
        }

        protected override void Dispose(bool disposing)
        {
            if (_es != null)
            {
                ReleaseEcoSpace();
                _es = null;
            }
            base.Dispose(disposing);
        }

        IActionResult BackTo(string returnUrl)
        {
            if (!string.IsNullOrEmpty(returnUrl) && (Url.IsLocalUrl(returnUrl) || (!string.IsNullOrEmpty(UrlToTreatAsLocal) && returnUrl.StartsWith(UrlToTreatAsLocal))))
                return Redirect(returnUrl);
            return Redirect("~/");
        }

        [AllowAnonymous]
        [HttpGet]
        public IActionResult Login(string returnUrl = null)
        {
            ViewBag.ReturnUrl = returnUrl;
            return View("Login", new LoginViewModel());
        }

        [AllowAnonymous]
        [HttpPost]
        public async Task<IActionResult> Login(LoginViewModel model, string returnUrl = null)
        {
            ViewBag.ReturnUrl = returnUrl;
            var result = await SignInManager.PasswordSignInAsync(model.UserName ?? "", model.Password ?? "", model.RememberMe, false);
            if (result.Succeeded)
            {
                SysUserInModelImplementation.Log("User logged in: " + model.UserName);
                return BackTo(returnUrl);
            }
            SysUserInModelImplementation.Log("Login refused for " + model.UserName);
            ModelState.AddModelError("", "Invalid login attempt.");
            Response.StatusCode = 401;
            return View("Login", model);
        }

        [AllowAnonymous]
        [HttpGet]
        public IActionResult Register(string returnUrl = null)
        {
            ViewBag.ReturnUrl = returnUrl;
            return View("Register", new RegisterViewModel());
        }

        [AllowAnonymous]
        [HttpPost]
        public async Task<IActionResult> Register(RegisterViewModel model, string returnUrl = null)
        {
            ViewBag.ReturnUrl = returnUrl;
            if (model.Password != model.ConfirmPassword)
                ModelState.AddModelError("", "The passwords do not match.");
            else
            {
                var user = new SysUserAdaptor { UserName = model.UserName ?? model.Email, Email = model.Email };
                var result = await UserManager.CreateAsync(user, model.Password ?? "");
                if (result.Succeeded)
                {
                    await SignInManager.SignInAsync(user, false);
                    return BackTo(returnUrl);
                }
                foreach (var e in result.Errors) ModelState.AddModelError("", e.Description);
            }
            Response.StatusCode = 400;
            return View("Register", model);
        }

        [AllowAnonymous]
        public async Task<IActionResult> LogOff()
        {
            await SignInManager.SignOutAsync();
            return Redirect(string.IsNullOrEmpty(OptionalAfterLogOutUrl) ? "~/" : OptionalAfterLogOutUrl);
        }
    }
}
