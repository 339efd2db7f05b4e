/*
 * Answers a CheckLicense web request by putting the xml argument and the caller's IP into a named
 * argument dictionary, activating a borrowed EcoSpace and running the CheckLicense portal function
 * through TurnKeyEcoSpaceWrapper. The EcoSpace is handed back in finally even when the call
 * throws.
 */
using MDrivenServer.Service;
using Newtonsoft.Json;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using Eco.Handles;
using Eco.ModelLayer;
using Eco.ModelService;
using TurnKeyEcoSpaceWithModelFromServer;
using AppCompleteGeneric;
using System.Collections.Generic;
using AppCompleteGeneric.EcoSpace;


namespace StreamingAppGenericAPIAndControllers
{
    /// <summary>
    /// This is the base implementation of a WebAPI endpoint, named CheckLicense, in TurnKey
    /// </summary>
    public class CheckLicenseController_Base : ValuesController_Base
    {
        public string Get(string xml)
        {
            var arguments = new Dictionary<string, object>();
            arguments.Add("xml", xml);
            arguments.Add("ip", GetIPAddress());

            var wrapper = GetEcoSpace();
            try
            {
                var ecoSpace = wrapper.EcoSpace;
                ecoSpace.Active = true;

                // The result is cast to string, so a non-string result throws, while null passes
                // through as null.
                var ret = (string)TurnKeyEcoSpaceWrapper.PortalAPIFunction(ecoSpace as DefaultEcoSpace, "CheckLicense", arguments);

                return ret;
            }
            finally
            {
                ReturnEcoSpace(wrapper);
            }
        }
    }
}
