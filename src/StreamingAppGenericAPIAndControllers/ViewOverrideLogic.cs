/*
 * Turns extension folders and override files into HTML fragments for layouts and pages. The first
 * Get_EXT_ call of each kind scans the subfolders of EXT_Components or EXT_ComponentsRazor once,
 * into static lists of script, link and include markup that later calls join. Override helpers
 * read per-view files from Views/EXT_OverridePages. Angular pages, Blazor meta and tag-expander
 * output are rendered from a view model and kept in one shared cache, keyed by view name and, when
 * a translation service exists, its default language. Component overrides are found only after
 * EnsureInit_EXT_Components has filled the folder lookup.
 */
using Eco.MVC; // Microsoft.AspNetCore.Mvc.IHtmlHelper
using Eco.ViewModel.Runtime; //IViewUICreator
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net; //WebUtility
using System.Security.Claims;
using System.Text;
using System.Web; //HttpUtility
using TurnkeyInterfaces;

namespace StreamingAppGenericAPIAndControllers
{
  public static class ViewOverrideLogic
  {
    /// <summary>
    /// Set before the scan and never set back to false in this class, so the EXT_Components folders
    /// are read once per process and later folder changes are not picked up.
    /// </summary>
    private static bool _ComponentsInitiated = false;
    /// <summary>
    /// Same one-time flag for the EXT_ComponentsRazor scan.
    /// </summary>
    private static bool _ComponentsRazorInitiated = false;

    /// <summary>
    /// Maps each lower-cased EXT_Components subfolder name to its full path;
    /// Cre_OnCheckAngularUIOverrideOverrideExists looks override names up here. It is also the lock
    /// object for that scan.
    /// </summary>
    private static Dictionary<string, string> _ComponentsExisting = new Dictionary<string, string>();
    /// <summary>
    /// Ready-made script tags, one per .js file, in the order the folders and files were
    /// enumerated.
    /// </summary>
    private static List<string> _ComponentsJS = new List<string>();
    /// <summary>
    /// Link tags for component CSS, ending with the StylesInModelCss link.
    /// </summary>
    private static List<string> _ComponentsCSS = new List<string>();
    /// <summary>
    /// Raw contents of appwideangularscriptincludes.html files, each prefixed by an HTML comment
    /// naming its folder.
    /// </summary>
    private static List<string> _AppWideIncludes = new List<string>();

    /// <summary>
    /// Razor counterparts of the three lists above, filled by EnsureInit_EXT_ComponentsRazor.
    /// </summary>
    private static List<string> _ComponentsRazorJS = new List<string>();
    private static List<string> _ComponentsRazorCSS = new List<string>();
    private static List<string> _AppWideRazorIncludes = new List<string>();

    /// <summary>
    /// Joins the stored script tags with line breaks; if the EXT_Components folder is absent this
    /// gives an empty string.
    /// </summary>
    public static MvcHtmlString Get_EXT_ComponentsScripts()
    {
      EnsureInit_EXT_Components();
      var sb = new StringBuilder();
      foreach (var item in _ComponentsJS)
      {
        sb.AppendLine(item);
      }
      return new MvcHtmlString(sb.ToString());
    }

    /// <summary>
    /// Razor variant; it triggers only the EXT_ComponentsRazor scan, not the EXT_Components one.
    /// </summary>
    public static MvcHtmlString Get_EXT_ComponentsRazorScripts()
    {
      EnsureInit_EXT_ComponentsRazor();
      var sb = new StringBuilder();
      foreach (var item in _ComponentsRazorJS)
      {
        sb.AppendLine(item);
      }
      return new MvcHtmlString(sb.ToString());
    }


    /// <summary>
    /// Returns at least the StylesInModelCss link, because the scan appends it even when no
    /// component folder exists.
    /// </summary>
    public static MvcHtmlString Get_EXT_ComponentsCSS()
    {
      EnsureInit_EXT_Components();
      var sb = new StringBuilder();
      foreach (var item in _ComponentsCSS)
      {
        sb.AppendLine(item);
      }
      return new MvcHtmlString(sb.ToString());
    }

    public static MvcHtmlString Get_EXT_ComponentsRazorCSS()
    {
      EnsureInit_EXT_ComponentsRazor();
      var sb = new StringBuilder();
      foreach (var item in _ComponentsRazorCSS)
      {
        sb.AppendLine(item);
      }
      return new MvcHtmlString(sb.ToString());
    }

    /// <summary>
    /// Gives the include file contents unescaped, so their markup goes into the page as written.
    /// </summary>
    public static MvcHtmlString Get_EXT_AppWideIncludes()
    {
      EnsureInit_EXT_Components();
      var sb = new StringBuilder();
      foreach (var item in _AppWideIncludes)
      {
        sb.AppendLine(item);
      }
      return new MvcHtmlString(sb.ToString());
    }

    public static MvcHtmlString Get_EXT_AppWideRazorIncludes()
    {
      EnsureInit_EXT_ComponentsRazor();
      var sb = new StringBuilder();
      foreach (var item in _AppWideRazorIncludes)
      {
        sb.AppendLine(item);
      }
      return new MvcHtmlString(sb.ToString());
    }


