using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using Eco.Actions.Runtime;
using Eco.ViewModel.Runtime;
using Eco.ObjectRepresentation;
using AppCompleteGenericCommon;
using Eco.Services;
using System.IO;
using System.Collections.Specialized;
using TurnKeyEcoSpaceWithModelFromServer;
using TurnkeyInterfaces;
using Eco.UmlRt;
using Eco.Subscription;
using StreamingAppGenericAPIAndControllers;
using System.Diagnostics;
using System.Xml.Linq;
using MDriven.ASPNETIdentity;
using System.Net;
using Eco.Handles;

namespace StreamingApp
{
    /// <summary>
    /// GetRuntimeInformation near the end of the class is the IExecutionAndDebug member; it reports
    /// the view model name, nested view model details and the count of client messages handled.
    /// </summary>
    public class StreamingViewModel : IExecutionAndDebug
    {
        /// <summary>
        /// Key of the parent StreamingViewModel in the owner's ViewModels when this instance is a
        /// user control; it stays empty otherwise, and
        /// IfThisIsUserControlReturnParentStreamingViewModel treats empty as "no parent".
        /// </summary>
        public string UCParentId { get; private set; } = "";

        /// <summary>
        /// Shared by every instance; each constructor increments it and copies the result into
        /// _instanceid, which is reported to the client as InstanceId in every AppInfo.
        /// </summary>
        private static int _instanceidCounter;
        private int _instanceid;
        /// <summary>
        /// Root VMClass of the view model; besides holding the data tree it is the object the pull,
        /// hook, client-message and queue-trimming code lock on.
        /// </summary>
        VMClass _vmclass;
        /// <summary>
        /// Set in HandleClientUpdates when the client flips a vCurrent flag from false to true;
        /// StreamingViewModel_PropertyChanged pushes a vCurrent change upstream only when it comes
        /// from this VMClass.
        /// </summary>
        VMClass _LastSeenCurrentSetByUser;
        /// <summary>
        /// Cached VMClass id ("externalid;descriptorname") of the root, returned by GetVMClassId
        /// for _vmclass; IdentifyIdentityChangers replaces it after a save gives a new root object
        /// its permanent id.
        /// </summary>
        string _rootVMClassId = null;
        /// <summary>
        /// Turned on by the AutoSave tagged value of the root class; used as the PotentialAutoSave
        /// flag for client attribute writes and for saving after a modal closes with OK.
        /// </summary>
        bool vm_AutoSave = false;
        readonly Guid _identity;
        TurnKeyEcoSpaceWrapper _esWrapper;
        Eco.Handles.EcoSpace _es;
        /// <summary>
        /// Subscriber handed to UpdateErrorsFromConstraints so that a change to any value a
        /// constraint read marks the constraints out of date through _subsForConstraints_Receive.
        /// </summary>
        EventSubscriber _subsForConstraints;
        /// <summary>
        /// True when constraint messages must be recalculated on the next pull; starts true so the
        /// first pull sends the initial errors, warnings and infos.
        /// </summary>
        bool _constraintsOutOfdate;
        /// <summary>
        /// Stops EnsureConstraints_GenerateDataErrorMessages from queueing a second recalculation
        /// task while one is still waiting to run.
        /// </summary>
        bool _constraintsOutOfdateAlreadyQueued;
        /// <summary>
        /// True while constraints are being evaluated, so subscription callbacks raised by that
        /// evaluation do not mark them out of date again.
        /// </summary>
        bool _updatingConstraints;
        /// <summary>
        /// Held weakly so this view model does not keep its StreamingAppInstance alive; GetOwner
        /// returns null once the target is gone.
        /// </summary>
        WeakReference _owner;
        /// <summary>
        /// IdChange for the root that PruneMessagesFromNavigations puts back at the head of the
        /// queue after a full resync; cleared once reinserted.
        /// </summary>
        ServerUpdateCommand_IdChange _sendThisRootIdChangeMessageOnceIfItExists;
        /// <summary>
        /// Same IdChange object, emitted at the start of the next pull and then cleared, so the
        /// client learns the root id change exactly once through this field.
        /// </summary>
        ServerUpdateCommand_IdChange _sendThisRootIdChangeMessageOnceIfItExistsFirst;
        IObjectList _seekerresultlist;
        DateTime _lastMarkedForReloadCheck;
        /// <summary>
        /// Copied onto navigation and menu commands so the client can match them to the request
        /// that caused them; set from the latest action or row-click command.
        /// </summary>
        string _clientIdForNavigationVerification;
        /// <summary>
        /// Exposes the root VMClass to a Blazor front end.
        /// </summary>
        public VMClass ExperimentalVMClassAccessFromBlazor => _vmclass;
        /// <summary>
        /// Set by the constructor when visibility checks fail and the client was sent to
        /// AccessDenied or the login page.
        /// </summary>
        public bool WasAccessDenied { get; internal set; }

        /// <summary>
        /// Periodic actions found in the view model, polled by CheckPeriodicActions during pulls
        /// and used to shorten the suggested callback time.
        /// </summary>
        List<PeriodicActionHolder> _periodicActionColumns = new List<PeriodicActionHolder>();
        /// <summary>
        /// Columns already turned into holders; HandleSetupOfPeriodicActions runs again on full
        /// resyncs and this set keeps it from adding a second holder for the same column.
        /// </summary>
        HashSet<ViewModelColumn> _periodicActionColumnsKnown = new HashSet<ViewModelColumn>();
        /// <summary>
        /// Scheduling state of one periodic action column between pulls.
        /// </summary>
        internal class PeriodicActionHolder
        {
            internal ViewModelColumn Column;
            /// <summary>
            /// Starts at DateTime.MinValue so the action is due on the first check; updated only
            /// when the action actually executes.
            /// </summary>
            internal DateTime LastTimeExecuted;
            /// <summary>
            /// Interval between runs, at least one second.
            /// </summary>
            internal TimeSpan Periodicity;
            /// <summary>
            /// True when the last check found the action enabled and visible; only such holders
            /// shorten the callback interval.
            /// </summary>
            internal bool WasEnabledLastCheck;
            /// <summary>
            /// Next due time after an execution; DateTime.MaxValue when the action was disabled so
            /// it never wins the nearest-due comparison.
            /// </summary>
            internal DateTime Next;
        }

        /// <summary>
        /// Builds the view model named name, resolves idreference to the root object, checks access
        /// and, when allowed, hooks events, builds the global actions and queues the first action
        /// lists. identity keys the dirty-list context and undo blocks; ucparentid makes this a
        /// user control of another view model. Throws when a resolved object does not conform to
        /// the root class.
        /// </summary>
        public StreamingViewModel(string name, TurnKeyEcoSpaceWrapper esWrapper, string idreference, Guid identity, StreamingAppInstance owner, string ucparentid)
        {
            {
                // Baseline for CheckIfViewModelMarkedForReload, which reports reload signals
                // raised after this time.
                _lastMarkedForReloadCheck = DateTime.Now;
                _instanceidCounter++;
                _instanceid = _instanceidCounter;
                _owner = new WeakReference(owner);

                _identity = identity;
                _esWrapper = esWrapper;
                _es = esWrapper.EcoSpace;
                // An empty or null ucparentid leaves UCParentId as the empty string.
                if (!string.IsNullOrEmpty(ucparentid))
                    UCParentId = ucparentid;
                // The converted runtime name is used both to build the view model and, later, in
                // the "idreference;name" string compared with the root id.
                name = ViewModelRTCreator.GetAsRuntimeName(name);
                this._vmclass = ViewModelHelper.CreateFromViewModelWithExtendedUIFunctions(name, _es, null, false);
                // Makes the first pull evaluate the remembered sidebar state before sending
                // messages.
                this.Refresh__UserSidebarShowMemory_OnNextPull = true;
                IObject theResolvedObject = null;
                // An idreference starting with "$null$" counts as no reference, so the root stays
                // empty and no id-mismatch fallback runs.
                bool vm_idReferenceSent = false; // sometimes we want to store NULL as referemce
                if (!string.IsNullOrEmpty(idreference) && !idreference.StartsWith("$null$"))
                {
                    vm_idReferenceSent = true;
                    try
                    {
                        // First attempt resolves the id directly; any exception is treated as "not
                        // found" so the async retry below gets a chance.
                        theResolvedObject = _esWrapper.EcoSpace.ExternalIds.ObjectForUnkownId(idreference, this._vmclass.ViewModelClass.IClass as IClass);
                    }
                    catch
                    {
                        theResolvedObject = null;
                    }
                    if (theResolvedObject == null)
                    {
                        // Retries the same lookup through the async support service, waiting for
                        // it to finish, again mapping any exception to null.
                        _esWrapper.EcoSpace.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(
                        () =>
                        {
                            try
                            {
                                theResolvedObject = _esWrapper.EcoSpace.GetExternalIdService().ObjectForUnkownId(idreference, this._vmclass.ViewModelClass.IClass as IClass);
                            }
                            catch
                            {
                                theResolvedObject = null;
                            }
                        });
                    }
                    
                }
                // When an id was sent but nothing usable came back, the part after the first '!'
                // is tried as the id; for "a!b" the lookup uses "b", and for "a!b!c" only "b". A
                // reference without '!' leaves the object unresolved.
                if (vm_idReferenceSent && (theResolvedObject == null || !theResolvedObject.UmlClass.ConformsTo(this._vmclass.ViewModelClass.IClass)))
                {
                    _esWrapper.EcoSpace.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(
                        () =>
                        {
                            try
                            {
                                if (idreference.Contains("!"))
                                    theResolvedObject = _esWrapper.EcoSpace.ExternalIds.ObjectForUnkownId(idreference.Split(new char[] { '!' })[1], this._vmclass.ViewModelClass.IClass as IClass);
                            }
                            catch
                            {
                                theResolvedObject = null;
                            }
                        });
                }
                // Any object that survived the lookups but belongs to another class stops
                // construction here instead of becoming the root.
                if (theResolvedObject != null && !theResolvedObject.UmlClass.ConformsTo(_vmclass.ViewModelClass.IClass))
                    throw new Exception("Object reference does not conform to the class of the viewmodel root.");
                // Content must be set before _rootVMClassId is computed, because the id is built
                // from the root's external id.
                _vmclass.Content = theResolvedObject;
                    
                // A root object that is still new is put into this view model's dirty list, so the
                // save and cancel actions see it as an unsaved change; only persistent classes are
                // added, and the context is entered and left around the change.
                if (theResolvedObject != null && _esWrapper.EcoSpace.GetStateService().IsNew(theResolvedObject))
                {
                    var dirty = _esWrapper.EcoSpace.GetDirtyListForContextService();
                    dirty.EnterContext(GetIdentityConsiderUserControl());
                    if (((IObjectContainer)theResolvedObject).UmlClass != null && ((IObjectContainer)theResolvedObject).UmlClass.Persistent)
                        dirty.GetContextDirtyList(GetIdentityConsiderUserControl()).Add(theResolvedObject);
                    dirty.LeaveContext(GetIdentityConsiderUserControl());
                }

                // Computed once here and cached; GetVMClassId returns this value for the root
                // until a save changes it.
                this._rootVMClassId = GetVMClassId(this._vmclass);

                // Runs before any queue exists, since it only reads the periodic timers of the
                // view model.
                HandleSetupOfPeriodicActions();
                // Caches the vSeekerResult list so objects created by actions can be added to it
                // later.
                DoSpecialSubscriptionOnNewObjectsForSeekers();

                // The queue is created here, after the lookups and before anything below adds
                // commands; Redirect and ServerToClientQueue_ManagedAdd would fail on a null
                // queue.
                this._ServerToClientQueue = new List<ServerUpdateCommand>();
                // When the id the client asked for differs from the id computed for the resolved
                // root, for instance because the '!' fallback found the object, the client is told
                // to rename its id so later messages match.
                if(idreference+";"+name != _rootVMClassId)
                {
                    InformClientThatIdWasChanged(idreference+";"+name, _rootVMClassId);
                }
                // The view model saves and undoes within the dirty context named by this identity.
                _vmclass.ViewModelClass.ViewModel.InstanceIdentity = identity;

                {
                    // The root class can forbid UI use with the UIAllowed tagged value set to
                    // "false", compared case-insensitively.
                    bool vm_rootuiallowed = true;
                    ITaggedValue uiallow = ((ViewModelElement)_vmclass.ViewModelClass).TaggedValues.GetItemByTag(EcoTaggedValues.UIAllowed.Tag); //UIAllowed="false" button disablepattern
                    if (uiallow != null && uiallow.Value.ToLower() == "false")
                        vm_rootuiallowed = false;

                    bool vm_visibleDueToAccessGroups = false;
                    // Visibility by access groups is evaluated on the async support service and
                    // waited for; the root object is passed so object-dependent access rules can
                    // use it.
                    _es.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(()=> { vm_visibleDueToAccessGroups = _vmclass.ViewModelClass.ViewModel.VisibleDueToAccessGroups(_es, theResolvedObject == null ? null : theResolvedObject.AsIObject()); });
                    // The AccessDenied view itself is exempt, so showing it cannot lead to another
                    // AccessDenied redirect.
                    if (name != "AccessDenied" && (!vm_visibleDueToAccessGroups || !vm_rootuiallowed) )
                    {
                        WasAccessDenied = true;
                        // Signed-in users go to the AccessDenied view; anonymous users are sent to
                        // Account/Login with a returnURL pointing back at this view and root id.
                        if (_esWrapper.UserIsAuthenticated())
                            Redirect("AccessDenied", null, "AccessDenied", false, false, "");
                        else
                        {
                            var redirect = new ServerUpdateCommand_Navigate();
                            redirect.ClientIdForNavigationVerification = "AccessDenied";
                            string currentid = "$null$";
                            if (theResolvedObject != null)
                                currentid = _es.GetExternalIdService().IdForObject(theResolvedObject);
                            // Assigns the application server URL to the login controller's static
                            // UrlToTreatAsLocal before the return URL is built from that same
                            // base.
                            MDriven.ASPNETIdentity.core.AccountControllerBase<DefaultEcoSpace, SysUserInModelImplementation>.UrlToTreatAsLocal = Common.GetApplicationServerUrl();
                            // Joins server URL, front-end part, view name and root id with
                            // slashes; when the server URL already ends with a slash the join
                            // yields "//App#/", which is collapsed to "/App#/".
                            string url = (Common.GetApplicationServerUrl() + "/" + Misc.GetAngularOrBlazorUrlPart(_es) + "/" + name + "/" + currentid).Replace("//App#/", "/App#/");
                            redirect.Url = "Account/Login?returnURL=" + HttpUtility.UrlEncode(url);
                            ServerToClientQueue_ManagedAdd(redirect);
                        }
                    }
                    else
                    {
                        // Reached only when access is granted; only a value of "true", in any
                        // case, turns autosave on.
                        ITaggedValue autosave = ((ViewModelElement)_vmclass.ViewModelClass).TaggedValues.GetItemByTag(EcoTaggedValues.AutoSave.Tag);
                        if (autosave != null && autosave.Value.ToLower() == "true")
                            vm_AutoSave = true;

                        // Only the root is hooked here; nested VMClasses are hooked as property
                        // and collection events bring them into view.
                        HookChangeEvents(_vmclass);
                        InitActions(_es);

                        // Each non-admin class listens for ActionsOutOfDate and gets its action
                        // list queued immediately, so the first pull already carries all action
                        // buttons.
                        foreach (var vmc in _vmclass.ViewModelClass.ViewModel.AllViewModelClasses.Values)
                        {
                            if (!vmc.IsAdmin)
                            {
                                vmc.ActionsOutOfDate += vmc_ActionsOutOfDate;
                                AddActionUpdatesToQueue(vmc);
                            }
                        }

                        // Lets seek actions without an expression run the built-in search instead
                        // of the standard implementation.
                        _vmclass.ViewModelClass.ViewModel.OnViewModelActionExecute += new EventHandler<Eco.ViewModel.Runtime.OnViewModelActionExecuteEventArgs>(ViewModel_OnViewModelActionExecute);
                        // Navigation requests from actions become navigate commands for the client
                        // instead of the default view handling.
                        _vmclass.ViewModelClass.ViewModel.OnBringUpView += new EventHandler<OnBringUpViewEventArgs>(ViewModel_OnBringUpView);

                        // Modal and pop-up actions are intercepted in preview so they can be
                        // redirected before the default handling runs.
                        _vmclass.ViewModelClass.ViewModel.OnBringUpViewPreview += new EventHandler<OnBringUpViewPreviewEventArgs>(ViewModel_OnBringUpView2);
                        _vmclass.ViewModelClass.ViewModel.OnExecuteFrameworkAction += new EventHandler<OnExecuteFrameworkActionArgs>(ViewModel_OnExecuteFrameworkAction);

                        // A search requested by the view model itself runs HandleSearchAction with
                        // the requested reQuery flag.
                        _vmclass.ViewModelClass.ViewModel.OnSelfVMSearch += new EventHandler<ViewModel.SearchArgs>(ViewModel_OnSelfVMSearch);

                        // After a save, new objects get permanent ids; this handler records which
                        // hooked VMClasses changed id.
                        _vmclass.ViewModelClass.ViewModel.OnContextSaved += new EventHandler<EventArgs>(ViewModel_OnContextSaved);
                        _vmclass.ViewModelClass.ViewModel.OnBringUpActionMenuForNesting += new EventHandler<OnBringUpActionMenuForNestingArgs>(ViewModel_OnBringUpActionMenuForNesting);

                        _vmclass.ViewModelClass.ViewModel.OnNavigateUrl += new EventHandler<OnNavigateUrlEventArgs>(ViewModel_OnNavigateUrl);

                        // Seekers start with a result count of -1 so the client can tell "not
                        // searched yet" from "no hits".
                        if (_vmclass.ViewModelClass.ViewModel.IsSeeker())
                        {
                            SearchLogic.InitResultCountToMinus1PriorToFirstSearch(this._vmclass.ViewModelClass.ViewModel);
                        }

                        // Constraints are evaluated on the first pull because
                        // _constraintsOutOfdate starts true.
                        _subsForConstraints = new EventSubscriber();
                        _subsForConstraints.Receive += new EventHandler(_subsForConstraints_Receive);
                        _constraintsOutOfdate = true;

                        // The marker keeps the suggested callback interval at zero until the async
                        // support service has worked through the initial tasks.
                        CreateMarkerForRunningAction();  // initially create a marker so that we keep high check freq until all init has happened
                    }
                }
            }
        }

