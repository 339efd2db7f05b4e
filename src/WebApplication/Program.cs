/*
 * Starts the web server. Arguments returned by ConsiderArgsInAppDataFile choose the listening URL,
 * IIS mode, an external host name, plain HTTP and a Blazor flag, and an environment variable
 * supplies the port when that array is empty. The resolved URL then feeds ASP.NET Core hosting, an
 * HttpClient base address, the Blazor client singleton and Startup's static address. The order is
 * fixed: DoMDrivenSettingsInit runs before the builder exists, ConfigureServices runs before
 * Build, and CommonStartUpWork runs before Configure. Run then blocks, and the process ends when
 * it returns.
 */
using Eco.Handles;
using System;
using System.IO;
using System.Net.Http;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Components.Endpoints;
using System.Net;
using Microsoft.AspNetCore.HttpOverrides;
using MDriven.SharedInterfaces.WebAssembly;
using MDriven.Turnkey.ClientCSharp;

namespace WebApplication
{
    public class Program
    {
        /// <summary>
        /// Set only when an argument ending in "autoblazor" appears; it stays false otherwise.
        /// </summary>
        public static bool Use2024MarchAutoBlazor;

        public static void Main(string[] args)
        {
            BuildWebHost(args);
        }

        public static void BuildWebHost(string[] args)
        {
            // The default listens on all interfaces over HTTPS on port 5050. The "*" is replaced
            // by a host name at the end of the parsing steps.
            string urltouse = "https://*:5050";
            string redirtouse = "https:";
            string externalhost = "";
            bool useIIS = false;
            args = AppCompleteGenericCommon.Common.ConsiderArgsInAppDataFile(args);
            // Matching is by case-insensitive suffix, so "useIIS=..." or "--port=8080" both match.
            // Later arguments overwrite earlier ones, and an iis argument placed after nohttps
            // sets redirtouse back to "https:".
            foreach (string a in args)
            {
                string[] oneargarr = a.Split('=');

                if (oneargarr.Length == 2 && oneargarr[0].ToLower().EndsWith("iis"))
                {
                    useIIS = true;
                    urltouse = oneargarr[1];
                    redirtouse = "https:";
                }
                if (oneargarr.Length == 2 && oneargarr[0].ToLower().EndsWith("port"))
                {
                    // A port argument replaces the whole URL with plain HTTP, including any value
                    // an earlier iis argument set.
                    urltouse = "http://*:" + oneargarr[1];
                }
                if (oneargarr.Length == 2 && oneargarr[0].ToLower().EndsWith("host"))
                {
                    externalhost = oneargarr[1];
                }
                if (oneargarr.Length == 1 && oneargarr[0].ToLower().EndsWith("nohttps"))
                {
                    redirtouse = "http:";
                    Startup.USEHTTPNOTHTTPS = true;
                }
                if (oneargarr.Length == 1 && oneargarr[0].ToLower().EndsWith("autoblazor"))
                {
                    Use2024MarchAutoBlazor = true;
                }
            }
            urltouse = urltouse.Replace("https:", redirtouse);
            // The environment port is read only when no arguments are left after the app data file
            // step. It also forces plain HTTP.
            if (args.Length == 0)
            {
                string portFromEnvironment = Environment.GetEnvironmentVariable("mdriventurnkeyport");
                if (!string.IsNullOrEmpty(portFromEnvironment))
                {
                    urltouse = "http://*:" + portFromEnvironment;
                    Startup.USEHTTPNOTHTTPS = true;
                }
            }
            if (!string.IsNullOrEmpty(externalhost))
            {
                urltouse = urltouse.Replace("*", externalhost);
            }
            urltouse = urltouse.Replace("*", System.Net.Dns.GetHostName());
            Startup.DoMDrivenSettingsInit();
            // The content root and web root are both the working directory, and the environment is
            // always Development whatever the deployment.
            var opt = new WebApplicationOptions
            {
                ContentRootPath = Directory.GetCurrentDirectory(),
                WebRootPath = Directory.GetCurrentDirectory(),
                EnvironmentName = "Development"
            };
            var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateBuilder(opt);
            builder.Services.AddRazorComponents().AddInteractiveServerComponents().AddInteractiveWebAssemblyComponents();
            builder.Services.Configure<ForwardedHeadersOptions>(options =>
            {
                options.ForwardedHeaders = ForwardedHeaders.All;
                // These three entries are the private IPv4 ranges. Forwarded headers are honoured
                // from proxies inside them, in addition to the defaults.
                options.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(new IPAddress(new byte[] { 10, 0, 0, 0 }), 8));
                options.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(new IPAddress(new byte[] { 172, 16, 0, 0 }), 12));
                options.KnownNetworks.Add(new Microsoft.AspNetCore.HttpOverrides.IPNetwork(new IPAddress(new byte[] { 192, 168, 0, 0 }), 16));
            });
            builder.Services.AddSingleton<IMDrivenBlazorApp, TheClientSingleton>();
            builder.Services.AddHttpClient();
            Startup startup = new Startup(builder.Environment, builder.Configuration, externalhost);
            startup.ConfigureServices(builder.Services);
            // Under IIS the hosting layer picks the bindings. In that case urltouse is used only
            // as the client base address and in the logs.
            if (!useIIS)
                builder.WebHost.UseUrls(urltouse);
            var app = builder.Build();

