/*
 * Binds the web app's controller routes to behaviour inherited from shared base controllers,
 * adding little logic of its own. TurnkeyController fills the ViewBag with values from the turnkey
 * settings file and with a user presentation string. It does this first with no eco space or user
 * in its constructor, then again once the base class has ensured an eco space. It also runs a
 * license check before every action. Each remaining class attaches a fixed api route to a base
 * controller and forwards the services that dependency injection supplies, so request handling
 * lives in those bases.
 */
using System;
using System.Security;
using System.Security.Claims;
using System.Security.Principal;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using StreamingAppGenericAPIAndControllers;

namespace TurnkeyWebAppGeneric.Controllers
{
    /// <summary>
    /// Silences the IDE1006 naming-style rule for this class only; it changes no runtime behaviour.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "<Pending>")]
    public class TurnkeyController : TurnkeyController_Base
    {
        /// <summary>
        /// Fills the ViewBag at construction so anything rendered before an eco space is ensured
        /// still sees the settings. With null arguments, the user presentation is whatever
        /// GetUserPresentation yields for them, turned into an empty string when null or empty.
        /// </summary>
        public TurnkeyController(IMemoryCache memoryCache) : base(memoryCache)
        {
            PopulateViewBagWithGlobalValues(ViewBag, null, null);
        }

        /// <summary>
        /// Static and taking a dynamic bag, so it works without a controller instance. Each call
        /// overwrites every key it sets, so the last call wins. es and user are used only to build
        /// the user presentation; the settings come from the static settings object.
        /// </summary>
        public static void PopulateViewBagWithGlobalValues(dynamic viewBag, Eco.Handles.DefaultEcoSpace es, IPrincipal user)
        {
            viewBag.ApplicationNameAsMenu = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ApplicationNameAsMenu;
            viewBag.ApplicationName       = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ApplicationName;
            // Unlike the neighbouring property reads this is a method call, so the license text is
            // recomputed each time the bag is populated.
            viewBag.LicenseInfo           = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.GetLicenseInfoForRibbon();
            viewBag.ShowDebugInfo         = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfo;
            viewBag.HidePasswordLogin     = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_HidePasswordLogin;
            viewBag.HideExternalLogin     = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_HideExternalLogin;
            viewBag.HideRegistration      = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_HideRegistration;
            string user_presentation = GetUserPresentation(es, user);
            // Views get a string without needing a null check, for example null becomes "" and "x"
            // stays "x".
            viewBag.UserPresentation = String.IsNullOrEmpty(user_presentation) ? "" : user_presentation;
            // A fixed literal written on every call; it is not read from the settings file.
            viewBag.Version = "7.2.0.16743";
        }
        /// <summary>
        /// Returns the partial view found by convention from the action name; the ViewBag was
        /// already populated by the constructor or AfterEcoSpaceEnsured.
        /// </summary>
        public IActionResult LoginSectionPartial()
        {
            return PartialView();
        }

        /// <summary>
        /// Runs the license check before base.OnActionExecuting, so it happens ahead of the base
        /// filter logic for every action on this controller.
        /// </summary>
        public override void OnActionExecuting(Microsoft.AspNetCore.Mvc.Filters.ActionExecutingContext filterContext)
        {
            // The key joins host, app domain name and path base with "/". For host "h", domain "A"
            // and path base "/p" it is "h/A//p", and with an empty path base it is "h/A/".
            TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.ConsiderCheckLicense(Request.Host + "/" + AppDomain.CurrentDomain.FriendlyName + "/" + Request.PathBase);
            base.OnActionExecuting(filterContext);
        }

        /// <summary>
        /// The base hook runs first, then the bag is refilled with the current EcoSpace and User,
        /// replacing the values the constructor wrote with null arguments.
        /// </summary>
        protected override void AfterEcoSpaceEnsured()
        {
            base.AfterEcoSpaceEnsured();
            PopulateViewBagWithGlobalValues(ViewBag, EcoSpace, User);
        }

        /// <summary>
        /// Both segments are optional, so "DWV", "DWV/v" and "DWV/v/7" all reach this action, with
        /// missing parts falling back to "". The override exists to attach this route and otherwise
        /// only delegates.
        /// </summary>
        [Microsoft.AspNetCore.Mvc.Route("DWV/{view?}/{id?}")]
        public override ActionResult DWV(string view = "", string id = "")
        {
            return base.DWV(view, id);
        }

    }

