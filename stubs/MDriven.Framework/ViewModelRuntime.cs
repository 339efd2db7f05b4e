// Stand-in for the framework's running view models (Eco.ViewModel.Runtime): a view model over an object space,
// its classes and columns, VMClass trees whose members are the evaluated columns and nestings, variables
// (vCurrent_..., declared ones, selfVM), status, validations, actions with enable expressions, seekers and
// the change notifications (PropertyChanged, CollectionChanged) that EnsureMembersAreUpToDate raises.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Eco.Actions.Runtime;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.Subscription;
using Eco.UmlRt;

namespace Eco.ViewModel.Runtime
{
    public enum DisplayModeEnum { Unknown, MainList, ClearFilters, NewBaobabForm, EditBaobabForm, SelectingForm, EditBaobabFormNoConstraintCheck, Modal, Popup, FormView }
    public enum ActionRenderPositionEnum { Default, GlobalSaveUndoRedoCancelPattern, Toolbar, Context }
    public enum VMMemberKind { NativeType, SingleAssociation, ManyAssociation, AssignedOnCreation }

    public class ViewModelElement
    {
        public ITaggedValueCollection TaggedValues { get; internal set; } = new TaggedValueCollection();
    }

    /// <summary>The action behind an action column; it may stand for a model action.</summary>
    public class ColumnActionRuntime : AbstractActionRuntime
    {
        internal AbstractActionRuntime Referenced;
        public ViewModelColumn Column { get; internal set; }
        public override AbstractActionRuntime ResolvedAction() => Referenced ?? this;
    }

    public class ActionInViewModel
    {
        public ActionInViewModel(AbstractActionRuntime action, bool enable, ActionRenderPositionEnum position)
        {
            Action = action;
            Enable = enable;
            ActionRenderPosition = position;
        }
        public AbstractActionRuntime Action { get; }
        public bool Enable { get; set; }
        public ActionRenderPositionEnum ActionRenderPosition { get; }
        public string PresentationWithContext { get; set; }
        public string PresentationOfTarget { get; set; }
    }

    public class ViewModelColumn : ViewModelElement
    {
        internal ColumnDef Def;
        public ViewModelColumn() { }
        public string Name { get; internal set; }
        public string RuntimeName => Name;
        public ViewModelClass ViewModelClass { get; internal set; }
        public ViewModelClass OwningDisplayClass => ViewModelClass;
        public ViewModel ViewModel => ViewModelClass?.ViewModel;
        public string Expression { get; internal set; } = "";
        public string PresentationString { get; internal set; }
        public int PresentationStringColSpan => 1;
        public int ColSpan { get; internal set; } = 1;
        public int RowSpan { get; internal set; } = 1;
        public int ColSpanWhenInGrid => ColSpan;
        public int XPos { get; internal set; }
        public int YPos { get; internal set; }
        public bool ContentOverride { get; internal set; }
        public bool IsGroupBox { get; internal set; }
        public string Identity => ViewModelClass?.RuntimeName + "." + Name;
        public string IncludeInGroupBox_Id { get; internal set; }
        public bool IsAction { get; internal set; }
        public bool IsStatic { get; internal set; }
        public ViewModelClass DetailAssociation { get; internal set; }
        public ViewModelColumn ColumnForPickList { get; internal set; }
        public ViewModelColumn PickListForColumn { get; internal set; }
        public bool ColumnUsedForPickList => PickListForColumn != null;
        public string StyleRef { get; internal set; } = "";
        public string StyleDesign => TaggedValues.ValueForTag("StyleDesign", "");
        public Dictionary<string, object> SpawnedArtifacts { get; } = new Dictionary<string, object>();
        public IStructuralFeature ModelInfo { get; internal set; }
        public int ActionPeriodicityMillisec { get; internal set; }
        public ColumnActionRuntime Action { get; internal set; }
        public bool IsDropAction { get; internal set; }

        public ViewModelColumn GetActionRenderedBy() => null;
        public ViewModelColumn GetRendersAction() => null;
        public bool HasDisplayPosition(bool dummy) => XPos > 0 || YPos > 0;
        public bool IsSeekAction() => Def?.IsSeekAction ?? false;
        public string NameOfVisibleColumnInRootHandle() => ViewModelClass.RuntimeName + "_" + Name + "_Visible";
        public string NameOfEnableColumnInRootHandle() => ViewModelClass.RuntimeName + "_" + Name + "_Enabled";

