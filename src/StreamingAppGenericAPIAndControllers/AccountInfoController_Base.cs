/*
 * Reports the signed-in user as a small XML document. Get borrows an eco space, activates it, and
 * asks the async support service to run a task to completion. That task installs the current user
 * and evaluates an OCL expression for that user. The callback writes its answer into a captured
 * local, which is returned after the wait. The eco space is handed back in finally even if the
 * evaluation throws.
 */
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using System;
using System.Net.Http.Headers;
using Eco.ObjectRepresentation;

namespace StreamingAppGenericAPIAndControllers
{
    public class AccountInfoController_Base : ValuesController_Base
    {
        public AccountInfoController_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager, memoryCache, env)
        {
        }

        public string Get()
        {
            string result = "";
            var ecs = GetEcoSpace();
            try
            {
                var es = ecs.EcoSpace;
                es.Active = true;
                es.GetEcoService<Eco.Services.IAsyncSupportService>().PerformTaskAsyncWaitUntilFinished(() =>
                {
                    InstallCurrentUserInEcoSpace();
                    var s = Eco.Services.EcoServiceHelper.GetOclService(es).Evaluate("SysSingleton.oclsingleton.CurrentUser") as IObject;
                    // A missing user or a null object both give an empty root element, so the
                    // caller gets well-formed XML rather than an error.
                    if (s == null || s.IsNull())
                        result = "<root></root>";
                    else
                        result = "<root><username>" + s.Properties["UserName"].GetValue<string>() + "</username><guid>" + s.Properties["Guid"].GetValue<string>() + "</guid></root>";
                });
                return result;
            }
            finally
            {
                ReturnEcoSpace(ecs);
            }
        }
    }
}