    /// <summary>
    /// The flag is set before any file is read, so if the scan throws, later calls skip it and keep
    /// whatever had been added. The lists are cleared first so the fill starts from empty.
    /// </summary>
    private static void EnsureInit_EXT_ComponentsRazor()
    {
      // Under a lock, so a second request waits until the lists are filled.
      lock (_ComponentsRazorCSS)
      if (!_ComponentsRazorInitiated)
      {
        _ComponentsRazorInitiated = true;
        _ComponentsRazorCSS.Clear();
        _ComponentsRazorJS.Clear();

        // Without this folder only the StylesInModelCss link ends up in the CSS list.
        var path = Eco.MVC.MapPathService.MapPath("~/EXT_ComponentsRazor");
        if (System.IO.Directory.Exists(path))
        {
          var resultstr = new System.Text.StringBuilder();
          // Only files directly inside each first-level subfolder are read; files at the folder
          // root or in deeper folders are ignored.
          var app_directories = System.IO.Directory.GetDirectories(path);
          foreach (string app_dir in app_directories)
          {
            string appdirname = System.IO.Path.GetFileName(app_dir);
            var allfiles = System.IO.Directory.GetFiles(app_dir);
            var allcssfilenames = new List<string>();
            foreach (string filename in allfiles)
            {
              var fn = filename;
              // The tests use the lower-cased full path, while the URLs use the original file
              // name, so its casing is kept in the link.
              var fnl = filename.ToLower();
              if (System.IO.Path.GetExtension(fnl) == ".js")
              {
                // The check is on the full path, so a file such as
                // ...\EXT_ComponentsRazor\grid_module\a.js is also emitted with type='module', as
                // is any file with _module in its own name.
                if (fnl.Contains("_module"))
                  _ComponentsRazorJS.Add("<script type = 'module' src='./EXT_ComponentsRazor/" + appdirname + "/" + System.IO.Path.GetFileName(fn) + "'></script>");
                else
                  _ComponentsRazorJS.Add("<script src='./EXT_ComponentsRazor/" + appdirname + "/" + System.IO.Path.GetFileName(fn) + "'></script>");
              }
              else if (System.IO.Path.GetExtension(fnl) == ".css")
              {
                // CSS names are gathered first so the minified check below can see every name in
                // the folder.
                allcssfilenames.Add(System.IO.Path.GetFileName(fn));
              }
              else if (System.IO.Path.GetFileName(fnl) == "appwiderazorscriptincludes.html")
              {
                AddFileToAppWideRazorIncludes(fn, "EXT_ComponentsRazor/" + appdirname);
              }
            }

            foreach (var cssname in allcssfilenames)
            {
              // For a.css the check looks for a.min.css in the same folder. If both exist only
              // a.min.css is linked, since a.min.css looks for a.min.min.css, which is absent.
              var minname = cssname.Replace(".css", ".min.css");
              if (!allcssfilenames.Contains(minname))
              {
                _ComponentsRazorCSS.Add("<link href='./EXT_ComponentsRazor/" + appdirname + "/" + cssname + "' rel='stylesheet' type='text/css'/>");
              }
            }

          }
        }

        // Appended after the component styles. The Ticks value is taken once at scan time, so the
        // URL stays fixed while the process runs and changes after a restart.
        _ComponentsRazorCSS.Add("<link href='./Turnkey/StylesInModelCss?unique=" + DateTime.Now.Ticks.ToString() + "' rel='stylesheet' type='text/css'/>");
      }
      // else nothing to do
    }


