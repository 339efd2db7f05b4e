/*
 * Declares the contracts for the turnkey web endpoints, each with a single Get. They cover
 * actions, row clicks, opening and closing modals, opening and updating view models, file, image
 * and pending-report downloads, and a server update stream read from an integer cursor. The
 * download contracts return HttpResponseMessage, so implementations build the response themselves;
 * the rest return strings, nothing, or commands.
 */
using System.Collections.Generic;
using System.Net.Http;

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
        HttpResponseMessage Get(string vmid, string id);
    }
    public interface ITK_GetVMFileController
    {
        HttpResponseMessage Get(string vmid, string vmclassid, string col);
    }
    public interface ITK_GetVMImageController
    {
        HttpResponseMessage Get(string vmid, string vmclassid, string col, string generation);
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
        IEnumerable<ServerUpdateCommand> Get(string VMId, int cursor, string ClientId);
    }
    public interface ITK_UpdateController
    {
        void Get(string VMId, string vMClassId, string attribute, string value);
    }
}
