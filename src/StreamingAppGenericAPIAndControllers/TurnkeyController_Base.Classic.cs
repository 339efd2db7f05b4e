/*
 * Serves as the shared controller for Angular and server-rendered MVC clients. It routes display
 * requests, builds XML menu and view metadata, and maps errors to either a redirect or a status. A
 * static constructor subscribes a handler to the new-model first-use event; that handler extracts
 * or mirrors AssetsTK files into the site, then records the result in a log file and in shared
 * runtime information. On each request, OnAuthentication starts a background warm-up the first
 * time. AfterEcoSpaceEnsured then installs the current user and runs the one-shot
 * GlobalStaticInitOnce action. Query-string parameters become EcoSpace variables, which DWV,
 * DisplayWithVariables and CatchAll404 use to pick the view and root id or store in session state.
 */
namespace StreamingAppGenericAPIAndControllers {
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Web;
	using System.Web.Mvc;
	using System.Web.Mvc.Filters;
	using System.Xml.Linq;
	using System.IO;
	using System.Security.Principal;
	using Eco.MVC;
	using Eco.Services;
	using Eco.ObjectRepresentation;
	using EcoSpaceGenericx;
	using Eco.Actions.Runtime;
	using Eco.Handles;
	using Eco.AutoForm.Runtime;
	using Eco.ViewModel.Runtime;
	using Microsoft.AspNet.Identity;
	using TurnKeyEcoSpaceWithModelFromServer;

	/// <summary>
	/// This is the global framework controller and provides common 
	/// functionality for Angular and MVC clients, as well as allowing a potential migration
	/// between them without needing base code to change.
	/// </summary>

	public class TurnkeyController_Base : ModelDrivenControllerBase<DefaultEcoSpace>
	{
		public const string ControllerName = "Turnkey";

		/// <summary>
		/// Null until the first-use handler has been subscribed; it then holds the local time of
		/// subscription and is the guard that stops the handler from being added twice.
		/// </summary>
		private static DateTime? _OnNewModelIsUsedForFirstTimeEventInitiated = null;
		/// <summary>
		/// Collects every message passed to Logg and is never reset, so the published expansion
		/// info carries the whole history of the first-use handler.
		/// </summary>
		private static string _logModelOnFirstUser;
		/// <summary>
		/// Runs the subscription once per process before any controller member is used, so the
		/// handler is attached before the first-use event can fire.
		/// </summary>
		static TurnkeyController_Base()
		{
			CallThisEarlyInTheAppToMakeSureTheEventsNeededForCodeDressAreSet();
		}


		/// <summary>
		/// DateTime.MinValue means no warm-up loop is running; HangToAllowForStartAndTriggerStart
		/// sets it to the UTC start time and the loop resets it after a successful borrow.
		/// </summary>
		private static DateTime _TimeConsumingStartUpWorkStarted = DateTime.MinValue;

		/// <summary>
		/// Returns true only when the URL is not a static asset, does not already contain the
		/// redirect path, the error text lacks 'not able to start', and a RedirectView view model
		/// exists; otherwise suggestedRedirectOrInfo carries an explanation. A missing status
		/// becomes 500, e.g. a null status with URL '/app/site.css' yields false, status 500 and an
		/// empty message.
		/// </summary>
		public static bool CommonAnswerOn500And400ErrorsRedirectWhenTrue(int? statuscodeToReturn, string codeOrErrorAsString, string urlThatCausedProblem, out string suggestedRedirectOrInfo, out int suggestedstatus)
		{

			if (!statuscodeToReturn.HasValue)
				statuscodeToReturn = 500;

			bool ret;
			string redirectPath = "DWV/RedirectView";
			string extension = Path.GetExtension(urlThatCausedProblem).ToLower();
			suggestedstatus = statuscodeToReturn.Value;
			try
			{
				// Scripts, styles, source maps and images never redirect, so a missing asset gets
				// a plain error status instead of an HTML page.
				if (
					extension == ".map" ||
					extension == ".js" ||
					extension == ".css" ||
					extension == ".scss" ||
					extension == ".png" ||
					extension == ".jpg" ||
					extension == ".gif")
				{
					ret = false;
					suggestedRedirectOrInfo = "";
				}
				else if (urlThatCausedProblem.Contains(redirectPath))
				{
					// A URL already holding DWV/RedirectView means the error page itself failed;
					// redirecting again would loop.
					suggestedRedirectOrInfo = "Not first redirection, problem URL contains " + redirectPath;
					ret = false;
				}
				else
				{
					// Start-up errors are returned without redirect, and this early return skips
					// the summary logging at the end.
					if (codeOrErrorAsString != null && codeOrErrorAsString.ToLower().Contains("not able to start"))
					{
						AppCompleteGenericCommon.Common.CentralLogging("AppError for path " + urlThatCausedProblem + ". Will just have to wait: " + codeOrErrorAsString + ".");
						suggestedRedirectOrInfo = codeOrErrorAsString;
						return false;
					}

					// The lookup uses RunningModelEcoSpace_A0 rather than the controller's
					// EcoSpace type.
					bool ViewModelDefinitionsInMode = Eco.ViewModel.Runtime.ViewModelDefinitionsInApplication.HasViewModel("RedirectView", typeof(EcoSpaceGenericx.RunningModelEcoSpace_A0));
					if (ViewModelDefinitionsInMode)
					{
						// Both values are URL-encoded, e.g. code '404' and URL '/a b' give
						// '~/DWV/RedirectView/$null$?ErrorCode=404&RawURL=%2Fa+b'; CatchAll404
						// later reads RawURL back as a variable.
						suggestedRedirectOrInfo = "~/" + redirectPath + "/$null$?ErrorCode=" + System.Net.WebUtility.UrlEncode(codeOrErrorAsString) + "&RawURL=" + System.Net.WebUtility.UrlEncode(urlThatCausedProblem);
						ret = true;
					}
					else
					{
						suggestedRedirectOrInfo = codeOrErrorAsString + " To get control on what shows add a RedirectView viewModel";
						ret = false;
					}
				}
			}
			catch (Exception e)
			{
				// Any exception while checking for the view model ends in no redirect, so the
				// error path does not fail in turn.
				suggestedRedirectOrInfo = "Could not even produce an error redirect. " + codeOrErrorAsString + " Exception while trying to show error:" + e.Message;
				ret = false;
			}

			if (ret)
				AppCompleteGenericCommon.Common.CentralLogging(String.Format("AppError for path {0}. Redirecting to {1} with code/status {2}.", urlThatCausedProblem, suggestedRedirectOrInfo, suggestedstatus));
			else
				AppCompleteGenericCommon.Common.CentralLogging(String.Format("AppError for path {0}. No redirection. {1} with code/status {2}.", urlThatCausedProblem, suggestedRedirectOrInfo, suggestedstatus));


			return ret;
		}

