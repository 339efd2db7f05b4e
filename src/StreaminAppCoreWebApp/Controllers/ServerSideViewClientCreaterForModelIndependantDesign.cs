/*
 * An IViewDataCreator shell for model-independent design. The field behind its IViewClient
 * property is never assigned inside the class, so the property returns null. All six creator
 * callbacks throw NotImplementedException, so any view model walk that calls into this creator
 * fails at its first callback.
 */
using System;

using Eco.Handles;
using Eco.ViewModel.Runtime;

namespace StreaminAppCoreWebApp.Controllers
{
    public class ServerSideViewClientCreaterForModelIndependantDesign : Eco.ViewModel.Runtime.IViewDataCreator
    {
        /// <summary>
        /// Stays null: no member of this class writes to it.
        /// </summary>
        MDriven.SharedInterfaces.WebAssembly.IViewClient _ServerSideViewClientForModelIndependantDesign;
        public MDriven.SharedInterfaces.WebAssembly.IViewClient ServerSideViewClientForModelIndependantDesign
        {
            get
            {
                return _ServerSideViewClientForModelIndependantDesign;
            }
        }

        public void AddViewModelAction(ViewModelClass vclass, ViewModelColumn vcol)
        {
            throw new NotImplementedException();
        }

        public void AddViewModelColumn(ViewModelClass vclass, ViewModelColumn vcol)
        {
            throw new NotImplementedException();
        }

        public void ConnectMasterDetail(ViewModelClass vclassMaster, ViewModelClass vclassDetail)
        {
            throw new NotImplementedException();
        }

        public RootedHandle CreateHandle(ViewModel vm, string name)
        {
            throw new NotImplementedException();
        }

        public bool GetIsPreview()
        {
            throw new NotImplementedException();
        }

        public void SetExpressionOnHandle(string exp, ViewModelClass vclass)
        {
            throw new NotImplementedException();
        }
    }
}
