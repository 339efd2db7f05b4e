using MDriven.SharedInterfaces.WebAssembly;
using MDriven.Components.WebAssembly;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace FendaVex.Client;

public class MDClient : ComponentBase
{
    [Inject]
    IMDrivenBlazorApp MDrivenBlazorApp { get; set; }=null;
    [Inject]
    NavigationManager NavigationManager { get; set; }=null;
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sequence numbers must stay constant literals and unique within this method; Blazor diffs
        // renders by them.
        __builder.OpenComponent<Router>(0);
        __builder.AddComponentParameter(1, "AppAssembly", this.GetType().Assembly);
        __builder.AddComponentParameter(2, "OnNavigateAsync", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Routing.NavigationContext>(this, OnBeforeNav));
        // Pages routable in the assembly holding MD are matched as well as this one.
        __builder.AddComponentParameter(3, "AdditionalAssemblies", new[] { typeof(MD).Assembly });
        __builder.AddAttribute(4, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder2) =>
        {
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.RouteView>(5);
            __builder2.AddComponentParameter(6, "RouteData", routeData);
            __builder2.AddComponentParameter(7, "DefaultLayout", typeof(MDrivenMainLayout));
            __builder2.CloseComponent();
        }
        ));
        __builder.AddAttribute(8, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<Microsoft.AspNetCore.Components.LayoutView>(9);
            __builder2.AddComponentParameter(10, "Layout", typeof(MDrivenMainLayout));
            __builder2.AddAttribute(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.OpenElement(12, "p");
                __builder3.AddContent(13, " NOT FOUND!!!!!++ ");
                __builder3.AddContent(14, NavigationManager.BaseUri);
                __builder3.AddContent(15, " OS: ");
                __builder3.AddContent(16, RuntimeInformation.OSDescription);
                __builder3.AddContent(17, " , ");
                __builder3.AddContent(18, NavigationManager.Uri);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(19, "\r\n      ");
                // Cast to MarkupString, so the returned text is emitted as raw HTML; every URI
                // placed in it is HTML-encoded first.
                __builder3.AddContent(20, (Microsoft.AspNetCore.Components.MarkupString)GetSalvageNav(NavigationManager.Uri));
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
    public async void OnBeforeNav()
    {
    }

    string GetSalvageNav(string uri)
    {
        // Case-insensitive match; the redirect happens while rendering the not-found page, and the
        // text below is still returned.
        if (uri.ToLower().Contains("account/login")) NavigationManager.NavigateTo("appl/AccountLogin/$null$");

        if (uri.Contains("https://0.0.0.0"))
        {
            var newUri = System.Net.WebUtility.HtmlEncode(uri.Replace("https://0.0.0.0", MDrivenBlazorApp.GetServerUrl()));
            return $"<a href='{newUri}'>YOur base is 0.0.0.0 so I helped you a bit to get to {newUri}</a>";
        }
        return "Not sure what this is "+System.Net.WebUtility.HtmlEncode(uri);
    }

	string GetRouteDataAsString(Microsoft.AspNetCore.Components.RouteData routedat) 
    {
		// Pairs a=1 and b=2 give "a=1, b=2, " with a trailing separator; no values give an empty
		// string.
		string result="";
		foreach(var m in routedat.RouteValues) 
        {
			result=result+m.Key+"="+m.Value.ToString()+", ";
		}
		return result;
	}

}
