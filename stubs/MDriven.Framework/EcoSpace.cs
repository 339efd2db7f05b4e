// Stand-in for the framework's object space handles (Eco.Handles): EcoSpace and DefaultEcoSpace with their
// services, and the object cache that loads from and saves to the slot's store, records undo and feeds the
// dirty contexts.
using System;
using System.Collections.Generic;
using System.Linq;
using Eco.ObjectRepresentation;
using Eco.Persistence;
using Eco.Services;
using Eco.Subscription;
using Eco.UmlRt;

namespace Eco.Handles
{
    public class RootedHandle { }

    public static class DisplayQueue
    {
        public static bool DisplayQueueTurnedOn { get; set; } = true;
    }

    /// <summary>An object space over one type system and the store of one app slot.</summary>
    public class EcoSpace : IEcoServiceProvider, IDisposable
    {
        readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();
        bool _active;

        public EcoSpace(IEcoTypeSystem typeSystem, ObjectStore store)
        {
            TypeSystem = typeSystem;
            Cache = new ObjectCache(this, store);
            Eco.Services.Impl.ServiceSetup.RegisterDefaultServices(this);
        }

        public IEcoTypeSystem TypeSystem { get; protected set; }
        public ObjectCache Cache { get; }
        public readonly object SyncRoot = new object();

        public bool AllowDeactivateDirty { get; set; }

        /// <summary>Deactivating forgets every loaded object and every unsaved change.</summary>
        public bool Active
        {
            get => _active;
            set
            {
                if (_active && !value)
                {
                    if (!AllowDeactivateDirty && Cache.DirtyObjects().Any())
                        throw new InvalidOperationException("The space has unsaved changes");
                    Cache.Clear();
                    (GetEcoService<IUndoService>() as Eco.Services.Impl.UndoServiceImpl)?.Clear();
                    (GetEcoService<IDirtyListForContextService>() as Eco.Services.Impl.DirtyListForContextServiceImpl)?.Clear();
                }
                _active = value;
            }
        }

        public IOclService Ocl => GetEcoService<IOclService>();
        public IActionLanguageService ActionLanguage => GetEcoService<IActionLanguageService>();
        public IVariableFactoryService VariableFactory => GetEcoService<IVariableFactoryService>();
        public IExternalIdService ExternalIds => GetEcoService<IExternalIdService>();
        public IObjectFactoryService ObjectFactory => GetEcoService<IObjectFactoryService>();
        public IPersistenceService Persistence => GetEcoService<IPersistenceService>();

        public void RegisterEcoService<T>(T service) where T : class
        {
            lock (_services)
                _services[typeof(T)] = service;
        }

        public T GetEcoService<T>() where T : class => GetEcoService(typeof(T)) as T;

        public object GetEcoService(Type serviceType)
        {
            lock (_services)
                return _services.TryGetValue(serviceType, out var s) ? s : null;
        }

        /// <summary>The typed object a space hands out for an object of a class, or null for the plain object.</summary>
        public virtual object CreateWrapper(EcoObject o) => null;

        public virtual void PruneResources(bool lowMemoryCondition) { }

        public virtual void Dispose()
        {
            _active = false;
            Cache.Clear();
        }
    }

    /// <summary>An object space with the application-wide settings of the model.</summary>
    public class DefaultEcoSpace : EcoSpace
    {
        public DefaultEcoSpace(IEcoTypeSystem typeSystem, ObjectStore store) : base(typeSystem, store) { }

        IMDrivenMiscSettings Misc => GetEcoService<IMDrivenMiscSettings>();
        public bool GlobalBlazorClient => Misc?.GlobalBlazorClient ?? false;
        public bool GlobalCenteredPopUp => Misc?.GlobalCenteredPopUp ?? false;
        public bool GlobalHideActionOnDisable => Misc?.GlobalHideActionOnDisable ?? false;
        public bool GlobalReadOnlyMode => Misc?.GlobalReadOnlyMode ?? false;
        public string GlobalToolbarMode => Misc?.GlobalToolbarMode ?? "";
        public string GlobalBlazorClientComponentOverride => Misc?.GlobalBlazorClientComponentOverride ?? "";
        public bool GlobalNavigateOnDoubleClickWithoutMenu => Misc?.GlobalNavigateOnDoubleClickWithoutMenu ?? false;
        public bool GlobalReadOnlyModeUseSaveAndLock => Misc?.GlobalReadOnlyModeUseSaveAndLock ?? false;
        public bool GlobalModalOfferOpenStandalone => Misc?.GlobalModalOfferOpenStandalone ?? false;
        public bool GlobalUnRootedAlwaysNew => Misc?.GlobalUnRootedAlwaysNew ?? false;
        public bool GlobalSeekerGridShowImportOnlyONTV => Misc?.GlobalSeekerGridShowImportOnlyONTV ?? false;
        public int GlobalSeekerGridExportFileMaxRows => Misc?.GlobalSeekerGridExportFileMaxRows ?? 10000;