    /// <summary>
    /// Same scan as the Razor one, plus the folder lookup and the root EXT_Scripts include, which
    /// is read first so it comes before the per-folder includes.
    /// </summary>
    private static void EnsureInit_EXT_Components()
    {
      // Under a lock, so a second request waits until the lists are filled.
      lock (_ComponentsExisting)
      if (!_ComponentsInitiated)
      {
        _ComponentsInitiated = true;
        _ComponentsExisting.Clear();
        _ComponentsCSS.Clear();
        _ComponentsJS.Clear();
        _AppWideIncludes.Clear();

        string achtmlpath = Eco.MVC.MapPathService.MapPath("~/EXT_Scripts/appwideangularscriptincludes.html");
        if (File.Exists(achtmlpath))
        {
          AddFileToAppWideIncludes(achtmlpath, "EXT_Scripts");
        }

        var path = Eco.MVC.MapPathService.MapPath("~/EXT_Components");
        if (System.IO.Directory.Exists(path))
        {
          var resultstr = new System.Text.StringBuilder();
          var app_directories = System.IO.Directory.GetDirectories(path);
          foreach (string app_dir in app_directories)
          {
            string appdirname = System.IO.Path.GetFileName(app_dir);
            // Recorded before the files are read, so a folder with no .cshtml override still
            // counts as existing and hides any EXT_OverridePages file of the same name.
            _ComponentsExisting.Add(appdirname.ToLower(), app_dir);
            var allfiles = System.IO.Directory.GetFiles(app_dir);
            var allcssfilenames = new List<string>();
            foreach (string filename in allfiles)
            {
              var fn = filename;
              var fnl = filename.ToLower();
              if (System.IO.Path.GetExtension(fnl).ToLower() == ".js")
              {
                if (fnl.Contains("_module"))
                  _ComponentsJS.Add("<script type = 'module' src='./EXT_Components/" + appdirname + "/" + System.IO.Path.GetFileName(fn) + "'></script>");
                else
                  _ComponentsJS.Add("<script src='./EXT_Components/" + appdirname + "/" + System.IO.Path.GetFileName(fn) + "'></script>");
              }
              else if (System.IO.Path.GetExtension(fnl) == ".css")
              {
                allcssfilenames.Add(System.IO.Path.GetFileName(fn));
              }
              else if (System.IO.Path.GetFileName(fnl) == "appwideangularscriptincludes.html")
              {
                // One include entry for each folder that has this file, tagged with that folder's
                // path.
                AddFileToAppWideIncludes(fn, "EXT_Components/" + appdirname);
              }
            }

            foreach (var cssname in allcssfilenames)
            {
              var minname = cssname.Replace(".css", ".min.css");
              if (!allcssfilenames.Contains(minname))
              {
                _ComponentsCSS.Add("<link href='./EXT_Components/" + appdirname + "/" + cssname + "' rel='stylesheet' type='text/css'/>");
              }
            }

          }
        }

        _ComponentsCSS.Add("<link href='./Turnkey/StylesInModelCss?unique=" + DateTime.Now.Ticks.ToString() + "' rel='stylesheet' type='text/css'/>");
      }
      // else nothing to do
    }


    /// <summary>
    /// Reads the whole file as UTF-8. The comment line pairs the given folder with the fixed file
    /// name, e.g. &lt;!-- EXT_Components/Grid/appwideangularscriptincludes.html --&gt;. It is
    /// called only from within the locked scan.
    /// </summary>
    private static void AddFileToAppWideIncludes(string fn, string folder)
    {
      string content;
      using (System.IO.FileStream reader = System.IO.File.OpenRead(fn))
      {
        using (var sr = new System.IO.StreamReader(reader, System.Text.Encoding.UTF8))
        {
          content = sr.ReadToEnd();
          _AppWideIncludes.Add("<!-- " + folder + "/appwideangularscriptincludes.html -->\r\n" + content);
        }
      }
    }
    /// <summary>
    /// Razor counterpart; appends to _AppWideRazorIncludes under the Razor include file name.
    /// </summary>
    private static void AddFileToAppWideRazorIncludes(string fn, string folder)
    {
      string content;
      using (System.IO.FileStream reader = System.IO.File.OpenRead(fn))
      {
        using (var sr = new System.IO.StreamReader(reader, System.Text.Encoding.UTF8))
        {
          content = sr.ReadToEnd();
          _AppWideRazorIncludes.Add("<!-- " + folder + "/appwiderazorscriptincludes.html -->\r\n" + content);
        }
      }
    }

    /// <summary>
    /// Checks for AngularUI override css for this viewmodel.
    /// if no overrride - returns ""
    /// </summary>
    public static MvcHtmlString AngularUITurnkeyViewOverrideCss(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Eco.MVC.AngularModel> htmlhelper)
    {
      // The file name is ViewName plus the CSS postfix constant. A missing file gives an empty
      // fragment, so the layout can emit the result unconditionally.
      if (TryReadingOverridePage(htmlhelper.ViewData.Model.ViewName + ViewOverrideConstants.ViewOverride_FilePostfix_Css, out MvcHtmlString overridePage))
      {
        return overridePage;
      }
      else
      {
        return new MvcHtmlString("");
      }
    }

      /// <summary>
      /// Reads the file from disk on every call with no caching, so an edited override shows on the
      /// next request. On a miss the out value is null.
      /// </summary>
      private static bool TryReadingOverridePage(string filename, out MvcHtmlString overridePage)
    {
      var filepath = Eco.MVC.MapPathService.MapPath("~/Views/EXT_OverridePages/" + filename);
      if (File.Exists(filepath))
      {
        overridePage =
           new MvcHtmlString(System.IO.File.ReadAllText(filepath, Encoding.UTF8));
        return true;
      }
      overridePage = null;
      return false;
    }

    /// <summary>
    /// Checks for AngularUI override script for this viewmodel.
    /// if no overrride - returns ""
    /// </summary>
    public static MvcHtmlString AngularUITurnkeyViewOverrideScript(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Eco.MVC.AngularModel> htmlhelper)
    {
      if (TryReadingOverridePage(htmlhelper.ViewData.Model.ViewName + ViewOverrideConstants.ViewOverride_FilePostfix_Script, out MvcHtmlString overridePage))
      {
        return overridePage;
      }
      else
      {
        return new MvcHtmlString("");
      }
    }

   

