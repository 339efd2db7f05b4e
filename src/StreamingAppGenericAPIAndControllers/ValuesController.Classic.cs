/*
 * Web API controller bases that route each request through a StreamingAppInstance for the caller's
 * user and session. ValuesController_Base lazily builds one StreamingAppInstanceFactory per
 * controller instance from the session id, the authenticated or header-supplied user, the first
 * browser language and the remote IP. It also wraps entering and exiting the streaming app.
 * OpenController_Base opens or finds a view model and pushes client IP, system type, user agent
 * and request headers into the model's SysSingleton when the model declares the needed members.
 * OpenModalController_Base resolves what a modal should show, and ExcelPluginController_Base
 * returns a view model's first grid as XML.
 */
using AppCompleteGeneric.EcoSpace;
using AppCompleteGenericCommon;
using Eco.Framework.Impl.Frontside;
using Eco.Handles;
using Eco.Services;
using Eco.Support;
using Eco.Support.Internal;
using Eco.UmlRt;
using Eco.ViewModel.Runtime;
using MDriven.ASPNETIdentity;
using MDrivenServer;
using StreamingApp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using TurnKeyEcoSpaceWithModelFromServer;
using TurnkeyInterfaces;
using Eco.ObjectRepresentation;
using Eco.MVC;

namespace StreamingAppGenericAPIAndControllers
{
	public class ValuesController_Base : ApiController
	{

        private StreamingAppInstanceFactory _StreamingAppInstanceFactory;

        static ValuesController_Base()
        {
        }

        /// <summary>
        /// Reads the address from HttpContext.Current. RemoteIPDetails instead reads it from the
        /// Web API request properties.
        /// </summary>
        protected string GetIPAddress()
		{
			HttpContext context = HttpContext.Current;
			string ipAddress = context.Request.UserHostAddress;
			return ipAddress;
		}
        /// <summary>
        /// Maps ~/App_Data/BlobStorage to a disk path. CreateDirectory does nothing if the folder
        /// already exists.
        /// </summary>
        internal static string GetEnsuredSimpleBlobStoragePath()
        {
            var basedir = Eco.MVC.MapPathService.MapPath("~/App_Data/BlobStorage");
            Directory.CreateDirectory(basedir);
            return basedir;
        }

        /// <summary>
        /// Each Enter must be matched by this Exit. The Get methods below call it in a finally
        /// block.
        /// </summary>
        protected void GetOrAddStreamingAppInstanceExit(StreamingAppInstance sapp)
        {
            sapp.Exit();
        }
        protected StreamingAppInstance GetOrAddStreamingAppInstanceEnter()
        { 
            return GetOrAddStreamingAppInstanceEnter(false);
        }
        /// <summary>
        /// Enter is called here on the returned instance, so the caller owns the matching Exit.
        /// </summary>
        protected StreamingAppInstance GetOrAddStreamingAppInstanceEnter(bool ResetServerApp)
        {
            var sasi = EnsuredStreamingAppInstanceFactory().GetStreamingAppInstance(ResetServerApp);
            sasi.Enter();
            return sasi;
        }

		private StreamingAppInstanceFactory EnsuredStreamingAppInstanceFactory()
		{
			string sessionstring = "";
			// Session is null when session state is unavailable, and the factory then gets an
			// empty session id.
			var sess = System.Web.HttpContext.Current.Session;
			if (sess != null)
				sessionstring = sess.SessionID;

			// Header-based authentication is tried only for anonymous requests. User is replaced
			// only when the configured header is present.
			if (User == null || !User.Identity.IsAuthenticated)
			{
                var ipri = HeaderBasedAuthentication.CheckGetUser(System.Web.HttpContext.Current);
                if (ipri != null)
                    User = ipri;
			}

			// Built once per controller instance. Session, user, language and IP are captured at
			// that moment, and later changes within the same instance are not seen.
			if (_StreamingAppInstanceFactory == null)
			{
				string languagestring = "";
				if (HttpContext.Current.Request.UserLanguages != null &&
						HttpContext.Current.Request.UserLanguages.Length > 0)
				{
					// Only the first entry of the browser's language list is used.
					languagestring = HttpContext.Current.Request.UserLanguages[0];
				}

				_StreamingAppInstanceFactory = new StreamingAppInstanceFactory(this.User, sessionstring, languagestring, this.RemoteIPDetails);
			}

			return _StreamingAppInstanceFactory;
		}

