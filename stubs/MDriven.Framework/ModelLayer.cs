// Stand-in for the framework's model layer and designer support (Eco.ModelLayer, ModlrExtendedModelLayer,
// ModlrDiagrams, Modlr.Logic, Eco.Modlr.*, Eco.Runtime.Zip): the model itself as an object space over a small
// meta model (packages, classes, attributes, associations, view models as spans, actions, menu groups),
// read from and written to the stand-in's model file format, with typed objects for the parts the code edits.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Persistence;
using Eco.UmlRt;

namespace Eco.ModelLayer
{
    /// <summary>
    /// Imitates the framework's model layer: a model is held as objects of a small built-in meta
    /// model inside an object space, and typed wrapper classes read and write each object's members
    /// by name. ModlrFileHandler.LoadModlrFile turns an XML model file into packages, classes,
    /// attributes, associations with two ends each, spans, menu groups and actions, and stamps each
    /// new object with a rising Order value. ToXml walks those objects in Order and writes the same
    /// format back. ModelLayerToUmlRt builds a runtime type system by writing the model to XML and
    /// loading it again. If that load throws, it instead returns a type system marked not runnable,
    /// with the error message as the reason. The designer hook, auto form creation and zip
    /// extraction are built on these steps or directly on ZipArchive.
    /// </summary>
    public class TypeDictionary { }

    /// <summary>A typed view of one object of the model layer.</summary>
    public abstract class ModelLayerObject : IEcoObject
    {
        internal EcoObject O;
        protected ModelLayerObject(EcoObject o) { O = o; }
        protected ModelLayerObject(EcoModelLayerSpace es, string className)
        {
            O = es.Cache.CreateNew((IClass)es.TypeSystem.GetClassifierByName(className));
            O.SetWrapper(this);
            es.StampOrder(O);
        }
        public IObject AsIObject() => O;
        public IEcoServiceProvider Sp => O.Space;
        protected T Get<T>(string name) => O.Properties[name].GetValue<T>();
        protected void Set(string name, object value) => O.Properties[name].AsObject = value is ModelLayerObject m ? m.O : value;
        protected T Ref<T>(string name) where T : class => (O.Properties[name].AsObject as EcoObject)?.AsObject as T;
        protected ModelLayerList List(string name) => new ModelLayerList((IObjectList)O.Properties[name]);
        public string Name { get => Get<string>("Name"); set => Set("Name", value); }
        public string RuntimeName => Name;

        public void SetTaggedValue(string tag, string value)
        {
            var existing = ((IObjectList)O.Properties["TaggedValue"]).FirstOrDefault(t => t.Properties["Tag"].GetValue<string>() == tag);
            if (existing == null)
            {
                existing = O.Space.Cache.CreateNew((IClass)O.Space.TypeSystem.GetClassifierByName("TaggedValue"));
                ((IObjectList)O.Properties["TaggedValue"]).Add(existing);
                existing.Properties["Tag"].SetValue(tag);
            }
            existing.Properties["Value"].SetValue(value);
        }

        public override string ToString() => Name;
    }

    /// <summary>A many-valued end seen through its typed objects; adding a typed object adds its model object.</summary>
    public class ModelLayerList : System.Collections.ObjectModel.Collection<IObject>
    {
        readonly IObjectList _list;
        public ModelLayerList(IObjectList list) : base(list.ToList()) { _list = list; }
        public void Add(ModelLayerObject o) => Add(o.O);
        protected override void InsertItem(int index, IObject item)
        {
            base.InsertItem(index, item);
            _list.Add(item);
        }
        protected override void RemoveItem(int index)
        {
            _list.Remove(this[index]);
            base.RemoveItem(index);
        }
    }

    public class Package : ModelLayerObject
    {
        internal Package(EcoObject o) : base(o) { }
        public Package(EcoModelLayerSpace es) : base(es, "Package") { }
    }

    public class Datatype : ModelLayerObject
    {
        internal Datatype(EcoObject o) : base(o) { }
        public Datatype(EcoModelLayerSpace es) : base(es, "Datatype") { }
    }

    public class Class : ModelLayerObject
    {
        internal Class(EcoObject o) : base(o) { }
        public Class(EcoModelLayerSpace es) : base(es, "Class") { }
        public Class Superclass { get => Ref<Class>("Superclass"); set => Set("Superclass", value); }
        public Package Package_ { get => Ref<Package>("Package_"); set => Set("Package_", value); }
        public ModelLayerList Feature => List("Feature");
        public ModelLayerList AssociationEnd => List("AssociationEnd");
    }

    public class Attribute : ModelLayerObject
    {
        internal Attribute(EcoObject o) : base(o) { }
        public Attribute(EcoModelLayerSpace es) : base(es, "Attribute") { }
        public Datatype Type { get => Ref<Datatype>("Type"); set => Set("Type", value); }
    }

