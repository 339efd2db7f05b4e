// Stand-in for the framework's view model definitions (Eco.ViewModel.Runtime): the ViewModel element of the
// model file, the registry of view models and actions per object space type, and the walk (Iterate) that
// drives a data creator and a UI creator over a view's classes and columns.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Eco.Actions.Runtime;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.UmlRt;

namespace Eco.ViewModel.Runtime
{
    public interface IViewDataCreator
    {
        void AddViewModelAction(ViewModelClass vclass, ViewModelColumn vcol);
        void AddViewModelColumn(ViewModelClass vclass, ViewModelColumn vcol);
        void ConnectMasterDetail(ViewModelClass vclassMaster, ViewModelClass vclassDetail);
        Eco.Handles.RootedHandle CreateHandle(ViewModel vm, string name);
        void SetExpressionOnHandle(string exp, ViewModelClass vclass);
        bool GetIsPreview();
    }

    public interface IViewUICreator
    {
        bool ReadOnly { get; }
        void Action(ViewModelColumn vcol, System.Action onExecute);
        void InPlacePopup(ViewModelColumn vcol);
        void Combobox(ViewModelColumn vcol);
        void FinalizeUI(ViewModel vm);
        void GridFor(ViewModelClass vclass);
        void NeedNewTreeBuildingData(ViewModelClass vclass);
        void PrepareDisplayGrid(ViewModel vm);
        void SimpleUIFor(ViewModelColumn vcol);
    }

    internal class ColumnDef
    {
        public XElement Xml;
        public string Name, Expression, Presentation, Nesting, Visible, ReadOnlyExpression, Enable, PickList, Style, IncludeInGroupBox;
        public bool IsAction, ReadOnly, IsSeekAction, IsStatic, IsDrop, IsGroupBox, ContentOverride;
        public bool? Multi;
        public int X, Y, ColSpan = 1, RowSpan = 1, Periodic;
        public TaggedValueCollection TaggedValues;

        public static ColumnDef From(XElement e)
        {
            string s(string n) => (string)e.Attribute(n);
            int i(string n, int d) => int.TryParse(s(n), out var v) ? v : d;
            bool b(string n) => string.Equals(s(n), "true", StringComparison.OrdinalIgnoreCase);
            return new ColumnDef
            {
                Xml = e,
                Name = s("Name"),
                Expression = s("Expression") ?? "",
                Presentation = s("Presentation"),
                Nesting = s("Nesting"),
                Visible = s("Visible"),
                ReadOnlyExpression = s("ReadOnlyExpression"),
                Enable = s("Enable"),
                PickList = s("PickList"),
                Style = s("Style"),
                IncludeInGroupBox = s("GroupBox"),
                IsAction = b("Action"),
                ReadOnly = b("ReadOnly"),
                IsSeekAction = b("SeekAction"),
                IsStatic = b("Static"),
                IsDrop = b("Drop"),
                IsGroupBox = b("IsGroupBox"),
                ContentOverride = b("ContentOverride"),
                Multi = e.Attribute("Multi") == null ? (bool?)null : b("Multi"),
                X = i("X", 0), Y = i("Y", 0), ColSpan = i("ColSpan", 1), RowSpan = i("RowSpan", 1),
                Periodic = i("Periodic", 0),
                TaggedValues = TaggedValueCollection.FromXml(e)
            };
        }
    }

    internal class ClassDef
    {
        public string Name, ModelClass;
        public bool DisplayAsGrid, AlwaysShowActions, PickList;
        public TaggedValueCollection TaggedValues;
        public List<ColumnDef> Columns = new List<ColumnDef>();
    }

    public class RootTaggedValues
    {
        public ITaggedValueCollection TaggedValues { get; internal set; }
    }

