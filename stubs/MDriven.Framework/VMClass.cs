// Stand-in for the framework's view model instances (Eco.ViewModel.Runtime.VMClass and its members): one
// VMClass per shown object and view model class. Members evaluate their column against the object; values
// are compared with what was last reported and PropertyChanged/CollectionChanged are raised on difference.
// Writes go through to the object for columns that are a plain member path or a variable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Xml.Linq;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;

namespace Eco.ViewModel.Runtime
{
    public class VMMemberDescriptor
    {
        public string Name { get; internal set; }
        public VMMemberKind VMMemberKind { get; internal set; }
    }

    /// <summary>The members a VMClass of one view model class has.</summary>
    public class VMClassDescriptor : Dictionary<string, VMMemberDescriptor>
    {
        internal ViewModelClass ViewModelClass;
        public string Name { get; internal set; }
        public VMClass CreateInstance(VMClass owner, IElement content) => new VMClass(ViewModelClass, owner?.ViewModelClass?.ViewModel ?? ViewModelClass.ViewModel, owner, content);
        public override string ToString() => Name;
    }

    public abstract class VMAbstractMember
    {
        public string Name { get; internal set; }
        public VMClass Owner { get; internal set; }
        public ViewModelColumn ViewModelColumn { get; internal set; }
        internal abstract int Update(bool raise);
        internal abstract bool IsInvalidated();
    }

    public abstract class VMNativeTypeBase : VMAbstractMember
    {
        public abstract IClassifier ClassifierOnAttribute { get; }
        public abstract bool Mutable { get; }
        public bool ReadOnlyOrStatic() => !Mutable || (ViewModelColumn?.IsStatic ?? false);
    }

    /// <summary>A plain valued member: a column, a variable, a status flag or a validation.</summary>
    public class VMNativeTypeAttribute : VMNativeTypeBase
    {
        internal Func<IElement> Source;      // the live element, null for a member held here
        internal Func<object> Compute;       // a computed value, when not an element
        internal IClassifier DeclaredType;
        internal bool ForceReadOnly;
        object _local;
        object _reported;
        bool _hasReported;

        IElement Element()
        {
            try { return Source?.Invoke(); }
            catch (Exception e)
            {
                ViewModel.OnLogEntry?.Invoke("Column " + Name + " failed: " + e.Message);
                return null;
            }
        }

        object Current()
        {
            if (Source != null) return Unwrap(Element()?.AsObject);
            if (Compute != null)
            {
                try { return Unwrap(Compute()); }
                catch (Exception e)
                {
                    ViewModel.OnLogEntry?.Invoke("Member " + Name + " failed: " + e.Message);
                    return null;
                }
            }
            return _local;
        }

        static object Unwrap(object v) => v is EcoObject eo ? (object)eo.AsObject : v;

        public object Value
        {
            get => Current();
            set
            {
                if (Source == null && Compute == null)
                {
                    _local = value;
                    return;
                }
                var el = Element();
                if (el == null || !el.Mutable)
                    throw new InvalidOperationException(Name + " is not writable");
                el.AsObject = value is IEcoObject eco ? eco.AsIObject() : value;
            }
        }

        public override IClassifier ClassifierOnAttribute
        {
            get
            {
                if (DeclaredType != null) return DeclaredType;
                if (ViewModelColumn?.ModelInfo != null) return ViewModelColumn.ModelInfo.Type_;
                var el = Source == null ? null : Element();
                if (el is IProperty p) return p.StructuralFeature.Type_;
                if (el?.UmlType != null) return el.UmlType;
                var v = Current();
                var vm = Owner?.ViewModelClass?.ViewModel;
                var ts = vm?.EcoSpace?.TypeSystem ?? vm?.Definition.TypeSystem;
                if (v is IObject o) return o.UmlClass;
                return v == null ? ts?.GetClassifierByName("String") : ts?.GetClassifierByType(v.GetType());
            }
        }

