/*
 * Serves an image looked up by file name through a static streaming-app call, without entering a
 * user's app instance.
 */
using Eco.MVC;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using StreamingApp;
using Eco.Support;

namespace StreamingAppGenericAPIAndControllers
{
    public class GetExpectedImgController : Controller
    {
        public async Task<IActionResult> Get(string filename)
        {
            string optionalContentType = "image/jpeg";
            byte[] resultasbytes;
            // The content type starts as JPEG and the call may replace it through the ref
            // parameter. Null bytes produce an empty result.
            StreamingAppInstance.GetExpectedImage(filename, ref optionalContentType, out resultasbytes);
            if(resultasbytes!=null)
            return File(resultasbytes, optionalContentType);
            return new EmptyResult();
        }
    }
}
