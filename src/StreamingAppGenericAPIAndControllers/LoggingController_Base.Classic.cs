/*
 * Returns the app instance's log as XML. Get enters the instance, reads GetTheLog, and wraps each
 * entry in a row element inside a log element. It exits the instance in a finally block.
 */
using Eco.Support;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System.Collections.Generic;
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
    public class LoggingController_Base : ValuesController_Base
    {
        public string Get()
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                List<string> loglist = ServerInstance.GetTheLog();
                string result = "<log>";
                foreach (var s in loglist)
                {
                    // Each entry is XML-escaped so markup in a log line cannot break the document.
                    // An empty log gives "<log></log>".
                    result += "<row>" + System.Security.SecurityElement.Escape(s) + "</row>";
                }
                result += "</log>";
                return result;
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(ServerInstance);
            }
        }
    }
}