        /// <summary>True when the model has SysViewStateCookie with the members sharing a view needs.</summary>
        public bool ModelPatternCheck_SysViewStateCookie()
        {
            var c = TypeSystem.GetClassifierByName("SysViewStateCookie") as IClass;
            return c != null && new[] { "View", "RootId", "Cookie" }.All(n => c.AllStructuralFeatures.GetItemByName(n) is IAttribute);
        }

        public EcoRuntimeInformation GetRuntimeInformation(IExecutionAndDebug owner, DebugSettingsStack settings, int depth)
        {
            return new DefaultEcoSpaceRuntimeInformation
            {
                LoadedObjects = Cache.LoadedCount,
                DirtyObjects = Cache.DirtyObjects().Count(),
                CheckSum = TypeSystem?.CheckSum ?? 0
            };
        }

        public class DefaultEcoSpaceRuntimeInformation : EcoRuntimeInformation
        {
            public int LoadedObjects;
            public int DirtyObjects;
            public int CheckSum;
        }
    }

    /// <summary>
    /// The objects one space has loaded or created. Reads fall through to the store; changes are kept here,
    /// recorded for undo and handed to the current dirty context until saved or discarded.
    /// </summary>
    public class ObjectCache
    {
        readonly EcoSpace _space;
        readonly Dictionary<int, EcoObject> _objects = new Dictionary<int, EcoObject>();
        readonly HashSet<EcoObject> _loaded = new HashSet<EcoObject>();
        int _nextTempId = -1;
        long _syncedVersion;

        public ObjectCache(EcoSpace space, ObjectStore store)
        {
            _space = space;
            Store = store;
            _syncedVersion = store.Version;
        }

        public ObjectStore Store { get; }
        public Publisher Changed { get; } = new Publisher();
        public int LoadedCount => _objects.Count;
        Eco.Services.Impl.UndoServiceImpl Undo => _space.GetEcoService<IUndoService>() as Eco.Services.Impl.UndoServiceImpl;
        Eco.Services.Impl.DirtyListForContextServiceImpl Contexts => _space.GetEcoService<IDirtyListForContextService>() as Eco.Services.Impl.DirtyListForContextServiceImpl;

        internal void Clear()
        {
            lock (_objects)
            {
                _objects.Clear();
                _loaded.Clear();
            }
        }

        public void NotifyChanged() => Changed.Send(_space, EventArgs.Empty);

        public IEnumerable<EcoObject> DirtyObjects()
        {
            lock (_objects)
                return _objects.Values.Where(o => o.IsDirty).ToList();
        }

        public EcoObject Get(int id)
        {
            lock (_objects)
            {
                if (_objects.TryGetValue(id, out var o))
                    return o;
                StoredObject so;
                lock (Store.Lock)
                    Store.Objects.TryGetValue(id, out so);
                if (so == null) return null;
                var c = _space.TypeSystem.GetClassifierByName(so.ClassName) as IClass;
                if (c == null) return null;
                o = new EcoObject(_space, c, id);
                _objects.Add(id, o);
                return o;
            }
        }

        public IEnumerable<EcoObject> AllInstances(IClass c)
        {
            List<int> ids;
            lock (Store.Lock)
                ids = Store.Objects.Where(kv => _space.TypeSystem.GetClassifierByName(kv.Value.ClassName) is IClass sc && sc.ConformsTo(c)).Select(kv => kv.Key).OrderBy(i => i).ToList();
            var result = ids.Select(Get).Where(o => o != null && !o.Deleted).ToList();
            lock (_objects)
                result.AddRange(_objects.Values.Where(o => o.IsNew && !o.Deleted && o.UmlClass.ConformsTo(c)).OrderByDescending(o => o.Id));
            return result;
        }