		/// <summary>
		/// Produces the status text published to runtime information: a fixed 'No Init' text before
		/// subscription, otherwise the subscription time followed by everything Logg has gathered.
		/// </summary>
		private static string GetCodeDressExpansionInfo()
		{
			string res = "No Init, No OnNewModelIsUsedForFirstTime";
			if(_OnNewModelIsUsedForFirstTimeEventInitiated.HasValue)
			{
				// The HH format is a 24-hour clock, so morning and evening times differ.
				res = "Init done "+ _OnNewModelIsUsedForFirstTimeEventInitiated.Value.ToString("yyMMdd HH:mm")+"\r\n" + _logModelOnFirstUser;
			}
			return res;
		}
		public static void CallThisEarlyInTheAppToMakeSureTheEventsNeededForCodeDressAreSet()
		{
			// Both the static constructor and the warm-up path call this; once the timestamp is
			// set, later calls do nothing.
			if (!_OnNewModelIsUsedForFirstTimeEventInitiated.HasValue)
			{
				_OnNewModelIsUsedForFirstTimeEventInitiated = DateTime.Now;
				EcoSpaceGenericx.RunningModelEcoSpaceBase.OnNewModelIsUsedForFirstTime += TurnkeyController_Base_OnNewModelIsUsedForFirstTime;
				// Publishing here already shows 'Init done' before the event has fired; the
				// handler republishes when it finishes.
				StreamingApp.AllStreamingAppRuntimeInformation.CodeDressExpansionInfo = GetCodeDressExpansionInfo();
			}
		}
        public TurnkeyController_Base()
		{
			// Every controller instance uses the same creator singleton as its EcoSpace provider.
			this.EcoSpaceProvider = TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.Singleton;
		}