    /// <summary>
    /// Anropas från Standardlayouten för VMClass.
    /// normalfallet är "returnera en tom htmlsträng" när ingen override finns.
    /// </summary>
    public static MvcHtmlString MVCUITurnkeyViewOverrideCss(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Eco.ViewModel.Runtime.VMClass> htmlhelper)
    {
      // Builds the file name from the view model class's RuntimeName, not from a view name.
      if (TryReadingOverridePage(htmlhelper.ViewData.Model.ViewModelClass.RuntimeName + ViewOverrideConstants.ViewOverride_FilePostfix_Css, out MvcHtmlString overridePage))
      {
        return overridePage;
      }
      else
      {
        return new MvcHtmlString("");
      }
    }

    /// <summary>
    /// Anropas från Standardlayouten för VMClass.
    /// normalfallet är "returnera en tom htmlsträng" när ingen override finns.
    /// </summary>
    public static MvcHtmlString MVCUITurnkeyViewOverrideScript(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Eco.ViewModel.Runtime.VMClass> htmlhelper)
    {
      if (TryReadingOverridePage(htmlhelper.ViewData.Model.ViewModelClass.RuntimeName + ViewOverrideConstants.ViewOverride_FilePostfix_Script, out MvcHtmlString overridePage))
      {
        return overridePage;
      }
      else
      {
        return new MvcHtmlString("");
      }
    }


    /// <summary>
    /// Not cached: each call builds the debug HTML anew. If the view is missing but RedirectView
    /// exists, the model's ViewName is changed to RedirectView, and that change stays on the model.
    /// </summary>
    public static MvcHtmlString AngularUITurnkeyDebug(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Eco.MVC.AngularModel> htmlhelper)
    {
      var customModel = htmlhelper.ViewData.Model;

      StringBuilder sb = new StringBuilder();
      var vm = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(customModel.ViewName, customModel.EcoSpace);
      if (vm == null)
      {
        vm = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName("RedirectView", customModel.EcoSpace);
        if (vm != null)
          customModel.ViewName = "RedirectView";
      }
      if (vm != null)
      {
        // Constructed from the possibly replaced ViewName, so a missing view renders the redirect
        // view's debug HTML.
        var cre = new Eco.MVC.AngularJSViewUICreatorDebug(customModel.ViewName, customModel.EcoSpace);
        return new MvcHtmlString(cre.GetCompleteHtmlString());
      }
      else
        return new MvcHtmlString(customModel.ViewName + " was not found");
    }