        public override bool Mutable
        {
            get
            {
                if (ForceReadOnly || (ViewModelColumn?.Def?.ReadOnly ?? false)) return false;
                if (Source == null && Compute == null) return true;
                if (Compute != null && Source == null) return false;
                var el = Element();
                return el != null && el.Mutable && !(el is IObject);
            }
        }

        internal override int Update(bool raise)
        {
            var v = Current();
            if (_hasReported && Same(v, _reported)) return 0;
            _hasReported = true;
            _reported = v;
            if (raise) Owner.RaisePropertyChanged(Name);
            return 1;
        }

        internal override bool IsInvalidated() => !_hasReported || !Same(Current(), _reported);

        internal static bool Same(object a, object b)
        {
            if (a is byte[] ba && b is byte[] bb) return ba.SequenceEqual(bb);
            return Equals(a, b);
        }

        public override string ToString() => Current()?.ToString() ?? "";
    }

    public class VMSingleAssociation : VMAbstractMember
    {
        internal Func<IElement> Source;
        internal VMClassDescriptor Descriptor;
        VMClass _value;
        bool _set;

        public VMClassDescriptor DescriptorOfItem => Descriptor;

        public VMClass Value
        {
            get
            {
                if (!_set) Update(false);
                return _value;
            }
            set
            {
                _value = value;
                _set = true;
                if (value != null) value.OwnedBy = Owner;
            }
        }

        IObject Target() => Source?.Invoke()?.AsIObject();

        bool _reported;

        internal override int Update(bool raise)
        {
            if (Source == null)
            {
                int c = 0;
                if (!_reported)
                {
                    _reported = true;
                    c++;
                    if (raise) Owner.RaisePropertyChanged(Name);
                }
                return c + (_value?.UpdateMembers(raise) ?? 0);
            }
            var target = Target();
            int changes = 0;
            bool fixedObject = Descriptor.ViewModelClass.IsAdmin;
            if (!_set || (!fixedObject && _value?.Element != target))
            {
                _value = target == null && !fixedObject ? null : Descriptor.CreateInstance(Owner, target);
                if (_value != null) _value.OwnedBy = Owner;
                _set = true;
                changes++;
                if (raise) Owner.RaisePropertyChanged(Name);
            }
            return changes + (_value?.UpdateMembers(raise) ?? 0);
        }

        internal override bool IsInvalidated() =>
            (Source == null && !_reported) || !_set || (!Descriptor.ViewModelClass.IsAdmin && Source != null && _value?.Element != Target()) || (_value?.HasInvalidatedMembers() ?? false);
    }

    /// <summary>A nesting with many objects: one VMClass per object, in the order the column gives.</summary>
    public class VMManyAssociation : VMAbstractMember, IList, INotifyCollectionChanged
    {
        internal Func<IElement> Source;
        internal VMClassDescriptor Descriptor;
        readonly List<VMClass> _items = new List<VMClass>();
        bool _updated;

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public VMClassDescriptor Descriptorofitems => Descriptor;

        List<IObject> Targets()
        {
            IElement el;
            try { el = Source?.Invoke(); }
            catch (Exception e)
            {
                ViewModel.OnLogEntry?.Invoke("Nesting " + Name + " failed: " + e.Message);
                return new List<IObject>();
            }
            if (el is IObjectList list) return list.Where(o => !o.Deleted).ToList();
            if (el?.AsObject is IObjectList l2) return l2.Where(o => !o.Deleted).ToList();
            if (el?.AsObject is List<object> values) return values.OfType<IObject>().ToList();
            var single = el.AsIObject();
            return single == null ? new List<IObject>() : new List<IObject> { single };
        }

