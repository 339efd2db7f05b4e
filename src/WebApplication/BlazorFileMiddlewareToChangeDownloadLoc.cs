/*
 * Middleware that, on its first request, checks whether a wwwroot/_framework folder exists under
 * the current directory. If it does, the middleware rewrites request paths for framework, content,
 * stylesheet and appsettings.json files to point inside wwwroot before passing the request on. The
 * result of the check is kept in the instance fields and reused for every later request.
 */
namespace WebApplication {
  public class BlazorFileMiddlewareToChangeDownloadLoc {
    private readonly Microsoft.AspNetCore.Http.RequestDelegate _next;
    private bool _firstTimeCheckIfPublishedOrNotDone = false;
    private bool _wearepublished = false;

    public BlazorFileMiddlewareToChangeDownloadLoc(Microsoft.AspNetCore.Http.RequestDelegate next) {
      _next = next;
    }

    public async System.Threading.Tasks.Task InvokeAsync(
          Microsoft.AspNetCore.Http.HttpContext context) {
      string p = context.Request.Path.ToString();

      // The lock covers only the one-time check, so concurrent first requests do not run it twice.
      // Later requests read _wearepublished without locking.
      lock (this)
      if (!_firstTimeCheckIfPublishedOrNotDone) {
        _wearepublished = false;
        var dirtofind =
          System.IO.Directory.GetCurrentDirectory() +
          System.IO.Path.DirectorySeparatorChar +
              "wwwroot" + System.IO.Path.DirectorySeparatorChar + "_framework";

        if (System.IO.Directory.Exists(dirtofind)) {
          _wearepublished = true;
        }

        System.Console.WriteLine("CHANGEDOWNLOADLOC looking for dir :" + dirtofind);
        if (_wearepublished)
          System.Console.WriteLine("CHANGEDOWNLOADLOC Dir found - we are published");
        else
          System.Console.WriteLine("CHANGEDOWNLOADLOC Dir NOT found - developing");

        _firstTimeCheckIfPublishedOrNotDone = true;
      }

      if (_wearepublished) {
        // The branches are tried in order and only the first match rewrites. Replace changes every
        // occurrence, so /_framework/app.wasm becomes /wwwroot/_framework/app.wasm.
        if (p.Contains("/_framework/") && !p.Contains("blazor.server.js")) {
          // exclude server because of circuit - server comes from other url
          context.Request.Path = p.Replace("/_framework/", "/wwwroot/_framework/");
          System.Console.WriteLine("CHANGEDOWNLOADLOC REWRITE: " + context.Request.Path.ToString());
        }
        else if (p.Contains("/_content/")) {
          context.Request.Path = p.Replace("/_content/", "/wwwroot/_content/");
          System.Console.WriteLine("CHANGEDOWNLOADLOC REWRITE: " + context.Request.Path.ToString());
        }
        else if (p.Contains("/StreaminAppCoreWebApp.styles.css")) {
          context.Request.Path = p.Replace("/StreaminAppCoreWebApp.styles.css", "/wwwroot/StreaminAppCoreWebApp.styles.css");
          System.Console.WriteLine("CHANGEDOWNLOADLOC REWRITE: " + context.Request.Path.ToString());
        } 
        else if (p.StartsWith("/appsettings.json")) {
          context.Request.Path = p.Replace("/appsettings.json", "/wwwroot/appsettings.json");
          System.Console.WriteLine("CHANGEDOWNLOADLOC REWRITE: " + context.Request.Path.ToString());
        }
      }

      // The next component always runs, with the rewritten path when a branch applied.
      await _next.Invoke(context);
    }
  }
}
