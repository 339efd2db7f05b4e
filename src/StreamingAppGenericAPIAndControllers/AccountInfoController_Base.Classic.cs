/*
 * Returns the current user of an eco space as a small XML document. Get borrows an eco space
 * wrapper, activates it, and runs a task through the space's async support service. That task
 * installs the current user and evaluates an OCL expression for it. The result is either an empty
 * root element or a root holding the escaped user name and guid. The wrapper goes back through
 * ReturnEcoSpace in a finally block, so it is returned even when evaluation throws.
 */
using System;
using System.Web.Http;
using System.Net.Http;
using System.Xml.Serialization;
using System.Data;
using AppCompleteGenericModel_Tasks;
using Eco.Services;
using System.Runtime.Serialization.Json;
using TurnKeyEcoSpaceWithModelFromServer;
using Eco.ObjectRepresentation;
using TurnkeyInterfaces;
using WebApiToJSonWrapper;
using Eco.Services.Security;
using Eco.Services;
using Eco.ModelManagement;
using Eco.Caching;
using System.Web.Http;

namespace StreamingAppGenericAPIAndControllers
{
    public class AccountInfoController_Base : ValuesController_Base
    {
        public string Get()
        {
            string result = "";
            TurnKeyEcoSpaceWrapper ecospaceWrap = GetEcoSpace();
            try
            {
                var ecoSpaceInEffect = ecospaceWrap.EcoSpace;
                ecoSpaceInEffect.Active = true;

                // The task assigns result inside the lambda, and result is read only after this
                // call comes back.
                ecoSpaceInEffect.GetEcoService<IAsyncSupportService>().PerformTaskAsyncWaitUntilFinished(() =>
                {
                    InstallCurrentUserInEcoSpace();
                    var user = Eco.Services.EcoServiceHelper.GetOclService(ecoSpaceInEffect).Evaluate("SysSingleton.oclsingleton.CurrentUser") as IObject;
                    // A null evaluation result and an object whose IsNull is true both count as no
                    // signed-in user, and both give the empty root.
                    if (null == user || user.IsNull())
                        result = "<root></root>";
                    else
                        result = "<root><username>" + System.Security.SecurityElement.Escape(user.Properties["UserName"].GetValue<string>()) + "</username><guid>" + System.Security.SecurityElement.Escape(user.Properties["Guid"].GetValue<string>()) + "</guid></root>";
                });

                return result;
            }
            finally
            {
                ReturnEcoSpace(ecospaceWrap);
            }
        }
    }
}