    public class Association : ModelLayerObject
    {
        internal Association(EcoObject o) : base(o) { }
        public Association(EcoModelLayerSpace es) : base(es, "Association") { }
        public ModelLayerList AssociationEnd => List("AssociationEnd");
        public Package Package_ { get => Ref<Package>("Package_"); set => Set("Package_", value); }
    }

    public class AssociationEnd : ModelLayerObject
    {
        internal AssociationEnd(EcoObject o) : base(o) { }
        public AssociationEnd(EcoModelLayerSpace es) : base(es, "AssociationEnd") { }
        public string Multiplicity { get => Get<string>("Multiplicity"); set => Set("Multiplicity", value); }
        public bool IsNavigable { get => Get<bool>("IsNavigable"); set => Set("IsNavigable", value); }
        public AggregationKind Aggregation
        {
            get => Enum.TryParse<AggregationKind>(Get<string>("Aggregation") ?? "None", out var a) ? a : AggregationKind.None;
            set => Set("Aggregation", value.ToString());
        }
        public Association Association => Ref<Association>("Association");
    }

    /// <summary>An object space holding a model as objects of the meta model.</summary>
    public class EcoModelLayerSpace : EcoSpace
    {
        int _order;
        public EcoModelLayerSpace() : base(MetaModel.TypeSystem, new ObjectStore()) { }

        internal void StampOrder(EcoObject o)
        {
            if (o.UmlClass.AllStructuralFeatures.GetItemByName("Order") != null)
                o.Properties["Order"].SetValue(++_order);
        }

        public override object CreateWrapper(EcoObject o)
        {
            switch (o.UmlClass.Name)
            {
                case "Package": return new Package(o);
                case "Datatype": return new Datatype(o);
                case "Class": return new Class(o);
                case "Attribute": return new Attribute(o);
                case "Association": return new Association(o);
                case "AssociationEnd": return new AssociationEnd(o);
                case "Span": return new ModlrDiagrams.Span(o);
                case "MenuGroup": return new ModlrDiagrams.MenuGroup(o);
                case "GlobalAction": return new ModlrDiagrams.GlobalAction(o);
                case "ContextAction": return new ModlrDiagrams.ContextAction(o);
            }
            return null;
        }
    }

