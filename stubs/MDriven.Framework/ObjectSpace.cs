// Stand-in for the framework's object space (Eco.ObjectRepresentation, Eco.Subscription): objects with
// attributes and association ends held in memory per object space, loaded from and saved to one store per
// database slot, which stands in for the model server's database so a save in one session is seen by
// another. Dirty tracking, dirty contexts, undo recording and change subscriptions live here too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Eco.Services;
using Eco.Subscription;
using Eco.UmlRt;

namespace Eco.Subscription
{
    public interface ISubscriber
    {
        void Receive(object sender, EventArgs e);
    }

    public class SubscriberPair
    {
        public SubscriberPair(ISubscriber valueSubscriber, ISubscriber resubscribeSubscriber)
        {
            ValueSubscriber = valueSubscriber;
            ResubscribeSubscriber = resubscribeSubscriber;
        }
        public ISubscriber ValueSubscriber { get; }
        public ISubscriber ResubscribeSubscriber { get; }
    }

    /// <summary>Hands received notifications on to its Receive event until cancelled.</summary>
    public class EventSubscriber
    {
        class Adapter : ISubscriber
        {
            public EventSubscriber Owner;
            public void Receive(object sender, EventArgs e) => Owner?.Receive?.Invoke(sender, e);
        }
        Adapter _adapter;
        public EventSubscriber() { _adapter = new Adapter { Owner = this }; }
        public event EventHandler Receive;
        public ISubscriber AsISubscriber => _adapter;

        /// <summary>Publishers drop cancelled subscribers, so a new adapter takes new subscriptions.</summary>
        public void CancelAllSubscriptions()
        {
            _adapter.Owner = null;
            _adapter = new Adapter { Owner = this };
        }
        public void CleanForFree()
        {
            CancelAllSubscriptions();
            Receive = null;
        }
        public void PruneResources(bool lowMemoryCondition) { }
    }

    /// <summary>Notifies each subscriber once on the next change; subscribers subscribe again when they re-read.</summary>
    public class Publisher
    {
        readonly List<WeakReference<ISubscriber>> _subscribers = new List<WeakReference<ISubscriber>>();
        public void AddSubscription(ISubscriber subscriber)
        {
            if (subscriber == null) return;
            lock (_subscribers)
                _subscribers.Add(new WeakReference<ISubscriber>(subscriber));
        }
        public void Send(object sender, EventArgs e)
        {
            ISubscriber[] targets;
            lock (_subscribers)
            {
                targets = _subscribers.Select(w => w.TryGetTarget(out var s) ? s : null).Where(s => s != null).Distinct().ToArray();
                _subscribers.Clear();
            }
            foreach (var s in targets)
                s.Receive(sender, e);
        }
    }
}

namespace Eco.ObjectRepresentation
{
    public interface IEcoServiceProvider
    {
        T GetEcoService<T>() where T : class;
        object GetEcoService(Type serviceType);
    }

    public interface IElement
    {
        object AsObject { get; set; }
        IClassifier UmlType { get; }
        bool Mutable { get; }
        IObjectList AsObjectList { get; }
        T GetValue<T>();
        void SetValue<T>(T value);
        void Assign(object value);
        void SubscribeToValue(ISubscriber subscriber);
        IList<T> GetAsIList<T>();
    }

    public interface IObjectContainer
    {
        IClass UmlClass { get; }
    }

    /// <summary>Implemented by objects of the model: gives the object and the space it lives in.</summary>
    public interface IEcoObject
    {
        IObject AsIObject();
        IEcoServiceProvider Sp { get; }
    }

    public interface IProperty : IElement
    {
        IStructuralFeature StructuralFeature { get; }
    }

    public interface IProperties
    {
        IProperty this[string name] { get; }
        IProperty TryGetName(string name);
    }

    public interface IFeatured
    {
        IProperties Properties { get; }
    }

    public interface IObject : IElement, IObjectContainer, IEcoObject, IFeatured
    {
        bool Deleted { get; }
        void Delete();
        string ExternalId();
        string ExternalIdWithClassName();
        string DefaultStringRepresentation { get; }
        IEcoServiceProvider ServiceProvider { get; }
        IElement Element { get; }
    }

    public interface IObjectInstance : IObject { }

    public interface IObjectList : IElement, IList<IObject>
    {
        IClass UmlClass { get; }
        object AddNew();
    }