        /// <summary>
        /// Reads the remembered sidebar state for this view model by evaluating
        /// SysSingleton.oclSingleton.GetLeftMenuShow with the view model name in quotes, and stores
        /// it in the __UserSidebarShowMemory variable. Runs only when the controller supports it;
        /// failures are logged and the variable keeps its value.
        /// </summary>
        private void SetValueFor__UserSidebarShowMemory()
        {
            if(OpenController_Base.HasSetAndGetLeftMenuShow)
            {
                try
                {
                    bool outcome=_es.GetActionLanguageService().Evaluate(null, "SysSingleton.oclSingleton.GetLeftMenuShow('" + ViewModel.Name + "')", _vmclass.Variables).GetValue<bool>();
                    _vmclass.ViewModelClass.ViewModel.SetOclVariableValueFromName("__UserSidebarShowMemory", outcome);
                }
                catch (Exception ex)
                {
                    Common.CentralLogging("SysSingleton.oclSingleton.GetLeftMenuShow failed with error, check wiki: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Handles the built-in framework actions raised by the view model. ToggleMenu,
        /// ShowDebugInfo and ShowQualityInfo do nothing here; values not listed fall through
        /// without effect.
        /// </summary>
        void ViewModel_OnExecuteFrameworkAction(object sender, OnExecuteFrameworkActionArgs e)
        {
            switch (e.AbstractAction.ExecuteFrameworkRuntimeAction)
            {
                case ExecuteFrameworkRuntimeActionRT.ToggleMenu:
                    break;
                case ExecuteFrameworkRuntimeActionRT.SetModalRetCancel:
                    // Cancel discards the changes of this view model before telling the client to
                    // close the modal, so nothing from the modal stays dirty.
                    CancelChanges();
                    DoModalCodeCloseIfModal(false);
                    break;
                case ExecuteFrameworkRuntimeActionRT.SetModalRetOk:
                    DoModalCodeCloseIfModal(true);
                    break;
                case ExecuteFrameworkRuntimeActionRT.ShowDebugInfo:
                    break; //not supported yet
                case ExecuteFrameworkRuntimeActionRT.RedoChanges:
                    Redo();
                    break;
                case ExecuteFrameworkRuntimeActionRT.ShowQualityInfo:
                    break;
                case ExecuteFrameworkRuntimeActionRT.SaveChanges:
                    _vmclass.ViewModelClass.ViewModel.SaveContextBasedOnInstanceIdentity();
                    break;
                case ExecuteFrameworkRuntimeActionRT.UndoChanges:
                    Undo();
                    break;
                case ExecuteFrameworkRuntimeActionRT.ToggleReadOnlyMode:
                    // Flips the read-only mode, when the view model has one.
                    ViewModel.SetReadOnlyModeIfExists(!ViewModel.GetReadOnlyModeIfExists());
                    break;
                case ExecuteFrameworkRuntimeActionRT.NavBack:
                    BackwardsToPrevView();
                    break;
            }
        }

        /// <summary>
        /// Applies the settings of the action that opened this view as a modal. When the action's
        /// class name matches the root class, the action is looked up by its uniqified name and its
        /// modal OK enable expression, the opener's read-only mode and the requested display mode
        /// are copied in; any other class gets FormView.
        /// </summary>
        internal void ModalStarterActionForModalOkExpression(string modalStarterActionId, string modalStarterActionvMClassName, string modalStarterAction, 
            bool modalStarterOwnersReadOnlyMode, DisplayModeEnum modalStarterDisplayMode)
        {
            if (modalStarterActionvMClassName == _vmclass.ViewModelClass.RuntimeName)
            {
                var mAction = ViewModelDefinitionsInApplication.GetActionsRuntime(_es.GetType()).AllActionsByUniqifiedName[modalStarterAction];
                this._vmclass.UpdateNameOfModalOkEnableExpression(mAction.ViewModelModalOkEnableExpression);
                this._vmclass.ViewModelClass.ViewModel.SetReadOnlyModeIfExists(modalStarterOwnersReadOnlyMode);
                _vmclass.ViewModelClass.ViewModel.DisplayMode = modalStarterDisplayMode;
            }
            else
            {
                _vmclass.ViewModelClass.ViewModel.DisplayMode = DisplayModeEnum.FormView;
            }
        }

        /// <summary>
        /// Runs the tab-separated search or write of the first grid on the async thread inside this
        /// view model's dirty context, leaving the context even when the grid logic throws.
        /// </summary>
        public void SearchOrWriteTabSepData(bool operationiswrite, string data)
        {
            _es.GetAsyncSupportService().PerformTaskNowIfInAsyncThread(() =>
            {
                var dirty = _vmclass.Sp.GetDirtyListForContextService();
                dirty.EnterContext(GetIdentityConsiderUserControl());
                try
                {
                    StreamingAppLogic.ExcelFirstGridLogic.SearchOrWriteTabSepData(_vmclass, operationiswrite, data);
                }
                finally
                {
                    dirty.LeaveContext(GetIdentityConsiderUserControl());
                }
            });
        }

        /// <summary>
        /// Queues an export of the seeker result grid as a tab-separated file and returns "ok" at
        /// once, before the file exists; the owner receives the file through InjectFileForDownload.
        /// With allOrOnlyPage true, the page length is raised for the export and restored
        /// afterwards.
        /// </summary>
        public string ExportSeekerResultGridAsTabSep(bool allOrOnlyPage)
        {
            _es.GetAsyncSupportService().PerformTaskAsync(() =>
            {
                IObjectList seekresult = this._vmclass.ViewModelClass.ViewModel.GetOclVariableValueFromName("vSeekerResult") as IObjectList;
                int seekerpagelen = 0;
                if (allOrOnlyPage)  // ALL
                {
                    // The current page length is saved so the rollback at the end can restore it.
                    seekerpagelen = _vmclass.ViewModelClass.ViewModel.GetOclVariableValueFromName("vSeekerPageLength").GetValue<int>();
                    // Export limit used when the EcoSpace is not a DefaultEcoSpace; otherwise
                    // GlobalSeekerGridExportFileMaxRows replaces it.
                    int excelexportfilemaxrows = 10000;


                    if (_vmclass.ViewModelClass.ViewModel.EcoSpace is DefaultEcoSpace)
                        excelexportfilemaxrows = (_vmclass.ViewModelClass.ViewModel.EcoSpace as DefaultEcoSpace).GlobalSeekerGridExportFileMaxRows;

                    _vmclass.ViewModelClass.ViewModel.SetOclVariableValueFromName("vSeekerPageLength", excelexportfilemaxrows);
                    // Searches again with the raised page length and fetch limit -1, with reQuery
                    // set, so vSeekerResult now holds up to the export limit.
                    SearchLogic.ExecuteSearch(_vmclass.Sp, this._vmclass.ViewModelClass.ViewModel, ref _searchbatch, ref _oldseekvalues, out var seekerVMCInEffect, -1, true);
                    seekresult = this._vmclass.ViewModelClass.ViewModel.GetOclVariableValueFromName("vSeekerResult") as IObjectList;
                }
                // Exports the first seeker-result class that has a root column owned by a display
                // class; the break after the export stops further classes.
                foreach (var item in this._vmclass.ViewModelClass.ViewModel.AllViewModelClasses.Values)
                {
                    if (item.IsSeekerResult() && item?.RootColumn?.OwningDisplayClass != null)
                    {
                        // Builds the grid data as XML without running actions; each child of the
                        // root column element is a row and each child of a row is a cell.
                        XDocument gridXml = ViewModelXMLUtils.GetDataAsXml_DoNotExecuteAnyActions(item.ViewModel.EcoSpace, item.ViewModel.RootObject, item.ViewModel.GetIExternalVariableList(), item.ViewModel.Name, out var dict);
                        StringBuilder csv = new StringBuilder();
                        XElement rootEl = gridXml.Root.Element(item.RootColumn.RuntimeName);
                        // With no element for the root column, the loop ends without producing a
                        // file.
                        if (rootEl == null)
                            break;
                        bool isFirstRow = true;
                        // The first row also supplies the header: cell names are mapped back to
                        // columns and their presentation strings written. Two rows with cells A
                        // and B give "PresA\tPresB\t", then "\r\n" and "a1\tb1\t", then "\r\n" and
                        // "a2\tb2\t".
                        foreach (XElement row in rootEl.Elements())
                        {
                            if (isFirstRow)
                            {
                                // header row with the column presentations
                                foreach (XElement cell in row.Elements())
                                {
                                    var column = item.ColumnFromName(cell.Name.LocalName);
                                    if (column != null)
                                        csv.Append(column.PresentationString + "\t");
                                }
                                isFirstRow = false;
                            }
                            csv.Append("\r\n");
                            foreach (XElement cell in row.Elements())
                            {
                                csv.Append(cell.Value + "\t");
                            }
                        }
                        var fileName = "TableExport_" + item.ViewModel.Name + ".csv";
                        StreamingAppInstance owner = GetOwner();
                        // The text is prefixed with U+FEFF, the byte order mark, so the UTF-8
                        // bytes start with it; the file is named after the view model with a .csv
                        // extension.
                        owner.InjectFileForDownload(fileName, Encoding.UTF8.GetBytes("\uFEFF" + csv.ToString()));
                        break;
                    }
                }
                // Puts the saved page length back and searches again so the visible grid returns
                // to its normal page.
                if (allOrOnlyPage)  // ALL, rollback..
                {
                    _vmclass.ViewModelClass.ViewModel.SetOclVariableValueFromName("vSeekerPageLength", seekerpagelen);
                    HandleSearchAction(true);
                }
            });
            return "ok";
        }

        public string GetFirstGridAsXmlString()
        {
            return StreamingAppLogic.ExcelFirstGridLogic.GetFirstGridAsXmlString(_vmclass);
        }

        /// <summary>
        /// Records that the client's root id oldid must become newid. Both pending IdChange fields
        /// point at the same command, and oldid becomes VMClassIdPriorToSave so
        /// ResolvePotentialGuid maps the old id to the current one.
        /// </summary>
        public void InformClientThatIdWasChanged(string oldid, string newid)
        {
            _sendThisRootIdChangeMessageOnceIfItExists = new ServerUpdateCommand_IdChange();
            _sendThisRootIdChangeMessageOnceIfItExists.OldVMClassId = oldid;
            _sendThisRootIdChangeMessageOnceIfItExists.NewVMClassId = newid;
            _sendThisRootIdChangeMessageOnceIfItExistsFirst = _sendThisRootIdChangeMessageOnceIfItExists;
            this._VMClassIdPriorToSave = _sendThisRootIdChangeMessageOnceIfItExists.OldVMClassId;
        }

        private void ViewModel_OnSelfVMSearch(object sender, ViewModel.SearchArgs searchArgs)
        {
            HandleSearchAction(searchArgs.reQuery);
        }

        /// <summary>
        /// Holds null when the view model has no vSeekerResult variable or it is not an object
        /// list; CheckDirtListAfterNewObjectsThatMatchvSeekerResult then does nothing.
        /// </summary>
        private void DoSpecialSubscriptionOnNewObjectsForSeekers()
        {
            _seekerresultlist = _vmclass.ViewModelClass.ViewModel.GetOclVariableValueFromName("vSeekerResult") as IObjectList;
        }

        /// <summary>
        /// Adds objects that an action just created to the seeker result so they appear without a
        /// new search. Only objects in this view model's dirty list that are new, not deleted,
        /// conform to the result list's class and are not already listed are added.
        /// </summary>
        void CheckDirtListAfterNewObjectsThatMatchvSeekerResult(IDirtyListForContextService dirty)
        {
            if (_seekerresultlist == null)
                return;
            var stateservice = _es.GetStateService();

            foreach (Eco.ObjectRepresentation.IObjectInstance o in dirty.GetContextDirtyList(GetIdentityConsiderUserControl()))
            {
                if(stateservice.IsNew(o) && !o.Deleted && o.UmlClass.ConformsTo(this._seekerresultlist.UmlClass))
                {
                    if (!_seekerresultlist.Contains(o))
                        _seekerresultlist.Add(o);
                }
            }
        }

        /// <summary>
        /// Asks whether a reload signal for this view model's name was raised since the last check,
        /// then moves the baseline to now, so each signal is reported by one call only.
        /// </summary>
        internal bool CheckIfViewModelMarkedForReload()
        {
            bool result = StreamingAppInstance.ConsiderIfSignalLostContextToViewersOfThisToMakeThemReload_Check(this.ViewModel.Name, _lastMarkedForReloadCheck);
            _lastMarkedForReloadCheck = DateTime.Now;
            return result;
        }

        /// <summary>
        /// Collects periodic action columns into holders. The view model's own timers are started
        /// only to enumerate them and shut down again, since execution is driven by
        /// CheckPeriodicActions during pulls. A periodicity of 250 ms becomes 1 s; 5000 ms stays 5
        /// s.
        /// </summary>
        private void HandleSetupOfPeriodicActions()
        {
            _vmclass.ViewModelClass.ViewModel.InitPeriodicActions();
            foreach (var item in _vmclass.ViewModelClass.ViewModel.PeriodicActionTimerList.ToArray())
            {
                if (!this._periodicActionColumnsKnown.Contains(item.Column))
                {
                    this._periodicActionColumnsKnown.Add(item.Column);
                    this._periodicActionColumns.Add(new PeriodicActionHolder()
                    {
                        Column = item.Column,
                        LastTimeExecuted = DateTime.MinValue,
                        Periodicity = TimeSpan.FromMilliseconds(Math.Max(1000, item.Column.ActionPeriodicityMillisec))
                    });
                }
            }
            _vmclass.ViewModelClass.ViewModel.ShutdownPeriodicActions();
        }

        /// <summary>
        /// Current id of the root, from the cache when set.
        /// </summary>
        public string VMClassId => GetVMClassId(_vmclass);

        /// <summary>
        /// Id including the uniqify part, compared in CheckOnShowExpression to find the view an
        /// on-show action belongs to; IdentifyIdentityChangers sets it after the root gets a new
        /// id.
        /// </summary>
        internal string VMClassIdInclUniqifyView { get; set; }

        /// <summary>
        /// Holds "notset" until the root id changes through InformClientThatIdWasChanged, a save,
        /// or SetVMClassIdPriorToSaveForUseByPageNotFound.
        /// </summary>
        string _VMClassIdPriorToSave = "notset";

        public string VMClassIdPriorToSave => _VMClassIdPriorToSave;
        public void SetVMClassIdPriorToSaveForUseByPageNotFound(string vmclassid)
        {
            _VMClassIdPriorToSave = vmclassid;
        }

        /// <summary>
        /// Last validation message sent per "ClassRuntimeName.ColumnRuntimeName" target, so a
        /// message is queued only when its text changes.
        /// </summary>
        Dictionary<string, string> _lastKnownValidations = new Dictionary<string, string>();

        /// <summary>
        /// Called when a value read by a constraint changes. Changes raised by the evaluation
        /// itself are ignored; otherwise constraints are marked out of date and the subscriptions
        /// dropped, because the next evaluation subscribes afresh.
        /// </summary>
        private void _subsForConstraints_Receive(object sender, EventArgs e)
        {
            if (_updatingConstraints)
                return;
            _constraintsOutOfdate = true;
            _subsForConstraints.CancelAllSubscriptions();
        }

        /// <summary>
        /// Queues fresh action lists for every class that raised ActionsOutOfDate. The list is
        /// copied and cleared before the loop, so classes added by handlers during the loop go into
        /// the list for the next pull rather than into the array being iterated.
        /// </summary>
        private void EnsureActions_GenerateActionsMessages()
        {
            var actionlist = this._listOfVMClassesToUpdateActionsFor.ToArray();
            this._listOfVMClassesToUpdateActionsFor.Clear();
            foreach (var item in actionlist)
            {
                AddActionUpdatesToQueue(item);
            }
        }

        /// <summary>
        /// Recalculates constraint errors, warnings and infos when they are out of date and no
        /// recalculation is waiting. The flag is cleared when the task starts, so a change during
        /// evaluation can queue the next one. Cleaned-up roots and seekers are skipped but still
        /// marked up to date.
        /// </summary>
        private void EnsureConstraints_GenerateDataErrorMessages()
        {
            if (this._constraintsOutOfdate &&
                !_constraintsOutOfdateAlreadyQueued
                )
            {
                _constraintsOutOfdateAlreadyQueued = true;
                _es.GetAsyncSupportService().PerformTaskNowIfInAsyncThread(() =>
                {
                    _constraintsOutOfdateAlreadyQueued = false;
                    _updatingConstraints = true;
                    try
                    {
                        if (!_vmclass.IsCleanedForDelete && !_vmclass.ViewModelClass.ViewModel.IsSeeker())
                        {
                            List<string> errors = new List<string>();
                            List<string> warnings = new List<string>();
                            List<string> infos = new List<string>();
                            // Passing the constraint subscriber here is what makes later changes
                            // to the read values mark constraints out of date again.
                            _vmclass.ViewModelClass.ViewModel.UpdateErrorsFromConstraints(errors, warnings, infos, _subsForConstraints.AsISubscriber);
                            string errorsAsString = GetAsString(errors);
                            string warningsAsString = GetAsString(warnings);
                            string infosAsString = GetAsString(infos);
                            // Each category is sent under the target name "Errors", "Warnings" or
                            // "Infos", and only when its joined text differs from what was sent
                            // last.
                            if (errorsAsString != _lastKnownErrors)
                            {
                                _lastKnownErrors = errorsAsString;
                                AddErrorMessage("Errors", errorsAsString);
                            }
                            if (warningsAsString != _lastKnownWarnings)
                            {
                                _lastKnownWarnings = warningsAsString;
                                AddErrorMessage("Warnings", warningsAsString);
                            }
                            if (infosAsString != _lastKnownInfos)
                            {
                                _lastKnownInfos = infosAsString;
                                AddErrorMessage("Infos", infosAsString);
                            }
                        }
                        _constraintsOutOfdate = false;
                    }
                    finally
                    {
                        _updatingConstraints = false;
                    }
                });
            }
        }

        /// <summary>
        /// Queues a DataError command for one target; ServerToClientQueue_ManagedAdd replaces an
        /// unsent command with the same key.
        /// </summary>
        private void AddErrorMessage(string target, string message)
        {
            var m = new ServerUpdateCommand_DataError();
            m.Target = target;
            m.Message = message;

            ServerToClientQueue_ManagedAdd(m);
        }

        /// <summary>
        /// Joins the items with "\r\n" and drops the last separator: ["A","B"] gives "A\r\nB" and
        /// an empty list gives "". A single empty item yields "\r\n", which is only two characters
        /// long, so the separator is kept.
        /// </summary>
        private string GetAsString(List<string> list)
        {
            string errorsAsString = "";
            foreach (var item in list)
                errorsAsString += item + "\r\n";
            if (errorsAsString.Length > 2)
                errorsAsString = errorsAsString.Substring(0, errorsAsString.Length - 2);
            return errorsAsString;
        }

        /// <summary>
        /// Pulls changes from the persistence layer only when it supports sync; otherwise does
        /// nothing.
        /// </summary>
        public void Refresh()
        {
            var ps = _vmclass.Sp.GetPersistenceService();
            if (ps.SupportsSync)
            {
                ps.Refresh(true);
            }
        }

        /// <summary>
        /// Turns the boolean validation members of VM_Validations into per-column messages. A
        /// member named "Validation_X" uses the view model validation X. Failing validations
        /// contribute their message, passing ones an empty string, so a column with no failing
        /// validation still gets an entry that clears the client's message.
        /// </summary>
        private void EnsureValidationErrors_GenerateDataErrorMessages()
        {
            // step 1, collect list of errors to other Dictionary
            var vm_validations = ((VMSingleAssociation)_vmclass.AsDictionary["VM_Validations"]).Value;
            Dictionary<string, string> errorDict = new Dictionary<string, string>();
            if (vm_validations != null)
            {
                foreach (var item in vm_validations.AsDictionary)
                {
                    object value = ((VMNativeTypeAttribute)item.Value).Value;
                    // Members whose value is not a bool, including null, are skipped.
                    if (value is bool)
                    {
                        bool isOk = (bool)((VMNativeTypeAttribute)item.Value).Value;
                        var vmval = _vmclass.ViewModelClass.ViewModel.ViewModelValidations[item.Key.Replace("Validation_", "")];

                        string message = "";
                        if (isOk == false)
                            message = vmval.Message;  // if false then show constraint message!
                        // One validation can mark several columns; every column using it gets the
                        // message under "ClassRuntimeName.ColumnRuntimeName".
                        foreach (var col in vmval.ColumnsThatUseThisValidation.Values)
                        {
                            string target = col.ViewModelClass.RuntimeName + "." + col.RuntimeName;
                            if (errorDict.ContainsKey(target))
                            {
                                // Messages for the same column are joined with "\r\n" only when
                                // both sides are non-empty: "" then "B" gives "B", and "A" then
                                // "B" gives "A\r\nB".
                                if (errorDict[target] != "" && message != "")
                                    errorDict[target] += "\r\n";
                                errorDict[target] += message;
                            }
                            else
                            {
                                errorDict.Add(target, message);
                            }
                        }
                    }
                }
            }
            //step 2   Sync Dictionary
            foreach (var item in errorDict)
                if (!_lastKnownValidations.ContainsKey(item.Key))
                {
                    _lastKnownValidations.Add(item.Key, item.Value);
                    AddErrorMessage(item.Key, item.Value);
                }
                else
                {
                    if (_lastKnownValidations[item.Key] != item.Value)
                    {
                        _lastKnownValidations[item.Key] = item.Value;
                        AddErrorMessage(item.Key, item.Value);
                    }
                }
        }

        /// <summary>
        /// Maps the id the root had before a save, or the id the client first requested, to the
        /// current root id; any other id is returned unchanged.
        /// </summary>
        public string ResolvePotentialGuid(string vMClassId)
        {
            if (vMClassId == this.VMClassIdPriorToSave)
                return this.VMClassId;
            else return vMClassId;
        }

        /// <summary>
        /// Intercepts modal and pop-up actions whose target is not an explicit MVC navigation and
        /// sends the client a navigate command instead, cancelling the default bring-up. Other
        /// cases continue with the default handling.
        /// </summary>
        private void ViewModel_OnBringUpView2(object sender, OnBringUpViewPreviewEventArgs e)
        {
            if (e.AbstractAction != null && (e.AbstractAction.ViewModelIsModal || e.AbstractAction.ViewModelIsPopUp) && Misc.IsThisNotExplicitMVCNav(e.AbstractAction.BringUpViewModel_RuntimeName, _es))
            {
                e.ContinueWithDefault = false;
                Redirect(e.AbstractAction.BringUpViewModel_RuntimeName, e.Element as IEcoObject, _clientIdForNavigationVerification, e.AbstractAction.ViewModelIsModal, e.AbstractAction.ViewModelIsPopUp, e.AbstractAction.UniqifiedName);
            }
            else
                e.ContinueWithDefault = true;
        }

        /// <summary>
        /// Registers the action's on-show work with the owner under "rootid;viewname", rootid being
        /// "$null$" when the view has no root, and then queues the navigation. The registration is
        /// skipped when the owner is gone, the navigation is not; without an action, the modal and
        /// pop-up flags are false.
        /// </summary>
        private void ViewModel_OnBringUpView(object sender, OnBringUpViewEventArgs e)
        {
            if (_owner.IsAlive)
            {
                string rootid;
                if (e.ViewRoot == null || e.ViewRoot.IsNull())
                    rootid = "$null$";
                else
                    rootid = _es.GetExternalIdService().IdForObject(e.ViewRoot);


                (_owner.Target as StreamingAppInstance).RegisterActionForOnShowExecution(e.ClassActionRoot, this, rootid+";"+e.ViewName, e.AbstractAction, e.DirtyListAsAResultOfRootExpressionExecute);
            }


            Redirect(e.ViewName, e.ViewRoot, _clientIdForNavigationVerification, e.AbstractAction != null ? e.AbstractAction.ViewModelIsModal : false, e.AbstractAction != null ? e.AbstractAction.ViewModelIsPopUp : false, e.AbstractAction != null ? e.AbstractAction.UniqifiedName : "");
        }

        /// <summary>
        /// Opens an external URL; the target URL goes in as the view name with isAppExternalUrl
        /// set.
        /// </summary>
        private void ViewModel_OnNavigateUrl(object sender, OnNavigateUrlEventArgs e)
        {
            Redirect(e.TargetUrl, null, _clientIdForNavigationVerification, false, false, "", true, e.OpenNewTab);
        }

        /// <summary>
        /// Asks the client to show the action menu of the current instance of the given nesting
        /// class. When that class has no current VMClass, nothing is queued and WasPossibleToShow
        /// keeps its value.
        /// </summary>
        private void ViewModel_OnBringUpActionMenuForNesting(object sender, OnBringUpActionMenuForNestingArgs e)
        {
            ServerUpdateCommand_ShowActionMenuForNesting cmd = new ServerUpdateCommand_ShowActionMenuForNesting();
            cmd.ClientIdForNavigationVerification = _clientIdForNavigationVerification;

            var vc = this._vmclass.GetvCurrentVMClassFromViewModelClass(e.ViewModelClass);
            if (vc != null)
            {
                cmd.VMClassId = GetVMClassId(vc);
                this.ServerToClientQueue_ManagedAdd(cmd);
                e.WasPossibleToShow = true;
            }
        }



        /// <summary>
        /// Queues a navigation to viewname with root as the view's root object. The id is the
        /// root's external id, or "$null$" without a root; when GlobalUnRootedAlwaysNew is set, an
        /// owner counter is appended, as in "$null$,3", so each unrooted navigation gets a distinct
        /// id.
        /// </summary>
        public void Redirect(string viewname, IEcoObject root, string clientIdForNavigationVerification, bool isModal, bool isPopUp, string actionNameIfModal, bool isAppExternalUrl = false, bool openNewTab = true)
        {
            ServerUpdateCommand_Navigate red = new ServerUpdateCommand_Navigate();
            red.ClientIdForNavigationVerification = clientIdForNavigationVerification;
            string id = "$null$";
            if (root != null)
                id = _es.GetExternalIdService().IdForObject(root);
            else
            {
                if (_esWrapper.EcoSpace.GlobalUnRootedAlwaysNew)
                    id += "," + GetOwner().UniqifyNullForAlwaysNewViews++;
            }

            // External URLs are passed through as Url, with NewTab taken from openNewTab.
            if (isAppExternalUrl)
            {
                red.Url = viewname;
                red.NewTab = openNewTab;
            }
            else if (Misc.IsThisBlazorNav(viewname, _es))
            {
            }
            else if (Misc.IsThisNotExplicitMVCNav(viewname, _es))
            {
                // Angular
                red.TargetIsInAppAndAngular = true;

                red.View = viewname;
                red.Id = id;
                red.IsModal = isModal;
                red.IsPopUp = isPopUp;
                red.ActionName = actionNameIfModal;
                red.Url = "mvc/" + viewname + "/" + id;
            }
            else //Do the MVC redirect using changes in identity value
            {
                red.Url = "mvc/" + viewname + "/" + id;
            }
            ServerToClientQueue_ManagedAdd(red);
        }

        /// <summary>
        /// Column of the last executed action; HandleSearchAction reads its MaxFetch tagged value.
        /// </summary>
        ViewModelColumn _viewModelColumnActionRef;

        /// <summary>
        /// Seek actions without an expression run HandleSearchAction and stop the standard
        /// implementation; every other action continues normally.
        /// </summary>
        void ViewModel_OnViewModelActionExecute(object sender, OnViewModelActionExecuteEventArgs e)
        {
            _viewModelColumnActionRef = e.ViewModelColumn;
            if (e.ViewModelColumn.IsSeekAction() && string.IsNullOrEmpty(e.ViewModelColumn.Expression))
            {
                HandleSearchAction();
                e.ContinueWithStandardImplementation = false;
            }
            else
                e.ContinueWithStandardImplementation = true;
        }

        /// <summary>
        /// Previous seek values and batch index, passed by reference so SearchLogic can detect
        /// changed criteria and step through search batches across calls.
        /// </summary>
        List<object> _oldseekvalues = new List<object>();
        int _searchbatch = 0;
        /// <summary>
        /// Subscribes to the vSeekerPageLength variable so a changed page length triggers a new
        /// query.
        /// </summary>
        EventSubscriber _eventSubscriberToCheckIfPageLengthChanges = new EventSubscriber();

        /// <summary>
        /// Runs a search over the seeker, then highlights the column for the batch in effect and
        /// watches the page length. reQuery repeats the search instead of continuing. Exceptions
        /// are logged and rethrown.
        /// </summary>
        void HandleSearchAction(bool reQuery = false)
        {
            // Fetch limit of 20, replaced by the MaxFetch tagged value of the last action column
            // when it parses as an integer; "abc" keeps 20 because a failed TryParse is reset.
            int fetchMax = 20;
            List<ViewModelClass> seekerVMCInEffect;
            if(_viewModelColumnActionRef != null)
            {
                ITaggedValue maxfetch = ((ViewModelElement)_viewModelColumnActionRef).TaggedValues.GetItemByTag("MaxFetch");
                if(maxfetch!=null && maxfetch.Value != null)
                {
                    if(!int.TryParse(maxfetch.Value , out fetchMax))
                        fetchMax = 20;
                }
            }

            try
            {
                SearchLogic.ExecuteSearch(this._vmclass.Sp, this._vmclass.ViewModelClass.ViewModel, ref _searchbatch, ref _oldseekvalues, out seekerVMCInEffect, fetchMax, reQuery);
                DoHiliteOfUsedColumnIfAvailable(_vmclass.ViewModelClass.ViewModel, _searchbatch, seekerVMCInEffect);


                var to = _vmclass.ViewModelClass.ViewModel.OclVariableFromName("vSeekerPageLength");
                if (to != null && to.ElementHandle != null && to.ElementHandle.Element != null)
                {
                    // The handler is removed before it is added so repeated searches leave exactly
                    // one subscription from this subscriber.
                    _eventSubscriberToCheckIfPageLengthChanges.Receive -= _eventSubscriberToCheckIfPageLengthChanges_Receive;
                    _eventSubscriberToCheckIfPageLengthChanges.Receive += _eventSubscriberToCheckIfPageLengthChanges_Receive;
                    to.ElementHandle.Element.SubscribeToValue(_eventSubscriberToCheckIfPageLengthChanges.AsISubscriber);
                }
            }
            catch (Exception ex)
            {
                Common.CentralLogging("HandleSearchAction", ex);
                throw;
            }
        }

        /// <summary>
        /// A page length change always re-runs the query from the start.
        /// </summary>
        private void _eventSubscriberToCheckIfPageLengthChanges_Receive(object sender, EventArgs e)
        {
            HandleSearchAction(true);  // the page length must be grown --> reQuery
        }

        /// <summary>
        /// Writes the column to highlight into vSeekerHiliteColumn from the HiliteGridColumn tagged
        /// value of the seeker class in effect for the current batch; nothing happens when the
        /// batch index is past the list. "Result.Name" names class and column, "Name" alone uses
        /// the first seeker-result class, and any other number of parts is ignored.
        /// </summary>
        void DoHiliteOfUsedColumnIfAvailable(ViewModel viewModel, int searchbatch, List<ViewModelClass> seekerVMCInEffect)
        {
            if (seekerVMCInEffect.Count > searchbatch)
            {
                var hiliteColumn = ((ViewModelElement)seekerVMCInEffect[searchbatch]).TaggedValues.GetItemByTag(EcoTaggedValues.HiliteGridColumn.Tag);
                if (hiliteColumn != null && hiliteColumn.Value != null)
                {
                    string[] bits = hiliteColumn.Value.Split(new char[] { '.' });
                    ViewModelClass hiliteclassdisplay = null; string hilitecolumnpres = null;
                    if (bits.Length == 2)
                    {
                        hiliteclassdisplay = viewModel.FindViewModelClassFromNameOrRuntimeName(bits[0]);
                        hilitecolumnpres = bits[1];
                    }
                    else if (bits.Length == 1)
                    {
                        foreach (var item in viewModel.AllViewModelClasses.Values)
                        {
                            if (item.IsSeekerResult())
                            {
                                hiliteclassdisplay = item;
                                hilitecolumnpres = bits[0];
                                break;
                            }
                        }
                    }
                    if (hiliteclassdisplay != null)
                    {
                        // Only the column part is stored; the class part just confirms the target
                        // class exists.
                        _vmclass.ViewModelClass.ViewModel.SetOclVariableValueFromName("vSeekerHiliteColumn", hilitecolumnpres);
                    }
                }
            }
        }

        /// <summary>
        /// Global actions taken from the model, looked up in InitActions; each stays null when the
        /// model has no action of that kind.
        /// </summary>
        GlobalActionRuntime _saveAction;
        GlobalActionRuntime _saveActionAndKeepOpen;
        GlobalActionRuntime _cancelAction;
        GlobalActionRuntime _undoAction;
        GlobalActionRuntime _redoAction;

        /// <summary>
        /// Read-only unlock and lock actions are created only when the view model has a read-only
        /// mode.
        /// </summary>
        GlobalActionRuntime _ReadOnlyModeUnlockAction;
        GlobalActionRuntime _ReadOnlyModeLockAction;

        /// <summary>
        /// Share action, created only when the model has the SysViewStateCookie pattern.
        /// </summary>
        GlobalActionRuntime _shareAction_SysViewStateCookie;

        string _CancelActionAreYouSurePresentationTranslated;

        /// <summary>
        /// Finds the model's save, undo, redo, cancel and read-only global actions and builds the
        /// extra actions save-and-keep-open, cancel, read-only unlock/lock and share. The extra
        /// actions copy the save action's divider group and sort keys and get suffixes B to E,
        /// while save gets A, so a save key "s" orders "sA", "sB", "sC", "sD", "sE" in the menu.
        /// </summary>
        private void InitActions(Eco.Handles.EcoSpace es)
        {
            var x = ViewModelDefinitionsInApplication.GetActionsRuntime(es.GetType()).GlobalActions;
            string cancelPresentation = "Cancel";
            string cancelMessage = "Are you sure it is OK to lose changes?";
            string readOnlyModeUnlockPresentation = "Edit";
            string readOnlyModeLockPresentation = "Cancel";
            _CancelActionAreYouSurePresentationTranslated = ViewModel.GetTranslatedText(cancelMessage);
            // "zzz" grouping values apply when the model has no save action.
            string dividerGroupTag = "zzz";
            string dividerGroupTagSortKey = "zzz";
            string subMenuGroupSortKey = "zzz";
            foreach (var ga in x)
            {
                if (ga.ExecuteFrameworkRuntimeAction == ExecuteFrameworkRuntimeActionRT.SaveChanges)
                {
                    _saveAction = ga;
                    dividerGroupTag = ga.DividerGroupTag;
                    dividerGroupTagSortKey = ga.DividerGroupTagSortKey;
                    subMenuGroupSortKey = ga.SubMenuGroupSortKey;
                    ga.SubMenuGroupSortKey = ga.SubMenuGroupSortKey + "A";     // prepare for save and keep open etc
                    // Save-and-keep-open exists only when the view model has a read-only mode and
                    // the space uses save-and-lock; the null check creates it once per instance.
                    if (ViewModel.ReadOnlyModeExists && ((es as Eco.Handles.DefaultEcoSpace)).GlobalReadOnlyModeUseSaveAndLock && _saveActionAndKeepOpen == null)
                    {
                        _saveActionAndKeepOpen = new GlobalActionRuntime()
                        {
                            ModelName = "**EXTRASAVEANDKEEPOPEN",
                            UniqifiedName = "**EXTRASAVEANDKEEPOPEN",
                            EnableExpression = "",
                            Presentation = _saveAction.Presentation,
                            AreYouSureQuestion="",
                            DividerGroupTagSortKey=dividerGroupTagSortKey,
                            DividerGroupTag=dividerGroupTag,
                            SubMenuGroupSortKey=subMenuGroupSortKey + "B",
                            ExecuteFrameworkRuntimeAction = ExecuteFrameworkRuntimeActionRT.SaveChanges
                        }; 
                    }
                }
                // The modal cancel action, when present, supplies the translated presentation and
                // confirmation question of the generated cancel action.
                if (ga.ExecuteFrameworkRuntimeAction == ExecuteFrameworkRuntimeActionRT.SetModalRetCancel)
                {
                    cancelPresentation = ga.GetPresentationWithTranslation(es);
                    _CancelActionAreYouSurePresentationTranslated = ga.GetAreYouSureQuestionWithTranslation(es);
                }
                if (ga.ExecuteFrameworkRuntimeAction == ExecuteFrameworkRuntimeActionRT.ToggleReadOnlyMode)
                {
                    readOnlyModeUnlockPresentation = ga.GetPresentationWithTranslation(es);
                }
                if (ga.ExecuteFrameworkRuntimeAction == ExecuteFrameworkRuntimeActionRT.UndoChanges)
                    _undoAction = ga;
                if (ga.ExecuteFrameworkRuntimeAction == ExecuteFrameworkRuntimeActionRT.RedoChanges)
                    _redoAction = ga;

            }
            // Cancel is built once per instance, even without a modal cancel action in the model.
            if (_cancelAction == null)
                _cancelAction = new GlobalActionRuntime()
                {
                    ModelName = "**CANCEL",
                    UniqifiedName = "**CANCEL",
                    EnableExpression = "",
                    Presentation = cancelPresentation,
                    AreYouSureQuestion = _CancelActionAreYouSurePresentationTranslated,
                    DividerGroupTagSortKey = dividerGroupTagSortKey,
                    DividerGroupTag = dividerGroupTag,
                    SubMenuGroupSortKey = subMenuGroupSortKey+"C"
                };

            // The lock action reuses "Cancel" as its presentation, since locking discards changes
            // through CancelChanges in HandleGlobalAction.
            if(ViewModel.ReadOnlyModeExists)
            {
                _ReadOnlyModeUnlockAction = new GlobalActionRuntime()
                {
                    ModelName = "**READONLYUNLOCK",
                    UniqifiedName = "**READONLYUNLOCK",
                    EnableExpression = "",                 
                    Presentation = readOnlyModeUnlockPresentation,
                    AreYouSureQuestion = "",
                    DividerGroupTagSortKey = dividerGroupTagSortKey,
                    DividerGroupTag = dividerGroupTag,
                    SubMenuGroupSortKey = subMenuGroupSortKey + "D"
                };
                _ReadOnlyModeLockAction = new GlobalActionRuntime()
                {
                    ModelName = "**READONLYLOCK",
                    UniqifiedName = "**READONLYLOCK",
                    EnableExpression = "",
                    Presentation = readOnlyModeLockPresentation,
                    AreYouSureQuestion = "",
                    DividerGroupTagSortKey = dividerGroupTagSortKey,
                    DividerGroupTag = dividerGroupTag,
                    SubMenuGroupSortKey = subMenuGroupSortKey + "D"
                };
            }

            if (_esWrapper.EcoSpace.ModelPatternCheck_SysViewStateCookie())
            {
                _shareAction_SysViewStateCookie = new GlobalActionRuntime()
                {
                    ModelName = "**SHAREURL",
                    UniqifiedName = "**SHAREURL",
                    EnableExpression = "",
                    Presentation = "",
                    AreYouSureQuestion = "",
                    DividerGroupTagSortKey = dividerGroupTagSortKey,
                    DividerGroupTag = dividerGroupTag,
                    SubMenuGroupSortKey = subMenuGroupSortKey + "E"
                };
            }
        }




        /// <summary>
        /// Last action list sent per VM class runtime name, or "GLOBAL" for the save/undo bar; the
        /// next update compares against it to send removals.
        /// </summary>
        Dictionary<string, List<ActionInViewModel>> _oldActions = new Dictionary<string, List<ActionInViewModel>>();

        /// <summary>
        /// Returns the owner's view model registered under UCParentId, or null when this is not a
        /// user control or the parent is no longer registered.
        /// </summary>
        public StreamingViewModel IfThisIsUserControlReturnParentStreamingViewModel()
        {
            if (!string.IsNullOrEmpty(this.UCParentId) && this.GetOwner().ViewModels.ContainsKey(UCParentId))
            {
                var parentVM = this.GetOwner().ViewModels[UCParentId];
                return parentVM;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Identity used for dirty lists, undo block names and save context: the parent's for a
        /// user control, so edits in the control count as the parent's changes.
        /// </summary>
        public Guid GetIdentityConsiderUserControl()
        {
            var parentVM = this.IfThisIsUserControlReturnParentStreamingViewModel();
            if (parentVM != null)
                return parentVM.Identity;
            else
                return this.Identity;
        }

        public Guid Identity => _identity;

        /// <summary>
        /// Classes whose actions must be resent, filled by ActionsOutOfDate and drained on each
        /// pull; a non-empty list also makes the pull suggest an immediate callback.
        /// </summary>
        List<ViewModelClass> _listOfVMClassesToUpdateActionsFor = new List<ViewModelClass>();
        /// <summary>
        /// Adds the sending class once, however many times it raises the event before the next
        /// pull.
        /// </summary>
        private void vmc_ActionsOutOfDate(object sender, EventArgs e)
        {
            if (!_listOfVMClassesToUpdateActionsFor.Contains(sender as ViewModelClass))
                _listOfVMClassesToUpdateActionsFor.Add(sender as ViewModelClass);
        }

        /// <summary>
        /// Rebuilds the global save/cancel/undo/redo/read-only/share bar and queues changes against
        /// the last list sent. _isDirty is set here from the dirty list and later reported as
        /// IsDirty in AppInfo.
        /// </summary>
        private void AddActionUpdatesToQueueForSaveAndUndo()
        {
            var generalActionsOldList = EnsureActionHolderLevel("GLOBAL");

            var readOnlyModeOn = this._ReadOnlyModeUnlockAction != null && ViewModel.GetReadOnlyModeIfExists();

            var actionList = new List<ActionInViewModel>();
            var dirty = _vmclass.Sp.GetDirtyListForContextService();
            {
                // Dirty only when a save action exists and this context's dirty list has at least
                // one entry; a missing list counts as zero.
                _isDirty = _saveAction != null && (dirty.GetContextDirtyList(GetIdentityConsiderUserControl())?.Count??0) > 0;
            }
            if (this.ViewModel.ReadOnlyModeExists)
            {
                // While read-only and clean, the bar shows only the unlock action.
                if (readOnlyModeOn && !_isDirty)
                    actionList.Add(new ActionInViewModel(this._ReadOnlyModeUnlockAction,true, ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern)));
                else
                {
                    // With save-and-keep-open available, the normal save is labelled with " &
                    // Lock" and the keep-open save gets the plain save text.
                    var savenormal = new ActionInViewModel(this._saveAction, this._isDirty, ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern));
                    if (this._saveActionAndKeepOpen != null)
                    {
                        var saveandkeepopen = new ActionInViewModel(this._saveActionAndKeepOpen, this._isDirty, ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern));
                        actionList.Add(saveandkeepopen);
                        saveandkeepopen.PresentationWithContext = ViewModel.GetTranslatedText(_saveAction.Presentation);
                        savenormal.PresentationWithContext = ViewModel.GetTranslatedText(_saveAction.Presentation + " & Lock"); ;
                    }
                    actionList.Add(savenormal);

                    // When dirty, cancel is offered; when clean, the lock action takes its place.
                    if (this._isDirty)
                        actionList.Add(new ActionInViewModel(this._cancelAction, this._isDirty, ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern)));
                    else
                        actionList.Add(new ActionInViewModel(this._ReadOnlyModeLockAction, true, ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern)));
                    AddUndoRedoActionBasedOnState(actionList);
                }
            }
            else
            {
                actionList.Add(new ActionInViewModel(this._saveAction, this._isDirty, ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern)));
                actionList.Add(new ActionInViewModel(this._cancelAction, this._isDirty, ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern)));
                AddUndoRedoActionBasedOnState(actionList);
            }

