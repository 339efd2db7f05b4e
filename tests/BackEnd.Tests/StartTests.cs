/*
 * Checks server start-up. The first test reads the AppReady answer and looks for the banner, base
 * URL and application name in the captured console output. The second removes the
 * MDrivenServerUser setting before starting its own server and expects the code's error message on
 * the first page.
 */
using System.Net;

namespace BackEnd.Tests;

[Collection("server")]
public class StartTests(ServerFixture server)
{
    [Fact]
    public async Task Started_server_prints_banner_logs_settings_and_answers_AppReady()
    {
        var response = await server.NewClient().GetAsync("Turnkey/AppReady");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("App ready", await response.Content.ReadAsStringAsync());
        Assert.Contains("This is MDriven Turnkey", server.Output);
        // Trimming the trailing slash lets the match succeed whether or not the printed URL ends
        // in one.
        Assert.Contains(server.BaseUrl.TrimEnd('/'), server.Output);
        Assert.Contains("ApplicationName: Back end sample", server.Output);
    }

    [Fact]
    public async Task Missing_MDrivenServerUser_gives_the_codes_own_message_on_first_page()
    {
        using var other = ServerFixture.StartOwn(folder =>
        {
            var settings = Path.Combine(folder, "App_Data", "TurnkeySettings.xml");
            // Replacing the element with an empty string deletes the setting entirely, so the
            // Timedout page must report it as not set.
            File.WriteAllText(settings, File.ReadAllText(settings).Replace("<MDrivenServerUser>a</MDrivenServerUser>", ""));
        });
        var response = await other.NewClient().GetAsync("Turnkey/Timedout");
        Assert.Contains("The TurnKeySetting_MDrivenServerUser is not set", await response.Content.ReadAsStringAsync());
    }
}
