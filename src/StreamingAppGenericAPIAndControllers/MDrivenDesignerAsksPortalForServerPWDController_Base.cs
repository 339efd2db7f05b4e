/*
 * Looks up the stored designer credentials for one of the signed-in user's sites, or lists those
 * sites. Inside the async support task it installs the current user and walks the user's
 * TurnkeySites. It compares each FullUrl with site, ignoring case. On the first match it writes
 * user and password as escaped XML and leaves the callback. With site "list" it collects the URLs
 * instead. After the loop it decides between not logged in, a site list, and not found. The eco
 * space is returned in finally.
 */
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using Eco.ObjectRepresentation;

namespace StreamingAppGenericAPIAndControllers
{
    public class MDrivenDesignerAsksPortalForServerPWDController_Base : ValuesController_Base
    {
        public MDrivenDesignerAsksPortalForServerPWDController_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager, memoryCache, env)
        {
        }

        public string Get(string site)
        {
            string result = "";
            var ecs = GetEcoSpace();
            try
            {
                var es = ecs.EcoSpace;
                es.Active = true;
                es.GetEcoService<Eco.Services.IAsyncSupportService>().PerformTaskAsyncWaitUntilFinished(() =>
                {
                    InstallCurrentUserInEcoSpace();
                    var sitelist = new List<string>();
                    // Lowercasing site here and each FullUrl below makes the match ignore case, so
                    // "MySite" and "mysite" are equal.
                    site = site.ToLower();
                    var u = Eco.Services.EcoServiceHelper.GetOclService(es).Evaluate("SysSingleton.oclsingleton.CurrentUser.TurnkeySites") as IObjectList;
                    foreach (var item in u)
                    {
                        var s = item.Properties["FullUrl"].GetValue<string>().ToLower();
                        // The return leaves only the lambda. result keeps the credentials XML, and
                        // the code after the loop does not run for a match.
                        if (s == site)
                        {
                            var user = item.Properties["MDrivenUser"].GetValue<string>();
                            var pwd = item.Properties["MDrivenPWD"].GetValue<string>();
                            // SecurityElement.Escape turns <, >, &, quotes and apostrophes into
                            // entities, so the stored values cannot break the XML structure.
                            result = "<root><user>" + System.Security.SecurityElement.Escape(user) + "</user><pwd>" + System.Security.SecurityElement.Escape(pwd) + "</pwd><error/></root>";
                            return;
                        }
                        else
                            if (site == "list")
                            sitelist.Add(s);
                    }
                    // This is reached only when no site matched. A null or null-object user
                    // reports "Not logged in" first. Otherwise each collected URL becomes one site
                    // element. An empty list, from a non-matching site or "list" with no sites,
                    // reports not found.
                    var cur = Eco.Services.EcoServiceHelper.GetOclService(es).Evaluate("SysSingleton.oclsingleton.CurrentUser") as IObject;
                    if (cur == null || cur.IsNull())
                        result = "<root><error>Not logged in</error></root>";
                    else
                        if (sitelist.Count > 0)
                    {
                        result = "<root>";
                        foreach (var item in sitelist)
                        {
                            result += "<site>" + System.Security.SecurityElement.Escape(item) + "</site>";
                        }
                        result += "</root>";
                    }
                    else
                        result = "<root><error>Site not found or not owned</error></root>";
                });


                // The callback sets result before PerformTaskAsyncWaitUntilFinished returns, so
                // the value read here is final.
                return result;
            }
            finally
            {
                ReturnEcoSpace(ecs);
            }
        }
    }
}
