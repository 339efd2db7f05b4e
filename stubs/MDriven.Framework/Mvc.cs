// Stand-in for the framework's MVC layer (Eco.MVC, Eco.CSSGridLayout, MDriven.MVC.Core): paths, session
// variables, the model driven controller base (borrow and return of the object space, Display of a view,
// the app-started semaphore), and plain renderers that write simple HTML or meta XML of the views they walk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Eco.Actions.Runtime;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;

namespace System.Collections.Generic
{
    /// <summary>Variables of a view kept in the session between requests: name to value (objects as external ids).</summary>
    public class WECPOFVarsForStoringInSessionState
    {
        public Dictionary<string, object> Values { get; set; } = new Dictionary<string, object>();
    }
}

namespace Eco.MVC
{
    public static class MapPathService
    {
        static string _webRoot = Directory.GetCurrentDirectory();
        static IHttpContextAccessor _accessor;

        public static void InitApplicationWebRootPath(string path) => _webRoot = path;
        public static void InitApplicationVirtualPath(IHttpContextAccessor accessor) => _accessor = accessor;

        /// <summary>"~/a/b" and "a/b" both resolve below the web root.</summary>
        public static string MapPath(string virtualPath)
        {
            var p = (virtualPath ?? "").Replace("~/", "").TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
            return Path.Combine(_webRoot, p);
        }

        public static string GetDataDirectory() => Path.Combine(_webRoot, "App_Data");
    }

    public static class SessionVarsHandler
    {
        /// <summary>The value stored under the key, or the default of the type when there is none.</summary>
        public static object GetSessionValue(ISession session, string key, Type type)
        {
            var s = session?.GetString(key);
            if (s != null)
            {
                try { return JsonConvert.DeserializeObject(s, type); }
                catch (JsonException) { }
            }
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }

        public static void SetSessionValue(ISession session, string key, object value) => session?.SetString(key, JsonConvert.SerializeObject(value));
    }

    public class EcoSpaceRequestInfo { }

    public interface IEcoSpaceCacheWrapper
    {
        DefaultEcoSpace EcoSpace { get; }
    }

    public interface IEcoSpaceCacheProvider
    {
        IEcoSpaceCacheWrapper BorrowEcoSpace(EcoSpaceRequestInfo requestInfo);
        void ReturnEcoSpace(IEcoSpaceCacheWrapper wrapper);
    }

    public class AngularModel
    {
        public EcoSpace EcoSpace { get; set; }
        public string ViewName { get; set; }
        public string RootId { get; set; }
        public bool AngularJSComponentRendering { get; set; }
        public bool IsPopUp { get; set; }
        public bool GlobalModalOfferOpenStandalone { get; set; }
    }

    public class DevelopmentInfoModel
    {
        public string Name { get; set; }
        public DefaultEcoSpace EcoSpace { get; set; }
        public VMClassDescriptor Content { get; set; }
        public string SelectedViewModel { get; set; }
        public List<string> AvailableViewModels { get; set; }
    }

    public static class RenderSettings
    {
        public static bool UseAngularJSComponents { get; set; }
        public static bool AdvancedTables { get; set; }
        public static List<string> TableColumnsExcludeNames { get; set; } = new List<string>();
        public static bool CheckUseAngularJSComponents(ViewModelRTCreator vm) =>
            vm.GetRootTaggedValues().TaggedValues.ValueForTagBoolean("UseAngularJSComponents", UseAngularJSComponents);
    }

    public static class MvcRazorPartialView
    {
        public static string CurrentHash { get; private set; } = "";
        public static void AllViewModelsHasChangedUseNewHash(string hash) => CurrentHash = hash ?? "";
    }

    /// <summary>The model's styles (StylesInModel) as one style sheet, made again after a reset.</summary>
    public static class StylesInModelCssGenerator
    {
        static string _css;
        static object _cssMadeFrom;
        public static void ReEvaluateNextTime() => _css = null;
        /// <summary>Made again when asked to, and when the styles were loaded or injected anew.</summary>
        public static string GetCss(Type ecoSpaceType)
        {
            var rt = ViewModelDefinitionsInApplication.GetActionsRuntime(ecoSpaceType);
            var madeFrom = (rt, ViewModelReferenceTypeSupport.StylesInModelRefreshTime);
            if (_css != null && madeFrom.Equals(_cssMadeFrom)) return _css;
            _cssMadeFrom = madeFrom;
            var sb = new StringBuilder();
            if (rt != null)
                foreach (var kv in rt.Styles)
                    sb.Append('.').Append(kv.Key).Append(" {").Append(kv.Value.Trim()).AppendLine("}");
            return _css = sb.ToString();
        }
    }