        public string TaggedValueLocalAndModelInfo(string tag)
        {
            var local = TaggedValues.GetItemByTag(tag);
            if (local != null) return local.Value;
            return ModelInfo?.TaggedValues.ValueForTag(tag, "") ?? "";
        }

        /// <summary>The column's value type without Nullable, from the model member it shows.</summary>
        public Type GetNonNullableResultType()
        {
            var t = ModelInfo?.Type_?.ObjectType;
            if (t == null)
            {
                var typeTag = TaggedValues.ValueForTag("Type", null);
                t = typeTag == null ? null : (ViewModel?.EcoSpace?.TypeSystem.GetClassifierByName(typeTag) as IClassifier)?.ObjectType;
            }
            return Eco.Support.TypeSupport.StripNullable(t);
        }
    }

    public class ViewModelClass : ViewModelElement
    {
        internal ClassDef Def;
        internal VMClassDescriptor Descriptor;
        public string Name { get; internal set; }
        public string RuntimeName => Name;
        public string ModelName => Name;
        public ViewModel ViewModel { get; internal set; }
        public IClass IClass { get; internal set; }
        public List<ViewModelColumn> Columns { get; } = new List<ViewModelColumn>();
        public ViewModelColumn RootColumn { get; internal set; }
        public bool IsAdmin { get; internal set; }
        public bool DisplayAsGrid { get; internal set; }
        public bool AlwaysShowActions { get; internal set; }
        public bool UsedForSeekerColumns => false;
        public bool ClassIsPickList { get; internal set; }
        public object CurrencyHandle { get; set; }
        public event EventHandler ActionsOutOfDate;
        internal string LastActionState;

        public ViewModelColumn ColumnFromName(string name) => Columns.FirstOrDefault(c => c.Name == name) ?? Columns.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        public string NameOfCurrentVariable_Runtime() => "vCurrent_" + RuntimeName;
        public string NameOfCurrentVariable_Ocl() => NameOfCurrentVariable_Runtime();
        public bool IsSeekerResult() => RootColumn != null && RootColumn.Expression.Trim() == "vSeekerResult";
        public bool IsRoot => ViewModel?.RootViewModelClass == this;

        /// <summary>Nestings below this class show the new current object on the next update.</summary>
        public void UpdateDownStreamvCurrents() => ViewModel?.EcoSpace?.Cache.NotifyChanged();

        internal void RaiseActionsOutOfDate() => ActionsOutOfDate?.Invoke(this, EventArgs.Empty);

        /// <summary>The actions of this class for its current object: its action columns, then class and context actions of the model.</summary>
        public IEnumerable<ActionInViewModel> Actions
        {
            get
            {
                var vm = ViewModel;
                var context = vm?.CurrentElementOf(this);
                foreach (var col in Columns.Where(c => c.IsAction))
                    yield return new ActionInViewModel(col.Action, vm != null && vm.IsEnabled(col.Action, context), ActionRenderPositionEnum.Default);
                var rt = vm?.EcoSpace == null ? null : ViewModelDefinitionsInApplication.GetActionsRuntime(vm.EcoSpace.GetType());
                if (rt == null) yield break;
                var shownByColumn = new HashSet<AbstractActionRuntime>(Columns.Where(c => c.IsAction).Select(c => c.Action.ResolvedAction()));
                if (IClass != null)
                    foreach (var ca in rt.ClassActions.Where(a => !shownByColumn.Contains(a) && IClass.ConformsTo(vm.EcoSpace.TypeSystem.GetClassifierByName(a.ClassName))))
                        yield return new ActionInViewModel(ca, vm.IsEnabled(ca, context), ActionRenderPositionEnum.Context);
                if (IsRoot)
                    foreach (var xa in rt.ContextActions.Where(a => !shownByColumn.Contains(a) && string.Equals(a.ViewModelName, vm.Name, StringComparison.OrdinalIgnoreCase)))
                        yield return new ActionInViewModel(xa, vm.IsEnabled(xa, context), ActionRenderPositionEnum.Context);
            }
        }
    }

