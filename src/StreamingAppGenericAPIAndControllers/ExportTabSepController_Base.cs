/*
 * Exports the seeker result grid of one view model as tab-separated text. The view model is looked
 * up in the caller's streaming app instance, which is entered before the export and exited in a
 * finally block.
 */
using Eco.MVC;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Net.Http;
using MDriven.ASPNETIdentity;
using StreamingApp;
using Eco.Support;

namespace StreamingAppGenericAPIAndControllers
{
    public class ExportTabSepController_Base : ValuesController_Base
    {
        public ExportTabSepController_Base(SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
            :base(userManager, memoryCache, env)
        {

        }
        /// <summary>
        /// allOrJustPage is passed straight to the export call, which decides between the whole
        /// result and the current page.
        /// </summary>
        public string Get(string VMId, bool allOrJustPage)
        {
            using (new TraceOrigin(()=>"ExportTabSep Get" + VMId))
            {
                var streamingApp=GetOrAddStreamingAppInstanceEnter();
                try
                {
                    if (streamingApp.ViewModels.ContainsKey(VMId))
                    {
                        try
                        {
                            return streamingApp.ViewModels[VMId].ExportSeekerResultGridAsTabSep(allOrJustPage);
                        }
                        catch (Exception ex)
                        {
                            // A failing export closes the view model and returns the exception
                            // text with a server error status.
                            streamingApp.CloseAndRemove(streamingApp.ViewModels[VMId]);
                            Response.StatusCode = 500;
                            return ex.Message;
                        }
                    }
                    // An unknown id gives "<root/>" with a success status, the same marker the
                    // spreadsheet controller uses.
                    return "<root/>";
                }
                finally
                {
                    GetOrAddStreamingAppInstanceExit(streamingApp);
                }
            }
        }
    }
}
