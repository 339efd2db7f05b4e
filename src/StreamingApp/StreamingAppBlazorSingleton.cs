/*
 * Keeps process-wide caches for Blazor rendering: one session object per entry key, and one built
 * screen per view name and language. RegisterAndGetBlazorSession creates or returns a session,
 * while GetExistingBlazorSession only looks one up, so a key must be registered before it can be
 * fetched. GetViewComponent builds a screen from a view model definition through a CSS grid UI
 * creator. It reuses that screen until the translation service reports a newer cache time. Each
 * session opens view models on its StreamingAppInstance and can pass a navigation request to a
 * stored NavigationManager once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Eco.Persistence;
using Eco.CSSGridLayout;
using Eco.Handles;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.ViewModel.Runtime;
using MDriven.MVC.Core;
using Eco.MVC;
using EcoSpaceGenericx;
using Eco.ModelLayer;
using System.Security.Claims;
using Eco.ViewModel;

namespace StreamingApp
{
    public class StreamingAppBlazorSingleton
    {
        /// <summary>
        /// Keyed by entry key; every access locks on this dictionary.
        /// </summary>
        static Dictionary<string, StreamingAppOneBlazorSession> _StreamingAppBlazorSessions = new Dictionary<string, StreamingAppOneBlazorSession>();
        /// <summary>
        /// Keyed by view name, with "_" and the default language added when a translation service
        /// exists, e.g. view Orders with language en gives "Orders_en". The whole dictionary is
        /// cleared when translations change.
        /// </summary>
        private static Dictionary<string, MDriven.MVC.Core.BlazorScreen> _StreamingAppBlazorCachedScreens = new Dictionary<string, MDriven.MVC.Core.BlazorScreen>();

        /// <summary>
        /// Newest translation cache time seen so far; a later time from the service empties the
        /// screen cache.
        /// </summary>
        private static DateTime _translationCacheTime;

        /// <summary>
        /// When entrykey is already registered, the stored session is returned and this call's
        /// sessionid and userid are ignored. Only the first registration sets them.
        /// </summary>
        public static StreamingAppOneBlazorSession RegisterAndGetBlazorSession(string entrykey, string sessionid, string userid)
        {
            lock (_StreamingAppBlazorSessions)
            {
                if (!_StreamingAppBlazorSessions.TryGetValue(entrykey, out var session))
                {
                    session = new StreamingAppOneBlazorSession(entrykey, sessionid, userid);
                    _StreamingAppBlazorSessions.Add(entrykey, session);
                }
                return session;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when entrykey was never registered.
        /// </summary>
        public static StreamingAppOneBlazorSession GetExistingBlazorSession(string entrykey)
        {
            lock (_StreamingAppBlazorSessions)
            {
                if (_StreamingAppBlazorSessions.TryGetValue(entrykey, out var session))
                {
                    return session;
                }
                throw new InvalidOperationException("??");
            }
        }

        public static MDriven.MVC.Core.BlazorScreen GetViewComponent(string viewName, VMClass vmclass)
        {

            var es = vmclass.ViewModelClass.ViewModel.EcoSpace;


            var cacheKey = viewName;
            // Without a translation service, the key is the bare view name and this method never
            // clears the cache.
            var ts = es.GetEcoService<IMDrivenUITranslation>();
            if (ts != null)
            {
                cacheKey = $"{cacheKey}_{ts.DefaultLanguage}";
                if (ts.CacheTime() > _translationCacheTime)
                {
                    _translationCacheTime = ts.CacheTime();
                    lock (_StreamingAppBlazorCachedScreens) _StreamingAppBlazorCachedScreens.Clear();
                }
            }


            // This first lookup takes the lock only for the read; the second lookup inside the
            // lock prevents building a screen twice.
            MDriven.MVC.Core.BlazorScreen result;
            lock (_StreamingAppBlazorCachedScreens)
            if (_StreamingAppBlazorCachedScreens.TryGetValue(cacheKey, out result))
                return result;

            lock (_StreamingAppBlazorCachedScreens)
            {
                if (_StreamingAppBlazorCachedScreens.TryGetValue(cacheKey, out result))
                    return result;


                System.Text.StringBuilder sb = new System.Text.StringBuilder(2048);

                // An unknown view name falls back to the view named RedirectView. If that is
                // missing too, null is returned and nothing is cached, so the next call tries
                // again.
                var view = ViewModelDefinitionsInApplication.ViewModelFromName(viewName, es);
                if (view is null)
                    view = ViewModelDefinitionsInApplication.ViewModelFromName("RedirectView", es); 
                if (view != null)
                {
                    var renderer = new MDriven.MVC.Core.BlazorControlRendererWithClientComps();
                    // The UI creator walks the view and writes through the renderer into sb. The
                    // renderer's BlazorScreen then gets the grid CSS and the list of seen grid
                    // controls before it is cached.
                    var ui = new CSSGridViewUICreator(renderer, sb, view);
                    view.Iterate(null, ui, es.GetType().Name, es.GetType(), es, null, es, true);
                    var css = ui.GetCSSGridStyleDefAsString();
                    renderer.BlazorScreen.CSSGridStyles = css;
                    renderer.BlazorScreen.ListOfSeenGridControls = ui.ListOfSeenGridControlsForBlazor;
                    _StreamingAppBlazorCachedScreens.Add(cacheKey, renderer.BlazorScreen);
                    return renderer.BlazorScreen;
                }
                return null;
            }
        }




    }

    /// <summary>
    /// Holds per-entry-key session state: identity values fixed at construction, an app instance
    /// and current view model set from inside this assembly, and a one-shot navigation mailbox.
    /// </summary>
    public class StreamingAppOneBlazorSession
    {
        public StreamingAppOneBlazorSession(string entrykey, string sessionid, string userid)
        {
            Entrykey = entrykey;
            Sessionid = sessionid;
            Userid = userid;
        }

        public string Entrykey { get; private set; }
        public string Sessionid { get; private set; }

        public string Userid { get; private set; }

        public string View { get; private set; }

        public string Id { get; private set; }

        public StreamingAppInstance StreamingAppInstance { get; internal set; }

        public StreamingViewModel CurrentStreamingViewModel { get; internal set; }

        /// <summary>
        /// Opens or finds the view model keyed "id;view" between Enter and Exit on the app
        /// instance; e.g. id 42 and view Orders give "42;Orders". Exit runs even if the open
        /// throws. StreamingAppInstance must be set before this call.
        /// </summary>
        public void MakeThisTheCurrentViewModel(string view, string id)
        {
            StreamingAppInstance.Enter();
            try
            {
                CurrentStreamingViewModel = StreamingAppInstance.OpenOrFindExistingViewModel(id + ";" + view, "", false);
            }
            finally { StreamingAppInstance.Exit(); }
        }


        public Microsoft.AspNetCore.Components.NavigationManager NavigationManagerMailbox { get; set; }

        /// <summary>
        /// Navigates to BlaApp/{viewname}/{id} only when a manager is stored, then clears it, so
        /// each stored manager serves at most one navigation. A call with no manager stored does
        /// nothing.
        /// </summary>
        public void NavigationManagerApply(string viewname, string id)
        {
            if (NavigationManagerMailbox != null)
                NavigationManagerMailbox.NavigateTo($"BlaApp/{viewname}/{id}");

            NavigationManagerMailbox = null;
        }
    }
}