		protected string RemoteIPDetails
		{
			get
			{
				try
				{
					// Under web hosting the request carries the HttpContextWrapper under
					// "MS_HttpContext". Without it, or on any error, an empty string is returned.
					var context = Request.Properties["MS_HttpContext"] as HttpContextWrapper;
					if (context != null)
					{
						return context.Request.UserHostAddress;
					}
					return "";
				}
				catch (Exception)
				{
					return "";
				}
			}

		}

		protected TurnKeyEcoSpaceWrapper GetEcoSpace()
		{
			return EnsuredStreamingAppInstanceFactory().GetEcoSpace();
		}

		/// <summary>
		/// Returns the wrapper and discards the factory, so the next GetEcoSpace builds a new
		/// factory and borrows afresh.
		/// </summary>
		protected void ReturnEcoSpace(TurnKeyEcoSpaceWrapper es)
		{
			TurnKeyEcoSpaceCreator.Singleton.Return(es);
            _StreamingAppInstanceFactory.CleanUp();
            _StreamingAppInstanceFactory = null;
		}

		protected void InstallCurrentUserInEcoSpace()
		{
			EnsuredStreamingAppInstanceFactory().InstallCurrentUserInEcoSpace();
		}

	}

    /// <summary>
    /// Contains only single method Get
    /// </summary>
    /// Get is to be placed in a reqular controller deriving from this
    /// 
	public class OpenController_Base : ValuesController_Base, ITK_OpenController
    {
        /// <summary>
        /// Null means the model has not been probed yet. Once set, the static probe results are
        /// shared by all requests and are not recomputed.
        /// </summary>
        private static bool? _hasSysSingleton;
        private static bool _hasClientIPProperty;
        private static bool _hasSystemTypeProperty;
        /// <summary>
        /// Guards the one-time probe so concurrent requests do not fill the flags at the same time.
        /// </summary>
        private static readonly object _probeLock = new object();
        private static bool _hasUserAgentProperty;
        private static bool _hasSysCookiesNameAndValue;

        /// <summary>
        /// Returns the identity of the opened view model. For main-menu actions it adds the
        /// resolved class id after "¤". ResetServerApp and ucparentid are passed through to the
        /// streaming app.
        /// </summary>
        public string Get(string VMClassId, bool ResetServerApp = false,bool Sync = false,string ucparentid="")
        {
            using (new Eco.Support.TraceOrigin(() => "OpenController " + VMClassId))
            {
                StreamingAppInstance StreamingAppInstanceAPI = GetOrAddStreamingAppInstanceEnter(ResetServerApp);
                try
                {
                    // Sync makes this request's eco space run without async handling.
                    if (Sync)
                        StreamingAppInstanceAPI.EcoSpace.GetAsyncSupportService().TurnOffAsyncHandling();

                    // Surrounding quotes are stripped, so "\"Orders\"" becomes Orders.
                    var tmp = VMClassId.Trim(new char[] { '"' });
                    bool isPopupMenu = false;
                    string heoararow = "";
                    // Main-menu requests have the form "MAINMENU;<row>". The second segment is
                    // resolved into the view-model class id that is actually opened.
                    if (VMClassId.StartsWith("MAINMENU"))
                    {
                        heoararow = VMClassId.Split(';')[1];
                        StreamingAppInstanceAPI.GetVMClassIdForMAINMENUAction(heoararow, out tmp);
                        isPopupMenu = true;
                    }

                    var vm = StreamingAppInstanceAPI.OpenOrFindExistingViewModel(tmp, ucparentid);

                    string result = vm.Identity.ToString();

                    // SysSingleton values are refreshed after the view model is opened, on every
                    // Get.
                    RefreshSysSingletonProperties(StreamingAppInstanceAPI);

                    var sess = System.Web.HttpContext.Current.Session;
                    if (sess != null)
                    {
                        // Variables stored in session under "variables;" plus the class id are
                        // applied to the view model when present.
                        var variablesVM = sess["variables;" + tmp] as WECPOFVarsForStoringInSessionState;
                        if (variablesVM != null)
                        {
                            vm.ConsiderVariablesFromSessionToHonorAutomation(variablesVM);
                        }
                    }

                    if (isPopupMenu)
                    {
                        // send info about the menu that is to be shown
                        result = result + "¤" + tmp;
                    }
                    return result;

                }
                finally
                {
                    GetOrAddStreamingAppInstanceExit(StreamingAppInstanceAPI);
                }
            }
        }

