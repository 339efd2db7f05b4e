/*
 * Downloads a report that a view model has pending, as a file attachment. Get enters the app
 * instance, finds the view model by vmid and asks it for the report bytes, a suggested file name
 * and an error text. If bytes come back they are returned with status 200 and a
 * Content-Disposition attachment header. Otherwise an exception is thrown whose message names the
 * vmid, the id and the reason. The instance exit sits in a finally block, so it also runs when
 * that exception is thrown.
 */
using Eco.Support;
using StreamingApp;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Web;
using Eco.Services;
using Eco.Services.Security;
using Eco.Caching;
using TurnkeyInterfaces;

namespace StreamingAppGenericAPIAndControllers
{
    public class GetPendingReportController_Base : ValuesController_Base, ITK_GetPendingReportController
    {
        public HttpResponseMessage Get(string vmid, string id)
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            // Holds the reason put into the failure message; it stays as this text when the vmid
            // is unknown.
            var exception = "vmid not found";
            try
            {
                if (ServerInstance.ViewModels.ContainsKey(vmid))
                {
                    exception = "Generate returned null";
                    // The out parameter replaces the message set just above with the text the view
                    // model reports.
                    var fileBytes = ServerInstance.ViewModels[vmid].GetPendingReport(id, out string optionalFileNameForDownload, out exception);
                    if (fileBytes != null)
                    {
                        HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
                        result.Content = new ByteArrayContent(fileBytes);
                        result.Content.Headers.ContentDisposition =
                            new ContentDispositionHeaderValue("attachment")
                            {
                                FileName = optionalFileNameForDownload
                            };
                        return result;
                    }
                }
                // Reached when the vmid is unknown or the report bytes are null; the response is
                // then built from the thrown exception, not from a status code chosen here.
                throw new Exception("GetPendingReport failed for vmid:" + vmid + " and id:" + id + " " + exception);
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(ServerInstance);
            }
        }
    }
}
