using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using static BackEnd.Tests.StreamingClient;

namespace BackEnd.Tests;

[Collection("server")]
public class FilesGridsInfoTests(ServerFixture server)
{
    /// <summary>
    /// Message types are matched by the full "ServerUpdateCommand_" prefix plus the given name.
    /// </summary>
    static bool Is(JObject m, string type) => (string)m["CType"] == "ServerUpdateCommand_" + type;

    /// <summary>
    /// The file part must be named "File" and carry the file name. The other fields are plain form
    /// parts.
    /// </summary>
    static MultipartFormDataContent Upload(string vm, string vmclassid, string target, string name, byte[] bytes) => new()
    {
        { new StringContent(vm), "vmid" }, { new StringContent(vmclassid), "vmclassid" }, { new StringContent(name), "filename" },
        { new StringContent(target), "target" }, { new ByteArrayContent(bytes), "File", name }
    };

    [Fact]
    public async Task J5_uploaded_image_and_file_come_back_and_an_actions_report_downloads()
    {
        var client = new StreamingClient(server.NewClient());
        var (vm, root) = await client.Open("MAINMENU;NewThing");
        var picture = new byte[] { 0x89, 0x50, 0x4e, 0x47, 1, 2, 3 };
        Assert.Equal(HttpStatusCode.OK, (await client.Http.PostAsync("api/UploadFileMultiPart", Upload(vm, root, "ThingEdit.Picture", "p.png", picture))).StatusCode);
        await client.Http.PostAsync("api/UploadFileMultiPart", Upload(vm, root, "Manual", "manual.txt", Encoding.UTF8.GetBytes("read me")));
        var pulled = await client.Pull(vm);
        Assert.Equal("p.png", Value(pulled, root, "Picture_FileName"));
        // The image comes back unchanged and is compared byte for byte.
        Assert.Equal(picture, await client.Http.GetByteArrayAsync($"api/GetVMImage?vmid={vm}&vmclassid={root}&col=Picture&generation=1"));
        // The Picture value is a relative URL. The leading "./" is trimmed so it resolves against
        // the client's base address.
        Assert.Equal(picture, await client.Http.GetByteArrayAsync(Value(pulled, root, "Picture").TrimStart('.', '/')));
        var file = await client.Http.GetAsync($"api/GetVMFile?vmid={vm}&vmclassid={root}&col=Manual");
        Assert.Equal("read me", await file.Content.ReadAsStringAsync());
        Assert.Equal("manual.txt", file.Content.Headers.ContentDisposition.FileName);

        await client.Update(vm, root, "Name", "Reported");
        await client.Action(vm, "ThingEdit", "MakeReport");
        var ready = (await client.Pull(vm)).Single(m => Is(m, "ReportReadyForDownload"));
        // Only path and query are kept, with the leading slash removed, so the request resolves
        // under the base address.
        var report = await client.Http.GetAsync(new Uri((string)ready["DownloadUrl"]).PathAndQuery.TrimStart('/'));
        Assert.Equal("Report on Reported", await report.Content.ReadAsStringAsync());
        Assert.Equal("thing.txt", report.Content.Headers.ContentDisposition.FileName);
    }

    [Fact]
    public async Task Files_with_unknown_ids_give_the_codes_answers()
    {
        var client = new StreamingClient(server.NewClient());
        var (vm, root) = await client.Open("MAINMENU;NewThing");
        // An unknown vm or column gives 204 for images. Files and reports instead redirect to an
        // error page.
        Assert.Equal(HttpStatusCode.NoContent, (await client.Http.GetAsync($"api/GetVMImage?vmid=nope&vmclassid={root}&col=Picture&generation=1")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.Http.GetAsync($"api/GetVMImage?vmid={vm}&vmclassid={root}&col=NoSuchColumn&generation=1")).StatusCode);
        var noRedirect = server.NewClient(followRedirects: false);
        var noFile = await noRedirect.GetAsync($"api/GetVMFile?vmid=nope&vmclassid={root}&col=Manual");
        Assert.Contains("ErrorCode=404", noFile.Headers.Location.OriginalString);
        var noReport = await noRedirect.GetAsync($"api/GetPendingReport?vmid={vm}&id=nope");
        // The error text is URL-encoded with '+' for spaces, so both are undone before searching.
        Assert.Contains("GetPendingReport failed", Uri.UnescapeDataString(noReport.Headers.Location.OriginalString).Replace('+', ' '));
        Assert.Empty(await client.Http.GetByteArrayAsync("GetExpectedImg/nosuchimage-1"));
    }