        /// <summary>
        /// True only when SysSingleton declares SetLeftMenuShow(bool, string) and
        /// GetLeftMenuShow(string).
        /// </summary>
        public static bool HasSetAndGetLeftMenuShow { get; set; }

        /// <summary>
        /// Works only if SysSingleton is static Singleton and have those properties/signal
        /// </summary>
        private void RefreshSysSingletonProperties(StreamingAppInstance streamingApp)
		{
			// Records the current step so a logged failure names where it happened.
			string instep = "started";
			try
			{
                // The lock covers only this probe block, which runs once per process because
                // _hasSysSingleton gets a value inside it.
                lock (_probeLock)
                if (!_hasSysSingleton.HasValue && streamingApp.EcoSpace != null)
                {
                    instep = "Check SysSingleton existence";
                    var sysSingleton = streamingApp.EcoSpace.TypeSystem.AllClasses.GetItemByName("SysSingleton");
                    var sysCookie    = streamingApp.EcoSpace.TypeSystem.AllClasses.GetItemByName("SysCookie");

                    _hasSysSingleton = sysSingleton != null;

                    if (sysSingleton != null)
                    {
                        instep = "Check SysSingleton-properties existence";
                        // Each feature counts only when it exists and is an attribute; an
                        // association of the same name does not count.
                        _hasClientIPProperty  = sysSingleton.AllStructuralFeatures.GetItemByName("ClientIp") is IAttribute;
                        _hasSystemTypeProperty = sysSingleton.AllStructuralFeatures.GetItemByName("SystemType") is IAttribute;
                        _hasUserAgentProperty = sysSingleton.AllStructuralFeatures.GetItemByName("UserAgent") is IAttribute;
                        var setLeftMenuShow =
                            sysSingleton.AllMethods.GetItemByName("SetLeftMenuShow");
                        // Both the parameter count and each parameter type must match before
                        // GetLeftMenuShow is checked.
                        if (setLeftMenuShow != null)
                            if (setLeftMenuShow.Parameters.Count == 2)
                                if (setLeftMenuShow.Parameters[0].Type.ObjectType == typeof(bool))
                                    if (setLeftMenuShow.Parameters[1].Type.ObjectType == typeof(string))
                                    {
                                        var getLeftMenuShow =
                                            sysSingleton.AllMethods.GetItemByName("GetLeftMenuShow");
                                        if (getLeftMenuShow != null && getLeftMenuShow.Parameters.Count == 1)
                                            if(getLeftMenuShow.Parameters[0].Type.ObjectType == typeof(string))
                                                HasSetAndGetLeftMenuShow = true;
                                    }
                    }
                    if (sysCookie != null)
                    {
                        //To handle openvar setting restricted to 0-1000 - we can only use transient right now
                        _hasSysCookiesNameAndValue = !sysCookie.Persistent; 
                        if (!_hasSysCookiesNameAndValue)
                            Common.CentralLogging("SysCookie found but not used - MUST BE TRANSIENT");

                        // Cookie support also needs a SysCookies association end on SysSingleton
                        // and Name and Value attributes on SysCookie. Any missing piece turns it
                        // off.
                        _hasSysCookiesNameAndValue = _hasSysCookiesNameAndValue && sysSingleton != null && sysSingleton.AllStructuralFeatures.GetItemByName("SysCookies") is IAssociationEnd;
                        _hasSysCookiesNameAndValue = _hasSysCookiesNameAndValue && sysCookie.AllStructuralFeatures.GetItemByName("Name") is IAttribute; 
                        _hasSysCookiesNameAndValue = _hasSysCookiesNameAndValue && sysCookie.AllStructuralFeatures.GetItemByName("Value") is IAttribute;
                        if (_hasSysCookiesNameAndValue) 
                            Common.CentralLogging("SysCookie found will be used");
                    }

                }
				// After probing, the values below are written on every call. If SysSingleton was
				// absent, the flags stay false and nothing is written.
				if (_hasSysSingleton.HasValue)
				{
                    if (_hasClientIPProperty)
                    {
                        instep = "ClientIp";
                        // Assigning AsObject on the evaluated OCL element writes the value into
                        // the singleton's attribute.
                        streamingApp.EcoSpace.GetOclService().Evaluate("SysSingleton.oclSingleton.ClientIp").AsObject = GetIPAddress();
                    }

                    if (_hasSystemTypeProperty)
						{
							instep = "SystemType";
							const string sRealSys = "TurnkeyNetFramework";
							streamingApp.EcoSpace.GetOclService().Evaluate("SysSingleton.oclSingleton.SystemType").AsObject = sRealSys;
						}
						if (_hasUserAgentProperty || _hasSysCookiesNameAndValue)
						{
							instep = "UserAgent";
							string uas = "unknown";
                            // Despite its name, the dictionary is filled with all request headers,
                            // keyed by header name.
                            Dictionary<string,string> cookiesDict= new Dictionary<string, string>();
                            var ua = HttpContext.Current.Request.Headers["User-Agent"];
                            // Without a User-Agent header the value "unknown" is stored.
                            if (ua != null)
                                uas = ua.ToString();
                            if (_hasSysCookiesNameAndValue)
                            { 
                                foreach (var s in HttpContext.Current.Request.Headers.AllKeys)
                                {
                                    cookiesDict.Add(s, HttpContext.Current.Request.Headers[s]);
                                }    
                            }
                            if (_hasUserAgentProperty)
                                streamingApp.EcoSpace.GetOclService().Evaluate("SysSingleton.oclSingleton.UserAgent").AsObject = uas;
                            if(_hasSysCookiesNameAndValue)
                                UpdateSysHeaderValue(streamingApp, cookiesDict);
						}
				}
			}
			catch (Exception e)
			{
				// Failures are logged with the step name and swallowed, so Get still returns the
				// view model id.
				Common.CentralLogging("Issue in RefreshSysSingletonProperties:" + instep, e);

			}
		}

