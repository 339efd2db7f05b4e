/*
 * Reads one attribute value from a view model as a string, after refreshing the view model.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using System.Net.Http;
using MDriven.ASPNETIdentity;
using StreamingApp;
using TurnkeyInterfaces;

namespace StreamingAppGenericAPIAndControllers
{
    public class ReadSingleController_Base : ValuesController_Base
    {
        public ReadSingleController_Base(SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        : base(userManager, memoryCache, env)
        {

        }
        public string Get(string VMId, string vMClassId, string attribute)
        {
            StreamingAppInstance sapp = GetOrAddStreamingAppInstanceEnter();
            try
            {
                if (sapp.ViewModels.ContainsKey(VMId))
                {
                    var vm = sapp.ViewModels[VMId];
                    // The refresh runs before the read so that the value reflects current data.
                    // vMClassId is not passed on.
                    vm.Refresh();
                    return vm.ReadSingleValue(attribute);
                }
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(sapp);
            }
            // An unknown VMId yields an empty string; the instance has already been exited by
            // then.
            return "";
        }

    }
}