    public interface IExternalVariable
    {
        string Name { get; }
        IElement Element { get; }
    }

    public interface IExternalVariableList : IEnumerable<IExternalVariable>
    {
        int Count { get; }
        IExternalVariable this[string name] { get; }
    }

    public interface IModifiableVariableList : IExternalVariableList
    {
        void Add(string name, IElement element);
        void AddConstant(string name, object value);
        void Remove(string name);
    }

    public static class ElementExtensions
    {
        /// <summary>Null, or an element holding no value.</summary>
        public static bool IsNull(this IElement element) => element == null || element.AsObject == null;

        public static IObject AsIObject(this IElement element) => element as IObject ?? element?.AsObject as IObject;

        /// <summary>Converts a value to T the way the spaces store values: numbers widen, objects unwrap.</summary>
        public static T ConvertTo<T>(object value)
        {
            if (value == null) return default;
            if (value is T t) return t;
            if (value is IElement e && !(value is IObject)) return ConvertTo<T>(e.AsObject);
            if (value is EcoObject eo && eo.AsObject is T wrapped) return wrapped;
            var target = Eco.Support.TypeSupport.StripNullable(typeof(T));
            if (target == typeof(string)) return (T)(object)value.ToString();
            if (target.IsEnum) return (T)Enum.Parse(target, value.ToString());
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                return (T)Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
            throw new InvalidCastException("Cannot convert " + value.GetType().Name + " to " + typeof(T).Name);
        }
    }

    /// <summary>A text value of an open enumeration.</summary>
    public class DynamicEnumString
    {
        public DynamicEnumString(string value) { Value = value; }
        public string Value { get; }
        public override string ToString() => Value;
        public override bool Equals(object obj) => obj is DynamicEnumString d && d.Value == Value;
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
    }

    /// <summary>Common element behaviour over a value getter and an optional setter.</summary>
    public abstract class ElementBase : IElement
    {
        public abstract object AsObject { get; set; }
        public abstract IClassifier UmlType { get; }
        public virtual bool Mutable => false;
        public virtual IObjectList AsObjectList => AsObject as IObjectList;
        public T GetValue<T>() => ElementExtensions.ConvertTo<T>(AsObject);
        public void SetValue<T>(T value) => AsObject = value;
        public void Assign(object value) => AsObject = value is IElement e && !(value is IObject) ? e.AsObject : value;
        public virtual void SubscribeToValue(ISubscriber subscriber) { }
        public IList<T> GetAsIList<T>()
        {
            var v = AsObject;
            if (v is IEnumerable<IObject> objects)
                return objects.Select(o => ElementExtensions.ConvertTo<T>(o)).ToList();
            return v == null ? new List<T>() : new List<T> { ElementExtensions.ConvertTo<T>(v) };
        }
        public override string ToString() => AsObject?.ToString() ?? "";
    }

    /// <summary>A plain value: a constant, or a variable when mutable.</summary>
    public class ValueElement : ElementBase
    {
        object _value;
        readonly IClassifier _type;
        readonly bool _mutable;
        readonly Publisher _changed = new Publisher();
        public ValueElement(object value, IClassifier type, bool mutable)
        {
            _value = value;
            _type = type;
            _mutable = mutable;
        }
        public override object AsObject
        {
            get => _value;
            set
            {
                if (!_mutable) throw new InvalidOperationException("The element is a constant");
                var v = value is IElement e && !(value is IObject) ? e.AsObject : value;
                if (!Equals(v, _value))
                {
                    _value = v;
                    _changed.Send(this, EventArgs.Empty);
                }
            }
        }
        public override IClassifier UmlType => _type;
        public override bool Mutable => _mutable;
        public override void SubscribeToValue(ISubscriber subscriber) => _changed.AddSubscription(subscriber);
    }

    public class ExternalVariable : IExternalVariable
    {
        public ExternalVariable(string name, IElement element) { Name = name; Element = element; }
        public string Name { get; }
        public IElement Element { get; }
    }