        /// <summary>
        /// Matches existing SysCookie objects to headers by Name, updates their Value, and adds new
        /// objects for the unmatched headers. With an existing Host cookie and headers Host and
        /// Accept, Host is updated and an Accept object is created.
        /// </summary>
        private void UpdateSysHeaderValue(StreamingAppInstance streamingApp, Dictionary<string, string> cookiesDict)
        {
            var sysCookies = streamingApp.EcoSpace.GetOclService().Evaluate("SysSingleton.oclSingleton.SysCookies") as IObjectList;
            
            foreach (IObjectInstance iCook in sysCookies)
            {
                IProperty pName = iCook.Properties["Name"];
                IProperty pValue= iCook.Properties["Value"];
                var       name  = pName.GetValue<string>();
                string    value;

                // Objects with a null name or no matching header keep their old value.
                if (name != null && cookiesDict.TryGetValue(name, out value))
                {
                    MemberPropertyAdapter.TrimStringValueToMaxLen(pValue, ref value);
                    pValue.SetValue(value);
                    // A matched header is removed so the second loop creates objects only for new
                    // headers.
                    cookiesDict.Remove(name);
                }
            }

            foreach (var pair in cookiesDict)
            {
                var iCookie  = sysCookies.AddNew() as IObject;
                var pName    = iCookie.Properties["Name"];
                var pValu    = iCookie.Properties["Value"];
                string name  = pair.Key; 
                string value = pair.Value;

                // Names and values are trimmed to the attribute's maximum length before being
                // stored.
                MemberPropertyAdapter.TrimStringValueToMaxLen(pName, ref name);
                pName.SetValue( name);
                MemberPropertyAdapter.TrimStringValueToMaxLen(pValu, ref value);
                pValu.SetValue( value);

            }
        }

        
    }

