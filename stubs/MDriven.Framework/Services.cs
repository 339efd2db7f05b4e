// Stand-in for the framework's object space services (Eco.Services): expression evaluation, async support
// that runs work inline, state, external ids, dirty lists and contexts, undo blocks, persistence to the
// slot's store, variables, open documents, translation, model-held settings and global action state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Subscription;
using Eco.UmlRt;

namespace Eco.Services
{
    public interface IOclService
    {
        IElement Evaluate(string expression);
        IElement Evaluate(IElement root, string expression);
        IElement Evaluate(IElement root, string expression, IExternalVariableList variables);
        IElement Evaluate(string expression, IExternalVariableList variables);
    }

    public interface IActionLanguageService
    {
        IElement Evaluate(string expression);
        IElement Evaluate(string expression, IExternalVariableList variables);
        IElement Evaluate(IElement root, string expression, IExternalVariableList variables);
    }

    public static class IOclServiceExtensions
    {
        public static IElement Evaluate(this IOclService ocl, IEcoObject root, string expression) => ocl.Evaluate(root?.AsIObject(), expression);
    }

    public interface IAsyncSupportService
    {
        bool AsyncHandlingEnabled { get; }
        bool AsyncPriorityAboveNormal { get; set; }
        List<Exception> AsyncExceptions { get; }
        ICollection<Action> AsyncTasksTodo { get; }
        event EventHandler AsyncExceptionsEvent;
        void TurnOnAsyncHandling();
        void TurnOffAsyncHandling();
        void ExecuteTaskDispatchedToMainThreadImmediately(bool value);
        void PerformTaskAsync(Action action);
        void PerformTaskAsyncWaitUntilFinished(Action action);
        void PerformTaskNowIfInAsyncThread(Action action);
        bool WaitForWorkDoneWithTimeout(int milliseconds);
    }

    public interface IStateService
    {
        bool IsNew(IEcoObject o);
        bool IsDirty(IEcoObject o);
    }

    public interface IExternalIdService
    {
        string IdForObject(IEcoObject o);
        IObject ObjectForId(string id);
        IObject ObjectForUnkownId(string id, IClass expectedClass);
    }

    public interface IDirtyListService
    {
        IObjectList AllDirtyObjects();
    }

    public interface IDirtyListForContextService
    {
        object EnterContext(Guid context);
        void LeaveContext(Guid context);
        Guid GetCurrentContext();
        IObjectList GetContextDirtyList(Guid context);
    }

    public interface IUndoBlock
    {
        string Name { get; }
        bool ContainsChanges { get; }
    }

    public interface IUndoBlockList
    {
        int Count { get; }
        IUndoBlock this[int index] { get; }
        IUndoBlock TopBlock { get; }
        void RemoveBlock(string name);
    }

    public interface IUndoService
    {
        bool IsInTransaction { get; }
        IUndoBlockList UndoList { get; }
        IUndoBlockList RedoList { get; }
        void StartUndoBlock(string name);
        string GetUniqueBlockName(string prefix);
        void UndoBlock(string name);
        void RedoBlock(string name);
        bool CanUndoBlock(string name);
        bool CanRedoBlock(string name);
    }

    public class InvalidateByRealtimeDoneArgs : EventArgs { }

    public interface IPersistenceService
    {
        bool SupportsSync { get; }
        void Refresh(bool blocking);
        void RefreshSafePeriodic(int seconds);
        void UpdateDatabaseWithList(IObjectList list);
        void DiscardChanges(IObjectList list);
        event EventHandler<InvalidateByRealtimeDoneArgs> InvalidateByRealtimeDone;
    }

    public interface IVariableFactoryService
    {
        IModifiableVariableList CreateVariableList();
        IModifiableVariableList CreateVariableList(string name, object value);
        IElement CreateVariable(Type type);
        IElement CreateConstant(object value);
        IObjectList CreateUntypedObjectList(bool allowDuplicates = false);
    }

