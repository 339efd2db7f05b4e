/*
 * Looks up the MDriven user name and password stored for one of the current user's Turnkey sites,
 * or lists the user's sites. Get borrows and activates an eco space, installs the current user,
 * and runs an OCL query for that user's TurnkeySites inside the async support service. A site
 * whose lowercased FullUrl matches the lowercased site argument returns its credentials at once.
 * The site argument "list" collects every URL instead. Otherwise an error element explains the
 * outcome. The eco space is returned in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Net.Http;
using System.Xml.Serialization;
using System.Data;
using AppCompleteGenericModel_Tasks;
using Eco.Services;
using System.Runtime.Serialization.Json;
using TurnKeyEcoSpaceWithModelFromServer;
using Eco.ObjectRepresentation;
using TurnkeyInterfaces;
using WebApiToJSonWrapper;
using Eco.Services.Security;
using Eco.Services;
using Eco.ModelManagement;
using Eco.Caching;
using System.Web.Http;



namespace StreamingAppGenericAPIAndControllers
{
    public class MDrivenDesignerAsksPortalForServerPWDController_Base : ValuesController_Base
    {
        public string Get(string site)
        {
            string result = "";
            TurnKeyEcoSpaceWrapper ecospaceWrap = GetEcoSpace();
            try
            {
                var ecoSpaceInEffect = ecospaceWrap.EcoSpace;
                ecoSpaceInEffect.Active = true;

                ecoSpaceInEffect.GetEcoService<IAsyncSupportService>().PerformTaskAsyncWaitUntilFinished(() =>
                {
                    InstallCurrentUserInEcoSpace();

                    List<string> list = new List<string>();
                    site = site.ToLower();
                    var listOfSites = Eco.Services.EcoServiceHelper.GetOclService(ecoSpaceInEffect)
                        .Evaluate("SysSingleton.oclsingleton.CurrentUser.TurnkeySites") as IObjectList;

                    foreach (IObjectInstance o in listOfSites)
                    {
                        string s = o.Properties["FullUrl"].GetValue<string>().ToLower();
                        if (s == site)
                        {
                            string u = o.Properties["MDrivenUser"].GetValue<string>();
                            string p = o.Properties["MDrivenPWD"].GetValue<string>();
                            result = "<root><user>" + System.Security.SecurityElement.Escape(u) + "</user>" + "<pwd>" + System.Security.SecurityElement.Escape(p) + "</pwd>" + "<error/></root>";
                            // This return leaves only the task lambda. Get still returns the
                            // credential XML that was just assigned to result.
                            return;
                        }
                        // The URLs collected here are already lowercased. If some site's FullUrl
                        // is itself "list", its credentials are returned by the match above
                        // instead.
                        if (site == "list")
                            list.Add(s);
                    }

                    var user = Eco.Services.EcoServiceHelper.GetOclService(ecoSpaceInEffect)
                        .Evaluate("SysSingleton.oclsingleton.CurrentUser") as IObject;

                    // The login check runs after the loop, so "Not logged in" takes precedence
                    // over the list. Next comes a non-empty list, and then "Site not found or not
                    // owned". For example, "list" from a user with no sites gives the not-found
                    // error.
                    if (user == null || user.IsNull())
                    {
                        result = "<root><error>Not logged in</error></root>";
                    }
                    else if (list.Count > 0)
                    {
                        result = "<root>";
                        foreach (string s in list)
                        {
                            result = result + "<site>" + System.Security.SecurityElement.Escape(s) + "</site>";
                        }
                        result = result + "</root>";
                    }
                    else
                        result = "<root><error>Site not found or not owned</error></root>";

                });

                return result;
            }
            finally
            {
                ReturnEcoSpace(ecospaceWrap);
            }
        }
    }
}
