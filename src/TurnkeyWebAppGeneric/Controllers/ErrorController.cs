/*
 * Error endpoint that turns either a bare status code or a caught exception into a redirect or a
 * status code response. TurnkeyController_Base.CommonAnswerOn500And400ErrorsRedirectWhenTrue
 * decides which, and its redirecturl becomes either the redirect target or the response body.
 */
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;
using StreamingAppGenericAPIAndControllers;
using System;

namespace TurnkeyWebAppGeneric.Controllers {
  public class ErrorController : Controller {
    // GET
    public IActionResult Error(int? statusCode = null) {
      var exceptionHandlerPathFeature =
        HttpContext.Features.Get<IExceptionHandlerPathFeature>();

      // No exception feature but a status code means a status-code page request. The raw request
      // target is passed as the path and the code's text as the message, so a 404 passes "404".
      if (exceptionHandlerPathFeature == null && statusCode.HasValue) {
        string val = HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>().RawTarget;
        string redirecturl;
        Int32 statuscd;
        if (TurnkeyController_Base.CommonAnswerOn500And400ErrorsRedirectWhenTrue(statusCode,statusCode.Value.ToString(), val, out redirecturl, out statuscd))
          return Redirect(redirecturl);
        else
          return StatusCode(statuscd,redirecturl);
      }
      if (exceptionHandlerPathFeature != null)
      {

        var path = exceptionHandlerPathFeature.Path;
        var excep = exceptionHandlerPathFeature.Error;


        // A given statusCode overrides the current response status before it is handed on; without
        // one, the status already on the response is used.
        if (statusCode.HasValue)
          Response.StatusCode = statusCode.Value;
        string redirecturl;
        Int32 statuscd;
        if (TurnkeyController_Base.CommonAnswerOn500And400ErrorsRedirectWhenTrue(Response.StatusCode, excep.Message,path, out redirecturl,out statuscd))
          return Redirect(redirecturl);
        else
          return StatusCode(statuscd,redirecturl);
      }
      else
       return StatusCode(Response.StatusCode);
        
    }
  }
}