    public class VariableList : IModifiableVariableList
    {
        readonly List<ExternalVariable> _vars = new List<ExternalVariable>();
        public int Count => _vars.Count;
        public IExternalVariable this[string name] => _vars.FirstOrDefault(v => v.Name == name) ?? _vars.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        public void Add(string name, IElement element)
        {
            Remove(name);
            _vars.Add(new ExternalVariable(name, element));
        }
        public void AddConstant(string name, object value) => Add(name, new ValueElement(value, null, false));
        public void Remove(string name) => _vars.RemoveAll(v => v.Name == name);
        public IEnumerator<IExternalVariable> GetEnumerator() => _vars.Cast<IExternalVariable>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One member of one object: reads and writes through the object.</summary>
    public class Property : ElementBase, IProperty
    {
        public Property(EcoObject owner, IStructuralFeature feature) { Owner = owner; StructuralFeature = feature; }
        public EcoObject Owner { get; }
        public IStructuralFeature StructuralFeature { get; }
        public override object AsObject
        {
            get => Owner.GetMemberValue(StructuralFeature);
            set => Owner.SetMemberValue(StructuralFeature, value);
        }
        public override IClassifier UmlType => StructuralFeature is IAssociationEnd ae && ae.IsMultiple ? new CollectionType(ae.Type_) : StructuralFeature.Type_;
        public override bool Mutable => !StructuralFeature.IsDerived;
        /// <summary>
        /// In this stub, subscribing to a member puts the subscriber on the whole space's change
        /// publisher, so any change in the space notifies it. The framework notifies only on
        /// changes to this member's value.
        /// </summary>
        public override void SubscribeToValue(ISubscriber subscriber) => Owner.Space.Cache.Changed.AddSubscription(subscriber);
    }

    public class Properties : IProperties
    {
        readonly EcoObject _owner;
        public Properties(EcoObject owner) { _owner = owner; }
        public IProperty this[string name] => TryGetName(name) ?? throw new Exception("No member named " + name + " in " + _owner.UmlClass.Name);
        public IProperty TryGetName(string name)
        {
            var f = _owner.UmlClass.AllStructuralFeatures.GetItemByName(name);
            if (f == null) return null;
            if (f is IAssociationEnd ae && ae.IsMultiple)
                return new Eco.Framework.Impl.Frontside.ObjectListPropertyAdapter(_owner, f);
            return new Property(_owner, f);
        }
    }

