/*
 * Tells a view model that a modal it opened has closed. GET receives the parent view model id and
 * the modal's id. Only when both are registered does it send a ClientCommand_CloseModal to the
 * parent. That command carries the modal view model itself, the OK flag, the starting action and
 * its context id. Enter and Exit on the app instance bracket the work.
 */
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using System;
using System.Web;
using TurnkeyInterfaces;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class ClosingModalController_Base : ValuesController_Base, ITK_ClosingModalController
    {
        public ClosingModalController_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager, memoryCache, env)
        {
        }

        public string Get(string VMId, bool ClosedWithOk, [FromQuery] string Action, string VMIdForModal, string ActionContextId)
        {
            var app = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // If either id is missing from the map, the reply is "not found" and no message is
                // sent. The parent, not the modal, receives the command.
                if (app.ViewModels.ContainsKey(VMId) && app.ViewModels.ContainsKey(VMIdForModal))
                {
                    app.ViewModels[VMId].ConsumeClientMessage(new ClientCommand_CloseModal() { ClosedWithOk = ClosedWithOk, VMClosing = app.ViewModels[VMIdForModal], StartingAction = Action, ActionContextId = ActionContextId });
                    return "ok";
                }
                return "not found";
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(app);
            }
        }
    }
}
