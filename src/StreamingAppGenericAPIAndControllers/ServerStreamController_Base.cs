/*
 * Polling endpoint that returns the pending update commands of one view model to a client. A
 * known, healthy view model records the contact time, adds its messages relative to the client's
 * cursor and updates the client registry. A missing, reload-marked or failing view model instead
 * yields commands telling the client so, and a failure also closes the view model. The constructor
 * makes sure certain events are wired before any request is served.
 */
using AppCompleteGenericCommon;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Net.Http;
using MDriven.ASPNETIdentity;
using StreamingApp;
using TurnkeyInterfaces;
using Eco.Support;
using System.Collections.Generic;

namespace StreamingAppGenericAPIAndControllers
{
    public class ServerStreamController_Base : ValuesController_Base, TurnkeyInterfaces.ITK_ServerStreamController
    {
        public ServerStreamController_Base(SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        : base(userManager, memoryCache, env)
        {
            TurnkeyController_Base.CallThisEarlyInTheAppToMakeSureTheEventsNeededForCodeDressAreSet();
        }
        [ResponseCache(NoStore = true)]
        public IEnumerable<ServerUpdateCommand> Get(string VMId, int cursor, string ClientId = "")
        {
            using (new TraceOrigin(()=>"ServerStreamController " + VMId))
            {
                var res = new List<ServerUpdateCommand>();
                if (VMId == null)
                {
                    // A null id is answered without entering the app instance at all.
                    StreamingViewModel.ClientAsksForNonExistingVM(VMId, res);
                    return res;
                }
                var streamingApp = GetOrAddStreamingAppInstanceEnter();
                // itssection records the last step reached, so the central log shows where a
                // failure happened (for example, 7 means the failure came after the messages were
                // added, in the registry update).
                int itssection = 1;
                try
                {
                    if (streamingApp.ViewModels.ContainsKey(VMId))
                    {
                        itssection = 2;
                        try
                        {
                            var vm = streamingApp.ViewModels[VMId];
                            itssection = 3;
                            if (vm.CheckIfViewModelMarkedForReload())
                            {
                                itssection = 4;
                                // A view model marked for reload gets the same answer as an
                                // unknown id.
                                StreamingViewModel.ClientAsksForNonExistingVM(VMId, res);
                                itssection = 5;
                                return res;
                            }
                            vm.LastClientContact = DateTime.Now;
                            itssection = 6;
                            // The client's cursor and id go to the view model, which adds its
                            // messages to res.
                            vm.AddMessangesToListWithHigherMessageNumbers(cursor, res, ClientId);
                            itssection = 7;
                            streamingApp.UpdateClientRegistry(ClientId, vm);
                            itssection = 8;
                        }
                        catch (Exception ex)
                        {
                            // The failing view model is closed and removed, so the next poll with
                            // this id gets the non-existing answer.
                            streamingApp.CloseAndRemove(streamingApp.ViewModels[VMId]);
                            Common.CentralLogging("SERVERSIDEERROR in ServerStreamController Get() bughunt:"+itssection,ex);
                            // The error is returned to the client as commands in res rather than
                            // as an HTTP error.
                            StreamingViewModel.ServerSideErrors(VMId,res, ex);
                        }
                    }
                    else
                    {
                        StreamingViewModel.ClientAsksForNonExistingVM(VMId, res);
                    }
                    return res;
                }
                finally
                {
                    GetOrAddStreamingAppInstanceExit(streamingApp);
                }

            }
        }

    }
}
