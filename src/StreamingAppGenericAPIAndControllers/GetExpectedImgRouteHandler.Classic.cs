/*
 * Serves an image file named by the route's "filename" value through a plain ASP.NET route. The
 * route handler creates a new GetExpectedHttpHandler for each request and gives it the
 * RequestContext. ProcessRequest asks StreamingAppInstance.GetExpectedImage for the bytes and
 * content type, then either writes the bytes or answers 404. Both branches clear the response and
 * call CompleteRequest.
 */
using Eco.Support;
using StreamingApp;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Eco.Services;
using Eco.Services.Security;
using Eco.Caching;
using System.Web.Routing;


namespace StreamingAppGenericAPIAndControllers
{
    public class GetExpectedImgRouteHandler : IRouteHandler
    {
        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return new GetExpectedHttpHandler(requestContext);
        }
    }

    public class GetExpectedHttpHandler : IHttpHandler
    {
        /// <summary>
        /// Kept from the constructor; ProcessRequest reads the route data and the response from it
        /// rather than from the context argument.
        /// </summary>
        RequestContext _requestContext { get; set; }

        public GetExpectedHttpHandler(RequestContext requestContext)
        {
            _requestContext = requestContext;
        }

        public bool IsReusable
        {
            get
            {
                return true;
            }
        }
        
        public void ProcessRequest(HttpContext context)
        {
            string filename = _requestContext.RouteData.Values["filename"] as string;
            // This is the default content type, passed by ref so GetExpectedImage can replace it.
            string contenttype = "image/jpeg";
            StreamingApp.StreamingAppInstance.GetExpectedImage(filename, ref contenttype, out byte[] ownedImageFileBytes);

            // Null bytes mean no image was found, and the reply is a 404 with an empty body.
            if (ownedImageFileBytes == null)
            {
                _requestContext.HttpContext.Response.Clear();
                _requestContext.HttpContext.Response.StatusCode = 404;
                _requestContext.HttpContext.ApplicationInstance.CompleteRequest();
            }
            else
            {
                _requestContext.HttpContext.Response.Clear();
                _requestContext.HttpContext.Response.ContentType = contenttype;
                // The body is the raw image bytes, labelled with the content type that
                // GetExpectedImage returned or the JPEG default.
                _requestContext.HttpContext.Response.BinaryWrite(ownedImageFileBytes);
                _requestContext.HttpContext.ApplicationInstance.CompleteRequest();
            }
        }
    }
}
