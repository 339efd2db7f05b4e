/*
 * Declares the Turnkey controller contracts. Each interface has a single Get method that takes
 * view model, class or action identifiers as strings and returns a string, an action result, a
 * task of IActionResult, a sequence of ServerUpdateCommand, or nothing.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TurnkeyInterfaces
{
  public interface ITK_ActionController
  {
    string Get(string VMId, string vMClassName, string action, string clientIdForNavigationVerification);
  }

  public interface ITK_ActionRowClickController
  {
    string Get(string VMId, string vMClassId, string action);
  }

  public interface ITK_ClosingModalController
  {
    string Get(string VMId, bool ClosedWithOk, string Action, string VMIdForModal, string ActionContextId);
  }

  public interface ITK_GetPendingReportController
  {
    ActionResult Get(string vmid, string id);
  }

  public interface ITK_GetVMFileController
  {
    Task<IActionResult> Get(string vmid, string vmclassid, string col);
  }

  public interface ITK_GetVMImageController
  {
    Task<IActionResult> Get(string vmid, string vmclassid, string col, string generation);
  }

  public interface ITK_OpenController
  {
    string Get(string VMClassId, bool ResetServerApp, bool Sync, string ucparentid);
  }

  public interface ITK_OpenModalController
  {
    string Get(string SourceVMClassId, string ContextId, string VMClassName, string Action);
  }

  public interface ITK_ServerStreamController
  {
    /// <summary>
    /// The only method here that takes an int, the cursor. Returning IEnumerable lets an
    /// implementation yield commands one by one.
    /// </summary>
    IEnumerable<ServerUpdateCommand> Get(string VMId, int cursor, string ClientId);
  }

  public interface ITK_UpdateController
  {
    void Get(string VMId, string vMClassId, string attribute, string value);
  }
}
