// this code is generated - if you edit it will be overwritten
// Generated 2025-09-04 16:46:17
#nullable enable
#pragma warning disable CS1591

using System;
using System.ComponentModel.DataAnnotations;
using Eco.MVC;
using Microsoft.AspNetCore.Mvc;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
	/// <summary>
	/// Opens a page for a given view and root id. Each call makes a new entry-point id and
	/// registers a session under it, the HTTP session id and the user name. It then attaches a
	/// streaming-app instance to that session and selects the requested view. Finally it renders
	/// "BlaAppPageDynamicTemplate" with a model built on that instance's EcoSpace. A static helper
	/// fills the ViewBag with settings and the user's presentation, and the static constructor runs
	/// once before the class is first used.
	/// </summary>
	public class BlaAppController : ValuesController_Base
	{
		private StreamingAppScopedService _streamingAppScopedService;

		static BlaAppController()
		{
			TurnkeyController_Base.CallThisEarlyInTheAppToMakeSureTheEventsNeededForCodeDressAreSet();
		}

		public BlaAppController(MDriven.ASPNETIdentity.SysUserManager userManager, Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env, StreamingAppScopedService streamingAppScopedService) : base(userManager, memoryCache, env)
		{
			_streamingAppScopedService = streamingAppScopedService;
		}

		public ActionResult Open(String view, String id)
		{

			var SessionId = this.HttpContext.Session.Id;
			var userName = this.HttpContext.User.Identity.Name;
			// A fresh GUID per call means each Open registers its own session entry; the same id
			// goes into ViewBag so the page can refer to it.
			var BlazorEntryPointId = Guid.NewGuid().ToString();
			var blazorSession = StreamingAppBlazorSingleton.RegisterAndGetBlazorSession(BlazorEntryPointId, SessionId, userName);
			// Enter and Exit stay paired: the instance just obtained from Enter is the one handed
			// to Exit.
			blazorSession.StreamingAppInstance = GetOrAddStreamingAppInstanceEnter();
			GetOrAddStreamingAppInstanceExit(blazorSession.StreamingAppInstance);
			// Must follow the instance assignment, since view selection happens on the session
			// that now holds the instance.
			blazorSession.MakeThisTheCurrentViewModel(view, id);
			ViewBag.BlazorEntryPointId = BlazorEntryPointId;
			// The as-cast gives null when the EcoSpace is not a DefaultEcoSpace, and that null is
			// passed on as es.
			PopulateViewBagWithGlobalValues(ViewBag, blazorSession.StreamingAppInstance.EcoSpace as Eco.Handles.DefaultEcoSpace, HttpContext.User);

			var m = new AngularModel();
			m.EcoSpace = blazorSession.StreamingAppInstance.EcoSpace;
			m.ViewName = view;
			m.RootId = id;
			m.AngularJSComponentRendering = false;

			ViewBag.ViewName = view;
			ViewBag.RootId = id;

			
			return View("BlaAppPageDynamicTemplate", m);
		}

		/// <summary>
		/// Static and only writes ViewBag members, so any controller can fill the same global
		/// values.
		/// </summary>
		public static void PopulateViewBagWithGlobalValues(dynamic viewBag, Eco.Handles.DefaultEcoSpace es, System.Security.Principal.IPrincipal user)
		{
			viewBag.ApplicationNameAsMenu = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ApplicationNameAsMenu;
			viewBag.ApplicationName = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ApplicationName;
			viewBag.LicenseInfo = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.GetLicenseInfoForRibbon();
			viewBag.ShowDebugInfo = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_ShowDebugInfo;
			viewBag.HidePasswordLogin = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_HidePasswordLogin;
			viewBag.HideExternalLogin = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_HideExternalLogin;
			viewBag.HideRegistration = TurnKeyEcoSpaceWithModelFromServer.TurnkeySettingFromFile.TurnKeySetting_HideRegistration;
			viewBag.UserPresentation = TurnkeyController_Base.GetUserPresentation(es, user);
			viewBag.Version = "7.2.0.16750";
		}
	}
}
#pragma warning restore CS1591
