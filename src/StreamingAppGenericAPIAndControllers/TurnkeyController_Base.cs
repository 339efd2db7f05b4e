/*
 * An MVC controller base for a turnkey model-driven app. When a new model is first used, it copies
 * the model's asset folders into the site, and a stored checksum lets it skip unchanged asset
 * zips. While the app is still starting, it sends requests to a startup page and queues a
 * background loop that keeps borrowing an eco space until startup succeeds. It serves XML metadata
 * for view models and global menus. It routes display requests either to Angular/Blazor URLs or to
 * the base MVC rendering, and it maps error URLs to an optional RedirectView. Static fields hold
 * the state shared across requests: the time the hook was set up, the expansion log, the
 * startup-worker timestamp and the cached type-system checksum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Principal;
using AppCompleteGenericCommon;
using Eco.Actions.Runtime;
using Eco.Handles;
using Eco.Modlr.ModelEditor.Logic;
using Eco.MVC;
using Eco.ObjectRepresentation;
using Eco.Runtime.Zip;
using Eco.Services;
using Eco.ViewModel.Runtime;
using EcoSpaceGenericx;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Modlr.Logic;
using StreamingApp;
using TurnKeyEcoSpaceWithModelFromServer;
using System.Xml.Linq;
using System.Threading;

namespace StreamingAppGenericAPIAndControllers
{
    /// <summary>
    /// Derives from ModelDrivenControllerBase for DefaultEcoSpace. The static constructor attaches
    /// the first-use model event, and each instance gets its eco spaces from the shared
    /// TurnKeyEcoSpaceCreator singleton.
    /// </summary>
    public class TurnkeyController_Base : ModelDrivenControllerBase<DefaultEcoSpace>
    {
        public const string ControllerName = "Turnkey";

        #region CodeDress Expansion with events set early

        /// <summary>
        /// Stays null until the first-use handler is attached. It serves both as the guard that
        /// keeps the handler from being attached again and as the timestamp shown in the expansion
        /// info.
        /// </summary>
        private static DateTime? _OnNewModelIsUsedForFirstTimeEventInitiated = null;
        /// <summary>
        /// Gathers every message passed to Logg, and GetCodeDressExpansionInfo appends it to the
        /// published expansion info.
        /// </summary>
        private static string _logModelOnFirstUser;
        /// <summary>
        /// DateTime.MinValue means no startup worker is queued. It is set to UtcNow when one is
        /// queued and reset after the worker's first successful borrow.
        /// </summary>
        private static DateTime _TimeConsumingStartUpWorkStarted;
        /// <summary>
        /// The type-system checksum last examined by GetUserPresentation. When the current checksum
        /// differs from it, the SysUser lookup is done again.
        /// </summary>
        private static int _InitiatedChecksum;
        /// <summary>
        /// Set to true once a model with both SysSingleton and SysUser, where SysUser has a default
        /// string representation, has been seen. It then turns on the OCL lookup of the current
        /// user.
        /// </summary>
        private static bool _botherToTryAndGetUserAsDefaultStringRep;

        /// <summary>
        /// The static constructor runs before the type is first used, so the expansion handler is
        /// attached before any request can make a model active.
        /// </summary>
        static TurnkeyController_Base()
        {
            CallThisEarlyInTheAppToMakeSureTheEventsNeededForCodeDressAreSet();
        }

        /// <summary>
        /// Decides whether a failed request should redirect to the RedirectView view model. It
        /// returns true with a relative redirect URL, or false with an explanatory message.
        /// suggestedstatus is always the incoming status, or 500 when none was given. For example,
        /// status 404 for "/x/Foo" with RedirectView defined gives
        /// "~/DWV/RedirectView/$null$?ErrorCode=404&amp;RawURL=%2Fx%2FFoo".
        /// </summary>
        public static bool CommonAnswerOn500And400ErrorsRedirectWhenTrue(int? statuscodeToReturn, string codeOrErrorAsString, string urlThatCausedProblem,
            out string suggestedRedirectOrInfo, out int suggestedstatus)
        {
            if (!statuscodeToReturn.HasValue)
                statuscodeToReturn = 500;
            bool res;
            const string errorviewmodel = "DWV/RedirectView";

            // The extension is lower-cased so that, for example, ".PNG" and ".png" are treated the
            // same in the asset check below.
            var ext = Path.GetExtension(urlThatCausedProblem).ToLower();

            suggestedstatus = statuscodeToReturn.Value;

            try
            {
                // Static asset requests never redirect. A missing script, map, style or image
                // answers with the plain status instead of an HTML page.
                if (ext == ".map" ||
                    ext == ".js" ||
                    ext == ".css" ||
                    ext == ".scss" ||
                    ext == ".png" ||
                    ext == ".jpg" ||
                    ext == ".gif")
                {
                    res = false;
                    suggestedRedirectOrInfo = "";
                }
                else if (urlThatCausedProblem.Contains(errorviewmodel))
                {
                    suggestedRedirectOrInfo = "Not first redirection, problem URL contains " + errorviewmodel;
                    res = false;
                }
                else
                {
                    // A failure whose text contains "not able to start" (any case) means startup
                    // is still in progress. It is logged and returned as false right away, so the
                    // shared log block at the end is skipped.
                    if (codeOrErrorAsString != null && codeOrErrorAsString
                        .ToLower().Contains("not able to start"))
                    {
                        Common.CentralLogging(
                            $"AppError for path {urlThatCausedProblem}. Will just have to wait: {codeOrErrorAsString}.");
                        suggestedRedirectOrInfo = codeOrErrorAsString;
                        return false;
                    }

                    // A redirect is offered only when the model defines a RedirectView view model
                    // for RunningModelEcoSpace_A0.
                    if (Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.HasViewModel("RedirectView",
                        typeof(RunningModelEcoSpace_A0)))
                    {
                        // The error code and the raw URL are URL-encoded so they arrive intact as
                        // query values. "$null$" is passed as the root object id.
                        suggestedRedirectOrInfo =
                            "~/" + errorviewmodel + "/$null$?ErrorCode=" + WebUtility.UrlEncode(codeOrErrorAsString) +
                            "&RawURL=" + WebUtility.UrlEncode(urlThatCausedProblem);
                        res = true;
                    }
                    else
                    {
                        // Without RedirectView, the message tells the model designer how to take
                        // control of what is shown.
                        suggestedRedirectOrInfo = codeOrErrorAsString +
                                           " To get control on what shows " +
                                           "add a RedirectView viewModel";
                        res = false;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while working out the answer, including from the view model
                // lookup, gives false along with the exception message.
                suggestedRedirectOrInfo = "Could not even produce an error redirect. " + codeOrErrorAsString +
                                  " Exception while trying to show error:" + e.Message;
                res = false;
            }

            // Exactly one log line is written for each outcome that reaches this point.
            if (res)
                Common.CentralLogging(
                    $"AppError for path {urlThatCausedProblem}. Redirecting to {suggestedRedirectOrInfo} with code/status {suggestedstatus}.");
            else
                Common.CentralLogging(
                    $"AppError for path {urlThatCausedProblem}. No redirection. {suggestedRedirectOrInfo} with code/status {suggestedstatus}.");


            return res;
        }
        #endregion


        /// <summary>
        /// Builds the expansion status text. Before the handler is attached it returns a fixed "No
        /// Init" message; after that it returns the attach time (yyMMdd HH:mm), a line break and
        /// the accumulated log.
        /// </summary>
        private static string GetCodeDressExpansionInfo()
        {
            var res = "No Init, No OnNewModelIsUsedForFirstTime";
            if (_OnNewModelIsUsedForFirstTimeEventInitiated != null)
            {
                res = "Init done " + _OnNewModelIsUsedForFirstTimeEventInitiated.Value.ToString("yyMMdd HH:mm") + "\r\n" + _logModelOnFirstUser;
            }
            return res;
        }

        /// <summary>
        /// Only the first call does anything: it records the time, attaches the first-use handler
        /// and publishes the initial info. Later calls see the timestamp and return. It is called
        /// from the static constructor and again before the startup worker is queued.
        /// </summary>
        public static void CallThisEarlyInTheAppToMakeSureTheEventsNeededForCodeDressAreSet()
        {
            if (_OnNewModelIsUsedForFirstTimeEventInitiated == null)
            {
                _OnNewModelIsUsedForFirstTimeEventInitiated = DateTime.Now;
                // The handler must be attached before a model is first used, or the asset
                // expansion for that model never runs.
                RunningModelEcoSpaceBase.OnNewModelIsUsedForFirstTime += TurnkeyController_Base_OnNewModelIsUsedForFirstTime;
                AllStreamingAppRuntimeInformation.CodeDressExpansionInfo = TurnkeyController_Base.GetCodeDressExpansionInfo();
            }
        }

        /// <summary>
        /// Every controller instance shares the one TurnKeyEcoSpaceCreator singleton as its eco
        /// space provider.
        /// </summary>
        public TurnkeyController_Base(IMemoryCache memoryCache) : base(memoryCache)
        {
            EcoSpaceProvider = TurnKeyEcoSpaceCreator.Singleton;
        }

        /// <summary>
        /// Writes to the central log and also keeps the text for the expansion info. The published
        /// info is only refreshed when GetCodeDressExpansionInfo is called again, as the handler's
        /// finally block does.
        /// </summary>
        private static void Logg(string s)
        {
            _logModelOnFirstUser += s;
            Common.CentralLogging(s);
        }


        /// <summary>
        /// Runs when a new model is first used and expands its assets, in one of three modes.
        /// Designer mode copies nothing. Prototype mode mirrors folders next to the designer's
        /// model file. Otherwise the assets are extracted from the model zip carried in the event
        /// args. After a successful mode it records the assets path, writes the extraction log and
        /// clears the account-override init flag. A failure is logged with the last reached step
        /// code. Either way, the published info is refreshed.
        /// </summary>
        private static void TurnkeyController_Base_OnNewModelIsUsedForFirstTime(object sender, OnNewModelIsUsedForFirstTimeArgs e)
        {
            Logg("Enter " + DateTime.Now.ToString("yyMMdd HH:mm") + "\r\n");
            try
            {
                // Records the last step reached so a failure message shows where it stopped. "1"
                // means the failure came before the zip branch set its own codes.
                var sLogStatus = "1";

                try
                {
                    if (RunningModelEcoSpaceBase.DESIGNERMODE)
                    {
                    }
                    else if (TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPathInEffect)
                    {
                        // The assets folder is the model path with its extension replaced by
                        // "_AssetsTK". For example, "C:\m\App.modlr" becomes "C:\m\App_AssetsTK".
                        var ext = Path.GetExtension(TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath);
                        var assetstkpath = TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath.Replace(ext, "_AssetsTK");
                        var assetstkpathsource = assetstkpath;
                        // ExternalAssetsTK, when set, changes only the folder that is mirrored
                        // into the site. Compiled assemblies still go into the folder next to the
                        // model file (assetstkpathsource).
                        if (!string.IsNullOrEmpty(TurnKeyEcoSpaceCreator.ExternalAssetsTK))
                            assetstkpath = TurnKeyEcoSpaceCreator.ExternalAssetsTK;

                        List<string> lines;
                        // Probes candidate build output folders relative to the model file's
                        // directory, in this order: ../../bin/debug, ../bin/debug,
                        // bin/debug/netstandard2.0 and bin/debug. The first one that exists is
                        // used; if none exists, the assembly copy is skipped.
                        var compiledmodlrassemblyresourcefolder = Path.GetDirectoryName(TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath)
                                                                  + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar + "debug";
                        if (!Directory.Exists(compiledmodlrassemblyresourcefolder))
                            compiledmodlrassemblyresourcefolder = Path.GetDirectoryName(TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath)
                                                                  + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar + "debug";
                        if (!Directory.Exists(compiledmodlrassemblyresourcefolder))
                            compiledmodlrassemblyresourcefolder = Path.GetDirectoryName(TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath)
                                                                  + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar + "debug"
                                                                  + Path.DirectorySeparatorChar + "netstandard2.0";
                        if (!Directory.Exists(compiledmodlrassemblyresourcefolder))
                            compiledmodlrassemblyresourcefolder = Path.GetDirectoryName(TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath)
                                                                  + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar + "debug";
                        // Copies the compiled model code into ModelCodeAssemblies under the assets
                        // folder next to the model file.
                        if (Directory.Exists(compiledmodlrassemblyresourcefolder))
                            Common.MirrorFilesFrom(compiledmodlrassemblyresourcefolder, assetstkpathsource + Path.DirectorySeparatorChar + "ModelCodeAssemblies",
                                out lines);

                        // Only when CopyAssetsTKOnStart is set: it strips extras from the site,
                        // mirrors the assets into the parent of the data directory, and records
                        // the source and target folders on ModlrRunStuff.
                        if (TurnKeyEcoSpaceCreator.CopyAssetsTKOnStart)
                        {
                            var dataDirectory = MapPathService.GetDataDirectory();
                            TurnkeySettingFromFile.CleanTurnkeySiteFromAllExtras(dataDirectory);
                            Common.MirrorFilesFrom(assetstkpath,
                                dataDirectory + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar, out lines);
                            ModlrRunStuff.AssetsTK_UsedFromFolder = assetstkpath;
                            ModlrRunStuff.AssetsTK_UsedToFolder = dataDirectory + Path.DirectorySeparatorChar
                                                                      + ".." + Path.DirectorySeparatorChar;
                        }
                    }
                    else
                    {
                        // The ".dummy" file path sets where the zip's assets are extracted.
                        // FileExtractModlrTemp finds the extracted folder by replacing ".dummy"
                        // with "_AssetsTK".
                        var filepathname = MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "ExtractForExpansionInSite.dummy";
                        Logg("Expanding to " + filepathname + "\r\n");
                        sLogStatus = "002";
                        var temppath = MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "modlr_asfile.zip";

                        try
                        {
                            sLogStatus = "003";
                            FileExtractModlrTemp(e, filepathname, temppath);
                            sLogStatus = "004";
                        }
                        catch (Exception ex)
                        {
                            // If the first extraction throws, it tries once more with "_Alt" file
                            // names. If the retry also throws, the outer catch reports it with
                            // step code "007".
                            Logg(ex.Message + "\r\n");
                            sLogStatus = "005";
                            filepathname = MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "ExtractForExpansionInSite_Alt.dummy";
                            Logg("Expanding to " + filepathname + "\r\n");
                            sLogStatus = "006";
                            temppath = MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "modlr_asfile_Alt.zip";
                            sLogStatus = "007";
                            //one more try finally overwrite! will work at second try or not try crashed
                            FileExtractModlrTemp(e, filepathname, temppath);
                            sLogStatus = "008";
                        }
                    }

                    // Points the active database slot's assets path at the parent of the data
                    // directory, which is where every mirror in this handler copies to.
                    AppSlotSettings.GetAppSlotSettings(RunningModelEcoSpaceBase.ActiveDatabaseID).AssetsTKPath =
                        MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "..";

                    var outputDone = "Expanded AssetsTK Time: " + DateTime.Now.ToShortDateString() + " " +
                                     DateTime.Now.ToLongTimeString();

                    // Reached only when the chosen mode finished without throwing. It overwrites
                    // the log file and updates the runtime information.
                    DoExtractionLog(outputDone);

                    // Marks account-override initialization as not done for this model, so it runs
                    // again for the newly active model.
                    EcoSpaceGenericx.RunningModelEcoSpaceBase.AccountOverride_InitDoneForThisModel = false;
                }
                catch (Exception ex)
                {
                    // The step code sits directly before the message with no separator. For
                    // example, "Problem expanding AssetsTK:007Access denied" means the "_Alt"
                    // retry failed.
                    var outputDone = "Problem expanding AssetsTK:" + sLogStatus + ex.Message + Environment.NewLine + "Time: " + DateTime.Now
                        .ToShortDateString() + " " + DateTime.Now.ToLongTimeString();
                    Logg(outputDone + "\r\n");
                    DoExtractionLog(outputDone);
                }
            }
            finally
            {
                // Runs on both success and failure, so the published info always includes this
                // run's log lines.
                AllStreamingAppRuntimeInformation.CodeDressExpansionInfo = GetCodeDressExpansionInfo();
            }
        }

        /// <summary>
        /// Extracts and mirrors the model zip's assets only when the zip's checksum differs from
        /// the one stored in AssetsTKChecksum.xml. The new checksum is written only after mirroring
        /// completes, so a run that throws part-way is retried on the next first use.
        /// </summary>
        private static void FileExtractModlrTemp(OnNewModelIsUsedForFirstTimeArgs e, string filepathname, string filename_temp)
        {
            var checksumFilePath = MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "AssetsTKChecksum.xml";

            // Produces the checksum of the current model bytes and reads the previously stored
            // checksum from the XML file.
            Common.ChecksumByteArray_Read(ref e.Modlrfile, out var checksum, out var old_checksum, checksumFilePath);

            if (checksum != old_checksum)
            {
                using (var zip = ZipFile.Read(e.Modlrfile))
                {
                    var modlrpath = MapPathService.GetDataDirectory();
                    ModlrFileHandler.ExtractTKAssetsFromZip(zip, filepathname,
                        modlrpath + Path.DirectorySeparatorChar,
                        out var modlrname, "");

                    var assetstkpath = filepathname.Replace(".dummy", "_AssetsTK");

                    Logg("Starting Turnkey Mirroring\r\n");
                    // A CleanAll.txt marker inside the extracted assets asks for a full cleanup of
                    // site extras before mirroring. The marker is deleted afterwards so the
                    // cleanup does not repeat from the same extracted folder.
                    if (System.IO.File.Exists(assetstkpath + Path.DirectorySeparatorChar +
                                    "CleanAll.txt"))
                    {
                        Common.CentralLogging("Found " + assetstkpath + Path.DirectorySeparatorChar +
                                              "CleanAll.txt will try clean all assets");
                        TurnkeySettingFromFile.CleanTurnkeySiteFromAllExtras(modlrpath);
                        System.IO.File.Delete(assetstkpath + Path.DirectorySeparatorChar +
                                    "CleanAll.txt");
                        Common.CentralLogging("Clean all assets done");
                    }

                    // Mirrors into the parent of the data directory and logs each line reported by
                    // the mirror.
                    Common.MirrorFilesFrom(assetstkpath, modlrpath + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar, out var lines);

                    foreach (var s in lines)
                    {
                        Logg(s + "\r\n");
                    }

                    Logg("Done Turnkey Mirroring\r\n");

                    Common.ChecksumByteArray_Write(checksum, checksumFilePath);
                }
            }
            else
            {
                // Equal checksums mean the same zip was already expanded, so nothing is touched.
                // The skip is logged with the checksum.
                Common.CentralLogging("SKIPPED Turnkey Mirroring -Due to checksum equality of AssetsTK zip " + checksum);
            }
        }

        /// <summary>
        /// Replaces the extraction log file so it holds only the latest outcome, then publishes the
        /// same text to the runtime information.
        /// </summary>
        private static void DoExtractionLog(string log)
        {
            var fn = MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "ExtractForExpansionInSite.log";
            if (System.IO.File.Exists(fn))
                System.IO.File.Delete(fn);
            System.IO.File.WriteAllText(fn, log);

            AllStreamingAppRuntimeInformation.UpdateLatestAssetsTkExtractionLog(log);
        }

        /// <summary>
        /// Every request uses database id "A0". Session id and user name fall back to "unknown"
        /// when reading them throws. Both are read inside one try, so a failing SessionID leaves
        /// the user name as "unknown" too.
        /// </summary>
        protected override EcoSpaceRequestInfo GetEcoSpaceRequestInfo()
        {
            string sessionid = "unknown";
            string username = "unknown";
            try
            {
                sessionid = SessionID;
                username = User.Identity.Name;
            }
            catch { }

            return new TurnKeyEcoSpaceRequestInfo()
            {
                databaseID = "A0",
                UserName = username,
                SessionID = sessionid,
                RemoteIP = RemoteIPDetails,
            };
        }


        /// <summary>
        /// After the base has ensured an eco space, it fills ViewBag, installs the current user on
        /// the wrapper and runs the one-time global init action if one is pending.
        /// </summary>
        protected override void AfterEcoSpaceEnsured()
        {
            string sessionId = "";

            ViewBag.Version = TurnKeyEcoSpaceCreator.BuildDate();
            ViewBag.MicroLayout = false;
            // MicroLayout comes from the session value MDrivenDesignerBuiltIn. The false set just
            // before it is overwritten.
            ViewBag.MicroLayout = (bool)Eco.MVC.SessionVarsHandler.GetSessionValue(HttpContext.Session, "MDrivenDesignerBuiltIn", typeof(bool));
            sessionId = HttpContext.Session.Id;

            base.AfterEcoSpaceEnsured();
            // Authenticated users are installed by name. Anonymous requests pass null with the
            // same session id.
            if (User != null && User.Identity != null && User.Identity.IsAuthenticated)
            {
                (EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).InstallCurrentUser(User.Identity.Name, sessionId);
            }
            else
            {
                (EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).InstallCurrentUser(null, sessionId);
            }

            // The value is thrown away; the line is kept only so the getter is evaluated on this
            // request's eco space.
            _ = (EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).EcoSpace.GetEcoService<IMDrivenMiscSettings>().GlobalToolbarMode;

            // The lock makes sure only one request invokes the pending action, even when several
            // run at once. Clearing it afterwards makes later requests skip it.
            lock (_globalStaticInitOnceLock)
            if (GlobalStaticInitOnce != null)
            {
                GlobalStaticInitOnce.Invoke((EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).EcoSpace);
                GlobalStaticInitOnce = null;
            }
        }

        /// <summary>
        /// An action set from outside to run once against the first eco space ensured after it is
        /// set. Assigning it again queues another single run.
        /// </summary>
        public static Action<IEcoServiceProvider> GlobalStaticInitOnce { get; set; }
        static readonly object _globalStaticInitOnceLock = new object();

        /// <summary>
        /// Left empty, so view models are not read from the model assembly at this point.
        /// </summary>
        protected override void InitiateViewModelsByReadingModelAssembly()
        {
        }

        protected override void OnActionAboutToBeExecuted(string viewName, VMClass onlineVMClass, AbstractActionRuntime action)
        {
        }

        /// <summary>
        /// Returns the XML metadata of a named view model, or "&lt;root/&gt;" when the model has no
        /// such view.
        /// </summary>
        public ActionResult ViewMeta(string view)
        {
            return Content(GetMetaInfoFor(view), "text/xml");
        }

        /// <summary>
        /// Waits up to 15 seconds for startup before building the Blazor client metadata. It goes
        /// on whether or not startup finished in that time.
        /// </summary>
        public ActionResult ViewMetaBlazorClient(string view)
        {

            const int WAITTIMEOUTMS = 15000;
            HangUntilAppStarted(WAITTIMEOUTMS);
            var res = ViewOverrideLogic.BlazorClientMetaTurnkeyViewOverride(view, EcoSpace);
            return Content(res.Value, "text/xml");
        }


        /// <summary>
        /// Returns the menu groups and the global actions visible for the given access target
        /// group.
        /// </summary>
        public ActionResult GlobalActionsMeta(string targetgroup)
        {
            return Content(GetActionsMetaInfoFor(targetgroup), "text/xml");
        }


        /// <summary>
        /// Returns the whole main menu XML, including the global display flags.
        /// </summary>
        public ActionResult GlobalActionsMeta2()
        {
            return Content(GetGlobalActionsMetaInfo(), "text/xml");
        }


        /// <summary>
        /// Uses model-driven rendering only when a Timedout view model exists and its root tag MVC
        /// equals "true" (case-insensitive). Otherwise it shows the static Timedout Razor view.
        /// </summary>
        public ActionResult Timedout()
        {
            var vmrt = ViewModelDefinitionsInApplication.ViewModelFromName("Timedout", EcoSpace.GetType());
            var hasmvcrendering = string.Equals(vmrt?.GetRootTaggedValues().TaggedValues.ValueForTag("MVC", "false"), bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
            if (vmrt != null && hasmvcrendering)
            {
                return Display("Timedout", "$null$");
            }

            return View("Timedout");
        }


        /// <summary>
        /// Both actions show the development page. This one takes the view from the route; the next
        /// takes it from the ViewModelPicker form field.
        /// </summary>
        public ActionResult Development(string view)
        {
            return View("DevelopmentView", GetDevelopmentInfoFor(view));
        }

        public ActionResult DevelopmentViewModelChosen(string ViewModelPicker)
        {
            return View("DevelopmentView", GetDevelopmentInfoFor(ViewModelPicker));
        }


        /// <summary>
        /// Waits up to 15 seconds for startup, then builds a &lt;mainmenu&gt; root with app
        /// settings and global flags. If an actions runtime exists, it adds menu groups built from
        /// the global actions that open a view model.
        /// </summary>
        private string GetGlobalActionsMetaInfo()
        {
            const int WAITTIMEOUTMS = 15000;
            HangUntilAppStarted(WAITTIMEOUTMS);
            var e = EcoSpace;
            var runtime = ViewModelDefinitionsInApplication.GetActionsRuntime(EcoSpace.GetType());


            // These values are placed into markup that is then parsed, so the application name is
            // escaped with SecurityElement.Escape to keep the XML well-formed.
            var mainmenuattr =
                $" appname='{System.Security.SecurityElement.Escape(TurnkeySettingFromFile.TurnKeySetting_ApplicationName)}' showdebuginfo='{TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfo}' timeoutminutes='{TurnkeySettingFromFile.TurnKeySetting_TurnkeyTimeoutMinutes}' ";
            var xdoc = XDocument.Parse("<mainmenu " + mainmenuattr + " />");

            // XAttribute escapes its own values, so the flags are added after parsing instead of
            // being placed in the string.
            xdoc.Root.Add(new XAttribute("GlobalBlazorClient", e.GlobalBlazorClient));
            xdoc.Root.Add(new XAttribute("GlobalCenteredPopUp", e.GlobalCenteredPopUp));
            xdoc.Root.Add(new XAttribute("GlobalHideActionOnDisable", e.GlobalHideActionOnDisable));
            xdoc.Root.Add(new XAttribute("GlobalReadOnlyMode", e.GlobalReadOnlyMode));
            xdoc.Root.Add(new XAttribute("GlobalToolbarMode", e.GlobalToolbarMode));
            xdoc.Root.Add(new XAttribute("GlobalBlazorClientComponentOverride",
                e.GlobalBlazorClientComponentOverride));
            xdoc.Root.Add(new XAttribute("GlobalNavigateOnDoubleClickWithoutMenu",
                e.GlobalNavigateOnDoubleClickWithoutMenu));
            xdoc.Root.Add(new XAttribute("GlobalReadOnlyModeUseSaveAndLock",
                e.GlobalReadOnlyModeUseSaveAndLock));
            xdoc.Root.Add(new XAttribute("GlobalModalOfferOpenStandalone",
                e.GlobalModalOfferOpenStandalone));
            xdoc.Root.Add(new XAttribute("TurnkeyTimeoutMinutes",
                TurnkeySettingFromFile.TurnKeySetting_TurnkeyTimeoutMinutes));

            if (runtime != null)
            {
                // Actions with no target view model are left out. The rest are sorted with
                // CompareAA before grouping.
                var actions = runtime.GlobalActions.Where(aa => !string.IsNullOrEmpty(aa.BringUpViewModel_RuntimeName))
                    .OrderBy<GlobalActionRuntime>(AbstractActionRuntime.CompareAA).ToList<AbstractActionRuntime>();

                var menuRenderer = new BootstrapMenuRenderer();
                var menuList = menuRenderer.CreateMenuAndExpandMenuGroups(EcoSpace, actions);
                menuRenderer.RenderMenuListAsGlobalMenuXml(menuList, xdoc.Root, EcoSpace);
            }

            return xdoc.ToString();
        }


        /// <summary>
        /// Lists every menu group, then every global action that VisibleDueToAccessGroups accepts
        /// for the target group, each with its menu, divider and target attributes. Returns
        /// "&lt;root/&gt;" when there is no actions runtime.
        /// </summary>
        private string GetActionsMetaInfoFor(string targetgroup)
        {
            var runtime = ViewModelDefinitionsInApplication.GetActionsRuntime(EcoSpace.GetType());

            if (runtime != null)
            {
                // A given group such as "Mobile" gives the set {"Mobile"}. A null or empty group
                // gives an empty set, which is passed on as it is.
                var compareSet = new HashSet<string>();
                if (!string.IsNullOrEmpty(targetgroup))
                    compareSet.Add(targetgroup);

                var xdoc = XDocument.Parse($"<root>" +
                                           $"<menugroups/>" +
                                           $"<actions/>" +
                                           $"</root>");
                
                var actions = xdoc.Root.Element("actions");
                var groupnode = xdoc.Root.Element("menugroups");

                foreach (var kvp in runtime.MenuGroups)
                {
                    var x = new XElement("menugroup");
                    // Group names are translated for the current eco space.
                    x.SetAttributeValue("Name", kvp.Value.GetNameWithTranslation(EcoSpace));
                    x.SetAttributeValue("Sortkey", kvp.Value.SortKey);
                    groupnode.Add(x);
                }

                foreach (var aa in runtime.GlobalActions)
                {
                    if (aa.VisibleDueToAccessGroups(EcoSpace, compareSet))
                    {
                        var x = new XElement("action");
                        x.SetAttributeValue("MenuGroup", aa.GetSubMenuGroupWithTranslation(EcoSpace));

                        x.SetAttributeValue("MenuGroupSortKey", aa.SubMenuGroupSortKey);
                        x.SetAttributeValue("DividerGroupTag", aa.DividerGroupTag);
                        x.SetAttributeValue("DividerGroupTagSortKey", aa.DividerGroupTagSortKey);


                        x.SetAttributeValue("Name", aa.UniqifiedName);
                        x.SetAttributeValue("Presentation", aa.GetPresentationWithTranslation(EcoSpace));
                        x.SetAttributeValue("BringUpViewModel", aa.BringUpViewModel_RuntimeName);
                        x.SetAttributeValue("ExecuteFrameworkRuntimeAction",
                            aa.ExecuteFrameworkRuntimeAction);

                        actions.Add(x);
                    }
                }

                return xdoc.ToString(SaveOptions.None);
            }

            return "<root/>";
        }

        /// <summary>
        /// Walks the view model with MetaDataUICreator as the visitor and returns the XML it
        /// collects. An unknown view gives "&lt;root/&gt;".
        /// </summary>
        private string GetMetaInfoFor(string view)
        {
            var ecoSpaceType = EcoSpace.GetType();

            if (ViewModelDefinitionsInApplication.HasViewModel(view, ecoSpaceType))
            {
                var vm = ViewModelDefinitionsInApplication.ViewModelFromName(view, ecoSpaceType);
                var visitor = new MetaDataUICreator(vm);
                vm.Iterate(visitor, visitor, "", EcoSpace.GetType(), EcoSpace, null, EcoSpace, false);
                return visitor.GetAsXml().ToString(SaveOptions.None);
            }

            return "<root/>";
        }

        private DevelopmentInfoModel GetDevelopmentInfoFor(string view)
        {
            EnsureEcoSpace();

            var m = new DevelopmentInfoModel();
            m.Name = "<none selected>";
            m.EcoSpace = EcoSpace;

            if (!string.IsNullOrEmpty(view))
            {
                m.Name = view;
                var vm = ViewModelHelper.CreateFromViewModel(view, EcoSpace, null);
                m.Content = vm.VMClassDescriptor;
            }

            m.SelectedViewModel = view;
            m.AvailableViewModels = ViewModelDefinitionsInApplication.ViewModels(EcoSpace.GetType());

            return m;
        }


        /// <summary>
        /// Turns query and route values into string variables and saves them to session state for
        /// the view before displaying it. A missing id becomes "$null$".
        /// </summary>
        public ActionResult DisplayWithVariables(string view, string id)
        {
            var externalVars = FindAdditionalRequestParamsAndTreatAsVars();

            if (string.IsNullOrEmpty(id)) id = "$null$";

            SaveVariablesToSessionState(view, id, externalVars);
            return Display(view, id);
        }


        /// <summary>
        /// Waits up to 10 seconds for startup and answers 503 if the app is still not started, so
        /// clients retry later. Otherwise it hands the 404 to the shared error logic, using the
        /// RawURL variable as the failing URL.
        /// </summary>
        public ActionResult CatchAll404()
        {
            if (!SlowIfNotStartedAndFalseIfStillNotStarted())
                return StatusCode(503, "App not ready"); //503 tell clients to back off or try later. 

            var externalVars = FindAdditionalRequestParamsAndTreatAsVars();
            var rawurl = "";
            if (externalVars.Count > 0)
            {
                // RawURL is always present, because FindAdditionalRequestParamsAndTreatAsVars adds
                // the display URL unless the query or route already supplied one.
                var r = externalVars["RawURL"];
                if (r != null)
                {
                    if (r.Element != null)
                        if (r.Element.AsObject is string)
                        {
                            rawurl = r.Element.GetValue<string>();
                        }
                }
            }

            if (CommonAnswerOn500And400ErrorsRedirectWhenTrue(404, "404", rawurl, out var suggestedRedirectOrInfo, out var suggestedstatus))
                return Redirect(suggestedRedirectOrInfo);
            return StatusCode(suggestedstatus, suggestedRedirectOrInfo);
        }

        /// <summary>
        /// With a view in the route it behaves like DisplayWithVariables. Otherwise it reads the
        /// short query keys "v" (view) and "i" (root id). With no "v", it returns an empty result.
        /// </summary>
        public virtual ActionResult DWV(string view = "", string id = "")
        {
            if (!string.IsNullOrEmpty(view))
                return DisplayWithVariables(view, id);

            var externalVars = FindAdditionalRequestParamsAndTreatAsVars();
            var paramview = externalVars["v"];
            var paramid = externalVars["i"];
            if (paramview != null && paramview.Element.AsObject != null)
            {
                var goalview = paramview.Element.AsObject.ToString();
                var rootid = "$null$";
                if (paramid != null && paramid.Element.AsObject != null)
                {
                    rootid = paramid.Element.AsObject.ToString();
                    // Resolution runs through the async support service and waits for it to
                    // finish, so rootid is final before the view is displayed. For example,
                    // "?v=Customer&i=abc" keeps the object's external id when ObjectForId finds
                    // it, and otherwise falls back to "$null$".
                    EcoSpace.GetAsyncSupportService().PerformTaskAsyncWaitUntilFinished(() =>
                    {
                        var o = EcoSpace.ExternalIds.ObjectForId(rootid);
                        if (o != null)
                        {
                            rootid = o.ExternalId();
                        }
                        else
                            rootid = "$null$";
                    });
                }

                SaveVariablesToSessionState(goalview, rootid, externalVars);
                return Display(goalview, rootid);
            }

            return new EmptyResult();
        }


        /// <summary>
        /// Builds a variable list from every query key except id and view, then from route values
        /// except id, view, controller and action, all as strings. It ends by adding RawURL unless
        /// one is already present.
        /// </summary>
        protected IModifiableVariableList FindAdditionalRequestParamsAndTreatAsVars()
        {
            var varFact = EcoSpace.GetVariableFactoryService();
            var externalVars = varFact.CreateVariableList();

            foreach (var k in Request.Query)
            {
                if (k.Key != null && !string.IsNullOrWhiteSpace(k.Key))
                    if (k.Key != "id" && k.Key != "view")
                    {
                        var pv = varFact.CreateVariable(typeof(string));
                        // StringValues.ToString joins repeated keys with commas. For example,
                        // "?tag=a&tag=b" stores "a,b".
                        pv.AsObject = k.Value.ToString();
                        externalVars.Add(k.Key, pv);
                    }
            }

            foreach (var k in Request.RouteValues)
            {
                if (k.Key != null && !string.IsNullOrWhiteSpace(k.Key))
                    if (k.Key != "id" && k.Key != "view" && k.Key != "controller" && k.Key != "action")
                    {
                        var pv = varFact.CreateVariable(typeof(string));
                        pv.AsObject = k.Value.ToString();
                        externalVars.Add(k.Key, pv);
                    }
            }



            //add the original url too
            var rawUrl = Request.GetDisplayUrl();
            var found = false;
            // Searches by name so that a RawURL supplied by the caller wins over the current
            // request's display URL.
            foreach (IExternalVariable ex in externalVars)
            {
                if (ex.Name == "RawURL")
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                var pv = varFact.CreateVariable(typeof(string));
                pv.AsObject = rawUrl;
                externalVars.Add("RawURL", pv);
            }

            return externalVars;
        }

        /// <summary>
        /// For views that are not explicit MVC navigation (except AccessDenied), it checks that the
        /// view model can be created for the id. If so, it redirects to the Angular/Blazor URL
        /// "&lt;part&gt;/&lt;view&gt;/&lt;id&gt;". Otherwise it falls back to the base MVC display.
        /// </summary>
        public override ActionResult Display(string view, string id)
        {
            ActionResult res = null;

            if (Misc.IsThisNotExplicitMVCNav(view, EcoSpace) && view != "AccessDenied")
            {
                (EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).EcoSpace.GetEcoService<IAsyncSupportService>()
                    .PerformTaskAsyncWaitUntilFinished(() =>
                    {
                        var vm = GetOnlineVMClass(view, id);

                        if (vm != null)
                        {
                            string displayurl = Misc.GetAngularOrBlazorUrlPart(EcoSpace) + "/" + view + "/" + id;

                            System.Diagnostics.Debug.Print("Redirect to " + displayurl);
                            (EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).ReserveForSessionUntil = DateTime.Now.AddSeconds(30);
                                //Make sure it cant be reused by others
                            res = new RedirectResult("~/" + displayurl); //Target the blazor
                        }
                    });
            }

            if (res != null)
                return res;

            return base.Display(view, id);
        }

        /// <summary>
        /// Returns null for authenticated users. Anonymous users are sent to Account/Login with the
        /// current URL as the return URL.
        /// </summary>
        protected override ActionResult GetAccessDeniedAction()
        {
            if ((EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).UserIsAuthenticated())
                return null;

            return RedirectToAction("Login", "Account",
                new { returnUrl = Request.GetDisplayUrl() });
        }

        /// <summary>
        /// Override lookup order: a plain EXT_OverridePages view first, then a
        /// ".tagexpander.cshtml" file handled by ViewOverrideLogic. Returns false when neither file
        /// exists, and the caller then uses its dynamic template.
        /// </summary>
        private bool HandlePhysicalFileIfExists(AngularModel am, out ActionResult actionResult)
        {
            actionResult = null;
            //Physical view exist?
            var phname = "~/Views/EXT_OverridePages/" + am.ViewName + ".cshtml";
            var phnamemap = MapPathService.MapPath(phname);
            if (System.IO.File.Exists(phnamemap))
            {
                actionResult = PartialView(phname, am);
                return true;
            }

            //Tag Expander exist?
            phname = "~/Views/EXT_OverridePages/" + am.ViewName + ".tagexpander.cshtml"; 
            phnamemap = MapPathService.MapPath(phname);
            if (System.IO.File.Exists(phnamemap))
            {
                actionResult = ViewOverrideLogic.HandleTagExpanderFile(am.ViewName,phnamemap,am.EcoSpace);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Defaults a missing id to "$null$" and sanitizes the view name. Override files are
        /// checked before the dynamic Angular template is used.
        /// </summary>
        public ActionResult AngularPage(string name, string id)
        {

            if (string.IsNullOrEmpty(id)) id = "$null$";


            var am = new AngularModel();
            am.EcoSpace = EcoSpace;
            am.ViewName = SafeName(name);
            am.RootId = id;
            // The tag lookup uses the raw name, not the sanitized ViewName.
            am.AngularJSComponentRendering = IsAngularJSComponentRendering(name);

            if (HandlePhysicalFileIfExists(am, out var ar))
            {
                return ar;
            }

            return PartialView("AngularPageDynamicTemplate", am);
        }

        /// <summary>
        /// True only when the view model's root tag UseAngularJSComponents equals "true"
        /// (case-insensitive). An unknown view gives false.
        /// </summary>
        private bool IsAngularJSComponentRendering(string name)
        {
            var vmrt = ViewModelDefinitionsInApplication.ViewModelFromName(name, EcoSpace.GetType());
            if (vmrt != null)
            {
                var rootTaggedValues = vmrt.GetRootTaggedValues();

                return string.Equals(rootTaggedValues.TaggedValues.ValueForTag("UseAngularJSComponents", "false"), bool.TrueString, StringComparison.InvariantCultureIgnoreCase);


            }

            return false;
        }

        /// <summary>
        /// Rewrites names only when they contain '{'; each listed character then becomes '_'. For
        /// example, "Foo{x.y}" becomes "Foo_x_y_", while "Foo.Bar" is left unchanged.
        /// </summary>
        private string SafeName(string name)
        {
            if (name != null && name.Contains("{"))
            {
                name = name
                    .Replace("{", "_")
                    .Replace("}", "_")
                    .Replace("(", "_")
                    .Replace(")", "_")
                    .Replace(".", "_")
                    .Replace("'", "_")
                    .Replace("`", "_")
                    .Replace("$", "_")
                    .Replace(" ", "_");
            }

            return name;
        }

        /// <summary>
        /// Uses the debug template only when the third argument is exactly "debug". Any other value
        /// gives the normal AngularPage. Here the id is passed through without the "$null$"
        /// default.
        /// </summary>
        public ActionResult AngularPageDebug(string name, string id, string debug)
        {
            if (debug != "debug") return AngularPage(name, id);

            var am = new AngularModel();
            am.EcoSpace = EcoSpace;
            am.ViewName = SafeName(name);
            am.RootId = id;

            return PartialView("AngularPageDebugTemplate", am);
        }

        /// <summary>
        /// After the override files, isPopUp chooses the popup template over the modal page
        /// template. The id is not defaulted here.
        /// </summary>
        public ActionResult AngularModalPage(string name, string id, bool isPopUp = false)
        {
            var am = new AngularModel();
            am.EcoSpace = EcoSpace;
            am.ViewName = SafeName(name);
            am.RootId = id;
            am.IsPopUp = isPopUp;
            am.GlobalModalOfferOpenStandalone = EcoSpace.GlobalModalOfferOpenStandalone;


            if (HandlePhysicalFileIfExists(am, out var ar))
            {
                return ar;
            }


            if (isPopUp)
            {
                return PartialView("AngularPopupDynamicTemplate", am);
            }

            return PartialView("AngularModalPageDynamicTemplate", am);
        }

        public ActionResult AngularApp()
        {
            var am = new AngularModel();
            am.EcoSpace = EcoSpace;
            return View(am);
        }

        public ActionResult AngularAppUC()
        {
            var am = new AngularModel();
            am.EcoSpace = EcoSpace;
            ViewBag.IsUserControl = true;
            return View("AngularApp", am);
        }


        /// <summary>
        /// Any exception from displaying Index, such as a missing Index view model, is answered
        /// with guidance text instead of an error page.
        /// </summary>
        public ActionResult Index()
        {
            try
            {
                return Display("Index", "$null$");
            }

            catch (Exception ex)
            {
                return Content("Create a viewmodel named Index in your model, it is required. Fast way: Right click Diagram/AutoForms/Create-Refresh-AutoForms " + ex.Message);
            }
        }

        /// <summary>
        /// While startup is unfinished, it serves the startup HTML template, preferring an app
        /// override file, with the base URL and goal URL filled in. Once started, it redirects to
        /// Index.
        /// </summary>
        public ActionResult StartUpView(string redirectUrl)
        {
            if (!IsAppStartedTimeConsumingStartUpWorkDoneSemaphoreDoneAlready())
            {
                var startupTemplatePath = MapPathService.MapPath("Views/Turnkey/StartupViewTemplate.htm");

                if (System.IO.File.Exists(
                    MapPathService.MapPath("Views/EXT_OverridePages/StartupViewTemplate_AppOverride.htm")))
                    startupTemplatePath =
                        MapPathService.MapPath("Views/EXT_OverridePages/StartupViewTemplate_AppOverride.htm");

                // Decodes the goal URL and strips one leading slash when it is longer than two
                // characters. For example, "/Turnkey/Index" becomes "Turnkey/Index", while "/a"
                // stays as it is.
                var unencoded = System.Web.HttpUtility.UrlDecode(redirectUrl) ?? "";
                if (unencoded.Length > 2 && unencoded.StartsWith("/"))
                    unencoded = unencoded.Substring(1, unencoded.Length - 1);
                var startupPage = System.IO.File.ReadAllText(startupTemplatePath)
                    .Replace("###BASEURL###", Common.GetApplicationServerUrl()).Replace("###GOALURL###", EscapeGoalUrlForPage(unencoded));

                return Content(startupPage, "text/html");
            }
            else
            {
                return RedirectToAction("Index");
            }
        }

        /// <summary>
        /// Percent-encodes control characters, DEL, and &lt; &gt; " ' ` \ space { } as uppercase
        /// two-digit hex before the URL is put into the page. Every encoded character is below
        /// 0x80, so two digits are always enough. For example, "a b&lt;" becomes "a%20b%3C".
        /// </summary>
        private static string EscapeGoalUrlForPage(string url)
        {
            var sb = new System.Text.StringBuilder(url.Length);
            foreach (var c in url)
            {
                if (c < 0x20 || c == 0x7f || "<>\"'`\\ {}".IndexOf(c) >= 0)
                    sb.Append('%').Append(((int)c).ToString("X2"));
                else
                    sb.Append(c);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Readiness probe: it waits up to 10 seconds for startup, then answers 200 "App ready" or
        /// 503 "App not ready".
        /// </summary>
        public ActionResult AppReady()
        {
            if (!SlowIfNotStartedAndFalseIfStillNotStarted())
                return StatusCode(503, "App not ready"); //503 tell clients to back off or try later. 

            return StatusCode(200, "App ready");
        }

        /// <summary>
        /// Returns true at once when startup is done. Otherwise it blocks up to 10000 ms and
        /// returns whether startup finished in that time.
        /// </summary>
        private bool SlowIfNotStartedAndFalseIfStillNotStarted()
        {
            if (!IsAppStartedTimeConsumingStartUpWorkDoneSemaphoreDoneAlready())
            {
                if (!HangUntilAppStarted(10000))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// During startup, StartUpView and AppReady go straight through. Any other action is
        /// replaced by a redirect to StartUpView that carries the original path and query. After
        /// startup the callback is not run, so both flags stay false and the normal checks follow.
        /// </summary>
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            var thiswillredirecttostartscreen = false;
            var hurryonforwardnochecks = false;
            HangToAllowForStartAndTriggerStart(
                () =>
                {
                    if ("StartUpView".Equals(filterContext.RouteData.Values["action"]))
                    {
                        hurryonforwardnochecks = true;
                    }
                    else if ("AppReady".Equals(filterContext.RouteData.Values["action"]))
                    {
                        hurryonforwardnochecks = true;
                    }
                    else
                    {
                        filterContext.Result = RedirectToAction("StartUpView",
                            new
                            {
                                redirectUrl = System.Web.HttpUtility.UrlEncode(filterContext.HttpContext.Request?.Path.Value +
                                                                              filterContext.HttpContext.Request?.QueryString.Value)
                            });
                        thiswillredirecttostartscreen = true;
                    }
                });

            // In both cases base.OnActionExecuting is skipped, so no eco space is ensured for
            // these requests.
            if (thiswillredirecttostartscreen || hurryonforwardnochecks)
            {
            }
            else
            {

                // Header-based authentication is tried only when the last identity on the user is
                // not authenticated.
                if (!User.Identities.Last().IsAuthenticated)
                {
                    HeaderBasedAuthentication.Check(filterContext);
                }

                // If startup still has not finished after waiting, it returns without calling
                // base.OnActionExecuting.
                if (!SlowIfNotStartedAndFalseIfStillNotStarted())
                {
                    return;
                }


                try
                {
                    base.OnActionExecuting(filterContext);
                }
                catch (Exception e)
                {
                    // A "Not able to start" failure resets the started flag and retries the base
                    // setup once. A second failure, or any other exception, propagates.
                    if (e.Message.StartsWith("Not able to start"))
                    {
                        IsAppStartedTimeConsumingStartUpWorkDoneSemaphoreResetBackToNotStarted();
                        base.OnActionExecuting(filterContext);
                    }
                    else throw;
                }
            }
        }



        /// <summary>
        /// Does nothing once startup is done. Otherwise the caller that finds no worker queued
        /// starts a background loop, and every caller then runs thenExecute and pauses 100 ms.
        /// </summary>
        private void HangToAllowForStartAndTriggerStart(Action thenExecute)
        {
            if (!IsAppStartedTimeConsumingStartUpWorkDoneSemaphoreDoneAlready())
            {
                // MinValue means no startup worker is queued right now.
                if (_TimeConsumingStartUpWorkStarted == DateTime.MinValue)
                {
                    _TimeConsumingStartUpWorkStarted = DateTime.UtcNow;

                    // The expansion handler must be attached before the borrow below makes the
                    // model active.
                    CallThisEarlyInTheAppToMakeSureTheEventsNeededForCodeDressAreSet();

                    // The loop keeps borrowing and returning an eco space until the semaphore
                    // reports done. A failed borrow sleeps 1 second before the next try.
                    System.Threading.ThreadPool.QueueUserWorkItem(state =>
                    {
                        //start of thread
                        while (!IsAppStartedTimeConsumingStartUpWorkDoneSemaphoreDoneAlready())
                        {
                            var exception = false;
                            try
                            {
                                //this should trigger start up
                                var s = EcoSpaceProvider.BorrowEcoSpace(GetEcoSpaceRequestInfo());
                                EcoSpaceProvider.ReturnEcoSpace(s);

                                exception = false;
                            }
                            catch (Exception)
                            {
                                exception = true;
                                Thread.Sleep(1000);
                            }
                            finally
                            {
                                if (exception == false)
                                {
                                    // Resetting the start time lets a later request queue a new
                                    // worker if the semaphore is set back to not started, as
                                    // OnActionExecuting does.
                                    _TimeConsumingStartUpWorkStarted = DateTime.MinValue;
                                    HangUntilAppStartedNotifyThatWeAreNowStarted();
                                }
                            }
                        }
                        //end of thread
                    });
                }

                if (thenExecute != null) thenExecute();
                // The short pause slows repeated requests while startup is in progress.
                Thread.Sleep(100);
            }
        }



        /// <summary>
        /// A null eco space gives "". When the model has SysSingleton and a SysUser with a default
        /// string representation, it returns the OCL current user's representation, or "" when
        /// there is none. If that lookup throws, or the classes are absent, it falls back to the
        /// identity name, and finally to "".
        /// </summary>
        public static string GetUserPresentation(DefaultEcoSpace es, IPrincipal user)
        {
            if (es == null) return "";

            // The class lookup runs only when the type system's checksum differs from the cached
            // one, so a model change triggers a fresh check.
            if (!(es.TypeSystem.CheckSum == _InitiatedChecksum))
            {
                _InitiatedChecksum = es.TypeSystem.CheckSum;

                var sysSingletonClass = es.GetTypeSystemService().TypeSystem.GetClassifierByName("SysSingleton") as Eco.UmlRt.IClass;
                var sysUserClass = es.GetTypeSystemService().TypeSystem.GetClassifierByName("SysUser") as Eco.UmlRt.IClass;
                if (sysSingletonClass != null && sysUserClass != null)
                {
                    if (!string.IsNullOrEmpty(sysUserClass.DefaultStringRepresentation))
                    {
                        _botherToTryAndGetUserAsDefaultStringRep = true;
                    }
                }
            }

            if (_botherToTryAndGetUserAsDefaultStringRep)
            {
                try
                {
                    var selectedUser = es.GetOclService().Evaluate("SysSingleton.oclsingleton.CurrentUser") as IObject;
                    // A null current user returns "" right away instead of falling back to the
                    // identity name.
                    if (selectedUser.IsNull()) return "";
                    return selectedUser.DefaultStringRepresentation;
                }
                catch
                {
                }
            }

            if (user != null && user.Identity != null) return user.Identity.Name;

            return "";
        }
    }
}