    static class MetaModel
    {
        const string Xml = @"<Model Name='ModelLayer'>
  <Class Name='ModelElement'>
    <Attribute Name='Name' Type='String'/>
    <Attribute Name='Order' Type='Integer'/>
    <AssociationEnd Name='TaggedValue' Type='TaggedValue' Multiplicity='0..*' OtherEnd='TaggedElement' OtherMultiplicity='0..1' Aggregation='Composite'/>
  </Class>
  <Class Name='TaggedValue' Super='ModelElement'><Attribute Name='Tag' Type='String'/><Attribute Name='Value' Type='Text'/></Class>
  <Class Name='ModlrSingleton' Super='ModelElement'><Attribute Name='StylesXml' Type='Text'/></Class>
  <Class Name='Package' Super='ModelElement'>
    <AssociationEnd Name='OwnedElement' Type='ModelElement' Multiplicity='0..*' OtherEnd='Package_' OtherMultiplicity='0..1'/>
  </Class>
  <Class Name='Class' Super='ModelElement'>
    <Attribute Name='Singleton' Type='Boolean'/>
    <Attribute Name='Persistent' Type='Boolean'/>
    <Attribute Name='DefaultStringRepresentation' Type='Text'/>
    <AssociationEnd Name='Superclass' Type='Class' Multiplicity='0..1' OtherEnd='Subclass' OtherMultiplicity='0..*'/>
    <AssociationEnd Name='Feature' Type='Feature' Multiplicity='0..*' OtherEnd='Owner' OtherMultiplicity='0..1' Aggregation='Composite'/>
    <AssociationEnd Name='AllFeatures' Type='Feature' Multiplicity='0..*' Derived='self.Feature'/>
  </Class>
  <Class Name='Feature' Super='ModelElement'><Attribute Name='Xml' Type='Text'/></Class>
  <Class Name='Attribute' Super='Feature'>
    <Attribute Name='Derived' Type='Text'/>
    <AssociationEnd Name='Type' Type='Datatype' Multiplicity='0..1' OtherEnd='TypedAttribute' OtherMultiplicity='0..*'/>
  </Class>
  <Class Name='Method' Super='Feature'/>
  <Class Name='Datatype' Super='ModelElement'/>
  <Class Name='Association' Super='ModelElement'>
    <AssociationEnd Name='AssociationEnd' Type='AssociationEnd' Multiplicity='0..*' OtherEnd='Association' OtherMultiplicity='0..1' Aggregation='Composite'/>
  </Class>
  <Class Name='AssociationEnd' Super='ModelElement'>
    <Attribute Name='Multiplicity' Type='String'/>
    <Attribute Name='Aggregation' Type='String'/>
    <Attribute Name='IsNavigable' Type='Boolean'/>
    <Attribute Name='Derived' Type='Text'/>
    <AssociationEnd Name='Class' Type='Class' Multiplicity='0..1' OtherEnd='AssociationEnd' OtherMultiplicity='0..*'/>
    <AssociationEnd Name='OtherEnd' Type='AssociationEnd' Multiplicity='0..1' Derived='self.Association.AssociationEnd->reject(x|x=self)->first'/>
  </Class>
  <Class Name='Span' Super='ModelElement'>
    <Attribute Name='Xml' Type='Text'/>
    <AssociationEnd Name='Class' Type='Class' Multiplicity='0..1' OtherEnd='Span' OtherMultiplicity='0..*'/>
  </Class>
  <Class Name='MenuGroup' Super='ModelElement'><Attribute Name='SortKey' Type='String'/></Class>
  <Class Name='ActionBase' Super='ModelElement'>
    <Attribute Name='Xml' Type='Text'/>
    <Attribute Name='DividerGroupTag' Type='String'/>
    <Attribute Name='ViewModelRootObjectExpression' Type='Text'/>
    <Attribute Name='ViewModelIsModal' Type='Boolean'/>
    <Attribute Name='ViewModelModalOkEnableExpression' Type='Text'/>
    <Attribute Name='ViewModelExecuteExpressionAfterModalOk' Type='Text'/>
    <Attribute Name='SaveBeforeNavigate' Type='Boolean'/>
    <Attribute Name='AutoSave' Type='Boolean'/>
    <AssociationEnd Name='MenuGroup' Type='MenuGroup' Multiplicity='0..1' OtherEnd='Actions' OtherMultiplicity='0..*'/>
    <AssociationEnd Name='BringUpViewModel' Type='Span' Multiplicity='0..1' OtherEnd='BroughtUpBy' OtherMultiplicity='0..*'/>
    <AssociationEnd Name='ViewModelContext' Type='Span' Multiplicity='0..1' OtherEnd='ContextActions' OtherMultiplicity='0..*'/>
    <AssociationEnd Name='OnlyInThis' Type='Span' Multiplicity='0..1' OtherEnd='OnlyActions' OtherMultiplicity='0..*'/>
  </Class>
  <Class Name='GlobalAction' Super='ActionBase'/>
  <Class Name='ContextAction' Super='ActionBase'/>
  <Class Name='ClassAction' Super='ActionBase'/>
</Model>";

        public static readonly TypeSystem TypeSystem = ModelFile.LoadTypeSystem(XDocument.Parse(Xml), 7);
    }

    /// <summary>Makes the runtime model of a model layer: the model file it would save, read back.</summary>
    public class ModelLayerToUmlRt
    {
        public IEcoTypeSystem ConvertModel(EcoModelLayerSpace es, TypeDictionary types, string dummy)
        {
            var xml = global::Modlr.Logic.ModlrFileHandler.ToXml(es);
            try
            {
                return ModelFile.LoadTypeSystem(xml, 1);
            }
            catch (Exception e)
            {
                var ts = new TypeSystem(0);
                typeof(TypeSystem).GetProperty(nameof(TypeSystem.IsRunnable)).SetValue(ts, false);
                typeof(TypeSystem).GetProperty(nameof(TypeSystem.NonRunnableReason)).SetValue(ts, e.Message);
                return ts;
            }
        }
    }
}

namespace ModlrDiagrams
{
    using Eco.ModelLayer;

    /// <summary>A view model of the model layer.</summary>
    public class Span : ModelLayerObject
    {
        internal Span(EcoObject o) : base(o) { }
        public Span(EcoModelLayerSpace es) : base(es, "Span") { }
        public Class Class { get => Ref<Class>("Class"); set => Set("Class", value); }
        public string Xml { get => Get<string>("Xml"); set => Set("Xml", value); }
        public bool RequiresRootObject => Class != null;
    }

    public class SpanNesting
    {
        public Span OwningSpan { get; set; }
    }

    /// <summary>A column of a view model in the designer.</summary>
    public class Column
    {
        public string id { get; set; }
        public SpanNesting SpanNestingBase { get; set; }
    }

    public class MenuGroup : ModelLayerObject
    {
        internal MenuGroup(EcoObject o) : base(o) { }
        public MenuGroup(EcoModelLayerSpace es) : base(es, "MenuGroup") { }
    }

