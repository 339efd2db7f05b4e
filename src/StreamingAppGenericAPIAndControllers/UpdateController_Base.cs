/*
 * Applies one attribute edit from the client to a streaming view model. Both endpoints enter the
 * app instance, send a ClientCommand_Update to the view model named by VMId, and exit in finally.
 * POST first passes the class id through ResolvePotentialGuid and answers 202 or 403. GET returns
 * nothing and ignores an unknown id.
 */
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using System;
using System.Web;
using TurnkeyInterfaces;
using Eco.ObjectRepresentation;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class UpdateController_Base : ValuesController_Base, ITK_UpdateController
    {
        public UpdateController_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager,memoryCache,env)
        {
        }

        [HttpGet]
        public void Get(string VMId, string vMClassId, string attribute, string value)
        {
            var app = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // GET does not resolve the class id and does not report a missing view model. The
                // caller gets an empty success either way.
                if (app.ViewModels.ContainsKey(VMId))
                {
                    app.ViewModels[VMId].ConsumeClientMessage(new ClientCommand_Update() { VMClassId = vMClassId, Attribute = attribute, Value = value });
                }
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(app);
            }
        }

        [HttpPost]
        public System.Net.Http.HttpResponseMessage Post([FromBody] ClientCommand_Update command)
        {
            var app = GetOrAddStreamingAppInstanceEnter();
            try
            {
                if (app.ViewModels.ContainsKey(command.VMId))
                {
                    var vm = app.ViewModels[command.VMId];
                    // The resolved id is written back into the incoming command and then copied
                    // into a fresh one. Only VMClassId, Attribute and Value are forwarded.
                    command.VMClassId = vm.ResolvePotentialGuid(command.VMClassId);
                    vm.ConsumeClientMessage(new ClientCommand_Update() { VMClassId = command.VMClassId, Attribute = command.Attribute, Value = command.Value });
                    return this.Request.CreateResponse(System.Net.HttpStatusCode.Accepted);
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
