/*
 * Brings common Blazor, HTTP and JS interop namespaces into scope and declares an empty _Imports
 * class.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.Components.WebAssembly.Http;
using Microsoft.JSInterop;
using FendaVex;
using FendaVex.Client;

#pragma warning disable 1591

namespace FendaVex.Client
{
    public class _Imports
    {
        /// <summary>
        /// The method has an empty body and takes no action when called.
        /// </summary>
        protected void Execute()
        {
        }
    }
}