        internal override int Update(bool raise)
        {
            int changes = 0;
            if (Source != null)
            {
                var targets = Targets();
                if (!_updated || !targets.SequenceEqual(_items.Select(i => i.Element as IObject)))
                {
                    changes++;
                    for (int i = _items.Count - 1; i >= 0; i--)
                    {
                        if (!targets.Contains(_items[i].Element as IObject))
                        {
                            var removed = _items[i];
                            _items.RemoveAt(i);
                            if (raise) CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, removed, i));
                        }
                    }
                    bool orderDiffers = false;
                    for (int i = 0; i < targets.Count; i++)
                    {
                        var existing = _items.FirstOrDefault(x => x.Element == targets[i]);
                        if (existing == null)
                        {
                            var row = Descriptor.CreateInstance(Owner, targets[i]);
                            row.OwnedBy = Owner;
                            var at = Math.Min(i, _items.Count);
                            _items.Insert(at, row);
                            if (raise) CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, row, at));
                        }
                        else if (_items.IndexOf(existing) != i)
                            orderDiffers = true;
                    }
                    if (orderDiffers)
                    {
                        var ordered = targets.Select(t => _items.First(x => x.Element == t)).ToList();
                        _items.Clear();
                        _items.AddRange(ordered);
                        if (raise) CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
                    }
                    _updated = true;
                }
            }
            foreach (var row in _items.ToList())
                changes += row.UpdateMembers(raise);
            return changes;
        }

        internal override bool IsInvalidated() =>
            !_updated || (Source != null && !Targets().SequenceEqual(_items.Select(i => i.Element as IObject))) || _items.Any(i => i.HasInvalidatedMembers());

        /// <summary>The rows as tab separated text: a header of column names, then one line per row.</summary>
        public string GetAsTabSeparatedData()
        {
            var cols = Descriptor.ViewModelClass.Columns.Where(c => !c.IsAction && c.DetailAssociation == null).ToList();
            var lines = new List<string> { string.Join("\t", cols.Select(c => c.Name)) };
            foreach (var row in _items)
                lines.Add(string.Join("\t", cols.Select(c => row.AsDictionary.TryGetValue(c.Name, out var m) ? m.ToString() : "")));
            return string.Join("\r\n", lines);
        }

        public VMClass this[int index] { get => _items[index]; set => _items[index] = value; }
        object IList.this[int index] { get => _items[index]; set => _items[index] = (VMClass)value; }
        public int Count => _items.Count;
        public bool IsReadOnly => false;
        public bool IsFixedSize => false;
        public bool IsSynchronized => false;
        public object SyncRoot => _items;

        /// <summary>Rows added by hand (an offline view) are kept as they are.</summary>
        public int Add(object value)
        {
            var row = (VMClass)value;
            row.OwnedBy = Owner;
            _items.Add(row);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, row, _items.Count - 1));
            return _items.Count - 1;
        }
        public void Clear() => _items.Clear();
        public bool Contains(object value) => _items.Contains(value as VMClass);
        public int IndexOf(object value) => _items.IndexOf(value as VMClass);
        public void Insert(int index, object value) => _items.Insert(index, (VMClass)value);
        public void Remove(object value) => _items.Remove(value as VMClass);
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public IEnumerator<VMClass> GetEnumerator() => _items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One object shown in one view model class, with a member per column.</summary>
    public class VMClass : INotifyPropertyChanged
    {
        readonly Dictionary<string, VMAbstractMember> _members = new Dictionary<string, VMAbstractMember>();
        IElement _content;
        string _externalIdOverride;

        public event PropertyChangedEventHandler PropertyChanged;

        internal VMClass(ViewModelClass vmc, ViewModel vm, VMClass owner, IElement content)
        {
            ViewModelClass = vmc;
            OwnedBy = owner;
            _content = content;
            VMClassDescriptor = DescriptorFor(vmc);
            BuildMembers(vm);
        }

        public ViewModelClass ViewModelClass { get; }
        public VMClassDescriptor VMClassDescriptor { get; }
        public VMClass OwnedBy { get; internal set; }
        public Dictionary<string, string> Baggage { get; } = new Dictionary<string, string>();
        public bool IsCleanedForDelete { get; private set; }
        public Dictionary<string, VMAbstractMember> AsDictionary => _members;
        public IExternalVariableList Variables => ViewModelClass.ViewModel.GetIExternalVariableList();
        public IEcoServiceProvider Sp => ViewModelClass.ViewModel.EcoServiceProvider;
        ViewModel VM => ViewModelClass.ViewModel;

        /// <summary>The shown object; setting it on the root also sets the view's root.</summary>
        public IElement Content
        {
            get => Element;
            set
            {
                _content = value;
                if (ViewModelClass.IsRoot && OwnedBy == null) VM.SetRoot(value);
            }
        }

        /// <summary>Never null: a view without an object shows an element holding nothing.</summary>
        public IElement Element => _content ?? (_empty ??= new ValueElement(null, ViewModelClass.IClass, false));
        IElement _empty;

        public string ThisAsExternalId
        {
            get => _externalIdOverride ?? (_content.AsIObject() is IObject o && !o.Deleted ? o.ExternalId() : "$null$");
            set => _externalIdOverride = value;
        }

        public VMAbstractMember this[string name] => _members.TryGetValue(name, out var m) ? m : null;
        public bool TryGetValue(string name, out VMAbstractMember member) => _members.TryGetValue(name, out member);

        internal void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        static VMClassDescriptor DescriptorFor(ViewModelClass vmc)
        {
            if (vmc.Descriptor != null) return vmc.Descriptor;
            var d = new VMClassDescriptor { Name = vmc.RuntimeName, ViewModelClass = vmc };
            foreach (var col in vmc.Columns.Where(c => !c.IsAction))
                d[col.Name] = new VMMemberDescriptor
                {
                    Name = col.Name,
                    VMMemberKind = col.DetailAssociation == null
                        ? (string.Equals(col.TaggedValues.ValueForTag("AssignedOnCreation", ""), "true", StringComparison.OrdinalIgnoreCase) ? VMMemberKind.AssignedOnCreation : VMMemberKind.NativeType)
                        : IsMulti(col) ? VMMemberKind.ManyAssociation : VMMemberKind.SingleAssociation
                };
            vmc.Descriptor = d;
            return d;
        }

        static bool IsMulti(ViewModelColumn col)
        {
            if (col.Def.Multi.HasValue) return col.Def.Multi.Value;
            if (col.ModelInfo is IAssociationEnd ae) return ae.IsMultiple;
            var e = col.Expression;
            return e.Contains("->") || e.IndexOf("allinstances", StringComparison.OrdinalIgnoreCase) >= 0 || e.Trim() == "vSeekerResult";
        }

        Func<IElement> Evaluator(string expression)
        {
            return () =>
            {
                var es = VM.EcoSpace;
                if (es == null || string.IsNullOrWhiteSpace(expression)) return null;
                return ((Eco.Ocl.OclServiceImpl)es.Ocl).EvaluateBound(Element.AsIObject() ?? Element, expression, VM.Variables, false);
            };
        }

        void BuildMembers(ViewModel vm)
        {
            foreach (var col in ViewModelClass.Columns.Where(c => !c.IsAction))
            {
                var kind = VMClassDescriptor[col.Name].VMMemberKind;
                VMAbstractMember m;
                if (kind == VMMemberKind.ManyAssociation)
                    m = new VMManyAssociation { Source = Evaluator(col.Expression), Descriptor = DescriptorFor(col.DetailAssociation) };
                else if (kind == VMMemberKind.SingleAssociation)
                    m = new VMSingleAssociation { Source = Evaluator(col.Expression), Descriptor = DescriptorFor(col.DetailAssociation) };
                else if (vm.EcoSpace == null)
                    m = new VMNativeTypeAttribute();
                else
                    m = new VMNativeTypeAttribute { Source = Evaluator(col.Expression) };
                m.Name = col.Name;
                m.Owner = this;
                m.ViewModelColumn = col;
                _members[col.Name] = m;
            }
            if (!ViewModelClass.IsRoot && !ViewModelClass.IsAdmin)
            {
                AddNative("vCurrent", null, vm.EcoSpace?.TypeSystem.GetClassifierByName("Boolean"), false);
                ((VMNativeTypeAttribute)_members["vCurrent"]).Value = false;
            }
            if (ViewModelClass.IsRoot && OwnedBy == null && !ViewModelClass.IsAdmin)
            {
                AddAdmin("VM_Variables", vm, c => { foreach (var v in vm.Variables.Where(v => v.Name != "selfVM")) { var name = v.Name; c.AddNative(name, () => vm.GetOclVariableValueFromName(name), null, false); } });
                AddAdmin("VM_Status", vm, c =>
                {
                    foreach (var col in vm.AllViewModelClasses.Values.Where(x => !x.IsAdmin).SelectMany(x => x.Columns))
                    {
                        var column = col;
                        c.AddComputed(col.NameOfVisibleColumnInRootHandle(), () => string.IsNullOrEmpty(column.Def.Visible) || Evaluate(vm, column.ViewModelClass, column.Def.Visible));
                        if (col.IsAction)
                            c.AddComputed(col.NameOfEnableColumnInRootHandle(), () => vm.IsEnabled(column.Action, vm.CurrentElementOf(column.ViewModelClass)));
                    }
                });
                AddAdmin("VM_Validations", vm, c =>
                {
                    foreach (var v in vm.ViewModelValidations.Values)
                    {
                        var validation = v;
                        c.AddComputed("Validation_" + v.Name, () => Evaluate(vm, vm.RootViewModelClass, validation.Expression));
                    }
                });
            }
        }

        static bool Evaluate(ViewModel vm, ViewModelClass vc, string expression)
        {
            var es = vm.EcoSpace;
            if (es == null) return true;
            return es.Ocl.Evaluate(vm.CurrentElementOf(vc), expression, vm.Variables).GetValue<bool>();
        }

        void AddNative(string name, Func<IElement> source, IClassifier type, bool readOnly)
        {
            _members[name] = new VMNativeTypeAttribute { Name = name, Owner = this, Source = source, DeclaredType = type, ForceReadOnly = readOnly };
            if (!VMClassDescriptor.ContainsKey(name))
                VMClassDescriptor[name] = new VMMemberDescriptor { Name = name, VMMemberKind = VMMemberKind.NativeType };
        }

        void AddComputed(string name, Func<object> compute)
        {
            _members[name] = new VMNativeTypeAttribute { Name = name, Owner = this, Compute = () => compute(), DeclaredType = VM.EcoSpace?.TypeSystem.GetClassifierByName("Boolean") };
            if (!VMClassDescriptor.ContainsKey(name))
                VMClassDescriptor[name] = new VMMemberDescriptor { Name = name, VMMemberKind = VMMemberKind.NativeType };
        }

        /// <summary>A fixed holder member (variables, status, validations) with members of its own.</summary>
        void AddAdmin(string name, ViewModel vm, Action<VMClass> fill)
        {
            if (!vm.AllViewModelClasses.TryGetValue(name, out var adminClass))
            {
                adminClass = new ViewModelClass { Name = name, ViewModel = vm, IsAdmin = true, Def = new ClassDef { Name = name } };
                vm.AllViewModelClasses[name] = adminClass;
            }
            var holder = new VMClass(adminClass, vm, this, null);
            fill(holder);
            var d = DescriptorFor(adminClass);
            _members[name] = new VMSingleAssociation { Name = name, Owner = this, Descriptor = d, Value = holder };
            VMClassDescriptor[name] = new VMMemberDescriptor { Name = name, VMMemberKind = VMMemberKind.SingleAssociation };
        }

        internal int UpdateMembers(bool raise)
        {
            if (IsCleanedForDelete) return 0;
            int changes = 0;
            foreach (var m in _members.Values.ToList())
                changes += m.Update(raise);
            return changes;
        }

        /// <summary>Re-evaluates every member below this one, raising change events; also tells classes whose action states changed.</summary>
        public void EnsureMembersAreUpToDate(out int dirtycount)
        {
            dirtycount = UpdateMembers(true);
            if (OwnedBy != null || VM.EcoSpace == null) return;
            foreach (var vc in VM.AllViewModelClasses.Values.Where(c => !c.IsAdmin))
            {
                var state = string.Join(",", vc.Actions.Select(a => a.Action.UniqifiedName + ":" + a.Enable));
                if (state != vc.LastActionState)
                {
                    vc.LastActionState = state;
                    vc.RaiseActionsOutOfDate();
                }
            }
        }

        public bool HasInvalidatedMembers() => _members.Values.Any(m => m.IsInvalidated());

        /// <summary>The VMClass below this one that shows the current object of a class.</summary>
        public VMClass GetvCurrentVMClassFromViewModelClass(ViewModelClass vmc)
        {
            if (vmc == ViewModelClass) return this;
            var current = VM.CurrentElementOf(vmc);
            return AllBelow().FirstOrDefault(c => c.ViewModelClass == vmc && (current == null ? false : c.Element == current));
        }

        IEnumerable<VMClass> AllBelow()
        {
            foreach (var m in _members.Values)
            {
                if (m is VMSingleAssociation s && s.Value != null)
                {
                    yield return s.Value;
                    foreach (var x in s.Value.AllBelow()) yield return x;
                }
                else if (m is VMManyAssociation many)
                    foreach (var row in many)
                    {
                        yield return row;
                        foreach (var x in row.AllBelow()) yield return x;
                    }
            }
        }

        /// <summary>Makes this object the current one of its class; its siblings stop being current.</summary>
        public void Update_vCurrent_VariableToThis(bool alsoSiblings = true)
        {
            VM.SetOclVariableValueFromName(ViewModelClass.NameOfCurrentVariable_Runtime(), Element.AsIObject());
            if (OwnedBy != null && alsoSiblings)
                foreach (var m in OwnedBy.AsDictionary.Values.OfType<VMManyAssociation>().Where(m => m.Descriptorofitems == VMClassDescriptor))
                    foreach (var row in m)
                        if (row.AsDictionary.TryGetValue("vCurrent", out var flag))
                            ((VMNativeTypeAttribute)flag).Value = row == this;
            if (_members.TryGetValue("vCurrent", out var mine))
                ((VMNativeTypeAttribute)mine).Value = true;
            if (OwnedBy != null)
                OwnedBy.Update_vCurrent_VariableToThis(false);
            ViewModelClass.UpdateDownStreamvCurrents();
        }

        public bool CanExecuteNamedAction(string name) => VM.CanExecuteAction(ViewModelClass.RuntimeName, name, null);

        public void ExecuteNamedAction(string name)
        {
            Update_vCurrent_VariableToThis(false);
            VM.ExecuteAction(ViewModelClass.RuntimeName, name);
        }

        public void UpdateNameOfModalOkEnableExpression(string expression) => VM.ModalOkEnableExpression = expression;

        public void CleanForFree(bool dummy)
        {
            IsCleanedForDelete = true;
            if (OwnedBy == null) VM.Dispose();
        }

        public override string ToString() => ThisAsExternalId + ";" + VMClassDescriptor.Name;
    }

    public static class ViewModelHelper
    {
        static ViewModelRTCreator Find(string name, EcoSpace es) =>
            ViewModelDefinitionsInApplication.ViewModelFromName(name, es) ?? throw new Exception("No view model named " + name);

        public static VMClass CreateFromViewModel(string name, EcoSpace es, IElement root) => CreateFromViewModelWithExtendedUIFunctions(name, es, root, false);

        /// <summary>A running view model over the space, with its root VMClass showing root.</summary>
        public static VMClass CreateFromViewModelWithExtendedUIFunctions(string name, EcoSpace es, IElement root, bool extended)
        {
            var vm = Find(name, es).Iterate(null, null, name, es.GetType(), es, root, es, false);
            return new VMClass(vm.RootViewModelClass, vm, null, root);
        }

        /// <summary>A view model with no space, whose members only hold what is set on them.</summary>
        public static VMClass CreateCodeGenViewModelFromNameOffline(string name, bool dummy)
        {
            var def = ViewModelDefinitionsInApplication.ViewModelFromNameInLatest(name) ?? throw new Exception("No view model named " + name);
            var vm = def.Iterate(null, null, name, null, null, null, null, false);
            return new VMClass(vm.RootViewModelClass, vm, null, null);
        }
    }

    /// <summary>The data of a view as XML: an element per column, nested rows for nestings.</summary>
    public static class ViewModelXMLUtils
    {
        public static XDocument GetDataAsXml_DoNotExecuteAnyActions(EcoSpace es, IEcoObject root, IExternalVariableList variables, string viewName, out Dictionary<string, string> includedColumns)
        {
            includedColumns = new Dictionary<string, string>();
            var vmc = ViewModelHelper.CreateFromViewModel(viewName, es, root?.AsIObject());
            if (variables != null)
                foreach (var v in variables.Where(v => v.Name != "selfVM" && !v.Name.StartsWith("vCurrent_")))
                    vmc.ViewModelClass.ViewModel.SetOclVariableValueFromName(v.Name, v.Element is IObjectList l ? l : v.Element?.AsObject);
            vmc.EnsureMembersAreUpToDate(out _);
            var x = new XElement(viewName);
            Fill(x, vmc, includedColumns);
            return new XDocument(x);
        }

        static void Fill(XElement x, VMClass c, Dictionary<string, string> included)
        {
            foreach (var col in c.ViewModelClass.Columns.Where(col => !col.IsAction))
            {
                var m = c.AsDictionary[col.Name];
                var e = new XElement(col.Name);
                included[col.Name] = col.PresentationString;
                if (m is VMManyAssociation many)
                    foreach (var row in many)
                    {
                        var re = new XElement(row.ViewModelClass.RuntimeName, new XAttribute("id", row.ThisAsExternalId));
                        Fill(re, row, included);
                        e.Add(re);
                    }
                else if (m is VMSingleAssociation single && single.Value != null)
                    Fill(e, single.Value, included);
                else if (m is VMNativeTypeAttribute a)
                {
                    var v = a.Value;
                    e.Value = v is IObject o ? o.DefaultStringRepresentation : v == null ? "" : Eco.Persistence.DatablockConverter.ConvertValueToString(null, v);
                }
                x.Add(e);
            }
        }
    }

    public static class SearchLogic
    {
        public static void InitResultCountToMinus1PriorToFirstSearch(ViewModel vm) => vm.SetOclVariableValueFromName("vSeekerResultCount", -1);

        /// <summary>
        /// Runs the view's search expressions with vSeekParam; vSeekParam may hold several terms separated by
        /// ';'. The union of the hits, at most the page length (or fetchMax), goes to vSeekerResult.
        /// </summary>
        /// <summary>
        /// Pasted rows (tab separated, in the order of the result grid's columns; a first line of column
        /// names or presentations is skipped) are written back: the first cell finds the object of the
        /// grid's class by the first column, or a new one is made; the other cells go to the writable columns.
        /// </summary>
        static List<IObject> WritePastedRows(ViewModel vm, ViewModelClass grid, string data)
        {
            var written = new List<IObject>();
            if (grid?.IClass == null) return written;
            var es = vm.EcoSpace;
            var cols = grid.Columns.Where(c => !c.IsAction && c.DetailAssociation == null).ToList();
            foreach (var line in data.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim().Length > 0))
            {
                var cells = line.Split('\t');
                if (cells.Select(c => c.Trim()).SequenceEqual(cols.Select(c => c.Name).Take(cells.Length)) ||
                    cells.Select(c => c.Trim()).SequenceEqual(cols.Select(c => c.PresentationString).Take(cells.Length)))
                    continue;
                var key = cells[0].Trim();
                var target = es.Cache.AllInstances(grid.IClass).FirstOrDefault(o => es.Ocl.Evaluate(o, cols[0].Expression).AsObject?.ToString() == key)
                             ?? es.Cache.CreateNew(grid.IClass);
                for (int i = 0; i < cols.Count && i < cells.Length; i++)
                {
                    var el = ((Eco.Ocl.OclServiceImpl)es.Ocl).EvaluateBound(target, cols[i].Expression, vm.Variables, false);
                    if (el is IProperty p && p.Mutable && p.StructuralFeature is IAttribute)
                        p.AsObject = Eco.Persistence.DatablockConverter.ConvertValueFromString(p.StructuralFeature.Type_.ObjectType, cells[i].Trim());
                }
                written.Add(target);
            }
            return written;
        }

        public static void ExecuteSearch(IEcoServiceProvider sp, ViewModel vm, ref int searchbatch, ref List<object> oldseekvalues, out List<ViewModelClass> seekerVMCInEffect, int fetchMax, bool reQuery)
        {
            seekerVMCInEffect = vm.AllViewModelClasses.Values.Where(c => c.IsSeekerResult()).ToList();
            var es = vm.EcoSpace;
            var param = vm.GetOclVariableValueFromName("vSeekParam")?.AsObject?.ToString() ?? "";
            var seekValues = new List<object> { param };
            searchbatch = reQuery || !seekValues.SequenceEqual(oldseekvalues) ? 0 : searchbatch;
            oldseekvalues = seekValues;
            var pageLength = vm.GetOclVariableValueFromName("vSeekerPageLength")?.AsObject is int pl && pl > 0 ? pl : (fetchMax > 0 ? fetchMax : int.MaxValue);
            var hits = new List<IObject>();
            if (param.Contains('\t'))
            {
                vm.SetOclVariableValueFromName("vSeekerResult", WritePastedRows(vm, seekerVMCInEffect.FirstOrDefault(), param));
                return;
            }
            var terms = param.Split(';').Select(t => t.Trim()).Distinct().ToList();
            foreach (var term in terms)
            {
                var vars = new VariableList();
                foreach (var v in vm.GetIExternalVariableList()) vars.Add(v.Name, v.Element);
                vars.Add("vSeekParam", new ValueElement(term, null, false));
                foreach (var exp in vm.Definition.SearchExpressions)
                {
                    var r = es.Ocl.Evaluate(null, exp, vars);
                    var found = r as IObjectList ?? r.AsObject as IObjectList;
                    if (found != null)
                        foreach (var o in found) if (!hits.Contains(o)) hits.Add(o);
                }
            }
            vm.SetOclVariableValueFromName("vSeekerResult", hits.Take(pageLength).ToList());
            vm.SetOclVariableValueFromName("vSeekerResultCount", hits.Count);
        }
    }

    /// <summary>Asks for the size of an image; a hook of the host fills it in.</summary>
    public class ImageInfo
    {
        public static event EventHandler HookToGetImageWidthAndHeightFromBase64;
        public byte[] ImageData { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int Dpi { get; set; }

        public static ImageInfo FromBytes(byte[] data)
        {
            var ii = new ImageInfo { ImageData = data };
            HookToGetImageWidthAndHeightFromBase64?.Invoke(ii, EventArgs.Empty);
            return ii;
        }
    }
}
