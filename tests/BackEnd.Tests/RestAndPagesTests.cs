using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;

namespace BackEnd.Tests;

[Collection("server")]
public class RestAndPagesTests(ServerFixture server)
{
    async Task<(HttpClient http, string thing)> Thing(string name)
    {
        var http = server.NewClient();
        await http.GetAsync("Turnkey/AppReady");
        var (_, thing) = await new StreamingClient(http).MakeThingInCategory(name, name + " category");
        return (http, thing);
    }

    [Fact]
    public async Task J8_rest_get_and_post_with_form_fields_files_and_raw_body()
    {
        var (http, thing) = await Thing("Rasp");
        var got = JObject.Parse(await http.GetStringAsync($"Rest/ThingRest/Get/{thing}"));
        Assert.Equal("Rasp", (string)got["Name"]);
        Assert.Equal("Get", (string)got["Verb"]);

        var form = new MultipartFormDataContent { { new StringContent("Rasp2"), "Name" }, { new StringContent("9"), "Count" } };
        var file = new ByteArrayContent(new byte[] { 1, 2, 3 });
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(file, "upload", "data.bin");
        var posted = JObject.Parse(await (await http.PostAsync($"Rest/ThingRest/Post/{thing}", form)).Content.ReadAsStringAsync());
        Assert.Equal("Post", (string)posted["Verb"]);
        Assert.Equal(9, (int)posted["Count"]);
        Assert.Equal("data.bin", (string)posted["FormFiles"][0]["FileName"]);

        var raw = await http.PutAsync($"Rest/ThingRest/Put/{thing}", new StringContent("notes in the body"));
        Assert.Equal("notes in the body", (string)JObject.Parse(await raw.Content.ReadAsStringAsync())["STRINGCONTENT"]);

        var again = JObject.Parse(await server.NewClient().GetStringAsync($"TurnkeyRest/Get?command=ThingRest&id={thing}"));
        Assert.Equal("Rasp2", (string)again["Name"]);
        Assert.Single(again["FormFiles"]);
    }

    [Fact]
    public async Task Rest_refuses_view_without_RestAllowed_and_honours_status_raw_json_and_cors()
    {
        var (http, thing) = await Thing("Awl");
        Assert.Equal("Must set RestAllowed on VM ThingEdit", await http.GetStringAsync($"Rest/ThingEdit/Get/{thing}"));
        Assert.Equal("{\"thing\":\"Awl\"}", await http.GetStringAsync($"Rest/ThingJson/Get/{thing}"));

        var bad = await http.PostAsync($"Rest/ThingRest/Post/{thing}", new MultipartFormDataContent { { new StringContent("bad"), "Name" } });
        Assert.Equal(HttpStatusCode.BadRequest, bad.StatusCode);
        Assert.Equal("bad name", await bad.Content.ReadAsStringAsync());

        var allowed = new HttpRequestMessage(HttpMethod.Get, $"Rest/ThingJson/Get/{thing}");
        allowed.Headers.Add("Origin", "http://Allowed.example");
        Assert.True((await http.SendAsync(allowed)).Headers.Contains("Access-Control-Allow-Credentials"));
        var other = new HttpRequestMessage(HttpMethod.Get, $"Rest/ThingJson/Get/{thing}");
        other.Headers.Add("Origin", "http://other.example");
        Assert.False((await http.SendAsync(other)).Headers.Contains("Access-Control-Allow-Credentials"));
    }