    public interface ITypeSystemService
    {
        IEcoTypeSystem TypeSystem { get; }
    }

    public interface IObjectFactoryService
    {
        IObject CreateNewObject(IClass umlClass);
    }

    public class OpenDocumentArgs : EventArgs
    {
        public byte[] OpenDocumentData { get; set; }
        public string Reportname { get; set; }
        public string ReportDirectoryName { get; set; }
        public string InfoOnFailed { get; set; }
    }

    public class OnInitiateUserDownloadOfDataArgs : EventArgs
    {
        public byte[] Filedata { get; set; }
        public string Filename { get; set; }
    }

    public interface IOpenDocumentService
    {
        event EventHandler<OpenDocumentArgs> OnOpenDocument;
        event EventHandler<OnInitiateUserDownloadOfDataArgs> OnInitiateUserDownloadOfData;
        void OpenDocument(byte[] data, string name);
        void InitiateUserDownloadOfData(byte[] data, string filename);
        object GetSharedHttpClient();
    }

    public interface IMDrivenUITranslation
    {
        string DefaultLanguage { get; }
        void SetDefaultLanguage(string language);
        DateTime CacheTime();
        string Translate(string text);
    }

    public interface IMDrivenMiscSettings
    {
        bool GlobalBlazorClient { get; }
        bool GlobalCenteredPopUp { get; }
        bool GlobalHideActionOnDisable { get; }
        bool GlobalReadOnlyMode { get; }
        string GlobalToolbarMode { get; }
        string GlobalBlazorClientComponentOverride { get; }
        bool GlobalNavigateOnDoubleClickWithoutMenu { get; }
        bool GlobalReadOnlyModeUseSaveAndLock { get; }
        bool GlobalModalOfferOpenStandalone { get; }
        bool GlobalUnRootedAlwaysNew { get; }
        bool GlobalSeekerGridShowImportOnlyONTV { get; }
        int GlobalSeekerGridExportFileMaxRows { get; }
    }

    public class GlobalActionRuntimeResultMemory
    {
        readonly Func<bool> _enabled, _visible;
        public GlobalActionRuntimeResultMemory(Func<bool> enabled, Func<bool> visible) { _enabled = enabled; _visible = visible; }
        public bool IsEnabled => _enabled();
        public bool IsVisible => _visible();
    }

    public interface IGlobalActionAndAccessGroupService
    {
        Publisher ChangeInAnyGlobalActionEnableOrVisiblePublisher { get; }
        GlobalActionRuntimeResultMemory GetGlobalActionRuntimeResultMemory(Eco.Actions.Runtime.GlobalActionRuntime action);
    }

    /// <summary>Handles the model's late bound methods (methods without a body).</summary>
    public interface IExternalLateBoundService
    {
        IElement Execute(IClassifier classifier, IObject theobject, IMethod method, IModifiableVariableList variableList);
    }

    public interface IEcoSpaceService { }

    public interface IExecutionAndDebug
    {
        EcoRuntimeInformation GetRuntimeInformation(IExecutionAndDebug owner, DebugSettingsStack settings, int depth);
        void PruneResources(bool LowMemoryCondition);
        void CleanForFree();
    }

    /// <summary>A diagnostic snapshot; owners dispose what they hold.</summary>
    public abstract class EcoRuntimeInformation : IDisposable
    {
        /// <summary>True when the process uses more than nine tenths of the memory the runtime may use.</summary>
        public static bool RunningOutOfMemory
        {
            get
            {
                var info = GC.GetGCMemoryInfo();
                return info.HighMemoryLoadThresholdBytes > 0 && info.MemoryLoadBytes > info.HighMemoryLoadThresholdBytes * 0.9;
            }
        }
        protected virtual void Dispose(bool disposing) { }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>Named debug settings; a pushed value hides earlier ones of the same name until popped.</summary>
    public class DebugSettingsStack
    {
        readonly List<KeyValuePair<string, object>> _stack = new List<KeyValuePair<string, object>>();
        public void Push(string name, object value) => _stack.Add(new KeyValuePair<string, object>(name, value));
        public void Pop() { if (_stack.Count > 0) _stack.RemoveAt(_stack.Count - 1); }
        public object this[string name] => _stack.LastOrDefault(kv => kv.Key == name).Value;
        public bool GetBoolValue(string name) => this[name] is bool b && b;
        public DebugSettingsStack Clone()
        {
            var c = new DebugSettingsStack();
            c._stack.AddRange(_stack);
            return c;
        }
    }

