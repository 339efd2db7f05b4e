/*
 * MVC controller that fills the ViewBag with settings-driven values used by the views and runs a
 * license check before each request is initialized. The constructor fills the bag with no eco
 * space or user, so the user presentation comes from GetUserPresentation with nulls. Once the base
 * has ensured an eco space, AfterEcoSpaceEnsured fills it again with the real space and the
 * current user, overwriting the earlier values.
 */
using Microsoft.AspNet.Identity;
using Model;
using System;
using System.Web.Mvc;
using System.Web.Routing;
using Eco.Handles;
using StreamingAppGenericAPIAndControllers;
using TurnKeyEcoSpaceWithModelFromServer;


namespace TurnkeyWebAppGeneric.Controllers
{
    public class TurnkeyController : StreamingAppGenericAPIAndControllers.TurnkeyController_Base
    {
        public TurnkeyController()
        {
            PopulateViewBagWithGlobalValues(ViewBag, null, null);
        }
        public static void PopulateViewBagWithGlobalValues(dynamic viewBag,DefaultEcoSpace es,System.Security.Principal.IPrincipal user)
        {
            viewBag.ApplicationNameAsMenu = TurnkeySettingFromFile.TurnKeySetting_ApplicationNameAsMenu;
            viewBag.ApplicationName = TurnkeySettingFromFile.TurnKeySetting_ApplicationName;
            viewBag.LicenseInfo = TurnkeySettingFromFile.GetLicenseInfoForRibbon();
            viewBag.ShowDebugInfo = TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfo;
            viewBag.HidePasswordLogin = TurnkeySettingFromFile.TurnKeySetting_HidePasswordLogin;
            viewBag.HideExternalLogin = TurnkeySettingFromFile.TurnKeySetting_HideExternalLogin;
            viewBag.HideRegistration = TurnkeySettingFromFile.TurnKeySetting_HideRegistration;
            string UserPresentation = TurnkeyController_Base.GetUserPresentation(es,user);
            // A null or empty presentation is stored as an empty string, so views always get a
            // string.
            viewBag.UserPresentation = string.IsNullOrEmpty(UserPresentation)?"":UserPresentation;
            viewBag.Version = "7.2.0.16741";
        }

        protected override void Initialize(RequestContext requestContext)
        {
            string AppName = requestContext.HttpContext.Request.Url.Authority;
            // Example: authority host:8080, site Default and virtual path /app give the key
            // host:8080/Default//app, since the virtual path starts with a slash.
            TurnkeySettingFromFile.ConsiderCheckLicense(AppName + "/" + System.Web.Hosting.HostingEnvironment.SiteName + "/" + System.Web.Hosting.HostingEnvironment.ApplicationVirtualPath);
            base.Initialize(requestContext);
        }
        protected override void AfterEcoSpaceEnsured()
        {
            // The base runs first so EcoSpace is set before the refill reads it.
            base.AfterEcoSpaceEnsured();
            PopulateViewBagWithGlobalValues(ViewBag,EcoSpace,User);
        }

        /// <summary>
        /// The attribute route makes both the view and id segments optional.
        /// </summary>
        [Route("DWV/{view?}/{id?}")]
        public override ActionResult DWV(string view = "", string id = "")
        {
            return base.DWV(view, id);
        }
    }
}