    [Fact]
    public async Task J9_index_page_meta_and_menus_are_built_from_the_model()
    {
        var (http, _) = await Thing("Vise");
        var index = await http.GetStringAsync("");
        Assert.Contains("data-view=\"Index\"", index);
        Assert.Contains("<td>Vise</td>", index);
        Assert.Contains("name=\"Name\"", await http.GetStringAsync("Turnkey/ViewMeta?view=ThingEdit"));
        Assert.Contains("<root name='ThingEdit'", await http.GetStringAsync("Turnkey/ViewMetaBlazorClient?view=ThingEdit"));
        Assert.Contains("Name=\"NewThing\"", await http.GetStringAsync("Turnkey/GlobalActionsMeta"));
        Assert.Contains("name=\"NewThing\"", await http.GetStringAsync("Turnkey/GlobalActionsMeta2"));
        Assert.Contains("ng-model='ThingEdit.Name'", await http.GetStringAsync("Turnkey/AngularPage?name=ThingEdit&id=$null$"));
        var expander = Path.Combine(Directory.CreateDirectory(Path.Combine(server.RunFolder, "Views", "EXT_OverridePages")).FullName, "ThingRest.tagexpander.cshtml");
        File.WriteAllText(expander, "<p>%Name.expression% %Nope.expression%</p>");
        Assert.Contains("<p>self.Name %Nope.expression%</p>", await http.GetStringAsync("Turnkey/AngularPage?name=ThingRest&id=$null$"));
        Assert.Contains("AngularModalPageDynamicTemplate", await http.GetStringAsync("Turnkey/AngularModalPage?name=CategoryEdit&id=$null$"));
        Assert.Contains("data-popup=\"True\"", await http.GetStringAsync("Turnkey/AngularModalPage?name=CategoryEdit&id=$null$&isPopUp=true"));
        Assert.Contains("self.Count := self.Count + 1", await http.GetStringAsync("Turnkey/AngularPageDebug?name=ThingEdit&id=$null$&debug=debug"));
        Assert.Contains("id=\"app\"", await http.GetStringAsync("App/AngularApp"));
        Assert.Contains("data-usercontrol=\"true\"", await http.GetStringAsync("App/AngularAppUC"));
        Assert.Contains("<li>Things: ManyAssociation</li>", await http.GetStringAsync("Turnkey/DevelopmentViewModelChosen?ViewModelPicker=Index"));
        Assert.Contains("Picture: NativeType", await http.GetStringAsync("Turnkey/Development?view=ThingEdit"));
        Assert.Contains("timed out", await http.GetStringAsync("Turnkey/Timedout"));
        Assert.Contains(".Warning {color: red;}", await http.GetStringAsync("Turnkey/StylesInModelCss"));
    }

    [Fact]
    public async Task Mvc_view_shows_page_other_views_redirect_to_the_client_and_unknown_urls_to_RedirectView()
    {
        var (http, thing) = await Thing("Tongs");
        var noRedirect = server.NewClient(followRedirects: false);
        await noRedirect.GetAsync("Turnkey/AppReady");
        var toClient = await noRedirect.GetAsync($"MVC/ThingEdit/{thing}");
        Assert.Equal(HttpStatusCode.Redirect, toClient.StatusCode);
        Assert.Equal($"/App#/ThingEdit/{thing}", toClient.Headers.Location.OriginalString);
        Assert.Contains("data-view=\"Index\"", await http.GetStringAsync("MVC/Index/$null$"));

        var missing = await noRedirect.GetAsync("no/such/page");
        Assert.StartsWith("/DWV/RedirectView/$null$?ErrorCode=404", missing.Headers.Location.OriginalString);
        var shown = await http.GetStringAsync("no/such/page");
        Assert.Contains("<span class=\"value\">no/such/page</span>", shown);
        Assert.Contains("<span class=\"value\">418</span>", await http.GetStringAsync("DWV/RedirectView/$null$?ErrorCode=418"));
        Assert.Contains("<span class=\"value\">419</span>", await http.GetStringAsync("DWV?v=RedirectView&ErrorCode=419"));
        Assert.StartsWith("/DWV/RedirectView", (await noRedirect.GetAsync("Error/Error?statusCode=404")).Headers.Location.OriginalString);
        var start = await noRedirect.GetAsync("Turnkey/StartUpView?redirectUrl=%2FApp");
        Assert.Equal("/App/Index", start.Headers.Location.OriginalString);
    }
}