        public EcoObject CreateNew(IClass c)
        {
            if (c == null) throw new ArgumentNullException(nameof(c));
            EcoObject o;
            lock (_objects)
            {
                o = new EcoObject(_space, c, _nextTempId--);
                _objects.Add(o.Id, o);
                _loaded.Add(o);
            }
            Undo?.Record(new Eco.Services.Impl.UndoChange { Object = o, Kind = Eco.Services.Impl.UndoChangeKind.Create });
            Contexts?.Touch(o);
            NotifyChanged();
            return o;
        }

        public void EnsureLoaded(EcoObject o)
        {
            lock (_objects)
            {
                if (o.IsNew || _loaded.Contains(o)) return;
                lock (Store.Lock)
                {
                    if (Store.Objects.TryGetValue(o.Id, out var so))
                        foreach (var kv in so.Attributes)
                            o.Attributes[kv.Key] = kv.Value is byte[] b ? (byte[])b.Clone() : kv.Value;
                }
                _loaded.Add(o);
            }
        }

        static bool IsPrimary(IAssociationEnd end) => ((UmlAssociationEnd)end).IsPrimary;

        /// <summary>The linked objects of one end, read from the store the first time.</summary>
        public List<EcoObject> GetLinks(EcoObject o, IAssociationEnd end)
        {
            lock (_objects)
            {
                if (o.Links.TryGetValue(end.Name, out var list))
                    return list;
                list = new List<EcoObject>();
                if (!o.IsNew)
                {
                    List<int> ids;
                    lock (Store.Lock)
                    {
                        var links = Store.LinksOf(end.AssociationName);
                        ids = IsPrimary(end) ? links.Where(l => l.first == o.Id).Select(l => l.second).ToList()
                                             : links.Where(l => l.second == o.Id).Select(l => l.first).ToList();
                    }
                    list.AddRange(ids.Select(Get).Where(t => t != null));
                }
                o.Links[end.Name] = list;
                return list;
            }
        }

        void MarkDirty(EcoObject o)
        {
            if (!o.IsNew) o.Modified = true;
            Contexts?.Touch(o);
        }

        public void SetAttribute(EcoObject o, IStructuralFeature feature, object value)
        {
            EnsureLoaded(o);
            if (!o.Attributes.TryGetValue(feature.Name, out var old))
                old = EcoObject.DefaultFor(feature);
            if (Equals(old, value))
                return;
            Undo?.Record(new Eco.Services.Impl.UndoChange { Object = o, Kind = Eco.Services.Impl.UndoChangeKind.Attribute, Member = feature.Name, Old = old, New = value });
            o.Attributes[feature.Name] = value;
            MarkDirty(o);
            NotifyChanged();
        }

        /// <summary>Sets a single-valued end and keeps the other end in step; an object on a many end is not changed by it.</summary>
        public void SetSingleLink(EcoObject o, IAssociationEnd end, EcoObject target)
        {
            var mine = GetLinks(o, end);
            var old = mine.FirstOrDefault();
            if (old == target) return;
            Undo?.Record(new Eco.Services.Impl.UndoChange { Object = o, Kind = Eco.Services.Impl.UndoChangeKind.Link, Member = end.Name, Old = old, New = target });
            var other = end.OtherEnd;
            if (old != null)
            {
                GetLinks(old, other).Remove(o);
                if (!other.IsMultiple) MarkDirty(old);
            }
            mine.Clear();
            if (target != null)
            {
                mine.Add(target);
                var theirs = GetLinks(target, other);
                if (!other.IsMultiple)
                {
                    foreach (var prev in theirs.ToList())
                        if (prev != o)
                        {
                            GetLinks(prev, end).Remove(target);
                            MarkDirty(prev);
                        }
                    theirs.Clear();
                }
                if (!theirs.Contains(o)) theirs.Add(o);
                if (!other.IsMultiple) MarkDirty(target);
            }
            MarkDirty(o);
            NotifyChanged();
        }

