/*
 * Serves an image stored in a view model column. Get enters the app instance, resolves the class
 * id, and calls GetVMImage inside a TraceOrigin scope. For external blob storage, the returned
 * bytes are used to open a stream from the storage path; otherwise they are sent directly as
 * ByteArrayContent. The content type from GetVMImage is set on the response. An unknown vmid or a
 * null image gives 204 No Content rather than 404. The instance exit always runs in a finally
 * block.
 */
using Eco.Support;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Web;
using Eco.Services;
using Eco.Services.Security;
using Eco.Caching;
using TurnkeyInterfaces;
using System.Web.Http;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class GetVMImageController_Base : ValuesController_Base, ITK_GetVMImageController
    {
        public HttpResponseMessage Get(string vmid, string vmclassid, string col, string generation) //generation is only used to fool the caching mechanisms to get the latest version of the image when we change it in the server and want the change reflected in the client
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                if (ServerInstance.ViewModels.ContainsKey(vmid))
                {
                    var vm = ServerInstance.ViewModels[vmid];
                    // The resolved id is what the trace label and all later calls use.
                    vmclassid = vm.ResolvePotentialGuid(vmclassid);
                    using (new TraceOrigin(() => { return "GetVMImageController " + vmclassid + " " + col; }))
                    {
                        string actualfilename;

                        // The JPEG type is only the default; GetVMImage can replace it through the
                        // ref parameter.
                        string contenttype = "image/jpeg";
                        // The file name comes back through the out parameter but is not used in
                        // this response.
                        var image = vm.GetVMImage(vmclassid, col, out actualfilename, ref contenttype);
                        if (image != null)
                        {
                            var result = new HttpResponseMessage(HttpStatusCode.OK);
                            // Here the bytes are passed with the storage path to obtain the stream
                            // that is sent.
                            if (vm.ExternalBlobStorage(vmclassid, col))
                            {
                                var stream = vm.ExternalBlobStorageGetStreamFromStoredRef(vmclassid, col, image, ValuesController_Base.GetEnsuredSimpleBlobStoragePath());
                                result.Content = new StreamContent(stream);
                            }
                            else
                                result.Content = new ByteArrayContent(image);
                            result.Content.Headers.ContentType = new MediaTypeHeaderValue(contenttype); ;
                            return result;
                        }
                    }
                }
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(ServerInstance);
            }
            // Reached for an unknown vmid or a null image, after the finally block has run.
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
    }
}
