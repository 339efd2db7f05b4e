/*
 * Passes a transaction check request to the portal API function named CheckTransactions and
 * returns its string reply. The xml argument and the caller's IP are packed into a dictionary, and
 * the call runs on a borrowed, activated eco space. That space is returned in finally.
 */
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using System.Collections.Generic;
using System.Web;

namespace StreamingAppGenericAPIAndControllers
{
    public class CheckTransactions_Base : ValuesController_Base
    {
        public CheckTransactions_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager, memoryCache, env)
        {
        }

        public string Get(string xml)
        {
            var reqpar = new Dictionary<string, object>();
            reqpar.Add("xml", xml);
            reqpar.Add("ip", GetIPAddress());
            var ecs = GetEcoSpace();
            try
            {
                var es = ecs.EcoSpace;
                es.Active = true;
                // The portal function is chosen by the name string, so this endpoint shares the
                // license check's call path and parameter keys. Only the name differs.
                return (string)TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper.PortalAPIFunction(es as Eco.Handles.DefaultEcoSpace, "CheckTransactions", reqpar);
            }
            finally
            {
                ReturnEcoSpace(ecs);
            }
        }
    }
}