        public void AddLink(EcoObject owner, IAssociationEnd manyEnd, EcoObject item)
        {
            if (!manyEnd.OtherEnd.IsMultiple)
            {
                SetSingleLink(item, manyEnd.OtherEnd, owner);
                return;
            }
            var mine = GetLinks(owner, manyEnd);
            if (mine.Contains(item)) return;
            Undo?.Record(new Eco.Services.Impl.UndoChange { Object = owner, Kind = Eco.Services.Impl.UndoChangeKind.ListAdd, Member = manyEnd.Name, New = item });
            mine.Add(item);
            var theirs = GetLinks(item, manyEnd.OtherEnd);
            if (!theirs.Contains(owner)) theirs.Add(owner);
            MarkDirty(owner);
            MarkDirty(item);
            NotifyChanged();
        }

        public void RemoveLink(EcoObject owner, IAssociationEnd manyEnd, EcoObject item)
        {
            if (!manyEnd.OtherEnd.IsMultiple)
            {
                if (GetLinks(item, manyEnd.OtherEnd).Contains(owner))
                    SetSingleLink(item, manyEnd.OtherEnd, null);
                return;
            }
            if (!GetLinks(owner, manyEnd).Remove(item)) return;
            Undo?.Record(new Eco.Services.Impl.UndoChange { Object = owner, Kind = Eco.Services.Impl.UndoChangeKind.ListRemove, Member = manyEnd.Name, Old = item });
            GetLinks(item, manyEnd.OtherEnd).Remove(owner);
            MarkDirty(owner);
            MarkDirty(item);
            NotifyChanged();
        }

        /// <summary>Unlinks the object from everything and marks it deleted; composite parts go with it.</summary>
        public void Delete(EcoObject o)
        {
            foreach (var end in o.UmlClass.AllStructuralFeatures.OfType<IAssociationEnd>().ToList())
            {
                foreach (var t in GetLinks(o, end).ToList())
                {
                    if (end.Aggregation == AggregationKind.Composite && !t.Deleted)
                        Delete(t);
                    else if (end.IsMultiple)
                        RemoveLink(o, end, t);
                    else
                        SetSingleLink(o, end, null);
                }
            }
            Undo?.Record(new Eco.Services.Impl.UndoChange { Object = o, Kind = Eco.Services.Impl.UndoChangeKind.Delete });
            o.Deleted = true;
            MarkDirty(o);
            NotifyChanged();
        }

        internal void Undelete(EcoObject o)
        {
            o.Deleted = false;
            NotifyChanged();
        }

        /// <summary>Writes the objects to the store: new ones get their ids first, deleted ones leave it.</summary>
        public void Save(IEnumerable<IObject> objects)
        {
            var list = objects.OfType<EcoObject>().Where(o => o.Space == _space && o.IsDirty).Distinct().ToList();
            if (list.Count == 0) return;
            lock (_objects)
            lock (Store.Lock)
            {
                foreach (var o in list.Where(o => o.IsNew && !o.Deleted))
                {
                    _objects.Remove(o.Id);
                    o.Id = Store.NextId++;
                    _objects[o.Id] = o;
                }
                foreach (var o in list)
                {
                    if (o.Deleted)
                    {
                        if (o.Id > 0)
                        {
                            Store.Objects.Remove(o.Id);
                            foreach (var links in Store.Links.Values)
                                links.RemoveAll(l => l.first == o.Id || l.second == o.Id);
                        }
                        _objects.Remove(o.Id);
                        continue;
                    }
                    EnsureLoaded(o);
                    var so = new StoredObject { ClassName = o.UmlClass.Name };
                    foreach (var a in o.UmlClass.AllStructuralFeatures.OfType<IAttribute>().Where(a => !a.IsDerived))
                        if (o.Attributes.TryGetValue(a.Name, out var v))
                            so.Attributes[a.Name] = v is byte[] b ? (byte[])b.Clone() : v;
                    Store.Objects[o.Id] = so;
                    foreach (var end in o.UmlClass.AllStructuralFeatures.OfType<IAssociationEnd>().Where(e => !e.IsDerived))
                    {
                        if (!o.Links.TryGetValue(end.Name, out var targets)) continue;
                        var links = Store.LinksOf(end.AssociationName);
                        bool primary = IsPrimary(end);
                        links.RemoveAll(l => primary ? l.first == o.Id : l.second == o.Id);
                        foreach (var t in targets.Where(t => t.Id > 0 && !t.Deleted))
                            links.Add(primary ? (o.Id, t.Id) : (t.Id, o.Id));
                    }
                    o.Modified = false;
                }
                Store.Version++;
                Store.LastSave = DateTime.Now;
                _syncedVersion = Store.Version;
            }
            NotifyChanged();
        }

