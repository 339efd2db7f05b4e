/*
 * Integration tests that drive a running back end through plain HTTP, a browser wrapper that waits
 * for rendered text, and StreamingClient's Open, Update, Action and Pull calls against view
 * models. Most tests share the injected server. Tests that need changed settings, an extra
 * assembly or an editable model file call StartOwn, whose callback gets the run folder to change.
 * External services the server calls out to are faked by an HttpListener on a free port, answering
 * a fixed number of requests in order. Assertions read column values through Value(messages, root,
 * column) on what Open or Pull returned.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using static BackEnd.Tests.StreamingClient;

namespace BackEnd.Tests;

/// <summary>
/// Tests in the same xUnit collection share one ServerFixture instance and do not run in parallel
/// with each other, so server state written by one test can be seen by the next.
/// </summary>
[Collection("server")]
public class BlazorDesignMethodsTests(ServerFixture server)
{
    /// <summary>
    /// Wraps a string as a UTF-8 text/xml request body, the form the MDDesign and LocalDesigner
    /// endpoints are posted.
    /// </summary>
    static StringContent Xml(string xml) => new(xml, Encoding.UTF8, "text/xml");

    /// <summary>
    /// The vmxml element holds the ViewModel as serialized text, not as child elements.
    /// DesignPush(g, "Name") gives a ViewModel Designed whose outer class holds a nested class
    /// Thing plus one Column Name with Expression self.Name.
    /// </summary>
    static string DesignPush(string guid, params string[] columns) =>
        new XElement("root", new XElement("designerguid", guid),
            new XElement("vmxml", new XElement("ViewModel", new XAttribute("Name", "Designed"), new XElement("Class", new XAttribute("Name", "Designed"),
                new XElement("Class", new XAttribute("Name", "Thing")), columns.Select(c => new XElement("Column", new XAttribute("Name", c), new XAttribute("Expression", "self." + c))))).ToString())).ToString();

    [Fact]
    public async Task J13_host_page_runs_the_webassembly_client_in_chromium_and_shows_not_found_for_an_unknown_route()
    {
        // The id 4!1 travels in the path; the served page must name the view in data-view and load
        // the Blazor WebAssembly script.
        var page = await server.NewClient().GetStringAsync("appl/ThingEdit/4!1");
        Assert.Contains("data-view=\"ThingEdit\"", page);
        Assert.Contains("_framework/blazor.webassembly.js", page);
        // The first browser needs the client to have rendered the view text; the second, with no
        // view in the path, must reach the not-found text ending in the browser OS.
        using (var browser = new Browser(server.BaseUrl + "appl/ThingEdit/4!1"))
            await browser.WaitFor("View ThingEdit for 4!1 served by " + server.BaseUrl);
        using (var browser = new Browser(server.BaseUrl + "appl"))
            await browser.WaitFor("NOT FOUND!!!!!++ " + server.BaseUrl + " OS: Browser");
    }

    [Fact]
    public async Task J13_not_found_salvages_an_account_login_address_and_BlaApp_opens_a_view()
    {
        // The 302 is asserted directly, so this client is the one made with false. The login
        // ReturnUrl is turned into view AccountLogin with the $null$ id.
        var response = await server.NewClient(false).GetAsync("appl?ReturnUrl=/Account/Login");
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.EndsWith("/appl/AccountLogin/$null$", response.Headers.Location.ToString());
        var page = await server.NewClient().GetStringAsync("BlaApp/Open?view=ThingSeeker&id=$null$");
        Assert.Contains("data-view=\"ThingSeeker\"", page);
        Assert.Contains("name=\"SeekParam\"", page);
    }

    [Fact]
    public async Task J14_a_pushed_view_model_re_renders_the_open_design_component()
    {
        var http = server.NewClient();
        var guid = Guid.NewGuid().ToString();
        (await http.PostAsync("MDDesign/DesignThis", Xml(DesignPush(guid, "Name")))).EnsureSuccessStatusCode();
        using var browser = new Browser(server.BaseUrl + "MDDesign/Index?designerguid=" + guid);
        Assert.DoesNotContain("data-name=\"Count\"", await browser.WaitFor("data-name=\"Name\""));
        // The second push runs as WaitFor's callback while the page is open; Count can only appear
        // if the pushed model re-renders the component.
        await browser.WaitFor("data-name=\"Count\"", async () => await http.PostAsync("MDDesign/DesignThis", Xml(DesignPush(guid, "Name", "Count"))));
    }

    [Fact]
    public async Task J14_style_overview_opens_the_style_checker_and_a_component_assembly_downloads()
    {
        var http = server.NewClient(false);
        await http.GetAsync("Turnkey/AppReady");
        // The style overview answers with a redirect to the style checker view rather than a page.
        Assert.Equal("/appl/MDrivenStyleChecker/$null$", (await http.GetAsync("MDDesign/StyleOverview")).Headers.Location.ToString());
        var checker = new StreamingClient(server.NewClient());
        var (_, root) = await checker.Open("$null$;MDrivenStyleChecker");
        Assert.Equal("Sample text", Value(checker.First, root, "Sample"));

        var folder = Directory.CreateDirectory(Path.Combine(server.RunFolder, "EXT_ComponentsRazor", "Shop"));
        File.WriteAllBytes(Path.Combine(folder.FullName, "ShopComponents.dll"), new byte[] { 1, 2, 3 });
        // The three bytes 01 02 03 form 24 bits split as 000000 010000 001000 000011, which Base64
        // writes as AQID, so the Linux download returns the file's contents.
        Assert.Equal("AQID", await http.GetStringAsync("api/BlazorComponentDownload/ShopComponents/Linux"));
        // The same component asked for the Browser platform yields an empty body.
        Assert.Equal("", await http.GetStringAsync("api/BlazorComponentDownload/ShopComponents/Browser"));
    }

    [Fact]
    public async Task J14_local_designer_updates_change_the_running_view_and_styles_but_only_from_loopback()
    {
        var http = server.NewClient(false);
        // Each column's expression is a string literal, so Designed("First") makes column First
        // evaluate to "First text".
        string Designed(string column) => $"<ViewModel Name='Designed'><Class Name='Designed'><Column Name='{column}' Expression=\"'{column} text'\"/></Class></ViewModel>";
        Assert.StartsWith("ok:", await (await http.PostAsync("LocalDesigner/UpdateViewModel", Xml(Designed("First")))).Content.ReadAsStringAsync());
        var client = new StreamingClient(server.NewClient());
        var (vm, root) = await client.Open("$null$;Designed");
        Assert.Equal("First text", Value(client.First, root, "First"));
        await http.PostAsync("LocalDesigner/UpdateViewModel", Xml(Designed("Second")));
        // Replacing the model while this client holds vm makes the next Pull carry an AppInfo
        // message with LostContext set, so the view must be opened again.
        Assert.True((bool)(await client.Pull(vm)).Single(m => (string)m["CType"] == "ServerUpdateCommand_AppInfo")["LostContext"]);
        await client.Open("$null$;Designed");
        // root is taken from the first Open, so this relies on the reopened view keeping the same
        // root id.
        Assert.Equal("Second text", Value(client.First, root, "Second"));

        // The whole Actions element of the model file is resent with an extra Calm style. The CSS
        // endpoint then renders it as a class rule.
        var actions = XDocument.Load(Path.Combine(server.RunFolder, "App_Data", "SampleModel.model.xml")).Root.Element("Actions");
        actions.Element("StylesInModel").Add(new XElement("Style", new XAttribute("Name", "Calm"), "color: blue;"));
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync("LocalDesigner/UpdateStyles", Xml(actions.ToString()))).StatusCode);
        Assert.Contains(".Calm {color: blue;}", await http.GetStringAsync("Turnkey/StylesInModelCss"));

        var remote = new HttpRequestMessage(HttpMethod.Post, "LocalDesigner/UpdateViewModel") { Content = Xml(Designed("Third")) };
        remote.Headers.Host = "127.0.0.1";
        Assert.Contains("ErrorCode=500", (await http.SendAsync(remote)).Headers.Location.ToString());
    }

    [Fact]
    public async Task J15_a_qr_image_made_by_a_model_action_decodes_back_to_its_text_and_a_bad_barcode_value_is_reported()
    {
        var client = new StreamingClient(server.NewClient());
        var (vm, root) = await client.Open("MAINMENU;NewThing");
        await client.Update(vm, root, "Name", "QR for the thing");
        await client.Action(vm, "ThingEdit", "MakeQR");
        await client.Pull(vm);
        // MakeQR fills the Picture column; the image is fetched by view model, root and column,
        // with generation 1.
        using var bitmap = SKBitmap.Decode(await client.Http.GetByteArrayAsync($"api/GetVMImage?vmid={vm}&vmclassid={root}&col=Picture&generation=1"));
        // The copy to Bgra8888 makes the pixel bytes match the BGRA32 layout given to the
        // luminance source.
        var pixels = bitmap.Copy(SKColorType.Bgra8888);
        var source = new ZXing.RGBLuminanceSource(pixels.Bytes, pixels.Width, pixels.Height, ZXing.RGBLuminanceSource.BitmapFormat.BGRA32);
        // The decoded QR text must equal the Name set before the action.
        Assert.Equal("QR for the thing", new ZXing.QrCode.QRCodeReader().decode(new ZXing.BinaryBitmap(new ZXing.Common.HybridBinarizer(source))).Text);

        // MakeBarcode's result text carries the signature error rather than an image.
        Assert.Contains("BarcodeImage expects this signature", await client.Action(vm, "ThingEdit", "MakeBarcode"));
    }

    [Fact]
    public async Task J15_singleton_and_user_methods_answer_through_rest_for_the_signed_in_user()
    {
        var name = await SignInDeveloperPushTests.Register(server.NewClient(false));
        var http = server.NewClient();
        await http.PostAsync("Account/Login", SignInDeveloperPushTests.Form("UserName", name, "Password", "Secret123!"));
        // The guid of the signed-in user is read here so the purchase link can be checked against
        // it.
        var guid = XElement.Parse(await http.GetStringAsync("api/AccountInfo")).Element("guid").Value;
        var request = new HttpRequestMessage(HttpMethod.Get, "Rest/MySites/Get");
        // The request goes on a fresh client with no login cookie, so Basic credentials alone must
        // identify the user.
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":Secret123!")));
        var sites = JObject.Parse(await (await server.NewClient().SendAsync(request)).Content.ReadAsStringAsync());
        Assert.Equal(server.BaseUrl, (string)sites["SystemUrl"]);
        Assert.StartsWith("https://portal.example/DWV?v=ConsumerPurchase&vLocalGuidId=" + guid + "&vSecurityStamp=", (string)sites["PurchaseUrl"]);
        Assert.EndsWith("&vPayAmount=10&vPayAmountRO=True&vTag=sites&vProduct=site", (string)sites["PurchaseUrl"]);
    }

    [Fact]
    public async Task J15_chat_session_generate_keeps_the_chat_services_answer_and_reports_a_missing_endpoint()
    {
        using var chat = new HttpListener();
        var port = ServerFixture.FreePort();
        chat.Prefixes.Add($"http://localhost:{port}/");
        chat.Start();
        // The fake chat service answers exactly one request, echoing the last message's content
        // with finish_reason stop and total_tokens 7.
        _ = Task.Run(async () =>
        {
            var context = await chat.GetContextAsync();
            var asked = JObject.Parse(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            var answer = new JObject { ["choices"] = new JArray(new JObject { ["message"] = new JObject { ["content"] = "You asked: " + asked["messages"].Last["content"] }, ["finish_reason"] = "stop" }), ["usage"] = new JObject { ["total_tokens"] = 7 } };
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer.ToString()));
            context.Response.Close();
        });

        var client = new StreamingClient(server.NewClient());
        var (vm, root) = await client.Open("MAINMENU;NewChat");
        await client.Update(vm, root, "Question", "What is two and two?");
        await client.Action(vm, "Chat", "Ask");
        // The first Ask has no EndPoint set, so it fails before reaching the listener and leaves
        // the null uriString message in LastStatus.
        Assert.Equal("Value cannot be null. (Parameter 'uriString')", Value(await client.Pull(vm), root, "LastStatus"));
        await client.Update(vm, root, "EndPoint", $"http://localhost:{port}/");
        await client.Update(vm, root, "Key", "key");
        await client.Action(vm, "Chat", "Ask");
        var pulled = await client.Pull(vm);
        Assert.Equal("You asked: What is two and two?", Value(pulled, root, "Answer"));
        Assert.Equal("stop", Value(pulled, root, "LastStatus"));
        // TotalTokens comes from usage.total_tokens in the fake answer.
        Assert.Equal("7", Value(pulled, root, "TotalTokens"));
    }

    [Fact]
    public async Task J15_token_refresh_stores_new_tokens_and_keeps_the_refresh_token_when_none_comes_back()
    {
        using var endpoint = new HttpListener();
        var port = ServerFixture.FreePort();
        endpoint.Prefixes.Add($"http://localhost:{port}/");
        endpoint.Start();
        // Two answers are served in order; the second omits refresh_token.
        _ = Task.Run(async () =>
        {
            foreach (var answer in new[] { "{\"access_token\":\"a1\",\"refresh_token\":\"r1\"}", "{\"access_token\":\"a2\"}" })
            {
                var context = await endpoint.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer));
                context.Response.Close();
            }
        });
        using var own = ServerFixture.StartOwn(folder =>
        {
            var settings = Path.Combine(folder, "App_Data", "TurnkeySettings.xml");
            // OpenID settings are spliced in before the closing TurnkeySettings tag of the private
            // server's copy, pointing its token endpoint at the listener.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("</TurnkeySettings>", $"<OpenID_TokenEndPoint>http://localhost:{port}/</OpenID_TokenEndPoint><OpenID_ClientId>c</OpenID_ClientId>" +
                "<OpenIDConnectScope>s</OpenIDConnectScope><OpenIDConnectRedirectUrl>http://localhost/</OpenIDConnectRedirectUrl><OpenIDConnectAppSecret>x</OpenIDConnectAppSecret></TurnkeySettings>"));
        });
        var name = await SignInDeveloperPushTests.Register(own.NewClient(false));
        var client = new StreamingClient(own.NewClient());
        await client.Http.PostAsync("Account/Login", SignInDeveloperPushTests.Form("UserName", name, "Password", "Secret123!"));
        var (vm, root) = await client.Open("$null$;MySites");
        await client.Action(vm, "MySites", "RefreshTokens");
        var pulled = await client.Pull(vm);
        Assert.Equal("ok", Value(pulled, root, "TokenStatus"));
        // Tokens shows the access and refresh tokens joined by a space.
        Assert.Equal("a1 r1", Value(pulled, root, "Tokens"));
        await client.Action(vm, "MySites", "RefreshTokens");
        // The second answer had no refresh token, so r1 from the first one is kept beside the new
        // a2.
        Assert.Equal("a2 r1", Value(await client.Pull(vm), root, "Tokens"));
    }

    [Fact]
    public async Task J15_view_state_cookie_is_filled_with_the_current_view()
    {
        var client = new StreamingClient(server.NewClient());
        var (vm, root) = await client.Open("MAINMENU;NewThing");
        await client.Action(vm, "ThingEdit", "KeepView");
        // KeepView stores the current view name, read back through the KeptView column.
        Assert.Equal("ThingEdit", Value(await client.Pull(vm), root, "KeptView"));
    }

    [Fact]
    public async Task J15_live_update_adds_an_attribute_to_the_prototype_model_file()
    {
        // A private server is used because the actions rewrite its SampleModel.model.xml.
        using var own = ServerFixture.StartOwn(null);
        var client = new StreamingClient(own.NewClient());
        // The model file is reloaded on each call, so every check sees what was last written to
        // disk.
        IEnumerable<string> ThingAttributes() => XDocument.Load(Path.Combine(own.RunFolder, "App_Data", "SampleModel.model.xml")).Root.Elements("Class")
            .Single(c => (string)c.Attribute("Name") == "Thing").Elements("Attribute").Select(a => (string)a.Attribute("Name"));
        // Each change opens a new ModelChange view, sets AttributeName and runs the named action.
        async Task Change(string action, string name)
        {
            var (vm, root) = await client.Open("$null$;ModelChange");
            await client.Update(vm, root, "AttributeName", name);
            await client.Action(vm, "ModelChange", action);
        }
        await Change("AddThingAttribute", "Colour");
        Assert.Contains("Colour", ThingAttributes());
        await Change("DropThingMember", "Colour");
        Assert.DoesNotContain("Colour", ThingAttributes());
        // Re-adding a dropped name, then adding Size, must leave both attributes, so an add
        // neither fails on a name used before nor removes earlier attributes.
        await Change("AddThingAttribute", "Colour");
        await Change("AddThingAttribute", "Size");
        Assert.Contains("Colour", ThingAttributes());
        Assert.Contains("Size", ThingAttributes());
    }

    [Fact]
    public async Task J15_a_method_is_served_by_the_assembly_in_EXT_LateBoundAssembly()
    {
        // The late-bound assembly is found by swapping BackEnd.Tests for LateBound in this test's
        // output path.
        var built = Path.Combine(AppContext.BaseDirectory.Replace("BackEnd.Tests", "LateBound"), "TurnKey_ExternalLateBound.dll");
        using var own = ServerFixture.StartOwn(folder =>
            File.Copy(built, Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "EXT_LateBoundAssembly")).FullName, "TurnKey_ExternalLateBound.dll")));
        var client = new StreamingClient(own.NewClient());
        var (vm, root) = await client.Open("MAINMENU;NewThing");
        await client.Update(vm, root, "Name", "quiet");
        // The Shout column is served by the copied assembly; Name "quiet" gives "QUIET".
        Assert.Equal("QUIET", Value(await client.Pull(vm), root, "Shout"));
    }
}