    public abstract class ActionBase : ModelLayerObject
    {
        internal ActionBase(EcoObject o) : base(o) { }
        protected ActionBase(EcoModelLayerSpace es, string cls) : base(es, cls) { }
        public MenuGroup MenuGroup { get => Ref<MenuGroup>("MenuGroup"); set => Set("MenuGroup", value); }
        public string DividerGroupTag { get => Get<string>("DividerGroupTag"); set => Set("DividerGroupTag", value); }
        public Span BringUpViewModel { get => Ref<Span>("BringUpViewModel"); set => Set("BringUpViewModel", value); }
        public string ViewModelRootObjectExpression { get => Get<string>("ViewModelRootObjectExpression"); set => Set("ViewModelRootObjectExpression", value); }

        /// <summary>Actions made for auto forms carry the AutoForm tag, so the next generation replaces them.</summary>
        public void SetAutoFormTagIfAutoFormAndNotjustTemplate(bool isAutoForm)
        {
            if (isAutoForm) SetTaggedValue("AutoForm", "true");
        }
    }

    public class GlobalAction : ActionBase
    {
        internal GlobalAction(EcoObject o) : base(o) { }
        public GlobalAction(EcoModelLayerSpace es) : base(es, "GlobalAction") { }
    }

    public class ContextAction : ActionBase
    {
        internal ContextAction(EcoObject o) : base(o) { }
        public ContextAction(EcoModelLayerSpace es) : base(es, "ContextAction") { }
        public Span ViewModelContext { get => Ref<Span>("ViewModelContext"); set => Set("ViewModelContext", value); }
        public Span OnlyInThis { get => Ref<Span>("OnlyInThis"); set => Set("OnlyInThis", value); }
        public bool ViewModelIsModal { get => Get<bool>("ViewModelIsModal"); set => Set("ViewModelIsModal", value); }
        public string ViewModelModalOkEnableExpression { get => Get<string>("ViewModelModalOkEnableExpression"); set => Set("ViewModelModalOkEnableExpression", value); }
        public string ViewModelExecuteExpressionAfterModalOk { get => Get<string>("ViewModelExecuteExpressionAfterModalOk"); set => Set("ViewModelExecuteExpressionAfterModalOk", value); }
        public bool SaveBeforeNavigate { get => Get<bool>("SaveBeforeNavigate"); set => Set("SaveBeforeNavigate", value); }
        public bool AutoSave { get => Get<bool>("AutoSave"); set => Set("AutoSave", value); }
    }
}

namespace ModlrExtendedModelLayer
{
    using Eco.ModelLayer;

    public interface IMDrivenRebelFileHandler
    {
        string GetVMHtmlForDesign(EcoModelLayerSpace_WithDiagrams es, ModlrDiagrams.Span sp);
        bool SpanColumnDoesNotHaveDisplayPosition(EcoModelLayerSpace_WithDiagrams es, ModlrDiagrams.Column c);
        void LoadModlrBytes(EcoModelLayerSpace_WithDiagrams es, byte[] bytes, bool replaceexisting);
        byte[] SaveModlrBytes(EcoModelLayerSpace_WithDiagrams es);
    }

    /// <summary>The model layer the designer works on.</summary>
    public class EcoModelLayerSpace_WithDiagrams : EcoModelLayerSpace
    {
        static EcoModelLayerSpace_WithDiagrams _designerModel;

        public EcoModelLayerSpace_WithDiagrams(TypeDictionary types, object x, object y) { Active = true; }

        public static IMDrivenRebelFileHandler MDrivenRebelFileHandler { get; set; }

        /// <summary>
        /// In designer mode the designer holds the model: it is loaded into the designer's model layer through
        /// the rebel file handler (from the prototype path when one is set) and handed over as model file bytes.
        /// </summary>
        public static byte[] DesignerModelBytes(string prototypePath)
        {
            var handler = MDrivenRebelFileHandler ?? throw new Exception("No designer is connected (no rebel file handler)");
            if (_designerModel == null)
            {
                _designerModel = new EcoModelLayerSpace_WithDiagrams(new TypeDictionary(), null, null);
                if (!string.IsNullOrEmpty(prototypePath) && File.Exists(prototypePath))
                    handler.LoadModlrBytes(_designerModel, File.ReadAllBytes(prototypePath), true);
            }
            return handler.SaveModlrBytes(_designerModel);
        }
    }
}

namespace Modlr.Logic
{
    using Eco.ModelLayer;

    /// <summary>Reads and writes a model layer as the stand-in's model file (see Eco.UmlRt.ModelFile).</summary>
    public static class ModlrFileHandler
    {
        static readonly string[] ActionKinds = { "GlobalAction", "ClassAction", "ContextAction" };

