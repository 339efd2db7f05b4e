// Stand-in for the framework's Blazor client parts (MDriven.Turnkey.ClientCSharp, MDriven.Components.WebAssembly):
// the application singleton, the routed view page, the main layout and the view renderer. They render
// plain HTML of what they are given; the real rendering engine is not rebuilt.
using System;
using System.Linq;
using System.Net.Http;
using System.Xml.Linq;
using MDriven.SharedInterfaces.WebAssembly;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace MDriven.Turnkey.ClientCSharp
{
    public class TheClientSingleton : IMDrivenBlazorApp
    {
        string _serverurl = "";
        HttpClient _httpClient;

        public void InitWith(string serverurl, HttpClient httpClient)
        {
            _serverurl = serverurl;
            _httpClient = httpClient;
        }

        public string GetServerUrl() => _serverurl;

        public HttpClient GetHttpClient() => _httpClient;
    }
}

namespace MDriven.Components.WebAssembly
{
    /// <summary>The main layout: a body wrapper around the routed page.</summary>
    public class MDrivenMainLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "md-main-layout");
            builder.AddContent(2, Body);
            builder.CloseElement();
        }
    }

    /// <summary>The routed page that shows one view for one root object.</summary>
    [Route("/appl/{View}/{Id}")]
    [Route("/appl/{View}")]
    public class MD : ComponentBase
    {
        [Parameter] public string View { get; set; }
        [Parameter] public string Id { get; set; }
        [Inject] IMDrivenBlazorApp MDrivenBlazorApp { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "md-view");
            builder.AddAttribute(2, "data-view", View);
            builder.AddAttribute(3, "data-id", Id ?? "$null$");
            builder.AddContent(4, "View " + View + " for " + (Id ?? "$null$") + " served by " + MDrivenBlazorApp?.GetServerUrl());
            builder.CloseElement();
        }
    }

    /// <summary>Renders a view's meta description (the root element and its controls) as plain HTML.</summary>
    public class ViewModelRazorUI : ComponentBase
    {
        [Parameter] public XDocument MetaDescription { get; set; }
        [Parameter] public bool RenderPaus { get; set; }
        [Parameter] public bool DesignTimeRendering { get; set; }
        [CascadingParameter(Name = "ViewClient")] public IViewClient ViewClient { get; set; }

        protected override bool ShouldRender() => !RenderPaus;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "vm-razor-ui");
            builder.AddAttribute(2, "data-view", MetaDescription?.Root?.Attribute("name")?.Value);
            if (MetaDescription?.Root != null)
            {
                foreach (var control in MetaDescription.Root.Descendants().Where(e => e.Attribute("name") != null))
                {
                    builder.OpenElement(3, "div");
                    builder.SetKey(control);
                    builder.AddAttribute(4, "class", "vm-control " + control.Name.LocalName);
                    builder.AddAttribute(5, "data-name", control.Attribute("name").Value);
                    builder.AddContent(6, control.Attribute("label")?.Value ?? control.Attribute("name").Value);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
    }
}
