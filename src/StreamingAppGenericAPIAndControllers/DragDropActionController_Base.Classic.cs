/*
 * Passes a drag-and-drop from the client to a streaming view model as a ClientCommand_DragDrop
 * that holds the source and target strings. It answers "ok" or "not found". The app instance is
 * entered first and always exited in a finally block.
 */
using Eco.Support;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Eco.Services;
using Eco.Services.Security;
using Eco.Caching;
using TurnkeyInterfaces;
using System.Web.Http;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class DragDropActionController_Base : ValuesController_Base
    {
        public string Get(string VMId, string target, string source)
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                if (ServerInstance.ViewModels.ContainsKey(VMId))
                {
                    // The source and target strings go to the view model unchanged.
                    ServerInstance.ViewModels[VMId].ConsumeClientMessage(new ClientCommand_DragDrop() { Target = target, Source = source });
                    return "ok";
                }
                else
                    return "not found";
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(ServerInstance);
            }
        }
    }
}
