/*
 * Reads one attribute value from a view model. Get enters the app instance, refreshes the view
 * model found by VMId, and returns ReadSingleValue for the attribute. It exits the instance in a
 * finally block.
 */
using Eco.Support;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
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
    public class ReadSingleController_Base : ValuesController_Base
    {
        public string Get(string VMId, string vMClassId, string attribute)
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                if (ServerInstance.ViewModels.ContainsKey(VMId))
                {
                    var VM = ServerInstance.ViewModels[VMId];
                    // The view model is refreshed first, so the value is read after any pending
                    // changes have been applied.
                    VM.Refresh();
                    return VM.ReadSingleValue(attribute);
                }
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(ServerInstance);
            }
            // An unknown VMId gives an empty string rather than an error status.
            return "";
        }
    }
}