    public class ViewModelValidation
    {
        public string Name { get; internal set; }
        public string Expression { get; internal set; }
        public string Message { get; internal set; }
        public Dictionary<string, ViewModelColumn> ColumnsThatUseThisValidation { get; } = new Dictionary<string, ViewModelColumn>();
    }

    public class OnViewModelActionExecuteEventArgs : EventArgs
    {
        public ViewModelColumn ViewModelColumn { get; set; }
        public bool ContinueWithStandardImplementation { get; set; } = true;
    }

    public class OnBringUpViewEventArgs : EventArgs
    {
        public string ViewName { get; set; }
        public IObject ViewRoot { get; set; }
        public IElement ClassActionRoot { get; set; }
        public AbstractActionRuntime AbstractAction { get; set; }
        public IObjectList DirtyListAsAResultOfRootExpressionExecute { get; set; }
    }

    public class OnBringUpViewPreviewEventArgs : EventArgs
    {
        public AbstractActionRuntime AbstractAction { get; set; }
        public IElement Element { get; set; }
        public bool ContinueWithDefault { get; set; } = true;
    }

    public class OnExecuteFrameworkActionArgs : EventArgs
    {
        public AbstractActionRuntime AbstractAction { get; set; }
    }

    public class OnBringUpActionMenuForNestingArgs : EventArgs
    {
        public ViewModelClass ViewModelClass { get; set; }
        public bool WasPossibleToShow { get; set; }
    }

    public class OnNavigateUrlEventArgs : EventArgs
    {
        public string TargetUrl { get; set; }
        public bool OpenNewTab { get; set; }
    }

    public class PeriodicActionTimer
    {
        public ViewModelColumn Column { get; internal set; }
    }

    public class OclVariableHandle
    {
        public class ElementHandleHolder { public IElement Element { get; internal set; } }
        public ElementHandleHolder ElementHandle { get; internal set; }
    }

    public class ViewModelRuntimeInformation : EcoRuntimeInformation
    {
        public string Name;
        public int Classes;
        public int Variables;
    }

    /// <summary>The selfVM of the expressions: operations on the view model itself.</summary>
    class SelfVMHost : Eco.Ocl.IOclOperationHost
    {
        readonly ViewModel _vm;
        public SelfVMHost(ViewModel vm) { _vm = vm; }
        public bool TryInvoke(string operation, object[] arguments, out object result)
        {
            result = null;
            switch (operation.ToLowerInvariant())
            {
                case "save": _vm.SaveContextBasedOnInstanceIdentity(); return true;
                case "search": _vm.ExecuteSearchAction(false); return true;
                case "viewmodelname": result = _vm.Name; return true;
                case "navigate":
                    _vm.RaiseNavigateUrl(arguments.FirstOrDefault()?.ToString(), false);
                    return true;
                case "opendocument":
                    var data = arguments.ElementAtOrDefault(0);
                    var bytes = data as byte[] ?? System.Text.Encoding.UTF8.GetBytes(data?.ToString() ?? "");
                    _vm.EcoSpace.GetEcoService<IOpenDocumentService>()?.OpenDocument(bytes, arguments.ElementAtOrDefault(1)?.ToString() ?? "document");
                    return true;
            }
            return false;
        }
        public override string ToString() => "selfVM(" + _vm.Name + ")";
    }

    /// <summary>One running view model: its classes and columns over a space, its variables and events.</summary>
    public class ViewModel : IDisposable
    {
        internal readonly ViewModelRTCreator Definition;
        readonly VariableList _variables = new VariableList();
        IElement _root;

        public static event EventHandler<OnExecuteExceptionArgs> OnExecuteException;
        public static Action<string> OnLogEntry { get; set; }

        public class OnExecuteExceptionArgs : EventArgs
        {
            public string Intro { get; set; }
            public Exception ex { get; set; }
        }

        public class SearchArgs : EventArgs
        {
            public bool reQuery { get; set; }
        }

