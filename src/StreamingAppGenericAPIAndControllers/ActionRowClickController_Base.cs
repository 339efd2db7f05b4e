/*
 * Forwards a row-click action to a streaming view model, identified by view model id and class id.
 * It follows the same path as the action controller. It enters the app instance and checks the id
 * against ViewModels. It wraps a ClientCommand_ActionRowClickExecute in a trace origin and hands
 * it to ConsumeClientMessage, then exits in finally. GET has a three-argument overload that
 * forwards to the four-argument action.
 */
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using System;
using System.Web;
using TurnkeyInterfaces;
using Eco.Support;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class ActionRowClickController_Base : ValuesController_Base, ITK_ActionRowClickController
    {
        public ActionRowClickController_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager, memoryCache, env)
        {
        }

        /// <summary>
        /// NonAction keeps this overload out of routing. Code that calls it without a navigation id
        /// reaches the four-argument Get below with an empty string.
        /// </summary>
        [NonAction]
        public string Get(string VMId, string vMClassId, [FromQuery] string action)
        {
            return Get(VMId, vMClassId, action, "");
        }

        public string Get(string VMId, string vMClassId, [FromQuery] string action, string clientIdForNavigationVerification = "")
        {
            var app = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // The emptiness test runs first, so an empty VMId never reaches the map lookup. It
                // and an unknown id both return "not found".
                if (!string.IsNullOrEmpty(VMId) && app.ViewModels.ContainsKey(VMId))
                {
                    using (new TraceOrigin(() => { return "ActionRowClickController " + vMClassId + " " + action; }))
                    {
                        app.ViewModels[VMId].ConsumeClientMessage(new ClientCommand_ActionRowClickExecute() { VMClassId = vMClassId, Action = action, ClientIdForNavigationVerification = clientIdForNavigationVerification });
                        return "ok";
                    }
                }
                return "not found";
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(app);
            }
        }

        [HttpPost]
        public System.Net.Http.HttpResponseMessage Post([FromBody] ClientCommand_ActionRowClickExecute command)
        {
            var app = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // The lookup uses ContainsKey and then the indexer. A missing or empty VMId yields
                // 403 Forbidden, and a dispatched command yields 202 Accepted.
                if (!string.IsNullOrEmpty(command.VMId) && app.ViewModels.ContainsKey(command.VMId))
                {
                    using (new TraceOrigin(() => { return "ActionRowClickController " + command.VMClassId + " " + command.Action; }))
                    {
                        // Only VMClassId, Action and the navigation id are copied into the new
                        // command; any other posted fields are not forwarded.
                        app.ViewModels[command.VMId].ConsumeClientMessage(new ClientCommand_ActionRowClickExecute() { VMClassId = command.VMClassId, Action = command.Action, ClientIdForNavigationVerification = command.ClientIdForNavigationVerification });
                        return this.Request.CreateResponse(System.Net.HttpStatusCode.Accepted);
                    }
                }
                return this.Request.CreateResponse(System.Net.HttpStatusCode.Forbidden);
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(app);
            }
        }
    }
}
