/*
 * Returns the image held in one column of one view-model class, honouring external blob storage.
 * It is the image counterpart of the file download, and answers NoContent instead of NotFound when
 * the view model or the image is absent.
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
    public class GetVMImageController_Base : ValuesController_Base, TurnkeyInterfaces.ITK_GetVMImageController
    {
        public GetVMImageController_Base(SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
        : base(userManager, memoryCache, env)
        {
        }

        public async Task<IActionResult> Get(string vmid, string vmclassid, string col, string generation)
        {
            StreamingAppInstance sapp = GetOrAddStreamingAppInstanceEnter();
            try
            {
                if (sapp.ViewModels.ContainsKey(vmid))
                {
                    var vm = sapp.ViewModels[vmid];
                    vmclassid = vm.ResolvePotentialGuid(vmclassid);
                    using (new TraceOrigin(()=>"GetVMImageController " + vmclassid + " " + col))
                    {
                        string optionalContentType = "image/jpeg";
                        string optionalFileNameForDownload;
                        // The content type defaults to JPEG and may be replaced by the view model.
                        // The file name output is not used for images.
                        var image = vm.GetVMImage(vmclassid, col, out optionalFileNameForDownload, ref optionalContentType);
                        if (image != null)
                        {
                            if (vm.ExternalBlobStorage(vmclassid, col))
                            {
                                // The bytes are a stored reference here, resolved to a stream from
                                // the local blob storage path.
                                var memStream = vm.ExternalBlobStorageGetStreamFromStoredRef(vmclassid, col, image, GetEnsuredSimpleBlobStoragePath());
                                return File(memStream, optionalContentType);
                            }
                            return File(image, optionalContentType);
                        }
                    }
                }
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(sapp);
            }
            return NoContent();
        }

    }
}