    public static class EcoServiceHelper
    {
        public static T GetEcoService<T>(IEcoServiceProvider sp) where T : class => sp?.GetEcoService<T>();
        public static IOclService GetOclService(this IEcoServiceProvider sp) => sp.GetEcoService<IOclService>();
        public static IActionLanguageService GetActionLanguageService(this IEcoServiceProvider sp) => sp.GetEcoService<IActionLanguageService>();
        public static IAsyncSupportService GetAsyncSupportService(this IEcoServiceProvider sp) => sp.GetEcoService<IAsyncSupportService>();
        public static IStateService GetStateService(this IEcoServiceProvider sp) => sp.GetEcoService<IStateService>();
        public static IExternalIdService GetExternalIdService(this IEcoServiceProvider sp) => sp.GetEcoService<IExternalIdService>();
        public static IDirtyListService GetDirtyListService(this IEcoServiceProvider sp) => sp.GetEcoService<IDirtyListService>();
        public static IDirtyListForContextService GetDirtyListForContextService(this IEcoServiceProvider sp) => sp.GetEcoService<IDirtyListForContextService>();
        public static IUndoService GetUndoService(this IEcoServiceProvider sp) => sp.GetEcoService<IUndoService>();
        public static IPersistenceService GetPersistenceService(this IEcoServiceProvider sp) => sp.GetEcoService<IPersistenceService>();
        public static ITypeSystemService GetTypeSystemService(this IEcoServiceProvider sp) => sp.GetEcoService<ITypeSystemService>();
        public static IVariableFactoryService GetVariableFactoryService(this IEcoServiceProvider sp) => sp.GetEcoService<IVariableFactoryService>();
    }
}

namespace Eco.Services.Impl
{
    /// <summary>
    /// Runs every task at once on the calling thread, one at a time per space. Work handed over as async
    /// keeps its exceptions in AsyncExceptions instead of throwing.
    /// </summary>
    public class AsyncSupportServiceImpl : IAsyncSupportService
    {
        readonly EcoSpace _space;
        public AsyncSupportServiceImpl(EcoSpace space) { _space = space; }
        public bool AsyncHandlingEnabled { get; private set; }
        public bool AsyncPriorityAboveNormal { get; set; }
        public List<Exception> AsyncExceptions { get; } = new List<Exception>();
        public ICollection<Action> AsyncTasksTodo { get; } = new List<Action>();
        public DateTime LastLoop { get; private set; } = DateTime.Now;
        public event EventHandler AsyncExceptionsEvent;
        public void TurnOnAsyncHandling() => AsyncHandlingEnabled = true;
        public void TurnOffAsyncHandling() => AsyncHandlingEnabled = false;
        public void ExecuteTaskDispatchedToMainThreadImmediately(bool value) { }