            // This is registered first so that later middleware sees the forwarded scheme, host
            // and client address.
            app.UseForwardedHeaders();

            // The HttpClient resolved here gets the computed base address and is handed to the
            // Blazor singleton. Other resolved clients do not get this base address.
            var httpClient = app.Services.GetService<HttpClient>();
            httpClient.BaseAddress = new Uri(urltouse);
            app.Services.GetService<IMDrivenBlazorApp>().InitWith(urltouse, httpClient);

            app.UseWebAssemblyDebugging();

            // This runs before Configure, so the best known address and the web root path are
            // already set when the pipeline is built.
            CommonStartUpWork(urltouse, useIIS);

            startup.Configure(app, builder.Environment);

            // Run blocks until the host shuts down.
            app.Run();
        }


        /// <summary>
        /// This sets the static address and the web root from the working directory, then writes a
        /// startup banner to the central log and the console. The IIS lines are logged only when
        /// useIIS is true.
        /// </summary>
        private static void CommonStartUpWork(string urltouse, bool useIIS)
        {
            Startup.BestKnownAddressForThisHost = urltouse;
            Eco.MVC.MapPathService.InitApplicationWebRootPath(Directory.GetCurrentDirectory());
            AppCompleteGenericCommon.Common.CentralLogging("***************************");
            AppCompleteGenericCommon.Common.CentralLogging("***************************");
            AppCompleteGenericCommon.Common.CentralLogging("***************************");
            AppCompleteGenericCommon.Common.CentralLogging("Application_START");
            AppCompleteGenericCommon.Common.CentralLogging("Application_START");
            AppCompleteGenericCommon.Common.CentralLogging("Application_START");
            AppCompleteGenericCommon.Common.CentralLogging("Server version: " + TurnKeyEcoSpaceWithModelFromServer.TurnKeyEcoSpaceCreator.BuildVersion());
            if (useIIS)
            {
                AppCompleteGenericCommon.Common.CentralLogging("***************************");
                AppCompleteGenericCommon.Common.CentralLogging("USING IIS " + urltouse);
                AppCompleteGenericCommon.Common.CentralLogging("***************************");
            }
            Eco.Handles.DisplayQueue.DisplayQueueTurnedOn = false;
            Startup.LogMDrivenSettings();
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("This is MDriven Turnkey, " + AppCompleteGeneric.AppCompleteAdminEcoSpace.BuildDate());
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Leave this window open to keep the server running");
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine(urltouse);
            Console.WriteLine("useIIS: " + useIIS.ToString());
            Console.WriteLine("autoblazer is always on - use SysMDrivenMiscSettingsSingleton.GlobalBlazorClient");
            Console.ForegroundColor = ConsoleColor.White;
            DoAssetTKFavIconEvenIfWeDontExpandAssetsTK();
        }

        /// <summary>
        /// If a favicon was extracted from AssetsTK and a favicon already exists in the parent of
        /// the data directory, the existing one is overwritten. If neither exists, the favicon is
        /// restored from the saved original copy when that copy is present. When only the extracted
        /// icon exists, nothing is copied.
        /// </summary>
        private static void DoAssetTKFavIconEvenIfWeDontExpandAssetsTK()
        {
            string datadir = Eco.MVC.MapPathService.GetDataDirectory();
            string wwwfromassetstk = datadir + Path.DirectorySeparatorChar.ToString() + "ExtractForExpansionInSite_AssetsTK" + Path.DirectorySeparatorChar.ToString() + "favicon.ico";
            string topath = datadir + Path.DirectorySeparatorChar.ToString() + ".." + Path.DirectorySeparatorChar.ToString() + "favicon.ico";
            string topath2 = datadir + Path.DirectorySeparatorChar.ToString() + ".." + Path.DirectorySeparatorChar.ToString() + "faviconmdrivenoriginal.ico";
            if (File.Exists(wwwfromassetstk) && File.Exists(topath))
            {
                File.Delete(topath);
                File.Copy(wwwfromassetstk, topath);
            }
            else if (!File.Exists(wwwfromassetstk) && !File.Exists(topath) && File.Exists(topath2))
            {
                //reset to original!
                File.Copy(topath2, topath);
            }
        }
    }
}
