/*
 * The IViewClient the design preview uses to answer UI queries from a runtime view model that has
 * no data behind it. Lookups by nesting name go to the view model's AllViewModelClasses. Each
 * class it finds gets a placeholder VMObjectForModelIndependantDesign stored in its
 * CurrencyHandle, so later lookups return that same object. Visibility and enable queries answer
 * true, action and error queries are empty, and the sidebar and menubar are hidden. Subscriptions
 * are ignored. Several members throw NotImplementedException, so a call to one of them fails
 * during design rendering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Eco.ViewModel.Runtime;
using MDriven.SharedInterfaces.WebAssembly;

namespace StreaminAppCoreWebApp.Controllers
{
    public class ServerSideViewClientForModelIndependantDesign : IViewClient
    {

        /// <summary>
        /// The view model built by MDDesignComp from the pushed XML. Every nesting lookup goes
        /// through its AllViewModelClasses.
        /// </summary>
        ViewModel _vm;

        public ServerSideViewClientForModelIndependantDesign(ViewModel vm)
        {
            _vm = vm;
        }

        /// <summary>
        /// Placeholder objects have no ids, so identity queries throw.
        /// </summary>
        public string VMId => throw new NotImplementedException();

        public string VMClassId => throw new NotImplementedException();

        public bool IsSidebarVisible { get; set; }

        public bool ActionsNotEmpty
        {
            get
            {
                return false;
            }
        }

        public bool ShowErrorsAndWarningsList { get; set; }

        public double ScreenW => throw new NotImplementedException();

        public double ScreenH => throw new NotImplementedException();

        public bool HideSidebar
        {
            get
            {
                return true;
            }
        }

        public bool HideMenubar
        {
            get
            {
                return true;
            }
        }

        public bool RenderModeIsFlexbox { get; set; }
        public bool IsSkipWhenBacking { get; set; }


        public IEnumerable<IVMLeftSideAction> ActionListTopLevelToolbar()
        {
            return Array.Empty<IVMLeftSideAction>();
        }

        public IEnumerable<IVMLeftSideActionGroup> ActionSubMenuGroupsToolbar()
        {
            return Array.Empty<IVMLeftSideActionGroup>();
        }

        public void CallServerAction(string vmClassName, string actionName, bool wasctrlheld)
        {
        }

        public void Closed()
        {
        }

        public IEnumerable<IDataError> GetErrorsAndWarnings()
        {
            return Array.Empty<IDataError>();
        }

        public string GetFullUrlToThis()
        {
            return "";
        }


        public bool GetIsDirty()
        {
            return false;
        }

        public bool GetIsModalOkEnabled()
        {
            return false;
        }

        public ICollection<IVMLeftSideActionGroup> GetSortedActionGroups()
        {
            throw new NotImplementedException();
        }

        public bool GetUsesTheToolbar()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The comparison is case sensitive: only "Visible" and "Enable" give "true", and any other
        /// kind, such as "ReadOnly", gives "false". The callback is not kept, so the answer never
        /// updates.
        /// </summary>
        public string GetVMStatusValue(string nesting, string name, string kind, Action callback)
        {
            if ((kind == "Visible")||
                (kind=="Enable")   )
                return "true";
            else
                return "false";
        }

        /// <summary>
        /// Returns the same three-row shape as the column data holder. The first row is the detail
        /// class's cursor object, created and stored if it is missing; the other two are new
        /// objects. An unknown nesting gives an empty list.
        /// </summary>
        public ICollection<IVMClassObject> GetNestingList(string nesting, string column)
        {
            if (_vm.AllViewModelClasses.ContainsKey(nesting))
            {
                var vmc = _vm.AllViewModelClasses[nesting].ColumnFromName(column);
                var dummy = EnsureIVMClassAndPutItCursorHandle(vmc.DetailAssociation);
                var col = new List<MDriven.SharedInterfaces.WebAssembly.IVMClassObject>();
                col.Add(dummy);
                col.Add(new VMObjectForModelIndependantDesign(vmc.DetailAssociation));
                col.Add(new VMObjectForModelIndependantDesign(vmc.DetailAssociation));

                return col;
            }
            else
            {
                return new List<MDriven.SharedInterfaces.WebAssembly.IVMClassObject>();
            }
        }

        /// <summary>
        /// For a known nesting, the holder comes from the class's cursor object, which caches one
        /// holder per column. An unknown nesting gets a holder whose values are all empty.
        /// </summary>
        public IComponentDataHolder GetComponentDataHolderCursored(string nesting, string column)
        {
            if (_vm.AllViewModelClasses.ContainsKey(nesting))
            {
                var vmc = EnsureIVMClassAndPutItCursorHandle(_vm.AllViewModelClasses[nesting]);
                return vmc.Column(column);
            }
            else
                return new DummyDesignComponentDataHolder();
        }


        public string GetVMVariableValue(string nameOfVar, Action callback)
        {
            return "";
        }

        /// <summary>
        /// The root class gets its cursor object the same way as nested classes, so the root row is
        /// stable across calls.
        /// </summary>
        public IVMClassObject Root()
        {
            return EnsureIVMClassAndPutItCursorHandle(_vm.RootViewModelClass);
        }

        /// <summary>
        /// Reuses the CurrencyHandle when it is already an IVMClassObject. Otherwise it creates a
        /// placeholder and stores it, replacing any other value, so a second call for the same
        /// class returns the first call's object.
        /// </summary>
        private IVMClassObject EnsureIVMClassAndPutItCursorHandle(ViewModelClass vc)
        {
            var oto = vc.CurrencyHandle as IVMClassObject;
            if (oto == null)
            {
                oto = new VMObjectForModelIndependantDesign(vc);
                vc.CurrencyHandle = oto;
            }

            return oto;
        }

        public void SetVMVariableValue(string nameOfVar, object value)
        {
            throw new NotImplementedException();
        }

        public ICollection<IVMLeftSideAction> StateActions()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// No callback is stored, so nothing is ever notified; the design data does not change
        /// after it is built.
        /// </summary>
        public void SubscribeToCursored(string nesting, string column, Action callbackOnNotify)
        {
        }

        public void SubscribeToLeftSideActions(string typeofcontrol, Action callbackOnNotify)
        {
        }

        public void SubscribeToScreenDimensions(Action callback)
        {
            throw new NotImplementedException();
        }

        public Task UploadFile(string target, string vmclassid, Stream data, long size, string filename)
        {
            throw new NotImplementedException();
        }
    }

}
