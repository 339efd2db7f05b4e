using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json.Linq;

namespace BackEnd.Tests;

/// <summary>Headless Chromium (Debian's chromium) driven over the DevTools protocol: opens a page and reads its DOM as it changes.</summary>
public sealed class Browser : IDisposable
{
    readonly Process _process;
    readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Each instance gets its own profile folder. Dispose also uses this path to find and kill the
    /// process tree.
    /// </summary>
    readonly string _profile = Path.Combine(Path.GetTempPath(), "backend-chromium-" + Guid.NewGuid().ToString("N"));
    int _id;

    public Browser(string url)
    {
        var flags = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync";
        // Port 0 lets Chromium choose the debugging port, which is then read from its stderr.
        _process = Process.Start(new ProcessStartInfo("chromium", $"{flags} --user-data-dir={_profile} --remote-debugging-port=0 {url}") { RedirectStandardError = true });
        const string listening = "DevTools listening on ";
        string line;
        var said = new StringBuilder();
        while ((line = _process.StandardError.ReadLine()) != null && !line.StartsWith(listening)) said.AppendLine(line);
        if (line == null) throw new Exception("chromium did not start:\n" + said);
        // The rest of stderr is drained so the redirected pipe cannot fill and stall Chromium.
        _ = _process.StandardError.ReadToEndAsync();
        var port = new Uri(line.Substring(listening.Length)).Port;
        // The first target of type "page" is the tab opened on the given URL.
        var pages = JArray.Parse(new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/json/list").Result);
        _socket.ConnectAsync(new Uri((string)pages.First(p => (string)p["type"] == "page")["webSocketDebuggerUrl"]), CancellationToken.None).Wait();
    }

    async Task<JObject> Send(string method, JObject parameters)
    {
        // Calls must not overlap. Each waits for the reply with its own id and discards every
        // other message, including protocol events.
        var id = ++_id;
        await _socket.SendAsync(Encoding.UTF8.GetBytes(new JObject { ["id"] = id, ["method"] = method, ["params"] = parameters }.ToString()), WebSocketMessageType.Text, true, CancellationToken.None);
        var buffer = new byte[1 << 16];
        while (true)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult r;
            // A message larger than the 64 KiB buffer arrives in parts and is joined before
            // parsing.
            do { r = await _socket.ReceiveAsync(buffer, CancellationToken.None); message.Write(buffer, 0, r.Count); } while (!r.EndOfMessage);
            var answer = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
            if ((int?)answer["id"] == id) return answer;
        }
    }

    public async Task<string> Html() =>
        (string)(await Send("Runtime.evaluate", new JObject { ["expression"] = "document.body ? document.body.innerHTML : ''", ["returnByValue"] = true }))["result"]["result"]["value"];

    /// <summary>The page's HTML once it holds the text; meanwhile nudge runs every half second.</summary>
    public async Task<string> WaitFor(string text, Func<Task> nudge = null)
    {
        var html = "";
        // The deadline is 60 seconds, polled every half second. The nudge runs only after a poll
        // that misses.
        for (var until = DateTime.Now.AddSeconds(60); DateTime.Now < until; await Task.Delay(500))
        {
            if ((html = await Html()).Contains(text)) return html;
            if (nudge != null) await nudge();
        }
        throw new TimeoutException("The page never showed " + text + ":\n" + html);
    }

    public void Dispose()
    {
        // The chromium wrapper script does not take its browser down with it; its profile names the whole tree.
        try { _process.Kill(true); Process.Start("pkill", "-f " + _profile).WaitForExit(5000); } catch { }
        try { Directory.Delete(_profile, true); } catch { }
    }
}