    /// <summary>
    /// Contains only single method Get
    /// </summary>
    /// Get is to be placed in a reqular controller deriving from this
    /// 
    public class OpenModalController_Base : ValuesController_Base, ITK_OpenModalController
    {
        /// <summary>
        /// Blocks the source view model behind a modal and returns the id of what the modal should
        /// show.
        /// </summary>
        public string Get(string SourceVMClassId, string ContextId, string VMClassName, string Action)
        {
            StreamingAppInstance StreamingAppInstanceAPI = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // The source view model is opened or found with an empty parent id, with the third
                // argument set to true.
                var vm = StreamingAppInstanceAPI.OpenOrFindExistingViewModel(SourceVMClassId, "", true);
                vm.ViewModel.BlockedByModal = true;
                // The batch report action returns the external id of the active
                // SysDocBatchReportCatcher instead of resolving an object.
                if (Action == "_SysDocBatchView_GeneratedAction" && Eco.ViewModel.Runtime.ViewModel.SysDocBatchReportCatcherGetActive(StreamingAppInstanceAPI.EcoSpace) != null)
                {
                    var SysDocBatchReportCatcherCurrently = Eco.ViewModel.Runtime.ViewModel.SysDocBatchReportCatcherGetActive(StreamingAppInstanceAPI.EcoSpace);
                    return SysDocBatchReportCatcherCurrently.ExternalId();
                }
                else
                {
                    return vm.ResolveObjectForShowingModal(ContextId, VMClassName, Action);
                }
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(StreamingAppInstanceAPI);
            }
        }
    }

    /// <summary>
    /// Part of all that is needed in a turnkey controller deriving from THIS - the rest is is base - at generic level
    /// </summary>
    public class ExcelPluginController_Base : ValuesController_Base
    {
        public string Get(string VMId)
        {
            using (new Eco.Support.TraceOrigin(() => "ExcelPluginController Get" + VMId))
            {
                StreamingAppInstance StreamingAppInstanceAPI = GetOrAddStreamingAppInstanceEnter();
                try
                {
                    // An unknown view-model id yields an empty "<root/>".
                    if (StreamingAppInstanceAPI.ViewModels.ContainsKey(VMId))
                    {
                        try
                        {
                            string result = StreamingAppInstanceAPI.ViewModels[VMId].GetFirstGridAsXmlString();
                            return result;
                        }
                        catch (Exception pee)
                        {
                            // If producing the grid throws, that view model is closed and removed
                            // and the exception message is returned in place of XML.
                            StreamingAppInstanceAPI.CloseAndRemove(StreamingAppInstanceAPI.ViewModels[VMId]);
                            return pee.Message;

                        }
                    }
                    else
                        return "<root/>";
                }
                finally
                {
                    GetOrAddStreamingAppInstanceExit(StreamingAppInstanceAPI);
                }
            }
        }
    }
}
