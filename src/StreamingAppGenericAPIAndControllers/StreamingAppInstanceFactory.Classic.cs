/*
 * Gives StreamingAppInstance.GetOrAddEnter the callbacks it needs to obtain, prepare and return an
 * eco space for one user and session. GetStreamingAppInstance records the contact time and
 * resolves the user id from the principal. It then passes three delegates and the latest model
 * checksum for database "A0". GetEcoSpace borrows lazily and caches the wrapper, or borrows again
 * a wrapper supplied by the caller. InstallCurrentUserInEcoSpace works on that cached wrapper, so
 * GetEcoSpace must have run first. CleanUp only drops the cached reference.
 */
using AppCompleteGeneric.EcoSpace;
using Eco.Handles;
using Eco.Services;
using Eco.Support;
using Eco.Support.Internal;
using Eco.ViewModel.Runtime;
using MDriven.ASPNETIdentity;
using MDrivenServer;
using StreamingApp;
using System;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using TurnKeyEcoSpaceWithModelFromServer;
using TurnkeyInterfaces;

namespace StreamingAppGenericAPIAndControllers
{
	public class StreamingAppInstanceFactory
    {
		/// <summary>
		/// Principal of the request; the user id is resolved from it.
		/// </summary>
		private IPrincipal _ipri;
		private string _userid;
		/// <summary>
		/// Browser language applied as the default UI translation language; it may be empty.
		/// </summary>
		private string _langstring;
		private string _sessionid;
		private string _remoteIP;
        private DateTime _LastClientContact;

        /// <summary>
        /// Eco space currently borrowed by this factory; null until GetEcoSpace runs and after
        /// CleanUp.
        /// </summary>
        private TurnKeyEcoSpaceWrapper _turnKeyEcoSpaceWrapper;
        private TurnKeyEcoSpaceWrapper _startWithEcoSpace; //used from BorrowAgain implementation

		public StreamingAppInstanceFactory(IPrincipal ipri, string sessionid, string langstring,string remoteIP)
		{
			_ipri = ipri;
			_sessionid = sessionid;
			_langstring = langstring;
			_remoteIP = remoteIP;
		}


		public StreamingAppInstance GetStreamingAppInstance(bool ResetServerApp, TurnKeyEcoSpaceWrapper startWithEcoSpace=null)
        {
            _startWithEcoSpace = startWithEcoSpace; //this is used in GetEcoSpace
            _LastClientContact = DateTime.Now;
            // The user id is resolved again on each call, from the principal given at
            // construction.
            _userid = TurnKeyEcoSpaceCreator.GetCurrentUser(_ipri);

            // The delegates capture this factory, so the streaming app instance calls back into
            // its session, user and cached wrapper.
            return StreamingAppInstance.GetOrAddEnter(_userid, _sessionid, _remoteIP,
                new Action(() => {InstallCurrentUserInEcoSpace(); }), 
                new Func<TurnKeyEcoSpaceWrapper>(() => { return GetEcoSpace(); }), 
                new Action<TurnKeyEcoSpaceWrapper>((es) => { ReturnEcoSpace(es); }), 
                ResetServerApp,EcoSpaceGenericx.RunningTypeSystem.GetLatestAvailableChecksumFor("A0"));
		}

		public void InstallCurrentUserInEcoSpace()
		{
			// Falls back to resolving the user id when InstallCurrentUserInEcoSpace is called
			// before GetStreamingAppInstance has set it.
			if (string.IsNullOrEmpty(_userid))
				_userid = TurnKeyEcoSpaceCreator.GetCurrentUser(_ipri);

			// Needs _turnKeyEcoSpaceWrapper to be set by GetEcoSpace beforehand.
			_turnKeyEcoSpaceWrapper.InstallCurrentUser(_userid,_sessionid);

			// The default language is changed only when the request supplied one.
			if (!string.IsNullOrEmpty(_langstring))
				_turnKeyEcoSpaceWrapper.EcoSpace.GetEcoService<IMDrivenUITranslation>().SetDefaultLanguage(_langstring);
		}

		public TurnKeyEcoSpaceWrapper GetEcoSpace()
		{
            // A wrapper passed to GetStreamingAppInstance is borrowed again once and then
            // forgotten, so later calls reuse the cached wrapper.
            if (_startWithEcoSpace != null)
            {
                _turnKeyEcoSpaceWrapper = TurnKeyEcoSpaceCreator.Singleton.BorrowAgain(_startWithEcoSpace) as TurnKeyEcoSpaceWrapper;
                _startWithEcoSpace = null;
            }
            // A new borrow happens only when nothing is cached yet. It uses the same session,
            // user, database "A0" and IP as the factory.
            if(_turnKeyEcoSpaceWrapper == null) 
                _turnKeyEcoSpaceWrapper = TurnKeyEcoSpaceCreator.Singleton.BorrowEcoSpace(new TurnKeyEcoSpaceRequestInfo() { SessionID = _sessionid, UserName = _userid, databaseID = "A0", RemoteIP = _remoteIP }) as TurnKeyEcoSpaceWrapper;
            
            return _turnKeyEcoSpaceWrapper;
		}

		/// <summary>
		/// Returns the wrapper to the pool but leaves _turnKeyEcoSpaceWrapper set. CleanUp clears
		/// it.
		/// </summary>
		public void ReturnEcoSpace(TurnKeyEcoSpaceWrapper es)
		{
			TurnKeyEcoSpaceCreator.Singleton.Return(es);
		}

        internal void CleanUp()
        {
            this._turnKeyEcoSpaceWrapper = null;
        }
    }

}
