/*
 * Forwards an action request from the client to a streaming view model that the app instance
 * holds. Get and Post both enter the app instance and look up the view model by id. Inside a
 * TraceOrigin scope labelled with the class and action names, each passes a
 * ClientCommand_ActionExecute to ConsumeClientMessage. Get answers "ok" or "not found" as a
 * string, while Post answers 202 Accepted or 403 Forbidden. Both leave the instance through
 * GetOrAddStreamingAppInstanceExit in a finally block, so every enter is paired with an exit even
 * when the view model throws.
 */
using Eco.Support;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Web;
using Eco.Services;
using Eco.Services.Security;
using Eco.Caching;
using TurnkeyInterfaces;
using System.Web.Http;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class ActionController_Base : ValuesController_Base, ITK_ActionController
    {
        public string Get(string VMId, string vMClassName, string action, string clientIdForNavigationVerification = "")
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // A null or empty VMId goes straight to "not found" without touching the
                // dictionary.
                if (!string.IsNullOrEmpty(VMId) && ServerInstance.ViewModels.ContainsKey(VMId))
                {
                    using (new TraceOrigin(() => { return "ActionController " + vMClassName + " " + action; }))
                    {
                        // Only the class name, action and navigation-verification id are sent; the
                        // view model itself is chosen by VMId.
                        ServerInstance.ViewModels[VMId].ConsumeClientMessage(new ClientCommand_ActionExecute() { VMClassName = vMClassName, Action = action, ClientIdForNavigationVerification = clientIdForNavigationVerification });
                        return "ok";
                    }
                }
                else
                    return "not found";
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(ServerInstance);
            }
        }
        /// <summary>
        /// The body binds to a ClientCommand_ActionExecute, which also carries the VMId used for
        /// the lookup.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage Post([FromBody] ClientCommand_ActionExecute command)
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // TryGetValue finds and fetches the view model in one step. A null or empty VMId
                // is rejected before the lookup and answered with 403.
                if (!string.IsNullOrEmpty(command.VMId) && ServerInstance.ViewModels.TryGetValue(command.VMId, out StreamingViewModel vm))
                {
                    using (new TraceOrigin(() => { return "ActionController " + command.VMClassName + " " + command.Action; }))
                    {
                        // A fresh command is built from the posted one, so only these three fields
                        // reach the view model.
                        vm.ConsumeClientMessage(new ClientCommand_ActionExecute() { VMClassName = command.VMClassName, Action = command.Action, ClientIdForNavigationVerification = command.ClientIdForNavigationVerification });
                        return Request.CreateResponse(HttpStatusCode.Accepted);
                    }
                }
                else
                    return Request.CreateResponse(HttpStatusCode.Forbidden);
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(ServerInstance);
            }
        }
    }
}