        public event EventHandler<OnViewModelActionExecuteEventArgs> OnViewModelActionExecute;
        public event EventHandler<OnBringUpViewEventArgs> OnBringUpView;
        public event EventHandler<OnBringUpViewPreviewEventArgs> OnBringUpViewPreview;
        public event EventHandler<OnExecuteFrameworkActionArgs> OnExecuteFrameworkAction;
        public event EventHandler<SearchArgs> OnSelfVMSearch;
        public event EventHandler<EventArgs> OnContextSaved;
        public event EventHandler<OnBringUpActionMenuForNestingArgs> OnBringUpActionMenuForNesting;
        public event EventHandler<OnNavigateUrlEventArgs> OnNavigateUrl;

        internal ViewModel(ViewModelRTCreator definition, EcoSpace es, IEcoServiceProvider sp)
        {
            Definition = definition;
            EcoSpace = es;
            EcoServiceProvider = sp ?? es;
            Name = definition.Name;
            TaggedValues = definition.TaggedValues;
            var ts = es?.TypeSystem ?? definition.TypeSystem;
            foreach (var cd in definition.Classes)
            {
                var vc = new ViewModelClass
                {
                    Def = cd,
                    Name = cd.Name,
                    ViewModel = this,
                    DisplayAsGrid = cd.DisplayAsGrid,
                    AlwaysShowActions = cd.AlwaysShowActions,
                    ClassIsPickList = cd.PickList,
                    TaggedValues = cd.TaggedValues,
                    IClass = ts?.GetClassifierByName(cd.ModelClass) as IClass
                };
                AllViewModelClasses[vc.RuntimeName] = vc;
            }
            RootViewModelClass = AllViewModelClasses[definition.Classes[0].Name];
            var actions = es == null ? null : ViewModelDefinitionsInApplication.GetActionsRuntime(es.GetType());
            foreach (var vc in AllViewModelClasses.Values.ToList())
            {
                foreach (var cd in vc.Def.Columns)
                {
                    var col = new ViewModelColumn
                    {
                        Def = cd,
                        Name = cd.Name,
                        ViewModelClass = vc,
                        Expression = cd.Expression,
                        PresentationString = cd.Presentation ?? cd.Name,
                        ColSpan = cd.ColSpan,
                        RowSpan = cd.RowSpan,
                        XPos = cd.X,
                        YPos = cd.Y,
                        ContentOverride = cd.ContentOverride,
                        IsGroupBox = cd.IsGroupBox,
                        IncludeInGroupBox_Id = cd.IncludeInGroupBox,
                        IsAction = cd.IsAction,
                        IsStatic = cd.IsStatic,
                        IsDropAction = cd.IsDrop,
                        StyleRef = cd.Style ?? "",
                        ActionPeriodicityMillisec = cd.Periodic,
                        TaggedValues = cd.TaggedValues,
                        ModelInfo = ResolvePath(vc.IClass, cd.Expression)
                    };
                    if (cd.IsAction)
                    {
                        var a = new ColumnActionRuntime { Column = col };
                        a.ReadFrom(cd.Xml);
                        a.ExecuteExpression = cd.Expression;
                        a.EnableExpression = cd.Enable ?? "";
                        var refName = (string)cd.Xml.Attribute("ModelAction");
                        if (!string.IsNullOrEmpty(refName) && actions != null && actions.AllActionsByUniqifiedName.TryGetValue(refName, out var referenced))
                            a.Referenced = referenced;
                        col.Action = a;
                    }
                    if (!string.IsNullOrEmpty(cd.Nesting) && AllViewModelClasses.TryGetValue(cd.Nesting, out var detail))
                    {
                        col.DetailAssociation = detail;
                        detail.RootColumn = col;
                    }
                    vc.Columns.Add(col);
                }
            }
            foreach (var vc in AllViewModelClasses.Values)
                foreach (var col in vc.Columns.Where(c => !string.IsNullOrEmpty(c.Def.PickList)))
                {
                    var pick = vc.ColumnFromName(col.Def.PickList);
                    if (pick != null) { col.ColumnForPickList = pick; pick.PickListForColumn = col; }
                }
            foreach (var ve in definition.Validations)
            {
                var v = new ViewModelValidation { Name = (string)ve.Attribute("Name"), Expression = (string)ve.Attribute("Expression"), Message = (string)ve.Attribute("Message") ?? "" };
                foreach (var cn in ((string)ve.Attribute("Columns") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var col = RootViewModelClass.ColumnFromName(cn.Trim());
                    if (col != null) v.ColumnsThatUseThisValidation[col.Name] = col;
                }
                ViewModelValidations[v.Name] = v;
            }
            SetupVariables();
        }

        void SetupVariables()
        {
            _variables.Add("selfVM", new ValueElement(new SelfVMHost(this), null, false));
            foreach (var vc in AllViewModelClasses.Values)
                _variables.Add(vc.NameOfCurrentVariable_Runtime(), new ValueElement(null, vc.IClass, true));
            foreach (var (name, type) in Definition.Variables)
            {
                IElement el;
                if (type.StartsWith("Collection(", StringComparison.OrdinalIgnoreCase))
                {
                    var cn = type.Substring(11).TrimEnd(')');
                    el = new ObjectList(EcoSpace, EcoSpace?.TypeSystem.GetClassifierByName(cn) as IClass, null);
                }
                else
                {
                    var c = EcoSpace?.TypeSystem.GetClassifierByName(type);
                    var t = c?.ObjectType;
                    var def = t != null && t.IsValueType ? Activator.CreateInstance(t) : null;
                    el = new ValueElement(def, c, true);
                }
                _variables.Add(name, el);
            }
        }

        static IStructuralFeature ResolvePath(IClass start, string expression)
        {
            if (start == null || string.IsNullOrWhiteSpace(expression)) return null;
            var parts = expression.Trim().Split('.');
            int i = parts[0] == "self" ? 1 : 0;
            IClass c = start;
            IStructuralFeature f = null;
            for (; i < parts.Length; i++)
            {
                if (c == null || !System.Text.RegularExpressions.Regex.IsMatch(parts[i], "^[A-Za-z_][A-Za-z0-9_]*$")) return null;
                f = c.AllStructuralFeatures.GetItemByName(parts[i]);
                if (f == null) return null;
                c = f.Type_ as IClass;
            }
            return f;
        }

        internal void SetRoot(IElement root)
        {
            _root = root;
            SetOclVariableValueFromName(RootViewModelClass.NameOfCurrentVariable_Runtime(), root);
        }

        public string Name { get; }
        public ITaggedValueCollection TaggedValues { get; }
        public EcoSpace EcoSpace { get; }
        public IEcoServiceProvider EcoServiceProvider { get; }
        public int RowHeight => int.TryParse(TaggedValues.ValueForTag("RowHeight", "20"), out var r) ? r : 20;
        public int ColWidth => int.TryParse(TaggedValues.ValueForTag("ColWidth", "100"), out var c) ? c : 100;
        public Dictionary<string, ViewModelClass> AllViewModelClasses { get; } = new Dictionary<string, ViewModelClass>();
        public ViewModelClass RootViewModelClass { get; }
        public IEcoObject RootObject => _root as IObject;
        public DisplayModeEnum DisplayMode { get; set; } = DisplayModeEnum.Unknown;
        public bool BlockedByModal { get; set; }
        public Guid InstanceIdentity { get; set; }
        public bool IsCleanedForFree { get; internal set; }
        public Dictionary<string, ViewModelValidation> ViewModelValidations { get; } = new Dictionary<string, ViewModelValidation>();
        public List<PeriodicActionTimer> PeriodicActionTimerList { get; } = new List<PeriodicActionTimer>();
        internal string ModalOkEnableExpression;

        public IExternalVariableList GetIExternalVariableList() => _variables;
        internal VariableList Variables => _variables;

        public IElement GetOclVariableValueFromName(string name) => _variables[name]?.Element;

        public OclVariableHandle OclVariableFromName(string name)
        {
            var v = _variables[name];
            return v == null ? null : new OclVariableHandle { ElementHandle = new OclVariableHandle.ElementHandleHolder { Element = v.Element } };
        }

        public void SetOclVariableValueFromName(string name, object value)
        {
            var el = _variables[name]?.Element;
            if (el == null) return;
            if (el is IObjectList list)
            {
                list.Clear();
                if (value is IEnumerable<IObject> objects) foreach (var o in objects) list.Add(o);
                else if (value is IObject one) list.Add(one);
                return;
            }
            var v = value is IElement e && !(value is IObject) ? e.AsObject : value;
            if (el.UmlType?.ObjectType is Type t && v != null && !(v is IObject) && !t.IsInstanceOfType(v) && v is string s)
                v = Eco.Persistence.DatablockConverter.ConvertValueFromString(t, s);
            el.AsObject = v;
        }

        public bool ReadOnlyModeExists => _variables["vReadOnlyMode"] != null;
        public bool GetReadOnlyModeIfExists() => _variables["vReadOnlyMode"]?.Element.AsObject is bool b && b;
        public void SetReadOnlyModeIfExists(bool value) { if (ReadOnlyModeExists) SetOclVariableValueFromName("vReadOnlyMode", value); }
        public ActionRenderPositionEnum GetCorrectRenderPosition(ActionRenderPositionEnum position) => position;
        public string GetTranslatedText(string text) => EcoSpace?.GetEcoService<IMDrivenUITranslation>()?.Translate(text) ?? text;
        public bool VisibleDueToAccessGroups(EcoSpace es, IObject root) => TaggedValues.ValueForTag("AccessExpression", null) is string exp ? es.Ocl.Evaluate(root, exp).GetValue<bool>() : true;
        public bool IsSeeker() => Definition.SearchExpressions.Count > 0;
        public ViewModelClass FindViewModelClassFromNameOrRuntimeName(string name) => AllViewModelClasses.Values.FirstOrDefault(c => c.Name == name || c.RuntimeName == name);

        public void InitPeriodicActions()
        {
            PeriodicActionTimerList.Clear();
            foreach (var col in AllViewModelClasses.Values.SelectMany(c => c.Columns).Where(c => c.IsAction && c.ActionPeriodicityMillisec > 0))
                PeriodicActionTimerList.Add(new PeriodicActionTimer { Column = col });
        }

        /// <summary>
        /// Does nothing in this stub, and PeriodicActionTimerList keeps its entries; MDriven stops
        /// the periodic action timers here.
        /// </summary>
        public void ShutdownPeriodicActions() { }

        /// <summary>The object a class shows now: the root for the root class, else its vCurrent variable.</summary>
        internal IElement CurrentElementOf(ViewModelClass vc)
        {
            if (vc == RootViewModelClass) return _root;
            return GetOclVariableValueFromName(vc.NameOfCurrentVariable_Runtime()) is IElement e && e.AsObject is IObject o ? o : null;
        }

        internal bool IsEnabled(AbstractActionRuntime action, IElement context)
        {
            if (action == null || EcoSpace == null) return false;
            var resolved = action.ResolvedAction();
            foreach (var exp in new[] { action.EnableExpression, resolved != action ? resolved.EnableExpression : null })
            {
                if (string.IsNullOrEmpty(exp)) continue;
                try
                {
                    if (!EcoSpace.Ocl.Evaluate(context, exp, _variables).GetValue<bool>()) return false;
                }
                catch (Exception e)
                {
                    OnLogEntry?.Invoke("Enable expression failed: " + exp + " " + e.Message);
                    return false;
                }
            }
            return true;
        }

        AbstractActionRuntime FindAction(ViewModelClass vc, string actionName, out ViewModelColumn column)
        {
            column = vc.Columns.FirstOrDefault(c => c.IsAction && c.RuntimeName == actionName);
            if (column != null) return column.Action;
            return vc.Actions.Select(a => a.Action).FirstOrDefault(a => a.UniqifiedName == actionName || a.ResolvedAction().UniqifiedName == actionName);
        }

        public bool CanExecuteAction(string vmClassName, string actionName, SubscriberPair subscribers)
        {
            var vc = FindViewModelClassFromNameOrRuntimeName(vmClassName);
            if (vc == null) return false;
            var a = FindAction(vc, actionName, out _);
            if (a == null) return false;
            subscribers?.ValueSubscriber?.Let(s => EcoSpace.Cache.Changed.AddSubscription(s));
            return IsEnabled(a, CurrentElementOf(vc));
        }

        /// <summary>
        /// Runs an action of a class on that class's current object: its expression, then a framework action,
        /// then bringing up its view.
        /// </summary>
        public void ExecuteAction(string vmClassName, string actionName)
        {
            var vc = FindViewModelClassFromNameOrRuntimeName(vmClassName) ?? throw new Exception("No class " + vmClassName + " in " + Name);
            var action = FindAction(vc, actionName, out var column) ?? throw new Exception("No action " + actionName + " in " + vmClassName);
            var context = CurrentElementOf(vc);
            if (column != null)
            {
                var args = new OnViewModelActionExecuteEventArgs { ViewModelColumn = column };
                OnViewModelActionExecute?.Invoke(this, args);
                if (!args.ContinueWithStandardImplementation) return;
            }
            try
            {
                RunAction(action, context);
            }
            catch (Exception e)
            {
                OnExecuteException?.Invoke(this, new OnExecuteExceptionArgs { Intro = "Action " + actionName + " in " + Name, ex = e });
                throw;
            }
        }

        void RunAction(AbstractActionRuntime action, IElement context)
        {
            var resolved = action.ResolvedAction();
            using (new Eco.Support.PotentialAutoSave(EcoSpace, resolved.AutoSave))
            {
                if (!string.IsNullOrEmpty(action.ExecuteExpression))
                    EcoSpace.ActionLanguage.Evaluate(context, action.ExecuteExpression, _variables);
                if (resolved != action && !string.IsNullOrEmpty(resolved.ExecuteExpression))
                    EcoSpace.ActionLanguage.Evaluate(context, resolved.ExecuteExpression, _variables);
            }
            if (resolved.ExecuteFrameworkRuntimeAction != ExecuteFrameworkRuntimeActionRT.None)
                OnExecuteFrameworkAction?.Invoke(this, new OnExecuteFrameworkActionArgs { AbstractAction = resolved });
            if (!string.IsNullOrEmpty(resolved.BringUpViewModel_RuntimeName))
            {
                IElement root = null;
                var dirtyBefore = new HashSet<EcoObject>(EcoSpace.Cache.DirtyObjects());
                if (!string.IsNullOrEmpty(resolved.ViewModelRootObjectExpression))
                    root = EcoSpace.ActionLanguage.Evaluate(context, resolved.ViewModelRootObjectExpression, _variables);
                var preview = new OnBringUpViewPreviewEventArgs { AbstractAction = resolved, Element = root };
                OnBringUpViewPreview?.Invoke(this, preview);
                if (!preview.ContinueWithDefault) return;
                var newDirty = EcoSpace.Cache.DirtyObjects().Where(o => !dirtyBefore.Contains(o)).Cast<IObject>();
                OnBringUpView?.Invoke(this, new OnBringUpViewEventArgs
                {
                    ViewName = resolved.BringUpViewModel_RuntimeName,
                    ViewRoot = root?.AsObject is IObject ro ? ro : root as IObject,
                    ClassActionRoot = context,
                    AbstractAction = resolved,
                    DirtyListAsAResultOfRootExpressionExecute = new ObjectList(EcoSpace, null, newDirty)
                });
            }
        }

        internal void RaiseNavigateUrl(string url, bool newTab) => OnNavigateUrl?.Invoke(this, new OnNavigateUrlEventArgs { TargetUrl = url, OpenNewTab = newTab });

        public void ExecuteSearchAction(bool renew) => OnSelfVMSearch?.Invoke(this, new SearchArgs { reQuery = renew });

        /// <summary>Saves what became dirty in this view's context (its instance identity).</summary>
        public void SaveContextBasedOnInstanceIdentity(bool keepOpen = false)
        {
            var list = EcoSpace.GetDirtyListForContextService().GetContextDirtyList(InstanceIdentity);
            if (list != null && list.Count > 0)
                EcoSpace.Persistence.UpdateDatabaseWithList(list);
            OnContextSaved?.Invoke(this, EventArgs.Empty);
        }

        public static void TransactionSafeSave(IEcoServiceProvider sp, IObjectList list, Action after)
        {
            sp.GetPersistenceService().UpdateDatabaseWithList(list);
            after?.Invoke();
        }

        /// <summary>Objects dropped on a class run its drop action with vDropped set to each of them.</summary>
        public void DragDropActionActOnListOfExternalIds(string[] externalIds, bool dummy, ViewModelClass target)
        {
            var drop = target.Columns.FirstOrDefault(c => c.IsAction && c.IsDropAction);
            if (drop == null) return;
            foreach (var id in externalIds)
            {
                var o = EcoSpace.ExternalIds.ObjectForId(id);
                if (o == null) continue;
                var vars = new VariableList();
                foreach (var v in _variables) vars.Add(v.Name, v.Element);
                vars.Add("vDropped", new ValueElement(o, o.UmlClass, false));
                using (new Eco.Support.PotentialAutoSave(EcoSpace, drop.Action.AutoSave))
                    EcoSpace.ActionLanguage.Evaluate(CurrentElementOf(target), drop.Expression, vars);
            }
        }

        /// <summary>Errors and warnings come from the validations; the subscriber hears of the next change.</summary>
        public void UpdateErrorsFromConstraints(List<string> errors, List<string> warnings, List<string> infos, ISubscriber subscriber)
        {
            // This stub only adds the subscription: the validations are never evaluated and
            // errors, warnings and infos come back unchanged, whereas MDriven fills these lists
            // from the view model's validations.
            EcoSpace?.Cache.Changed.AddSubscription(subscriber);
        }

        public static bool SysDocBatchPatternUse(EcoSpace es) =>
            es?.TypeSystem.GetClassifierByName("SysDocBatch") is IClass c && c.AllStructuralFeatures.GetItemByName("SysDocs") != null && c.AllStructuralFeatures.GetItemByName("SysDocBatchViewRequested") != null;

        public static IObject SysDocBatchReportCatcherGetActive(EcoSpace es) =>
            SysDocBatchPatternUse(es) ? es.Ocl.Evaluate("SysDocBatch.allInstances->last").AsObject as IObject : null;

        public bool SysDocBatchViewRequestedShowButNotShown()
        {
            var o = SysDocBatchReportCatcherGetActive(EcoSpace);
            return o != null && o.Properties["SysDocBatchViewRequested"].GetValue<bool>() && !(o.Properties.TryGetName("SysDocBatchViewShowing")?.GetValue<bool>() ?? false);
        }

        public void SysDocBatchViewClosing()
        {
            var o = SysDocBatchReportCatcherGetActive(EcoSpace);
            if (o == null) return;
            o.Properties["SysDocBatchViewRequested"].SetValue(false);
            o.Properties.TryGetName("SysDocBatchViewShowing")?.SetValue(false);
        }

        /// <summary>The view, its root and its variables as a SysViewStateCookie object.</summary>
        public IObject CreateSysViewStateCookie()
        {
            var c = (IClass)EcoSpace.TypeSystem.GetClassifierByName("SysViewStateCookie");
            var cookie = EcoSpace.Cache.CreateNew(c);
            UpdateSysViewStateCookie(cookie);
            return cookie;
        }

        public void UpdateSysViewStateCookie(IObject cookie)
        {
            var x = new XElement("root");
            foreach (var v in _variables.Where(v => v.Name != "selfVM"))
            {
                var value = v.Element.AsObject;
                var ve = new XElement("variable", new XAttribute("name", v.Name));
                if (v.Element is IObjectList list)
                    foreach (var o in list) ve.Add(new XElement("item", new XAttribute("id", o.ExternalId())));
                else if (value is IObject o)
                    ve.Add(new XAttribute("value", o.ExternalId()));
                else if (value != null)
                    ve.Add(new XAttribute("value", Eco.Persistence.DatablockConverter.ConvertValueToString(null, value)));
                x.Add(ve);
            }
            cookie.Properties["View"].SetValue(Name);
            cookie.Properties["RootId"].SetValue(RootObject?.AsIObject()?.ExternalId() ?? "$null$");
            cookie.Properties["Cookie"].SetValue(x.ToString());
        }

        public EcoRuntimeInformation GetRuntimeInformation(IExecutionAndDebug owner, DebugSettingsStack settings, int depth) =>
            new ViewModelRuntimeInformation { Name = Name, Classes = AllViewModelClasses.Count, Variables = _variables.Count };

        public void Dispose()
        {
            IsCleanedForFree = true;
        }
    }

    static class LetExtension
    {
        public static void Let<T>(this T value, Action<T> action) where T : class { if (value != null) action(value); }
    }
}
