/*
 * Passes a license check request to the portal API function named CheckLicense and returns its
 * string reply. The caller's xml and the requester's IP go into a parameter dictionary. An eco
 * space is borrowed and activated for the call, and finally returns it whether the call succeeds
 * or throws.
 */
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace StreamingAppGenericAPIAndControllers
{
    public class CheckLicenseController_Base : ValuesController_Base
    {
        public CheckLicenseController_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager, memoryCache, env)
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
                // The as cast gives null if the space is not a DefaultEcoSpace. The reply is cast
                // with (string), so a non-string result throws InvalidCastException.
                return (string)TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper.PortalAPIFunction(es as Eco.Handles.DefaultEcoSpace, "CheckLicense", reqpar);
            }
            finally
            {
                ReturnEcoSpace(ecs);
            }

        }
    }
}