        /// <summary>New objects are dropped; changed and deleted ones go back to what the store holds.</summary>
        public void Discard(IEnumerable<IObject> objects)
        {
            var list = objects.OfType<EcoObject>().Where(o => o.Space == _space).ToList();
            lock (_objects)
            {
                foreach (var o in list)
                {
                    if (o.IsNew)
                    {
                        o.Deleted = true;
                        _objects.Remove(o.Id);
                        foreach (var other in _objects.Values)
                            foreach (var l in other.Links.Values)
                                l.Remove(o);
                    }
                    else
                    {
                        Forget(o);
                        o.Modified = false;
                        o.Deleted = false;
                    }
                }
                foreach (var o in list.Where(o => !o.IsNew))
                    foreach (var other in _objects.Values.Where(x => !x.IsDirty))
                        other.Links.Clear();
            }
            NotifyChanged();
        }

        void Forget(EcoObject o)
        {
            o.Attributes.Clear();
            o.Links.Clear();
            _loaded.Remove(o);
        }

        /// <summary>Picks up what other spaces saved: clean objects are read again, gone ones leave.</summary>
        public bool Refresh()
        {
            long version;
            lock (Store.Lock) version = Store.Version;
            if (version == _syncedVersion) return false;
            lock (_objects)
            {
                _syncedVersion = version;
                var dirty = new HashSet<EcoObject>(_objects.Values.Where(o => o.IsDirty || o.IsNew));
                foreach (var o in _objects.Values.ToList())
                {
                    if (dirty.Contains(o)) continue;
                    bool exists;
                    lock (Store.Lock) exists = Store.Objects.ContainsKey(o.Id);
                    if (!exists)
                    {
                        o.Deleted = true;
                        _objects.Remove(o.Id);
                        continue;
                    }
                    o.Attributes.Clear();
                    _loaded.Remove(o);
                    foreach (var key in o.Links.Keys.ToList())
                        if (!o.Links[key].Any(dirty.Contains))
                            o.Links.Remove(key);
                }
            }
            NotifyChanged();
            return true;
        }

        internal void ApplyUndo(Eco.Services.Impl.UndoChange c, bool reverse)
        {
            var o = c.Object;
            switch (c.Kind)
            {
                case Eco.Services.Impl.UndoChangeKind.Attribute:
                    SetAttribute(o, o.UmlClass.AllStructuralFeatures.GetItemByName(c.Member), reverse ? c.Old : c.New);
                    break;
                case Eco.Services.Impl.UndoChangeKind.Link:
                    SetSingleLink(o, (IAssociationEnd)o.UmlClass.AllStructuralFeatures.GetItemByName(c.Member), (EcoObject)(reverse ? c.Old : c.New));
                    break;
                case Eco.Services.Impl.UndoChangeKind.ListAdd:
                case Eco.Services.Impl.UndoChangeKind.ListRemove:
                    var end = (IAssociationEnd)o.UmlClass.AllStructuralFeatures.GetItemByName(c.Member);
                    bool add = (c.Kind == Eco.Services.Impl.UndoChangeKind.ListAdd) != reverse;
                    if (add) AddLink(o, end, (EcoObject)(c.New ?? c.Old)); else RemoveLink(o, end, (EcoObject)(c.Old ?? c.New));
                    break;
                case Eco.Services.Impl.UndoChangeKind.Create:
                    if (reverse) { o.Deleted = true; MarkDirty(o); } else Undelete(o);
                    break;
                case Eco.Services.Impl.UndoChangeKind.Delete:
                    if (reverse) { Undelete(o); MarkDirty(o); } else { o.Deleted = true; MarkDirty(o); }
                    break;
            }
            NotifyChanged();
        }
    }
}
