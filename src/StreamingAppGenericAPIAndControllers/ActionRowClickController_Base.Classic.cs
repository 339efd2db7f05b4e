/*
 * Forwards a row-click action from the client to a streaming view model that the app instance
 * holds. Both Get overloads and Post enter the app instance, find the view model by VMId, and pass
 * a ClientCommand_ActionRowClickExecute to ConsumeClientMessage inside a TraceOrigin scope. Get
 * replies with "ok" or "not found", while Post replies with 202 Accepted or 403 Forbidden. Each
 * path calls GetOrAddStreamingAppInstanceExit in a finally block so the instance is always
 * released.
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
    public class ActionRowClickController_Base : ValuesController_Base, ITK_ActionRowClickController
    {
        /// <summary>
        /// Short form of the request: it passes an empty navigation-verification id to the full
        /// overload.
        /// </summary>
        public string Get(string VMId, string vMClassId, string action)
        {
            return Get(VMId, vMClassId, action, "");
        }
        public string Get(string VMId, string vMClassId, string action, string clientIdForNavigationVerification)
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // An empty VMId is not found.
                if (!string.IsNullOrEmpty(VMId) && ServerInstance.ViewModels.ContainsKey(VMId))
                {
                    using (new TraceOrigin(() => { return "ActionRowClickController " + vMClassId + " " + action; }))
                    {
                        // The indexer is used after ContainsKey, so the view model is looked up
                        // twice in the dictionary.
                        ServerInstance.ViewModels[VMId].ConsumeClientMessage(new ClientCommand_ActionRowClickExecute() { VMClassId = vMClassId, Action = action, ClientIdForNavigationVerification = clientIdForNavigationVerification });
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
        /// The command comes from the request body and must include VMId, VMClassId and Action.
        /// </summary>
        [HttpPost]
        public HttpResponseMessage Post([FromBody] ClientCommand_ActionRowClickExecute command) //When client does Post
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // Unlike Get, this test has no null or empty check on command.VMId, and it relies
                // on ContainsKey alone.
                if (ServerInstance.ViewModels.ContainsKey(command.VMId))
                {
                    using (new TraceOrigin(() => { return "ActionRowClickController " + command.VMClassId + " " + command.Action; }))
                    {
                        // A new command is built, so only VMClassId, Action and the verification
                        // id are copied from the posted object.
                        ServerInstance.ViewModels[command.VMId].ConsumeClientMessage(new ClientCommand_ActionRowClickExecute() { VMClassId = command.VMClassId, Action = command.Action, ClientIdForNavigationVerification = command.ClientIdForNavigationVerification });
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