    /// <summary>
    /// neccesary too, to interrupt the viewmodel iteration, if an override control exists. In angular componentcreation one call decides if implementation is default or punted to override control. 
    /// Hence we need no members here.
    /// </summary>
    private static void Cre_OnCheckAngularUIOverrideOverrideExists(object sender, Eco.MVC.AngularControlRenderer.OnCheckAngularUIOverrideExistsArgs e)
    {
      // Example: for OverrideFileName DatePicker with a datepicker folder under EXT_Components,
      // that folder's DatePicker.cshtml is read. Only when no such folder exists is
      // Views/EXT_OverridePages/DatePicker tried, with no extension added. If the folder exists
      // but the file does not, nothing is set and the default control stays.
      if (!string.IsNullOrEmpty(e.OverrideFileName))
      {
        if (_ComponentsExisting.ContainsKey(e.OverrideFileName.ToLower()))
        {
          var path = _ComponentsExisting[e.OverrideFileName.ToLower()];
          var filepath = path + "/" + e.OverrideFileName + ".cshtml";
          if (System.IO.File.Exists(filepath))
          {//need to override the rendering!
            // The file text is read anew on each check; nothing is cached here.
            e.ResultingOverrideHTML = System.IO.File.ReadAllText(filepath, Encoding.UTF8);
            e.RenderDefaultControl = false;
          }
        }
        else
        {
          var baseOverridepagepath = "~/Views/EXT_OverridePages/" + e.OverrideFileName; ;
          String completeOverridePhysicalfilePath = Eco.MVC.MapPathService.MapPath(baseOverridepagepath);
          if (System.IO.File.Exists(completeOverridePhysicalfilePath))
          {//need to override the rendering!
            e.ResultingOverrideHTML = System.IO.File.ReadAllText(completeOverridePhysicalfilePath, Encoding.UTF8);
            e.RenderDefaultControl = false;
          }
        } 
      }
    }
    /// <summary>
    /// Cache key example: view Orders with no refresh point and default language sv gives
    /// AngularPage_Orders_sv. A new refresh point string changes the key, so a fresh rendering is
    /// made and stored beside the old entry.
    /// </summary>
    public static MvcHtmlString AngularUITurnkeyViewOverride(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Eco.MVC.AngularModel> htmlhelper)
    {
      var customModel = htmlhelper.ViewData.Model;
      string cachekey = "AngularPage_" + customModel.ViewName;
      string refreshOnServerChanges = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.GetRefreshTimePointAsIntegerStringIfAvailable(customModel.ViewName, customModel.EcoSpace.GetType());
      cachekey += refreshOnServerChanges;
      var trans = Eco.Services.EcoServiceHelper.GetEcoService<Eco.Services.IMDrivenUITranslation>(customModel.EcoSpace);
      if (trans != null)
      {
        cachekey += "_" + trans.DefaultLanguage;
        // _translationCacheTime is shared with the Blazor and tag-expander methods, so a newer
        // translation time seen by any of them clears every cached page of all three kinds.
        if (trans.CacheTime() > _translationCacheTime)
        {
          _translationCacheTime = trans.CacheTime();
          lock (AngularAndBlazorMetaPageCache) AngularAndBlazorMetaPageCache.Clear();
        }
      }
      MvcHtmlString cached;
      // Only the lookup is locked. Rendering runs outside the lock, so two requests can render the
      // same page, and SafeAddReturnBest keeps the first result stored.
      lock (AngularAndBlazorMetaPageCache) AngularAndBlazorMetaPageCache.TryGetValue(cachekey, out cached);
      if (cached != null)
      {
        return cached;
      }
      else 
      {
        // An override page replaces the rendering and is cached under the same key, so edits to
        // that file show only after the cache entry is dropped.
        if (TryReadingOverridePage(customModel.ViewName + ViewOverrideConstants.ViewOverride_FilePostfix_ContentInStandard, out MvcHtmlString overridePage))
        {
          return SafeAddReturnBest(cachekey, overridePage);
        }

        // else

        StringBuilder sb = new StringBuilder(2048);
        var vm = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(customModel.ViewName, customModel.EcoSpace);
        // The fallback view is cached under the requested view's key.
        if (vm == null)
          vm = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName("RedirectView", customModel.EcoSpace);
        if (vm != null)
        {
          Eco.MVC.WebControlRenderer cr;

          // In this method only the AngularControlRenderer path gets the override hook, so
          // EXT_Components and EXT_OverridePages control overrides apply only when AngularJS
          // components are not used for this view model.
          if (!Eco.MVC.RenderSettings.CheckUseAngularJSComponents(vm))
          {
            var acr = new Eco.MVC.AngularControlRenderer();
            acr.OnCheckAngularUIOverrideControlExists += new EventHandler<Eco.MVC.AngularControlRenderer.OnCheckAngularUIOverrideExistsArgs>(Cre_OnCheckAngularUIOverrideOverrideExists);
            cr = acr;
          }
          else
          {
            cr = new Eco.MVC.AngularJSComponentRenderer();
          }
          // The creator writes the layout markup into sb while Iterate walks the view model.
          IViewUICreator cre = new Eco.CSSGridLayout.CSSGridViewUICreator(cr, sb, vm);
          vm.Iterate(null, cre, customModel.EcoSpace.GetType().Name, customModel.EcoSpace.GetType(), customModel.EcoSpace, null, customModel.EcoSpace, true);
          MvcHtmlString result =  new MvcHtmlString(sb.ToString());
          return SafeAddReturnBest(cachekey, result);
        }
        else
        {
          // The not-found text is cached too, so a view model added later shows only after the key
          // changes or the entry is removed.
          MvcHtmlString result = new MvcHtmlString( customModel.ViewName + " was not found, add a RedirectView viewmodel to handle" );
          return SafeAddReturnBest(cachekey, result);
        }
      }
    }

    /// <summary>
    /// First writer wins: if the key is already present, the stored value is returned and res is
    /// dropped, so all callers get the same instance. HandleTagExpanderFile compares references
    /// against this result to know whether its own page was stored.
    /// </summary>
    static MvcHtmlString SafeAddReturnBest(string key, MvcHtmlString res)
    {
      lock (AngularAndBlazorMetaPageCache)
      {
        if (AngularAndBlazorMetaPageCache.ContainsKey(key))
        {
          return AngularAndBlazorMetaPageCache[key];
        }
        AngularAndBlazorMetaPageCache.Add(key, res);
        return res;
      }
    }

    /// <summary>
    /// Keys are copied to an array first because a Dictionary cannot be changed while its keys are
    /// enumerated. Matching is by prefix, so invalidating Order also removes AngularPage_Orders
    /// entries. Tag-expander keys start with the view name and are not matched.
    /// </summary>
    internal static void InvalidateAndForceReRenderOfViewModelNamed_AngOrBlazor(string vmname)
    {
      lock (AngularAndBlazorMetaPageCache)
      {
        foreach (var key in AngularAndBlazorMetaPageCache.Keys.ToArray())
        {
          if ( key.StartsWith("AngularPage_" + vmname) || key.StartsWith("BlazorClientMeta_" + vmname))
          {
            AngularAndBlazorMetaPageCache.Remove(key);
          }
        }
      }
    }

