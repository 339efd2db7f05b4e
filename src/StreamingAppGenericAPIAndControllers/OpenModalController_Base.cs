/*
 * Prepares a modal dialog opened from a source view model. The source view model is opened or
 * found and then flagged as blocked by the modal. The returned string is the id of the object the
 * modal should show, taken from the active batch report catcher for the batch-view action and
 * resolved by the view model otherwise.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Net.Http;
using MDriven.ASPNETIdentity;
using StreamingApp;
using TurnkeyInterfaces;
using Eco.Support;
using Eco.ObjectRepresentation;
using Eco.ModelLayer;

namespace StreamingAppGenericAPIAndControllers
{
    public class OpenModalController_Base: ValuesController_Base, TurnkeyInterfaces.ITK_OpenModalController
    {
        public OpenModalController_Base(SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
            : base(userManager, memoryCache, env)
        {

        }

        public string Get(string SourceVMClassId, string ContextId, string VMClassName, [FromQuery] string Action)
        {
            var streamingApp = GetOrAddStreamingAppInstanceEnter(false);
            try
            {
                // The extra true argument differs from the plain open call; its meaning lies in
                // the view model's open logic.
                var vm = streamingApp.OpenOrFindExistingViewModel(SourceVMClassId,"",true);
                // The block flag is set before the modal object is resolved, and nothing in this
                // method clears it.
                vm.ViewModel.BlockedByModal = true;

                // The special action is honoured only while a batch report catcher is active;
                // otherwise it falls through to normal resolution.
                if (Action == "_SysDocBatchView_GeneratedAction" && Eco.ViewModel.Runtime.ViewModel.SysDocBatchReportCatcherGetActive(streamingApp.EcoSpace) != null)
                {
                    var theobj = Eco.ViewModel.Runtime.ViewModel.SysDocBatchReportCatcherGetActive(streamingApp.EcoSpace);
                    return theobj.ExternalId();
                }
                return vm.ResolveObjectForShowingModal(ContextId, VMClassName, Action);
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(streamingApp);
            }
        }

    }
}
