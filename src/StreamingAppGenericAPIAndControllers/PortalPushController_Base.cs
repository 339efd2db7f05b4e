/*
 * Accepts settings pushed from the portal and applies them only when their signature verifies.
 * Verified settings are written through TurnkeySettingFromFile into the App_Data, Content,
 * SiteAssets and override-view folders mapped from the app root. If the message also asks for a
 * restart, Web.Config is touched and that outcome is appended to the result text. This controller
 * derives straight from Controller and uses no eco space.
 */
using Microsoft.AspNetCore.Mvc;
using Eco.MVC;
using System.Linq;
using Eco.ObjectRepresentation;
using Eco.Services;
using AppCompleteGeneric;
using TurnKeyEcoSpaceWithModelFromServer;
using TurnkeyInterfaces;

namespace StreamingAppGenericAPIAndControllers
{
    public class PortalPushController_Base : Controller
    {
        public string Post([FromBody] PortalPushMessage portalmessage)
        {
            // The null check comes first, so Verify is only reached with a message. Verify takes
            // the settings text and its signature as a pair.
            if (portalmessage != null && CommonPortalAccessFunctions.Verify(portalmessage.PortalSuggestsSettings, portalmessage.PortalSignatureOfSettings))
            {
                string result = "";
                if (!string.IsNullOrEmpty(portalmessage.PortalSuggestsSettings))
                    result = TurnkeySettingFromFile.UpdateTurnkeySettings(Eco.MVC.MapPathService.MapPath("~/App_Data"), Eco.MVC.MapPathService.MapPath("~/Content"), Eco.MVC.MapPathService.MapPath("~/SiteAssets"), Eco.MVC.MapPathService.MapPath("~/Views/EXT_OverridePages"), portalmessage.PortalSuggestsSettings);
                // A restart can be requested without settings. The result then begins with a space
                // before the restart outcome.
                if (portalmessage.PortalSuggestsRestart)
                    result = result + " " + TurnkeySettingFromFile.RestartByThoucingWebConfig(Eco.MVC.MapPathService.MapPath("~/Web.Config"));
                return result;
            }
            // A rejected or null message gets a text reply. The null-conditional accesses keep a
            // null body from throwing while it is built.
            return "Sorry - message not verifiable from Portal, Mess:" + portalmessage?.PortalSuggestsSettings + "\r\nSign:" + portalmessage?.PortalSignatureOfSettings;
        }
    }
}