    /// <summary>
    /// Key example: view Orders with no refresh point and default language en gives
    /// BlazorClientMeta_Orders_en. The output is a root element named after the requested view,
    /// with the rendered meta inside.
    /// </summary>
    public static MvcHtmlString BlazorClientMetaTurnkeyViewOverride(string viewname, Eco.Handles.DefaultEcoSpace es)
    {
      string cachekey = "BlazorClientMeta_" + viewname;
      string refreshOnServerChanges = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.GetRefreshTimePointAsIntegerStringIfAvailable(viewname, es.GetType());
      cachekey += refreshOnServerChanges;
      var trans = Eco.Services.EcoServiceHelper.GetEcoService<Eco.Services.IMDrivenUITranslation>(es);
      if (trans != null)
      {
        cachekey += "_" + trans.DefaultLanguage;
        if (trans.CacheTime() > _translationCacheTime)
        {
          _translationCacheTime = trans.CacheTime();
          lock (AngularAndBlazorMetaPageCache) AngularAndBlazorMetaPageCache.Clear();
        }
      }

      MvcHtmlString cached;
      lock (AngularAndBlazorMetaPageCache) AngularAndBlazorMetaPageCache.TryGetValue(cachekey, out cached);
      if (cached != null)
      {
        return cached;
      }
      else 
      { // else not punt to override (because then we do not want the meta stuff but the tostring stuff of Blazor component standard as well)
        StringBuilder sb = new StringBuilder(2048);
        var vm = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(viewname, es);
        if (vm == null)
          vm = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName("RedirectView", es);
        if (vm != null)
        {
          var cr = new Eco.MVC.BlazorClientMetaRenderer();
          IViewUICreator cre = new Eco.CSSGridLayout.CSSGridViewUICreator(cr, sb, vm);
          vm.Iterate(null, cre, es.GetType().Name, es.GetType(), es, null, es, true);

          var add = "";
          var rt = vm.GetRootTaggedValues();
          // Each root tagged value becomes an attribute with its value HTML-encoded, e.g. tag
          // Title with value A&B adds Title='A&amp;B'.
          foreach (var tg in rt.TaggedValues)
          {
            add += $" {tg.Tag}='{WebUtility.HtmlEncode(tg.Value)}'";
          }
          // Even when RedirectView was used, the name attribute carries the requested view name.
          var res = new MvcHtmlString($"<root name='{viewname}' {add}>{sb}</root>");
          return SafeAddReturnBest(cachekey, res);
        }
        else
        {
          // sb is still empty here, so the element has no content.
          var res = new MvcHtmlString($"<root name='{viewname}' error='NotFound' >{sb}</root>");
          return SafeAddReturnBest(cachekey, res);
        }
      }
    }

    /// <summary>
    /// Get translated text. Does a lookup by tenant-default language translation and class/field; returns the text itself if no translation service is available.
    /// </summary>
    /// <param name="translatable">class field key</param>
    public static string GetTranslatedText(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Eco.MVC.AngularModel> htmlhelper, string translatable)
    {
      var mdt = Eco.Services.EcoServiceHelper.GetEcoService<Eco.Services.IMDrivenUITranslation>(htmlhelper.ViewData.Model.EcoSpace);
      if (mdt != null)
        return mdt.Translate(translatable);
      return translatable;
    }

    /// <summary>
    /// Get translated text. Does a lookup by tenant-default language translation and class/field.
    /// </summary>
    /// <param name="translatable">class field key</param>
    public static string GetTranslatedText(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Eco.ViewModel.Runtime.VMClass> htmlhelper, string translatable)
    {
      return htmlhelper.ViewData.Model.ViewModelClass.ViewModel.GetTranslatedText(translatable);
    }


    /// <summary>
    /// Starts at DateTime.MinValue, so the first call that finds a translation service clears the
    /// shared cache once and records that service's time.
    /// </summary>
    private static DateTime _translationCacheTime = DateTime.MinValue;


    /// <summary>
    /// Checks for MVCUI override html for this viewmodel.
    /// if no overrride - returns null
    /// </summary>
    public static Microsoft.AspNetCore.Html.HtmlString MVCUITurnkeyViewOverride(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Eco.ViewModel.Runtime.VMClass> htmlhelper)
    {
      // Unlike the CSS and script helpers, this returns null on a miss, so callers must test for
      // null rather than output an empty string.
      if (TryReadingOverridePage(htmlhelper.ViewData.Model.ViewModelClass.RuntimeName + ViewOverrideConstants.ViewOverride_FilePostfix_ContentInStandard, out MvcHtmlString overridePage))
      {
        return overridePage;
      }
      return null;
    }




    /// <summary>
    /// Checks the TaggedValue named HideSidebar and returns offscreen if true and can never be bypassed unless you choose the right layoutpage
    /// </summary>
    public static Microsoft.AspNetCore.Html.HtmlString MVCUISidebarVisible(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Eco.ViewModel.Runtime.VMClass> htmlhelper)
    {
      // A missing tag defaults to "", which gives onscreen. "true" or "TRUE" give offscreen; any
      // other value gives onscreen.
      var hideSidebar = string.Equals(htmlhelper.ViewData.Model.ViewModelClass.TaggedValues.ValueForTag("HideSidebar", ""), "True", StringComparison.InvariantCultureIgnoreCase);
      if (hideSidebar) return new Microsoft.AspNetCore.Html.HtmlString("offscreen");
      return new Microsoft.AspNetCore.Html.HtmlString("onscreen");
    }