		/// <summary>
		/// Sends the text to central logging and also appends it to the static log, which
		/// GetCodeDressExpansionInfo folds into the published info.
		/// </summary>
		private static void Logg(string s)
        {
			_logModelOnFirstUser += s;
			AppCompleteGenericCommon.Common.CentralLogging(s);

        }
		/// <summary>
		/// In designer mode nothing is expanded. When a designer prototype path is in effect, model
		/// assemblies, and optionally the AssetsTK folder, are mirrored from disk; otherwise the
		/// zipped model in e.Modlrfile is extracted. The step string tracks progress for the
		/// failure message, and the finally block republishes the status even after an error.
		/// </summary>
		private static void TurnkeyController_Base_OnNewModelIsUsedForFirstTime(object sender, OnNewModelIsUsedForFirstTimeArgs e)
		{
			Logg("Enter " + DateTime.Now.ToString("yyMMdd HH:mm")+"\r\n");

			try
			{
				string step = "1";
				try
				{
					string extractLog;
					if (RunningModelEcoSpaceBase.DESIGNERMODE)
					{
						//in DESIGNERMODE you are making this file - do not expand your OWN file
					}
					else
					if (TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPathInEffect)
					{
						// The AssetsTK folder sits beside the model file with its extension
						// replaced, e.g. 'C:\m\App.modlr' gives 'C:\m\App_AssetsTK'.
						var ext = Path.GetExtension(TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath);
						var assetstkpath = TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath.Replace(ext, "_AssetsTK");
						// The base path is kept because model assemblies go under the model's own
						// AssetsTK folder even when ExternalAssetsTK changes where assets are
						// copied from.
						var baseassetstkpath = assetstkpath;
						if (!String.IsNullOrEmpty(TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.ExternalAssetsTK))
							assetstkpath = TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.ExternalAssetsTK;

						List<string> logstuff;
						// Candidate build folders are probed in order: bin\debug two levels up,
						// one level up, then bin\debug\netstandard2.0 and bin\debug beside the
						// model file; each later one is tried only if the earlier one is missing.
						string folderInBin = Path.GetDirectoryName(TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath) + Path.DirectorySeparatorChar + ".." +
							Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar +
							"debug";


						if (!Directory.Exists(folderInBin))
						{
							folderInBin = Path.GetDirectoryName(TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath) + Path.DirectorySeparatorChar + ".." +
								Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar +
								"debug";
						}
						
						if (!Directory.Exists(folderInBin))
						{
							folderInBin = Path.GetDirectoryName(TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath) + Path.DirectorySeparatorChar +  
								 "bin" + Path.DirectorySeparatorChar +
								"debug" + Path.DirectorySeparatorChar+ "netstandard2.0";
						}
						if (!Directory.Exists(folderInBin))
						{
							folderInBin = Path.GetDirectoryName(TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.PrototypeWithMDrivenDesignerInPath) + Path.DirectorySeparatorChar +
								 "bin" + Path.DirectorySeparatorChar +
								"debug";
						}


						// If none of the candidate folders exists, assembly mirroring is skipped
						// without a message.
						if (Directory.Exists(folderInBin))
						{
							AppCompleteGenericCommon.Common.MirrorFilesFrom(folderInBin, baseassetstkpath + Path.DirectorySeparatorChar + "ModelCodeAssemblies", out logstuff);
						}
						if (TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.CopyAssetsTKOnStart)
						{
							var expansionDataDirectory = Eco.MVC.MapPathService.GetDataDirectory();
							TurnkeySettingFromFile.CleanTurnkeySiteFromAllExtras(expansionDataDirectory);
							// Assets land in the parent folder of the data directory, the same
							// target the zip branch mirrors into.
							AppCompleteGenericCommon.Common.MirrorFilesFrom(assetstkpath, expansionDataDirectory +
								Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar, out logstuff);

							// The source and target folders are stored on ModlrRunStuff for other
							// code to read.
							Eco.Modlr.ModelEditor.Logic.ModlrRunStuff.AssetsTK_UsedFromFolder = assetstkpath;
							Eco.Modlr.ModelEditor.Logic.ModlrRunStuff.AssetsTK_UsedToFolder = expansionDataDirectory + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar;
						}
					}
					else
					{
						// The .dummy name serves as a path stem: FileExtractModlrTemp derives the
						// extracted '_AssetsTK' folder from it.
						string expansionFile = Eco.MVC.MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "ExtractForExpansionInSite.dummy";
						Logg("Expanding to " + expansionFile+"\r\n");
						string expansionFile_temp;
						step = "002";
						expansionFile_temp = Eco.MVC.MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "modlr_asfile.zip";
						try
						{
							step = "003";
							FileExtractModlrTemp(e, expansionFile, expansionFile_temp);
							step = "004";
						}
						catch (Exception ecc)
						{
							// Any failure triggers a single retry with '_Alt' file names; a second
							// failure propagates to the outer catch with the step showing how far
							// it got.
							Logg(ecc.Message + "\r\n");
							step = "005";
							expansionFile = Eco.MVC.MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "ExtractForExpansionInSite_Alt.dummy";
							Logg("Expanding to " + expansionFile + "\r\n");
							step = "006";
							expansionFile_temp = Eco.MVC.MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "modlr_asfile_Alt.zip";
							step = "007";
							FileExtractModlrTemp(e, expansionFile, expansionFile_temp);
							step = "008";

						}
					}
					// Whichever branch ran, the full app slot's AssetsTK path is set to the parent
					// of the data directory, and the log file is rewritten with the time.
					AppSlotSettings FullAppSlotSettings = EcoSpaceGenericx.AppSlotSettings.GetAppSlotSettings(MDriven.MDrivenServer.DatabaseIdentity.FullAppSlot);
					FullAppSlotSettings.AssetsTKPath = Eco.MVC.MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "..";
					extractLog = "Expanded AssetsTK Time: " + DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString();

					DoExtractionLog(extractLog);

					RunningModelEcoSpaceBase.AccountOverride_InitDoneForThisModel = false;
				}
				catch (Exception ex2)
				{
					// The step is appended straight after the colon, e.g. step '003' gives
					// 'Problem expanding AssetsTK:003' followed by the exception message.
					var s = "Problem expanding AssetsTK:" + step + ex2.Message + Environment.NewLine + "Time: " + DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString();
					Logg(s + "\r\n");
					DoExtractionLog(s);

				}
			}
			finally
			{
				StreamingApp.AllStreamingAppRuntimeInformation.CodeDressExpansionInfo = GetCodeDressExpansionInfo();
			}
			
		}

		/// <summary>
		/// ChecksumByteArray_Read yields two values against AssetsTKChecksum.xml; if they are
		/// equal, mirroring is skipped and only logged. Otherwise the zip is extracted and mirrored
		/// into the site, and the value held in assets is written back to the checksum file.
		/// </summary>
		private static void FileExtractModlrTemp(OnNewModelIsUsedForFirstTimeArgs e, string filepathname, string filename_temp)
		{
			var assetsTK_ChecksumFile = Eco.MVC.MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar + "AssetsTKChecksum.xml";
			string assets;
			string calculatedChecksum;
			AppCompleteGenericCommon.Common.ChecksumByteArray_Read(
				ref e.Modlrfile, out assets, out calculatedChecksum, assetsTK_ChecksumFile);
			if (assets != calculatedChecksum)
			{
				using (var sfile = Eco.Runtime.Zip.ZipFile.Read(e.Modlrfile))
				{
					string modelfile;
					var dataDirectory = Eco.MVC.MapPathService.GetDataDirectory();

					Modlr.Logic.ModlrFileHandler.ExtractTKAssetsFromZip(sfile, filepathname, dataDirectory + Path.DirectorySeparatorChar, out modelfile,"");
					// E.g. '...\ExtractForExpansionInSite.dummy' becomes
					// '...\ExtractForExpansionInSite_AssetsTK'.
					var extractedFolder = filepathname.Replace(".dummy", "_AssetsTK");
					Logg("Starting Turnkey Mirroring\r\n");
					// A CleanAll.txt marker in the extracted assets triggers a full clean of the
					// site, and it is deleted before mirroring so it is not copied into the site.
					if (File.Exists(extractedFolder + Path.DirectorySeparatorChar + "CleanAll.txt"))
					{
						AppCompleteGenericCommon.Common.CentralLogging("Found " + extractedFolder + Path.DirectorySeparatorChar + "CleanAll.txt will try clean all assets");
						TurnkeySettingFromFile.CleanTurnkeySiteFromAllExtras(dataDirectory);
						File.Delete(extractedFolder + Path.DirectorySeparatorChar + "CleanAll.txt");
						AppCompleteGenericCommon.Common.CentralLogging("Clean all assets done");
					}
					List<string> logging;
					AppCompleteGenericCommon.Common.MirrorFilesFrom(extractedFolder, dataDirectory + Path.DirectorySeparatorChar + ".." + Path.DirectorySeparatorChar, out logging);
					foreach(var ss in logging)
                    {
						Logg(ss+"\r\n");
					}
					Logg("Done Turnkey Mirroring\r\n");
					// The checksum is written only after mirroring completes; if anything throws
					// earlier, the file keeps its old value and the next start extracts again.
					AppCompleteGenericCommon.Common.ChecksumByteArray_Write(assets, assetsTK_ChecksumFile);
				}
			}
			else
			{
				AppCompleteGenericCommon.Common.CentralLogging("SKIPPED Turnkey Mirroring -Due to checksum equality of AssetsTK zip " + assets);
			}
		}