    /// <summary>Seekers page with the SeekMore_ actions: "SeekMore_Next" shows the next page of hits.</summary>
    public static class SeekMoreHelper
    {
        public static bool IsSeekMoreAction(string action) => action != null && action.StartsWith("SeekMore_");
        public static void HandleSeekMoreAction(VMClass root, string action)
        {
            var vm = root.ViewModelClass.ViewModel;
            var len = vm.GetOclVariableValueFromName("vSeekerPageLength")?.AsObject is int l ? l : 20;
            vm.SetOclVariableValueFromName("vSeekerPageLength", action == "SeekMore_Next" ? len * 2 : len);
            vm.ExecuteSearchAction(true);
        }
    }

    public class MenuListEntry
    {
        public string Group;
        public string GroupSortKey;
        public List<AbstractActionRuntime> Actions = new List<AbstractActionRuntime>();
    }

    /// <summary>Groups the global actions under their menu groups for the main menu.</summary>
    public class BootstrapMenuRenderer
    {
        public List<MenuListEntry> CreateMenuAndExpandMenuGroups(EcoSpace es, List<AbstractActionRuntime> actions)
        {
            return actions.GroupBy(a => a.GetSubMenuGroupWithTranslation(es))
                .Select(g => new MenuListEntry { Group = g.Key, GroupSortKey = g.First().SubMenuGroupSortKey, Actions = g.ToList() })
                .OrderBy(e => e.GroupSortKey).ToList();
        }

        public void RenderMenuListAsGlobalMenuXml(List<MenuListEntry> menu, XElement root, EcoSpace es)
        {
            foreach (var entry in menu)
            {
                var group = new XElement("menugroup", new XAttribute("name", entry.Group ?? ""));
                foreach (var a in entry.Actions)
                    group.Add(new XElement("action",
                        new XAttribute("name", a.UniqifiedName),
                        new XAttribute("presentation", a.GetPresentationWithTranslation(es)),
                        new XAttribute("viewmodel", a.BringUpViewModel_RuntimeName ?? "")));
                root.Add(group);
            }
        }
    }

    /// <summary>Serves Razor files from the content root, so views in the run folder compile at runtime.</summary>
    public class MDrivenMVCCoreFileProvider : IFileProvider
    {
        readonly IFileProvider _inner;
        public MDrivenMVCCoreFileProvider(IFileProvider contentRoot, string currentDirectory)
        {
            _inner = contentRoot ?? new PhysicalFileProvider(currentDirectory);
        }
        public IDirectoryContents GetDirectoryContents(string subpath) => _inner.GetDirectoryContents(subpath);
        public IFileInfo GetFileInfo(string subpath) => _inner.GetFileInfo(subpath);
        public IChangeToken Watch(string filter) => _inner.Watch(filter);
    }

    /// <summary>Writes one control of a view; subclasses choose the markup.</summary>
    public abstract class WebControlRenderer
    {
        protected static string Enc(string s) => WebUtility.HtmlEncode(s ?? "");

        public virtual string RenderControl(ViewModelColumn col, string type) =>
            $"<div class='tk-control tk-{type}' data-name='{Enc(col.RuntimeName)}' data-nesting='{Enc(col.ViewModelClass.RuntimeName)}'><label>{Enc(col.PresentationString)}</label><span class='tk-value'></span></div>";

        public virtual string RenderGrid(ViewModelClass vclass) =>
            $"<table class='tk-grid' data-nesting='{Enc(vclass.RuntimeName)}'><tr>{string.Concat(vclass.Columns.Where(c => !c.IsAction && c.DetailAssociation == null).Select(c => "<th>" + Enc(c.PresentationString) + "</th>"))}</tr></table>";

