/*
 * Downloads the file stored in one column of one view-model class. It resolves the class id,
 * fetches the bytes and content type from the view model, and returns them either directly or, for
 * external blob storage, as a stream read from the local blob folder. Lookups that find nothing
 * end in NotFound, after the instance has been exited.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using System.Net.Http;
using System.Threading.Tasks;
using MDriven.ASPNETIdentity;
using StreamingApp;
using TurnkeyInterfaces;
using System.IO;
using Eco.Support;

namespace StreamingAppGenericAPIAndControllers
{
    public class GetVMFileController_Base : ValuesController_Base, TurnkeyInterfaces.ITK_GetVMFileController
    {
        public GetVMFileController_Base(SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        : base(userManager, memoryCache, env)
        {
        }

        public async Task<IActionResult> Get(string vmid, string vmclassid, string col)
        {
            StreamingAppInstance sapp = GetOrAddStreamingAppInstanceEnter();
            try
            {
                sapp.Logging("Entering Download file: " + vmclassid + " col:" + col);
                if (sapp.ViewModels.ContainsKey(vmid))
                {
                    var vm = sapp.ViewModels[vmid];
                    // The class id may arrive as a GUID form, and the view model maps it to the id
                    // that its own lookups use.
                    vmclassid = vm.ResolvePotentialGuid(vmclassid);
                    string optionalContentType = "application/octet-stream";
                    string optionalFileNameForDownload;
                    var filebytes = vm.GetVMImage(vmclassid, col, out optionalFileNameForDownload, ref optionalContentType);
                    // Without a name from the view model, the column name becomes the download
                    // file name.
                    if (string.IsNullOrEmpty(optionalFileNameForDownload))
                        optionalFileNameForDownload = col;
                    if (filebytes != null)
                    {
                        sapp.Logging("Filebytes not null ");
                        if (vm.ExternalBlobStorage(vmclassid, col))
                        {
                            // For external storage the returned bytes are a stored reference, not
                            // the content. They are turned into a stream using the blob folder,
                            // which is created if it is absent.
                            var memStream = vm.ExternalBlobStorageGetStreamFromStoredRef(vmclassid, col, filebytes, GetEnsuredSimpleBlobStoragePath());
                            return File(memStream, optionalContentType, optionalFileNameForDownload);
                        }
                        else
                        {
                            return File(filebytes, optionalContentType, optionalFileNameForDownload);
                        }
                    }
                    else
                    {
                        sapp.Logging("Filebytes == null ");
                    }
                }
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(sapp);
            }
            return NotFound();
        }
        /// <summary>
        /// Wraps the stream unchanged in StreamContent; the other parameters are not read.
        /// </summary>
        HttpContent ConsiderCompressingWithGzip(StreamingAppInstance x, System.IO.Stream stream, Microsoft.AspNetCore.Http.HttpRequest request, HttpResponseMessage result)
        {
            return new System.Net.Http.StreamContent(stream);
        }
    }
}
