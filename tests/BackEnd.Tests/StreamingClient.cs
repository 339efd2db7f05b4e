/*
 * Wraps an HttpClient to drive the view-model streaming API, keeping one read cursor per VM id.
 * Open calls api/Open, pulls from cursor 0 and stores that answer in First. Pull advances the
 * stored cursor, so a Pull that follows Update or Action calls returns only the changes they
 * caused. MakeThingInCategory chains these calls to create and save objects, and reads their new
 * ids from IdChange messages.
 */
using System.Text;
using Newtonsoft.Json.Linq;

namespace BackEnd.Tests;

/// <summary>Talks to the streaming API as a browser client does: open, pull with a cursor, update, act.</summary>
public class StreamingClient(HttpClient http)
{
    /// <summary>
    /// Maps each VM id to the highest message number seen; a VM not yet pulled reads as cursor 0
    /// through GetValueOrDefault.
    /// </summary>
    readonly Dictionary<string, int> _cursors = new();
    public HttpClient Http => http;

    /// <summary>Opens "id;View" (or MAINMENU;action) and returns the VM id and the root's VMClassId; the first pull is in First.</summary>
    public async Task<(string vmid, string vmclassid)> Open(string vmClassId)
    {
        // The answer holds the VM id before '¤' and may hold a VMClassId after it.
        var answer = (await http.GetStringAsync("api/Open?VMClassId=" + Uri.EscapeDataString(vmClassId))).Split('¤');
        First = await Pull(answer[0], 0);
        var change = First.FirstOrDefault(m => (string)m["CType"] == "ServerUpdateCommand_IdChange");
        // The root id is taken in this order: the NewVMClassId of an IdChange message in the first
        // pull, then the second part of the open answer, then the requested id itself.
        return (answer[0], change != null ? (string)change["NewVMClassId"] : answer.Length > 1 ? answer[1] : vmClassId);
    }

    public List<JObject> First { get; private set; }

    /// <summary>The messages after this client's cursor; the cursor then moves to the newest one.</summary>
    public async Task<List<JObject>> Pull(string vmid, int? cursor = null)
    {
        // An explicit cursor overrides the stored one, and 0 asks for everything from the start.
        var c = cursor ?? _cursors.GetValueOrDefault(vmid);
        var list = JArray.Parse(await http.GetStringAsync($"api/ServerStream?VMId={vmid}&cursor={c}&ClientId=test")).Cast<JObject>().ToList();
        // AppInfo messages are left out of the newest number, and with no other messages newest
        // stays at c. For example, c = 3 with messages numbered 4 and 6 plus an AppInfo gives 6;
        // Math.Max below keeps the cursor from moving back.
        var newest = list.Where(m => (string)m["CType"] != "ServerUpdateCommand_AppInfo").Select(m => (int)m["MNo"]).DefaultIfEmpty(c).Max();
        _cursors[vmid] = Math.Max(c, newest);
        return list;
    }

    /// <summary>
    /// Takes the last matching UpdateAttribute, so a later value in the same batch wins; the result
    /// is null when nothing matches.
    /// </summary>
    public static string Value(IEnumerable<JObject> messages, string vmclassid, string attribute) =>
        messages.LastOrDefault(m => (string)m["CType"] == "ServerUpdateCommand_UpdateAttribute" && (string)m["VMClassId"] == vmclassid && (string)m["Attribute"] == attribute)?["Value"]?.ToString();

    public Task Update(string vmid, string vmclassid, string attribute, string value) =>
        http.GetStringAsync($"api/Update?VMId={vmid}&vMClassId={Uri.EscapeDataString(vmclassid)}&attribute={attribute}&value={Uri.EscapeDataString(value)}");

    public Task<HttpResponseMessage> UpdatePost(string vmid, string vmclassid, string attribute, string value) =>
        http.PostAsync("api/Update", Json(new JObject { ["VMId"] = vmid, ["VMClassId"] = vmclassid, ["Attribute"] = attribute, ["Value"] = value }));

    public Task<string> Action(string vmid, string vmClassName, string action) =>
        http.GetStringAsync($"api/Action?VMId={vmid}&vMClassName={Uri.EscapeDataString(vmClassName)}&action={Uri.EscapeDataString(action)}");

    public static StringContent Json(JToken body) => new(body.ToString(), Encoding.UTF8, "application/json");

    /// <summary>Makes and saves a Category and a Thing in it; returns their external ids.</summary>
    public async Task<(string category, string thing)> MakeThingInCategory(string thingName, string categoryName)
    {
        var (cvm, cid) = await Open("MAINMENU;NewCategory");
        await Update(cvm, cid, "Name", categoryName);
        await Action(cvm, "GLOBAL", "Save");
        var saved = await Pull(cvm);
        // The new VMClassId has the form "id;View", and only the part before ';' is kept; that
        // category id is then written into the thing's Category attribute.
        var category = ((string)saved.First(m => (string)m["CType"] == "ServerUpdateCommand_IdChange")["NewVMClassId"]).Split(';')[0];
        var (tvm, tid) = await Open("MAINMENU;NewThing");
        await Update(tvm, tid, "Name", thingName);
        await Update(tvm, tid, "Category", category);
        await Action(tvm, "GLOBAL", "Save");
        saved = await Pull(tvm);
        var thing = ((string)saved.First(m => (string)m["CType"] == "ServerUpdateCommand_IdChange")["NewVMClassId"]).Split(';')[0];
        return (category, thing);
    }
}