        public static void LoadModlrFile(EcoModelLayerSpace es, Stream stream, bool b1, bool b2, string s)
        {
            var doc = XDocument.Load(stream);
            var cache = es.Cache;
            IClass mc(string n) => (IClass)es.TypeSystem.GetClassifierByName(n);
            EcoObject make(string cls, string name)
            {
                var o = cache.CreateNew(mc(cls));
                if (name != null) o.Properties["Name"].SetValue(name);
                es.StampOrder(o);
                return o;
            }
            void tvs(EcoObject o, XElement e)
            {
                foreach (var tv in e.Elements("TaggedValue"))
                {
                    var t = make("TaggedValue", null);
                    t.Properties["Tag"].SetValue((string)tv.Attribute("Tag"));
                    t.Properties["Value"].SetValue((string)tv.Attribute("Value") ?? tv.Value);
                    ((IObjectList)o.Properties["TaggedValue"]).Add(t);
                }
            }
            var single = es.Ocl.Evaluate("ModlrSingleton.allInstances->first").AsObject as EcoObject ?? make("ModlrSingleton", null);
            single.Properties["Name"].SetValue((string)doc.Root.Attribute("Name"));
            var package = make("Package", (string)doc.Root.Attribute("Name") ?? "Model");
            var types = new Dictionary<string, EcoObject>();
            var classes = new Dictionary<string, EcoObject>();
            foreach (var ce in doc.Root.Elements("Class"))
            {
                var c = make("Class", (string)ce.Attribute("Name"));
                c.Properties["Singleton"].SetValue((bool?)ce.Attribute("Singleton") ?? false);
                c.Properties["Persistent"].SetValue((bool?)ce.Attribute("Persistent") ?? true);
                c.Properties["DefaultStringRepresentation"].SetValue((string)ce.Attribute("DefaultStringRepresentation"));
                c.Properties["Package_"].AsObject = package;
                tvs(c, ce);
                classes[c.Properties["Name"].GetValue<string>()] = c;
            }
            foreach (var ce in doc.Root.Elements("Class"))
            {
                var c = classes[(string)ce.Attribute("Name")];
                var super = (string)ce.Attribute("Super");
                if (super != null && classes.TryGetValue(super, out var sc)) c.Properties["Superclass"].AsObject = sc;
                foreach (var ae in ce.Elements("Attribute"))
                {
                    var a = make("Attribute", (string)ae.Attribute("Name"));
                    var tn = (string)ae.Attribute("Type") ?? "String";
                    if (!types.TryGetValue(tn, out var dt)) types[tn] = dt = make("Datatype", tn);
                    a.Properties["Type"].AsObject = dt;
                    a.Properties["Derived"].SetValue((string)ae.Attribute("Derived"));
                    tvs(a, ae);
                    if ((bool?)ae.Attribute("AllowNull") ?? false)
                        ((Eco.ModelLayer.Attribute)a.AsObject).SetTaggedValue("Eco.AllowNULL", "true");
                    ((IObjectList)c.Properties["Feature"]).Add(a);
                }
                foreach (var me in ce.Elements("Method"))
                {
                    var m = make("Method", (string)me.Attribute("Name"));
                    m.Properties["Xml"].SetValue(me.ToString());
                    ((IObjectList)c.Properties["Feature"]).Add(m);
                }
                foreach (var ee in ce.Elements("AssociationEnd"))
                {
                    var assoc = make("Association", c.Properties["Name"].GetValue<string>() + "_" + (string)ee.Attribute("Name"));
                    assoc.Properties["Package_"].AsObject = package;
                    var e1 = make("AssociationEnd", (string)ee.Attribute("Name"));
                    e1.Properties["Multiplicity"].SetValue((string)ee.Attribute("Multiplicity") ?? "0..1");
                    e1.Properties["Aggregation"].SetValue((string)ee.Attribute("Aggregation") ?? "None");
                    e1.Properties["Derived"].SetValue((string)ee.Attribute("Derived"));
                    e1.Properties["IsNavigable"].SetValue(true);
                    tvs(e1, ee);
                    if (classes.TryGetValue((string)ee.Attribute("Type") ?? "", out var target)) e1.Properties["Class"].AsObject = target;
                    var e2 = make("AssociationEnd", (string)ee.Attribute("OtherEnd") ?? "");
                    e2.Properties["Multiplicity"].SetValue((string)ee.Attribute("OtherMultiplicity") ?? "0..*");
                    e2.Properties["IsNavigable"].SetValue(ee.Attribute("OtherEnd") != null);
                    e2.Properties["Class"].AsObject = c;
                    ((IObjectList)assoc.Properties["AssociationEnd"]).Add(e1);
                    ((IObjectList)assoc.Properties["AssociationEnd"]).Add(e2);
                }
            }
            var spans = new Dictionary<string, EcoObject>();
            foreach (var ve in doc.Root.Elements("ViewModel"))
            {
                var sp = make("Span", (string)ve.Attribute("Name"));
                sp.Properties["Xml"].SetValue(ve.ToString());
                tvs(sp, ve);
                var rootClass = (string)ve.Element("Class")?.Element("Class")?.Attribute("Name");
                if (rootClass != null && classes.TryGetValue(rootClass, out var rc)) sp.Properties["Class"].AsObject = rc;
                spans[sp.Properties["Name"].GetValue<string>()] = sp;
            }
            var actions = doc.Root.Element("Actions");
            if (actions != null)
            {
                var groups = new Dictionary<string, EcoObject>();
                foreach (var mg in actions.Elements("MenuGroup"))
                {
                    var g = make("MenuGroup", (string)mg.Attribute("Name"));
                    g.Properties["SortKey"].SetValue((string)mg.Attribute("SortKey"));
                    groups[(string)mg.Attribute("Name")] = g;
                }
                foreach (var ae in actions.Elements().Where(e => ActionKinds.Contains(e.Name.LocalName)))
                {
                    var a = make(ae.Name.LocalName, (string)ae.Attribute("Name"));
                    a.Properties["Xml"].SetValue(ae.ToString());
                    var bu = (string)ae.Attribute("BringUp");
                    if (bu != null && spans.TryGetValue(bu, out var bs)) a.Properties["BringUpViewModel"].AsObject = bs;
                    var mgn = (string)ae.Attribute("MenuGroup");
                    if (mgn != null && groups.TryGetValue(mgn, out var g)) a.Properties["MenuGroup"].AsObject = g;
                }
                single.Properties["StylesXml"].SetValue(actions.Element("StylesInModel")?.ToString());
            }
        }