        public virtual string RenderAction(ViewModelColumn col) =>
            $"<button class='tk-action' data-name='{Enc(col.RuntimeName)}' data-nesting='{Enc(col.ViewModelClass.RuntimeName)}'>{Enc(col.PresentationString)}</button>";
    }

    public class AngularControlRenderer : WebControlRenderer
    {
        public class OnCheckAngularUIOverrideExistsArgs : EventArgs
        {
            public string OverrideFileName { get; set; }
            public string ResultingOverrideHTML { get; set; }
            public bool RenderDefaultControl { get; set; } = true;
        }

        public event EventHandler<OnCheckAngularUIOverrideExistsArgs> OnCheckAngularUIOverrideControlExists;

        /// <summary>A column with an Angular.Override tagged value may be replaced by an override file.</summary>
        public override string RenderControl(ViewModelColumn col, string type)
        {
            var overrideName = col.TaggedValues.ValueForTag("Angular.Override", "");
            if (!string.IsNullOrEmpty(overrideName))
            {
                var args = new OnCheckAngularUIOverrideExistsArgs { OverrideFileName = overrideName };
                OnCheckAngularUIOverrideControlExists?.Invoke(this, args);
                if (!args.RenderDefaultControl) return args.ResultingOverrideHTML;
            }
            return $"<div class='tk-control tk-{type}'><label>{Enc(col.PresentationString)}</label><input ng-model='{Enc(col.ViewModelClass.RuntimeName)}.{Enc(col.RuntimeName)}'/></div>";
        }
    }

    public class AngularJSComponentRenderer : WebControlRenderer
    {
        public override string RenderControl(ViewModelColumn col, string type) =>
            $"<tk-{type} name='{Enc(col.RuntimeName)}' nesting='{Enc(col.ViewModelClass.RuntimeName)}' label='{Enc(col.PresentationString)}'></tk-{type}>";
    }

    /// <summary>Writes the meta description the Blazor client renders from: one element per control.</summary>
    public class BlazorClientMetaRenderer : WebControlRenderer
    {
        public override string RenderControl(ViewModelColumn col, string type) =>
            new XElement("control", new XAttribute("type", type), new XAttribute("name", col.RuntimeName), new XAttribute("nesting", col.ViewModelClass.RuntimeName),
                new XAttribute("label", col.PresentationString ?? ""), new XAttribute("x", col.XPos), new XAttribute("y", col.YPos),
                new XAttribute("colspan", col.ColSpan), new XAttribute("style", col.StyleRef ?? "")).ToString(SaveOptions.DisableFormatting);

        public override string RenderGrid(ViewModelClass vclass)
        {
            var g = new XElement("grid", new XAttribute("nesting", vclass.RuntimeName), new XAttribute("name", vclass.RootColumn?.RuntimeName ?? vclass.RuntimeName));
            foreach (var c in vclass.Columns.Where(c => !c.IsAction && c.DetailAssociation == null))
                g.Add(new XElement("column", new XAttribute("name", c.RuntimeName), new XAttribute("label", c.PresentationString ?? "")));
            return g.ToString(SaveOptions.DisableFormatting);
        }

        public override string RenderAction(ViewModelColumn col) =>
            new XElement("action", new XAttribute("name", col.RuntimeName), new XAttribute("nesting", col.ViewModelClass.RuntimeName), new XAttribute("label", col.PresentationString ?? "")).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>A debug page listing the view's classes and columns with their expressions.</summary>
    public class AngularJSViewUICreatorDebug
    {
        readonly string _viewName;
        readonly EcoSpace _es;
        public AngularJSViewUICreatorDebug(string viewName, EcoSpace es) { _viewName = viewName; _es = es; }
        public string GetCompleteHtmlString()
        {
            var def = ViewModelDefinitionsInApplication.ViewModelFromName(_viewName, _es);
            if (def == null) return "<div>" + WebUtility.HtmlEncode(_viewName) + " not found</div>";
            var vm = def.Iterate(null, null, _viewName, _es.GetType(), _es, null, _es, false);
            var sb = new StringBuilder("<div class='tk-debug'><h1>" + WebUtility.HtmlEncode(_viewName) + "</h1>");
            foreach (var vc in vm.AllViewModelClasses.Values)
            {
                sb.Append("<h2>" + WebUtility.HtmlEncode(vc.RuntimeName) + "</h2><ul>");
                foreach (var c in vc.Columns)
                    sb.Append("<li>" + WebUtility.HtmlEncode(c.RuntimeName) + ": " + WebUtility.HtmlEncode(c.Expression) + "</li>");
                sb.Append("</ul>");
            }
            return sb.Append("</div>").ToString();
        }
    }