    /// <summary>
    /// Checks for an override cshtml file for this viewmodel and returns its view path.
    /// if no overrride - returns null
    /// </summary>
    public static string MVCUITurnkeyViewOverrideWithRender(this Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Eco.ViewModel.Runtime.VMClass> htmlhelper)
    {
      // Only the file's existence is checked here; the returned app-relative path lets the caller
      // render the file as a Razor view.
      var file = htmlhelper.ViewData.Model.ViewModelClass.RuntimeName + ".cshtml";

      var baseOverridepagepath = "~/Views/EXT_OverridePages/" + file;
      String overridePhysicalfilePath = Eco.MVC.MapPathService.MapPath(baseOverridepagepath);
      if (System.IO.File.Exists(overridePhysicalfilePath))
      {
        // Collapses doubled slashes, such as those that would appear if RuntimeName began with a
        // slash.
        return ("/Views/EXT_OverridePages/" + htmlhelper.ViewData.Model.ViewModelClass.RuntimeName + ".cshtml").Replace(@"//", @"/");
      }
      return null;
    }


    /// <summary>
    /// The cache key is the view name plus .tagexpander, and the default language when a
    /// translation service exists; there is no refresh point. The view model is rendered only to
    /// collect its control definitions, and the markup in sb is discarded. The file's lines then
    /// have their placeholders replaced, and the result is cached and watched.
    /// </summary>
    public static Microsoft.AspNetCore.Mvc.ActionResult HandleTagExpanderFile(string viewname, string physicalpath, Eco.Handles.EcoSpace es)
    {
      var cachekey = viewname + ".tagexpander";
      var trans = Eco.Services.EcoServiceHelper.GetEcoService<Eco.Services.IMDrivenUITranslation>(es);
      if (trans != null)
      {
        cachekey += "_" + trans.DefaultLanguage;
        if (trans.CacheTime() > _translationCacheTime)
        {
          _translationCacheTime = trans.CacheTime();
          lock (AngularAndBlazorMetaPageCache) AngularAndBlazorMetaPageCache.Clear();
        }
      }

      MvcHtmlString cached;
      lock (AngularAndBlazorMetaPageCache) AngularAndBlazorMetaPageCache.TryGetValue(cachekey, out cached);
      if (cached != null)
      {
        return new Microsoft.AspNetCore.Mvc.ContentResult() { Content = cached.ToString() };
      }
      else
      {
        try
        {
          var anControlTagAndReferences = new Dictionary<string, string>();
          var vm = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.ViewModelFromName(viewname, es);
          if (vm == null)
            return new Microsoft.AspNetCore.Mvc.ContentResult() { Content = "<div>" + viewname + "</div><div>No such ViewModel</div>" };

          var acr = new Eco.MVC.AngularControlRenderer();
          acr.OnCheckAngularUIOverrideControlExists += Cre_OnCheckAngularUIOverrideOverrideExists;
          var sb = new StringBuilder(2048);
          var cre = new Eco.CSSGridLayout.CSSGridViewUICreator(acr, sb, vm);
          // The iteration result is disposed once the dictionary is filled; only the collected
          // tags and values are kept.
          var viewm = vm.Iterate(null, cre, "", es.GetType(), null, null, es, false);
          cre.FillTagAndValueDictionaryWithTheControlsDefinitions(anControlTagAndReferences);

          viewm.Dispose();

          var res = new StringBuilder();
          using (FileStream reader = System.IO.File.OpenRead(physicalpath))
          {
            // Byte-order-mark detection is on, so a BOM in the file wins over the UTF-8 default.
            using (var sr = new System.IO.StreamReader(reader, Encoding.UTF8, true, 128))
            {
              string se;
              while ((se = sr.ReadLine()) != null)
              {
                // .control% runs first, so %Import(...).control% placeholders are handled in this
                // pass. A value inserted here that contains a later suffix such as .label% is
                // expanded by the passes that follow.
                se = ReplaceAll(se, ".control%", anControlTagAndReferences);
                se = ReplaceAll(se, ".data%", anControlTagAndReferences);
                se = ReplaceAll(se, ".expression%", anControlTagAndReferences);
                se = ReplaceAll(se, ".label%", anControlTagAndReferences);

                res.AppendLine(se);
              }
            }
          }

          var result = new MvcHtmlString(res.ToString());
          var ret = SafeAddReturnBest(cachekey, result);
          // Only the call whose result was stored sets up a watcher; a call that lost the race
          // returns the stored page without one.
          if (ret == result)
            SubscribeToFileAndRemoveFromCacheOnChange(viewname, cachekey, physicalpath);

          return new Microsoft.AspNetCore.Mvc.ContentResult() { Content =ret.ToString() };
        }
        catch (Exception ee)
        {
          var res = new Microsoft.AspNetCore.Mvc.ContentResult();
          // Errors are returned as content and not cached, so the next request renders again.
          res.Content = "<div>Problem in TagExpander " + ee.Message + "</div><div>" + physicalpath + "</div>";
          return res;
        }
      }
    }