		/// <summary>
		/// The log file holds only the latest message rather than a history, and the same text is
		/// pushed into runtime information.
		/// </summary>
		private static void DoExtractionLog(string log)
		{
			string fileExtractionLog =
				Eco.MVC.MapPathService.GetDataDirectory() + Path.DirectorySeparatorChar +
				@"ExtractForExpansionInSite.log";
			if (File.Exists(fileExtractionLog))
				File.Delete(fileExtractionLog);
			File.WriteAllText(fileExtractionLog, log);
			StreamingApp.AllStreamingAppRuntimeInformation.UpdateLatestAssetsTkExtractionLog(log);
		}

		/// <summary>
		/// The database id is always 'A0'. If reading the session id or the user name throws, the
		/// exception is swallowed and 'unknown' stays, which covers callers such as the thread-pool
		/// warm-up outside normal request handling.
		/// </summary>
		protected override EcoSpaceRequestInfo GetEcoSpaceRequestInfo()
		{
			string mySessionId = "unknown";
			string myUserId = "unknown";
			try
			{
				mySessionId = SessionID;
				myUserId = this.User.Identity.Name;
			}
			catch
			{ }
			return new TurnKeyEcoSpaceRequestInfo()
			{
				databaseID = "A0",
				UserName = myUserId,
				SessionID = mySessionId,
				RemoteIP = RemoteIPDetails
			};
		}

		protected override void AfterEcoSpaceEnsured()
		{
			string sessionId = "";
			ViewBag.Version = TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.BuildDate();
			ViewBag.MicroLayout = false;
			if(this.Session!=null)
            {
				 sessionId = this.Session.SessionID;
				// The session value is used only when it really is a bool; anything else leaves
				// MicroLayout false.
				if (Session["MDrivenDesignerBuiltIn"] is bool)
				{
					ViewBag.MicroLayout = (bool)Session["MDrivenDesignerBuiltIn"];

				}

			}
			base.AfterEcoSpaceEnsured();

			// Unauthenticated requests still install a user with a null name, so the session id is
			// passed either way.
			if (User != null && User.Identity != null && User.Identity.IsAuthenticated)
			{
				(EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).InstallCurrentUser(User.Identity.Name, sessionId);
			}
			else { (EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).InstallCurrentUser(null, sessionId); }

			// The static action runs once, against the first EcoSpace made ready, and is then
			// cleared; the lock keeps concurrent first requests from both running it.
			lock (_globalStaticInitOnceLock)
			if (GlobalStaticInitOnce != null)
			{
				GlobalStaticInitOnce((EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).EcoSpace);
				GlobalStaticInitOnce = null;
			}

		}

		
		/// <summary>
		/// Set from outside to run setup code against the first EcoSpace to reach
		/// AfterEcoSpaceEnsured; it is cleared after the call, so assigning it again runs it on a
		/// later request.
		/// </summary>
		public static Action<Eco.ObjectRepresentation.IEcoServiceProvider> GlobalStaticInitOnce
		{
			get;
			set;
		}
		private static readonly object _globalStaticInitOnceLock = new object();

		protected override void InitiateViewModelsByReadingModelAssembly()
		{
			//Implement this method to do something like read resources if you need it
		}

		protected override void OnActionAboutToBeExecuted(string viewName, VMClass onlineVMClass, AbstractActionRuntime action)
		{
		}


		public ActionResult ViewMeta(string view)
		{
			// Returns '<root/>' when no view model has that name.
			var item = GetMetaInfoFor(view);

			return Content(item, @"text/xml");
		}

		public ActionResult GlobalActionsMeta(string targetgroup)
		{
			var item = GetActionsMetaInfoFor(targetgroup);
			return Content(item, @"text/xml");
		}

		// this is essentially the same as the GlobalActionsMeta except no targetgroup parameter
		public ActionResult GlobalActionsMeta2()
		{
			var item = GetGlobalActionsMetaInfo();
			return Content(item, @"text/xml");
		}

