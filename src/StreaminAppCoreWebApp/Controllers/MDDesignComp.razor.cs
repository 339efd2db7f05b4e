/*
 * A Blazor component that renders a design-time preview of a view model from its XML definition,
 * with no EcoSpace behind it. Whenever VMXML changes, it registers itself with MDDesignController
 * under DesignerGuid. It then parses the XML into a runtime view model, has the CSS grid creator
 * produce layout markup for MetaDescription, and wraps the view model in a
 * ServerSideViewClientForModelIndependantDesign. The render tree links the model stylesheet and
 * cascades that client to a ViewModelRazorUI set for design-time rendering. NewDesignedPushed
 * feeds in new XML later, and DisposeAsync undoes the registration.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Xml.Linq;
using MDriven.SharedInterfaces.WebAssembly;
using Eco.ViewModel.Runtime;
using Eco.Handles;
using Eco.ObjectRepresentation;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using MDriven.Components.WebAssembly;

namespace StreaminAppCoreWebApp.Controllers
{
    public class MDDesignComp : ComponentBase, IAsyncDisposable
    {
        private ViewModelRazorUI _viewmodelRazorUI;
        [Inject] public NavigationManager Navigation { get; set; }


        [Parameter]
        public string View { get; set; }

        [Parameter]
        public string VMXML { get; set; }

        [Parameter]
        public string DesignerGuid { get; set; }

        [Parameter]
        public XDocument MetaDescription { get; set; }

        [Parameter]
        public string ToBreakStyleCache { get; set; }
        /// <summary>
        /// Holds the XML that MetaDescription was last built from; a parameter set that carries the
        /// same XML skips the rebuild.
        /// </summary>
        string _VMXMLLastRendered = null;

        /// <summary>
        /// Static, so one counter is shared by every instance. It is appended to the stylesheet URL
        /// as a query string. Example: it starts at 1; after one push with refreshStylesInBrowser
        /// the href ends in "?2", which makes the browser load the stylesheet again.
        /// </summary>
        static int _uniqueIncreasingNumberToBreakStyleCache = 1;


        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        protected override async Task OnInitializedAsync()
        {
            await base.OnInitializedAsync();
        }

        public ValueTask DisposeAsync()
        {
            // Undoes the RegisterSSBlazorComp call made in OnParametersSet, keyed by the same
            // DesignerGuid.
            MDDesignController.DeRegisterSSBlazorComp(DesignerGuid, this);
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// InvokeAsync runs the update on the component's dispatcher, so this can be called from
        /// outside the render context. Only VMXML and ToBreakStyleCache are supplied; View and
        /// DesignerGuid keep their values. A push without a style refresh resends the current
        /// counter unchanged.
        /// </summary>
        public async Task NewDesignedPushed(string vmxml, bool refreshStylesInBrowser)
        {
            if (refreshStylesInBrowser)
                _uniqueIncreasingNumberToBreakStyleCache++;

            await InvokeAsync(async () =>
            {
                var p = ParameterView.FromDictionary(new Dictionary<string, object>() {
                    {"VMXML", vmxml },
                    {"ToBreakStyleCache" , _uniqueIncreasingNumberToBreakStyleCache.ToString() } });

                // This runs OnParametersSet, which rebuilds the preview because VMXML now differs
                // from _VMXMLLastRendered.
                await SetParametersAsync(p);
                StateHasChanged();
            });
        }



        protected override bool ShouldRender()
        {
            return true;
        }



        protected override void OnParametersSet()
        {
            // Empty or unchanged XML keeps the previous MetaDescription and ViewClient.
            if ((!String.IsNullOrEmpty(VMXML)) && (VMXML != _VMXMLLastRendered))
            {
                var viewname = this.View;

                MDDesignController.RegisterSSBlazorComp(DesignerGuid, this);

                ViewModelRTCreator viewmodelRunTimeCreator = ViewModelRTCreator.LoadFromXmlString(VMXML);

                viewmodelRunTimeCreator.ModelIndependantDesign = true;

                // The capacity is only a size hint. The grid UI creator built below writes its
                // markup into this buffer.
                System.Text.StringBuilder SB = new System.Text.StringBuilder(VMXML.Length);
                if (viewmodelRunTimeCreator != null)
                {
                    Eco.MVC.WebControlRenderer printableRenderer = new Eco.MVC.BlazorClientMetaRenderer();

                    IViewUICreator viewUICreator = new
                    Eco.CSSGridLayout.CSSGridViewUICreator(printableRenderer, SB, viewmodelRunTimeCreator);

                    Eco.Handles.EcoSpace ecoSpaceToUse = null;

                    // Walks the view model definition with no EcoSpace instance. This produces the
                    // runtime view model and has the CSS grid creator write its layout into SB.
                    var vm = viewmodelRunTimeCreator.Iterate(null, viewUICreator, "RunningModelEcoSpaceBase", typeof(DefaultEcoSpace), ecoSpaceToUse, null, null, false);
                    string extra = "";

                    var rootTaggedValues = viewmodelRunTimeCreator.GetRootTaggedValues();
                    // Each root tagged value becomes an attribute on the root element. Values are
                    // HTML-encoded so a quote cannot end the single-quoted attribute: tag Color
                    // with value a'b gives " Color='a&#39;b'". Tags are inserted as they are.
                    foreach (Eco.UmlRt.ITaggedValue item in rootTaggedValues.TaggedValues)
                    {
                        extra += $" {item.Tag}='{WebUtility.HtmlEncode(item.Value)}'";
                    }

                    // RenderPaus stays true while MetaDescription and ViewClient are replaced. The
                    // finally block clears it even when parsing throws.
                    RenderPaus = true;
                    try
                    {
                        // If the markup does not parse, XDocument.Parse throws before
                        // _VMXMLLastRendered is updated, so the same XML is tried again on the
                        // next parameter set.
                        MetaDescription = XDocument.Parse($"<root name='{viewname}' {extra}>{SB}</root>");

                        _VMXMLLastRendered = VMXML;


                        // A new client is made for each rebuilt view model. The same property is
                        // cascaded to the child in BuildRenderTree.
                        ViewClient = new ServerSideViewClientForModelIndependantDesign(vm);

                        RenderPaus = false;
                    }
                    finally
                    {
                        RenderPaus = false;
                    }
                }
            }


            base.OnParametersSet();
            RenderPaus = false;
        }

        /// <summary>
        /// The sequence numbers are fixed literals, so Blazor can compare the tree between renders.
        /// The stylesheet link carries ToBreakStyleCache as its query string, and ViewClient is
        /// cascaded under the name "ViewClient".
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "link");
            builder.AddAttribute(1, "href", "./Turnkey/StylesInModelCss?" + ToBreakStyleCache);
            builder.AddAttribute(2, "rel", "stylesheet");
            builder.AddAttribute(3, "type", "text/css");
            builder.CloseElement();
            builder.AddMarkupContent(4, "\r\n\r\n");
            builder.OpenComponent<CascadingValue<IViewClient>>(5);
            builder.AddComponentParameter(6, "Name", "ViewClient");
            builder.AddComponentParameter(7, "Value", ViewClient);
            builder.AddComponentParameter(8, "ChildContent", new RenderFragment(childBuilder =>
            {
                childBuilder.OpenComponent<ViewModelRazorUI>(9);
                childBuilder.AddComponentParameter(10, "MetaDescription", MetaDescription);
                childBuilder.AddComponentParameter(11, "RenderPaus", RenderPaus);
                childBuilder.AddComponentParameter(12, "DesignTimeRendering", true);
                // Keeps a reference to the rendered ViewModelRazorUI instance after each render.
                childBuilder.AddComponentReferenceCapture(13, value =>
                {
                    _viewmodelRazorUI = (ViewModelRazorUI)value;
                });
                childBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        [CascadingParameter] public IViewClient ViewClient { get; set; }


        bool RenderPaus { get; set; }
    }

}
