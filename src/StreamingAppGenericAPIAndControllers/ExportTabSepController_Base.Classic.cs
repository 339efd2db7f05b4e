/*
 * Exports a view model's seeker result grid as tab-separated text. Get runs inside a TraceOrigin
 * scope, enters the app instance and finds the view model by VMId. It returns whatever
 * ExportSeekerResultGridAsTabSep produces, with allOrJustPage passed through.
 * GetOrAddStreamingAppInstanceExit runs in a finally block on every path, including the failure
 * path.
 */
using Eco.Support;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System;
using System.Web.Http;
using System.Net.Http;
using System.Xml.Serialization;
using Eco.Services;
using System.Runtime.Serialization.Json;
using TurnkeyInterfaces;
using Eco.ObjectRepresentation;
using Eco.Services.Security;
using Eco.Services;
using Eco.ModelManagement;
using Eco.Caching;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class ExportTabSepController_Base : ValuesController_Base
    {
        public string Get(string VMId, bool allOrJustPage)
        {
            using (new TraceOrigin(() => { return "ExportTabSep Get" + VMId; }))
            {
                var ServerInstance = GetOrAddStreamingAppInstanceEnter();
                try
                {
                    if (ServerInstance.ViewModels.ContainsKey(VMId))
                    {
                        try
                        {
                            var result = ServerInstance.ViewModels[VMId].ExportSeekerResultGridAsTabSep(allOrJustPage);
                            return result;
                        }
                        catch (Exception e)
                        {
                            // If the export throws, the view model is closed and removed, so later
                            // calls with this VMId fall through to the "<root/>" reply. The client
                            // then gets a 500 response carrying the exception message.
                            ServerInstance.CloseAndRemove(ServerInstance.ViewModels[VMId]);
                            throw new HttpResponseException(Request.CreateResponse(System.Net.HttpStatusCode.InternalServerError, e.Message));
                        }
                    }
                }
                finally
                {
                    GetOrAddStreamingAppInstanceExit(ServerInstance);
                }
                // Reached only when VMId is not registered, and by then the finally block has
                // already exited the instance.
                return "<root/>";
            }
        }
    }

}