    /// <summary>An ordered list of objects; a list bound to a many-valued end writes through the owner.</summary>
    public class ObjectList : ElementBase, IObjectList
    {
        readonly List<IObject> _items;
        readonly Eco.Handles.EcoSpace _space;
        public ObjectList(Eco.Handles.EcoSpace space, IClass elementClass, IEnumerable<IObject> items)
        {
            _space = space;
            UmlClass = elementClass;
            _items = items?.ToList() ?? new List<IObject>();
        }
        public IClass UmlClass { get; }
        public override object AsObject { get => this; set => throw new InvalidOperationException("A list is not assignable"); }
        public override IClassifier UmlType => new CollectionType(UmlClass);
        public override IObjectList AsObjectList => this;
        public override bool Mutable => true;
        public IObject this[int index] { get => _items[index]; set => _items[index] = value; }
        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public virtual void Add(IObject item) { if (item != null) _items.Add(item); }
        public virtual bool Remove(IObject item) => _items.Remove(item);
        public virtual void Clear() => _items.Clear();
        public bool Contains(IObject item) => _items.Contains(item);
        public void CopyTo(IObject[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        public int IndexOf(IObject item) => _items.IndexOf(item);
        public virtual void Insert(int index, IObject item) => _items.Insert(index, item);
        public virtual void RemoveAt(int index) => Remove(_items[index]);
        public IEnumerator<IObject> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public virtual object AddNew()
        {
            var o = _space.Cache.CreateNew(UmlClass);
            Add(o);
            return o;
        }
        /// <summary>
        /// In this stub, the subscriber goes on the whole space's change publisher, so any change
        /// in the space notifies it, not just changes to this list.
        /// </summary>
        public override void SubscribeToValue(ISubscriber subscriber) => _space?.Cache.Changed.AddSubscription(subscriber);
        public override string ToString() => string.Join(",", _items.Select(o => o.ExternalId()));
    }

    /// <summary>
    /// An object of the model living in one object space. Attribute values and links are read from the
    /// store on first use; changes stay here until saved.
    /// </summary>
    public class EcoObject : ElementBase, IObjectInstance
    {
        internal readonly Dictionary<string, object> Attributes = new Dictionary<string, object>();
        internal readonly Dictionary<string, List<EcoObject>> Links = new Dictionary<string, List<EcoObject>>();
        object _wrapper;

        internal EcoObject(Eco.Handles.EcoSpace space, IClass umlClass, int id)
        {
            Space = space;
            UmlClass = umlClass;
            Id = id;
        }

        public Eco.Handles.EcoSpace Space { get; }
        public IClass UmlClass { get; }
        public int Id { get; internal set; }
        public bool IsNew => Id < 0;
        public bool Modified { get; internal set; }
        public bool Deleted { get; internal set; }
        public bool IsDirty => (IsNew && !Deleted) || Modified || (Deleted && !IsNew);
        public IProperties Properties => new Properties(this);
        public IEcoServiceProvider Sp => Space;
        public IEcoServiceProvider ServiceProvider => Space;
        public IObject AsIObject() => this;
        public IElement Element => this;
        public override IClassifier UmlType => UmlClass;
        public override bool Mutable => false;

        /// <summary>The object itself, or the typed wrapper its space gives for this class.</summary>
        public override object AsObject
        {
            get => _wrapper ??= Space.CreateWrapper(this) ?? this;
            set => throw new InvalidOperationException("An object is not assignable");
        }

        public string ExternalId() => ((UmlClass)UmlClass).Index + "!" + Id;
        public string ExternalIdWithClassName() => UmlClass.Name + "!" + Id;

        public string DefaultStringRepresentation
        {
            get
            {
                var exp = UmlClass.DefaultStringRepresentation;
                if (string.IsNullOrEmpty(exp))
                    return AsObject.ToString();
                return Space.Ocl.Evaluate(this, exp)?.AsObject?.ToString() ?? "";
            }
        }

        public void Delete()
        {
            if (Deleted) return;
            Space.Cache.Delete(this);
        }

        public object GetMemberValue(IStructuralFeature feature)
        {
            if (feature.IsDerived)
                return Space.Ocl.Evaluate(this, feature.DerivationOcl).AsObject;
            if (feature is IAssociationEnd end)
            {
                var targets = Space.Cache.GetLinks(this, end);
                if (end.IsMultiple)
                    return new Eco.Framework.Impl.Frontside.ObjectListPropertyAdapter(this, end);
                return targets.FirstOrDefault(t => !t.Deleted);
            }
            Space.Cache.EnsureLoaded(this);
            return Attributes.TryGetValue(feature.Name, out var v) ? v : DefaultFor(feature);
        }

        internal static object DefaultFor(IStructuralFeature feature)
        {
            var t = feature.Type_?.ObjectType;
            if (t == null || !t.IsValueType || Nullable.GetUnderlyingType(t) != null) return null;
            return Activator.CreateInstance(t);
        }

        public void SetMemberValue(IStructuralFeature feature, object value)
        {
            if (feature.IsDerived)
                throw new InvalidOperationException(feature.Name + " is derived and cannot be set");
            if (value is IElement e && !(value is IObject))
                value = e.AsObject;
            if (value is IEcoObject eco && !(value is EcoObject))
                value = eco.AsIObject();
            if (feature is IAssociationEnd end)
            {
                if (end.IsMultiple)
                    throw new InvalidOperationException(feature.Name + " is a list; add to it or remove from it");
                Space.Cache.SetSingleLink(this, end, value as EcoObject);
                return;
            }
            Space.Cache.SetAttribute(this, feature, ConvertForAttribute(feature, value));
        }

        static object ConvertForAttribute(IStructuralFeature feature, object value)
        {
            var t = feature.Type_?.ObjectType;
            if (value == null || t == null) return value;
            var target = Eco.Support.TypeSupport.StripNullable(t);
            if (target.IsInstanceOfType(value)) return value;
            if (target == typeof(string)) return value.ToString();
            if (target == typeof(DynamicEnumString)) return new DynamicEnumString(value.ToString());
            if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target))
                return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
            return value;
        }

        internal void SetWrapper(object wrapper) => _wrapper = wrapper;

        public override string ToString() => UmlClass.Name + "!" + Id;
    }
}

namespace Eco.Framework.Impl.Frontside
{
    using Eco.ObjectRepresentation;

