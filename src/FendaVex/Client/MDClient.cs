/*
 * Sets up client-side routing for the Blazor app in code rather than in markup. A Router searches
 * this assembly and the assembly of MD for routable components. Matched routes render inside
 * MDrivenMainLayout. Unmatched routes render a diagnostic paragraph in the same layout, followed
 * by markup from GetSalvageNav. GetSalvageNav may redirect login URLs or rewrite a wrong host
 * prefix using the server URL held by the injected IMDrivenBlazorApp.
 */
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
    IMDrivenBlazorApp MDrivenBlazorApp { get; set; }
    [Inject]
    NavigationManager NavigationManager { get; set; }
    /// <summary>
    /// Sequence numbers are fixed literals so the renderer's diffing can match frames between
    /// renders; renumbering frames in place can disturb that matching.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", this.GetType().Assembly);
        builder.AddComponentParameter(2, "OnNavigateAsync", EventCallback.Factory.Create<NavigationContext>(this, OnBeforeNav));
        builder.AddComponentParameter(3, "AdditionalAssemblies", new[] { typeof(MD).Assembly });
        // Found receives the matched RouteData and passes it to a RouteView, which applies
        // MDrivenMainLayout to any page that declares no layout of its own.
        builder.AddAttribute(4, "Found", (RenderFragment<RouteData>)((routeData) => (childBuilder) =>
        {
            childBuilder.OpenComponent<RouteView>(5);
            childBuilder.AddComponentParameter(6, "RouteData", routeData);
            childBuilder.AddComponentParameter(7, "DefaultLayout", typeof(MDrivenMainLayout));
            childBuilder.CloseComponent();
        }
        ));
        builder.AddAttribute(8, "NotFound", (RenderFragment)((childBuilder) =>
        {
            childBuilder.OpenComponent<LayoutView>(9);
            childBuilder.AddComponentParameter(10, "Layout", typeof(MDrivenMainLayout));
            childBuilder.AddAttribute(11, "ChildContent", (RenderFragment)((contentBuilder) =>
            {
                contentBuilder.OpenElement(12, "p");
                contentBuilder.AddContent(13, " NOT FOUND!!!!!++ ");
                // Shows the base URI, the OS description and the full current URI so an unmatched
                // address can be diagnosed from the page itself.
                contentBuilder.AddContent(14, NavigationManager.BaseUri);
                contentBuilder.AddContent(15, " OS: ");
                contentBuilder.AddContent(16, RuntimeInformation.OSDescription);
                contentBuilder.AddContent(17, " , ");
                contentBuilder.AddContent(18, NavigationManager.Uri);
                contentBuilder.CloseElement();
                contentBuilder.AddMarkupContent(19, "\r\n      ");
                // GetSalvageNav's result is cast to MarkupString and rendered unescaped, so every
                // part of it that comes from the URI must already be HTML-encoded.
                contentBuilder.AddContent(20, (MarkupString)GetSalvageNav(NavigationManager.Uri));
            }
            ));
            childBuilder.CloseComponent();
        }
        ));
        builder.CloseComponent();
    }
    public async void OnBeforeNav()
    {
    }

    string GetSalvageNav(string uri)
    {
        // This check ignores case, and the navigation starts while the page renders. No return
        // follows it, so the text below is still produced.
        if (uri.ToLower().Contains("account/login")) NavigationManager.NavigateTo("appl/AccountLogin/$null$");

        if (uri.Contains("https://0.0.0.0"))
        {
            var newUri = System.Net.WebUtility.HtmlEncode(uri.Replace("https://0.0.0.0", MDrivenBlazorApp.GetServerUrl()));
            return $"<a href='{newUri}'>YOur base is 0.0.0.0 so I helped you a bit to get to {newUri}</a>";
        }
        return "Not sure what this is "+System.Net.WebUtility.HtmlEncode(uri);
    }

	string GetRouteDataAsString(RouteData routeData) 
    {
		string result="";
		foreach(var m in routeData.RouteValues) 
        {
			// Each pair ends with ", ", so values {id=5} produce "id=5, ". An empty RouteValues
			// produces "".
			result=result+m.Key+"="+m.Value.ToString()+", ";
		}
		return result;
	}

}
