/*
 * Gives the account controller an object space borrowed from a shared server-side pool and gives
 * it back when the base class releases it. The borrow request carries the signed-in user name, the
 * session id, the remote IP and the fixed database id "A0". A static constructor sends user-model
 * log output to the common central logging once per type. The borrowed wrapper waits in one field
 * between CreateEcoSpace and ReleaseEcoSpace, so those two calls work as a pair.
 */
using System.Net.Http;
using System.Runtime;
using System.Security.Claims;
using System.Security.Principal;
using Eco.Handles;
using StreamingApp;
using log4net; // Import log4net classes.
using log4net.Config;
using System.Net.Http.Headers;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Authorization;
using MDriven.ASPNETIdentity.core;
using AppCompleteGenericCommon;
using Eco.Services;
using MDriven.ASPNETIdentity;

namespace StreamingAppGenericAPIAndControllers
{
    /// <summary>
    /// Controller actions require an authenticated user unless an action opts out.
    /// </summary>
    [Authorize]
    public class AccountController_Base : AccountControllerBase<Eco.Handles.DefaultEcoSpace, SysUserInModelImplementation>
    {
        /// <summary>
        /// The wrapper borrowed in CreateEcoSpace, which ReleaseEcoSpace hands back to the pool;
        /// null while nothing is borrowed.
        /// </summary>
        TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper _TurnKeyEcoSpaceWrapper=null;
        public AccountController_Base(IMemoryCache memoryCache, UserManager<SysUserAdaptor> userManager, SignInManager<SysUserAdaptor> signInManager, IUserStore<SysUserAdaptor> userstore, Microsoft.Extensions.Logging.ILogger<AccountControllerBase<DefaultEcoSpace, SysUserInModelImplementation>> logger) : base(memoryCache, userManager, signInManager, userstore, logger)
        {
        }

        /// <summary>
        /// Runs once, before the first use of the type, so the hook is installed a single time
        /// however many controllers are created.
        /// </summary>
        static AccountController_Base()
        {
            SysUserInModelImplementation.InstallLoggingHook((value)=> 
            {
              Common.CentralLogging(value);
            });
        }
        string GetSessionId()
        {
            return HttpContext.Session.Id;
        }
        protected override Eco.Handles.DefaultEcoSpace CreateEcoSpace()
        {
            // Null when there is no signed-in identity, and the null goes into the request as is.
            string username = User?.Identity?.Name;
            var req = new TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceRequestInfo
            {
                UserName = username,
                databaseID = "A0",
                SessionID = GetSessionId(),
                RemoteIP = RemoteIPDetails
            };

            _TurnKeyEcoSpaceWrapper = (TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.Singleton.BorrowEcoSpace(req)) as TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceWrapper;

            return _TurnKeyEcoSpaceWrapper.EcoSpace;
        }
        protected override void ReleaseEcoSpace()
        {
            TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.Singleton.Return(_TurnKeyEcoSpaceWrapper);
            // Cleared so the controller no longer points at a wrapper that now belongs to the
            // pool.
            _TurnKeyEcoSpaceWrapper = null;
        }
        protected override void AfterEcoSpaceEnsured()
        {
            base.AfterEcoSpaceEnsured();
        }
    }
}