        /// <summary>The model layer as a model file.</summary>
        public static XDocument ToXml(EcoModelLayerSpace es)
        {
            IEnumerable<EcoObject> all(string cls) => es.Cache.AllInstances((IClass)es.TypeSystem.GetClassifierByName(cls)).OrderBy(o => o.Properties["Order"].GetValue<int>());
            string name(EcoObject o) => o?.Properties["Name"].GetValue<string>();
            EcoObject one(EcoObject o, string end) => o.Properties[end].AsObject as EcoObject;
            IEnumerable<EcoObject> many(EcoObject o, string end) => ((IObjectList)o.Properties[end]).Cast<EcoObject>();
            void tvs(XElement x, EcoObject o, params string[] skip)
            {
                foreach (var t in many(o, "TaggedValue"))
                    if (!skip.Contains(t.Properties["Tag"].GetValue<string>()))
                        x.Add(new XElement("TaggedValue", new XAttribute("Tag", t.Properties["Tag"].GetValue<string>() ?? ""), new XAttribute("Value", t.Properties["Value"].GetValue<string>() ?? "")));
            }
            var single = all("ModlrSingleton").FirstOrDefault();
            var root = new XElement("Model", new XAttribute("Name", name(single) ?? "Model"));
            foreach (var c in all("Class"))
            {
                var x = new XElement("Class", new XAttribute("Name", name(c)));
                if (one(c, "Superclass") is EcoObject sc) x.Add(new XAttribute("Super", name(sc)));
                if (c.Properties["Singleton"].GetValue<bool>()) x.Add(new XAttribute("Singleton", "true"));
                if (!(c.Properties["Persistent"].AsObject is bool p) || !p) x.Add(new XAttribute("Persistent", "false"));
                if (!string.IsNullOrEmpty(c.Properties["DefaultStringRepresentation"].GetValue<string>())) x.Add(new XAttribute("DefaultStringRepresentation", c.Properties["DefaultStringRepresentation"].GetValue<string>()));
                tvs(x, c);
                foreach (var f in many(c, "Feature").Where(f => f.UmlClass.Name == "Attribute"))
                {
                    var allowNull = many(f, "TaggedValue").Any(t => t.Properties["Tag"].GetValue<string>() == "Eco.AllowNULL" && string.Equals(t.Properties["Value"].GetValue<string>(), "true", StringComparison.OrdinalIgnoreCase));
                    var ax = new XElement("Attribute", new XAttribute("Name", name(f)), new XAttribute("Type", name(one(f, "Type")) ?? "String"));
                    if (allowNull) ax.Add(new XAttribute("AllowNull", "true"));
                    if (!string.IsNullOrEmpty(f.Properties["Derived"].GetValue<string>())) ax.Add(new XAttribute("Derived", f.Properties["Derived"].GetValue<string>()));
                    tvs(ax, f, "Eco.AllowNULL");
                    x.Add(ax);
                }
                foreach (var m in many(c, "Feature").Where(f => f.UmlClass.Name == "Method"))
                    x.Add(XElement.Parse(m.Properties["Xml"].GetValue<string>()));
                foreach (var a in all("Association"))
                {
                    var ends = many(a, "AssociationEnd").ToList();
                    if (ends.Count != 2 || one(ends[1], "Class") != c || one(ends[0], "Class") == null) continue;
                    var ex = new XElement("AssociationEnd", new XAttribute("Name", name(ends[0])), new XAttribute("Type", name(one(ends[0], "Class"))),
                        new XAttribute("Multiplicity", ends[0].Properties["Multiplicity"].GetValue<string>() ?? "0..1"));
                    if (ends[1].Properties["IsNavigable"].GetValue<bool>() && !string.IsNullOrEmpty(name(ends[1])))
                        ex.Add(new XAttribute("OtherEnd", name(ends[1])), new XAttribute("OtherMultiplicity", ends[1].Properties["Multiplicity"].GetValue<string>() ?? "0..*"));
                    var agg = ends[0].Properties["Aggregation"].GetValue<string>();
                    if (!string.IsNullOrEmpty(agg) && agg != "None") ex.Add(new XAttribute("Aggregation", agg));
                    if (!string.IsNullOrEmpty(ends[0].Properties["Derived"].GetValue<string>())) ex.Add(new XAttribute("Derived", ends[0].Properties["Derived"].GetValue<string>()));
                    tvs(ex, ends[0]);
                    x.Add(ex);
                }
                root.Add(x);
            }
            foreach (var sp in all("Span"))
            {
                var xml = sp.Properties["Xml"].GetValue<string>();
                root.Add(string.IsNullOrEmpty(xml) ? AutoFormXml(sp) : XElement.Parse(xml));
            }
            var actions = new XElement("Actions");
            foreach (var g in all("MenuGroup"))
                actions.Add(new XElement("MenuGroup", new XAttribute("Name", name(g)), new XAttribute("SortKey", g.Properties["SortKey"].GetValue<string>() ?? "")));
            foreach (var a in ActionKinds.SelectMany(k => all(k)).OrderBy(o => o.Properties["Order"].GetValue<int>()))
            {
                var xml = a.Properties["Xml"].GetValue<string>();
                var ax = string.IsNullOrEmpty(xml) ? new XElement(a.UmlClass.Name) : XElement.Parse(xml);
                ax.SetAttributeValue("Name", name(a));
                if (one(a, "BringUpViewModel") is EcoObject bu) ax.SetAttributeValue("BringUp", name(bu));
                if (one(a, "MenuGroup") is EcoObject mg) ax.SetAttributeValue("MenuGroup", name(mg));
                if (one(a, "ViewModelContext") is EcoObject ctx) ax.SetAttributeValue("ViewModel", name(ctx));
                if (!string.IsNullOrEmpty(a.Properties["ViewModelRootObjectExpression"].GetValue<string>())) ax.SetAttributeValue("RootObject", a.Properties["ViewModelRootObjectExpression"].GetValue<string>());
                if (a.Properties["ViewModelIsModal"].GetValue<bool>()) ax.SetAttributeValue("Modal", "true");
                if (!string.IsNullOrEmpty(a.Properties["ViewModelModalOkEnableExpression"].GetValue<string>())) ax.SetAttributeValue("ModalOkEnable", a.Properties["ViewModelModalOkEnableExpression"].GetValue<string>());
                if (!string.IsNullOrEmpty(a.Properties["ViewModelExecuteExpressionAfterModalOk"].GetValue<string>())) ax.SetAttributeValue("AfterModalOk", a.Properties["ViewModelExecuteExpressionAfterModalOk"].GetValue<string>());
                if (a.Properties["AutoSave"].GetValue<bool>()) ax.SetAttributeValue("AutoSave", "true");
                actions.Add(ax);
            }
            var styles = single?.Properties["StylesXml"].GetValue<string>();
            if (!string.IsNullOrEmpty(styles)) actions.Add(XElement.Parse(styles));
            root.Add(actions);
            return new XDocument(root);
        }

