/*
 * Forwards a client-triggered action to a live streaming view model. Both endpoints follow the
 * same steps. They enter the streaming app instance and look the view model up by id in its
 * ViewModels map. They then build a ClientCommand_ActionExecute inside a trace origin and pass it
 * to ConsumeClientMessage. Finally they exit the instance in finally, so every Enter is paired
 * with an Exit. GET answers with plain text, POST with an HTTP status.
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
using Eco.Support;

namespace StreamingAppGenericAPIAndControllers
{
    public class ActionController_Base : ValuesController_Base, ITK_ActionController
    {
        public ActionController_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager, memoryCache, env)
        {
        }

        /// <summary>
        /// NoStore keeps responses to this GET out of caches, so a repeated identical action URL
        /// reaches the server each time instead of being served a stored "ok".
        /// </summary>
        [ResponseCache(NoStore = true)]
        public string Get(string VMId, string vMClassName, [FromQuery] string action, string clientIdForNavigationVerification = "")
        {
            var app = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // An empty or unknown id returns "not found" without touching any view model. The
                // navigation id is empty when the query leaves it out.
                if (!string.IsNullOrEmpty(VMId) && app.ViewModels.ContainsKey(VMId))
                {
                    // The trace label is given as a delegate rather than a finished string, and
                    // the using block limits the trace scope to the dispatch.
                    using (new TraceOrigin(() => { return "ActionController " + vMClassName + " " + action; }))
                    {
                        app.ViewModels[VMId].ConsumeClientMessage(new ClientCommand_ActionExecute() { VMClassName = vMClassName, Action = action, ClientIdForNavigationVerification = clientIdForNavigationVerification });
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
        public System.Net.Http.HttpResponseMessage Post([FromBody] ClientCommand_ActionExecute command)
        {
            var app = GetOrAddStreamingAppInstanceEnter();
            try
            {
                StreamingViewModel vm;
                // A single TryGetValue does the lookup. An empty or unknown VMId gives 403
                // Forbidden, and a dispatched command gives 202 Accepted. A fresh command is built
                // from the posted fields, so only VMClassName, Action and the navigation id reach
                // the view model.
                if (!string.IsNullOrEmpty(command.VMId) && app.ViewModels.TryGetValue(command.VMId, out vm))
                {
                    using (new TraceOrigin(() => { return "ActionController " + command.VMClassName + " " + command.Action; }))
                    {
                        vm.ConsumeClientMessage(new ClientCommand_ActionExecute() { VMClassName = command.VMClassName, Action = command.Action, ClientIdForNavigationVerification = command.ClientIdForNavigationVerification });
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