    /// <summary>
    /// One view model of the model file:
    /// <code>
    /// &lt;ViewModel Name="V" Identity="optional"&gt;
    ///   &lt;TaggedValue Tag="MVC" Value="true"/&gt;
    ///   &lt;Variable Name="vSeekParam" Type="String"/&gt;   (Type may be a class, or Collection(Class))
    ///   &lt;SearchExpression Expression="Thing.allInstances->select(x|x.Name=vSeekParam)"/&gt;
    ///   &lt;Validation Name="N" Expression="ocl" Message="text" Columns="A,B"/&gt;
    ///   &lt;Class Name="V"&gt;&lt;Class Name="ModelClass"/&gt;   (the first Class is the root; its child Class names the model class)
    ///     &lt;Column Name="A" Expression="self.A" Presentation="" X="" Y="" ColSpan="" ReadOnly="" Visible="ocl"/&gt;
    ///     &lt;Column Name="Things" Expression="self.Things" Nesting="ThingRow"/&gt;
    ///     &lt;Column Name="Act" Action="true" Expression="action" Enable="ocl" BringUp="View" RootObject="expr" Modal="true"
    ///             Framework="SaveChanges" ModelAction="name of a model action" SeekAction="true" Periodic="ms" Drop="true"/&gt;
    ///   &lt;/Class&gt;
    ///   &lt;Class Name="ThingRow" DisplayAsGrid="true"&gt;&lt;Class Name="Thing"/&gt;...&lt;/Class&gt;
    /// &lt;/ViewModel&gt;
    /// </code>
    /// </summary>
    public class ViewModelRTCreator
    {
        internal XElement Xml;
        internal string Name, Identity;
        internal TaggedValueCollection TaggedValues;
        internal List<ClassDef> Classes = new List<ClassDef>();
        internal List<(string name, string type)> Variables = new List<(string, string)>();
        internal List<string> SearchExpressions = new List<string>();
        internal List<XElement> Validations = new List<XElement>();
        /// <summary>The type system of the model the view came with, for views made without a space.</summary>
        internal IEcoTypeSystem TypeSystem;

        public bool ModelIndependantDesign { get; set; }

        public static ViewModelRTCreator LoadFromXmlString(string xml) => FromXml(XDocument.Parse(xml).Root);

        public static ViewModelRTCreator FromXml(XElement e)
        {
            var d = new ViewModelRTCreator
            {
                Xml = new XElement(e),
                Name = (string)e.Attribute("Name"),
                Identity = (string)e.Attribute("Identity") ?? (string)e.Attribute("Name"),
            };
            var tvs = TaggedValueCollection.FromXml(e);
            foreach (var ce in e.Elements("Class"))
            {
                var cd = new ClassDef
                {
                    Name = (string)ce.Attribute("Name"),
                    ModelClass = (string)ce.Element("Class")?.Attribute("Name"),
                    DisplayAsGrid = (bool?)ce.Attribute("DisplayAsGrid") ?? false,
                    AlwaysShowActions = (bool?)ce.Attribute("AlwaysShowActions") ?? false,
                    PickList = (bool?)ce.Attribute("PickList") ?? false,
                    TaggedValues = TaggedValueCollection.FromXml(ce)
                };
                cd.Columns.AddRange(ce.Elements("Column").Select(ColumnDef.From));
                d.Classes.Add(cd);
            }
            if (d.Classes.Count == 0)
                throw new Exception("The view model " + d.Name + " has no Class");
            foreach (var tv in d.Classes[0].TaggedValues)
                tvs.Set(tv.Tag, tv.Value);
            d.TaggedValues = tvs;
            d.Classes[0].TaggedValues = tvs;
            d.Variables.AddRange(e.Elements("Variable").Select(v => ((string)v.Attribute("Name"), (string)v.Attribute("Type") ?? "String")));
            d.SearchExpressions.AddRange(e.Elements("SearchExpression").Select(s => (string)s.Attribute("Expression")));
            d.Validations.AddRange(e.Elements("Validation"));
            return d;
        }