        /// <summary>The view of an auto form span: its class's attributes as columns.</summary>
        static XElement AutoFormXml(EcoObject span)
        {
            var name = span.Properties["Name"].GetValue<string>();
            var cls = span.Properties["Class"].AsObject as EcoObject;
            var vm = new XElement("ViewModel", new XAttribute("Name", name), new XElement("TaggedValue", new XAttribute("Tag", "AutoForm"), new XAttribute("Value", "true")));
            var c = new XElement("Class", new XAttribute("Name", name));
            if (cls != null)
            {
                c.Add(new XElement("Class", new XAttribute("Name", cls.Properties["Name"].GetValue<string>())));
                foreach (var f in ((IObjectList)cls.Properties["Feature"]).Where(f => f.UmlClass.Name == "Attribute"))
                {
                    var fn = f.Properties["Name"].GetValue<string>();
                    c.Add(new XElement("Column", new XAttribute("Name", fn), new XAttribute("Expression", "self." + fn)));
                }
            }
            vm.Add(c);
            return vm;
        }

        public static void SaveModlrFile(EcoModelLayerSpace es, string file, bool b1, bool b2, bool b3, Action onSaved, Action onAfter)
        {
            ToXml(es).Save(file);
            onSaved?.Invoke();
            onAfter?.Invoke();
        }

