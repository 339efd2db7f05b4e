/*
 * Opens a view model by class name, or finds an already open one, and returns its identity for the
 * client. Main-menu requests are resolved to a class name first. After opening, it pushes request
 * details (client IP, a fixed system type, user agent and request headers) into the model's
 * SysSingleton, but only for the members that a one-time, process-wide probe of the model found.
 * Session-stored variables for the class are then applied so that automation can drive the opened
 * view model.
 */
using AppCompleteGenericCommon;
using Eco.MVC;
using Eco.Services;
using MDriven.ASPNETIdentity;
using Microsoft.Extensions.Caching.Memory;
using System;
using System.Collections.Generic;
using System.Net.Http;
using TurnkeyInterfaces;
using Eco.Support;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class OpenController_Base: ValuesController_Base, TurnkeyInterfaces.ITK_OpenController
    {
        /// <summary>
        /// Null means the model has not been probed yet. Once true or false it stays fixed for the
        /// process, because every probe flag is static.
        /// </summary>
        static bool? _hasSysSingleton;
        /// <summary>
        /// These four flags are meaningful only after the probe has run, and each one stays false
        /// when its member is missing or has the wrong kind.
        /// </summary>
        static bool _hasClientIPProperty;
        static bool _hasSystemTypeProperty;
        static bool _hasUserAgentProperty;
        static bool _hasSysCookiesNameAndValue;
        static readonly object _probeLock = new object();
        public OpenController_Base(SysUserManager userManager, IMemoryCache memoryCache, Microsoft.AspNetCore.Hosting.IWebHostEnvironment env)
            :base(userManager, memoryCache, env)
        {

        }

        /// <summary>
        /// ResetServerApp is passed to the instance lookup; Sync turns off asynchronous handling in
        /// the EcoSpace for this instance before the view model opens.
        /// </summary>
        public string Get(string VMClassId, bool ResetServerApp = false, bool Sync = false, string ucparentid = "")
        {
            using (new TraceOrigin(()=>"OpenController " + VMClassId))
            {
                var streamingApp=GetOrAddStreamingAppInstanceEnter(ResetServerApp);
                try
                {
                    if (Sync)
                        streamingApp.EcoSpace.GetAsyncSupportService().TurnOffAsyncHandling();
                    // Surrounding double quotes are stripped from the class id; a main-menu id
                    // overwrites this name below.
                    string VMClassName = VMClassId.Trim('"');
                    bool ismainmenu = false;
                    string mainmenuname = "";
                    if (VMClassId.StartsWith("MAINMENU"))
                    {
                        // The id is expected in the form "MAINMENU;name", so "MAINMENU;Start"
                        // yields "Start". Without a semicolon, the index 1 access throws.
                        mainmenuname = VMClassId.Split(';')[1];
                        // The real class name comes back through the out parameter and replaces
                        // VMClassName; the returned id itself is not used.
                        var mainMenuVMClassId = streamingApp.GetVMClassIdForMAINMENUAction(mainmenuname, out VMClassName);
                        ismainmenu = true;
                    }

                    var svm=streamingApp.OpenOrFindExistingViewModel(VMClassName, ucparentid);

                    string returnid=svm.Identity.ToString();

                    // Runs after the view model exists, so the SysSingleton values it writes are
                    // in place when the client follows up.
                    RefreshSysSingletonProperties(streamingApp);

                    var ses=this.HttpContext.Session;
                    if(ses!=null)
                    {
                        // Session variables are stored per class under the key "variables;" plus
                        // the class name.
                        var sv = Eco.MVC.SessionVarsHandler.GetSessionValue(this.HttpContext.Session, "variables;"+VMClassName, typeof(System.Collections.Generic.WECPOFVarsForStoringInSessionState)) as System.Collections.Generic.WECPOFVarsForStoringInSessionState;
                        if(sv!=null)
                        {
                            svm.ConsiderVariablesFromSessionToHonorAutomation(sv);
                        }
                    }

                    if(ismainmenu)
                    {
                        // Main-menu opens append the resolved class name after a "¤" separator.
                        // For example, identity 42 and class Start give "42¤Start".
                        returnid=returnid+"¤"+VMClassName;
                    }
                    return returnid;
                }
                finally
                {
                    GetOrAddStreamingAppInstanceExit(streamingApp);
                }
            }
        }

        /// <summary>
        /// Set to true only when SetLeftMenuShow(bool, string) and GetLeftMenuShow(string) both
        /// exist with those exact parameter types. Nothing here sets it back to false.
        /// </summary>
        public static bool HasSetAndGetLeftMenuShow { get; set; }

        /// <summary>
        /// Probes the model once, then on every call writes the per-request values that the probe
        /// allowed. Any failure is logged together with the step name kept in action, and is not
        /// rethrown, so opening still succeeds.
        /// </summary>
        void RefreshSysSingletonProperties(StreamingAppInstance streamingApp)
        {
            var action="started";
            try
            {
                // The probe runs under a lock, so a second request waits for the flags it sets.
                lock (_probeLock)
                if (_hasSysSingleton == null && streamingApp.EcoSpace != null)
                {
                    // If EcoSpace is null the probe is skipped and _hasSysSingleton stays null, so
                    // a later call probes again.
                    action = "Check SysSingleton existence";
                    var sysSingletonClass = streamingApp.EcoSpace.TypeSystem.AllClasses.GetItemByName("SysSingleton");
                    var sysCookieClass = streamingApp.EcoSpace.TypeSystem.AllClasses.GetItemByName("SysCookie");
                    _hasSysSingleton = sysSingletonClass != null;
                    if (sysSingletonClass != null)
                    {
                        action = "Check SysSingleton-properties existence";
                        // A member counts only if it is a plain attribute, so an association end
                        // with the same name leaves the flag false.
                        _hasClientIPProperty = sysSingletonClass.AllStructuralFeatures.GetItemByName("ClientIp") is Eco.UmlRt.IAttribute;
                        _hasSystemTypeProperty = sysSingletonClass.AllStructuralFeatures.GetItemByName("SystemType") is Eco.UmlRt.IAttribute;
                        _hasUserAgentProperty = sysSingletonClass.AllStructuralFeatures.GetItemByName("UserAgent") is Eco.UmlRt.IAttribute;
                        var setm = sysSingletonClass.AllMethods.GetItemByName("SetLeftMenuShow");
                        if (setm != null)
                        {
                            // Parameter order matters: the first must be bool and the second
                            // string.
                            if (setm.Parameters.Count == 2 && setm.Parameters[0].Type.ObjectType == typeof(bool) && setm.Parameters[1].Type.ObjectType == typeof(string))
                            {
                                var getm = sysSingletonClass.AllMethods.GetItemByName("GetLeftMenuShow");
                                if (getm != null && getm.Parameters.Count == 1 && getm.Parameters[0].Type.ObjectType == typeof(string))
                                {
                                    HasSetAndGetLeftMenuShow = true;
                                }
                            }
                        }
                    }
                    if (sysCookieClass != null)
                    {
                        // A persistent SysCookie class disables header syncing; only a transient
                        // one is used.
                        _hasSysCookiesNameAndValue = !sysCookieClass.Persistent;
                        if (!_hasSysCookiesNameAndValue)
                            Common.CentralLogging("SysCookie found but not used - MUST BE TRANSIENT");
                        // This needs SysSingleton to exist.
                        _hasSysCookiesNameAndValue = _hasSysCookiesNameAndValue && sysSingletonClass != null && sysSingletonClass.AllStructuralFeatures.GetItemByName("SysCookies") is Eco.UmlRt.IAssociationEnd;
                        _hasSysCookiesNameAndValue = _hasSysCookiesNameAndValue && sysCookieClass.AllStructuralFeatures.GetItemByName("Name") is Eco.UmlRt.IAttribute;
                        _hasSysCookiesNameAndValue = _hasSysCookiesNameAndValue && sysCookieClass.AllStructuralFeatures.GetItemByName("Value") is Eco.UmlRt.IAttribute;
                        if (_hasSysCookiesNameAndValue)
                            Common.CentralLogging("SysCookie found will be used");
                    }
                }
                // True once the probe has run, whether or not SysSingleton exists; the property
                // flags then guard each write.
                if (_hasSysSingleton != null)
                {
                    if (_hasClientIPProperty)
                    {
                        action = "ClientIp";
                        // Each write evaluates the OCL path to the singleton's attribute and
                        // assigns through AsObject. The IP is "" when the request has been aborted
                        // or has no remote address.
                        streamingApp.EcoSpace.GetOclService().Evaluate("SysSingleton.oclSingleton.ClientIp").AsObject = GetIPAddress();
                    }
                    if (_hasSystemTypeProperty)
                    {
                        action = "SystemType";
                        streamingApp.EcoSpace.GetOclService().Evaluate("SysSingleton.oclSingleton.SystemType").AsObject = "TurnkeyNetCore";
                    }
                    if (_hasUserAgentProperty || _hasSysCookiesNameAndValue)
                    {
                        action = "UserAgent";
                        var u = "unknown";
                        Dictionary<string, string> cookiesDict = new Dictionary<string, string>();
                        // Falls back to "unknown" when the request has no User-Agent header.
                        if (this.HttpContext.Request.Headers["User-Agent"] != Microsoft.Extensions.Primitives.StringValues.Empty)
                            u = this.HttpContext.Request.Headers["User-Agent"].ToString();
                        if (_hasSysCookiesNameAndValue)
                        {
                            // Every request header, not only the Cookie header, is copied into the
                            // dictionary; multiple values of one header are joined into one
                            // string.
                            foreach (var cookie in this.HttpContext.Request.Headers)
                            {
                                cookiesDict.Add(cookie.Key, cookie.Value);
                            }
                        }
                        if (_hasUserAgentProperty)
                            streamingApp.EcoSpace.GetOclService().Evaluate("SysSingleton.oclSingleton.UserAgent").AsObject = u;

                        if (_hasSysCookiesNameAndValue)
                            UpdateSysHeaderValue(streamingApp, cookiesDict);

                        
                    }
                }
            }
            catch(Exception ex)
            {
                Common.CentralLogging("Issue in RefreshSysSingletonProperties:" + action, ex);
            }
        }

        /// <summary>
        /// Merges the request headers into the singleton's SysCookies list. Existing rows whose
        /// Name matches a header get the new value, and each remaining header becomes a new row.
        /// Rows for headers absent from this request are kept unchanged. Values, and new names, are
        /// trimmed to the attribute's maximum length before they are set.
        /// </summary>
        private void UpdateSysHeaderValue(StreamingAppInstance streamingApp, Dictionary<string, string> cookiesDict)
        {
            var headerValueList = streamingApp.EcoSpace.GetOclService().Evaluate("SysSingleton.oclSingleton.SysCookies") as Eco.ObjectRepresentation.IObjectList;
            //Update list entries that exist in both lists and drop them from the dictionary
            foreach (var headerValueItem in headerValueList)
            {
                var nameProp = headerValueItem.Properties["Name"];
                var valueProp = headerValueItem.Properties["Value"];

                var name = nameProp.GetValue<string>();
                string val;
                if (name != null && cookiesDict.TryGetValue(name, out val))
                {
                    Eco.Framework.Impl.Frontside.MemberPropertyAdapter.TrimStringValueToMaxLen(valueProp, ref val);
                    valueProp.SetValue(val);
                    // Removing the matched key keeps the second loop from adding a duplicate row
                    // for it.
                    cookiesDict.Remove(name);
                }
            }
            //Add rest of cookiesDict to headerValueList
            foreach (var requestHeaderItem in cookiesDict)
            {
                var listItem = headerValueList.AddNew() as Eco.ObjectRepresentation.IObject;
                var nameProp = listItem.Properties["Name"];
                var valueProp = listItem.Properties["Value"];
                var name = requestHeaderItem.Key;
                var resValue = requestHeaderItem.Value;
                Eco.Framework.Impl.Frontside.MemberPropertyAdapter.TrimStringValueToMaxLen(nameProp, ref name);
                nameProp.SetValue(name);
                Eco.Framework.Impl.Frontside.MemberPropertyAdapter.TrimStringValueToMaxLen(valueProp, ref resValue);
                valueProp.SetValue(resValue);
            }
        }
    }
}
