/*
 * Builds the HTML fragments that page layouts inject. These are script and link tags for each
 * component folder under EXT_Components and EXT_ComponentsRazor, override files from
 * Views/EXT_OverridePages, rendered Angular view markup and tag-expanded files. Each folder scan
 * runs once per process behind a flag and a lock, and the public Get_ methods only join the lists
 * that scan filled. Rendered pages share one static dictionary cache, locked on the dictionary
 * itself. Its keys carry the view name, a refresh point and the translation default language, and
 * the whole cache is cleared when the translation cache time moves forward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Eco.MVC;
using Eco.Services;
using Eco.ViewModel.Runtime;
using System.Web;
using System.Web.Mvc;
using Eco.Handles;



namespace StreamingAppGenericAPIAndControllers
{

	public static class ViewOverrideLogic
	{

		/// <summary>
		/// Set to true at the start of the scan and never reset in the shown code, so folders added
		/// later are not picked up while the process runs.
		/// </summary>
		private static bool _ComponentsInitiated = false;
		private static bool _ComponentsRazorInitiated = false;
		/// <summary>
		/// Latest translation CacheTime seen; a service reporting a later time clears the whole
		/// page cache in both the Angular and tag-expander paths.
		/// </summary>
		private static DateTime _translationCacheTime = DateTime.MinValue;

		/// <summary>
		/// Lower-cased component folder name to full directory path, read by the override hook;
		/// filled only by EnsureInit_EXT_Components, so it is empty until one of the non-Razor Get_
		/// methods has run.
		/// </summary>
		static Dictionary<string, string> _ComponentsExisting = new Dictionary<string, string>();
		static List<string> _ComponentsJS = new List<string>();
		static List<string> _ComponentsCSS = new List<string>();
		static List<string> _AppWideIncludes = new List<string>();
		static List<string> _ComponentsRazorJS = new List<string>();
		static List<string> _ComponentsRazorCSS = new List<string>();
		static List<string> _AppWideRazorIncludes = new List<string>();

		/// <summary>
		/// Each Get_ method triggers its one-time scan and then returns the collected tags one per
		/// line; the scan, not this method, decides which files appear.
		/// </summary>
		public static MvcHtmlString Get_EXT_ComponentsScripts()
		{
			EnsureInit_EXT_Components();
			StringBuilder _AngularComponents = new StringBuilder();
			foreach (var js in _ComponentsJS)
				_AngularComponents.AppendLine(js);
			return new MvcHtmlString(_AngularComponents.ToString());
		}
		public static MvcHtmlString Get_EXT_ComponentsRazorScripts()
		{
			EnsureInit_EXT_ComponentsRazor();
			StringBuilder _ComponentsRazor = new StringBuilder();
			foreach (var js in _ComponentsRazorJS)
				_ComponentsRazor.AppendLine(js);
			return new MvcHtmlString(_ComponentsRazor.ToString());
		}
		public static MvcHtmlString Get_EXT_ComponentsCSS()
		{
			EnsureInit_EXT_Components();
			StringBuilder _AngularComponents = new StringBuilder();
			foreach (var js in _ComponentsCSS)
				_AngularComponents.AppendLine(js);
			return new MvcHtmlString(_AngularComponents.ToString());
		}

		public static MvcHtmlString Get_EXT_ComponentsRazorCSS()
		{
			EnsureInit_EXT_ComponentsRazor();
			StringBuilder _ComponentsRazor = new StringBuilder();
			foreach (var js in _ComponentsRazorCSS)
				_ComponentsRazor.AppendLine(js);
			return new MvcHtmlString(_ComponentsRazor.ToString());
		}

		public static MvcHtmlString Get_EXT_AppWideIncludes()
		{
			EnsureInit_EXT_Components();
			StringBuilder _AngularComponents = new StringBuilder();
			foreach (var js in _AppWideIncludes)
				_AngularComponents.AppendLine(js);
			return new MvcHtmlString(_AngularComponents.ToString());
		}

		public static MvcHtmlString Get_EXT_AppWideRazorIncludes()
		{
			EnsureInit_EXT_ComponentsRazor();
			StringBuilder _ComponentsRazor = new StringBuilder();
			foreach (var js in _AppWideRazorIncludes)
				_ComponentsRazor.AppendLine(js);
			return new MvcHtmlString(_ComponentsRazor.ToString());
		}

		/// <summary>
		/// Walks each subfolder of ~/EXT_ComponentsRazor, turning .js files into script tags, .css
		/// files into link tags and appwiderazorscriptincludes.html into an app-wide include.
		/// Locking the CSS list makes a concurrent caller wait until the lists are complete.
		/// </summary>
		private static void EnsureInit_EXT_ComponentsRazor()
		{
			// Under a lock, so a second request waits until the lists are filled.
			lock (_ComponentsRazorCSS)
			if (!_ComponentsRazorInitiated)
			{
				// The flag is raised before the scan, so if a file read throws, later calls do not
				// rescan and return whatever was added before the failure.
				_ComponentsRazorInitiated = true;
				_ComponentsRazorCSS.Clear();
				_ComponentsRazorJS.Clear();
				string path = MapPathService.MapPath("~/EXT_ComponentsRazor");
				if (Directory.Exists(path))
				{
					StringBuilder _ExistingAngularComponents = new StringBuilder();
					var dirs = Directory.GetDirectories(path);
					foreach (var dir in dirs)
					{
						var folder = Path.GetFileName(dir);
						var files = Directory.GetFiles(dir);
						List<string> csses = new List<string>();
						foreach (string origfn in files)
						{
							string fn = origfn;
							string fnlower = fn.ToLower();
							if (Path.GetExtension(fnlower) == ".js")
							{
								// The test runs on the lower-cased full path, so a folder name
								// containing _module also makes its scripts load as ES modules;
								// example: grid_module.js gets type='module'.
								if (fnlower.Contains("_module"))
									_ComponentsRazorJS.Add("<script type = 'module' src='./EXT_ComponentsRazor/" + folder + "/" + Path.GetFileName(fn) + "'></script>");
								else
									_ComponentsRazorJS.Add("<script src='./EXT_ComponentsRazor/" + folder + "/" + Path.GetFileName(fn) + "'></script>");
							}
							else if (Path.GetExtension(fnlower) == ".css")
							{
								// CSS names are gathered first and emitted after the loop, so the
								// minified check below can see every file in the folder.
								csses.Add(Path.GetFileName(fn));
							}
							else if (Path.GetFileName(fnlower) == "appwiderazorscriptincludes.html")
							{
								AddFileToAppWideRazorIncludes(fn, "EXT_ComponentsRazor/" + folder);
							}
						}
						foreach (var mycss in csses)
						{
							// Example: site.css maps to site.min.css; if both exist site.css is
							// skipped, while site.min.css maps to site.min.min.css, is not found
							// and is emitted, so only the minified file is linked.
							var minifiedverison = mycss.Replace(".css", ".min.css");
							if (!csses.Contains(minifiedverison))
							{
                                _ComponentsRazorCSS.Add("<link href='./EXT_ComponentsRazor/" + folder + "/" + mycss + "' rel='stylesheet' type='text/css'/>");
							}
						}
					}
				}
				// Added after all folder stylesheets so its rules come last in the cascade; the
				// tick count makes the URL differ for each scan so a browser fetches it afresh
				// after a restart.
				_ComponentsRazorCSS.Add("<link href='./Turnkey/StylesInModelCss?unique=" + DateTime.Now.Ticks.ToString() + "' rel='stylesheet' type='text/css'/>");
			}
		}

		/// <summary>
		/// Same scan as the Razor variant for ~/EXT_Components. It also records each folder in
		/// _ComponentsExisting for the override hook, and places the EXT_Scripts app-wide include
		/// ahead of any folder's include.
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
				string f = MapPathService.MapPath("~/EXT_Scripts/appwideangularscriptincludes.html");
				if (File.Exists(f))
				{
					AddFileToAppWideIncludes(f, "EXT_Scripts");
				}
				string path = MapPathService.MapPath("~/EXT_Components");
				if (Directory.Exists(path))
				{
					StringBuilder _ExistingAngularComponents = new StringBuilder();
					var dirs = Directory.GetDirectories(path);
					foreach (var dir in dirs)
					{
						var folder = Path.GetFileName(dir);
						// Dictionary.Add throws if two folders share a lower-cased name, which
						// would end the scan with the flag already set.
						_ComponentsExisting.Add(folder.ToLower(), dir);
						var files = Directory.GetFiles(dir);
						List<string> csses = new List<string>();
						foreach (string origfn in files)
						{
							string fn = origfn;
							string fnlower = fn.ToLower();
							if (Path.GetExtension(fnlower).ToLower() == ".js")
							{
								if (fnlower.Contains("_module"))
									_ComponentsJS.Add("<script type = 'module' src='./EXT_Components/" + folder + "/" + Path.GetFileName(fn) + "'></script>");
								else
									_ComponentsJS.Add("<script src='./EXT_Components/" + folder + "/" + Path.GetFileName(fn) + "'></script>");
							}
							else if (Path.GetExtension(fnlower) == ".css")
							{
								csses.Add(Path.GetFileName(fn));
							}
							else if (Path.GetFileName(fnlower) == "appwideangularscriptincludes.html")
							{
								AddFileToAppWideIncludes(fn, "EXT_Components/" + folder);
							}
						}
						foreach (var mycss in csses)
						{
							var minifiedverison = mycss.Replace(".css", ".min.css");
							if (!csses.Contains(minifiedverison))
							{
                                _ComponentsCSS.Add("<link href='./EXT_Components/" + folder + "/" + mycss + "' rel='stylesheet' type='text/css'/>");
							}
						}
					}
				}
				_ComponentsCSS.Add("<link href='./Turnkey/StylesInModelCss?unique=" + DateTime.Now.Ticks.ToString() + "' rel='stylesheet' type='text/css'/>");
			}
		}

		/// <summary>
		/// Reads the whole file as UTF-8 and prefixes an HTML comment naming its folder, so the
		/// emitted page shows where each include block came from.
		/// </summary>
		static void AddFileToAppWideIncludes(string fn, string folder)
		{
            using (FileStream fs = File.OpenRead(fn))
            {
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    string ts = sr.ReadToEnd();
                    _AppWideIncludes.Add("<!-- " + folder + "/appwideangularscriptincludes.html -->\r\n" + ts);
                }
            }
		}

		/// <summary>
		/// Razor counterpart of AddFileToAppWideIncludes, feeding the list returned by
		/// Get_EXT_AppWideRazorIncludes.
		/// </summary>
		static void AddFileToAppWideRazorIncludes(string fn, string folder)
		{
            using (FileStream fs = File.OpenRead(fn))
            {
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    string ts = sr.ReadToEnd();
                    _AppWideRazorIncludes.Add("<!-- " + folder + "/appwiderazorscriptincludes.html -->\r\n" + ts);
                }
            }
		}


		/// <summary>
		/// Returns the view's CSS override file, named view name plus the CSS postfix constant, or
		/// an empty string when none exists.
		/// </summary>
		public static MvcHtmlString AngularUITurnkeyViewOverrideCss(this HtmlHelper<AngularModel> htmlhelper)
		{
			MvcHtmlString htmlstring = null;
			if (TryReadingOverridePage(htmlhelper.ViewData.Model.ViewName + TurnkeyInterfaces.ViewOverrideConstants.ViewOverride_FilePostfix_Css, out htmlstring))
			{
				return htmlstring;
			}
			return new MvcHtmlString("");
		}
		/// <summary>
		/// Looks only under ~/Views/EXT_OverridePages and reads the file on every call; callers
		/// other than AngularUITurnkeyViewOverride do not cache the result.
		/// </summary>
		private static bool TryReadingOverridePage(string filename, out MvcHtmlString overridePage)
		{
			string fn = MapPathService.MapPath("~/Views/EXT_OverridePages/" + filename);
            if (File.Exists(fn))
            {
                overridePage = new MvcHtmlString(File.ReadAllText(fn, Encoding.UTF8));
                return true;
            }
            else
            {
                overridePage = null;
                return false;
            }
        }


		public static MvcHtmlString AngularUITurnkeyViewOverrideScript(this HtmlHelper<AngularModel> htmlhelper)
		{
			MvcHtmlString htmlstring = null;
			if (TryReadingOverridePage(htmlhelper.ViewData.Model.ViewName + TurnkeyInterfaces.ViewOverrideConstants.ViewOverride_FilePostfix_Script, out htmlstring))
			{
				return htmlstring;
			}
			return new MvcHtmlString("");
		}

		public static MvcHtmlString MVCUITurnkeyViewOverrideCss(this HtmlHelper<VMClass> htmlhelper)
		{
			MvcHtmlString htmlstring = null;
			if (TryReadingOverridePage(htmlhelper.ViewData.Model.ViewModelClass.RuntimeName + TurnkeyInterfaces.ViewOverrideConstants.ViewOverride_FilePostfix_Css, out htmlstring))
			{
				return htmlstring;
			}
			return new MvcHtmlString("");
		}

		public static MvcHtmlString MVCUITurnkeyViewOverrideScript(this HtmlHelper<VMClass> htmlhelper)
		{
			MvcHtmlString htmlstring = null;
			if (TryReadingOverridePage(htmlhelper.ViewData.Model.ViewModelClass.RuntimeName + TurnkeyInterfaces.ViewOverrideConstants.ViewOverride_FilePostfix_Script, out htmlstring))
			{
				return htmlstring;
			}
			return new MvcHtmlString("");
		}

		/// <summary>
		/// When the named view model is missing it falls back to RedirectView and rewrites the
		/// model's ViewName, so the debug creator is built for the fallback view.
		/// </summary>
		public static MvcHtmlString AngularUITurnkeyDebug(this HtmlHelper<AngularModel> htmlhelper)
		{
			var m = htmlhelper.ViewData.Model;
			StringBuilder htmlstring = new StringBuilder();
			//Take the viewmodel definition from the running corresponding C# class
			ViewModelRTCreator trvm = ViewModelDefinitionsInApplication.ViewModelFromName(m.ViewName, m.EcoSpace);
			if (trvm == null)
			{
				trvm = ViewModelDefinitionsInApplication.ViewModelFromName("RedirectView", m.EcoSpace);
				if (trvm != null)
					m.ViewName = "RedirectView";
			}
			if (trvm != null)
			{
				var c = new AngularJSViewUICreatorDebug(m.ViewName, m.EcoSpace);
				return new MvcHtmlString(c.GetCompleteHtmlString());
			}
			else
				return new MvcHtmlString(m.ViewName + " was not found");
		}

		/// <summary>
		/// Override hook attached to AngularControlRenderer. A component folder matching the name
		/// case-insensitively is tried first, for &lt;folder&gt;/&lt;name&gt;.cshtml. Only when no
		/// folder matches is ~/Views/EXT_OverridePages/&lt;name&gt; read. If a folder matches but
		/// lacks the file, nothing is overridden and the default control renders.
		/// </summary>
		private static void Cre_OnCheckAngularUIOverrideOverrideExists(object sender, AngularControlRenderer.OnCheckAngularUIOverrideExistsArgs e)
		{
			if (!string.IsNullOrEmpty(e.OverrideFileName))
			{
				if (_ComponentsExisting.ContainsKey(e.OverrideFileName.ToLower()))
				{
					// The folder is found case-insensitively but the file name keeps the requested
					// casing; example: MyGrid resolves to <dir of mygrid>/MyGrid.cshtml.
					var componentFile = _ComponentsExisting[e.OverrideFileName.ToLower()] + "/" + e.OverrideFileName + ".cshtml";
					if (File.Exists(componentFile))
					{
						e.ResultingOverrideHTML = File.ReadAllText(componentFile, Encoding.UTF8);
						e.RenderDefaultControl = false;
					}
				}
				else
				{
					string vp = "~/Views/EXT_OverridePages/" + e.OverrideFileName;
					string fn = MapPathService.MapPath(vp);
					if (File.Exists(fn))
					{
						e.ResultingOverrideHTML = File.ReadAllText(fn, Encoding.UTF8);
						e.RenderDefaultControl = false;
					}
				}
			}
		}

		/// <summary>
		/// Resolves a view's markup in this order: the cache, an override file, then rendering from
		/// the view model. Whichever result is found is cached, including the not-found message.
		/// Example key: view Orders, refresh point 42, language en gives AngularPage_Orders42_en.
		/// </summary>
		public static MvcHtmlString AngularUITurnkeyViewOverride(this HtmlHelper<AngularModel> htmlhelper)
		{
			AngularModel m = htmlhelper.ViewData.Model;
			string cachekey = "AngularPage_" + m.ViewName;
			MvcHtmlString htmlstring = null;
			//Refreshtime is added, this way the model does not have to restart to invalidate caches parsed from file
			string refreshpoint = ViewModelDefinitionsInApplication.GetRefreshTimePointAsIntegerStringIfAvailable(m.ViewName, m.EcoSpace.GetType());
			// Appending the refresh point gives a new key when the model's definitions are
			// refreshed, so stale entries are simply no longer hit.
			cachekey += refreshpoint;
			//refresh cache also if translations change
			var trans = EcoServiceHelper.GetEcoService<IMDrivenUITranslation>(m.EcoSpace);
			if (trans != null)
			{
				cachekey += "_" + trans.DefaultLanguage;
				// The clear takes the lock that guards the cache.
				if (trans.CacheTime() > _translationCacheTime)
				{
					_translationCacheTime = trans.CacheTime();
					lock (AngularAndBlazorMetaPageCache) AngularAndBlazorMetaPageCache.Clear();
				}
			}
			MvcHtmlString cached;
			// Read under the lock because Dictionary is not safe for concurrent reads and writes.
			lock (AngularAndBlazorMetaPageCache) AngularAndBlazorMetaPageCache.TryGetValue(cachekey, out cached);
			if (cached != null)
			{
				return cached;
			}
			else if (TryReadingOverridePage(m.ViewName + TurnkeyInterfaces.ViewOverrideConstants.ViewOverride_FilePostfix_ContentInStandard, out htmlstring))
			{
				// The override file content is cached too, so later edits to it are not seen until
				// the key changes or the cache is cleared.
				return SafeAddReturnBest(cachekey, htmlstring);
			}
			else
			{
				StringBuilder htmlStringBuilder = new StringBuilder(2048);
				//Take the viewmodel definition from the running corresponding C# class
				ViewModelRTCreator trvm = ViewModelDefinitionsInApplication.ViewModelFromName(m.ViewName, m.EcoSpace);
				if (trvm == null)
					trvm = ViewModelDefinitionsInApplication.ViewModelFromName("RedirectView", m.EcoSpace);
				if (trvm != null)
				{
					WebControlRenderer renderer;
					// The classic renderer gets the override hook; the component renderer is used
					// without it.
					if (!RenderSettings.CheckUseAngularJSComponents(trvm))
					{
						var acr = new AngularControlRenderer();
						acr.OnCheckAngularUIOverrideControlExists += Cre_OnCheckAngularUIOverrideOverrideExists;
						renderer = acr;
					}
					else
						renderer = new AngularJSComponentRenderer();
					IViewUICreator creator = new Eco.CSSGridLayout.CSSGridViewUICreator(renderer, htmlStringBuilder, trvm);
					//Iterate over the viewmodel runtime class and let our creator create the html and directive parts
					trvm.Iterate(null, creator, m.EcoSpace.GetType().Name, m.EcoSpace.GetType(), m.EcoSpace, ep: m.EcoSpace, denynew: true);
					htmlstring = new MvcHtmlString(htmlStringBuilder.ToString());
					return SafeAddReturnBest(cachekey, htmlstring);
				}
				else
				{
					MvcHtmlString res = new MvcHtmlString(m.ViewName + " was not found, add a RedirectView viewmodel to handle");
					return SafeAddReturnBest(cachekey, res);
				}
			}
		}

		/// <summary>
		/// If another thread stored the key first, its value is returned instead, so every caller
		/// gets the same instance. HandleTagExpanderFile compares references on the result to learn
		/// whether its own value was stored.
		/// </summary>
		private static MvcHtmlString SafeAddReturnBest(string key, MvcHtmlString res)
		{
			lock (AngularAndBlazorMetaPageCache)
			{
				if (AngularAndBlazorMetaPageCache.ContainsKey(key))
				{
					return AngularAndBlazorMetaPageCache[key];
				}
				else
				{
					AngularAndBlazorMetaPageCache.Add(key, res);
					return res;
				}
			}
		}

		/// <summary>
		/// Falls back to the untranslated text when the EcoSpace has no translation service.
		/// </summary>
		public static string GetTranslatedText(this HtmlHelper<AngularModel> htmlhelper, string translatable)
		{
			var trans = EcoServiceHelper.GetEcoService<IMDrivenUITranslation>(htmlhelper.ViewData.Model.EcoSpace);
			if (trans != null)
				return trans.Translate(translatable);
			else
				return translatable;
		}

		public static string GetTranslatedText(this HtmlHelper<VMClass> htmlhelper, string translatable)
		{
			return htmlhelper.ViewData.Model.ViewModelClass.ViewModel.GetTranslatedText(translatable);
		}

		/// <summary>
		/// Returns null rather than an empty string when no override file exists.
		/// </summary>
		public static HtmlString MVCUITurnkeyViewOverride(this HtmlHelper<VMClass> htmlhelper)
		{
			MvcHtmlString htmlstring = null;
			if (TryReadingOverridePage(htmlhelper.ViewData.Model.ViewModelClass.RuntimeName + TurnkeyInterfaces.ViewOverrideConstants.ViewOverride_FilePostfix_ContentInStandard, out htmlstring))
			{
				return htmlstring;
			}
			return null;
		}

		public static HtmlString MVCUISidebarVisible(this HtmlHelper<VMClass> htmlhelper)
		{
			// The HideSidebar tag is compared case-insensitively with True; a missing tag or any
			// other value gives onscreen.
			var hideside = string.Equals(htmlhelper.ViewData.Model.ViewModelClass.TaggedValues.ValueForTag("HideSidebar", ""), System.Boolean.TrueString, System.StringComparison.InvariantCultureIgnoreCase);
			if (hideside)
				return new HtmlString("offscreen");
			else
				return new HtmlString("onscreen");
		}


		/// <summary>
		/// Returns the virtual path of &lt;RuntimeName&gt;.cshtml in EXT_OverridePages when the
		/// file exists, otherwise null.
		/// </summary>
		public static string MVCUITurnkeyViewOverrideWithRender(this HtmlHelper<VMClass> htmlhelper)
		{
			string fn = htmlhelper.ViewData.Model.ViewModelClass.RuntimeName + ".cshtml";
			string vp = "~/Views/EXT_OverridePages/" + fn;
			string fp = MapPathService.MapPath(vp);
			if (File.Exists(fp))
			{
				var appvp = System.Web.Hosting.HostingEnvironment.ApplicationVirtualPath;
				string xpath = appvp + "/Views/EXT_OverridePages/" + htmlhelper.ViewData.Model.ViewModelClass.RuntimeName + ".cshtml";
				// Example: with ApplicationVirtualPath "/" the joined path starts with "//Views",
				// which becomes "/Views"; with "/app" it stays "/app/Views/...".
				return xpath.Replace("//", "/");
			}
			return null;
		}


        /// <summary>
        /// Expands %...% tags in the file at physicalpath, using values taken from the view model's
        /// control definitions. The result is cached under viewname.tagexpander plus the language.
        /// An unknown view model's message is returned uncached, and any exception is turned into
        /// an error div instead of being thrown.
        /// </summary>
        public static ActionResult HandleTagExpanderFile(string viewname, string physicalpath, EcoSpace es)
        {
            string cachekey = viewname + ".tagexpander";
            //refresh cache also if translations change
            var trans = EcoServiceHelper.GetEcoService<IMDrivenUITranslation>(es);
            if (trans != null)
            {
				//refresh cache also if translations change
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
                return new ContentResult { Content = cached.ToString() };
            }
            try
            {
                Dictionary<string, string> tagandvaluedict = new Dictionary<string, string>();
                ViewModelRTCreator trvm = ViewModelDefinitionsInApplication.ViewModelFromName(viewname, es);
                if (trvm == null)
                    return new ContentResult { Content = "<div>" + viewname + "</div><div>No such ViewModel</div>" };
                var acr = new AngularControlRenderer();
                acr.OnCheckAngularUIOverrideControlExists += Cre_OnCheckAngularUIOverrideOverrideExists;
                StringBuilder htmlStringBuilder = new StringBuilder(2048);
                Eco.CSSGridLayout.CSSGridViewUICreator creator = new Eco.CSSGridLayout.CSSGridViewUICreator(acr, htmlStringBuilder, trvm);
                // Walked without an EcoSpace argument and with denynew false only to collect
                // control definitions; the returned view model is disposed right after the
                // dictionary is filled.
                var vm = trvm.Iterate(null, creator, "", es.GetType(), null, ep: es, denynew: false);
                creator.FillTagAndValueDictionaryWithTheControlsDefinitions(tagandvaluedict);
                vm.Dispose();
                StringBuilder b = new StringBuilder();
                using (FileStream fs = File.OpenRead(physicalpath))
                {
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 128))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Suffixes are expanded in this fixed order; a value inserted for a
                            // later suffix is not rescanned for an earlier one.
                            line = ReplaceAll(line, ".control%", tagandvaluedict);
                            line = ReplaceAll(line, ".data%", tagandvaluedict);
                            line = ReplaceAll(line, ".expression%", tagandvaluedict);
                            line = ReplaceAll(line, ".label%", tagandvaluedict);
                            b.AppendLine(line);
                        }
                    }
                }
                MvcHtmlString htmlstring = new MvcHtmlString(b.ToString());
                MvcHtmlString retres = SafeAddReturnBest(cachekey, htmlstring);
                // Only the call whose string was stored subscribes a watcher, so concurrent fills
                // do not each attach one.
                if (object.ReferenceEquals(retres, htmlstring)) //we were first with this
                    SubscribeToFileAndRemoveFromCacheOnChange(viewname, cachekey, physicalpath);
                return new ContentResult { Content = retres.ToString() };
            }
            catch (Exception ex)
            {
                return new ContentResult { Content = "<div>Problem in TagExpander " + ex.Message + "</div><div>" + physicalpath + "</div>" };
            }
        }

        private static Dictionary<string, FileSystemWatcher> _watchersByCachekey = new Dictionary<string, FileSystemWatcher>();
        /// <summary>
        /// Watches the single file for LastWrite. On the first change it removes the cache entry,
        /// disposes the watcher and asks the streaming app to consider telling viewers of the view
        /// to reload. Each watcher therefore fires once, and the next fill of the key subscribes
        /// again.
        /// </summary>
        private static void SubscribeToFileAndRemoveFromCacheOnChange(string viewname, string cachekey, string physicalpath)
        {
            //Subscribe to changes on the file, if shanged-> remove cached value and signal invalidate to client
            FileSystemWatcher watcher = new FileSystemWatcher();
            // One watcher per cache key; the one of an earlier fill of the same key is let go.
            lock (_watchersByCachekey)
            {
                if (_watchersByCachekey.TryGetValue(cachekey, out var earlier))
                    earlier.Dispose();
                _watchersByCachekey[cachekey] = watcher;
            }
            //Watch the folder
            watcher.Path = Path.GetDirectoryName(physicalpath);
            //..and the file
            watcher.Filter = Path.GetFileName(physicalpath);
            watcher.NotifyFilter = NotifyFilters.LastWrite; //only this we expect to happen
            //Do it
            watcher.Changed += (s, e) =>
            {
                lock (AngularAndBlazorMetaPageCache)
                {
                    AngularAndBlazorMetaPageCache.Remove(cachekey);
                    //stop watching
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                    StreamingApp.StreamingAppInstance.ConsiderIfSignalLostContextToViewersOfThisToMakeThemReload(viewname);
                }
            };
            // Raising starts only after the handler is attached, so no change is missed between
            // setup and subscription.
            watcher.EnableRaisingEvents = true;
        }


        /// <summary>
        /// Replaces tags ending in endingwith, scanning from the right. Example with ".label%": in
        /// "&lt;b&gt;%Name.label%&lt;/b&gt;" the match's left edge walks back to the nearest '%',
        /// giving "%Name.label%". It is then looked up as "Name.label", and every occurrence in the
        /// line is replaced. Unknown %Import(&lt;url&gt;).control% tags are downloaded and
        /// inserted; a failed download leaves the tag.
        /// </summary>
        private static string ReplaceAll(string line, string endingwith, Dictionary<string, string> tagandvaluedict)
		{
			var b = true;
			var searchend = line.Length - 1;
			while (b)
			{
				b = false;
				// Guards an empty line or a search point that has moved past the start.
				var idx = searchend < 0 ? -1 : line.LastIndexOf(endingwith, searchend);
				if (idx > -1) //is there one?
				{
					var end = idx + endingwith.Length;
					var start = idx - 1;
					// If no '%' lies left of a match, this loop ends without setting b, so the
					// outer loop stops and earlier parts of the line stay as they are.
					while (start >= 0) //find the beginning of it
					{
						if (line[start] == '%')
						{
							var taggen = line.Substring(start, end - start); //found whole tag
							string s;
							if (tagandvaluedict.TryGetValue(taggen.Replace("%", ""), out s))
							{
								line = line.Replace(taggen, s);
								b = true; //find new ones after this
							}
                            else
                            {
                                if (taggen.StartsWith("%Import("))
                                {
                                    // Only the .control suffix is stripped here, so an Import tag
                                    // yields a usable URI only in the .control pass.
                                    var f = taggen.Replace("%Import(", "").Replace(").control%", "");
                                    var ur = new Uri(f);
                                    WebClient wc = new WebClient();
                                    try
                                    {
                                        string content = wc.DownloadString(ur);
                                        line = line.Replace(taggen, content);
                                        b = true; //find new ones after this
                                    }
                                    catch
                                    {
                                        //No good - ignore- leave it.-leave because we could not import
                                    }
                                }
                            }
							// An unresolved tag stays in place and the search goes on before it;
							// after a replacement it starts again from the end.
							if (!b) { searchend = start - 1; b = true; }
							else searchend = line.Length - 1;
							break; //even if not found - leave and don't find again
						}
						start--;
					}
				}
			}
			return line;
		}

        /// <summary>
        /// Shared page cache for the Angular and tag-expander paths, whose keys start with
        /// AngularPage_ or the view name; every access in this class locks the dictionary object
        /// itself.
        /// </summary>
        public static Dictionary<string, MvcHtmlString> AngularAndBlazorMetaPageCache = new Dictionary<string, MvcHtmlString>();

        /// <summary>
        /// Drops entries whose key starts with AngularPage_ or BlazorClientMeta_ followed by the
        /// name. The match is by prefix, so Order also drops Orders entries. Keys are copied to an
        /// array first because removing while enumerating Keys would throw.
        /// </summary>
        internal static void InvalidateAndForceReRenderOfViewModelNamed_AngOrBlazor(string vmname)
        {
            lock(AngularAndBlazorMetaPageCache)
            {
                foreach (var k in AngularAndBlazorMetaPageCache.Keys.ToArray())
                {
                    if (k.StartsWith("AngularPage_"+ vmname)|| k.StartsWith("BlazorClientMeta_" + vmname))
                    {
                        AngularAndBlazorMetaPageCache.Remove(k);
                    }
                }
            }
        }
    }
}
