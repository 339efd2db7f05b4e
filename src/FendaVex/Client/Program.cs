/*
 * Starts the WebAssembly client. It registers an HttpClient rooted at the host base address and a
 * singleton IMDrivenBlazorApp, and mounts MDClient on the #bodyWrapper element. It then
 * initialises the singleton with the base address and that HttpClient before running the app.
 */
using MDriven.SharedInterfaces.WebAssembly;
using MDriven.Turnkey.ClientCSharp;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using static System.Net.WebRequestMethods;

var builder = WebAssemblyHostBuilder.CreateDefault(args);
Console.WriteLine($"FendaVex.Client.Program: " + builder.HostEnvironment.BaseAddress);

builder.Services.AddScoped(sp => new HttpClient { BaseAddress = new Uri(builder.HostEnvironment.BaseAddress) });
builder.Services.AddSingleton<IMDrivenBlazorApp, TheClientSingleton>();
builder.RootComponents.Add<FendaVex.Client.MDClient>("#bodyWrapper");
var app = builder.Build();

Console.WriteLine("HttpClient prior FirstAccess");
var http = app.Services.GetService<HttpClient>();
Console.WriteLine("HttpClient Created With usecookies: true");
http.BaseAddress = new Uri(builder.HostEnvironment.BaseAddress);

// This initialisation runs before RunAsync, so the singleton is set up before any component
// renders.
app.Services.GetService<IMDrivenBlazorApp>().InitWith(builder.HostEnvironment.BaseAddress, http);
await app.RunAsync();