    /// <summary>
    /// One watcher per cache key, kept so that a later fill of the same key can dispose the earlier
    /// watcher.
    /// </summary>
    private static Dictionary<string, FileSystemWatcher> _watchersByCachekey = new Dictionary<string, FileSystemWatcher>();
    /// <summary>
    /// One-shot watcher: the first LastWrite change of the file removes the cache entry, disposes
    /// the watcher and calls StreamingApp to consider making viewers of this view reload. A new
    /// watcher is made when the page is next built and stored.
    /// </summary>
    private static void SubscribeToFileAndRemoveFromCacheOnChange(string viewname, string cachekey, string physicalpath)
    {

      var watcher = new FileSystemWatcher();
      // One watcher per cache key; the one of an earlier fill of the same key is let go.
      lock (_watchersByCachekey)
      {
        if (_watchersByCachekey.TryGetValue(cachekey, out var earlier))
          earlier.Dispose();
        _watchersByCachekey[cachekey] = watcher;
      }
      // The directory exists here because the file was just read from it, and
      // FileSystemWatcher.Path requires an existing directory.
      watcher.Path = Path.GetDirectoryName(physicalpath);
      watcher.Filter = Path.GetFileName(physicalpath);
      watcher.NotifyFilter = NotifyFilters.LastWrite;
      // FileSystemWatcher raises Changed on a thread-pool thread, so the removal takes the cache
      // lock like every other cache access.
      watcher.Changed += new FileSystemEventHandler((object s, FileSystemEventArgs e) =>
      {
        lock (AngularAndBlazorMetaPageCache)
        {
          AngularAndBlazorMetaPageCache.Remove(cachekey);
          watcher.EnableRaisingEvents = false;
          watcher.Dispose();
          StreamingApp.StreamingAppInstance.ConsiderIfSignalLostContextToViewersOfThisToMakeThemReload(viewname);
        }
      });
      watcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// Example with ending .label% on &lt;b&gt;%Name.label%&lt;/b&gt;: the last .label% is found,
    /// and the scan walks left to the nearest '%', giving %Name.label%. Every '%' is removed to
    /// look up Name.label, and if that key is found, every occurrence of %Name.label% in the line
    /// is replaced. The loop ends when no further match lies left of searchend.
    /// </summary>
    private static string ReplaceAll(string line, string endingwith, Dictionary<string, string> tagandvaluedict)
    {
      var retry = true;
      var searchend = line.Length - 1;
      while (retry)
      {
        retry = false;
        // The guard is needed because LastIndexOf throws for a negative start index, which an
        // empty line or a search moved past the line's start would give.
        int indexofending = searchend < 0 ? -1 : line.LastIndexOf(endingwith, searchend);
        if ((indexofending > -1))
        {
          int indexofendsearch = indexofending + endingwith.Length;
          int itertriggerpoint = indexofending - 1;
          // If no '%' precedes the match, retry stays false and the loop ends; no placeholder can
          // start further left either.
          while (!(itertriggerpoint < 0))
          {
            if (line[itertriggerpoint] == '%')
            {
              var valpostag = line.Substring(itertriggerpoint, indexofendsearch - itertriggerpoint);
              string tagnameof;
              // The key is the placeholder with every '%' stripped, e.g. Name.label.
              if (tagandvaluedict.TryGetValue(valpostag.Replace("%", ""), out tagnameof))
              {
                line = line.Replace(valpostag, tagnameof);
                retry = true;
              }
              else
              {
                // An unknown placeholder of the form %Import(uri).control% is replaced with the
                // downloaded content. A failed download leaves the placeholder in place.
                if (valpostag.StartsWith("%Import("))
                {
                  // Only the ").control%" ending is stripped, so the text between "%Import(" and
                  // ").control%" becomes the URL.
                  var importfile = valpostag.Replace("%Import(", "").Replace(").control%", "");
                  System.Uri url = new System.Uri(importfile);
                  System.Net.WebClient webClient = new System.Net.WebClient();
                  try
                  {
                    // The download runs only when the page is rebuilt, since the expanded page is
                    // then cached. Its text goes into the line unescaped.
                    string downloaded = webClient.DownloadString(url);
                    line = line.Replace(valpostag, downloaded);
                    retry = true;
                  }
                  catch (Exception)
                  {
                  }
                }
              }
              // Only the nearest '%' before the match is tried. An unresolved placeholder is left
              // in place and the search goes on before it; after a replacement it starts again
              // from the end.
              if (!retry) { searchend = itertriggerpoint - 1; retry = true; }
              else searchend = line.Length - 1;
              break;
            }
            itertriggerpoint--;
          }
        }
      }
      return line;
    }

    /// <summary>
    /// Shared by Angular pages, Blazor meta and tag-expander output. Reads, Clear, Add and Remove
    /// take the lock on it.
    /// </summary>
    public static Dictionary<string, MvcHtmlString> AngularAndBlazorMetaPageCache = new Dictionary<string, MvcHtmlString>();
  }
}