    /// <summary>
    /// The base of model driven MVC controllers: borrows an object space for the request from its provider,
    /// returns it when the controller is disposed, and shows view models.
    /// </summary>
    public abstract class ModelDrivenControllerBase<T> : Controller where T : DefaultEcoSpace
    {
        static readonly ManualResetEventSlim _appStarted = new ManualResetEventSlim(false);
        readonly IMemoryCache _memoryCache;
        IEcoSpaceCacheWrapper _wrapper;

        protected ModelDrivenControllerBase(IMemoryCache memoryCache) { _memoryCache = memoryCache; }

        public IEcoSpaceCacheProvider EcoSpaceProvider { get; set; }
        protected IEcoSpaceCacheWrapper EcoSpaceWrapper { get { EnsureEcoSpace(); return _wrapper; } }
        public T EcoSpace { get { EnsureEcoSpace(); return _wrapper?.EcoSpace as T; } }

        protected string SessionID
        {
            get
            {
                HttpContext.Session.SetString("init", "keep the session id");
                return HttpContext.Session.Id;
            }
        }

        protected string RemoteIPDetails => HttpContext?.Connection?.RemoteIpAddress?.ToString() ?? "";

        protected static bool IsAppStartedTimeConsumingStartUpWorkDoneSemaphoreDoneAlready() => _appStarted.IsSet;
        protected static bool HangUntilAppStarted(int milliseconds) => _appStarted.Wait(milliseconds);
        protected static void HangUntilAppStartedNotifyThatWeAreNowStarted() => _appStarted.Set();
        protected static void IsAppStartedTimeConsumingStartUpWorkDoneSemaphoreResetBackToNotStarted() => _appStarted.Reset();

        protected virtual EcoSpaceRequestInfo GetEcoSpaceRequestInfo() => new EcoSpaceRequestInfo();
        protected virtual void AfterEcoSpaceEnsured() { }
        protected virtual void InitiateViewModelsByReadingModelAssembly() { }
        protected virtual void OnActionAboutToBeExecuted(string viewName, VMClass onlineVMClass, AbstractActionRuntime action) { }
        protected virtual ActionResult GetAccessDeniedAction() => null;

        protected void EnsureEcoSpace()
        {
            if (_wrapper != null) return;
            _wrapper = EcoSpaceProvider.BorrowEcoSpace(GetEcoSpaceRequestInfo());
            _wrapper.EcoSpace.Active = true;
            InitiateViewModelsByReadingModelAssembly();
            AfterEcoSpaceEnsured();
        }

        public override void OnActionExecuting(ActionExecutingContext context)
        {
            EnsureEcoSpace();
            base.OnActionExecuting(context);
        }

        protected override void Dispose(bool disposing)
        {
            if (_wrapper != null)
            {
                EcoSpaceProvider.ReturnEcoSpace(_wrapper);
                _wrapper = null;
            }
            base.Dispose(disposing);
        }

        IElement ResolveRoot(string view, string id)
        {
            if (string.IsNullOrEmpty(id) || id.StartsWith("$null$")) return null;
            var def = ViewModelDefinitionsInApplication.ViewModelFromName(view, EcoSpace);
            var cls = EcoSpace.TypeSystem.GetClassifierByName(def?.Classes[0].ModelClass) as IClass;
            return EcoSpace.ExternalIds.ObjectForUnkownId(id, cls);
        }

