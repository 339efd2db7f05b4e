// Stand-in for the framework's runtime model (Eco.UmlRt): classes, attributes, association ends, methods,
// simple types and tagged values, read from the stand-in's own small XML model format (see ModelFile below).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Eco.UmlRt
{
    public enum ClassifierType { Class, DataType, Enumeration, Collection, Tuple }
    public enum ScopeKind { Instance, Static }
    public enum AggregationKind { None, Shared, Composite }

    public interface ITaggedValue
    {
        string Tag { get; }
        string Value { get; }
    }

    public interface ITaggedValueCollection : IEnumerable<ITaggedValue>
    {
        int Count { get; }
        ITaggedValue GetItemByTag(string tag);
        string ValueForTag(string tag, string defaultValue);
        bool ValueForTagBoolean(string tag, bool defaultValue);
    }

    public interface IModelElement
    {
        string Name { get; }
        ITaggedValueCollection TaggedValues { get; }
    }

    public interface IClassifier : IModelElement
    {
        Type ObjectType { get; }
        ClassifierType ClassifierType { get; }
        IModelElement IModelElement { get; }
        bool ConformsTo(IClassifier other);
    }

    public interface ISimpleType : IClassifier { }

    public interface IStructuralFeature : IModelElement
    {
        IClassifier Type_ { get; }
        IClass Owner { get; }
        bool IsDerived { get; }
        string DerivationOcl { get; }
    }

    public interface IAttribute : IStructuralFeature
    {
        bool AllowNull { get; }
    }

    public interface IAssociationEnd : IStructuralFeature
    {
        bool IsMultiple { get; }
        string Multiplicity { get; }
        IAssociationEnd OtherEnd { get; }
        AggregationKind Aggregation { get; }
        bool IsNavigable { get; }
        string AssociationName { get; }
    }

    public interface IParameter
    {
        string Name { get; }
        IClassifier Type { get; }
    }

    public interface IMethod : IModelElement
    {
        IList<IParameter> Parameters { get; }
        IClassifier ReturnType { get; }
        ScopeKind OwnerScope { get; }
        IClass Owner { get; }
        string Body { get; }
    }

    public interface IClass : IClassifier
    {
        IClass SuperClass { get; }
        bool Persistent { get; }
        bool IsSingleton { get; }
        string DefaultStringRepresentation { get; }
        FeatureCollection<IStructuralFeature> AllStructuralFeatures { get; }
        FeatureCollection<IMethod> AllMethods { get; }
    }

    public interface IEcoTypeSystem
    {
        FeatureCollection<IClass> AllClasses { get; }
        IClassifier GetClassifierByName(string name);
        IClassifier GetClassifierByType(Type type);
        int CheckSum { get; }
        bool IsRunnable { get; }
        string NonRunnableReason { get; }
    }

    /// <summary>A named collection with lookup by name (case-sensitive first, then ignoring case).</summary>
    public class FeatureCollection<T> : IEnumerable<T> where T : class, IModelElement
    {
        readonly List<T> _items = new List<T>();
        public FeatureCollection() { }
        public FeatureCollection(IEnumerable<T> items) { _items.AddRange(items); }
        public int Count => _items.Count;
        public T this[int i] => _items[i];
        public T this[string name] => GetItemByName(name);
        public void Add(T item) => _items.Add(item);
        public T GetItemByName(string name)
        {
            if (name == null) return null;
            return _items.FirstOrDefault(i => i.Name == name) ?? _items.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase));
        }
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class TaggedValue : ITaggedValue
    {
        public TaggedValue(string tag, string value) { Tag = tag; Value = value; }
        public string Tag { get; }
        public string Value { get; set; }
    }

    public class TaggedValueCollection : ITaggedValueCollection
    {
        readonly List<TaggedValue> _items = new List<TaggedValue>();
        public int Count => _items.Count;
        public ITaggedValue GetItemByTag(string tag) => _items.FirstOrDefault(t => string.Equals(t.Tag, tag, StringComparison.OrdinalIgnoreCase));
        public string ValueForTag(string tag, string defaultValue) => GetItemByTag(tag)?.Value ?? defaultValue;
        public bool ValueForTagBoolean(string tag, bool defaultValue)
        {
            var v = GetItemByTag(tag)?.Value;
            return v == null ? defaultValue : string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }
        public void Set(string tag, string value)
        {
            var existing = _items.FirstOrDefault(t => string.Equals(t.Tag, tag, StringComparison.OrdinalIgnoreCase));
            if (existing != null) existing.Value = value; else _items.Add(new TaggedValue(tag, value));
        }
        public IEnumerator<ITaggedValue> GetEnumerator() => _items.Cast<ITaggedValue>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static TaggedValueCollection FromXml(XElement e)
        {
            var tvs = new TaggedValueCollection();
            if (e != null)
                foreach (var tv in e.Elements("TaggedValue"))
                    tvs.Set((string)tv.Attribute("Tag"), (string)tv.Attribute("Value") ?? tv.Value);
            return tvs;
        }
    }

    public class SimpleType : ISimpleType
    {
        public SimpleType(string name, Type type) { Name = name; ObjectType = type; }
        public string Name { get; }
        public Type ObjectType { get; }
        public ClassifierType ClassifierType => ClassifierType.DataType;
        public ITaggedValueCollection TaggedValues { get; } = new TaggedValueCollection();
        public IModelElement IModelElement => this;
        public bool ConformsTo(IClassifier other) => other != null && (other == this || other.ObjectType == ObjectType || TypeSupportIsAssignable(other.ObjectType));
        bool TypeSupportIsAssignable(Type t) => t != null && Eco.Support.TypeSupport.StripNullable(t) == Eco.Support.TypeSupport.StripNullable(ObjectType);
        public override string ToString() => Name;
    }

    /// <summary>The type of a collection valued element: a collection of its ElementType.</summary>
    public class CollectionType : IClassifier
    {
        public CollectionType(IClassifier elementType) { ElementType = elementType; }
        public IClassifier ElementType { get; }
        public string Name => "Collection(" + ElementType?.Name + ")";
        public Type ObjectType => typeof(Eco.ObjectRepresentation.IObjectList);
        public ClassifierType ClassifierType => ClassifierType.Collection;
        public ITaggedValueCollection TaggedValues { get; } = new TaggedValueCollection();
        public IModelElement IModelElement => this;
        public bool ConformsTo(IClassifier other) => other is CollectionType;
    }

    public class UmlClass : IClass
    {
        internal readonly List<IStructuralFeature> OwnFeatures = new List<IStructuralFeature>();
        internal readonly List<IMethod> OwnMethods = new List<IMethod>();
        public UmlClass(string name, int index) { Name = name; Index = index; }
        public string Name { get; }
        public int Index { get; }
        public IClass SuperClass { get; internal set; }
        public bool Persistent { get; internal set; } = true;
        public bool IsSingleton { get; internal set; }
        public string DefaultStringRepresentation { get; internal set; } = "";
        public Type ObjectType { get; internal set; } = typeof(Eco.ObjectRepresentation.EcoObject);
        public ClassifierType ClassifierType => ClassifierType.Class;
        public ITaggedValueCollection TaggedValues { get; internal set; } = new TaggedValueCollection();
        public IModelElement IModelElement => this;
        public FeatureCollection<IStructuralFeature> AllStructuralFeatures =>
            new FeatureCollection<IStructuralFeature>((SuperClass != null ? SuperClass.AllStructuralFeatures : Enumerable.Empty<IStructuralFeature>()).Concat(OwnFeatures));
        public FeatureCollection<IMethod> AllMethods =>
            new FeatureCollection<IMethod>((SuperClass != null ? SuperClass.AllMethods : Enumerable.Empty<IMethod>()).Concat(OwnMethods));
        public bool ConformsTo(IClassifier other)
        {
            for (IClass c = this; c != null; c = c.SuperClass)
                if (c == other || (other != null && c.Name == other.Name))
                    return true;
            return false;
        }
        public override string ToString() => Name;
    }

    public class UmlAttribute : IAttribute
    {
        public string Name { get; internal set; }
        public IClassifier Type_ { get; internal set; }
        public IClass Owner { get; internal set; }
        public bool AllowNull { get; internal set; }
        public bool IsDerived => !string.IsNullOrEmpty(DerivationOcl);
        public string DerivationOcl { get; internal set; }
        public ITaggedValueCollection TaggedValues { get; internal set; } = new TaggedValueCollection();
        public override string ToString() => Owner?.Name + "." + Name;
    }

    public class UmlAssociationEnd : IAssociationEnd
    {
        public string Name { get; internal set; }
        public IClassifier Type_ { get; internal set; }
        public IClass Owner { get; internal set; }
        public bool IsMultiple => Multiplicity != null && (Multiplicity.EndsWith("*") || Multiplicity.EndsWith("n"));
        public string Multiplicity { get; internal set; } = "0..1";
        public IAssociationEnd OtherEnd { get; internal set; }
        public AggregationKind Aggregation { get; internal set; }
        public bool IsNavigable { get; internal set; } = true;
        public string AssociationName { get; internal set; }
        /// <summary>The end declared in the model file; links are stored from its side first.</summary>
        public bool IsPrimary { get; internal set; }
        public bool IsDerived => !string.IsNullOrEmpty(DerivationOcl);
        public string DerivationOcl { get; internal set; }
        public ITaggedValueCollection TaggedValues { get; internal set; } = new TaggedValueCollection();
        public override string ToString() => Owner?.Name + "." + Name;
    }

    public class UmlParameter : IParameter
    {
        public string Name { get; internal set; }
        public IClassifier Type { get; internal set; }
    }

    public class UmlMethod : IMethod
    {
        public string Name { get; internal set; }
        public IList<IParameter> Parameters { get; } = new List<IParameter>();
        public IClassifier ReturnType { get; internal set; }
        public ScopeKind OwnerScope { get; internal set; }
        public IClass Owner { get; internal set; }
        public string Body { get; internal set; }
        public ITaggedValueCollection TaggedValues { get; internal set; } = new TaggedValueCollection();
    }

    public class TypeSystem : IEcoTypeSystem
    {
        readonly Dictionary<string, IClassifier> _simple = new Dictionary<string, IClassifier>(StringComparer.OrdinalIgnoreCase);

        public TypeSystem(int checksum)
        {
            CheckSum = checksum;
            void add(string n, Type t) => _simple[n] = new SimpleType(n, t);
            add("String", typeof(string)); add("Text", typeof(string));
            add("Integer", typeof(int)); add("Int32", typeof(int)); add("Int64", typeof(long));
            add("Double", typeof(double)); add("Decimal", typeof(decimal));
            add("Boolean", typeof(bool)); add("DateTime", typeof(DateTime)); add("TimeSpan", typeof(TimeSpan));
            add("Blob", typeof(byte[])); add("Image", typeof(byte[])); add("Guid", typeof(Guid));
            add("DynamicEnumString", typeof(Eco.ObjectRepresentation.DynamicEnumString));
        }

        public FeatureCollection<IClass> AllClasses { get; } = new FeatureCollection<IClass>();
        public int CheckSum { get; }
        public bool IsRunnable { get; internal set; } = true;
        public string NonRunnableReason { get; internal set; } = "";

        public IClassifier GetClassifierByName(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var c = AllClasses.GetItemByName(name);
            if (c != null) return c;
            return _simple.TryGetValue(name, out var s) ? s : null;
        }

        /// <summary>Nullable and plain value types map to the same simple type.</summary>
        public IClassifier GetClassifierByType(Type type)
        {
            if (type == null) return null;
            var t = Eco.Support.TypeSupport.StripNullable(type);
            var simple = _simple.Values.FirstOrDefault(s => s.ObjectType == t);
            if (simple != null) return simple;
            if (typeof(Eco.ObjectRepresentation.IObject).IsAssignableFrom(t)) return null;
            return null;
        }

        /// <summary>The simple type for a model type name, nullable when null is allowed for a value type.</summary>
        internal IClassifier SimpleTypeFor(string name, bool allowNull)
        {
            if (!_simple.TryGetValue(name ?? "String", out var s))
                throw new Exception("Unknown attribute type " + name);
            if (allowNull && s.ObjectType.IsValueType)
                return new SimpleType(s.Name, typeof(Nullable<>).MakeGenericType(s.ObjectType));
            return s;
        }
    }

    /// <summary>
    /// The stand-in's model file. An XML document:
    /// <code>
    /// &lt;Model Name="..."&gt;
    ///   &lt;Class Name="C" Super="B" Singleton="true" Persistent="false" DefaultStringRepresentation="self.Name"&gt;
    ///     &lt;TaggedValue Tag="t" Value="v"/&gt;
    ///     &lt;Attribute Name="A" Type="String|Text|Integer|Double|Decimal|Boolean|DateTime|TimeSpan|Blob|Image|Guid" AllowNull="true" Derived="ocl"/&gt;
    ///     &lt;AssociationEnd Name="Things" Type="Thing" Multiplicity="0..*" OtherEnd="Owner" OtherMultiplicity="0..1" Aggregation="Composite"/&gt;
    ///     &lt;Method Name="M" ReturnType="String" Static="true" Body="ocl or action expression"&gt;&lt;Parameter Name="p" Type="Integer"/&gt;&lt;/Method&gt;
    ///   &lt;/Class&gt;
    ///   &lt;ViewModel .../&gt;   (see Eco.ViewModel.Runtime.ViewModelRTCreator)
    ///   &lt;Actions&gt;...&lt;/Actions&gt;   (see Eco.Actions.Runtime.ActionsRTCreator)
    /// &lt;/Model&gt;
    /// </code>
    /// An association end is a feature of the class it is declared in and points to Type; OtherEnd names the
    /// end on Type that points back (left out for a one-way association).
    /// </summary>
    public static class ModelFile
    {
        public static TypeSystem LoadTypeSystem(XDocument doc, int checksum)
        {
            var ts = new TypeSystem(checksum);
            var root = doc.Root;
            int index = 0;
            var classElements = root.Elements("Class").ToList();
            foreach (var ce in classElements)
            {
                var c = new UmlClass((string)ce.Attribute("Name"), index++)
                {
                    IsSingleton = (bool?)ce.Attribute("Singleton") ?? false,
                    Persistent = (bool?)ce.Attribute("Persistent") ?? true,
                    DefaultStringRepresentation = (string)ce.Attribute("DefaultStringRepresentation") ?? "",
                    TaggedValues = TaggedValueCollection.FromXml(ce)
                };
                ts.AllClasses.Add(c);
            }
            foreach (var ce in classElements)
            {
                var c = (UmlClass)ts.AllClasses.GetItemByName((string)ce.Attribute("Name"));
                var super = (string)ce.Attribute("Super");
                if (!string.IsNullOrEmpty(super))
                    c.SuperClass = ts.AllClasses.GetItemByName(super) ?? throw new Exception("Unknown superclass " + super);
            }
            foreach (var ce in classElements)
            {
                var c = (UmlClass)ts.AllClasses.GetItemByName((string)ce.Attribute("Name"));
                foreach (var ae in ce.Elements("Attribute"))
                {
                    var allowNull = (bool?)ae.Attribute("AllowNull") ?? false;
                    c.OwnFeatures.Add(new UmlAttribute
                    {
                        Name = (string)ae.Attribute("Name"),
                        Owner = c,
                        AllowNull = allowNull,
                        Type_ = ts.SimpleTypeFor((string)ae.Attribute("Type"), allowNull),
                        DerivationOcl = (string)ae.Attribute("Derived"),
                        TaggedValues = TaggedValueCollection.FromXml(ae)
                    });
                }
                foreach (var ee in ce.Elements("AssociationEnd"))
                {
                    var target = (UmlClass)ts.AllClasses.GetItemByName((string)ee.Attribute("Type")) ?? throw new Exception("Unknown association target " + (string)ee.Attribute("Type"));
                    var name = (string)ee.Attribute("Name");
                    var end = new UmlAssociationEnd
                    {
                        Name = name,
                        Owner = c,
                        Type_ = target,
                        Multiplicity = (string)ee.Attribute("Multiplicity") ?? "0..1",
                        Aggregation = Enum.TryParse<AggregationKind>((string)ee.Attribute("Aggregation") ?? "None", out var ag) ? ag : AggregationKind.None,
                        DerivationOcl = (string)ee.Attribute("Derived"),
                        AssociationName = c.Name + "_" + name,
                        IsPrimary = true,
                        TaggedValues = TaggedValueCollection.FromXml(ee)
                    };
                    c.OwnFeatures.Add(end);
                    var otherName = (string)ee.Attribute("OtherEnd");
                    var other = new UmlAssociationEnd
                    {
                        Name = string.IsNullOrEmpty(otherName) ? "_" + c.Name + "_" + name : otherName,
                        Owner = target,
                        Type_ = c,
                        Multiplicity = (string)ee.Attribute("OtherMultiplicity") ?? "0..*",
                        IsNavigable = !string.IsNullOrEmpty(otherName),
                        AssociationName = end.AssociationName,
                        OtherEnd = end
                    };
                    end.OtherEnd = other;
                    target.OwnFeatures.Add(other);
                }
                foreach (var me in ce.Elements("Method"))
                {
                    var m = new UmlMethod
                    {
                        Name = (string)me.Attribute("Name"),
                        Owner = c,
                        OwnerScope = ((bool?)me.Attribute("Static") ?? false) ? ScopeKind.Static : ScopeKind.Instance,
                        Body = (string)me.Attribute("Body"),
                        ReturnType = me.Attribute("ReturnType") == null ? null : ts.GetClassifierByName((string)me.Attribute("ReturnType")),
                        TaggedValues = TaggedValueCollection.FromXml(me)
                    };
                    foreach (var pe in me.Elements("Parameter"))
                        m.Parameters.Add(new UmlParameter { Name = (string)pe.Attribute("Name"), Type = ts.GetClassifierByName((string)pe.Attribute("Type")) });
                    c.OwnMethods.Add(m);
                }
            }
            return ts;
        }
    }
}

namespace Eco.UmlRt
{
    public static class TypeExtensions
    {
        public static Type StripNullable(this Type t) => Eco.Support.TypeSupport.StripNullable(t);
    }

    public class TagDefinition
    {
        public TagDefinition(string tag) { Tag = tag; }
        public string Tag { get; }
    }

    /// <summary>The tags the framework itself reads.</summary>
    public class EcoTaggedValues
    {
        protected EcoTaggedValues() { }
        public static readonly TagDefinition RestAllowed = new TagDefinition("RestAllowed");
        public static readonly TagDefinition UIAllowed = new TagDefinition("UIAllowed");
        public static readonly TagDefinition AutoSave = new TagDefinition("AutoSave");
        public static readonly TagDefinition Presentation = new TagDefinition("Eco.Presentation");
        public static readonly TagDefinition HiliteGridColumn = new TagDefinition("HiliteGridColumn");
        public static readonly TagDefinition BlobType = new TagDefinition("BlobType");
        public static readonly TagDefinition Length = new TagDefinition("Eco.Length");
    }
}

namespace Eco.UmlRt.UmlTaggedValues
{
    /// <summary>The same tags under their full name.</summary>
    public class EcoTaggedValues : Eco.UmlRt.EcoTaggedValues { }
}
