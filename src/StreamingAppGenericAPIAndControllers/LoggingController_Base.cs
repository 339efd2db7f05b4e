/*
 * Returns the streaming app instance's log as a small XML document.
 */
using Microsoft.Extensions.Caching.Memory;
using System.Net.Http;
using MDriven.ASPNETIdentity;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class LoggingController_Base : ValuesController_Base
    {
        public LoggingController_Base(SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        : base(userManager, memoryCache, env)
        {

        }
        public string Get()
        {
            StreamingAppInstance sapp = GetOrAddStreamingAppInstanceEnter();
            try
            {
                var lst = sapp.GetTheLog();
                string res = "<log>";
                // Each entry is inserted as-is, without XML escaping, so ["a","b"] gives
                // "<log><row>a</row><row>b</row></log>".
                foreach (var s in lst)
                    res = res + "<row>" + s + "</row>";
                res = res + "</log>";
                return res;
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(sapp);
            }
        }
    }
}
