/*
 * Bridges a spreadsheet client and the view models held by the caller's streaming app instance.
 * Get reads the first grid of a view model as an XML string, and Post hands tab-separated text
 * from a form to the view model either to search with or to write. Both calls enter the instance
 * on the way in and exit it in a finally block, so each Enter is paired with an Exit even when the
 * view-model call throws.
 */
using AppCompleteGenericCommon;
using Eco.MVC;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Net;
using System.Net.Http;
using MDriven.ASPNETIdentity;
using StreamingApp;
using Eco.Support;
using System.Threading.Tasks;

namespace StreamingAppGenericAPIAndControllers
{
    public class ExcelPluginController_Base : ValuesController_Base
    {
        public ExcelPluginController_Base(SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
            :base(userManager, memoryCache, env)
        {

        }
        [ResponseCache(NoStore = true)]
        public string Get(string VMId)
        {
            // The trace label is built lazily by the lambda, so the string concatenation happens
            // only if the trace origin asks for it.
            using (new TraceOrigin(()=>"ExcelPluginController Get" + VMId))
            {
                var streamingApp=GetOrAddStreamingAppInstanceEnter();
                try
                {
                    if (streamingApp.ViewModels.ContainsKey(VMId))
                    {
                        try
                        {
                            return streamingApp.ViewModels[VMId].GetFirstGridAsXmlString();
                        }
                        catch (Exception ex)
                        {
                            // A grid that fails to serialize closes and removes its view model, so
                            // later calls with this id get the "<root/>" answer. The exception
                            // text goes back as the body with the default success status.
                            streamingApp.CloseAndRemove(streamingApp.ViewModels[VMId]);
                            return ex.Message;
                        }
                    }
                    // An unknown view model id answers with an empty XML root rather than an
                    // error.
                    return "<root/>";
                }
                finally
                {
                    GetOrAddStreamingAppInstanceExit(streamingApp);
                }
            }
        }

        [HttpPost]
        public async Task<HttpResponseMessage> Post()
        {
            try
            {
                // formdata stays null when the request is not form-encoded; the loop below then
                // throws, and the outer catch turns that into a 500 response.
                IFormCollection formdata = null;
                if (this.Request.HasFormContentType)
                    formdata = this.Request.ReadFormAsync().Result;
                var vmid = "";
                var operationiswrite = false;
                var data = "";
                try
                {
                // Keys are read in form order, and a later key overwrites an earlier one. For
                // example, pastedata=x followed by operation=read ends with operationiswrite
                // false, while the reverse order ends true.
                foreach (var key in formdata.Keys)
                {
                   foreach (var val in formdata[key])
                   {
                     if (key == "vmid")
                         vmid = val;
                     if (key == "operation")
                         operationiswrite = val == "write";
                     if (key == "data")
                         data = val;
                     if (key == "pastedata")
                     {
                         // pastedata sets the data and forces a write regardless of any operation
                         // field already seen.
                         data = val;
                            operationiswrite = true;
                     }
                   }
                }
                var sapp=GetOrAddStreamingAppInstanceEnter();
                try
                {
                    if (sapp.ViewModels.ContainsKey(vmid))
                    {
                        var vm = sapp.ViewModels[vmid];
                        vm.SearchOrWriteTabSepData(operationiswrite, data);
                        // Accepted reports a known view model, and Forbidden reports an unknown
                        // vmid.
                        return this.Request.CreateResponse(HttpStatusCode.Accepted);

                    }
                        else
                        return this.Request.CreateResponse(HttpStatusCode.Forbidden);

                }
                finally
                {
                    GetOrAddStreamingAppInstanceExit(sapp);
                }
                }
                finally
                {
                }

            }
            catch (Exception ex)
            {
                // Every failure, including a missing form, is logged centrally before the error
                // response is built.
                Common.CentralLogging(ex);
                return this.Request.CreateErrorResponse(
                                HttpStatusCode.InternalServerError, ex);
            }
        }
    }
}
