/*
 * Receives a multipart file upload and hands it to a streaming view model. The form binds into
 * TheUploadMessageFile, whose fields are copied into a ClientCommand_UploadFile. The file is
 * buffered in memory before the app instance is entered. If the view model reports external blob
 * storage for the target, the bytes go to a temp file and then to blob storage. In that case only
 * the returned reference reaches ReceiveUploadedFile; otherwise the buffered bytes do. An unknown
 * view model gives Forbid.
 */
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Eco.MVC;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using System;
using System.Threading.Tasks;
using TurnkeyInterfaces;
using System.IO;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class UploadFileMultiPartController_Base : ValuesController_Base
    {
        public UploadFileMultiPartController_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager, memoryCache, env)
        {
        }

        /// <summary>
        /// Model binding fills these properties from the multipart fields of the same names, and
        /// File takes the uploaded part.
        /// </summary>
        public class TheUploadMessageFile
        {
            public string vmid { get; set; }
            public string vmclassid { get; set; }
            public string filename { get; set; }
            public string target { get; set; }
            public IFormFile File { get; set; }
        }

        [HttpPost]
        public async Task<IActionResult> UploadFileMultiPart(TheUploadMessageFile upload)
        {
            var command = new ClientCommand_UploadFile();
            command.VMId = upload.vmid;
            command.VMClassId = upload.vmclassid;
            command.FileName = upload.filename;
            command.Target = upload.target;

            // The upload is copied before entering the app instance, so reading the request body
            // happens outside the Enter/Exit bracket.
            MemoryStream ms = new MemoryStream();
            await upload.File.CopyToAsync(ms);

            var sapp = GetOrAddStreamingAppInstanceEnter();
            try
            {
                if (sapp.ViewModels.ContainsKey(command.VMId))
                {
                    var vm = sapp.ViewModels[command.VMId];
                    // The class id is resolved before ExternalBlobStorage, so the storage check
                    // and the stored reference both use the resolved id.
                    command.VMClassId = vm.ResolvePotentialGuid(command.VMClassId);
                    if (vm.ExternalBlobStorage(command.VMClassId, command.Target))
                    {
                        //TEMP WRITE FILE
                        var root = Eco.MVC.MapPathService.MapPath("App_Data/UploadTemp");
                        System.IO.Directory.CreateDirectory(root);
                        // A new Guid per upload gives each temp file a distinct name, so parallel
                        // uploads write to separate files.
                        var localfname = root + Path.DirectorySeparatorChar + "Upload" + Guid.NewGuid().ToString();
                        var tempfile = new FileStream(localfname, FileMode.Create);
                        ms.Position = 0;
                        ms.WriteTo(tempfile);
                        tempfile.Close();
                        //FILE WRITTEN

                        //STORE IN BLOB
                        var therefToSave = sapp.ViewModels[command.VMId].ExternalBlobStorageCreateStoredRefAndSaveFileInBlobStorage(command.VMClassId, command.Target, localfname, ValuesController_Base.GetEnsuredSimpleBlobStoragePath());
                        MemoryStream msRef = new MemoryStream(therefToSave);
                        //REF IN MEMORYSTREAM

                        msRef.Position = 0;
                        sapp.ViewModels[command.VMId].ReceiveUploadedFile(command, msRef);
                        msRef.Close();
                    }
                    else
                    {
                        // CopyToAsync left the position at the end, so it is rewound for
                        // ReceiveUploadedFile to read from the start.
                        ms.Position = 0;
                        sapp.ViewModels[command.VMId].ReceiveUploadedFile(command, ms);
                        ms.Close();
                    }
                    // Both branches return Ok once the view model has received its stream.
                    return Ok();
                }
                return Forbid();
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(sapp);
            }
        }
    }
}