        /// <summary>The zip's AssetsTK folder is written next to the dummy file, as name_AssetsTK.</summary>
        public static void ExtractTKAssetsFromZip(Eco.Runtime.Zip.ZipFile zip, string dummyFile, string modlrPath, out string modlrName, string dummy)
        {
            modlrName = "";
            var target = dummyFile.Replace(".dummy", "_AssetsTK");
            foreach (var entry in zip.Archive.Entries)
            {
                if (entry.FullName.EndsWith(".model.xml") || entry.FullName.EndsWith(".modlr")) modlrName = entry.FullName;
                var i = entry.FullName.IndexOf("AssetsTK/", StringComparison.OrdinalIgnoreCase);
                if (i < 0 || entry.FullName.EndsWith("/")) continue;
                var to = Path.Combine(target, entry.FullName.Substring(i + 9));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                entry.ExtractToFile(to, true);
            }
        }
    }
}

namespace Modlr.Logic.NoUI
{
    /// <summary>.ecomdl files are handled as model files of the stand-in's format.</summary>
    public class EcoMdlHandlerBase
    {
        readonly Eco.ModelLayer.EcoModelLayerSpace _es;
        public EcoMdlHandlerBase(Eco.ModelLayer.EcoModelLayerSpace es) { _es = es; }
        public void Load(string path, bool b1, bool b2)
        {
            using var s = File.OpenRead(path);
            Modlr.Logic.ModlrFileHandler.LoadModlrFile(_es, s, true, false, "");
        }
        public void Save(string path, Action onSaved, Action onAfter, bool b1, bool b2) =>
            Modlr.Logic.ModlrFileHandler.SaveModlrFile(_es, path, true, true, false, onSaved, onAfter);
    }
}

namespace Eco.Modlr.ModelEditor.Logic
{
    using Eco.ViewModel.Runtime;

    public static class ModlrRunStuff
    {
        public static string AssetsTK_UsedFromFolder { get; set; }
        public static string AssetsTK_UsedToFolder { get; set; }

        public static ViewModelRTCreator SpanToViewModelRTCreator(ModlrDiagrams.Span span, ref string roomName)
        {
            roomName = span.Name;
            return ViewModelRTCreator.LoadFromXmlString(span.Xml);
        }

        public static IEcoTypeSystem ModelToTypeSystem(Eco.ModelLayer.EcoModelLayerSpace es, string dummy, out Eco.Services.ITypeSystemService service)
        {
            var ts = new Eco.ModelLayer.ModelLayerToUmlRt().ConvertModel(es, new Eco.ModelLayer.TypeDictionary(), "");
            service = new TypeSystemHolder(ts);
            return ts;
        }

        class TypeSystemHolder : Eco.Services.ITypeSystemService, IEcoServiceProvider
        {
            public TypeSystemHolder(IEcoTypeSystem ts) { TypeSystem = ts; }
            public IEcoTypeSystem TypeSystem { get; }
            public T GetEcoService<T>() where T : class => this as T;
            public object GetEcoService(Type t) => t.IsInstanceOfType(this) ? this : null;
        }

        public static IEcoServiceProvider WrapTypeSystemServiceInSP(Eco.Services.ITypeSystemService service) => service as IEcoServiceProvider;
    }
}

namespace Eco.Modlr.ModelEditor.NoUI
{
    using Eco.ModelLayer;

    public static class ViewModelBasedAutoForms
    {
        /// <summary>Every class without one gets an auto form view: a span tagged AutoForm showing its attributes.</summary>
        public static void CreateAutoFormsAndActions(EcoModelLayerSpace es)
        {
            var spanClass = (IClass)es.TypeSystem.GetClassifierByName("Span");
            var existing = es.Cache.AllInstances(spanClass).ToList();
            foreach (var c in es.Cache.AllInstances((IClass)es.TypeSystem.GetClassifierByName("Class")).ToList())
            {
                if (existing.Any(s => s.Properties["Class"].AsObject == c && ((IObjectList)s.Properties["TaggedValue"]).Any(t => t.Properties["Tag"].GetValue<string>() == "AutoForm")))
                    continue;
                var span = new ModlrDiagrams.Span(es) { Name = "AutoForm_" + c.Properties["Name"].GetValue<string>() };
                span.Class = (Class)c.AsObject;
                span.SetTaggedValue("AutoForm", "true");
            }
        }
    }
}

namespace Eco.Runtime.Zip
{
    public class ZipFile : IDisposable
    {
        public ZipArchive Archive { get; private set; }
        public static ZipFile Read(byte[] bytes) => new ZipFile { Archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read) };
        public void Dispose() => Archive?.Dispose();
    }
}