		/// <summary>
		/// The Timedout view model is shown through Display only if it exists and its MVC tag
		/// equals 'true' in any case; otherwise the plain Timedout MVC view is returned.
		/// </summary>
		public ActionResult Timedout()
		{
			var timedoutViewModel = ViewModelDefinitionsInApplication.ViewModelFromName("Timedout", EcoSpace.GetType());
			// With no view model, the null-conditional gives null, which does not equal 'True', so
			// isMvc is false.
			var isMvc = string.Equals(timedoutViewModel?.GetRootTaggedValues().TaggedValues.ValueForTag("MVC", "false"), bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
			if (timedoutViewModel != null && isMvc)
			{
				return Display("Timedout", "$null$");
			}
			else
			{
				return View("Timedout");
			}
		}

		public ActionResult Development(string view)
		{
			return View("DevelopmentView", GetDevelopmentInfoFor(view));
		}

		public ActionResult DevelopmentViewModelChosen(string ViewModelPicker)
		{
 			return View("DevelopmentView", GetDevelopmentInfoFor(ViewModelPicker));
		}

		private string GetGlobalActionsMetaInfo()
		{
			// Data is read only after HangUntilAppStarted(15000) returns, then a mainmenu element
			// gets the app name, debug flag, timeout and the EcoSpace's Global* settings as
			// attributes.
			HangUntilAppStarted(15000);


			var es = EcoSpace;

			var acts = ViewModelDefinitionsInApplication.GetActionsRuntime(EcoSpace.GetType());
			// The string is parsed as XML, so the app name is escaped, e.g. 'A&B' becomes
			// 'A&amp;B' and Parse succeeds.
			string root = string.Format(@" appname='{0}' showdebuginfo='{1}' timeoutminutes='{2}' ",
				System.Security.SecurityElement.Escape(TurnkeySettingFromFile.TurnKeySetting_ApplicationName),
				TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfo,
				TurnkeySettingFromFile.TurnKeySetting_TurnkeyTimeoutMinutes);
			XDocument doc = XDocument.Parse(@"<mainmenu " + root + @" />");
			doc.Root.Add(new XAttribute("GlobalBlazorClient", es.GlobalBlazorClient));
			doc.Root.Add(new XAttribute("GlobalCenteredPopUp", es.GlobalCenteredPopUp));
			doc.Root.Add(new XAttribute("GlobalHideActionOnDisable", es.GlobalHideActionOnDisable));
			doc.Root.Add(new XAttribute("GlobalReadOnlyMode", es.GlobalReadOnlyMode));
			doc.Root.Add(new XAttribute("GlobalToolbarMode", es.GlobalToolbarMode));
			doc.Root.Add(new XAttribute("GlobalBlazorClientComponentOverride", es.GlobalBlazorClientComponentOverride));
			doc.Root.Add(new XAttribute("GlobalNavigateOnDoubleClickWithoutMenu", es.GlobalNavigateOnDoubleClickWithoutMenu));
			doc.Root.Add(new XAttribute("GlobalReadOnlyModeUseSaveAndLock", es.GlobalReadOnlyModeUseSaveAndLock));
			doc.Root.Add(new XAttribute("GlobalModalOfferOpenStandalone", es.GlobalModalOfferOpenStandalone));
			doc.Root.Add(new XAttribute("TurnkeyTimeoutMinutes", TurnkeySettingFromFile.TurnKeySetting_TurnkeyTimeoutMinutes));

			if (acts != null)
			{
				// Only global actions that name a view model to bring up enter the menu, sorted
				// with AbstractActionRuntime.CompareAA.
				var actionRuntimes = acts.GlobalActions.Where(aa => !string.IsNullOrEmpty(aa.BringUpViewModel_RuntimeName)).OrderBy(AbstractActionRuntime.CompareAA).ToList<AbstractActionRuntime>();

				var r = new BootstrapMenuRenderer();
				var rendered = r.CreateMenuAndExpandMenuGroups(EcoSpace, actionRuntimes);
				r.RenderMenuListAsGlobalMenuXml(rendered, doc.Root, EcoSpace);
			}

			return doc.ToString();
		}

		/// <summary>
		/// Every menu group is listed, but an action appears only if VisibleDueToAccessGroups
		/// accepts the group set, which holds just targetgroup, or nothing when none was given.
		/// Without an actions runtime the result is '&lt;root/&gt;'.
		/// </summary>
		private string GetActionsMetaInfoFor(string targetgroup)
		{
			var acts = ViewModelDefinitionsInApplication.GetActionsRuntime(EcoSpace.GetType());
			if (acts != null)
			{
				HashSet<string> accessGroupsOfCurrentUser = new HashSet<string>();

				if (!String.IsNullOrEmpty(targetgroup))
					accessGroupsOfCurrentUser.Add(targetgroup);

				XDocument doc = XDocument.Parse(@"<root><menugroups/><actions/></root>");
				var actionsElement = doc.Root.Element("actions");
				var menuGroupsElement = doc.Root.Element("menugroups");

				foreach (var item in acts.MenuGroups)
				{
					var me = new XElement("menugroup");
					me.SetAttributeValue("Name", item.Value.GetNameWithTranslation(EcoSpace));
					me.SetAttributeValue("Sortkey", item.Value.SortKey);
					menuGroupsElement.Add(me);
				}


				foreach (var action in acts.GlobalActions)
				{
					if (action.VisibleDueToAccessGroups(EcoSpace, accessGroupsOfCurrentUser))
					{
						var me = new XElement("action");
						me.SetAttributeValue("MenuGroup", action.GetSubMenuGroupWithTranslation(EcoSpace));
						me.SetAttributeValue("MenuGroupSortKey", action.SubMenuGroupSortKey);
						me.SetAttributeValue("DividerGroupTag", action.DividerGroupTag);
						me.SetAttributeValue("DividerGroupTagSortKey", action.DividerGroupTagSortKey);
						me.SetAttributeValue("Name", action.UniqifiedName);
						me.SetAttributeValue("Presentation", action.GetPresentationWithTranslation(EcoSpace));
						me.SetAttributeValue("BringUpViewModel", action.BringUpViewModel_RuntimeName);
						me.SetAttributeValue("ExecuteFrameworkRuntimeAction", action.ExecuteFrameworkRuntimeAction);
						actionsElement.Add(me);
					}
				}
				return doc.ToString(SaveOptions.None);
			}
			return "<root/>";
		}
		private string GetMetaInfoFor(string view)
		{
			if (ViewModelDefinitionsInApplication.HasViewModel(view, EcoSpace.GetType()))
			{
				var vmodelDef = ViewModelDefinitionsInApplication.ViewModelFromName(view, EcoSpace.GetType());
				// The creator serves as both visitor arguments of Iterate and then supplies the
				// XML for the whole view model.
				var vmodel = new MetaDataUICreator(vmodelDef);
				vmodelDef.Iterate(vmodel, vmodel, "", EcoSpace.GetType(), EcoSpace, null, EcoSpace, false);
				return vmodel.GetAsXml().ToString(SaveOptions.None);
			}
			return "<root/>";
		}
		private DevelopmentInfoModel GetDevelopmentInfoFor(string view)
		{
			this.EnsureEcoSpace(null);
			var model = new DevelopmentInfoModel();
			model.Name = "<none selected>";
			model.EcoSpace = EcoSpace;
			if (!string.IsNullOrEmpty(view))
			{
				model.Name = view;
				var viewmodels = ViewModelHelper.CreateFromViewModel(view, EcoSpace, null, false);
				model.Content = viewmodels.VMClassDescriptor;
			}
			model.SelectedViewModel = view;
			model.AvailableViewModels = ViewModelDefinitionsInApplication.ViewModels(EcoSpace.GetType());
			return model;
		}


		/// <summary>
		/// An empty id becomes '$null$', the same placeholder DWV uses when no object is found.
		/// </summary>
		public ActionResult DisplayWithVariables(string view, string id)
        {
			var variables = FindAdditionalRequestParamsAndTreatAsVars();
			if (string.IsNullOrEmpty(id)) id = "$null$";
			SaveVariablesToSessionState(view, id, variables);
			return Display(view, id);
		}

		public ActionResult CatchAll404()
        {
			// FindAdditionalRequestParamsAndTreatAsVars always adds RawURL, taken from a RawURL
			// query parameter if present or else the request's raw URL, so the count check always
			// passes.
			var variables = FindAdditionalRequestParamsAndTreatAsVars();
			string redirect;
			int status;
			string rawurl = "";
			if (variables.Count > 0)
			{
				var v = variables["RawURL"];
				if (v != null && v.Element != null && v.Element.AsObject is string)
					rawurl = v.Element.GetValue<string>();
			}
			if (CommonAnswerOn500And400ErrorsRedirectWhenTrue(404, "404", rawurl, out redirect, out status))
			{
				return Redirect(redirect);
			}
			else
			{
				// When not redirecting, the explanation text becomes the status description.
				return new HttpStatusCodeResult(status, redirect);
			}
		}

		/// <summary>
		/// With a view in the route this behaves like DisplayWithVariables; otherwise the view
		/// comes from query parameter 'v' and the root id from 'i'.
		/// </summary>
		public virtual ActionResult DWV(string view = "", string id = "")
		{
			// Dummy controller used for defining query params while avoiding the webserver to cache the result
			// In the future perhaps other params in addition to v and i - but then exact match needs to be fixed to avoid endless recursion
			if (!String.IsNullOrEmpty(view))
				return DisplayWithVariables(view, id);

			var variables = FindAdditionalRequestParamsAndTreatAsVars();
			var viewvar = variables["v"];
			var idvar = variables["i"];
			if (viewvar != null && viewvar.Element.AsObject != null)
			{
				string viewname = viewvar.Element.AsObject.ToString();
				string rootid = "$null$";
				if (idvar != null && idvar.Element.AsObject != null)
				{
					rootid = idvar.Element.AsObject.ToString();
					// External ids may be mangled
					EcoServiceHelper.GetAsyncSupportService(EcoSpace).PerformTaskAsyncWaitUntilFinished(() =>
					{	// The object may be deleted
						var o = EcoSpace.ExternalIds.ObjectForId(rootid);
						if (o != null) {
							// We force the object to live up when viewing viewModel (AFAIK) hence yet another lookup
							rootid = o.ExternalId();
						}
						else rootid = "$null$";
					});
				}
				SaveVariablesToSessionState(viewname, rootid, variables);
				return Display(viewname, rootid);
			}
			// Typically in older browsers or robots/crawlers
			return new EmptyResult();
		}

		/// <summary>
		/// Each query key except 'id' and 'view' becomes a string variable; a value-only parameter
		/// such as '?flag' has a null key and is skipped. A key repeated in the query arrives once,
		/// with Get joining its values by commas. If the list already holds the name, 'x' is
		/// appended until it is free, e.g. 'a' becomes 'ax'.
		/// </summary>
		protected IModifiableVariableList FindAdditionalRequestParamsAndTreatAsVars()
		{
			IVariableFactoryService factory = EcoServiceHelper.GetVariableFactoryService(EcoSpace);
			IModifiableVariableList variables = factory.CreateVariableList();
			foreach (string name in Request.QueryString)
			{
				string attribname = name;
				if (!string.IsNullOrWhiteSpace(attribname) && attribname != "id" && attribname != "view")
				{
					IElement variable = factory.CreateVariable(typeof(string));
					variable.AsObject = Request.QueryString.Get(attribname);
					// Make it "safe" to add
					while (variables[attribname] != null) attribname = attribname + "x";
					variables.Add(attribname, variable);
				}
			}
			string rawUrl = Request.RawUrl;
			bool alreadyThere = false;
			foreach (IExternalVariable v in variables)
			{
				if (v.Name == "RawURL")
				{
					alreadyThere = true; break;
				}
			}
			// RawURL from the query string takes precedence over the request's own raw URL.
			if (!alreadyThere)
			{
				IElement variable = factory.CreateVariable(typeof(string));
				variable.AsObject = rawUrl;
				variables.Add("RawURL", variable);
			}
			return variables;
		}

		public override ActionResult Display(string view, string id)
		{
			ActionResult res = null;
			// For views that are not explicit MVC navigation, other than AccessDenied, the client
			// URL is built when GetOnlineVMClass finds the view, e.g. view 'Index' with id
			// '$null$' gives '~/<client part>/Index/$null$'. ReserveForSessionUntil is moved 30
			// seconds ahead; if no redirect is produced, the base Display renders.
			if (Misc.IsThisNotExplicitMVCNav(view, EcoSpace) && view != @"AccessDenied") // actually controlled by EcoEnterprise DisplayModelName setting - but on client side (outside of visibility) - make sure it works in all circumstances
			{
				//get the blazor url if we should have that - if we are in angular we go for url with angularclient in it...                       
				(EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).EcoSpace.GetEcoService<Eco.Services.IAsyncSupportService>().PerformTaskAsyncWaitUntilFinished(() =>
				{
					var vmRenderOnServer = GetOnlineVMClass(view, id);
					if (vmRenderOnServer != null)
					{
						var navigHint = Misc.GetAngularOrBlazorUrlPart(EcoSpace) + "/" + view + "/" + id;
						System.Diagnostics.Debug.Print("Redirect to " + navigHint);
						(EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).ReserveForSessionUntil = DateTime.Now.AddSeconds(30);
						res = new RedirectResult("~/" + navigHint);
					}
				});
			}
			if (res != null)
				return res;


			return base.Display(view, id);
		}

		protected override ActionResult GetAccessDeniedAction()
		{
			// Null is returned for an authenticated user; others go to Account/Login with the
			// current raw URL as ReturnUrl.
			if ((EcoSpaceWrapper as TurnKeyEcoSpaceWrapper).UserIsAuthenticated()) return null; else return RedirectToAction("Login", "Account", new { ReturnUrl = Request.RawUrl });
		}

		/// <summary>
		/// Looks in ~/Views/EXT_OverridePages: '&lt;ViewName&gt;.cshtml' wins and renders as a
		/// partial with the model, failing that '&lt;ViewName&gt;.tagexpander.cshtml' is handed to
		/// ViewOverrideLogic, and false means neither exists.
		/// </summary>
		private bool HandlePhysicalFileIfExists(AngularModel am, out ActionResult actionResult)
		{
			actionResult = null;
			var virtualViewPath = @"~/Views/EXT_OverridePages/" + am.ViewName + @".cshtml";
			var physicalViewPath = Eco.MVC.MapPathService.MapPath(virtualViewPath);
			if (System.IO.File.Exists(physicalViewPath))
			{
				actionResult = PartialView(virtualViewPath, am);
				return true;
			}
			else
			{
				virtualViewPath = @"~/Views/EXT_OverridePages/" + am.ViewName + @".tagexpander.cshtml";
				physicalViewPath = Eco.MVC.MapPathService.MapPath(virtualViewPath);
				if (System.IO.File.Exists(physicalViewPath))
				{
					actionResult = ViewOverrideLogic.HandleTagExpanderFile(am.ViewName, physicalViewPath, am.EcoSpace);
					return true;
				}
			}
			return false;
		}

		public ActionResult AngularPage(string name, string id)
		{
			if (string.IsNullOrEmpty(id)) id = "$null$";

			var am = new AngularModel(); am.EcoSpace = EcoSpace;
			am.ViewName = SafeName(name);
			am.RootId = id;
			// The sanitized name picks override files, but the raw name is used for the
			// UseAngularJSComponents lookup.
			am.AngularJSComponentRendering = IsAngularJSComponentRendering(name);
			ActionResult actionResult;
			if (HandlePhysicalFileIfExists(am, out actionResult))
			{
				return actionResult;
			}
			else
				return PartialView(
				"AngularPageDynamicTemplate", am);

		}

		/// <summary>
		/// True only when the view model exists and its UseAngularJSComponents root tag equals
		/// 'true' ignoring case.
		/// </summary>
		private bool IsAngularJSComponentRendering(string name)
		{
			ViewModelRTCreator vmr = ViewModelDefinitionsInApplication.ViewModelFromName(name, EcoSpace.GetType());
			if (vmr != null)
			{
				var rod = vmr.GetRootTaggedValues();
				bool ensurevisible = string.Equals(
					rod.TaggedValues.ValueForTag("UseAngularJSComponents", "false"),
					bool.TrueString, StringComparison.InvariantCultureIgnoreCase);
				return ensurevisible;
			}
			else
				return false;
		}

		/// <summary>
		/// Only names containing '{' are rewritten, with braces, parentheses, dots, quotes,
		/// backticks, '$' and spaces becoming '_', e.g. 'A{b.c}' becomes 'A_b_c_'; a name without
		/// '{' is returned unchanged even with dots.
		/// </summary>
		private string SafeName(string name)
		{
			if (name != null && name.Contains('{'))
            {
				name = name.Replace("{", "_")
					.Replace("}", "_")
					.Replace("(", "_")
					.Replace(")", "_")
					.Replace(".", "_")
					.Replace(@"'", "_")
					.Replace("`", "_")
					.Replace("$", "_")
					.Replace(" ", "_");
			}
				return name;
		}

		public ActionResult AngularPageDebug(string name, string id, string debug)
		{
			// Any other debug value falls back to AngularPage; in debug mode the id is not
			// defaulted and override files are not consulted.
			if (debug != "debug") return AngularPage(name, id);
			var am = new AngularModel(); am.EcoSpace = EcoSpace;
			am.ViewName = SafeName(name);
			am.RootId = id;
			return PartialView(@"AngularPageDebugTemplate", am);
		}

		/// <summary>
		/// Override files take precedence, then isPopUp selects the popup template over the modal
		/// one; unlike AngularPage, a missing id is kept as given.
		/// </summary>
		public ActionResult AngularModalPage(string name, string id, bool isPopUp = false)
		{
			var am = new AngularModel(); am.EcoSpace = EcoSpace;
			am.ViewName = SafeName(name);
			am.RootId = id;
			am.IsPopUp = isPopUp;
			am.GlobalModalOfferOpenStandalone = EcoSpace.GlobalModalOfferOpenStandalone;

			ActionResult actionResult;
			if (HandlePhysicalFileIfExists(am, out actionResult))
			{
				return actionResult;
			}
			else if (isPopUp)
			{
				return PartialView(
					"AngularPopupDynamicTemplate", am);
			}
			else
			{
				return PartialView(
				"AngularModalPageDynamicTemplate", am);
			}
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
			// Renders the same AngularApp view, flagged as a user control through ViewBag.
			ViewBag.IsUserControl = true;
			return View("AngularApp", am);
		}

		public ActionResult Index()
		{
			try
			{
				return Display("Index", "$null$");
			}
			catch (Exception e)
			{
				// Any exception from Display becomes a plain-text hint with the exception message
				// appended.
				return Content("Create a viewmodel named Index in your model, it is required. Fast way: Right click Diagram/AutoForms/Create-Refresh-AutoForms " + e.Message);
			}
		}


		protected override void OnAuthentication(AuthenticationContext filterContext)
		{
			// Every authentication pass first gives start-up a chance to begin; only
			// unauthenticated principals are then checked against request headers.
			HangToAllowForStartAndTriggerStart(() => { });
			if (!filterContext.Principal.Identity.IsAuthenticated)
			{
				HeaderBasedAuthentication.Check(filterContext);
			}
		}

		private void HangToAllowForStartAndTriggerStart(Action thenExecute)
		{
			// While start-up is unfinished, the first caller records the start and queues a loop
			// that borrows and returns an EcoSpace each pass, sleeping one second after a failure.
			// A successful borrow resets the start marker and calls
			// HangUntilAppStartedNotifyThatWeAreNowStarted. Each caller during start-up runs
			// thenExecute and then sleeps 100 ms.
			if (!IsAppStartedTimeConsumingStartUpWorkDoneSemaphoreDoneAlready())
			{
				if (_TimeConsumingStartUpWorkStarted == DateTime.MinValue)
				{
					_TimeConsumingStartUpWorkStarted = DateTime.UtcNow;
					CallThisEarlyInTheAppToMakeSureTheEventsNeededForCodeDressAreSet();
					System.Threading.ThreadPool.QueueUserWorkItem((state) =>
					{
						while (!IsAppStartedTimeConsumingStartUpWorkDoneSemaphoreDoneAlready())
						{
							var goog = false;
							try
							{
								var ecoSpace = EcoSpaceProvider.BorrowEcoSpace(GetEcoSpaceRequestInfo());

								EcoSpaceProvider.ReturnEcoSpace(ecoSpace);
								goog = false;
							}
							catch (Exception)
							{
								// goog true marks a failed borrow; the finally block notifies only
								// when it stayed false.
								goog = true;
								System.Threading.Thread.Sleep(1000);

							}
							finally
							{
								if (!goog)
								{
									_TimeConsumingStartUpWorkStarted = DateTime.MinValue;
									HangUntilAppStartedNotifyThatWeAreNowStarted();
								}
							}

						}
					}
					);
				}
				//Our little hack for not starting twice - will hang until it is started - but we will delay a request - so they do not start simultaneously
				//STill will execute our stuff we want to executed :)
				if (thenExecute!=null)
				thenExecute();
				//Important! Do not remove or change - something will fail :)
				System.Threading.Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Type-system checksum last seen; when it changes, the SysSingleton and SysUser classes
		/// are looked up again and the flag below is set if SysUser has a default string
		/// representation.
		/// </summary>
		private static int _InitiatedChecksum;
		private static bool _botherToTryAndGetUserAsDefaultStringRep = false;
		/// <summary>
		/// Without an EcoSpace the result is ''. When the flag is set, the CurrentUser's default
		/// string representation is tried first; if that throws, or the flag is unset, the
		/// identity's user name is used, or '' without an identity.
		/// </summary>
		public static string GetUserPresentation(DefaultEcoSpace es, IPrincipal user)
		{
			string sessionUserName;
			if (es == null)
				sessionUserName = "";
			else
			{
				if (es.TypeSystem.CheckSum != _InitiatedChecksum)
				{
					_InitiatedChecksum = es.TypeSystem.CheckSum;
					Eco.UmlRt.IClass singletonClass, userClass;
					var typeSystemService = es.GetTypeSystemService();
					singletonClass = typeSystemService.TypeSystem.GetClassifierByName("SysSingleton") as Eco.UmlRt.IClass;
					userClass = typeSystemService.TypeSystem.GetClassifierByName("SysUser") as Eco.UmlRt.IClass;
					if (singletonClass != null && userClass!=null)
                    {
						if (!String.IsNullOrEmpty(userClass.DefaultStringRepresentation))
						{
							//The model may not be importable!
							_botherToTryAndGetUserAsDefaultStringRep = true;
						}
                    }
                }
				if(_botherToTryAndGetUserAsDefaultStringRep)
                {

					try
					{
						var ocl = es.GetOclService();
						var ot = (ocl.Evaluate("SysSingleton.oclsingleton.CurrentUser") as IObject);
						// A null CurrentUser returns '' at once, without falling back to the
						// identity name.
						if (!ot.IsNull())
						{
							sessionUserName = ot.DefaultStringRepresentation;//If threw we would catch and continue to next
						}
						else
						{
							sessionUserName = "";
						}
						return sessionUserName;
					}
					catch
					{
						//Just try the next
					}
				}
				if (user!=null && user.Identity != null)
					sessionUserName = user.Identity.GetUserName();
				else
					sessionUserName = "";
			}
			return sessionUserName;
		}
	}
}
