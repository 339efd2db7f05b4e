/*
 * Exercises sign-in, developer pages and push notification against the shared server. A helper
 * registers a fresh user through the form endpoint, and the sign-in tests then log in with that
 * name through the login form and through a Basic Authorization header on a REST call. The
 * developer tests read diagnostic pages, once on the shared server and once on a separately
 * started server whose settings file is rewritten before start. The push tests connect a SignalR
 * client to ClientPushHub and wait for its pullNowWeGotNews callback, which is triggered either
 * directly for a session group or by a save in another session.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;

namespace BackEnd.Tests;

[Collection("server")]
public class SignInDeveloperPushTests(ServerFixture server)
{
    /// <summary>
    /// Pairs alternating name and value strings, so ("A","1","B","2") becomes the fields A=1 and
    /// B=2; the count must be even, because a trailing single element makes p[1] throw.
    /// </summary>
    internal static FormUrlEncodedContent Form(params string[] pairs) =>
        new(pairs.Chunk(2).Select(p => new KeyValuePair<string, string>(p[0], p[1])));

    internal static async Task<string> Register(HttpClient http)
    {
        // Eight hex characters of a new Guid keep user names distinct across tests and runs that
        // share one server, giving names such as user3f9a0c12.
        var name = "user" + Guid.NewGuid().ToString("N")[..8];
        var response = await http.PostAsync("Account/Register", Form("UserName", name, "Email", name + "@mail.example", "Password", "Secret123!", "ConfirmPassword", "Secret123!"));
        // A successful registration answers with a redirect; any other status fails the calling
        // test here.
        Assert.Equal(System.Net.HttpStatusCode.Redirect, response.StatusCode);
        return name;
    }

    [Fact]
    public async Task J10_registered_user_logs_in_shows_in_account_info_and_pages_and_logs_off()
    {
        // Registration runs on its own client, so whatever session it leaves does not carry into
        // the client that logs in below.
        var name = await Register(server.NewClient(false));
        var http = server.NewClient(false);
        Assert.Contains("Password", await http.GetStringAsync("Account/Login"));
        Assert.Equal(System.Net.HttpStatusCode.Redirect, (await http.PostAsync("Account/Login", Form("UserName", name, "Password", "Secret123!"))).StatusCode);
        // AccountInfo carries the signed-in name in a username element; after LogOff the same call
        // returns an empty root element.
        Assert.Contains("<username>" + name + "</username>", await http.GetStringAsync("api/AccountInfo"));
        Assert.Contains(name, await http.GetStringAsync("Turnkey/LoginSectionPartial"));
        await http.GetAsync("Account/LogOff");
        Assert.Equal("<root></root>", await http.GetStringAsync("api/AccountInfo"));
    }

    [Fact]
    public async Task J10_wrong_password_is_refused_in_the_form_and_in_the_basic_header()
    {
        var name = await Register(server.NewClient(false));
        var http = server.NewClient(false);
        // A wrong form password answers 401 instead of the redirect of a good login, and
        // AccountInfo stays empty.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await http.PostAsync("Account/Login", Form("UserName", name, "Password", "wrong"))).StatusCode);
        Assert.Equal("<root></root>", await http.GetStringAsync("api/AccountInfo"));

        await http.GetAsync("Turnkey/AppReady");
        // Sends a GET to Rest/MySites/Get on a fresh client with a Basic header holding base64 of
        // "name:password", and returns the UserName field of the JSON answer, which is null when
        // the credentials are refused; it blocks on Send and Result because it is a synchronous
        // local function.
        string RestUser(string password)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "Rest/MySites/Get");
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(name + ":" + password)));
            return (string)JObject.Parse(server.NewClient().Send(request).Content.ReadAsStringAsync().Result)["UserName"];
        }
        Assert.Equal(name, RestUser("Secret123!"));
        Assert.Null(RestUser("wrong"));
    }

    [Fact]
    public async Task J11_developer_pages_and_logs_in_debug_mode()
    {
        var http = server.NewClient();
        Assert.Contains("Process", await http.GetStringAsync("Developer/ServerInfo"));
        Assert.Contains("Pool target", await http.GetStringAsync("Developer/MemoryInfo"));
        Assert.Contains("Application_START", await http.GetStringAsync("Developer/Log"));
    }

    [Fact]
    public async Task J11_developer_pages_are_refused_without_debug_mode_unless_the_password_is_right()
    {
        // Starts a separate server whose settings turn debug info off and set a page password; the
        // application name is also changed so the last assertion can tell this server's settings
        // apply.
        using var other = ServerFixture.StartOwn(folder =>
        {
            var settings = Path.Combine(folder, "App_Data", "TurnkeySettings.xml");
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("<ShowDebugInfo>true</ShowDebugInfo>", "<ShowDebugInfo>false</ShowDebugInfo><ShowDebugInfoPassword>pwd</ShowDebugInfoPassword>")
                .Replace("Back end sample", "Back end's sample"));
        });
        var http = other.NewClient();
        // Without the password the page answers with the not-in-debug-mode text, and the staleness
        // query parameter has no visible effect.
        Assert.StartsWith("Turnkey server not in debug mode", await http.GetStringAsync("Developer/ServerInfo?StreamingAppNumberOfMinutesBeforeConsideringStale=7"));
        Assert.DoesNotContain("Stale after 7 minutes", await http.GetStringAsync("Developer/ServerInfo?password=pwd"));
        // A wrong password answers the fixed refusal text, including its trailing space.
        Assert.Equal("Not debug mode or wrong pwd ", await http.GetStringAsync("Developer/Errors?password=nope"));
        Assert.Contains("Process", await http.GetStringAsync("Developer/ServerInfo?password=pwd"));
        Assert.Contains("Application_START", await http.GetStringAsync("Developer/Log?password=pwd"));
        await http.GetAsync("Turnkey/AppReady");
        Assert.Contains("appname=\"Back end's sample\"", await http.GetStringAsync("Turnkey/GlobalActionsMeta2"));
    }

    /// <summary>
    /// Starts a connection to ClientPushHub whose handler completes told when pullNowWeGotNews
    /// arrives; TrySetResult keeps repeated messages from throwing. The handler is registered
    /// before StartAsync so a message arriving right after the connection opens is not missed, and
    /// the caller owns and disposes the connection.
    /// </summary>
    static async Task<(HubConnection hub, TaskCompletionSource told)> JoinHub(ServerFixture server)
    {
        var hub = new HubConnectionBuilder().WithUrl(server.BaseUrl + "ClientPushHub").Build();
        var told = new TaskCompletionSource();
        hub.On("pullNowWeGotNews", () => told.TrySetResult());
        await hub.StartAsync();
        return (hub, told);
    }

    [Fact]
    public async Task J12_a_joined_client_is_told_to_pull_when_asked()
    {
        var (hub, told) = await JoinHub(server);
        await using var _ = hub;
        // Joins this connection to the some-session group; a push for other-session must not
        // complete told, while one for some-session must complete it within ten seconds.
        await hub.InvokeAsync("JoinGroup", hub.ConnectionId, "some-session");
        await hub.InvokeAsync("AskClientToPullNowWeGotNews", "other-session");
        Assert.False(told.Task.IsCompleted);
        await hub.InvokeAsync("AskClientToPullNowWeGotNews", "some-session");
        await told.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task J12_a_change_saved_in_one_session_makes_the_other_sessions_client_pull()
    {
        var writer = new StreamingClient(server.NewClient());
        var (_, thing) = await writer.MakeThingInCategory("Pushed", "PushCategory");
        var reader = server.NewClient();
        // The reader opens the thing's ThingEdit view; the part of the answer before '¤' is its VM
        // id.
        var vm = (await reader.GetStringAsync("api/Open?VMClassId=" + thing + ";ThingEdit")).Split('¤')[0];
        var (hub, told) = await JoinHub(server);
        await using var _ = hub;
        // The reader's pull passes the hub's ConnectionId as ClientId, and the test relies on this
        // to link the reader's VM to the connection that later receives the push.
        await reader.GetStringAsync($"api/ServerStream?VMId={vm}&cursor=0&ClientId={hub.ConnectionId}");

        var (wvm, root) = await writer.Open(thing + ";ThingEdit");
        await writer.Update(wvm, root, "Name", "Pushed again");
        await writer.Action(wvm, "GLOBAL", "Save");
        // The writer's save in its own session must push to the reader's connection within 20
        // seconds.
        await told.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // Pulling from cursor 1 returns the messages after the first, and these must include the
        // Name value saved by the writer.
        var pulled = JArray.Parse(await reader.GetStringAsync($"api/ServerStream?VMId={vm}&cursor=1&ClientId={hub.ConnectionId}")).Cast<JObject>();
        Assert.Contains(pulled, m => (string)m["Attribute"] == "Name" && (string)m["Value"] == "Pushed again");
    }
}
