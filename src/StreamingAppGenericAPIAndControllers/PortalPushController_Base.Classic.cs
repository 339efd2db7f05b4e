/*
 * Receives settings pushed from a portal and applies them to this site. Post accepts the message
 * only if it is non-null and CommonPortalAccessFunctions.Verify accepts the settings against their
 * signature. Non-empty settings are written through UpdateTurnkeySettings, using the mapped
 * App_Data, Content, SiteAssets and override-page folders. If a restart is requested, its message
 * is appended. A message that fails the check is answered with a refusal string that echoes the
 * settings and signature.
 */
using System.Web.Http;
using TurnkeyInterfaces;
using Eco.Services.Security;
using Eco.Services;
using AppCompleteGeneric;

namespace StreamingAppGenericAPIAndControllers
{
    public class PortalPushController_Base : ApiController
    {
        public string Post([FromBody] PortalPushMessage portalmessage)
        { //Defaults to results in Json if Accepts:text/json is used
            if (null != portalmessage && CommonPortalAccessFunctions.Verify(portalmessage.PortalSuggestsSettings, portalmessage.PortalSignatureOfSettings))
            {
                string mess = "";
                // Empty settings skip the update, so a signed message can ask for a restart alone.
                if (!string.IsNullOrEmpty(portalmessage.PortalSuggestsSettings))
                    mess = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.UpdateTurnkeySettings(Eco.MVC.MapPathService.MapPath("~/App_Data"),
                        Eco.MVC.MapPathService.MapPath("~/Content"),
                        Eco.MVC.MapPathService.MapPath("~/SiteAssets"), 
                        Eco.MVC.MapPathService.MapPath("~/Views/EXT_OverridePages"), 
                        portalmessage.PortalSuggestsSettings);
                // The restart goes through RestartByThoucingWebConfig on the mapped Web.Config,
                // after any settings update. Its text is appended to the update message.
                if (portalmessage.PortalSuggestsRestart)
                    mess += " " + TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.RestartByThoucingWebConfig(Eco.MVC.MapPathService.MapPath("~/Web.Config"));

                return mess;
            }
            else
            return "Sorry - message not verifiable from Portal, Mess:" + portalmessage?.PortalSuggestsSettings + "\r\nSign:" + portalmessage?.PortalSignatureOfSettings;
    }
    }
}
