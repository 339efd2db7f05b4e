/*
 * Lets a designer on the same machine push an updated view model definition, or updated actions
 * and styles, into the running app. Each POST first calls IsLocalDesignerRequest. It then reads
 * the whole body as UTF-8 text and passes it, with the eco space type, to a static update on
 * StreamingAppInstance. UpdateViewModel then borrows an eco space to report the type system
 * checksum. Requests that fail the check get status 500.
 */
using MDriven.ASPNETIdentity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using System;
using System.Text;
using System.Threading.Tasks;

namespace StreamingAppGenericAPIAndControllers
{
    public class LocalDesigner : ValuesController_Base
    {
        public LocalDesigner(SysUserManager userManager, IMemoryCache memoryCache, IWebHostEnvironment env) : base(userManager, memoryCache, env)
        {
        }

        /// <summary>
        /// Both tests must pass: the Host header must name localhost, and the connection's remote
        /// address must be loopback. A null remote address counts as not local.
        /// </summary>
        private bool IsLocalDesignerRequest()
        {
            if (this.HttpContext.Request.Host.Host != "localhost")
                return false;
            var remote = this.HttpContext.Connection.RemoteIpAddress;
            if (remote == null)
                return false;
            if (remote.IsIPv4MappedToIPv6)
                remote = remote.MapToIPv4();
            return System.Net.IPAddress.IsLoopback(remote);
        }

        [HttpPost]
        public async Task<ActionResult> UpdateViewModel()
        {

            if (IsLocalDesignerRequest())
            {
                using (var reader = new System.IO.StreamReader(this.Request.Body, System.Text.Encoding.UTF8))
                {
                    string viewmodelasxml = await reader.ReadToEndAsync();

                    try
                    {
                        StreamingApp.StreamingAppInstance.LocalDesignerUpdate(viewmodelasxml, typeof(EcoSpaceGenericx.RunningModelEcoSpace_A0));
                    }
                    finally   
                    {

                    }
                    // The eco space is borrowed only after the update, so the checksum in the
                    // "ok:" reply comes from the updated type system. The space is returned in
                    // finally.
                    var w=GetEcoSpace();
                    try
                    {
                        var typesystem = w.EcoSpace.TypeSystem;
                        return Content("ok:"+typesystem.CheckSum);
                    }
                    finally
                    {
                        ReturnEcoSpace(w);
                    }
                }
            }
            return StatusCode(500);

        }

        [HttpPost]
        public async Task<ActionResult> UpdateStyles()
        {

            if (IsLocalDesignerRequest())
            {
                using (var reader = new System.IO.StreamReader(this.Request.Body, System.Text.Encoding.UTF8))
                {
                    string actionsAndStylesasxml = await reader.ReadToEndAsync();

                    try
                    {
                        StreamingApp.StreamingAppInstance.LocalDesignerActionsAndStylesUpdate(actionsAndStylesasxml, typeof(EcoSpaceGenericx.RunningModelEcoSpace_A0));
                    }
                    finally
                    {

                    }
                    // Unlike the view model update, this path does not borrow an eco space, so
                    // success is a bare 200.
                    return StatusCode(200);
                }
            }
            return StatusCode(500);
        }
    }
}
