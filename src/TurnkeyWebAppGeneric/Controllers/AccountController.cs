/*
 * Account controller that requires an authenticated user by default. Once the base class has its
 * EcoSpace, it hands that EcoSpace to the user store and the user manager. It also copies the
 * account view override settings into inherited properties. The constructor keeps its own
 * references to the manager and the store so that AfterEcoSpaceEnsured can reach them.
 */
using Microsoft.AspNetCore.Identity;
using MDriven.ASPNETIdentity;
using MDriven.ASPNETIdentity.core;
using System.Security.Claims;
using Eco.Handles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Authorization;
using EcoSpaceGenericx;

namespace TurnkeyWebAppGeneric.Controllers
{
  [Authorize]
  public class AccountController : StreamingAppGenericAPIAndControllers.AccountController_Base
    {
    private SysUserAdaptorStore _userStore;
    private SysUserManager _userManager;

    public AccountController(IMemoryCache memoryCache, SysUserManager userManager, SignInManager<SysUserAdaptor> signInManager, IUserStore<SysUserAdaptor> userstore, Microsoft.Extensions.Logging.ILogger<MDriven.ASPNETIdentity.core.AccountControllerBase<DefaultEcoSpace, MDriven.ASPNETIdentity.SysUserInModelImplementation>> logger)
      : base(memoryCache, userManager, signInManager, userstore, logger) {
      _userManager = userManager;
      // The cast yields null when the injected store is any other IUserStore implementation, which
      // is why AfterEcoSpaceEnsured checks it before calling AssignSp.
      _userStore = userstore as SysUserAdaptorStore;
    }

    protected override void AfterEcoSpaceEnsured() {
      // The base call runs first so that this.EcoSpace is ready before the view bag, store and
      // manager use it.
      base.AfterEcoSpaceEnsured();
      TurnkeyController.PopulateViewBagWithGlobalValues(this.ViewBag, this.EcoSpace, this.User);
      if (_userStore != null)
        _userStore.AssignSp(this.EcoSpace);
      if (_userManager != null)
        _userManager.AssignSp(this.EcoSpace);

      // This value is looked up in the current EcoSpace, while the three below are read from
      // members of the RunningModelEcoSpaceBase type itself.
      AccountOverride = TurnKeyEcoSpaceWithModelFromServer.AccountOverrideLogic.LookupValue(this.EcoSpace);
      AccountOverride2Login = RunningModelEcoSpaceBase.AccountViewsOverride_AccountLogin;
      AccountOverride2Register = RunningModelEcoSpaceBase.AccountViewsOverride_AccountRegister;
      AccountOverride2Manage = RunningModelEcoSpaceBase.AccountViewsOverride_AccountManage;
    }

  }

}