        /// <summary>The view over the object with the id, its session variables applied; null when the user may not see it.</summary>
        protected VMClass GetOnlineVMClass(string view, string id)
        {
            if (!ViewModelDefinitionsInApplication.HasViewModel(view, EcoSpace.GetType())) return null;
            var root = ResolveRoot(view, id);
            var vmc = ViewModelHelper.CreateFromViewModelWithExtendedUIFunctions(view, EcoSpace, root, true);
            var sv = SessionVarsHandler.GetSessionValue(HttpContext.Session, "variables;" + view, typeof(WECPOFVarsForStoringInSessionState)) as WECPOFVarsForStoringInSessionState;
            if (sv != null)
                foreach (var kv in sv.Values)
                {
                    var el = vmc.ViewModelClass.ViewModel.GetOclVariableValueFromName(kv.Key);
                    if (el == null) continue;
                    var value = kv.Value is string s && el.UmlType is IClass ? EcoSpace.ExternalIds.ObjectForId(s) : kv.Value;
                    vmc.ViewModelClass.ViewModel.SetOclVariableValueFromName(kv.Key, value);
                }
            if (!vmc.ViewModelClass.ViewModel.VisibleDueToAccessGroups(EcoSpace, root as IObject)) return null;
            vmc.EnsureMembersAreUpToDate(out _);
            return vmc;
        }

        protected VMClass CreateVMClassFromName(string name, string id) => GetOnlineVMClass(name, id);

        public virtual ActionResult Display(string view, string id)
        {
            var vmc = GetOnlineVMClass(view, id);
            if (vmc == null)
                return GetAccessDeniedAction() ?? StatusCode(404, "No view " + view);
            return View("Display", vmc);
        }

        /// <summary>The model's styles as a style sheet.</summary>
        public ActionResult StylesInModelCss() => Content(StylesInModelCssGenerator.GetCss(EcoSpace.GetType()), "text/css");

        /// <summary>
        /// Applies what was posted (in an offline view) to the view over the space: values of its members and
        /// rows of its nestings. Enabled actions of the root then run, as on a read; save writes the result.
        /// </summary>
        protected VMClass DoSubmit(VMClass offline, bool save, DisplayModeEnum displayMode)
        {
            var online = GetOnlineVMClass(offline.ViewModelClass.RuntimeName, offline.ThisAsExternalId);
            if (online == null) throw new Exception("Access denied");
            online.ViewModelClass.ViewModel.DisplayMode = displayMode;
            Copy(offline, online);
            foreach (var column in online.ViewModelClass.Columns.Where(c => c.IsAction))
                if (online.ViewModelClass.ViewModel.CanExecuteAction(online.ViewModelClass.RuntimeName, column.RuntimeName, null))
                    online.ViewModelClass.ViewModel.ExecuteAction(online.ViewModelClass.RuntimeName, column.RuntimeName);
            if (save)
                EcoSpace.Persistence.UpdateDatabaseWithList(EcoSpace.GetDirtyListService().AllDirtyObjects());
            online.EnsureMembersAreUpToDate(out _);
            return online;
        }

        void Copy(VMClass from, VMClass to)
        {
            foreach (var kv in from.AsDictionary)
            {
                if (!to.AsDictionary.TryGetValue(kv.Key, out var target)) continue;
                if (kv.Value is VMNativeTypeAttribute a && target is VMNativeTypeAttribute b)
                {
                    if (a.Value != null && b.Mutable) b.Value = a.Value;
                }
                else if (kv.Value is VMSingleAssociation sa && target is VMSingleAssociation sb && sa.Value != null && sb.Value != null)
                    Copy(sa.Value, sb.Value);
                else if (kv.Value is VMManyAssociation ma && target is VMManyAssociation mb && ma.Count > 0)
                {
                    var list = (to.Element as IObject)?.Properties.TryGetName(kv.Key) as IObjectList
                               ?? EcoSpace.Ocl.Evaluate(to.Element, mb.ViewModelColumn.Expression, to.Variables) as IObjectList;
                    if (list == null) continue;
                    foreach (var row in ma)
                    {
                        var created = list.AddNew() as IObject;
                        var rowTarget = mb.Descriptorofitems.CreateInstance(to, created);
                        Copy(row, rowTarget);
                    }
                }
            }
        }

