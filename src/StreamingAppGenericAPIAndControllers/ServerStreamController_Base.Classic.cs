/*
 * Long-poll endpoint through which a client pulls server update commands for its view model. Get
 * fills a list of ServerUpdateCommand through StreamingViewModel helpers, so the client always
 * gets a list rather than an error status. That list holds a "VM does not exist" reply, the view
 * model's queued messages for the cursor, or error commands. The app instance is entered only
 * after the null check and is exited in a finally block.
 */
using Eco.Support;
using StreamingApp;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Net.Http;
using System.Net.Http.Headers;
using TurnkeyInterfaces;
using Eco.UserModel;
using System.Xml.Serialization;
using System.Web;
using Eco.Web;
using Eco.Services;
using Eco.Services.Security;
using Eco.Caching;
using System.Runtime.Serialization.Json;
using AppCompleteGenericCommon;

namespace StreamingAppGenericAPIAndControllers
{
    public class ServerStreamController_Base : ValuesController_Base, ITK_ServerStreamController
    {
        public IEnumerable<ServerUpdateCommand> Get(string VMId, int cursor, string ClientId = "")
        {
            using (new TraceOrigin(() => { return "ServerStreamController " + VMId; }))
            {
                var result = new List<ServerUpdateCommand>();

                // A null VMId is answered without entering the app instance at all.
                if (VMId == null)
                {
                    StreamingViewModel.ClientAsksForNonExistingVM(VMId, result);
                    return result;
                }

                var ServerInstance = GetOrAddStreamingAppInstanceEnter();
                // Records how far the steps below got, so the error log shows which call failed;
                // for example, 6 means the failure came while collecting messages.
                int timingstep = 1;
                try
                {
                    if (ServerInstance.ViewModels.ContainsKey(VMId))
                    {
                        timingstep = 2;
                        try
                        {
                            var VM = ServerInstance.ViewModels[VMId];
                            timingstep = 3;
                            // A view model marked for reload is answered as if it did not exist.
                            if (VM.CheckIfViewModelMarkedForReload())
                            {
                                timingstep = 4;
                                StreamingViewModel.ClientAsksForNonExistingVM(VMId, result);
                                timingstep = 5;
                                return result;
                            }
                            // The contact time is updated before messages are collected, and only
                            // for view models that are not marked for reload.
                            VM.LastClientContact = DateTime.Now;
                            timingstep = 6;
                            // cursor and ClientId are passed through, so the view model chooses
                            // which messages go into result.
                            VM.AddMessangesToListWithHigherMessageNumbers(cursor, result, ClientId);
                            timingstep = 7;
                            ServerInstance.UpdateClientRegistry(ClientId, VM);
                            timingstep = 8;
                        }
                        catch (Exception e)
                        {
                            // Any failure closes and removes the view model, logs the step it
                            // reached, and appends error commands. The list is still returned
                            // normally.
                            ServerInstance.CloseAndRemove(ServerInstance.ViewModels[VMId]);
                            AppCompleteGenericCommon.Common.CentralLogging("SERVERSIDEERROR in ServerStreamController Get() bughunt:" + timingstep.ToString(), e);
                            StreamingViewModel.ServerSideErrors(VMId, result, e);
                        }
                    }
                    else
                    {
                        StreamingViewModel.ClientAsksForNonExistingVM(VMId, result);
                    }
                    return result;
                }
                finally
                {
                    GetOrAddStreamingAppInstanceExit(ServerInstance);
                }
            }

        }

    }
}
