/*
 * Downloads a file stored in a view model column, with optional gzip compression. Get enters the
 * app instance, resolves the class id through the view model, and asks GetVMImage for the bytes, a
 * file name and a content type. If the column uses external blob storage, the returned bytes are
 * passed with the blob storage path to open a stream. Otherwise the bytes are wrapped in a
 * MemoryStream. Either stream goes through ConsiderCompressingWithGzip. The response then gets an
 * attachment file name and the content type. An unknown vmid or null bytes give a 404 once the
 * finally block has exited the instance.
 */
using Eco.Support;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Web;
using Eco.Services;
using Eco.Services.Security;
using Eco.Caching;
using TurnkeyInterfaces;
using System.Web.Http;
using System.IO;
using System.IO.Compression;
using System.Linq;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class GetVMFileController_Base : ValuesController_Base, ITK_GetVMFileController
    {
        public HttpResponseMessage Get(string vmid, string vmclassid, string col)
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                ServerInstance.Logging("Entering Download file: " + vmclassid + " col:" + col);
                if (ServerInstance.ViewModels.ContainsKey(vmid))
                {
                    var vm = ServerInstance.ViewModels[vmid];
                    // The class id is rewritten by the view model before it is used, so every
                    // later call receives the resolved value.
                    vmclassid = vm.ResolvePotentialGuid(vmclassid);

                    // This is the fallback content type, passed by ref so GetVMImage can set a
                    // more specific one.
                    string contenttype = "application/octet-stream";
                    var filebytes = vm.GetVMImage(vmclassid, col, out string optionalFileNameForDownload, ref contenttype);
                    // Without a stored file name, the column name becomes the download name; for
                    // example, col "Contract" is downloaded as "Contract".
                    if (string.IsNullOrEmpty(optionalFileNameForDownload))
                        optionalFileNameForDownload = col;


                    if (filebytes != null)
                    {
                        ServerInstance.Logging("Filebytes not null ");
                        HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
                        // For externally stored files, filebytes is not the content itself. It is
                        // passed along with the storage path to open the stream that is actually
                        // sent.
                        if (ServerInstance.ViewModels[vmid].ExternalBlobStorage(vmclassid, col))
                        {
                            ServerInstance.Logging("File in ExternalBlobStorage");
                            var stream = ServerInstance.ViewModels[vmid].ExternalBlobStorageGetStreamFromStoredRef(vmclassid, col, filebytes, ValuesController_Base.GetEnsuredSimpleBlobStoragePath());
                            result.Content = ConsiderCompressingWithGzip(ServerInstance, stream, this.Request, result);
                        }
                        else
                        {
                            ServerInstance.Logging("File NOT in ExternalBlobStorage ");
                            var stream = new MemoryStream(filebytes);
                            result.Content = ConsiderCompressingWithGzip(ServerInstance, stream, this.Request, result);
                        }
                        // Because of the fallback above, this is skipped only when col itself is
                        // null or empty.
                        if (!string.IsNullOrEmpty(optionalFileNameForDownload))
                        {
                            ServerInstance.Logging("Setting optionalFileNameForDownload " + optionalFileNameForDownload);
                            result.Content.Headers.ContentDisposition =
                                new ContentDispositionHeaderValue("attachment");
                            result.Content.Headers.ContentDisposition.FileName = optionalFileNameForDownload;
                        }

                        // This is set after compression, so it is the file's own type; a
                        // compressed body reports gzip only through Content-Encoding.
                        result.Content.Headers.ContentType = new MediaTypeHeaderValue(contenttype);

                        return result;
                    }
                    ServerInstance.Logging("Filebytes == null ");
                }
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(ServerInstance);
            }
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        }

        /// <summary>
        /// Compresses the stream only when the first Accept-Encoding entry is exactly "gzip". For
        /// example, "gzip, deflate" is compressed, but "deflate, gzip" is sent as is. The source
        /// stream must be seekable because it is rewound.
        /// </summary>
        private HttpContent ConsiderCompressingWithGzip(StreamingAppInstance x, Stream stream, HttpRequestMessage request, HttpResponseMessage result)
        {
            if (request.Headers.AcceptEncoding != null && request.Headers.AcceptEncoding.Count > 0)
            {
                var lastEncoding = request.Headers.AcceptEncoding.First();
                if (lastEncoding.Value == "gzip")
                {
                    x.Logging("request gzip found");

                    // The stream is rewound so the whole file is copied, whatever position it was
                    // left at.
                    stream.Position = 0;
                    MemoryStream ms = new MemoryStream();
                    // leaveOpen is true so the MemoryStream survives the GZipStream's disposal.
                    // That disposal flushes the last compressed block before the length is read.
                    using (GZipStream zipStream = new GZipStream(ms, CompressionMode.Compress, true))
                    {
                        stream.CopyTo(zipStream);
                    }
                    // The uncompressed source is no longer needed once its bytes have been copied
                    // into the compressed buffer.
                    stream.Dispose();

                    // The buffer is rewound so StreamContent sends from the first compressed byte.
                    ms.Seek(0, SeekOrigin.Begin);

                    StreamContent content = new StreamContent(ms);
                    // The declared length is the compressed size, not the original file size.
                    content.Headers.ContentLength = ms.Length;
                    content.Headers.ContentEncoding.Add("gzip");
                    return content;
                }
                else
                    x.Logging("request NOT gzip found");
            }
            // Without gzip, the original stream is sent as it is, from its current position.
            return new StreamContent(stream);
        }
    }
}