        public XDocument GetAsXml() => new XDocument(new XElement(Xml));
        public string GetViewModelName() => Name;
        public string GetViewModelIdentity() => Identity;

        public string GetMetaChecksum(Type ecoSpaceType) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Xml.ToString(SaveOptions.DisableFormatting))));

        public RootTaggedValues GetRootTaggedValues() => new RootTaggedValues { TaggedValues = TaggedValues };

        public static string GetAsRuntimeName(string name) => name;

        /// <summary>
        /// Builds the runtime view model over the space (which may be null for design) and walks it: the data
        /// creator hears of every class and column, the UI creator renders actions, grids, pick lists and
        /// simple columns in order, then finalizes.
        /// </summary>
        public ViewModel Iterate(IViewDataCreator dataCreator, IViewUICreator uiCreator, string name, Type ecoSpaceType, EcoSpace es, IElement root, IEcoServiceProvider sp, bool finalize)
        {
            var vm = new ViewModel(this, es ?? sp as EcoSpace, sp ?? es);
            if (root != null) vm.SetRoot(root);
            dataCreator?.CreateHandle(vm, name);
            foreach (var vc in vm.AllViewModelClasses.Values.Where(c => !c.IsAdmin))
            {
                foreach (var col in vc.Columns)
                {
                    if (col.IsAction) dataCreator?.AddViewModelAction(vc, col);
                    else dataCreator?.AddViewModelColumn(vc, col);
                    if (col.DetailAssociation != null) dataCreator?.ConnectMasterDetail(vc, col.DetailAssociation);
                }
            }
            if (uiCreator != null)
            {
                IterateColumnsFromLevel(uiCreator, vm.RootViewModelClass);
                uiCreator.PrepareDisplayGrid(vm);
                uiCreator.FinalizeUI(vm);
            }
            return vm;
        }

        public void IterateForInPlacePopup(IViewUICreator uiCreator, ViewModelColumn vcol)
        {
            if (vcol.DetailAssociation != null)
                IterateColumnsFromLevel(uiCreator, vcol.DetailAssociation);
        }

        public static void IterateColumnsFromLevel(IViewUICreator uiCreator, ViewModelClass vclass)
        {
            foreach (var col in vclass.Columns)
            {
                if (col.IsAction)
                    uiCreator.Action(col, () => vclass.ViewModel.ExecuteAction(vclass.RuntimeName, col.RuntimeName));
                else if (col.DetailAssociation != null)
                {
                    if (col.DetailAssociation.DisplayAsGrid) uiCreator.GridFor(col.DetailAssociation);
                    else IterateColumnsFromLevel(uiCreator, col.DetailAssociation);
                }
                else if (col.ColumnForPickList != null)
                    uiCreator.Combobox(col);
                else
                    uiCreator.SimpleUIFor(col);
            }
        }
    }

    /// <summary>The view models and actions each kind of object space runs with.</summary>
    public static class ViewModelDefinitionsInApplication
    {
        class Entry
        {
            public Dictionary<string, ViewModelRTCreator> ViewModels = new Dictionary<string, ViewModelRTCreator>(StringComparer.OrdinalIgnoreCase);
            public ActionsRuntime Actions;
            public long RefreshTimePoint;
        }

        static readonly Dictionary<Type, Entry> _entries = new Dictionary<Type, Entry>();
        static Type _latest;

        /// <summary>The model layer brings the designer's style checker view with it.</summary>
        static ViewModelDefinitionsInApplication() =>
            InjectViewModelWithName("MDrivenStyleChecker", ViewModelRTCreator.LoadFromXmlString(
                "<ViewModel Name='MDrivenStyleChecker'><Class Name='MDrivenStyleChecker'><Class Name='StyleCheckerRoot'/><Column Name='Sample' Expression=\"'Sample text'\"/></Class></ViewModel>"),
                typeof(ModlrExtendedModelLayer.EcoModelLayerSpace_WithDiagrams));

        static Entry EntryFor(Type t, bool create)
        {
            lock (_entries)
            {
                t = Resolve(t);
                if (t == null) return null;
                if (!_entries.TryGetValue(t, out var e) && create)
                    _entries.Add(t, e = new Entry());
                return e;
            }
        }

        /// <summary>A subclass space finds the definitions registered for its base type.</summary>
        static Type Resolve(Type t)
        {
            for (var x = t; x != null; x = x.BaseType)
                if (_entries.ContainsKey(x)) return x;
            return t;
        }

        /// <summary>Replaces all view models and actions of a space type, as loading a new model does.</summary>
        public static void Register(Type ecoSpaceType, IEnumerable<ViewModelRTCreator> viewModels, ActionsRuntime actions, IEcoTypeSystem typeSystem = null)
        {
            lock (_entries)
            {
                var e = new Entry { Actions = actions ?? new ActionsRuntime(), RefreshTimePoint = DateTime.Now.Ticks };
                foreach (var vm in viewModels)
                {
                    vm.TypeSystem = typeSystem;
                    e.ViewModels[vm.Name] = vm;
                }
                _entries[ecoSpaceType] = e;
                _latest = ecoSpaceType;
            }
        }

        public static bool HasViewModel(string name, Type ecoSpaceType) => ViewModelFromName(name, ecoSpaceType) != null;

        public static ViewModelRTCreator ViewModelFromName(string name, Type ecoSpaceType)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var e = EntryFor(ecoSpaceType, false);
            if (e == null) return null;
            lock (_entries)
                return e.ViewModels.TryGetValue(name, out var vm) ? vm : null;
        }

        public static ViewModelRTCreator ViewModelFromName(string name, EcoSpace es) => es == null ? null : ViewModelFromName(name, es.GetType());

        /// <summary>Used when no space is at hand: the definitions of the most recently loaded model.</summary>
        internal static ViewModelRTCreator ViewModelFromNameInLatest(string name) => _latest == null ? null : ViewModelFromName(name, _latest);

        public static ViewModelRTCreator ViewModelFromIdentity(string identity, Type ecoSpaceType)
        {
            var e = EntryFor(ecoSpaceType, false);
            if (e == null) return null;
            lock (_entries)
                return e.ViewModels.Values.FirstOrDefault(v => v.Identity == identity);
        }

        public static List<string> ViewModels(Type ecoSpaceType)
        {
            var e = EntryFor(ecoSpaceType, false);
            if (e == null) return new List<string>();
            lock (_entries)
                return e.ViewModels.Keys.OrderBy(k => k).ToList();
        }

        public static ActionsRuntime GetActionsRuntime(Type ecoSpaceType) => EntryFor(ecoSpaceType, false)?.Actions;

        public static string GetRefreshTimePointAsIntegerStringIfAvailable(string viewName, Type ecoSpaceType) =>
            EntryFor(ecoSpaceType, false)?.RefreshTimePoint.ToString() ?? "";

        public static void InjectViewModelWithName(string name, ViewModelRTCreator vm, Type ecoSpaceType)
        {
            var e = EntryFor(ecoSpaceType, true);
            lock (_entries)
            {
                e.ViewModels[name] = vm;
                e.RefreshTimePoint = DateTime.Now.Ticks;
            }
        }

        public static void ExternalLoadOfActions(Type ecoSpaceType, string actionsXml)
        {
            var e = EntryFor(ecoSpaceType, true);
            var rt = ActionsRTCreator.LoadFromXmlString(actionsXml).CreateRuntime();
            lock (_entries)
            {
                e.Actions = rt;
                e.RefreshTimePoint = DateTime.Now.Ticks;
            }
        }
    }

    public static class ViewModelReferenceTypeSupport
    {
        public static DateTime StylesInModelRefreshTime { get; private set; } = DateTime.Now;
        public static void ResetStyleInModelToAllowForInjectedRefresh() => StylesInModelRefreshTime = DateTime.Now;
    }
}
