/*
 * Applies a batch of attribute edits in one POST. The whole batch runs inside one trace origin and
 * one Enter/Exit pair, taking commands in order. The first command whose VMId is registered fixes
 * the view model. Every later command, whatever its VMId, goes to that same view model with its
 * class id resolved.
 */
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using TurnkeyInterfaces;
using Eco.Support;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class UpdateManyController_Base : ValuesController_Base
    {
        public UpdateManyController_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager,memoryCache,env)
        {
        }

        public System.Net.Http.HttpResponseMessage Post([FromBody] IEnumerable<ClientCommand_Update> commands)
        {
            using (new TraceOrigin(() => { return "UpdateManyController "; }))
            {
                var app = GetOrAddStreamingAppInstanceEnter();
                try
                {
                    StreamingViewModel vm = null;

                    foreach (var command in commands)
                    {
                        // Commands before the first known VMId are dropped. For ids [x, A, B] with
                        // only A registered, the first command is skipped and the second and third
                        // go to A.
                        if (vm == null)
                        {
                            if (app.ViewModels.ContainsKey(command.VMId))
                            {
                                vm = app.ViewModels[command.VMId];
                            }
                        }
                        if (vm != null)
                            vm.ConsumeClientMessage(new ClientCommand_Update() { VMClassId = vm.ResolvePotentialGuid(command.VMClassId), Attribute = command.Attribute, Value = command.Value });
                    }

                    // 202 means at least one command found a view model. An empty batch, or one
                    // with no registered id, gives 403.
                    if (vm != null)
                        return this.Request.CreateResponse(System.Net.HttpStatusCode.Accepted);

                    return this.Request.CreateResponse(System.Net.HttpStatusCode.Forbidden);
                }
                finally
                {
                    GetOrAddStreamingAppInstanceExit(app);
                }
            }
        }
    }
}
