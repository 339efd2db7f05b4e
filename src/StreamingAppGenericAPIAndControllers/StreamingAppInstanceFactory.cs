/*
 * Per-request helper that finds or creates the StreamingAppInstance for the current user and
 * session. It hands StreamingAppInstance.GetOrAddEnter three callbacks: install the current user,
 * get an object space and return one. The object space is either a re-borrow of a wrapper the
 * caller passed in or a fresh one from the shared pool for database "A0". It is cached in a field,
 * so repeated GetEcoSpace calls return the same wrapper until CleanUp clears it. GetOrAddEnter
 * decides whether and when the callbacks run.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Principal;
using Eco.Handles;
using MDriven.ASPNETIdentity;
using StreamingApp;
using TurnKeyEcoSpaceWithModelFromServer;
using EcoSpaceGenericx;

namespace StreamingAppGenericAPIAndControllers
{
    public class StreamingAppInstanceFactory
    {
        private IPrincipal _ipri;
        private string _userid;
        private string _langstring;
        private string _sessionid;
        private string _remoteIP;
        private DateTime _LastClientContact;
        TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper _turnKeyEcoSpaceWrapper;
        TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper _startWithEcoSpace;
        static StreamingAppInstanceFactory()
        {
        }
        public StreamingAppInstanceFactory(IPrincipal ipri, string sessionid, string langstring, string remoteIP)
        {
            _ipri = ipri;
            _sessionid = sessionid;
            _langstring = langstring;
            _remoteIP = remoteIP;
        }
        public StreamingAppInstance GetStreamingAppInstance(bool ResetServerApp, TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper startWithEcoSpace = null)
        {
            // Kept for GetEcoSpace, which uses it once and clears it.
            _startWithEcoSpace = startWithEcoSpace;

            _LastClientContact = DateTime.Now;
            // The user id is read from the principal again on every call.
            _userid = TurnKeyEcoSpaceCreator.GetCurrentUser(_ipri);
            return StreamingAppInstance.GetOrAddEnter(_userid, _sessionid, _remoteIP, ()=> 
            {
                InstallCurrentUserInEcoSpace();
            },()=> 
            {
                return GetEcoSpace();
            }, (TurnKeyEcoSpaceWrapper es)=> 
            {
                ReturnEcoSpace(es);
            }, 
            ResetServerApp, 
            RunningTypeSystem.GetLatestAvailableChecksumFor("A0"));
        }
   
        public void InstallCurrentUserInEcoSpace()
        {
            // Falls back to the principal if the user id has not been filled in yet.
            if (string.IsNullOrEmpty(_userid))
                _userid = TurnKeyEcoSpaceCreator.GetCurrentUser(_ipri);

            // Uses the cached wrapper, so GetEcoSpace must have run before this callback.
            _turnKeyEcoSpaceWrapper.InstallCurrentUser(_userid, _sessionid);
            // The default UI language changes only when a language string was supplied.
            if (!String.IsNullOrEmpty(_langstring))
                Eco.Services.EcoServiceHelper.GetEcoService<Eco.Services.IMDrivenUITranslation>(_turnKeyEcoSpaceWrapper.EcoSpace).SetDefaultLanguage(_langstring);
        }

        public TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper GetEcoSpace()
        {
            if (_startWithEcoSpace != null)
            {
                // A wrapper passed in by the caller replaces any cached one, and clearing it
                // afterwards makes this re-borrow happen only once.
                _turnKeyEcoSpaceWrapper = TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.Singleton.BorrowAgain(_startWithEcoSpace) as TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper;
                _startWithEcoSpace = null;
            }
            // A fresh borrow from the pool happens only when no wrapper is cached.
            if (_turnKeyEcoSpaceWrapper == null)
            {
                TurnKeyEcoSpaceRequestInfo req = new TurnKeyEcoSpaceRequestInfo
                {
                    SessionID = _sessionid,
                    UserName = _userid,
                    databaseID = "A0",
                    RemoteIP = _remoteIP
                };
            
                _turnKeyEcoSpaceWrapper = (TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.Singleton.BorrowEcoSpace(req)) as TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper;
            }
            return _turnKeyEcoSpaceWrapper;
        }
        public void ReturnEcoSpace(TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper es)
        {
            // Hands the given wrapper back to the pool but leaves the cached field alone; CleanUp
            // clears it.
            TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.Singleton.Return(es);
        }
      
        internal void CleanUp()
        {
            // Drops the reference only, without returning the wrapper to the pool.
            _turnKeyEcoSpaceWrapper = null;
        }
    }
}
