/*
 * Base for the API controllers: it binds each request to the user's streaming app instance.
 * EnsuredStreamingAppInstanceFactory builds one factory per controller instance from the session
 * id, the user (with header-based authentication as fallback), the first Accept-Language entry and
 * the remote IP. Callers take the instance through GetOrAddStreamingAppInstanceEnter and must pair
 * it with GetOrAddStreamingAppInstanceExit, normally in a finally block. GetEcoSpace and
 * ReturnEcoSpace form a second pair that hands out a pooled EcoSpace and then discards the
 * factory.
 */
using Eco.MVC;
using MDriven.ASPNETIdentity;
using Microsoft.Extensions.Caching.Memory;
using System.Net.Http;
using StreamingApp;
using TurnkeyInterfaces;
using Eco.Support;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using System.IO;

namespace StreamingAppGenericAPIAndControllers
{
    public class ValuesController_Base : Controller
    {
        IWebHostEnvironment _env;
        SysUserManager _userManager;
        IMemoryCache _memoryCache;
        public ValuesController_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env)
        {
            _env = env;
            _userManager = userManager;
            _memoryCache = memoryCache;
        }
        /// <summary>
        /// Returns "" when there is no context, the request was aborted or the remote address is
        /// unknown.
        /// </summary>
        protected string GetIPAddress()
        {
            string res = "";
            if (HttpContext is not null)
                if (!HttpContext.RequestAborted.IsCancellationRequested)
                    if (HttpContext?.Connection?.RemoteIpAddress is not null)
                        res = HttpContext.Connection.RemoteIpAddress.ToString();
            return res;
        }
        internal static string GetEnsuredSimpleBlobStoragePath()
        {
            // CreateDirectory does nothing when the folder exists, so every caller receives an
            // existing path.
            var path = Eco.MVC.MapPathService.MapPath("~/App_Data/BlobStorage");
            System.IO.Directory.CreateDirectory(path);
            return path;
        }
        protected void GetOrAddStreamingAppInstanceExit(StreamingAppInstance sapp) { sapp.Exit(); }
        StreamingAppInstanceFactory _StreamingAppInstanceFactory;
        
        protected StreamingAppInstance GetOrAddStreamingAppInstanceEnter()
        {
            return GetOrAddStreamingAppInstanceEnter(false);
        }
        static ValuesController_Base()
        {
        }

        /// <summary>
        /// The instance is entered before it is returned, so the caller owns the matching Exit.
        /// </summary>
        protected StreamingAppInstance GetOrAddStreamingAppInstanceEnter(bool ResetServerApp)
        {
            var sfi = EnsuredStreamingAppInstanceFactory();
            var streamingApp = sfi.GetStreamingAppInstance(ResetServerApp);
            streamingApp.Enter();
            return streamingApp;
        }
        StreamingAppInstanceFactory EnsuredStreamingAppInstanceFactory()
        {
            string sessionID = "";
            var ses = HttpContext.Session;
            if (ses != null) {
                // ASP.NET Core issues a new session id on each request until something is stored
                // in the session, so writing a value keeps ses.Id stable for the factory.
                HttpContext.Session.SetString("init", "must use once or get new value each time");
                sessionID = ses.Id;
            }
            // An unauthenticated user may still be identified from request headers; the resulting
            // identity is added to the current principal.
            if( this.User!=null && !this.User.Identity.IsAuthenticated)
            {
                var cp = HeaderBasedAuthentication.CheckGetUser(this.HttpContext);
                if(cp!=null)
                {
                    this.User.AddIdentity(cp);
                }
            }

            
            // The factory is created once and reused for the rest of this controller's life, so
            // the session, user and language it captured stay fixed.
            if (_StreamingAppInstanceFactory == null)
            {
                var pref_lang = "";
                var lang = this.HttpContext.Request.GetTypedHeaders().AcceptLanguage;
                if (lang != null && lang.Count > 0)
                {
                    // Takes the first entry in header order, not the highest quality value;
                    // "sv-SE,en;q=0.8" gives "sv-SE".
                    pref_lang = lang[0].Value.ToString();
                }
                _StreamingAppInstanceFactory = new StreamingAppInstanceFactory(this.User, sessionID, pref_lang, RemoteIPDetails);
            }
            return _StreamingAppInstanceFactory;
        }
        protected string RemoteIPDetails
        {
            get 
            {
                try
                {
                    string res = "";
                    if (HttpContext?.Connection?.RemoteIpAddress is not null)
                        res = HttpContext.Connection.RemoteIpAddress.ToString();
                    return res;
                }
                catch
                {
                    return "";
                }
            }
        }
        protected TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper GetEcoSpace()
        {
            return EnsuredStreamingAppInstanceFactory().GetEcoSpace();
        }

        protected void ReturnEcoSpace(TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper es)
        {
            // Expects a prior GetEcoSpace call, because _StreamingAppInstanceFactory is
            // dereferenced. Clearing the factory makes the next call build a fresh one.
            TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.Singleton.Return(es);
            _StreamingAppInstanceFactory.CleanUp();
            _StreamingAppInstanceFactory = null;
        }
        protected void InstallCurrentUserInEcoSpace()
        {
            EnsuredStreamingAppInstanceFactory().InstallCurrentUserInEcoSpace();
        }
    }
}
