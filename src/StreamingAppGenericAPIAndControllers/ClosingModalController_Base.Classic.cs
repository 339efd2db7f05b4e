/*
 * Tells a parent view model that a modal view model is closing. Get checks that both ids exist in
 * the app instance and passes a ClientCommand_CloseModal to the parent. The call is made between
 * an enter and an exit of the app instance, and the exit sits in a finally block.
 */
using Eco.Support;
using Eco.ObjectRepresentation;
using Eco.ModelManagement;
using System;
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
    public class ClosingModalController_Base : ValuesController_Base, ITK_ClosingModalController
    {
        public string Get(string VMId, bool ClosedWithOk, string Action, string VMIdForModal, string ActionContextId)
        {
            var ServerInstance = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // Both the parent VMId and the modal's VMIdForModal must be registered; if either
                // is missing, nothing is sent.
                if (ServerInstance.ViewModels.ContainsKey(VMId) && ServerInstance.ViewModels.ContainsKey(VMIdForModal))
                {
                    // The modal's view model object itself is handed over as VMClosing, together
                    // with the OK flag, the starting action and the action context id.
                    ServerInstance.ViewModels[VMId].ConsumeClientMessage(new ClientCommand_CloseModal() { ClosedWithOk = ClosedWithOk, VMClosing = ServerInstance.ViewModels[VMIdForModal], StartingAction = Action, ActionContextId = ActionContextId });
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