        public void PerformTaskAsync(Action action)
        {
            try
            {
                Run(action);
            }
            catch (Exception e)
            {
                lock (AsyncExceptions) AsyncExceptions.Add(e);
                AsyncExceptionsEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        public void PerformTaskAsyncWaitUntilFinished(Action action) => Run(action);
        public void PerformTaskNowIfInAsyncThread(Action action) => Run(action);
        /// <summary>
        /// This stub runs every task before returning, so this always gives true at once and never
        /// waits. The framework's service instead waits up to the given milliseconds for queued
        /// async work to finish.
        /// </summary>
        public bool WaitForWorkDoneWithTimeout(int milliseconds) => true;

        void Run(Action action)
        {
            lock (_space.SyncRoot)
            {
                LastLoop = DateTime.Now;
                action();
            }
        }
    }

    public class StateServiceImpl : IStateService
    {
        public bool IsNew(IEcoObject o) => o?.AsIObject() is EcoObject eo && eo.IsNew;
        public bool IsDirty(IEcoObject o) => o?.AsIObject() is EcoObject eo && eo.IsDirty;
    }

    /// <summary>External ids are "classindex!id"; "ClassName!id" and a bare id with a known class are read too.</summary>
    public class ExternalIdServiceImpl : IExternalIdService
    {
        readonly EcoSpace _space;
        public ExternalIdServiceImpl(EcoSpace space) { _space = space; }
        public string IdForObject(IEcoObject o) => o?.AsIObject()?.ExternalId();

        public IObject ObjectForId(string id)
        {
            if (string.IsNullOrEmpty(id) || id.StartsWith("$null$")) return null;
            var parts = id.Split('!');
            if (parts.Length != 2 || !int.TryParse(parts[1], out var oid)) return null;
            IClass c = int.TryParse(parts[0], out var index)
                ? _space.TypeSystem.AllClasses.FirstOrDefault(x => ((UmlClass)x).Index == index)
                : _space.TypeSystem.GetClassifierByName(parts[0]) as IClass;
            var o = _space.Cache.Get(oid);
            if (o == null || o.Deleted || c == null || !o.UmlClass.ConformsTo(c)) return null;
            return o;
        }

        public IObject ObjectForUnkownId(string id, IClass expectedClass)
        {
            if (id != null && !id.Contains("!") && expectedClass != null)
                id = ((UmlClass)expectedClass).Index + "!" + id;
            return ObjectForId(id);
        }
    }

    public class DirtyListServiceImpl : IDirtyListService
    {
        readonly EcoSpace _space;
        public DirtyListServiceImpl(EcoSpace space) { _space = space; }
        public IObjectList AllDirtyObjects() => new ObjectList(_space, null, _space.Cache.DirtyObjects());
    }

    /// <summary>Objects that become dirty while a context is entered are listed in that context.</summary>
    public class DirtyListForContextServiceImpl : IDirtyListForContextService
    {
        readonly EcoSpace _space;
        readonly Dictionary<Guid, ObjectList> _lists = new Dictionary<Guid, ObjectList>();
        readonly List<Guid> _stack = new List<Guid>();
        public DirtyListForContextServiceImpl(EcoSpace space) { _space = space; }

        public object EnterContext(Guid context)
        {
            lock (_lists)
            {
                _stack.Add(context);
                if (!_lists.ContainsKey(context))
                    _lists.Add(context, new ObjectList(_space, null, null));
            }
            return context;
        }

        public void LeaveContext(Guid context)
        {
            lock (_lists)
            {
                var i = _stack.LastIndexOf(context);
                if (i >= 0) _stack.RemoveAt(i);
            }
        }

        public Guid GetCurrentContext()
        {
            lock (_lists)
                return _stack.Count > 0 ? _stack[_stack.Count - 1] : Guid.Empty;
        }

        /// <summary>Objects saved or discarded since they were listed are left out.</summary>
        public IObjectList GetContextDirtyList(Guid context)
        {
            lock (_lists)
            {
                if (!_lists.TryGetValue(context, out var list)) return null;
                foreach (var o in list.ToList())
                    if (!(o is EcoObject eo) || !eo.IsDirty)
                        list.Remove(o);
                return list;
            }
        }

        internal void Clear()
        {
            lock (_lists)
            {
                _lists.Clear();
                _stack.Clear();
            }
        }

        internal void Touch(EcoObject o)
        {
            lock (_lists)
            {
                if (_stack.Count == 0) return;
                var current = _stack[_stack.Count - 1];
                if (current != Guid.Empty && _lists.TryGetValue(current, out var list) && !list.Contains(o))
                    list.Add(o);
            }
        }
    }

    public enum UndoChangeKind { Attribute, Link, ListAdd, ListRemove, Create, Delete }

    public class UndoChange
    {
        public EcoObject Object;
        public UndoChangeKind Kind;
        public string Member;
        public object Old;
        public object New;
    }

    public class UndoBlock : IUndoBlock
    {
        public UndoBlock(string name) { Name = name; }
        public string Name { get; }
        public List<UndoChange> Changes { get; } = new List<UndoChange>();
        public bool ContainsChanges => Changes.Count > 0;
    }

    public class UndoBlockList : IUndoBlockList
    {
        internal readonly List<UndoBlock> Blocks = new List<UndoBlock>();
        public int Count => Blocks.Count;
        public IUndoBlock this[int index] => Blocks[index];
        public IUndoBlock TopBlock => Blocks.LastOrDefault();
        public void RemoveBlock(string name) => Blocks.RemoveAll(b => b.Name == name);
        internal UndoBlock Find(string name) => Blocks.FirstOrDefault(b => b.Name == name);
    }

    /// <summary>Changes go into the top block of the undo list; undoing a block moves it to the redo list.</summary>
    public class UndoServiceImpl : IUndoService
    {
        readonly EcoSpace _space;
        readonly UndoBlockList _undo = new UndoBlockList();
        readonly UndoBlockList _redo = new UndoBlockList();
        int _counter;
        bool _applying;
        public UndoServiceImpl(EcoSpace space) { _space = space; }
        public bool IsInTransaction => false;
        public IUndoBlockList UndoList => _undo;
        public IUndoBlockList RedoList => _redo;
        public void StartUndoBlock(string name) => _undo.Blocks.Add(new UndoBlock(name));

        internal void Clear()
        {
            _undo.Blocks.Clear();
            _redo.Blocks.Clear();
        }
        public string GetUniqueBlockName(string prefix) => prefix + "_" + (++_counter);

        internal void Record(UndoChange change)
        {
            if (_applying) return;
            if (_undo.TopBlock == null)
                StartUndoBlock(GetUniqueBlockName("Auto"));
            _undo.Blocks.Last().Changes.Add(change);
            _redo.Blocks.Clear();
        }

        public bool CanUndoBlock(string name) => _undo.Find(name) != null;
        public bool CanRedoBlock(string name) => _redo.Find(name) != null;

        public void UndoBlock(string name)
        {
            var block = _undo.Find(name);
            if (block == null) return;
            Apply(block, true);
            _undo.Blocks.Remove(block);
            _redo.Blocks.Add(block);
        }

        public void RedoBlock(string name)
        {
            var block = _redo.Find(name);
            if (block == null) return;
            Apply(block, false);
            _redo.Blocks.Remove(block);
            _undo.Blocks.Add(block);
        }

        void Apply(UndoBlock block, bool reverse)
        {
            _applying = true;
            try
            {
                var changes = reverse ? Enumerable.Reverse(block.Changes) : block.Changes;
                foreach (var c in changes.ToList())
                    _space.Cache.ApplyUndo(c, reverse);
            }
            finally { _applying = false; }
        }
    }

    public class PersistenceServiceImpl : IPersistenceService
    {
        readonly EcoSpace _space;
        public PersistenceServiceImpl(EcoSpace space) { _space = space; }
        public bool SupportsSync => true;
        public event EventHandler<InvalidateByRealtimeDoneArgs> InvalidateByRealtimeDone;
        public void Refresh(bool blocking) => _space.Cache.Refresh();
        public void RefreshSafePeriodic(int seconds) => _space.Cache.Refresh();
        public void UpdateDatabaseWithList(IObjectList list) => _space.Cache.Save(list);
        public void DiscardChanges(IObjectList list) => _space.Cache.Discard(list.ToList());
    }

    public class VariableFactoryServiceImpl : IVariableFactoryService
    {
        readonly EcoSpace _space;
        public VariableFactoryServiceImpl(EcoSpace space) { _space = space; }
        public IModifiableVariableList CreateVariableList() => new VariableList();
        public IModifiableVariableList CreateVariableList(string name, object value)
        {
            var l = new VariableList();
            l.Add(name, CreateConstant(value));
            return l;
        }
        public IElement CreateVariable(Type type)
        {
            var c = _space.TypeSystem.GetClassifierByType(type);
            var def = type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            return new ValueElement(def, c, true);
        }
        public IElement CreateConstant(object value) => new ValueElement(value, value == null ? null : _space.TypeSystem.GetClassifierByType(value.GetType()), false);
        public IObjectList CreateUntypedObjectList(bool allowDuplicates = false) => new ObjectList(_space, null, null);
    }

    public class TypeSystemServiceImpl : ITypeSystemService
    {
        readonly EcoSpace _space;
        public TypeSystemServiceImpl(EcoSpace space) { _space = space; }
        public IEcoTypeSystem TypeSystem => _space.TypeSystem;
    }

    public class ObjectFactoryServiceImpl : IObjectFactoryService
    {
        readonly EcoSpace _space;
        public ObjectFactoryServiceImpl(EcoSpace space) { _space = space; }
        public IObject CreateNewObject(IClass umlClass) => _space.Cache.CreateNew(umlClass);
    }

    public class OpenDocumentServiceImpl : IOpenDocumentService
    {
        static readonly HttpClient _shared = new HttpClient();
        public event EventHandler<OpenDocumentArgs> OnOpenDocument;
        public event EventHandler<OnInitiateUserDownloadOfDataArgs> OnInitiateUserDownloadOfData;
        public void OpenDocument(byte[] data, string name) => OnOpenDocument?.Invoke(this, new OpenDocumentArgs { OpenDocumentData = data, Reportname = name, InfoOnFailed = "" });
        public void InitiateUserDownloadOfData(byte[] data, string filename) => OnInitiateUserDownloadOfData?.Invoke(this, new OnInitiateUserDownloadOfDataArgs { Filedata = data, Filename = filename });
        public object GetSharedHttpClient() => _shared;
    }

    /// <summary>Texts stay as written; the model holds no translations.</summary>
    public class MDrivenUITranslationImpl : IMDrivenUITranslation
    {
        public string DefaultLanguage { get; private set; } = "en";
        public void SetDefaultLanguage(string language) { if (!string.IsNullOrEmpty(language)) DefaultLanguage = language; }
        public DateTime CacheTime() => DateTime.MinValue;
        public string Translate(string text) => text;
    }

    /// <summary>Reads each setting from the model's SysMDrivenMiscSettingsSingleton when it has that attribute.</summary>
    public class MDrivenMiscSettingsImpl : IMDrivenMiscSettings
    {
        readonly EcoSpace _space;
        public MDrivenMiscSettingsImpl(EcoSpace space) { _space = space; }

        T Read<T>(string name, T def)
        {
            var c = _space.TypeSystem.GetClassifierByName("SysMDrivenMiscSettingsSingleton") as IClass;
            if (c == null || !(c.AllStructuralFeatures.GetItemByName(name) is IAttribute)) return def;
            var v = _space.Ocl.Evaluate("SysMDrivenMiscSettingsSingleton.oclSingleton." + name).AsObject;
            return v == null ? def : ElementExtensions.ConvertTo<T>(v);
        }

        public bool GlobalBlazorClient => Read(nameof(GlobalBlazorClient), false);
        public bool GlobalCenteredPopUp => Read(nameof(GlobalCenteredPopUp), false);
        public bool GlobalHideActionOnDisable => Read(nameof(GlobalHideActionOnDisable), false);
        public bool GlobalReadOnlyMode => Read(nameof(GlobalReadOnlyMode), false);
        public string GlobalToolbarMode => Read(nameof(GlobalToolbarMode), "");
        public string GlobalBlazorClientComponentOverride => Read(nameof(GlobalBlazorClientComponentOverride), "");
        public bool GlobalNavigateOnDoubleClickWithoutMenu => Read(nameof(GlobalNavigateOnDoubleClickWithoutMenu), false);
        public bool GlobalReadOnlyModeUseSaveAndLock => Read(nameof(GlobalReadOnlyModeUseSaveAndLock), false);
        public bool GlobalModalOfferOpenStandalone => Read(nameof(GlobalModalOfferOpenStandalone), false);
        public bool GlobalUnRootedAlwaysNew => Read(nameof(GlobalUnRootedAlwaysNew), false);
        public bool GlobalSeekerGridShowImportOnlyONTV => Read(nameof(GlobalSeekerGridShowImportOnlyONTV), false);
        public int GlobalSeekerGridExportFileMaxRows => Read(nameof(GlobalSeekerGridExportFileMaxRows), 10000);
    }

    /// <summary>A global action is enabled when its enable expression holds (or it has none).</summary>
    public class GlobalActionAndAccessGroupServiceImpl : IGlobalActionAndAccessGroupService
    {
        readonly EcoSpace _space;
        public GlobalActionAndAccessGroupServiceImpl(EcoSpace space) { _space = space; }
        public Publisher ChangeInAnyGlobalActionEnableOrVisiblePublisher => _space.Cache.Changed;
        public GlobalActionRuntimeResultMemory GetGlobalActionRuntimeResultMemory(Eco.Actions.Runtime.GlobalActionRuntime action)
        {
            return new GlobalActionRuntimeResultMemory(
                () => string.IsNullOrEmpty(action.EnableExpression) || _space.ActionLanguage.Evaluate(action.EnableExpression).GetValue<bool>(),
                () => action.VisibleDueToAccessGroups(_space, new HashSet<string>()));
        }
    }

    public static class ServiceSetup
    {
        public static void RegisterDefaultServices(EcoSpace es)
        {
            var ocl = new Eco.Ocl.OclServiceImpl(es);
            es.RegisterEcoService<IOclService>(ocl);
            es.RegisterEcoService<IActionLanguageService>(ocl);
            es.RegisterEcoService<IAsyncSupportService>(new AsyncSupportServiceImpl(es));
            es.RegisterEcoService<IStateService>(new StateServiceImpl());
            es.RegisterEcoService<IExternalIdService>(new ExternalIdServiceImpl(es));
            es.RegisterEcoService<IDirtyListService>(new DirtyListServiceImpl(es));
            es.RegisterEcoService<IDirtyListForContextService>(new DirtyListForContextServiceImpl(es));
            es.RegisterEcoService<IUndoService>(new UndoServiceImpl(es));
            es.RegisterEcoService<IPersistenceService>(new PersistenceServiceImpl(es));
            es.RegisterEcoService<IVariableFactoryService>(new VariableFactoryServiceImpl(es));
            es.RegisterEcoService<ITypeSystemService>(new TypeSystemServiceImpl(es));
            es.RegisterEcoService<IObjectFactoryService>(new ObjectFactoryServiceImpl(es));
            es.RegisterEcoService<IOpenDocumentService>(new OpenDocumentServiceImpl());
            es.RegisterEcoService<IMDrivenUITranslation>(new MDrivenUITranslationImpl());
            es.RegisterEcoService<IMDrivenMiscSettings>(new MDrivenMiscSettingsImpl(es));
            es.RegisterEcoService<IGlobalActionAndAccessGroupService>(new GlobalActionAndAccessGroupServiceImpl(es));
        }
    }
}