            var parentVM = IfThisIsUserControlReturnParentStreamingViewModel();
            // A dirty user control whose parent is not yet dirty asks the owner to make the parent
            // pull, so the parent's save bar updates too.
            if (_isDirty && !(parentVM == null) && !parentVM.IsDirty())
            {
                //Parent is not dirty, but will become so when UC VM is dirty
                // Send a order of the parent to re-pull
                GetOwner().AskStreamingViewModelToPullGotNews(parentVM);
            }

            if (this._esWrapper.EcoSpace.ModelPatternCheck_SysViewStateCookie())
            {
                // The share action is offered only when there are no unsaved changes.
                if (!_isDirty)
                    actionList.Add(new ActionInViewModel(this._shareAction_SysViewStateCookie, !this._isDirty, ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern)));
            }

            // Entries whose action is null, such as a missing save action, are skipped when the
            // commands are built.
            GenerateUpdateActionCommands("GLOBAL", generalActionsOldList, actionList, "", null);
            GenerateRemoveMessagesAndSaveStatusForActions("GLOBAL", generalActionsOldList, actionList);
        }

        /// <summary>
        /// Adds undo and redo when the model has those actions and this identity owns a block with
        /// changes that can be undone or redone.
        /// </summary>
        private void AddUndoRedoActionBasedOnState(List<ActionInViewModel> list)
        {
            IUndoService undoes = Eco.Services.EcoServiceHelper.GetUndoService(_vmclass.Sp);
            var topblockOrNull = ReturnTopBlockWithChangesThatIsOurs(undoes);
            if (_undoAction != null && topblockOrNull != null)
            {
                ActionInViewModel undo = new ActionInViewModel(_undoAction, true, ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern));
                list.Add(undo);
            }

            var topblockForRedoOrNull = ReturnTopREDOBlockWithChangesThatIsOurs(undoes);
            if (_redoAction != null && topblockForRedoOrNull != null)
            {
                ActionInViewModel redo = new ActionInViewModel(_redoAction, true, ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern));
                list.Add(redo);

            }
        }


        /// <summary>
        /// Sends the action buttons of one VM class and removes those no longer shown.
        /// Seeker-column and picklist classes are skipped. The group header comes from the
        /// Eco.Presentation tagged value, else the root column's presentation, else the class name,
        /// but only when the class has tagged values.
        /// </summary>
        private void AddActionUpdatesToQueue(ViewModelClass vmc)
        {
            if (vmc.UsedForSeekerColumns || vmc.ClassIsPickList)
                return;
            var oldList = EnsureActionHolderLevel(vmc.RuntimeName);
            string groupHeader = "";
            if (vmc.TaggedValues != null)
            {
                var presTag = vmc.TaggedValues.GetItemByTag("Eco.Presentation");
                if (presTag != null && !string.IsNullOrEmpty(presTag.Value))
                {
                    groupHeader = presTag.Value;
                }

                if (string.IsNullOrEmpty(groupHeader))
                {
                    // sanity
                    if (vmc.RootColumn != null)
                        groupHeader = vmc.RootColumn.PresentationString;
                    if (string.IsNullOrEmpty(groupHeader) && vmc.IClass != null)
                        groupHeader = vmc.IClass.Name;
                }
            }
            // Actions are evaluated on the async thread because reading them can run model
            // expressions.
            _es.GetAsyncSupportService().PerformTaskNowIfInAsyncThread(() =>
            {
                List<ActionInViewModel> actionList = vmc.Actions.ToList();
                if (this._vmclass != null)
                {
                    var containingVMC = this._vmclass.GetvCurrentVMClassFromViewModelClass(vmc);

                    bool iscurrent = vmc == this._vmclass.ViewModelClass;
                    // A grid whose current element is a deleted object counts as empty, so its
                    // actions are not offered.
                    bool isDeleted = containingVMC != null && containingVMC.Element is IObject && !(containingVMC.Element as IObject).IsNull() && (containingVMC.Element as IObject).Deleted;
                    bool iscontentnotnull = containingVMC != null && containingVMC.Element.AsObject != null && !isDeleted;

                    // Actions are sent for the root class, for classes marked AlwaysShowActions,
                    // and for grids with a current element; otherwise all previously sent actions
                    // of the class get remove commands below.
                    if (iscurrent || vmc.AlwaysShowActions || (vmc.DisplayAsGrid && iscontentnotnull))
                    {
                        GenerateUpdateActionCommands(vmc.RuntimeName, oldList, actionList, groupHeader, vmc);
                    }
                }

                GenerateRemoveMessagesAndSaveStatusForActions(vmc.RuntimeName, oldList, actionList);
            });
        }

        /// <summary>
        /// Builds one Action command per entry and queues those that pass the noise filter. Each
        /// sent or filtered action is removed from listOfOldActions, so what remains there
        /// afterwards is exactly what must be removed on the client.
        /// </summary>
        private void GenerateUpdateActionCommands(string vmClassName, Dictionary<string, ActionInViewModel> listOfOldActions, List<ActionInViewModel> actionList, string groupHeader, ViewModelClass vmc)
        {
            foreach (ActionInViewModel ac in actionList)
            {
                if (ac.Action == null)
                    continue;
                {
                    ServerUpdateCommand_Action cmd = new ServerUpdateCommand_Action();
                    cmd.VMClassName = vmClassName;
                    cmd.Action = ac.Action.UniqifiedName;
                    cmd.Enable = ac.Enable;
                    cmd.SortKey = ac.Action.SortKeyCombined;
                    // A presentation with context overrides the translated action presentation and
                    // also carries the target's presentation.
                    string presentationWithContext = ac.PresentationWithContext;
                    if (!string.IsNullOrEmpty(presentationWithContext))
                    {
                        cmd.Presentation = presentationWithContext;
                        cmd.PresentationOfTarget = ac.PresentationOfTarget;
                    }
                    else
                    {
                        cmd.Presentation = ac.Action.GetPresentationWithTranslation(this._es);
                    }

                    // Modal, pop-up, target view, confirmation texts and hints come from the
                    // resolved action, which can differ from the listed action.
                    var acres = ac.Action.ResolvedAction();
                    cmd.IsModal = acres.ViewModelIsModal;
                    cmd.IsPopUp = acres.ViewModelIsPopUp;
                    cmd.View = acres.BringUpViewModel_RuntimeName;
                    cmd.AreYouSureQuestion = acres.GetAreYouSureQuestionWithTranslation(this._es);
                    cmd.AreYouSureExecuteVerb = acres.AreYouSureExecuteVerb;
                    cmd.AreYouSureCancelVerb = acres.AreYouSureCancelVerb;

                    cmd.HintWhenDisabled = acres.HintWhenDisabled;
                    cmd.HintWhenEnabled = acres.HintWhenEnabled;

                    cmd.ActionRenderPosition = ac.ActionRenderPosition.ToString();

                    // Built-in actions get a CSS class, an icon and the save/undo bar render
                    // position. Save, undo, redo and cancel are tested independently; unlock, lock
                    // and share form one else-if chain.
                    if (ac.Action == _saveAction || ac.Action == _saveActionAndKeepOpen)
                    {
                        cmd.Class = "save-action";
                        if(ac.Action==_saveActionAndKeepOpen)
                            cmd.Class = "save-action keepopen";
                        cmd.Icon = "save";
                        cmd.ActionRenderPosition = ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern).ToString();
                    }
                    if (ac.Action == _undoAction)
                    {
                        cmd.Class = "undo-action";
                        cmd.Icon = "undo";
                        cmd.ActionRenderPosition = ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern).ToString();
                    }
                    if (ac.Action == _redoAction)
                    {
                        cmd.Class = "redo-action";
                        cmd.Icon = "redo";
                        cmd.ActionRenderPosition = ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern).ToString();
                    }
                    if (ac.Action == _cancelAction)
                    {
                        cmd.Class = "cancel-action";
                        cmd.Icon = "block";
                        cmd.ActionRenderPosition = ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern).ToString();
                    }
                    if (ac.Action == this._ReadOnlyModeUnlockAction)
                    {
                        cmd.Class = "unlock-action";
                        cmd.Icon = "lock_open";
                        cmd.ActionRenderPosition = ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern).ToString();
                    }
                    else if (ac.Action == this._ReadOnlyModeLockAction)
                    {
                        cmd.Class = "lock-action";
                        cmd.Icon = "lock";
                        cmd.ActionRenderPosition = ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern).ToString();
                    }
                    else if (ac.Action == this._shareAction_SysViewStateCookie)
                    {
                        cmd.Class = "share-action";
                        cmd.Icon = "share";
                        cmd.ActionRenderPosition = ViewModel.GetCorrectRenderPosition(ActionRenderPositionEnum.GlobalSaveUndoRedoCancelPattern).ToString();
                    }

                    string submenughead = ac.Action.GetSubMenuGroupWithTranslation(this._es);
                    if (!string.IsNullOrEmpty(submenughead))
                    {
                        cmd.SubMenuGroup = submenughead;
                        cmd.SubMenuGroupSortKey = ac.Action.SubMenuGroupSortKey;
                    }
                    else
                    {
                        cmd.SubMenuGroup = "";
                        cmd.SubMenuGroupSortKey = "";
                    }

                    cmd.GroupHeader = groupHeader;
                    // Unchanged commands are dropped, but the action still counts as present
                    // below.
                    if (PassNoiseFilter(cmd))
                        ServerToClientQueue_ManagedAdd(cmd);
                    listOfOldActions.Remove(ac.Action.UniqifiedName);
                }
            }
        }

        /// <summary>
        /// Queues a remove command for every action left in oldList, then stores list as the new
        /// reference for the class.
        /// </summary>
        private void GenerateRemoveMessagesAndSaveStatusForActions(string vmcName, Dictionary<string, ActionInViewModel> oldList, List<ActionInViewModel> list)
        {
            // Send remove comments for remaining actions in oldlist
            foreach (var toReport in oldList.Values)
            {
                ServerUpdateCommand_ActionRemove cmd = new ServerUpdateCommand_ActionRemove();
                cmd.VMClassName = vmcName;
                cmd.Action = toReport.Action.UniqifiedName;
                cmd.ActionRenderPosition = toReport.ActionRenderPosition.ToString();
                if (PassNoiseFilter(cmd))
                    ServerToClientQueue_ManagedAdd(cmd);
            }

            // save new actions lists
            if (_oldActions.ContainsKey(vmcName))
                _oldActions[vmcName] = list;
            else
                _oldActions.Add(vmcName, list);
        }

        /// <summary>
        /// Returns the last list sent for vmcName as a dictionary keyed by uniqified name, skipping
        /// entries without an action; an unknown name gives an empty dictionary. Two entries with
        /// the same uniqified name would make Add throw.
        /// </summary>
        private Dictionary<string, ActionInViewModel> EnsureActionHolderLevel(string vmcName)
        {
            var oldList = new Dictionary<string, ActionInViewModel>();
            if (_oldActions.ContainsKey(vmcName))
            {
                foreach (var item in _oldActions[vmcName])
                {
                    if (item.Action != null)
                        oldList.Add(item.Action.UniqifiedName, item);
                }
            }

            return oldList;
        }
        /// <summary>
        /// Last text sent per command key; lets identical action commands be dropped between pulls.
        /// </summary>
        Dictionary<string, string> _noiseReductionDict = new Dictionary<string, string>();
        /// <summary>
        /// Decides whether a command goes to the queue. Keyless commands pass. An Action command is
        /// compared by its ToString text: enabled Save sent once, the same text on the next pull
        /// dropped, a disabled Save sent again and remembered. An ActionRemove always passes and
        /// forgets the key so the action can be re-added later. Only these two types are passed in
        /// here.
        /// </summary>
        private bool PassNoiseFilter(ServerUpdateCommand x)
        {
            string idkey = x.IdKey();
            if (string.IsNullOrEmpty(idkey))
                return true;
            else
            {
                string value = "";
                if (x is ServerUpdateCommand_Action)
                {
                    value = (x as ServerUpdateCommand_Action).ToString();
                }
                else if (x is ServerUpdateCommand_ActionRemove)
                {
                    if(_noiseReductionDict.ContainsKey(idkey))
                    {
                        _noiseReductionDict.Remove(idkey);
                    }
                    return true;
                }

                string hit;
                if (_noiseReductionDict.TryGetValue(idkey, out hit))
                {
                    if (hit == value)
                        return false;
                    else
                        _noiseReductionDict[idkey] = value;
                }
                else
                    _noiseReductionDict.Add(idkey, value);

                return true;
            }
        }

        /// <summary>
        /// VMClasses whose events are hooked; only events from these are turned into messages.
        /// </summary>
        HashSet<VMClass> _identityMapHookedClasses = new HashSet<VMClass>();
        /// <summary>
        /// Client-visible VMClass id to hooked VMClass; used to resolve ids in client commands and
        /// to mark queued messages for unknown ids as garbage.
        /// </summary>
        Dictionary<string, VMClass> _identityMapHookedDict = new Dictionary<string, VMClass>();

        /// <summary>
        /// Hooked VMClass to the id it had while its object was new; CheckIdentityChangers sends an
        /// IdChange once the id differs.
        /// </summary>
        Dictionary<VMClass, string> _newIdentiesDictionary = new Dictionary<VMClass, string>();

        /// <summary>
        /// Blob members whose image was registered with StreamingAppInstance.AddExpectedImage;
        /// cleared when they are unhooked or the view model is freed.
        /// </summary>
        HashSet<VMNativeTypeAttribute> _expectedImagesToClearOnCleanForFree = new HashSet<VMNativeTypeAttribute>();

        /// <summary>
        /// Starts forwarding changes of vmclass to the client. A VMClass already hooked is left
        /// alone. When another VMClass already holds the same id, a cleaned-up one is replaced and
        /// a live one wins, so this one is not added to the map. New objects are remembered with
        /// the IDWHENNEW baggage for the id change after save.
        /// </summary>
        private void HookChangeEvents(VMClass vmclass)
        {
            lock (_vmclass)
            {
                if (_identityMapHookedClasses.Contains(vmclass))
                    return;
                _identityMapHookedClasses.Add(vmclass);
                var vmclassid = GetVMClassId(vmclass);
                if (_identityMapHookedDict.ContainsKey(vmclassid))
                {
                    var old = _identityMapHookedDict[vmclassid];
                    if (old.IsCleanedForDelete)
                        _identityMapHookedDict.Remove(vmclassid);
                    else
                        return;
                }
                _identityMapHookedDict.Add(vmclassid, vmclass);

                // identity change monitors
                var ecoobj = vmclass.Element as IEcoObject;
                if (ecoobj != null && ecoobj.Sp.GetStateService().IsNew(ecoobj))
                {
                    if (!vmclass.Baggage.ContainsKey("IDWHENNEW"))
                    {
                        vmclass.Baggage.Add("IDWHENNEW", vmclassid);
                        if (!_newIdentiesDictionary.ContainsKey(vmclass))
                            _newIdentiesDictionary.Add(vmclass, vmclassid);
                    }
                }

                // subscribing for changes
                vmclass.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(StreamingViewModel_PropertyChanged);
                foreach (var member in vmclass.AsDictionary.Values)
                {
                    if (member is VMManyAssociation)
                    {
                        (member as VMManyAssociation).CollectionChanged += new NotifyCollectionChangedEventHandler(StreamingViewModel_CollectionChanged);
                    }
                }
            }
        }

        /// <summary>
        /// Tells the client to drop vmclass's references and stops forwarding its changes. Unless
        /// already cleaned up, every single association is sent as "$null$" and every collection as
        /// an empty Reset, then the handlers are removed and registered images released. Either way
        /// it is removed from both hook maps. Errors are rethrown with the last step number in the
        /// message, as in "UnHookChangeEvents_30_...".
        /// </summary>
        private void UnHookChangeEvents(VMClass vmClass, string vmClassId)
        {
            int step=10;
            try
            {
                lock (_vmclass)
                {
                    if (_identityMapHookedClasses.Contains(vmClass))
                    {
                        step = 20;
                        if (vmClass.IsCleanedForDelete)  //already done
                        {
                        }
                        else
                        {
                            var timekeep = Stopwatch.StartNew();
                            // The member list is copied before the loop, and the loop stops with
                            // an exception once it has run more than five minutes.
                            foreach (var VMMemberDescriptor in ((Dictionary<string, VMMemberDescriptor>)vmClass.VMClassDescriptor).Values.ToList())
                            {
                                step = 30;
                                if (VMMemberDescriptor.VMMemberKind == VMMemberKind.SingleAssociation)
                                {
                                    ServerUpdateCommand_UpdateAttribute update = new ServerUpdateCommand_UpdateAttribute();
                                    update.Attribute = VMMemberDescriptor.Name;
                                    update.VMClassId = vmClassId;
                                    update.DataType = "SingleAssociation"; // not true but gives code behind opportunity to treat root special
                                    update.Value = "$null$";
                                    ServerToClientQueue_ManagedAdd(update);
                                }
                                else if (VMMemberDescriptor.VMMemberKind == VMMemberKind.ManyAssociation)
                                {
                                    ServerUpdateCommand_UpdateCollection update = new ServerUpdateCommand_UpdateCollection();
                                    update.VMClassId = vmClassId;
                                    update.Attribute = VMMemberDescriptor.Name;
                                    update.NewValuesStartIndex = 0;
                                    update.OldValuesStartIndex = 0;
                                    update.UpdateType = "Reset";

                                    update.NewValues = new string[0];
                                    ServerToClientQueue_ManagedAdd(update);
                                }
                                if (timekeep.Elapsed.Minutes > 5)
                                    throw new Exception("More than 5 minutes looping members to clean client - something is wrong.");
                            }
                            // Unsubscribe change handlers
                            step = 40;
                            // Removing a newly created delegate works because delegates are equal
                            // when they target the same method on the same instance.
                            vmClass.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(StreamingViewModel_PropertyChanged);
                            foreach (var member in vmClass.AsDictionary.Values.ToList())
                            {
                                step = 50;
                                if (member is VMManyAssociation)
                                {
                                    (member as VMManyAssociation).CollectionChanged -= new NotifyCollectionChangedEventHandler(StreamingViewModel_CollectionChanged);
                                }
                                else if (member is VMNativeTypeAttribute)
                                {
                                    step = 60;
                                    lock (_expectedImagesToClearOnCleanForFree)
                                    {
                                        if(_expectedImagesToClearOnCleanForFree.Contains(member as VMNativeTypeAttribute))
                                        {
                                            _expectedImagesToClearOnCleanForFree.Remove(member as VMNativeTypeAttribute);
                                            StreamingAppInstance.ClearExpectedImages(new HashSet<VMNativeTypeAttribute>() { member as VMNativeTypeAttribute });
                                        }
                                    }
                                }

                                if (timekeep.Elapsed.Minutes > 5)
                                    throw new Exception("More than 5 minutes looping members to unsubscribe - something is wrong.");
                            }
                        }
                        step = 70;
                        _identityMapHookedClasses.Remove(vmClass);
                        step = 80;
                        _identityMapHookedDict.Remove(vmClassId);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("UnHookChangeEvents_" + step.ToString() + "_" + ex.Message);
            }
        }


        /// <summary>
        /// Turns a change of a hooked VMClass collection into an UpdateCollection command carrying
        /// the change type and indices. Added VMClasses are hooked; removed ones are unhooked
        /// except on Move, where the same items remain in the list.
        /// </summary>
        private void StreamingViewModel_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            LockBefore("StreamingViewModel_CollectionChanged");
            lock (_vmclass)
            {
                LockGot("StreamingViewModel_CollectionChanged");
                VMClass senderparent = null;
                if (sender is VMManyAssociation)
                    senderparent = (sender as VMManyAssociation).Owner;

                // Collections whose owning VMClass is not hooked are ignored.
                if (!this._identityMapHookedClasses.Contains(senderparent) || senderparent == null)
                    return;
                ServerUpdateCommand_UpdateCollection update = new ServerUpdateCommand_UpdateCollection();
                update.VMClassId = GetVMClassId(senderparent);
                update.Attribute = (sender as VMManyAssociation).Name;
                update.NewValuesStartIndex = e.NewStartingIndex;
                update.OldValuesStartIndex = e.OldStartingIndex;
                update.UpdateType = e.Action.ToString();

                if (update.UpdateType == "Reset")
                {
                    // Send full listing of collection, or else it will assume everything removed
                    string[] vals = new string[(sender as VMManyAssociation).Count];
                    int j = 0;
                    foreach (var item in (sender as VMManyAssociation))
                    {
                        // Every item of a reset list is hooked, since the client will now
                        // reference all of them.
                        vals[j] = GetVMClassId(item);
                        HookChangeEvents(item);
                        j++;
                    }
                    update.NewValues = vals;
                }
                else
                {
                    if (e.NewItems != null && e.NewItems.Count > 0)
                    {
                        string[] vals = new string[e.NewItems.Count];
                        int i = 0;
                        foreach (VMClass item in e.NewItems)
                        {
                            vals[i] = GetVMClassId(item);
                            HookChangeEvents(item);
                            i++;
                        }
                        update.NewValues = vals;
                    }
                }
                if (e.OldItems != null && e.OldItems.Count > 0)
                {
                    string[] vals = new string[e.OldItems.Count];
                    int j = 0;
                    foreach (VMClass item in e.OldItems)
                    {
                        vals[j] = GetVMClassId(item);

                        if (update.UpdateType != "Move")
                            UnHookChangeEvents(item, vals[j]);

                        j++;
                    }
                    update.OldValues = vals;
                }

                ServerToClientQueue_ManagedAdd(update);
            }
        }

        /// <summary>
        /// Name and time of the last caller about to take the _vmclass lock; compared with
        /// DebugLockGot it shows a caller waiting for the lock.
        /// </summary>
        public string DebugLockBefore => DebugLockBeforeText + " " + DebugLockBeforeTime.ToString();
        string DebugLockBeforeText;
        DateTime DebugLockBeforeTime;

        private void LockBefore(string v)
        {
            DebugLockBeforeText = v;
            DebugLockBeforeTime = DateTime.Now;
        }

        /// <summary>
        /// Name and time of the last caller that obtained the _vmclass lock.
        /// </summary>
        public string DebugLockGot => DebugLockGotText + " " + DebugLockGotTime.ToString();
        string DebugLockGotText;
        DateTime DebugLockGotTime;
        private void LockGot(string v)
        {
            DebugLockGotText = v;
            DebugLockGotTime = DateTime.Now;
        }

        /// <summary>
        /// Forwards a property change of a hooked VMClass as an UpdateAttribute command.
        /// Collections are skipped because their own event reports them. A changed single
        /// association hooks its new target and updates the vCurrent chain around it; native
        /// attributes send their value and type name, and a change to a vCurrent_X variable also
        /// propagates currency for class X.
        /// </summary>
        private void StreamingViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            LockBefore("StreamingViewModel_PropertyChanged");
            lock (_vmclass)
            {
                LockGot("StreamingViewModel_PropertyChanged");

                bool willSendThisMessage = false;
                object sentValue = null;
                string sentDataType = "";
                if (!this._identityMapHookedClasses.Contains(sender as VMClass))
                    return;
                VMClass senderclass = sender as VMClass;
                senderclass.TryGetValue(e.PropertyName, out var member);
                if (senderclass.IsCleanedForDelete)
                    return;
                if (member is VMManyAssociation)
                {
                    return;
                }
                else if (member is VMSingleAssociation)
                {
                    willSendThisMessage = true;
                    VMClass attvmc = (member as VMSingleAssociation).Value;
                    if (attvmc != null)
                    {
                        string id = GetVMClassId(attvmc);
                        // An unowned VMClass already holding the target's id is unhooked and
                        // removed so the newly referenced one takes its place in the map.
                        if (_identityMapHookedDict.ContainsKey(id))
                        {
                            var old = _identityMapHookedDict[id];
                            if (old.OwnedBy == null)
                            {
                                UnHookChangeEvents(old, id);
                                _identityMapHookedDict.Remove(id);
                            }
                        }
                        HookChangeEvents(attvmc);
                        UpdateUpStreamvCurrent(attvmc.ViewModelClass);
                        UpdateDownStreamvCurrents(attvmc.ViewModelClass);
                    }
                    sentValue = attvmc;
                    sentDataType = "SingleAssociation";
                }
                else
                {
                    VMNativeTypeAttribute attrt = member as VMNativeTypeAttribute;
                    if (attrt != null)
                    {
                        willSendThisMessage = true;
                        sentValue = attrt.Value;
                        // Type names sent: "System.String" without a classifier, the class name
                        // for class types, otherwise the CLR type without Nullable, so int?
                        // becomes "Int32".
                        if (attrt.ClassifierOnAttribute == null)
                            sentDataType = "System.String";
                        else if (attrt.ClassifierOnAttribute.ClassifierType == ClassifierType.Class)
                            sentDataType = attrt.ClassifierOnAttribute.Name;
                        else
                            sentDataType = attrt.ClassifierOnAttribute.ObjectType.StripNullable().Name;

                        // Variables named "vCurrent_X" in VM_Variables tie to the VM class X;
                        // downstream currency is always updated, upstream only when the user's own
                        // click set this current.
                        if (senderclass.ViewModelClass.RuntimeName == "VM_Variables" && e.PropertyName.StartsWith("vCurrent_"))
                        {
                            string startingname = e.PropertyName.Replace("vCurrent_", "");
                            if (_vmclass.ViewModelClass.ViewModel.AllViewModelClasses.TryGetValue(startingname, out var vmcOwning))
                            {
                                if(_LastSeenCurrentSetByUser == senderclass )
                                {
                                    UpdateUpStreamvCurrent(vmcOwning);
                                }
                                UpdateDownStreamvCurrents(vmcOwning);
                            }
                        }
                    }
                }
                var update = CreateUpdateAttributeMessage(e.PropertyName, sentValue, sentDataType, senderclass, member);
                if (willSendThisMessage)
                    ServerToClientQueue_ManagedAdd(update);
            }
        }

        /// <summary>
        /// Encodes a new member value for the client. VMClass values become VMClass ids and objects
        /// become external ids, both flagged when the object is new so CheckIdentityChangers can
        /// rewrite them after save. null becomes "$null$", except in non-editable grid picklists,
        /// and simple types use fixed text formats.
        /// </summary>
        private ServerUpdateCommand_UpdateAttribute CreateUpdateAttributeMessage(string propertyName, object newvalue, string dataType, VMClass senderclass, VMAbstractMember sendingmember)
        {
            ServerUpdateCommand_UpdateAttribute update = new ServerUpdateCommand_UpdateAttribute();
            update.Attribute = propertyName;
            update.VMClassId = GetVMClassId(senderclass);
            update.DataType = dataType;
            if (newvalue is VMClass)
            {
                if ((newvalue as VMClass).Element is IEcoObject && _es.GetStateService().IsNew((newvalue as VMClass).Element as IEcoObject))
                    update._ValueIsNewVMClassId = true; // New object created but not saved
                update.Value = GetVMClassId(newvalue as VMClass);
            }
            else if (newvalue == null)
            {
                // "Editable" is compared with "True" ignoring case; a missing tag reads as "".
                if (sendingmember.ViewModelColumn != null && sendingmember.ViewModelColumn.ColumnForPickList != null && sendingmember.ViewModelColumn.ViewModelClass.DisplayAsGrid)
                {
                    bool editable = String.Equals(sendingmember.ViewModelColumn.ViewModelClass.TaggedValues.ValueForTag("Editable", ""), bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
                    if (!editable)
                        update.Value = "";//never sent nulls for these, sent empty string instead. Is a list no use for nulling by the client!
                    else
                        update.Value = "$null$";
                }
                else
                    update.Value = "$null$";
            }
            else if (newvalue is IEcoObject)
            {
                if (_es.GetStateService().IsNew(newvalue as IEcoObject))
                {
                    update._ValueIsNewExternalId = true;
                }
                update.Value = (newvalue as IEcoObject).AsIObject().ExternalId();
                // Non-editable grid picklists show the object's default string instead, with the
                // type sent as "String".
                if (sendingmember.ViewModelColumn != null && sendingmember.ViewModelColumn.ColumnForPickList != null && sendingmember.ViewModelColumn.ViewModelClass.DisplayAsGrid)
                {
                    bool editable = String.Equals(sendingmember.ViewModelColumn.ViewModelClass.TaggedValues.ValueForTag("Editable", ""), bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
                    if (!editable)
                    {
                        update.DataType = "String";
                        update.Value = (newvalue as IEcoObject).AsIObject().DefaultStringRepresentation;
                    }
                }
            }
            else
            {
                IClassifier cme = _vmclass.Sp.GetTypeSystemService().TypeSystem.GetClassifierByType(newvalue.GetType());
                if (cme is ISimpleType)
                {
                    ISimpleType st = cme as ISimpleType;
                    Type tt = st.ObjectType.StripNullable();
                    // DateTime is written as stored, with literal T and Z characters and
                    // milliseconds. TimeSpan is sent as hours, minutes and seconds after the fixed
                    // prefix; the "hh" part is the hours component only, so 1 day 2 hours gives
                    // "02:00:00".
                    if (tt == typeof(DateTime))
                        update.Value = ((DateTime)newvalue).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                    else if (tt == typeof(TimeSpan))
                        update.Value = "1970-01-01T" + ((TimeSpan)newvalue).ToString("hh\\:mm\\:ss") + "Z";
                    else if (tt == typeof(bool))
                        update.Value = (bool)newvalue ? "true" : "false";
                    else if (tt == typeof(byte[]))
                    {
                        string blobType = "Blob";
                        if(sendingmember.ViewModelColumn != null)
                            blobType = sendingmember.ViewModelColumn.TaggedValueLocalAndModelInfo(EcoTaggedValues.BlobType.Tag);
                        // Blob types other than "Image" and "Blob" leave Value unset; a member
                        // without a column is treated as "Blob".
                        if (blobType == "Image" || blobType == "Blob")
                        {


                            string fileName, contentType;
                            GetFileNameAndContentTypeForBlobCol(senderclass, propertyName, out fileName, out contentType);

                            // The bytes are registered with the owner and sent as a
                            // "./GetExpectedImg/" URL with the client message count appended, so
                            // the URL text differs once another client message has been counted.
                            string id = StreamingAppInstance.AddExpectedImage(Identity, senderclass.ThisAsExternalId, propertyName, sendingmember as VMNativeTypeAttribute, contentType);
                            update.Value = "./GetExpectedImg/" + id + "-" + _clientMessageCount.ToString();

                            lock (_expectedImagesToClearOnCleanForFree)
                            {
                                _expectedImagesToClearOnCleanForFree.Add(sendingmember as VMNativeTypeAttribute);
                            }
                        }

                    }
                    else
                        update.Value = Eco.Persistence.DatablockConverter.ConvertValueToString(st, newvalue);
                } else
                {
                    update.Value = newvalue.ToString();
                }                
            }
            return update;
        }

        /// <summary>
        /// Makes the owners of the VMClass shown for viewmodelclass's current object current
        /// themselves. For a row C inside B inside root A, B and then A get their vCurrent set; the
        /// walk stops at a VMClass without an owner. Picklists and non-object currents are skipped.
        /// </summary>
        private void UpdateUpStreamvCurrent(ViewModelClass viewmodelclass)
        {
            if (viewmodelclass.ClassIsPickList)
                return;

            var sourceobj = viewmodelclass.ViewModel.GetOclVariableValueFromName(viewmodelclass.NameOfCurrentVariable_Ocl());
            if(sourceobj is IObject)
            {
                var sourceid=_es.GetExternalIdService().IdForObject(sourceobj as IObject);
                var sourceidandviewmodelname = sourceid+";"+viewmodelclass.RuntimeName;

                if (this._identityMapHookedDict.ContainsKey(sourceidandviewmodelname))
                {
                    for (VMClass vmc = _identityMapHookedDict[sourceidandviewmodelname]; vmc != null && vmc.OwnedBy != null; vmc = vmc.OwnedBy)
                    {
                        vmc.OwnedBy.Update_vCurrent_VariableToThis(false);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after a save. Each hooked VMClass still marked IDWHENNEW whose id has changed loses
        /// the mark and is recorded under its old id; when it is the root, the old root id becomes
        /// VMClassIdPriorToSave and the cached and uniqify ids move to the new one.
        /// </summary>
        private void IdentifyIdentityChangers()
        {
            foreach (var item in _identityMapHookedDict)
            {
                if (item.Value.Baggage.ContainsKey("IDWHENNEW"))
                {
                    if (item.Key != GetVMClassIdNotCached(item.Value))
                    {
                        if (item.Key == _rootVMClassId)
                        {
                            _VMClassIdPriorToSave = _rootVMClassId;
                            _rootVMClassId = GetVMClassIdNotCached(item.Value);
                            VMClassIdInclUniqifyView = _rootVMClassId;
                        }
                        item.Value.Baggage.Remove("IDWHENNEW");
                        if (!_newIdentiesDictionary.ContainsKey(item.Value))
                            _newIdentiesDictionary.Add(item.Value, item.Key);
                    }
                }
            }
        }

        /// <summary>
        /// Announces id changes of formerly new objects during a pull. For each VMClass whose
        /// current id differs from its recorded id, an IdChange is queued, the hook map rekeyed,
        /// and queued commands rewritten to the new id. Cleaned-up VMClasses and ones still marked
        /// with a different IDWHENNEW value are skipped for now.
        /// </summary>
        private void CheckIdentityChangers()
        {
            foreach (var change in _newIdentiesDictionary.ToArray())
            {
                if (change.Key.ThisAsExternalId != "$null$" && GetVMClassId(change.Key) != change.Value)
                {
                    if(change.Key.IsCleanedForDelete)
                    {
                        continue;
                    }
                    if (change.Key.Baggage.ContainsKey("IDWHENNEW") && change.Key.Baggage["IDWHENNEW"] != change.Value)
                    {
                        continue;
                    }

                    // send change id key
                    ServerUpdateCommand_IdChange update = new ServerUpdateCommand_IdChange();
                    update.OldVMClassId = change.Value;
                    update.NewVMClassId = GetVMClassId(change.Key);

                    // The external id part is the text before the first ';' of the old id, matched
                    // against attribute values that carried a new object's external id.
                    string oldidpart = change.Value.Split(new char[] { ';' })[0];
                    string newidpart = change.Key.ThisAsExternalId;

                    ServerToClientQueue_ManagedAdd(update);
                    _newIdentiesDictionary.Remove(change.Key);

                    // change id key on any ID for VMClass and remove identities
                    if (_identityMapHookedDict.ContainsKey(change.Value))
                    {
                        var t = _identityMapHookedDict[change.Value];
                        _identityMapHookedDict.Remove(change.Value);
                        if (!_identityMapHookedDict.ContainsKey(update.NewVMClassId))
                            _identityMapHookedDict.Add(update.NewVMClassId, t);
                    }
                    // Unsent commands addressed to the old id are retargeted and their keys
                    // refreshed, so deduplication keeps working with the new id.
                    foreach (var item in _ServerToClientQueue)
                    {
                        if (item is ServerUpdateCommand_HasVMClassId)
                        {
                            ServerUpdateCommand_HasVMClassId toChange = item as ServerUpdateCommand_HasVMClassId;
                            if (toChange.VMClassId == change.Value)
                            {
                                toChange.VMClassId = update.NewVMClassId;
                                toChange.RefreshIdKey();
                            }
                        }
                    }
                    List<ServerUpdateCommand_UpdateAttribute> toMaybeAdd = new List<ServerUpdateCommand_UpdateAttribute>();
                    foreach (var item in _ServerToClientQueue)
                    {
                        if (item is ServerUpdateCommand_UpdateAttribute)
                        {
                            ServerUpdateCommand_UpdateAttribute toChange = item as ServerUpdateCommand_UpdateAttribute;
                            ServerUpdateCommand_UpdateAttribute external = null;
                            bool toAdd = false;
                            // Values that carried the new object's external id are replaced, and
                            // an extra "<attribute>_AsExternalId" update is prepared with the new
                            // external id.
                            if (toChange._ValueIsNewExternalId)
                            {
                                if (toChange.Value == oldidpart)
                                {
                                    toChange._ValueIsNewExternalId = false;
                                    toChange.Value = newidpart;
                                    external = new ServerUpdateCommand_UpdateAttribute();
                                    external.Value = newidpart;
                                    external.Attribute = toChange.Attribute + "_AsExternalId";
                                    external.VMClassId = toChange.VMClassId;
                                    external.DataType = toChange.DataType;
                                    toAdd = true;
                                }
                            }
                            else if (toChange._ValueIsNewVMClassId)
                            {
                                if (toChange.Value == update.OldVMClassId)
                                {
                                    toChange._ValueIsNewVMClassId = false;
                                    toChange.Value = update.NewVMClassId;
                                    toAdd = true;
                                }
                            }
                            if (toAdd)
                            {
                                ServerUpdateCommand_UpdateAttribute m = new ServerUpdateCommand_UpdateAttribute()
                                    {
                                        VMClassId = toChange.VMClassId,
                                        Attribute = toChange.Attribute,
                                        Value = toChange.Value,
                                        DataType = toChange.DataType
                                    };  
                                toMaybeAdd.Add(m);
                                if (external != null)
                                    toMaybeAdd.Add(external);
                            }
                        }
                        if (item is ServerUpdateCommand_UpdateCollection)
                        {
                            ServerUpdateCommand_UpdateCollection toChange = item as ServerUpdateCommand_UpdateCollection;
                            ChangeIdIfInList(toChange.NewValues, change.Value, update.NewVMClassId);
                            ChangeIdIfInList(toChange.OldValues, change.Value, update.NewVMClassId);
                        }
                    }
                    // Fresh copies are queued so the corrected values get new message numbers, and
                    // ManagedAdd drops the rewritten originals with the same key.
                    foreach (var item in toMaybeAdd)
                        ServerToClientQueue_ManagedAdd(item);
                }
            }
        }

        /// <summary>
        /// Replaces every occurrence of oldkey in the array in place; a null array is left alone.
        /// </summary>
        private void ChangeIdIfInList(string[] listToScan, string oldkey, string newkey)
        {
            if (listToScan != null)
            {
                for (int i = 0; i < listToScan.Count(); i++)
                {
                    if (listToScan[i] == oldkey)
                        listToScan[i] = newkey;
                }
            }
        }

       

        private void UpdateDownStreamvCurrents(ViewModelClass viewModelClass)
        {
            viewModelClass.UpdateDownStreamvCurrents();
        }

        /// <summary>
        /// Root id from the cache once set, every other VMClass computed from its current state.
        /// </summary>
        private string GetVMClassId(VMClass vmclass)
        {
            if (vmclass == _vmclass && _rootVMClassId != null)
                return _rootVMClassId;
            return GetVMClassIdNotCached(vmclass);
        }
        /// <summary>
        /// Builds "externalid;descriptorname", with "???" as the name when the VMClass has no
        /// descriptor.
        /// </summary>
        private string GetVMClassIdNotCached(VMClass vmclass)
        {
            return vmclass.ThisAsExternalId + ";" + (vmclass.VMClassDescriptor != null ? vmclass.VMClassDescriptor.Name : "???");
        }

        DateTime _timeForLastCommandExecute = DateTime.Now;
        /// <summary>
        /// Applies one client command under the _vmclass lock on the async thread, inside this view
        /// model's dirty context, within an undo block and followed by undo trimming. Errors are
        /// stored on the owner, traced, logged and rethrown. Afterwards a running-action marker is
        /// set unless the command was a plain attribute update, so the client is told to poll again
        /// quickly.
        /// </summary>
        public void ConsumeClientMessage(ClientCommand cmd)
        {
            _timeForLastCommandExecute = DateTime.Now;
            bool qualifiesForPeriodicCallbackFaster;
            if(cmd is ClientCommand_Update)
            {
                // Among updates, only a change of vCurrent, that is a selection change, gets the
                // faster callback.
                qualifiesForPeriodicCallbackFaster = (cmd as ClientCommand_Update).Attribute == "vCurrent";
            }
            else
                qualifiesForPeriodicCallbackFaster = true;

            _es.GetAsyncSupportService().PerformTaskNowIfInAsyncThread(() =>
            {
                LockBefore("ConsumeClientMessage");
                lock (_vmclass)
                {
                    LockGot("ConsumeClientMessage");
                    // The counter is reported in AppInfo and appended to blob image URLs.
                    _clientMessageCount++;
                    var dirty = _vmclass.Sp.GetDirtyListForContextService();
                    var ctx = dirty.EnterContext(GetIdentityConsiderUserControl());
                    try
                    {
                        try
                        {
                            IUndoService undo = Eco.Services.EcoServiceHelper.GetUndoService(_vmclass.Sp);
                            PrepareUndoBlock(undo);

                            if (cmd is ClientCommand_Update)
                            {
                                var cmd_u = cmd as ClientCommand_Update;
                                HandleClientUpdates(cmd_u);
                            }
                            else if (cmd is ClientCommand_ActionExecute)
                            {
                                GetOwner().LatestKnownViewModel = this;
                                var cmd_a = cmd as ClientCommand_ActionExecute;
                                // "GLOBAL", in any case, addresses the global action bar and
                                // framework actions.
                                if (cmd_a.VMClassName != null && cmd_a.VMClassName.ToUpper() == "GLOBAL")
                                {
                                    HandleGlobalAction(cmd_a.Action);
                                    GetOwner().ActionTrace(this, cmd_a.VMClassName, cmd_a.Action);
                                }
                                else if (cmd_a.VMClassName == "***ROUNDTRIPTHIS")
                                {
                                    string rndtriptext = cmd_a.Action;
                                    var updcmd = new ServerUpdateCommand_Roundtrip();
                                    updcmd.Key = rndtriptext;
                                    updcmd.ClientIdForNavigationVerification = cmd_a.ClientIdForNavigationVerification;
                                    _es.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(() => { ServerToClientQueue_ManagedAdd(updcmd); });
                                }
                                else
                                {
                                    // Other actions run only if the view model says they can
                                    // execute now; new objects they create are added to the seeker
                                    // result afterwards.
                                    if (this._vmclass.ViewModelClass.ViewModel.CanExecuteAction(cmd_a.VMClassName, cmd_a.Action, new SubscriberPair(null, null)))
                                    {
                                        this._clientIdForNavigationVerification = cmd_a.ClientIdForNavigationVerification;
                                        _vmclass.ViewModelClass.ViewModel.ExecuteAction(cmd_a.VMClassName, cmd_a.Action);
                                        GetOwner().ActionTrace(this, cmd_a.VMClassName, cmd_a.Action);
                                        CheckDirtListAfterNewObjectsThatMatchvSeekerResult(dirty);
                                    }
                                }
                            }
                            else if (cmd is ClientCommand_ActionRowClickExecute)
                            {
                                var cmd_a = cmd as ClientCommand_ActionRowClickExecute;
                                this._clientIdForNavigationVerification = cmd_a.ClientIdForNavigationVerification;
                                DoRowClickNavigation(cmd_a);
                            }
                            else if (cmd is ClientCommand_DragDrop)
                            {
                                var cmd_a = cmd as ClientCommand_DragDrop;
                                DoDragDropAction(cmd_a);
                            }
                            else if (cmd is ClientCommand_CloseModal)
                            {
                                var ccl = cmd as ClientCommand_CloseModal;
                                if (ccl.VMClosing != null)
                                {
                                    // Closing any modal unblocks this view model, which resumes
                                    // periodic actions.
                                    ViewModel.BlockedByModal = false;
                                    if (ccl.StartingAction == "_SysDocBatchView_GeneratedAction")
                                    {
                                        // closing batch catcher wnd we should reset syscontex.currentbatchids 
                                        ccl.VMClosing.ViewModel.SysDocBatchViewClosing();
                                    }

                                    // OK transfers the modal's dirty objects into this context and
                                    // runs the opener's after-OK action under its AutoSave
                                    // setting; the batch-document view has no action and always
                                    // counts as autosave.
                                    if (ccl.ClosedWithOk)
                                    {
                                        AbstractActionRuntime xx = null;
                                        bool autoSave = true;
                                        if (ccl.StartingAction == "_SysDocBatchView_GeneratedAction")
                                        {
                                            // always autosave, always no read only mode check
                                        }
                                        else
                                        {
                                            xx = ViewModelDefinitionsInApplication.GetActionsRuntime(_es.GetType()).AllActionsByUniqifiedName[ccl.StartingAction];
                                            autoSave = xx.AutoSave;
                                        }
                                        using (new Eco.Support.PotentialAutoSave(_es, autoSave))
                                        {
                                            HandOverDirtiesFromClosingToThis(ccl.VMClosing);

                                            if (xx != null)
                                            {
                                                var obj = ResolveActionContextForModal(ccl.ActionContextId, xx);
                                                Eco.Actions.Runtime.ActionModalityHelper.CheckAndPerformActionAfterOk(_es, ccl.VMClosing._vmclass.Variables, obj.Element as IEcoObject, xx, _vmclass.Variables);
                                            }
                                        }
                                        // The view's own AutoSave must also be on; then the
                                        // current dirty list is saved, unless there is no current
                                        // context (Guid.Empty) or the list is empty.
                                        if (autoSave && vm_AutoSave)
                                        {
                                            var dlcs = _es.GetDirtyListForContextService();
                                            var dirtid = dlcs.GetCurrentContext();
                                            if (System.Guid.Empty != dirtid)
                                            {
                                                var dirtlist = dlcs.GetContextDirtyList(dirtid);
                                                if (dirtlist != null && dirtlist.Count > 0)
                                                    _es.GetPersistenceService()
                                                        .UpdateDatabaseWithList(dirtlist);
                                            }
                                        }
                                    }
                                    // The modal's changes are discarded unless it closed with OK,
                                    // and the reference to it is dropped.
                                    ccl.VMClosing.CloseButStayInMemoryForFastAccess(!ccl.ClosedWithOk);
                                    ccl.VMClosing = null; // break link to the other class asap
                                }
                            }
                            // Our undo blocks without changes are removed so they do not pile up
                            // between commands.
                            TrimUndoQueue(undo, false); // undoes that have been done is moved to the "Can be undone" list
                        }
                        finally
                        {
                            dirty.LeaveContext(GetIdentityConsiderUserControl());
                        }
                    }
                    catch (Exception ex)
                    {
                        if (_owner.IsAlive)
                        {
                            (_owner.Target as StreamingAppInstance).LastAsyncErrorException = ex;
                            (_owner.Target as StreamingAppInstance).ExceptionTrace(this, ex.GetType().Name, ex.Message);
                        }

                        Common.CentralLogging("ConsumeClientMessage", ex);
                        throw;
                    }
                }
            });

            if (qualifiesForPeriodicCallbackFaster)
            {
                CreateMarkerForRunningAction();
            }
        }

        /// <summary>
        /// Moves every dirty object from the closing view model's context into this one and empties
        /// the closing list; a closing view with no list moves nothing.
        /// </summary>
        private void HandOverDirtiesFromClosingToThis(StreamingViewModel vMClosing)
        {
            var dirtyClosing = _es.GetDirtyListForContextService().GetContextDirtyList(vMClosing.Identity);
            var dirtyThis = _es.GetDirtyListForContextService().GetContextDirtyList(GetIdentityConsiderUserControl()); 
            if (dirtyClosing != null)
            {
                foreach(IObject o in dirtyClosing)
                {
                    dirtyThis.Add(o);
                }
                dirtyClosing.Clear();
            }
        }

        /// <summary>
        /// Markers of work still waiting on the async support service; while any exist the pull
        /// suggests an immediate callback.
        /// </summary>
        HashSet<Guid> _markersForActionsRunning = new HashSet<Guid>();

        /// <summary>
        /// Adds a marker and queues a task that removes it and asks for one more fast pull, so
        /// messages produced by earlier queued work are fetched promptly.
        /// </summary>
        public void CreateMarkerForRunningAction()
        {
            Guid marker = Guid.NewGuid();
            lock (_markersForActionsRunning) _markersForActionsRunning.Add(marker);
            _es.GetAsyncSupportService().PerformTaskAsync(
                () =>
                {
                    lock (_markersForActionsRunning) _markersForActionsRunning.Remove(marker);

                    // we are done with all actions running
                    // fetch all messages then to be as quick as possible
                    this._DoOneLastFastPassToGetTheRest = true;
                });
        }

        /// <summary>
        /// Writes a client value into a hooked VMClass member. Unknown ids or attributes,
        /// non-native members and read-only or static members are ignored. Object values are
        /// resolved from external ids, "$null$" becomes null for nullable types, and DateTime and
        /// TimeSpan are parsed and converted to UTC. Conversion errors are swallowed, leaving the
        /// old value.
        /// </summary>
        private void HandleClientUpdates(ClientCommand_Update cmd_u)
        {
            if (_identityMapHookedDict.ContainsKey(cmd_u.VMClassId))
            {
                VMClass cv = _identityMapHookedDict[cmd_u.VMClassId];
                VMAbstractMember vm;
                if (!cv.AsDictionary.TryGetValue(cmd_u.Attribute, out vm))
                {
                    return;
                }

                if (!(vm is VMNativeTypeBase))
                    return;
                if ((vm as VMNativeTypeBase).ReadOnlyOrStatic())
                    return; //input argument ooutside Turnkees will not be sent either

                using (new Eco.Support.PotentialAutoSave(_es, vm_AutoSave))
                {
                    IClassifier cme = (vm as VMNativeTypeBase).ClassifierOnAttribute;
                    if (cme is IClass)
                    {
                        IEcoObject io = null;
                        if (cmd_u.Value != "$null$")
                            io = _vmclass.Sp.GetExternalIdService().ObjectForId(cmd_u.Value);
                        (vm as VMNativeTypeAttribute).Value = io;
                    }
                    else
                    {
                        bool isNullable = Eco.Support.TypeSupport.IsNullable(cme.ObjectType);
                        Type typeToConvert = Eco.Support.TypeSupport.StripNullable(cme.ObjectType);// our Eco not handling null very gracefully especially when asking some other properties
                        // For a non-nullable string, "$null$" or null becomes "".
                        if(!isNullable && (cmd_u.Value=="$null$" || cmd_u.Value==null) && cme.ObjectType==typeof(string))
                            cmd_u.Value = ""; // empty strings and null cannot be mixed, we will silently fix it here
                        if (cmd_u.Value == "$null$" && isNullable)
                        {
                            (vm as VMNativeTypeAttribute).Value = null;
                        }
                        else
                        {
                            try
                            {
                                if (typeToConvert == typeof(DateTime))
                                {
                                    // A non-nullable DateTime cleared by the client gets
                                    // DateTime.MinValue; nullable ones were nulled above.
                                    if (cmd_u.Value == "$null$")
                                        (vm as VMNativeTypeAttribute).Value = DateTime.MinValue;
                                    else
                                    {
                                        try
                                        {
                                            (vm as VMNativeTypeAttribute).Value = Convert.ToDateTime(cmd_u.Value).ToUniversalTime();
                                        }
                                        catch
                                        {
                                            //if there is a parsing error the value is left earlier..
                                        }
                                    }
                                }
                                else if (typeToConvert == typeof(TimeSpan))
                                {
                                    if (cmd_u.Value == "$null$")
                                        (vm as VMNativeTypeAttribute).Value = TimeSpan.MinValue;
                                    else
                                    {
                                        try
                                        {
                                            // TimeSpan values arrive as date-time text; only the
                                            // time of day after UTC conversion is kept.
                                            DateTime dt = Convert.ToDateTime(cmd_u.Value);
                                            dt = dt.ToUniversalTime();
                                            (vm as VMNativeTypeAttribute).Value = dt.TimeOfDay;
                                        }
                                        catch
                                        {
                                            //if there is a parsing error the value is left earlier..
                                        }
                                    }
                                }
                                else if (typeToConvert == typeof(DynamicEnumString))
                                {
                                    (vm as VMNativeTypeAttribute).Value = new DynamicEnumString(cmd_u.Value);
                                }
                                else
                                {
                                    // A vCurrent set to "true" is recorded as the user's own
                                    // selection only when it was false before, so repeated "true"
                                    // messages do not move the record.
                                    if (((VMAbstractMember)(vm as VMNativeTypeAttribute)).Name == "vCurrent" && cmd_u.Value == "true")
                                    {
                                        if(!(bool)((VMNativeTypeAttribute)vm).Value)// only catch actual transition to true
                                            _LastSeenCurrentSetByUser = ((VMNativeTypeAttribute)vm).Owner;
                                    }
                                    (vm as VMNativeTypeAttribute).Value = Eco.Persistence.DatablockConverter.ConvertValueFromString(typeToConvert, cmd_u.Value);

                                    // A sidebar state change from the client is also stored for
                                    // the user and shared with other views.
                                    if(vm.Name== "__UserSidebarShowMemory")
                                    {
                                        HandleApplyOf__UserSidebarShowMemoryChangeFromClient();
                                    }
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the sidebar state by evaluating SysSingleton.oclSingleton.SetLeftMenuShow with
        /// this view model's name under forced autosave, then lets the owner pass the change to its
        /// other view models; failures are logged.
        /// </summary>
        private void HandleApplyOf__UserSidebarShowMemoryChangeFromClient()
        {
            if(OpenController_Base.HasSetAndGetLeftMenuShow)
            {
                using (new Eco.Support.PotentialAutoSave(_es, true))
                {
                    try
                    {
                        _es.GetActionLanguageService().Evaluate(null, "SysSingleton.oclSingleton.SetLeftMenuShow(__UserSidebarShowMemory,'" + ViewModel.Name + "')", _vmclass.Variables);

                        GetOwner().PossibleChangeOfUserSidebarShowFromThis(this);
                    }
                    catch (Exception ex)
                    {
                        Common.CentralLogging("SysSingleton.oclSingleton.SetLeftMenuShow failed with error, check wiki: " + ex.Message);
                    }
                }
            }
                

        }

        /// <summary>
        /// Starts a new undo block named after this identity when no transaction is open and the
        /// top block already holds changes, so each client command's edits can be undone separately
        /// and IsOurBlock recognizes the block.
        /// </summary>
        private void PrepareUndoBlock(IUndoService undo)
        {
            //start undo block if needed
            if (!undo.IsInTransaction && undo.UndoList.TopBlock!= null && undo.UndoList.TopBlock.ContainsChanges)
            {
                undo.StartUndoBlock(undo.GetUniqueBlockName("propertychanges_" + GetIdentityConsiderUserControl().ToString()));
            }
        }

        /// <summary>
        /// Runs a row-click action on the hooked VMClass of the clicked row: the first class action
        /// whose resolved uniqified name matches is force-enabled, the row is made current and the
        /// action executed. Unknown ids or action names do nothing.
        /// </summary>
        private void DoRowClickNavigation(ClientCommand_ActionRowClickExecute cmd_a)
        {
            if (_identityMapHookedDict.TryGetValue(cmd_a.VMClassId, out var vmc))
            {
                foreach (var action in vmc.ViewModelClass.Actions)
                {
                    if (action.Action != null && action.Action.ResolvedAction().UniqifiedName == cmd_a.Action)
                    {
                        action.Enable = true;
                        vmc.Update_vCurrent_VariableToThis();
                        _vmclass.ViewModelClass.ViewModel.ExecuteAction(vmc.ViewModelClass.RuntimeName, cmd_a.Action);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Handles a drop. Source and Target are "id;classname" strings. With a two-part target,
        /// the object with that id becomes the target class's current; "$null$" leaves it. Then the
        /// source id is dropped on that class. For target "X;Orders" and source "Y;Lines", Orders'
        /// current becomes X and "Y" is dropped on Orders. A target without ';' is taken as the
        /// class name.
        /// </summary>
        private void DoDragDropAction(ClientCommand_DragDrop cmd_a)
        {
            var sourceToken = cmd_a.Source.Split(new char[] { ';' });
            var targetToken = cmd_a.Target.Split(new char[] { ';' });
            var viewmodel_ = this._vmclass.ViewModelClass.ViewModel;
            string targetVinT = cmd_a.Target;
            if (targetToken.Length == 2)
            {
                targetVinT = targetToken[1];
                var idofdropped = targetToken[0];
                if (idofdropped != "$null$")
                {
                    var objdropped = this._vmclass.Sp.GetExternalIdService().ObjectForId(idofdropped);
                    if (viewmodel_.AllViewModelClasses.ContainsKey(targetVinT))
                    {
                        viewmodel_.SetOclVariableValueFromName(viewmodel_.AllViewModelClasses[targetVinT].NameOfCurrentVariable_Ocl(), objdropped);
                    }
                }
            }
            var sourcethings = sourceToken[0];
            if (viewmodel_.AllViewModelClasses.ContainsKey(targetVinT))
            {
                string[] sources = new string[] { sourcethings };
                viewmodel_.DragDropActionActOnListOfExternalIds(sources, true, viewmodel_.AllViewModelClasses[targetVinT]);
            }
        }

        /// <summary>
        /// Releases this view model: frees subscribers, discards unsaved changes, unhooks and frees
        /// every hooked VMClass, removes itself from the owner, empties queued commands and
        /// releases expected images. Afterwards the page-length subscriber is null.
        /// </summary>
        public void CleanForFree()
        {
            _subsForConstraints?.CleanForFree();
            _eventSubscriberToCheckIfPageLengthChanges.CleanForFree();
            _eventSubscriberToCheckIfPageLengthChanges = null;
            CancelChanges();
            lock (this._vmclass)
            {
                if (_vmclass.ViewModelClass != null)
                {
                    _vmclass.ViewModelClass.ViewModel.OnViewModelActionExecute -= new EventHandler<Eco.ViewModel.Runtime.OnViewModelActionExecuteEventArgs>(ViewModel_OnViewModelActionExecute);
                    // Copied to an array because UnHookChangeEvents removes entries from the set
                    // during the loop.
                    VMClass[] stillhooked = _identityMapHookedClasses.ToArray();
                    foreach (VMClass vmClass in stillhooked)
                    {
                        UnHookChangeEvents(vmClass, GetVMClassId(vmClass));
                        vmClass.CleanForFree(false);
                    }
                }
                var owner = GetOwner();
                if (owner != null)
                    owner.CloseAndRemove(this);

                for (int i = 0; i < this._ServerToClientQueue.Count; i++)
                {
                    var item = this._ServerToClientQueue[i];
                    if (item is ServerUpdateCommand_UpdateAttribute)
                    {
                        (item as ServerUpdateCommand_UpdateAttribute).VMClassId = null;
                        (item as ServerUpdateCommand_UpdateAttribute).Attribute = null;
                        (item as ServerUpdateCommand_UpdateAttribute).Value = null;
                    }
                    if (item is ServerUpdateCommand_UpdateCollection)
                    {
                        (item as ServerUpdateCommand_UpdateCollection).Attribute = null;
                        (item as ServerUpdateCommand_UpdateCollection).VMClassId = null;
                        (item as ServerUpdateCommand_UpdateCollection).NewValues = null;
                        (item as ServerUpdateCommand_UpdateCollection).OldValues = null;
                    }
                }
                this._ServerToClientQueue.Clear();

                lock (_expectedImagesToClearOnCleanForFree)
                {
                    StreamingAppInstance.ClearExpectedImages(_expectedImagesToClearOnCleanForFree);
                }
            }
        }

        /// <summary>
        /// Discards changes only when asked; the instance stays registered for later reuse.
        /// </summary>
        public void CloseButStayInMemoryForFastAccess(bool cancelChanges)
        {
            if (cancelChanges)
                CancelChanges();
        }

        public StreamingAppInstance GetOwner()
        {
            if (_owner != null && _owner.IsAlive && _owner.Target is StreamingAppInstance)
                return _owner.Target as StreamingAppInstance;
            else return null;
        }

        /// <summary>
        /// A save can turn new objects into saved ones with new ids; the changed ids are recorded
        /// here and announced on the next pull.
        /// </summary>
        private void ViewModel_OnContextSaved(object sender, EventArgs e)
        {
            IdentifyIdentityChangers();
        }

        /// <summary>
        /// Runs a global action chosen by the client. Built-in actions match on model name;
        /// seek-more actions go to SeekMoreHelper. Any other name is looked up among the model's
        /// global actions by runtime or uniqified name and navigates only when enabled; unknown
        /// names are logged.
        /// </summary>
        private void HandleGlobalAction(string action)
        {
            if (_saveAction != null && action == _saveAction.ModelName)
            {
                _vmclass.ViewModelClass.ViewModel.SaveContextBasedOnInstanceIdentity();
            }
            else if (_saveActionAndKeepOpen != null && action == _saveActionAndKeepOpen.ModelName)
            {
                 _vmclass.ViewModelClass.ViewModel.SaveContextBasedOnInstanceIdentity(true);
            }
            else if (_cancelAction != null && action == _cancelAction.ModelName)
            {
                CancelChanges();
            }
            else if (_undoAction != null && action == _undoAction.ModelName)
            {
                Undo();
            }
            else if (_redoAction != null && action == _redoAction.ModelName)
            {
                Redo();
            }
            else if (_ReadOnlyModeUnlockAction != null && action == _ReadOnlyModeUnlockAction.ModelName)
            {
                ViewModel.SetReadOnlyModeIfExists(false);
            }
            else if (_ReadOnlyModeLockAction != null && action == _ReadOnlyModeLockAction.ModelName)
            {
                // Locking discards unsaved changes before read-only mode is turned back on.
                CancelChanges();
                ViewModel.SetReadOnlyModeIfExists(true);
            }
            else if (_shareAction_SysViewStateCookie != null && action == _shareAction_SysViewStateCookie.Name)
            {
                // Sharing saves a view-state cookie and places a "DWV" link with the view, root id
                // and cookie id into vClipbookData for the client to copy.
                var cookie= this.ViewModel.CreateSysViewStateCookie();
                var list = _es.GetVariableFactoryService().CreateUntypedObjectList();
                list.Add(cookie);
                ViewModel.TransactionSafeSave(_es, list, 
                    () =>
                    {
                    }
                    );

                string view = ((IFeatured)cookie).Properties["View"].GetValue<string>();
                string rootid = ((IFeatured)cookie).Properties["RootId"].GetValue<string>();

                string urltocookie = Common.GetApplicationServerUrl() + "DWV?v=" + view + "&i=" + rootid + "&vVState=" + cookie.ExternalIdWithClassName();
                ViewModel.SetOclVariableValueFromName("vClipbookData", urltocookie);
            }
            else if (Eco.MVC.SeekMoreHelper.IsSeekMoreAction(action))
            {
                Eco.MVC.SeekMoreHelper.HandleSeekMoreAction(this._vmclass, action);
            }
            else //GLOBAL ACTION FROM GRID OR ELSE
            {
                var gaSer = Eco.Services.EcoServiceHelper.GetEcoService<IGlobalActionAndAccessGroupService>(_esWrapper.EcoSpace);
                var allGlobals = ViewModelDefinitionsInApplication.GetActionsRuntime(_esWrapper.EcoSpace.GetType()).GlobalActions;
                foreach (var item in allGlobals)
                {
                    if (item.RuntimeName == action || item.UniqifiedName == action)
                    {
                        var targetres = gaSer.GetGlobalActionRuntimeResultMemory(item);
                        if (targetres.IsEnabled)
                        {
                            Redirect(item.BringUpViewModel_RuntimeName, null, this._clientIdForNavigationVerification, item.ViewModelIsModal, item.ViewModelIsPopUp, item.UniqifiedName);
                        }
                        // The first matching global action ends the search whether or not it was
                        // enabled.
                        return;
                    }
                }
                Common.CentralLogging("GLOBAL ACTION UnHandled - no such target : " + action);
            }
        }

        /// <summary>
        /// Queues a navigate command with the special view "***BackwardsNav" to send the client
        /// back.
        /// </summary>
        private void BackwardsToPrevView()
        {
            ServerUpdateCommand_Navigate red = new ServerUpdateCommand_Navigate();
            red.ClientIdForNavigationVerification = this._clientIdForNavigationVerification;
            red.View = "***BackwardsNav";
            ServerToClientQueue_ManagedAdd(red);
        }

        /// <summary>
        /// Redoes the newest of this identity's redo blocks that has changes and can be redone;
        /// does nothing otherwise.
        /// </summary>
        private void Redo()
        {
            IUndoService undo = _es.GetEcoService<IUndoService>();
            var topblockOrNull = ReturnTopREDOBlockWithChangesThatIsOurs(undo);
            if (topblockOrNull != null)
                undo.RedoBlock(topblockOrNull.Name);
        }

        /// <summary>
        /// Undoes the newest of this identity's undo blocks that has changes and can be undone;
        /// does nothing otherwise.
        /// </summary>
        private void Undo()
        {
            IUndoService undo = _es.GetEcoService<IUndoService>();
            var topblockOrNull = ReturnTopBlockWithChangesThatIsOurs(undo);
            if (topblockOrNull != null)
                undo.UndoBlock(topblockOrNull.Name);
        }

        /// <summary>
        /// Appended directly, bypassing deduplication, so each close request reaches the client.
        /// </summary>
        private void DoModalCodeCloseIfModal(bool isCloseWithOk)
        {
            _ServerToClientQueue.Add(new ServerUpdateCommand_ModalCodeClose() { IsCloseWithOk = isCloseWithOk });
        }

        /// <summary>
        /// Discards the changes in this view model's own identity context and sets read-only mode,
        /// when the view model has one; then removes all of this identity's undo blocks. With no
        /// dirty list, only the undo blocks are trimmed.
        /// </summary>
        private void CancelChanges()
        {
            if (_vmclass.Sp == null)
                return;
            var dirty = _vmclass.Sp.GetDirtyListForContextService();
            {
                var dirtyList = dirty.GetContextDirtyList(this.Identity);
                if (dirtyList != null)
                {
                    _vmclass.Sp.GetPersistenceService().DiscardChanges(dirtyList);
                    _vmclass?.ViewModelClass?.ViewModel?.SetReadOnlyModeIfExists(true);
                }
                TrimUndoQueue(_vmclass.Sp.GetUndoService(), true); // undoes that have been done is moved to the "Can be undone" list
            }
        }

        /// <summary>
        /// Scans the redo list from newest to oldest for a block of this identity with changes that
        /// can be redone; null when none.
        /// </summary>
        private IUndoBlock ReturnTopREDOBlockWithChangesThatIsOurs(IUndoService us)
        {
            for (int i = us.RedoList.Count - 1; i > -1; i--)
            {
                var block = us.RedoList[i];
                if (IsOurBlock(block) && block.ContainsChanges && us.CanRedoBlock(block.Name))
                {
                    return block;
                }
            }
            return null;
        }

        /// <summary>
        /// Removes this identity's undo blocks, all of them or only those without changes. The loop
        /// runs from the end so removals do not shift blocks not yet visited, and nothing is
        /// removed while a transaction is open.
        /// </summary>
        private void TrimUndoQueue(IUndoService us, bool evenTheOnesWittChanges)
        {
            for (int i = us.UndoList.Count - 1; i > -1; i--)
            {
                if (IsOurBlock(us.UndoList[i]) && (evenTheOnesWittChanges || !us.UndoList[i].ContainsChanges))
                {
                    if (!us.IsInTransaction)
                        us.UndoList.RemoveBlock(us.UndoList[i].Name);
                }
            }
        }

        /// <summary>
        /// A block belongs to this view model when its name contains the identity text, as
        /// PrepareUndoBlock names them.
        /// </summary>
        bool IsOurBlock(IUndoBlock undoBlock)
        {
            if (undoBlock.Name.Contains(GetIdentityConsiderUserControl().ToString()))
                return true;
            else return false;
        }

        /// <summary>
        /// Scans the undo list from newest to oldest for a block of this identity with changes that
        /// can be undone; null when none.
        /// </summary>
        private IUndoBlock ReturnTopBlockWithChangesThatIsOurs(IUndoService us)
        {
            for (int i = us.UndoList.Count - 1; i > -1; i--)
            {
                var block = us.UndoList[i];
                if (IsOurBlock(block) && block.ContainsChanges && us.CanUndoBlock(block.Name))
                {
                    return block;
                }
            }
            return null;
        }


        /// <summary>
        /// Appends cmd after dropping an older unsent command with the same key, so the client
        /// receives only the newest state of each item. Keyless commands are appended as they are.
        /// </summary>
        private void ServerToClientQueue_ManagedAdd(ServerUpdateCommand cmd)
        {
            string idkey = cmd.IdKey();
            if (!string.IsNullOrEmpty(idkey))
            {
                if (cmd is ServerUpdateCommand_UpdateCollection)
                {
                    var ccmd = cmd as ServerUpdateCommand_UpdateCollection;
                    string idkey_withlist = ccmd.IdKey_MatchingAllCmdsForList();
                    bool isremove = ccmd.UpdateType == "Remove";
                    bool isreset = ccmd.UpdateType == "Reset";
                    // A Reset replaces the whole list, so every queued command for that list
                    // becomes garbage; a Remove makes queued attribute updates for the removed
                    // instances garbage.
                    if (isremove || isreset)
                    {
                        for (int i = 0; i < _ServerToClientQueue.Count; i++)
                        {
                            var item = _ServerToClientQueue[i];
                            if (isreset)
                            {
                                //a reset is for a list variable = the content used to be .attribute.vmclassid1.vmclassid2....
                                if (item is ServerUpdateCommand_UpdateCollection)
                                {
                                    if ((item as ServerUpdateCommand_UpdateCollection).IdKey_MatchingAllCmdsForList() == idkey_withlist)
                                    {
                                        item.IsGarbage = true;
                                    }
                                }
                            }
                            else
                            {
                                //Handle the case where a new VMClassid is created and in this create action disconnected form the list and moved to another one
                                //In such a case we will find updates that will try to set the moved-away instance ID into the moved away list which will cause breakage on client.
                                if (item is ServerUpdateCommand_UpdateAttribute)
                                {
                                    foreach (string oldvalueid in ccmd.OldValues)
                                    {
                                        if ((item as ServerUpdateCommand_UpdateAttribute).VMClassId == oldvalueid)
                                        {
                                            item.IsGarbage = true;
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
                List<int> toRemove = new List<int>();
                // Removes the first live command with the same key plus any garbage or null
                // entries met before it; entries after that match stay. With a garbage entry at 0
                // and a match at 1, both go.
                for (int i = 0; i < _ServerToClientQueue.Count; i++)
                {
                    var x = _ServerToClientQueue[i];
                    if (x != null && x.IdKey() == idkey && (!(x.IsGarbage )))
                    {
                        x.IsGarbage = true;
                        toRemove.Add(i);
                        break; // only one will be removed
                    }
                    else if (x == null || x.IsGarbage )
                        toRemove.Add(i);
                }
                lock (_vmclass)
                {
                    // Removing from the highest index down keeps the remaining indices valid.
                    for (int i = toRemove.Count - 1; i >= 0; i--)
                        _ServerToClientQueue.RemoveAt(toRemove[i]);
                }
            }
            _ServerToClientQueue.Add(cmd);
        }

        string _lastknownHeader = null;
        /// <summary>
        /// Sends the window title as "_ViewModelPresentation" on the root when it changes. The
        /// title is the view model's Presentation tag, else the model name, plus ": " and the
        /// root's default string when that differs from its ToString, and " DELETED" for a deleted
        /// root.
        /// </summary>
        private void EnsureHeaderInfo()
        {
            string headername = _vmclass.ViewModelClass.ModelName;
            if (_vmclass.ViewModelClass.ViewModel != null)
            {
                var presTag = _vmclass.ViewModelClass.ViewModel.TaggedValues.GetItemByTag(Eco.UmlRt.UmlTaggedValues.EcoTaggedValues.Presentation.Tag);
                if (presTag != null && !string.IsNullOrEmpty(presTag.Value))
                    headername = presTag.Value;
            }
            if(!(_vmclass.Content == null) && !(_vmclass.Content.AsObject == null) && (_vmclass.Content is IObject) &&
                (_vmclass.Content as IObject).DefaultStringRepresentation != (_vmclass.Content as IObject).AsObject.ToString())
            {
                headername += " : " + (_vmclass.Content as IObject).DefaultStringRepresentation;
                if ((_vmclass.Content as IObject).Deleted)
                    headername += " DELETED";
            }

            if (headername != _lastknownHeader)
            {
                _lastknownHeader = headername;
                var update = new ServerUpdateCommand_UpdateAttribute();
                update.Attribute = "_ViewModelPresentation";
                update.VMClassId = GetVMClassId(_vmclass);
                update.DataType = "String";
                update.Value = _lastknownHeader;
                ServerToClientQueue_ManagedAdd(update);
            }
        }

        /// <summary>
        /// Ordered outbound messages; the client asks for those with a message number above its
        /// cursor.
        /// </summary>
        List<ServerUpdateCommand> _ServerToClientQueue;
        public List<ServerUpdateCommand> ServerToClientQueue => _ServerToClientQueue;

        /// <summary>
        /// Queue index of the first message sent on the last pull; reused as the scan start when
        /// the message there is not newer than the client's cursor.
        /// </summary>
        int _lastusedCursorIndexFound;

        /// <summary>
        /// Refreshes root members and queues save-bar, action and constraint messages under the
        /// _vmclass lock. Only when members were dirty are validation messages and the header
        /// recalculated on the async thread, with a flag that keeps a second such task from being
        /// queued. haddirties tells the pull to ask for an immediate callback.
        /// </summary>
        private void EnsureDataAndCommands(out bool haddirties)
        {
            haddirties = false;
            LockBefore("EnsureCommands");
            lock (_vmclass)
            {
                LockGot("EnsureCommands");
                int dirtycount;
                _vmclass.EnsureMembersAreUpToDate(out dirtycount);
                haddirties=dirtycount > 0;

                AddActionUpdatesToQueueForSaveAndUndo();
                EnsureActions_GenerateActionsMessages();
                EnsureConstraints_GenerateDataErrorMessages();
                if (dirtycount > 0)
                {
                    if (!_DataErrorsAlreadyQueued)
                    {
                        _DataErrorsAlreadyQueued = true;
                        _es.GetAsyncSupportService().PerformTaskNowIfInAsyncThread(
                            () =>
                            {
                                _DataErrorsAlreadyQueued = false;
                                EnsureValidationErrors_GenerateDataErrorMessages();
                                EnsureHeaderInfo();
                            });
                    }
                }
            }
        }
        bool _DataErrorsAlreadyQueued = false;

        /// <summary>
        /// Adds at most one report delivery per pull. A general download comes first; otherwise a
        /// requested batch-document view in form view opens as a modal and marks the batch as
        /// showing, while in other display modes a waiting generated report is delivered and the
        /// batch view closed. The download URL carries this identity and a new report id.
        /// </summary>
        private void CheckReportFetch(List<ServerUpdateCommand> result)
        {
            if (_owner.IsAlive && _owner.Target is StreamingAppInstance)
            {
                StreamingAppInstance app = GetOwner();
                if (app.IsThereGeneralDownloadInTheMailbox())
                {
                    var rep = app.HandOverGeneralDownload();
                    ServerUpdateCommand_ReportReadyForDownload cmdr = new ServerUpdateCommand_ReportReadyForDownload();
                    cmdr.ReportId = Guid.NewGuid().ToString();
                    cmdr.DownloadUrl = Common.GetApplicationServerUrl() + "api/GetPendingReport?vmid=" + this.Identity.ToString() + "&id=" + cmdr.ReportId;
                    this._reportspendingdownload.Add(cmdr.ReportId, rep);
                    result.Add(cmdr);
                }
                else if (Eco.ViewModel.Runtime.ViewModel.SysDocBatchPatternUse(_es)
                    && ViewModel.SysDocBatchViewRequestedShowButNotShown())
                {
                    if (ViewModel.DisplayMode == DisplayModeEnum.FormView)
                    {
                        ServerUpdateCommand_Navigate red = new ServerUpdateCommand_Navigate();
                        red.TargetIsInAppAndAngular = true;
                        red.IsModal = true;

                        red.View = "SysDocBatchView";

                        IObject sysdocbatch=ViewModel.SysDocBatchReportCatcherGetActive(_es);
                        red.Id = Eco.ViewModel.Runtime.ViewModel.SysDocBatchReportCatcherGetActive(_es).ExternalId();

                        red.ActionName = "_SysDocBatchView_GeneratedAction";
                        result.Add(red);

                        ((IFeatured)sysdocbatch).Properties["SysDocBatchViewShowing"].SetValue<bool>(true);

                        var rep = app.HandOverGeneratedReport();
                    }
                    else
                    {
                        //ignore if already showing modal...
                        if (app.IsThereGeneratedReportInTheMailbox())
                        {
                            HandOverGeneratedReport(result, app);
                        }
                        ViewModel.SysDocBatchViewClosing();
                    }
                }
                else if (app.IsThereGeneratedReportInTheMailbox())
                {
                    HandOverGeneratedReport(result, app);
                }
            }
        }

        /// <summary>
        /// Takes the owner's generated report, stores it under a new report id and adds a download
        /// command with the matching URL.
        /// </summary>
        private void HandOverGeneratedReport(List<ServerUpdateCommand> result, StreamingAppInstance app)
        {
            var rep = app.HandOverGeneratedReport();
            ServerUpdateCommand_ReportReadyForDownload cmdr = new ServerUpdateCommand_ReportReadyForDownload();
            cmdr.ReportId = Guid.NewGuid().ToString();
            cmdr.DownloadUrl = Common.GetApplicationServerUrl() + "api/GetPendingReport?vmid=" + this.Identity.ToString() + "&id=" + cmdr.ReportId;
            this._reportspendingdownload.Add(cmdr.ReportId, rep);
            result.Add(cmdr);
        }

        /// <summary>
        /// Reports waiting for download by report id, removed by GetPendingReport.
        /// </summary>
        Dictionary<string, OpenDocumentArgs> _reportspendingdownload = new Dictionary<string, OpenDocumentArgs>();

        /// <summary>
        /// Returns the report bytes once and forgets them; an unknown or already fetched id returns
        /// null with a "No such report pending:" message.
        /// </summary>
        public byte[] GetPendingReport(string id, out string filename, out string infoOnFailed)
        {
            if (_reportspendingdownload.ContainsKey(id))
            {
                byte[] result = _reportspendingdownload[id].OpenDocumentData;
                filename = _reportspendingdownload[id].Reportname;
                infoOnFailed = _reportspendingdownload[id].InfoOnFailed;
                this._reportspendingdownload.Remove(id);
                return result;
            }
            else
            {
                filename = "";
                infoOnFailed = "No such report pending:" + id;
                return null;
            }
        }

        /// <summary>
        /// Set on every pull that gets past the initial wait.
        /// </summary>
        public DateTime LastClientContact { get; set; }

        public ViewModel ViewModel => _vmclass.ViewModelClass.ViewModel;

        /// <summary>
        /// When set, the next pull reads the remembered sidebar state before anything else, then
        /// clears the flag.
        /// </summary>
        public bool Refresh__UserSidebarShowMemory_OnNextPull { get; internal set; }

        int _reentrance = 0;

        /// <summary>
        /// Main pull. After waiting briefly when the async service has work, it locks _vmclass,
        /// refreshes data, handles id changes, periodic actions and reports, then adds messages
        /// numbered above cursor, within a 100 ms budget, and always ends with an AppInfo. A cursor
        /// of 0 with a longer queue is a full resync, which prunes one-shot commands first.
        /// </summary>
        public void AddMessangesToListWithHigherMessageNumbers(int cursor, List<ServerUpdateCommand> result, string ClientId)
        {
            if(this.Refresh__UserSidebarShowMemory_OnNextPull)
            {
                SetValueFor__UserSidebarShowMemory();
            }
            this.Refresh__UserSidebarShowMemory_OnNextPull = false;

            int numberOfthingsForGlobalAction = -1;
            var asyncsup = _es.GetAsyncSupportService();
            numberOfthingsForGlobalAction=asyncsup.AsyncTasksTodo.Count;
            if (numberOfthingsForGlobalAction > 0)
            {
                asyncsup.WaitForWorkDoneWithTimeout(300);
            }

            LockBefore("AddMessangesToListWithHigherMessageNumbers");
            lock (_vmclass)
            {
                LockGot("AddMessangesToListWithHigherMessageNumbers");
                // Suggested seconds until the next poll: 8 by default, 68 when a client id is
                // given, and 0 while markers, a last fast pass or pending action updates exist.
                int suggestedCallbackInSecs = 8;
                if (!string.IsNullOrEmpty(ClientId))
                    suggestedCallbackInSecs = 68; // meaning fetch on next async click

                if (_markersForActionsRunning.Count > 0)
                    suggestedCallbackInSecs = 0;
                if (_DoOneLastFastPassToGetTheRest)
                {
                    this._DoOneLastFastPassToGetTheRest = false;
                    suggestedCallbackInSecs = 0;
                }
                if (_listOfVMClassesToUpdateActionsFor.Count > 0)
                    suggestedCallbackInSecs = 0;

                int? numVmsInApp = null;
                int servershighestmno = -1;
                bool willDoMessageToFetchGlobalActionEnablesAndVisilibities = false;

                _reentrance++;
                try
                {
                    // On a full resync, periodic columns are collected again, navigations and
                    // other one-shot commands are pruned, and global action enable and visible
                    // flags are planned.
                    if (cursor == 0 && this._ServerToClientQueue.Count > 1)
                    {
                        HandleSetupOfPeriodicActions();

                        //A strategy is that since we are sending all data anyway, we can remove things sent before.
                        PruneMessagesFromNavigations();
                    
                        willDoMessageToFetchGlobalActionEnablesAndVisilibities = true;
                    }
                    

                    // The pending root id change goes out before any other message.
                    if (_sendThisRootIdChangeMessageOnceIfItExistsFirst != null)
                    {
                        result.Add(_sendThisRootIdChangeMessageOnceIfItExistsFirst);
                        _sendThisRootIdChangeMessageOnceIfItExistsFirst = null;
                    }

                    LastClientContact = DateTime.Now;

                    numberOfthingsForGlobalAction = asyncsup.AsyncTasksTodo.Count; // prefetch at this stage, since we are about to fetch dirty misc stuff on this thread
                    if (numberOfthingsForGlobalAction > 0)
                    {
                        suggestedCallbackInSecs = 0; // check back immediately
                    }

                    // Only do this if no action calculation is running
                    {
                        // The persistence layer is refreshed only when no async task is queued.
                        if (numberOfthingsForGlobalAction == 0)
                        {
                            var ps = _vmclass.Sp.GetPersistenceService();
                            if (ps.SupportsSync)
                            {
                                ps.Refresh(true);
                            }
                        }
                    }

                    CheckIdentityChangers();

                    CheckPeriodicActions();

                    CheckReportFetch(result);

                    {
                        EnsureDataAndCommands(out var haddirties);
                        if (haddirties)
                            suggestedCallbackInSecs = 0;
                    }

                    willDoMessageToFetchGlobalActionEnablesAndVisilibities = GetOwner().DecideIfWeNeedToSendGlobalActionEnableVisibleInfo(willDoMessageToFetchGlobalActionEnablesAndVisilibities, ClientId);

                    int messageCount = 0;
                    bool reachedNumberOrTime = false;

                    int startpoint = 0;
                    if (_lastusedCursorIndexFound > 0 && ServerToClientQueue.Count > _lastusedCursorIndexFound && ServerToClientQueue[_lastusedCursorIndexFound].MNo <= cursor)
                        startpoint = _lastusedCursorIndexFound;
                    // When the newest message is not above the cursor, the client is up to date
                    // and the method returns, with a 0 callback raised to 1; the finally block
                    // still appends AppInfo, with ServersHighestMNo -1 and NumVmsInApp null.
                    if (ServerToClientQueue.Count>0 && ServerToClientQueue[ServerToClientQueue.Count-1].MNo <= cursor)
                    {
                        // cursor already ahead! Cursor is on client and server is in sync
                        _lastusedCursorIndexFound = ServerToClientQueue.Count - 1;
                        if (suggestedCallbackInSecs == 0) 
                            suggestedCallbackInSecs = 1;
                        return; //nothing new for the client
                    }

                    var started = DateTime.Now;
                    for (int i=startpoint; i < ServerToClientQueue.Count; i++)
                    {
                        var m = ServerToClientQueue[i];
                        if (m.MNo > cursor)
                        {
                            if(messageCount==0)
                                _lastusedCursorIndexFound = i;

                            // Messages for ids no longer hooked are counted but not sent.
                            if (CheckMessageForGarbing_ShouldItPass(m))
                                result.Add(m);
                            messageCount++;
                            // After 100 ms of collecting, the rest waits for an immediate next
                            // pull.
                            if(DateTime.Now.Subtract(started).TotalMilliseconds>100)
                            {
                                reachedNumberOrTime = true;
                                break;
                            }
                        }
                    }
                    if (reachedNumberOrTime)
                        suggestedCallbackInSecs = 0;

                    if (asyncsup.AsyncTasksTodo.Count > 0)
                        suggestedCallbackInSecs = 0; // check back immediately

                    var owner = GetOwner();
                    if (owner!=null)
                        numVmsInApp = owner.ViewModels.Count();

                    servershighestmno = GetCurrentCursor();
                }
                finally
                {
                    // Periodic actions can shorten the interval further.
                    suggestedCallbackInSecs = CheckIfPeriodicActionCallsForHigherCallbackRate(suggestedCallbackInSecs);

                    ServerUpdateCommand_AppInfo p = new ServerUpdateCommand_AppInfo()
                    {
                        IsDirty = IsDirty(),
                        ServerQueueLength = _ServerToClientQueue.Count,
                        MessagesReceivedFromClient = _clientMessageCount,
                        SuggestCallbackInSecs = suggestedCallbackInSecs,
                        NumVmsInApp = numVmsInApp,
                        InstanceId = _instanceid,
                        ServersHighestMNo = servershighestmno,
                        ServerStatus = "OK: " + DateTime.Now.ToString("hh:mm:ss.fff"),
                        RootObjectStatus = GetRootObjectStatus(),
                        WindowHeader = GetWindowHeader(),
                        AsyncQueueCount = numberOfthingsForGlobalAction,
                        MarkersForActionsRunning = _markersForActionsRunning.Count,
                        Debugmode= TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfo,
                        ServerAliveAt=DateTime.Now
                    };

                    // The owner's last async error is reported in every AppInfo; the message text
                    // is sent only in debug mode.
                    if (_owner.IsAlive)
                    {
                        var app = _owner.Target as StreamingAppInstance;
                        if (app.LastAsyncErrorException != null)
                        {
                            var ex = app.LastAsyncErrorException;
                            {
                                p.Error = true;
                                if (TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfo)
                                    p.ServerInfoText = ex.Message;
                                else
                                    p.ServerInfoText = "Not in debug mode, please see server log.";
                            }
                        }
                    }



                    // Enable and visible flags of all global actions are sent as parallel arrays,
                    // 1 for true and 0 for false, indexed like the action names.
                    if (willDoMessageToFetchGlobalActionEnablesAndVisilibities)
                    {
                        var gaSer = Eco.Services.EcoServiceHelper.GetEcoService<IGlobalActionAndAccessGroupService>(_es);
                        var allGlobals = ViewModelDefinitionsInApplication.GetActionsRuntime(_es.GetType()).GlobalActions;
                        p.GlobalActionEorVName = new string[allGlobals.Count];
                        p.GlobalActionEorVEnable = new int[allGlobals.Count];
                        p.GlobalActionEorVVisible = new int[allGlobals.Count];
                        int i = 0;
                        foreach (var item in allGlobals)
                        {
                            var targetres = gaSer.GetGlobalActionRuntimeResultMemory(item);
                            p.GlobalActionEorVName[i] = item.UniqifiedName;
                            p.GlobalActionEorVEnable[i] = targetres.IsEnabled ? 1 : 0;
                            p.GlobalActionEorVVisible[i] = targetres.IsVisible ? 1 : 0;
                            i++;
                        }
                    }
                    result.Add(p);
                    _reentrance--;
                }
            }
        }

        /// <summary>
        /// Message number of the newest queued message, or -1 when the queue is empty or its last
        /// entry is null.
        /// </summary>
        public int GetCurrentCursor()
        {
            lock (_vmclass)// so the queue not changes during acccess!
            {
                if (_ServerToClientQueue.Count > 0)
                {
                    var m = _ServerToClientQueue[_ServerToClientQueue.Count - 1];
                    if (m != null)
                        return m.MNo;
                }
                return -1;
            }
        }

        public int GetCurrentQueueLength()
        {
            lock (_vmclass)// so the queue not changes during acccess!
            {
                return _ServerToClientQueue.Count;
            }
        }

        /// <summary>
        /// Lowers the suggested callback to the time until the nearest enabled periodic action is
        /// due. With a suggestion of 8 and 3.4 s left, it returns 3; with 0.2 s left, 1. An overdue
        /// action (-2 s) also gives 1, and this also lifts a suggestion of 0 to 1.
        /// </summary>
        private int CheckIfPeriodicActionCallsForHigherCallbackRate(int suggestedNumberOfSecondsToNextCallback)
        {
            bool anyNeedsFrequentChecks = false;
            var minSpan = TimeSpan.MaxValue;
            foreach (var item in _periodicActionColumns)
            {
                if (item.WasEnabledLastCheck)
                {
                    anyNeedsFrequentChecks = true;
                    TimeSpan remaining = item.Next.Subtract(DateTime.Now);
                    if (remaining < minSpan)
                        minSpan = remaining;
                }
            }
            if (anyNeedsFrequentChecks)
            {
                if(Math.Round(minSpan.TotalSeconds) < suggestedNumberOfSecondsToNextCallback)
                    suggestedNumberOfSecondsToNextCallback = Math.Max(1, (int)Math.Round(minSpan.TotalSeconds));
            }
            return suggestedNumberOfSecondsToNextCallback;
        }
        /// <summary>
        /// Set by a running-action marker's task; the next pull suggests an immediate callback once
        /// and clears it.
        /// </summary>
        bool _DoOneLastFastPassToGetTheRest = false;

        /// <summary>
        /// Commands addressed to a VMClass id that is no longer hooked are marked garbage and
        /// withheld; once garbage, a command stays withheld. Commands without a VMClass id always
        /// pass.
        /// </summary>
        private bool CheckMessageForGarbing_ShouldItPass(ServerUpdateCommand m)
        {
            if (m is ServerUpdateCommand_HasVMClassId)
            {
                if (!(m as ServerUpdateCommand_HasVMClassId).IsGarbage && !_identityMapHookedDict.ContainsKey((m as ServerUpdateCommand_HasVMClassId).VMClassId))
                    (m as ServerUpdateCommand_HasVMClassId).IsGarbage = true;
                return !(m as ServerUpdateCommand_HasVMClassId).IsGarbage;
            }
            else
                return true;
        }

        /// <summary>
        /// Builds the title for AppInfo: the Presentation tag or model name, translated, plus the
        /// root element's default string when it differs from its ToString and " DELETED" for a
        /// deleted root.
        /// </summary>
        private string GetWindowHeader()
        {
            string Header = "";
            if (_vmclass != null && _vmclass.ViewModelClass != null)
            {
                Header = _vmclass.ViewModelClass.ModelName;
                if (_vmclass.ViewModelClass.ViewModel != null)
                {
                    var presTag = _vmclass.ViewModelClass.ViewModel.TaggedValues.GetItemByTag(EcoTaggedValues.Presentation.Tag);
                    if (presTag != null && !string.IsNullOrEmpty(presTag.Value))
                        Header = presTag.Value;
                }

                if (!string.IsNullOrEmpty(Header))
                {
                    Header = _vmclass.ViewModelClass.ViewModel.GetTranslatedText(Header);
                }

                if (_vmclass.Element != null && _vmclass.Element is IObject &&
                    _vmclass.Element.AsObject != null &&
                    (_vmclass.Element as IObject).DefaultStringRepresentation != _vmclass.Element.AsObject.ToString())
                {
                    Header += " : " + (_vmclass.Element as IObject).DefaultStringRepresentation;
                    if ((_vmclass.Element as IObject).Deleted)
                        Header += " DELETED";
                }
            }

            return Header;
        }

        /// <summary>
        /// Reports "isnull", "isdeleted", "isnew" or "isnormal" for the root content; no VMClass or
        /// no content also gives "isnull".
        /// </summary>
        private string GetRootObjectStatus()
        {
            if (_vmclass != null)
            {
                if (_vmclass.Content != null)
                {
                    if (_vmclass.Content.AsObject == null)
                    {
                        return "isnull";
                    }
                    else if (_vmclass.Content is IObject)
                    {
                        IObject io = _vmclass.Content as IObject;
                        if (io.Deleted)
                            return "isdeleted";
                        var stateserv = _es.GetStateService();
                        if (stateserv.IsNew(io))
                        {
                            return "isnew";
                        }
                        else
                        {
                            return "isnormal";
                        }
                    }
                }
            }

            return "isnull";
        }

        /// <summary>
        /// Answers a pull for an unknown view model with a LOSTCONTEXT AppInfo, -1 counters and a
        /// 100-second callback suggestion.
        /// </summary>
        public static void ClientAsksForNonExistingVM(string VMId, List<ServerUpdateCommand> result)
        {
            result.Add(new ServerUpdateCommand_AppInfo()
            {
                            IsDirty = false,
                            ServerQueueLength = -1,
                            MessagesReceivedFromClient = -1,
                            SuggestCallbackInSecs = 100,
                            NumVmsInApp = -1,
                            InstanceId = -1,
                            ServersHighestMNo = -1,
                            ServerStatus = "LOSTCONTEXT",
                            Error = false,
                            LostContext = true,
                            ServerInfoText = "",
                            WindowHeader = "",
                            RootObjectStatus = "",
                            AsyncQueueCount = -1,
                            MarkersForActionsRunning = -1,
                            ServerAliveAt = DateTime.Now
            });

        }

        /// <summary>
        /// Answers a pull that failed on the server with an error AppInfo carrying the exception
        /// message and an 8-second callback suggestion.
        /// </summary>
        public static void ServerSideErrors(string VMId, List<ServerUpdateCommand> result, Exception ex)
        {
            result.Add(new ServerUpdateCommand_AppInfo()
            {
                IsDirty = false,
                ServerQueueLength = -1,
                MessagesReceivedFromClient = -1,
                SuggestCallbackInSecs = 8,
                NumVmsInApp = -1,
                InstanceId = -1,
                ServersHighestMNo = -1,
                ServerStatus = "SERVERSIDEERROR "+ex.Message,
                Error = true,
                LostContext = false,
                ServerInfoText = ex.Message,
                RootObjectStatus = "",
                WindowHeader = "",
                AsyncQueueCount = -1,
                MarkersForActionsRunning = -1,
                ServerAliveAt = DateTime.Now
            });

        }
        /// <summary>
        /// Runs periodic actions that are due, unless a modal blocks this view model. Each due
        /// action is checked on the async thread in this view model's dirty context and runs only
        /// when its current VMClass can execute it and its visible flag in VM_Status is true;
        /// otherwise it is marked disabled. A disabled action keeps its old LastTimeExecuted and is
        /// therefore checked again on every pull.
        /// </summary>
        private void CheckPeriodicActions()
        {
            if (ViewModel.BlockedByModal)
                return;
            foreach (var item in _periodicActionColumns)
            {
                if (item.LastTimeExecuted.Add(item.Periodicity) < DateTime.Now)
                {
                    this._es.GetAsyncSupportService().PerformTaskNowIfInAsyncThread(
                        () =>
                        {
                            var dirty = _vmclass.Sp.GetDirtyListForContextService();
                            var ctx = dirty.EnterContext(GetIdentityConsiderUserControl());
                            try
                            {
                                bool ena = false;
                                var vmVMClass = _vmclass.GetvCurrentVMClassFromViewModelClass(item.Column.ViewModelClass);
                                if (vmVMClass != null)
                                {
                                    ena = vmVMClass.CanExecuteNamedAction(item.Column.RuntimeName);
                                }

                                object value = ((_vmclass["VM_Status"] as VMSingleAssociation).Value.AsDictionary[item.Column.NameOfVisibleColumnInRootHandle()] as VMNativeTypeAttribute).Value;
                                if (value != null && (bool)value&& ena)
                                {
                                    vmVMClass.ExecuteNamedAction(item.Column.RuntimeName);
                                    // With a 5-second periodicity, Next becomes the execution time
                                    // plus 5 s, which also guides the suggested callback.
                                    item.LastTimeExecuted = DateTime.Now;
                                    item.WasEnabledLastCheck = true;
                                    item.Next = item.LastTimeExecuted.Add(item.Periodicity);
                                }
                                else
                                {
                                    item.WasEnabledLastCheck = false;
                                    item.Next = DateTime.MaxValue;
                                }
                            } finally
                            {
                                dirty.LeaveContext(GetIdentityConsiderUserControl());
                            }
                        });
                }
            }
        }
        /// <summary>
        /// Set by AddActionUpdatesToQueueForSaveAndUndo; reported to the client in AppInfo.
        /// </summary>
        bool _isDirty = false;
        private bool IsDirty()
        {
            return _isDirty;
        }

        /// <summary>
        /// Removes navigation, id-change, report and modal-close commands from the queue so a full
        /// resync does not repeat them, then puts the pending root id change back at the head.
        /// </summary>
        public void PruneMessagesFromNavigations()
        {
            LockBefore("PruneMessagesFromNavigations");
            lock (_vmclass)
            {
                LockGot("PruneMessagesFromNavigations");
                for (int i = _ServerToClientQueue.Count - 1; i >= 0; i--)
                {
                    if (_ServerToClientQueue[i] is ServerUpdateCommand_Navigate)
                        _ServerToClientQueue.RemoveAt(i);
                    else if (_ServerToClientQueue[i] is ServerUpdateCommand_IdChange)
                        _ServerToClientQueue.RemoveAt(i);
                    else if (_ServerToClientQueue[i] is ServerUpdateCommand_ReportReadyForDownload)
                        _ServerToClientQueue.RemoveAt(i);
                    else if (_ServerToClientQueue[i] is ServerUpdateCommand_ModalCodeClose)
                        _ServerToClientQueue.RemoveAt(i);
                }


                if (_sendThisRootIdChangeMessageOnceIfItExists != null)
                {
                    _ServerToClientQueue.Insert(0, _sendThisRootIdChangeMessageOnceIfItExists);
                    _sendThisRootIdChangeMessageOnceIfItExists = null;
                }
            }
        }

        int _clientMessageCount = 0;
        /// <summary>
        /// Stores an uploaded file into a blob member of the VMClass with the given id. The stream
        /// is read into memory and rewound before the async task, which writes the bytes and, if
        /// present, a "&lt;attribute&gt;_FileName" or "FileName" member. Target "Class.Attr" uses
        /// "Attr"; an unknown VMClass id makes the dictionary lookup throw.
        /// </summary>
        public void ReceiveUploadedFile(ClientCommand_UploadFile command, Stream fs)
        {
            if (fs.Length > int.MaxValue)
                throw new Exception(String.Format("ReceiveUploadedFile is too large. More than {0} bytes.", int.MaxValue));

            MemoryStream tempStream = new MemoryStream((int)fs.Length);
            fs.CopyTo(tempStream);
            tempStream.Seek(0, SeekOrigin.Begin);//Rewind pls

            _es.GetAsyncSupportService().PerformTaskNowIfInAsyncThread(() =>
            {
                LockBefore("ReceiveUploadedFile");
                lock (_vmclass)
                {
                    LockGot("ReceiveUploadedFile");
                    _clientMessageCount++;
                    var dirty = _vmclass.Sp.GetDirtyListForContextService();
                    var ctx = dirty.EnterContext(GetIdentityConsiderUserControl());
                    try
                    {
                        VMClass m = _identityMapHookedDict[command.VMClassId];
                        if (m != null)
                        {
                            string attribute = command.Target;
                            var spt = command.Target.Split(new char[] { '.' });
                            if(spt.Length>1)
                            {
                                attribute = spt[1];
                            }

                            if(!string.IsNullOrEmpty(attribute))
                            {
                                VMAbstractMember mem = m.AsDictionary[attribute];
                                    if (mem is VMNativeTypeAttribute)
                                        (mem as VMNativeTypeAttribute).Value = new System.IO.BinaryReader(tempStream).ReadBytes((int)tempStream.Length);
                                VMAbstractMember mem2=null;
                                if(m.AsDictionary.ContainsKey(mem.Name + "_FileName"))
                                    mem2 = m.AsDictionary[mem.Name + "_FileName"];
                                else if(m.AsDictionary.ContainsKey("FileName"))
                                    mem2 = m.AsDictionary["FileName"];
                                if (mem2 is VMNativeTypeAttribute)
                                    (mem2 as VMNativeTypeAttribute).Value = command.FileName;
                            }

                        }
                    }
                    finally
                    {
                        dirty.LeaveContext(GetIdentityConsiderUserControl());
                        tempStream.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// Returns the model attribute behind the column of a hooked VMClass, or null when the id,
        /// column or attribute is missing or the member is not native. Only the last dot part of
        /// col is used, so "A.B.C" looks up "C".
        /// </summary>
        public IAttribute GetVMColsAttributeIfAvailable(string vmclassid, string col)
        {
            if (_identityMapHookedDict.ContainsKey(vmclassid))
            {
                var spt = col.Split(new char[] { '.' });
                if (spt.Length > 1)
                    col = spt[spt.Length-1];
                VMClass m = _identityMapHookedDict[vmclassid];
                if (m != null)
                {
                    if (m.AsDictionary.ContainsKey(col))
                    {
                        VMAbstractMember mem = m.AsDictionary[col];
                        if (mem is VMNativeTypeAttribute)
                        {
                            IStructuralFeature sf = (mem as VMNativeTypeAttribute).ViewModelColumn.ModelInfo;
                            if (sf != null && sf is IAttribute)
                            {
                                return sf as IAttribute;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// True only when the column's model attribute has the ExternalBlobStorage tagged value
        /// "true", in any case.
        /// </summary>
        public bool ExternalBlobStorage(string vmclassid, string col)
        {
            var teav=GetVMColsAttributeIfAvailable(vmclassid, col);
            if (teav != null)
            {
                var v = teav.TaggedValues.ValueForTag("ExternalBlobStorage", "false");
                if (v.ToLower() == "true")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads one member of the root VMClass as text: collections as tab-separated data, native
        /// attributes through ToString, anything else "".
        /// </summary>
        public string ReadSingleValue(string attribute)
        {
            string res = "";
            this._es.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(
                () =>
                {
                    if(_identityMapHookedDict.ContainsKey(_rootVMClassId))
                    {
                        var rootAsVMC = _identityMapHookedDict[_rootVMClassId];
                        if(rootAsVMC.AsDictionary.ContainsKey(attribute))
                        {
                            if(rootAsVMC.AsDictionary[attribute] is VMManyAssociation)
                            {
                                res = (rootAsVMC.AsDictionary[attribute] as VMManyAssociation).GetAsTabSeparatedData();
                            }
                            else if(rootAsVMC.AsDictionary[attribute] is VMNativeTypeAttribute)
                            {
                                res = (((rootAsVMC.AsDictionary[attribute]) as VMNativeTypeAttribute)).ToString();
                            }
                        }
                    }
                });
            return res;
        }


        /// <summary>
        /// Treats the stored reference as a UTF-8 file name and opens that file in the blob folder
        /// for reading; the caller owns the returned stream.
        /// </summary>
        public Stream ExternalBlobStorageGetStreamFromStoredRef(string vmclassid, string col, byte[] thereference, string pathToSimpleBlobStorage)
        {
            string a = Encoding.UTF8.GetString(thereference);
            Stream st = new FileStream(GetPathInBlobStorage(pathToSimpleBlobStorage, a), FileMode.Open, FileAccess.Read);
            return st;
        }

        /// <summary>
        /// Resolves fileName inside the blob folder and throws UnauthorizedAccessException when the
        /// normalized path does not start with the folder, compared ignoring case; a name such as
        /// "..\x" resolves outside it and is refused.
        /// </summary>
        private static string GetPathInBlobStorage(string pathToSimpleBlobStorage, string fileName)
        {
            string basePath = Path.GetFullPath(pathToSimpleBlobStorage + Path.DirectorySeparatorChar);
            string fullPath = Path.GetFullPath(pathToSimpleBlobStorage + Path.DirectorySeparatorChar + fileName);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException("Blob reference points outside the blob storage folder.");
            return fullPath;
        }

        /// <summary>
        /// Moves the uploaded file into the blob folder and returns its file name as UTF-8 bytes to
        /// store in the attribute. A new name "Owner.Attr&lt;guid&gt;.blob" is used unless the
        /// current value is under 1000 bytes and decodes to text starting with "Owner.Attr", in
        /// which case that name is reused. An existing file at the target is deleted first. Returns
        /// null without an attribute.
        /// </summary>
        public byte[] ExternalBlobStorageCreateStoredRefAndSaveFileInBlobStorage(string vmclassid, string col, string inputfilename, string pathToSimpleBlobStorage)
        {
            var teav = GetVMColsAttributeIfAvailable(vmclassid, col);
            if (teav != null)
            {
                // existingvalue is a broken utf8 bytearray, useless except the first bit that contains the filename
                string blobFileName = teav.Owner.Name + "." + teav.Name + Guid.NewGuid().ToString() + ".blob";
                string dummyContentType = "";
                var existingvalue = GetVMImage(vmclassid, col, out var dummy, ref dummyContentType);
                if (existingvalue != null && existingvalue.Length < 1000)//new string -> no previous file
                {
                    var existingstring = Encoding.UTF8.GetString(existingvalue);
                    if (existingstring != null && existingstring.StartsWith(teav.Owner.Name + "." + teav.Name))
                    {
                        blobFileName = existingstring; // we can reuse the value since it is unique
                    }
                }
                string outwholepath = GetPathInBlobStorage(pathToSimpleBlobStorage, blobFileName);
                if (File.Exists(outwholepath))
                    File.Delete(outwholepath);
                File.Move(inputfilename,outwholepath);
                return Encoding.UTF8.GetBytes(blobFileName);
            }
            return null;
        }


        /// <summary>
        /// Returns the bytes of a hooked VMClass member along with its file name and content type
        /// from sibling attributes. The caller's content type is replaced only when a non-empty one
        /// is found. Unknown ids or columns give null; a non-byte-array value makes the cast throw.
        /// </summary>
        public byte[] GetVMImage(string vmclassid, string col, out string optionalFileName, ref string optionalContentType)
        {
            byte[] image = null;
            string optionalFileNameCollect = "";
            string optionalContentTypeCollect = "";
            this._es.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(() =>
            {
                if (_identityMapHookedDict.ContainsKey(vmclassid))
                {
                    VMClass m = _identityMapHookedDict[vmclassid];
                    if (m != null)
                    {
                        if (m.AsDictionary.ContainsKey(col))
                        {
                            VMAbstractMember mem = m.AsDictionary[col];
                            if (mem is VMNativeTypeAttribute)
                            {
                                image = (byte[])((mem as VMNativeTypeAttribute)).Value;
                                GetFileNameAndContentTypeForBlobCol(m, col, out optionalFileNameCollect, out optionalContentTypeCollect);
                            }
                        }

                    }
                }
            });

            optionalFileName = optionalFileNameCollect;
            if (!string.IsNullOrEmpty(optionalContentTypeCollect))
                optionalContentType = optionalContentTypeCollect;
            return image;
        }

        /// <summary>
        /// Reads "&lt;col&gt;_FileName" and "&lt;col&gt;_ContentType" from the same VMClass when
        /// they exist and hold strings; otherwise both stay "".
        /// </summary>
        private static void GetFileNameAndContentTypeForBlobCol(VMClass vmc, string col, out string optionalFileName, out string optionalContentType)
        {
            optionalFileName = "";
            optionalContentType = "";

            var filenameAttrName = col + "_FileName";
            if (vmc.AsDictionary.ContainsKey(filenameAttrName))
            {
                var filenameattr = vmc.AsDictionary[filenameAttrName];
                if (filenameattr is VMNativeTypeAttribute)
                {
                    object fileNameAsObject = (filenameattr as VMNativeTypeAttribute).Value;
                    if (fileNameAsObject is String)
                        optionalFileName = ((string)fileNameAsObject);
                }
            }
            var contentTypeAttrName = col + "_ContentType";
            if (vmc.AsDictionary.ContainsKey(contentTypeAttrName))
            {
                var fileTypeAttr = vmc.AsDictionary[contentTypeAttrName];
                if (fileTypeAttr is VMNativeTypeAttribute)
                {
                    object fileTypeAsObject = (fileTypeAttr as VMNativeTypeAttribute).Value;
                    if (fileTypeAsObject is String)
                        optionalContentType = ((string)fileTypeAsObject);
                }
            }
        }

        /// <summary>
        /// Finds the object a modal action works on: for class actions the object with the given
        /// external id, unless "$null$"; for context actions the root element; for any other action
        /// kind null.
        /// </summary>
        public IObject ResolveActionContextForModal(string actionContextId, AbstractActionRuntime action)
        {
            IObject actioncontext = null;

            if (action is ClassActionRuntime)
            {
                if (actionContextId != "$null$")
                    actioncontext = _es.GetExternalIdService().ObjectForId(actionContextId);
            }
            else if (action is ContextActionRuntime)
            {
                actioncontext = _vmclass.Element as IObject; //NOT Content!!
            }

            return actioncontext;
        }

        /// <summary>
        /// Prepares a modal for an action and returns the external id of the object to show,
        /// "$null$" when none. Inside this view model's dirty context it runs the action's execute
        /// expression, then its root object expression, and registers the modal starter and any
        /// on-show expression with the owner under "oid;view".
        /// </summary>
        public string ResolveObjectForShowingModal(string actionContextId, string VMClassName, string Action)
        {
            var action = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.GetActionsRuntime(_es.GetType()).AllActionsByUniqifiedName[Action];

            IObject actioncontext = ResolveActionContextForModal(actionContextId, action);
            IObject toShowInModal = null;

            var dirty = _es.GetDirtyListForContextService();
            var ctx = dirty.EnterContext(GetIdentityConsiderUserControl());
            try
            {
                var currentlydirty = dirty.GetContextDirtyList(GetIdentityConsiderUserControl());
                string exp = action.ExecuteExpression;

                if (!string.IsNullOrEmpty(exp))
                {
                    _es.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(
                        () =>
                        {
                            using (new Eco.Support.PotentialAutoSave(_es, action.AutoSave))
                            {
                                _es.GetActionLanguageService().Evaluate(actioncontext, exp, _vmclass.Variables);
                            }
                        });

                }
                if (!string.IsNullOrEmpty(action.ViewModelRootObjectExpression))
                {
                    _es.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(
                        () =>
                        {
                            using (new Eco.Support.PotentialAutoSave(_es, action.AutoSave))
                            {
                                toShowInModal = _es.GetActionLanguageService().Evaluate(actioncontext, action.ViewModelRootObjectExpression, _vmclass.Variables) as IObject;
                            }
                        });

                }

                string oid;
                if (toShowInModal == null || toShowInModal.IsNull())
                    oid = "$null$";
                else
                    oid = _es.GetExternalIdService().IdForObject(toShowInModal);

                var mvcname = action.BringUpViewModel_RuntimeName;

                var curReadOnlyMode = ViewModel.GetReadOnlyModeIfExists();

                GetOwner().RegisterModalStarterAction(oid, mvcname, Action, curReadOnlyMode, action.ViewModelIsPopUp);

                if (!string.IsNullOrEmpty(action.ViewModelExecuteExpressionOnShow))
                {
                    GetOwner().RegisterActionForOnShowExecution(actioncontext, this, oid + ";"+ mvcname, action, null);
                }
                return oid;
            }
            finally
            {
                dirty.LeaveContext(GetIdentityConsiderUserControl());
            }
        }

        /// <summary>
        /// Runs the on-show action only in the view whose uniqify id matches the registered key,
        /// giving it both this and the starting view model's variables. Objects made dirty by the
        /// root expression are then moved into this view model's dirty list and removed from the
        /// given list.
        /// </summary>
        public void CheckOnShowExpression(IElement objectToPerformActionOn, StreamingViewModel startingsvm, string vmClassIdInclUniqifyView, AbstractActionRuntime a, IObjectList dirtyListAsAResultOfRootExpressionExecute)
        {
            if (VMClassIdInclUniqifyView == vmClassIdInclUniqifyView)
            {
                var dirty = _es.GetDirtyListForContextService();
                if (a != null && !string.IsNullOrEmpty(a.ViewModelExecuteExpressionOnShow))
                {
                    var ctx = dirty.EnterContext(GetIdentityConsiderUserControl());
                    try
                    {
                        _es.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(
                            () =>
                            {
                                Eco.ObjectRepresentation.IExternalVariableList ourivars = null;
                                if (_vmclass != null && _vmclass.ViewModelClass != null && _vmclass.ViewModelClass.ViewModel != null)
                                    ourivars = _vmclass.ViewModelClass.ViewModel.GetIExternalVariableList();
                                using (new Eco.Support.PotentialAutoSave(_es, a.AutoSave))
                                {
                                    Eco.ObjectRepresentation.IExternalVariableList theirivars = null;
                                    if (startingsvm != null)
                                        theirivars = startingsvm._vmclass.ViewModelClass.ViewModel.GetIExternalVariableList();
                                    Eco.Actions.Runtime.ActionOnShowHelper.CheckAndPerformOnShow(_es, a, ourivars, theirivars, objectToPerformActionOn, this._vmclass.Element);
                                }
                            });
                    }
                    finally
                    {
                        dirty.LeaveContext(GetIdentityConsiderUserControl());
                    }
                }
                if (dirtyListAsAResultOfRootExpressionExecute != null && dirtyListAsAResultOfRootExpressionExecute.Count > 0)
                {
                    var ctx = dirty.EnterContext(GetIdentityConsiderUserControl());
                    try
                    {
                        var list = dirty.GetContextDirtyList(GetIdentityConsiderUserControl());
                        foreach(IObjectInstance io in dirtyListAsAResultOfRootExpressionExecute)
                        {
                            list.Add(io);
                        }
                        dirtyListAsAResultOfRootExpressionExecute.Clear();
                    }
                    finally
                    {
                        dirty.LeaveContext(GetIdentityConsiderUserControl());
                    }
                }
            }
        }

        /// <summary>
        /// Applies variables stored in the session, for example by automation. A "vVState" entry
        /// loads a saved view-state cookie and ignores the other entries; otherwise each value is
        /// assigned to the variable of the same name, strings converted to objects by external id
        /// or to simple types, collections skipped. The session values are cleared afterwards in
        /// both cases so they apply once.
        /// </summary>
        public void ConsiderVariablesFromSessionToHonorAutomation(WECPOFVarsForStoringInSessionState varsinsession)
        {
            var ivars = _vmclass.ViewModelClass.ViewModel.GetIExternalVariableList();

            string vStateRef = "";
            foreach (var o in varsinsession.Values)
            {
                if (o.Key == "vVState" && o.Value != null)
                {
                    vStateRef = o.Value.ToString();
                }
            }

            if (!string.IsNullOrEmpty(vStateRef))
            {

                IObject vstatecookieIO = null;

                vstatecookieIO=HandleSysViewStateCookie(ivars,vStateRef,vstatecookieIO);

                varsinsession.Values.Clear();
            }
            else  //Normal 
            {

                foreach (var o in varsinsession.Values)
                {
                    var ivarsee = ivars[o.Key];
                    if (ivarsee != null)
                    {
                        object objToAssign = o.Value;
                        {
                            if (objToAssign is string)
                            {
                                Type type = ivars[o.Key].Element.UmlType.ObjectType;
                                if (typeof(IEcoObject).IsAssignableFrom(type))
                                {
                                    this._esWrapper.EcoSpace.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(
                                        () =>
                                        {
                                            objToAssign = this._esWrapper.EcoSpace.ExternalIds.ObjectForId(objToAssign as string);
                                        });
                                }
                                else
                                    objToAssign = Eco.Persistence.DatablockConverter.ConvertValueFromString(type, objToAssign as string);
                            }
                            var ivar = ivars[o.Key];
                            if(ivar != null && ivar.Element != null)
                            {
                                if (ivar.Element.UmlType == null || ivar.Element.UmlType.ClassifierType != ClassifierType.Collection)
                                    ivar.Element.AsObject = objToAssign;
                            }
                        }
                    }
                }
                varsinsession.Values.Clear();
            }
        }

        /// <summary>
        /// Loads the SysViewStateCookie with the given id and assigns its saved variables. The
        /// cookie is XML with "variable" elements holding name and value, and collections list item
        /// ids in child elements. The root current variables are skipped, empty values leave a
        /// variable unchanged, and any parse or assignment error stops the rest silently, keeping
        /// what was already assigned.
        /// </summary>
        private IObject HandleSysViewStateCookie(IExternalVariableList variablesinVM, string sysViewStateCookieId, IObject sysViewStateCookieIO)
        {
            {
                //get and bring..
                _esWrapper.EcoSpace.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(
                    () =>
                    {
                        sysViewStateCookieIO = _esWrapper.EcoSpace.ExternalIds.ObjectForId(sysViewStateCookieId);
                        if (sysViewStateCookieIO != null)
                        {
                            string cookied = ((IFeatured)sysViewStateCookieIO).Properties["Cookie"].GetValue<string>();
                            if (!string.IsNullOrEmpty(cookied))
                            {
                                try
                                {
                                    XDocument hittheroot = XDocument.Parse(cookied);
                                    if (hittheroot != null && hittheroot.Root != null)
                                    {
                                        foreach (var i in hittheroot.Root.Elements("variable"))
                                        {
                                            IExternalVariable ivar = variablesinVM[i.Attribute("name").Value];
                                            var aValue = i.Attribute("value")?.Value;
                                            if (ivar != null && ivar.Name != "vCurrent_Root" && ivar.Name != ViewModel.RootViewModelClass.NameOfCurrentVariable_Runtime())
                                            {
                                                if (ivar.Element.UmlType.ClassifierType == ClassifierType.Class)
                                                {
                                                    if (!string.IsNullOrEmpty(aValue))
                                                    {
                                                        if (aValue == "$null$")
                                                        {
                                                            ivar.Element.AsObject = null;
                                                        }
                                                        else
                                                        {
                                                            ivar.Element.Assign(_esWrapper.EcoSpace.ExternalIds.ObjectForId(aValue));
                                                        }
                                                    }
                                                }
                                                else if (ivar.Element.UmlType.ClassifierType == ClassifierType.Collection)
                                                {
                                                    if (ivar.Element is IObjectList)
                                                    {
                                                        (ivar.Element as IObjectList).Clear();
                                                        foreach (var item in i.Elements())
                                                        {
                                                            string itemId = item.Attribute("id")?.Value;
                                                            if (!string.IsNullOrEmpty(itemId))
                                                            {
                                                                var assignedo = _esWrapper.EcoSpace.ExternalIds.ObjectForId(itemId);
                                                                (ivar.Element as IObjectList).Add(assignedo);
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if (!string.IsNullOrEmpty(aValue))
                                                        ivar.Element.AsObject = Eco.Persistence.DatablockConverter.ConvertValueFromString(ivar.Element.UmlType.ObjectType, aValue);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    });
            }

            return sysViewStateCookieIO;
        }

        /// <summary>
        /// True when the root VMClass reports invalidated members.
        /// </summary>
        internal bool HasInvalidatedMembers()
        {
            return _vmclass.HasInvalidatedMembers();
        }

        /// <summary>
        /// Passes the pruning request to the constraint subscriber only.
        /// </summary>
        public void PruneResources(bool LowMemoryCondition)
        {
            _subsForConstraints?.PruneResources(LowMemoryCondition);
        }

        /// <summary>
        /// Reports the view model name and message count; nested view model details are included
        /// only while depth is above zero, with depth lowered by one.
        /// </summary>
        public Eco.Services.EcoRuntimeInformation GetRuntimeInformation(IExecutionAndDebug owner, DebugSettingsStack settings, int depth)
        {
            StreamingViewModelRuntimeInformation info = new StreamingViewModelRuntimeInformation();
            info.ViewModelName = this.ViewModel.Name;
            if(depth > 0)
                info.ViewModelRuntimeInformation = this.ViewModel.GetRuntimeInformation(this, settings, depth-1) as ViewModelRuntimeInformation;
            info._clientMessageCount = this._clientMessageCount;
            return info;
        }

        /// <summary>
        /// Controller name shared by all instances.
        /// </summary>
        public static string ControllerName = "Turnkey";
        /// <summary>
        /// Last joined constraint texts sent for the Errors, Infos and Warnings targets; a new
        /// message goes out only when the text differs.
        /// </summary>
        string _lastKnownErrors;
        string _lastKnownInfos;
        string _lastKnownWarnings;
    }
}