    /// <summary>The list behind a many-valued association end: adding and removing changes the links.</summary>
    public class ObjectListPropertyAdapter : ObjectList, IProperty
    {
        readonly EcoObject _owner;
        readonly IAssociationEnd _end;
        public ObjectListPropertyAdapter(EcoObject owner, IStructuralFeature end)
            : base(owner.Space, (IClass)end.Type_, owner.Space.Cache.GetLinks(owner, (IAssociationEnd)end).Where(o => !o.Deleted))
        {
            _owner = owner;
            _end = (IAssociationEnd)end;
        }
        public IStructuralFeature StructuralFeature => _end;
        public override void Add(IObject item)
        {
            if (item == null || Contains(item)) return;
            base.Add(item);
            _owner.Space.Cache.AddLink(_owner, _end, (EcoObject)item);
        }
        public override bool Remove(IObject item)
        {
            var r = base.Remove(item);
            if (r) _owner.Space.Cache.RemoveLink(_owner, _end, (EcoObject)item);
            return r;
        }
        public override void Clear()
        {
            foreach (var o in this.ToList()) Remove(o);
        }
        public override void Insert(int index, IObject item) => Add(item);
        public override object AddNew()
        {
            var o = _owner.Space.Cache.CreateNew((IClass)_end.Type_);
            Add(o);
            return o;
        }
    }

    public static class MemberPropertyAdapter
    {
        /// <summary>Cuts a string to the member's Eco.Length tagged value, when it has one.</summary>
        public static void TrimStringValueToMaxLen(IProperty property, ref string value)
        {
            var len = property?.StructuralFeature?.TaggedValues.ValueForTag(EcoTaggedValues.Length.Tag, "-1");
            if (value != null && int.TryParse(len, out var max) && max > 0 && value.Length > max)
                value = value.Substring(0, max);
        }
    }
}

namespace Eco.Persistence
{
    using System.Globalization;
    using Eco.ObjectRepresentation;

    /// <summary>A stored object: its class and its attribute values.</summary>
    public class StoredObject
    {
        public string ClassName;
        public Dictionary<string, object> Attributes = new Dictionary<string, object>();
    }

    /// <summary>
    /// The database of one app slot: objects by id and links per association, in insertion order.
    /// Every save raises the version, so spaces know to refresh.
    /// </summary>
    public class ObjectStore
    {
        static readonly Dictionary<string, ObjectStore> _stores = new Dictionary<string, ObjectStore>();
        public static ObjectStore ForDatabase(string databaseId)
        {
            lock (_stores)
            {
                if (!_stores.TryGetValue(databaseId, out var s))
                    _stores.Add(databaseId, s = new ObjectStore());
                return s;
            }
        }

        public readonly object Lock = new object();
        public readonly Dictionary<int, StoredObject> Objects = new Dictionary<int, StoredObject>();
        public readonly Dictionary<string, List<(int first, int second)>> Links = new Dictionary<string, List<(int first, int second)>>();
        public int NextId = 1;
        public long Version;
        public DateTime LastSave = DateTime.MinValue;

        public List<(int first, int second)> LinksOf(string association)
        {
            if (!Links.TryGetValue(association, out var l))
                Links.Add(association, l = new List<(int first, int second)>());
            return l;
        }
    }

    public static class DatablockConverter
    {
        public static string ConvertValueToString(IClassifier type, object value)
        {
            if (value == null) return null;
            return value switch
            {
                DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
                double d => d.ToString(CultureInfo.InvariantCulture),
                decimal d => d.ToString(CultureInfo.InvariantCulture),
                float d => d.ToString(CultureInfo.InvariantCulture),
                bool b => b ? "True" : "False",
                byte[] bytes => Convert.ToBase64String(bytes),
                _ => value.ToString()
            };
        }

        public static object ConvertValueFromString(Type type, string value)
        {
            var t = Eco.Support.TypeSupport.StripNullable(type);
            if (value == null || (value == "" && t != typeof(string) && Nullable.GetUnderlyingType(type) != null))
                return null;
            if (t == null || t == typeof(string) || t == typeof(object)) return value;
            if (t == typeof(bool)) return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
            if (t == typeof(DateTime)) return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (t == typeof(TimeSpan)) return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            if (t == typeof(Guid)) return Guid.Parse(value);
            if (t == typeof(byte[])) return Convert.FromBase64String(value);
            if (t == typeof(DynamicEnumString)) return new DynamicEnumString(value);
            if (t.IsEnum) return Enum.Parse(t, value);
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
    }
}
