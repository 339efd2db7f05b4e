/*
 * Hands out a pending report of one view model as a binary download, or throws with a message that
 * names the failing step.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Net.Http;
using MDriven.ASPNETIdentity;
using StreamingApp;
using TurnkeyInterfaces;

namespace StreamingAppGenericAPIAndControllers
{
    public class GetPendingReportController_Base : ValuesController_Base, TurnkeyInterfaces.ITK_GetPendingReportController
    {
        public GetPendingReportController_Base(SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        : base(userManager, memoryCache, env)
        {

        }
        public ActionResult Get(string vmid, string id)
        {
            StreamingAppInstance sapp = GetOrAddStreamingAppInstanceEnter();
            // extramessage records how far the lookup got. It starts as the unknown-vmid text;
            // because the out parameter must be assigned, GetPendingReport always overwrites the
            // "Generate returned null" text before any throw.
            var extramessage = "vmid not found";
            try
            {
                if (sapp.ViewModels.ContainsKey(vmid))
                {
                    extramessage = "Generate returned null";
                    string outfilename;
                    var report = sapp.ViewModels[vmid].GetPendingReport(id, out outfilename, out extramessage);
                    if (report != null)
                    {
                        // The download name comes from the view model through the out parameter.
                        return File(report, "application/octet-stream", outfilename);
                    }
                }
                // Reached when the vmid is unknown or the report is null. Exit still runs in the
                // finally block before the exception leaves.
                throw new Exception("GetPendingReport failed for vmid:" + vmid + " and id:" + id + " " + extramessage);
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(sapp);
            }
        }

    }
}
