/*
 * Supplies the account controller with an eco space borrowed from the shared
 * TurnKeyEcoSpaceCreator pool and gives it back when the base class releases it. CreateEcoSpace
 * builds request info from the current user name, session id and remote IP for database "A0", and
 * keeps the borrowed wrapper in a field so that ReleaseEcoSpace can return that same wrapper.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;

using System.Web.Http;
using Eco.Handles;
using Newtonsoft.Json;

using MDriven.ASPNETIdentity;
using System.Web.Http.Cors;
using System.Web.Security;
using System.Security.Principal;
using Eco.Services;
using AppCompleteGenericCommon;
using Eco.Support.Internal;
using Eco.Support;
using TurnKeyEcoSpaceWithModelFromServer;
using MDrivenServer;

namespace StreamingAppGenericAPIAndControllers
{
	/// <summary>
	/// Extends that the rest of the generic code for the account view and account management
	/// </summary>
    [System.Web.Http.Authorize]
	public class AccountController_Base : AccountControllerBase<Eco.Handles.DefaultEcoSpace, SysUserInModelImplementation>
	{
		/// <summary>
		/// Holds the wrapper borrowed in CreateEcoSpace until ReleaseEcoSpace hands it back to the
		/// pool.
		/// </summary>
		private TurnKeyEcoSpaceWrapper _TurnKeyEcoSpaceWrapper;

		/// <summary>
		/// Runs once per type, before first use, so SysUserInModelImplementation log output goes to
		/// Common.CentralLogging.
		/// </summary>
		static AccountController_Base()
		{
            SysUserInModelImplementation.InstallLoggingHook((value) => AppCompleteGenericCommon.Common.CentralLogging(value));
		}

		private string GetSessionId() { return this.Session.SessionID; }

        protected override Eco.Handles.DefaultEcoSpace CreateEcoSpace()
        {
            // With no user or no identity the name stays null, and the eco space is borrowed for
            // an anonymous request.
            string username = (User != null && User.Identity != null) ? User.Identity.Name : null;
            var requestInfo = new TurnKeyEcoSpaceRequestInfo() { UserName = username, databaseID = "A0", SessionID = GetSessionId(), RemoteIP = this.RemoteIPDetails };
            _TurnKeyEcoSpaceWrapper = TurnKeyEcoSpaceCreator.Singleton.BorrowEcoSpace(requestInfo) as TurnKeyEcoSpaceWrapper;
            return _TurnKeyEcoSpaceWrapper.EcoSpace;
        }

        protected override void ReleaseEcoSpace()
        {
            TurnKeyEcoSpaceCreator.Singleton.Return(_TurnKeyEcoSpaceWrapper);
            // Cleared after returning, so this controller no longer refers to a wrapper the pool
            // may lend to someone else.
            _TurnKeyEcoSpaceWrapper = null;
        }

        protected override void AfterEcoSpaceEnsured()
        {
            base.AfterEcoSpaceEnsured();
        }
    }

}