    /// <summary>
    /// REST counterpart that forwards only the memory cache; all its endpoints come from the base
    /// class.
    /// </summary>
    public class TurnkeyRestController : TurnkeyRestControllerBase
    {
        public TurnkeyRestController(IMemoryCache memoryCache) : base(memoryCache) { }

    }

    /// <summary>
    /// This and each following controller pairs a literal route with a base class and passes the
    /// injected user manager, cache and hosting environment straight through. The route is a fixed
    /// string, so renaming a class does not change its URL.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.Route("api/Open")]
    public class OpenController : OpenController_Base
    {
        public OpenController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/OpenModal")]
    public class OpenModalController : OpenModalController_Base
    {
        public OpenModalController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }

    [Microsoft.AspNetCore.Mvc.Route("api/ServerStream")]
    public class ServerStreamController : ServerStreamController_Base
    {
        public ServerStreamController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/GetVMImage")]
    public class GetVMImageController : GetVMImageController_Base
    {
        public GetVMImageController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/GetPendingReport")]
    public class GetPendingReportController : GetPendingReportController_Base
    {
        public GetPendingReportController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/GetVMFile")]
    public class GetVMFileController : GetVMFileController_Base
    {
        public GetVMFileController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    /// <summary>
    /// Update and UpdateMany are separate routes backed by separate base classes; a client picks
    /// the endpoint by URL, not by payload.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.Route("api/Update")]
    public class UpdateController : UpdateController_Base
    {
        public UpdateController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/UpdateMany")]
    public class UpdateManyController : UpdateManyController_Base
    {
        public UpdateManyController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/UploadFileMultiPart")]
    public class UploadFileMultiPartController : UploadFileMultiPartController_Base
    {
        public UploadFileMultiPartController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/Action")]
    public class ActionController : ActionController_Base
    {
        public ActionController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/ActionRowClick")]
    public class ActionRowClickController : ActionRowClickController_Base
    {
        public ActionRowClickController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/DragDropAction")]
    public class DragDropActionController : DragDropActionController_Base
    {
        public DragDropActionController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/ClosingModal")]
    public class ClosingModalController : ClosingModalController_Base
    {
        public ClosingModalController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
            
    /// <summary>
    /// Declares no constructor, so the compiler supplies a parameterless one that calls the base's
    /// parameterless constructor; no user manager, cache or environment is injected here.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.Route("api/PortalPush")]
    public class PortalPushController : PortalPushController_Base
    {

    }
    [Microsoft.AspNetCore.Mvc.Route("api/CheckLicense")]
    public class CheckLicenseController : CheckLicenseController_Base
    {
        public CheckLicenseController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    /// <summary>
    /// The base type name lacks the Controller suffix, but the derived class name ends in
    /// Controller, which MVC uses to discover it.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.Route("api/CheckTransactions")]
    public class CheckTransactionsController : CheckTransactions_Base
    {
        public CheckTransactionsController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    /// <summary>
    /// Same forwarding pattern; any checks on this route are done entirely in the base class.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.Route("api/MDrivenDesignerAsksPortalForServerPWD")]
    public class MDrivenDesignerAsksPortalForServerPWDController : MDrivenDesignerAsksPortalForServerPWDController_Base
    {
        public MDrivenDesignerAsksPortalForServerPWDController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/AccountInfo")]
    public class AccountInfoController : AccountInfoController_Base
    {
        public AccountInfoController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    /// <summary>
    /// Logging requests go to the base implementation unchanged; this class only fixes the route
    /// and the injected services.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.Route("api/Logging")]
    public class LoggingController : LoggingController_Base
    {
        public LoggingController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/ReadSingle")]
    public class ReadSingleController : ReadSingleController_Base
    {
        public ReadSingleController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    /// <summary>
    /// ExcelPlugin and ExportTabSep, the last two routes, follow the same pattern, and their output
    /// formats are decided in their base classes.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.Route("api/ExcelPlugin")]
    public class ExcelPluginController : ExcelPluginController_Base
    {
        public ExcelPluginController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
    [Microsoft.AspNetCore.Mvc.Route("api/ExportTabSep")]
    public class ExportTabSepController : ExportTabSepController_Base
    {
        public ExportTabSepController(MDriven.ASPNETIdentity.SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env) : base(userManager, memoryCache, env) { }
    }
}
