/*
 * Applies a batch of attribute updates to one view model. Post walks the commands in a TraceOrigin
 * scope, between an enter and a finally-guarded exit of the app instance. The first command whose
 * VMId is registered selects the view model, and every later command goes to that same view model
 * through ConsumeClientMessage.
 */
using Eco.Support;
using StreamingApp;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System;
using System.Collections.Generic;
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
    public class UpdateManyController_Base : ValuesController_Base
    {

        public HttpResponseMessage Post([FromBody] IEnumerable<ClientCommand_Update> commands) //When client does Post
        {
            using (new TraceOrigin(() => { return "UpdateManyController "; }))
            {
                var ServerInstance = GetOrAddStreamingAppInstanceEnter();
                try
                {
                    // The target view model is fixed once found. For VMIds [unknown, A, B], the
                    // first update is dropped, and the second and third both go to A, whatever
                    // VMId the third carries.
                    StreamingViewModel VMToReturn = null;
                    foreach (var command in commands)
                    {
                        if (null == VMToReturn)
                            if (ServerInstance.ViewModels.ContainsKey(command.VMId))
                            {
                                VMToReturn = ServerInstance.ViewModels[command.VMId];
                            }
                        // Each class id is resolved through the chosen view model before its
                        // update is sent.
                        if (VMToReturn != null)
                            VMToReturn.ConsumeClientMessage(new ClientCommand_Update() { VMClassId = VMToReturn.ResolvePotentialGuid(command.VMClassId), Attribute = command.Attribute, Value = command.Value });
                    }
                    // It answers 202 if any command found a view model; an empty batch or a batch
                    // of only unknown ids gives 403.
                    if (VMToReturn != null)
                        return Request.CreateResponse(HttpStatusCode.Accepted);
                    return Request.CreateResponse(HttpStatusCode.Forbidden);
                }
                finally
                {
                    GetOrAddStreamingAppInstanceExit(ServerInstance);
                }
            }
        }
    }
}
