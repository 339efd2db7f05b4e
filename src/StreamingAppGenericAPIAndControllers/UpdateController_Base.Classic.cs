/*
 * Accepts attribute updates from the client and sends them to a view model as a
 * ClientCommand_Update. Both actions enter the app instance, look up the view model by VMId, and
 * exit the instance in a finally block. Post resolves the class id through the view model first
 * and answers 202 or 403. The GET action sends the raw class id and returns nothing.
 */
using Eco.Support;
using StreamingApp;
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

namespace StreamingAppGenericAPIAndControllers
{
    public class UpdateController_Base : ValuesController_Base, ITK_UpdateController
    {
        [HttpGet]
        public void Get(string VMId, string vMClassId, string attribute, string value) //Not used, just for dev debugging
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                if (ServerInstance.ViewModels.ContainsKey(VMId))
                {
                    // Here the class id is not resolved, so it reaches the view model exactly as
                    // given.
                    ServerInstance.ViewModels[VMId].ConsumeClientMessage(new ClientCommand_Update() { VMClassId = vMClassId, Attribute = attribute, Value = value });
                }
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(ServerInstance);
            }
        }
        [HttpPost]
        public HttpResponseMessage Post([FromBody] ClientCommand_Update command) //When client does Post
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                if (ServerInstance.ViewModels.ContainsKey(command.VMId))
                {
                    var VM = ServerInstance.ViewModels[command.VMId];
                    // The posted command's VMClassId is overwritten with the resolved id before
                    // the new command is built from it.
                    command.VMClassId = VM.ResolvePotentialGuid(command.VMClassId);
                    ServerInstance.ViewModels[command.VMId].ConsumeClientMessage(new ClientCommand_Update() { VMClassId = command.VMClassId, Attribute = command.Attribute, Value = command.Value });
                    return Request.CreateResponse(HttpStatusCode.Accepted);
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