        /// <summary>Keeps the request's variables for the view in the session, objects by external id.</summary>
        protected void SaveVariablesToSessionState(string view, string id, IModifiableVariableList variables)
        {
            var sv = new WECPOFVarsForStoringInSessionState();
            foreach (var v in variables)
            {
                var value = v.Element?.AsObject;
                sv.Values[v.Name] = value is IObject o ? o.ExternalId() : value;
            }
            SessionVarsHandler.SetSessionValue(HttpContext.Session, "variables;" + view, sv);
        }
    }
}

namespace MDriven.MVC.Core
{
    public class BlazorScreen
    {
        public string Markup { get; set; } = "";
        public string CSSGridStyles { get; set; } = "";
        public List<string> ListOfSeenGridControls { get; set; } = new List<string>();
    }

    /// <summary>Renders the view as the Blazor client's meta markup and keeps it as a screen.</summary>
    public class BlazorControlRendererWithClientComps : Eco.MVC.BlazorClientMetaRenderer
    {
        public BlazorScreen BlazorScreen { get; } = new BlazorScreen();
    }
}

namespace Eco.CSSGridLayout
{
    using Eco.MVC;

    /// <summary>Lays the view's controls out on a CSS grid: each control gets its grid area from its position.</summary>
    public class CSSGridViewUICreator : IViewUICreator
    {
        readonly WebControlRenderer _renderer;
        readonly StringBuilder _sb;
        readonly StringBuilder _css = new StringBuilder();
        readonly Dictionary<string, string> _definitions = new Dictionary<string, string>();

        public CSSGridViewUICreator(WebControlRenderer renderer, StringBuilder sb, ViewModelRTCreator vm)
        {
            _renderer = renderer;
            _sb = sb;
        }

        public List<string> ListOfSeenGridControlsForBlazor { get; } = new List<string>();
        public bool ReadOnly => false;

        void Place(ViewModelColumn col, string markup)
        {
            if (col.XPos > 0 || col.YPos > 0)
                _css.AppendLine($".tk-{col.ViewModelClass.RuntimeName}-{col.RuntimeName} {{ grid-column: {Math.Max(col.XPos, 1)} / span {col.ColSpan}; grid-row: {Math.Max(col.YPos, 1)} / span {col.RowSpan}; }}");
            _sb.Append(markup);
            var key = col.RuntimeName;
            _definitions[key + ".control"] = markup;
            _definitions[key + ".data"] = "{{" + col.ViewModelClass.RuntimeName + "." + col.RuntimeName + "}}";
            _definitions[key + ".expression"] = col.Expression ?? "";
            _definitions[key + ".label"] = col.PresentationString ?? "";
            if (_renderer is MDriven.MVC.Core.BlazorControlRendererWithClientComps b)
                b.BlazorScreen.Markup += markup;
        }

        public void Action(ViewModelColumn vcol, System.Action onExecute) => Place(vcol, _renderer.RenderAction(vcol));
        public void InPlacePopup(ViewModelColumn vcol) => Place(vcol, _renderer.RenderControl(vcol, "inplacepopup"));
        public void Combobox(ViewModelColumn vcol) => Place(vcol, _renderer.RenderControl(vcol, "combobox"));
        public void SimpleUIFor(ViewModelColumn vcol)
        {
            var t = vcol.GetNonNullableResultType();
            var type = t == typeof(bool) ? "checkbox" : t == typeof(DateTime) ? "datetime" : t == typeof(byte[]) ? "image" : "textbox";
            Place(vcol, _renderer.RenderControl(vcol, type));
        }
        public void GridFor(ViewModelClass vclass)
        {
            ListOfSeenGridControlsForBlazor.Add(vclass.RuntimeName);
            if (vclass.RootColumn != null) Place(vclass.RootColumn, _renderer.RenderGrid(vclass));
            else _sb.Append(_renderer.RenderGrid(vclass));
        }
        public void NeedNewTreeBuildingData(ViewModelClass vclass) { }
        public void PrepareDisplayGrid(Eco.ViewModel.Runtime.ViewModel vm) { }
        public void FinalizeUI(Eco.ViewModel.Runtime.ViewModel vm) { }

        public string GetCSSGridStyleDefAsString() => _css.ToString();

        public void FillTagAndValueDictionaryWithTheControlsDefinitions(Dictionary<string, string> target)
        {
            foreach (var kv in _definitions) target[kv.Key] = kv.Value;
        }
    }
}