    [Fact]
    public async Task J6_grid_exports_as_tab_separated_and_xml_and_pasted_rows_are_written()
    {
        var client = new StreamingClient(server.NewClient());
        var (category, _) = await client.MakeThingInCategory("Gridthing", "Gridcat");
        var (vm, root) = await client.Open("$null$;ThingSeeker");
        await client.Update(vm, root, "SeekParam", "Gridthing");
        await client.Action(vm, "ThingSeeker", "Search");
        await client.Pull(vm);
        // The export answers "ok" at once. The file itself is announced by ReportReadyForDownload
        // on the next pull.
        Assert.Equal("ok", await client.Http.GetStringAsync($"api/ExportTabSep?VMId={vm}&allOrJustPage=false"));
        var ready = (await client.Pull(vm)).Single(m => Is(m, "ReportReadyForDownload"));
        var tabs = await client.Http.GetStringAsync(new Uri((string)ready["DownloadUrl"]).PathAndQuery.TrimStart('/'));
        // A leading BOM is trimmed. Every cell is followed by a tab, and rows end with CRLF.
        Assert.Equal("Name\tCount\t\r\nGridthing\t0\t", tabs.TrimStart('\uFEFF'));

        var (cvm, _) = await client.Open(category + ";CategoryEdit");
        var xml = await client.Http.GetStringAsync($"api/ExcelPlugin?VMId={cvm}");
        // The apostrophe is escaped as &apos; because attributes are single-quoted.
        Assert.Contains("<column name='Name' presentation='Thing&apos;s name' datatype='String'/>", xml);
        Assert.Contains("<Name>Gridthing</Name>", xml);

        // The header row names the columns. The existing Gridthing row gets Count 12, and Pasted
        // is added as a new row.
        var paste = new FormUrlEncodedContent(new Dictionary<string, string> { ["vmid"] = vm, ["pastedata"] = "Name\tCount\nGridthing\t12\nPasted\t5" });
        (await client.Http.PostAsync("api/ExcelPlugin", paste)).EnsureSuccessStatusCode();
        // Without Save, a separate session would not see the pasted rows.
        await client.Action(vm, "GLOBAL", "Save");
        var seen = await new StreamingClient(server.NewClient()).Http.GetStringAsync("MVC/Index/$null$");
        Assert.Contains("<td>Pasted</td>  <td>5</td>", seen);
        Assert.Contains("<td>Gridthing</td>  <td>12</td>", seen);
        Assert.Equal("<root/>", await client.Http.GetStringAsync("api/ExcelPlugin?VMId=nope"));
    }

    [Fact]
    public async Task J7_logging_account_info_site_password_and_license_answer_from_the_app()
    {
        var http = server.NewClient();
        Assert.Equal("<root></root>", await http.GetStringAsync("api/AccountInfo"));
        var register = new FormUrlEncodedContent(new Dictionary<string, string> { ["UserName"] = "siteowner", ["Email"] = "o@x.example", ["Password"] = "Secret-123", ["ConfirmPassword"] = "Secret-123" });
        (await http.PostAsync("Account/Register", register)).EnsureSuccessStatusCode();
        Assert.StartsWith("<root><username>siteowner</username><guid>", await http.GetStringAsync("api/AccountInfo"));

        Assert.Equal("<root><error>Site not found or not owned</error></root>", await http.GetStringAsync("api/MDrivenDesignerAsksPortalForServerPWD?site=list"));
        var client = new StreamingClient(http);
        var (vm, _) = await client.Open("$null$;MySites");
        await client.Action(vm, "MySites", "AddSite");
        Assert.Equal("<root><site>https://site.example</site></root>", await http.GetStringAsync("api/MDrivenDesignerAsksPortalForServerPWD?site=list"));
        // The site lookup ignores case, and the & in the password is escaped.
        Assert.Equal("<root><user>siteuser</user><pwd>site&amp;pwd</pwd><error/></root>", await http.GetStringAsync("api/MDrivenDesignerAsksPortalForServerPWD?site=https://SITE.example"));
        // A new client has no login cookie and so gets "Not logged in".
        Assert.Equal("<root><error>Not logged in</error></root>", await server.NewClient().GetStringAsync("api/MDrivenDesignerAsksPortalForServerPWD?site=list"));

        Assert.Contains("<row>", await http.GetStringAsync("api/Logging"));
        Assert.Equal("<root info='issue with ITurnkeyPortalApiCall' />", await http.GetStringAsync("api/CheckLicense?xml=x"));
        Assert.Equal("<root info='issue with ITurnkeyPortalApiCall' />", await http.GetStringAsync("api/CheckTransactions?xml=x"));
    }

    [Fact]
    public async Task J7_portal_push_with_good_signature_rewrites_settings_and_bad_one_is_refused()
    {
        using var rsa = RSA.Create(2048);
        // The server verifies pushes against this public key, while the test signs with the
        // matching private key.
        File.WriteAllText(Path.Combine(server.RunFolder, "App_Data", "PortalPublicKey.pem"), rsa.ExportSubjectPublicKeyInfoPem());
        var page = Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>pushed</p>"));
        var settings = "<TurnkeySettings settingsfile=\"true\"><ApplicationName>Pushed name</ApplicationName><MDrivenServerUser>a</MDrivenServerUser><TurnkeyClean>true</TurnkeyClean>" +
            $"<ViewOverrides><Override name=\"Pushed\" extension=\"cshtml\"><content>{page}</content><pageScript/><pageStyle/></Override></ViewOverrides></TurnkeySettings>";
        var overrides = Directory.CreateDirectory(Path.Combine(server.RunFolder, "Views", "EXT_OverridePages")).FullName;
        string Sign(string s) => Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(s), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        var http = server.NewClient();

        // A signature over the settings plus one trailing space must fail verification.
        var bad = new JObject { ["PortalSuggestsRestart"] = false, ["PortalSuggestsSettings"] = settings, ["PortalSignatureOfSettings"] = Sign(settings + " ") };
        Assert.StartsWith("Sorry - message not verifiable from Portal", await (await http.PostAsync("api/PortalPush", Json(bad))).Content.ReadAsStringAsync());

        var good = new JObject { ["PortalSuggestsRestart"] = false, ["PortalSuggestsSettings"] = settings, ["PortalSignatureOfSettings"] = Sign(settings) };
        var answer = await (await http.PostAsync("api/PortalPush", Json(good))).Content.ReadAsStringAsync();
        Assert.EndsWith(" and it worked", answer);
        Assert.Contains("Pushed name", File.ReadAllText(Path.Combine(server.RunFolder, "App_Data", "TurnkeySettings.xml")));
        // The override content travels base64-encoded and is written decoded to Pushed.cshtml.
        Assert.Equal("<p>pushed</p>", File.ReadAllText(Path.Combine(overrides, "Pushed.cshtml")));
    }
}
