/*
 * Delivers a drag-and-drop gesture to a streaming view model. The registered view model gets a
 * ClientCommand_DragDrop carrying the target and source strings as received. The app instance is
 * entered before the lookup and exited in finally.
 */
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using System.Web;
using TurnkeyInterfaces;
using StreamingApp;

namespace StreamingAppGenericAPIAndControllers
{
    public class DragDropActionController_Base : ValuesController_Base
    {
        public DragDropActionController_Base(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager, memoryCache, env)
        {
        }

        public string Get(string VMId, string target, string source)
        {
            var app = GetOrAddStreamingAppInstanceEnter();
            try
            {
                // An unknown VMId returns "not found" and sends no command. Target and source are
                // not checked here.
                if (app.ViewModels.ContainsKey(VMId))
                {
                    app.ViewModels[VMId].ConsumeClientMessage(new ClientCommand_DragDrop() { Target = target, Source = source });
                    return "ok";
                }
                return "not found";
            }
            finally
            {
                GetOrAddStreamingAppInstanceExit(app);
            }
        }
    }
}
