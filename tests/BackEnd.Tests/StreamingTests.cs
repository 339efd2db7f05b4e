/*
 * Tests the streaming API through StreamingClient: opening views, cursor pulls, updates by GET,
 * POST and batch, the Save, Undo, Redo and Cancel actions, row clicks, drag and drop, roundtrip
 * markers and modal views. Each test finds messages by CType, using Is for the
 * ServerUpdateCommand_ prefix and Value for the last attribute update. After a Save, the root
 * takes a new VMClassId from the IdChange message, and later reads use that id.
 */
using Newtonsoft.Json.Linq;
using static BackEnd.Tests.StreamingClient;

namespace BackEnd.Tests;

[Collection("server")]
public class StreamingTests(ServerFixture server)
{
    /// <summary>
    /// Adds the prefix, so Is(m, "AppInfo") matches a CType of ServerUpdateCommand_AppInfo.
    /// </summary>
    static bool Is(JObject m, string type) => (string)m["CType"] == "ServerUpdateCommand_" + type;

    [Fact]
    public async Task J2_model_file_brings_up_the_views_and_an_edited_file_makes_clients_reload()
    {
        var client = new StreamingClient(server.NewClient());
        var (vm, _) = await client.Open("$null$;Index");
        Assert.Contains(client.First, m => Is(m, "UpdateAttribute") && (string)m["Attribute"] == "_ViewModelPresentation" && (string)m["Value"] == "Index");
        var model = Path.Combine(server.RunFolder, "App_Data", "SampleModel.model.xml");
        // Touching the model file's write time and waiting a second must make the next pull on the
        // old VM report LostContext, while a view opened afterwards reports none.
        File.SetLastWriteTime(model, DateTime.Now);
        await Task.Delay(1000);
        var after = await client.Pull(vm);
        Assert.True((bool)after.Single(m => Is(m, "AppInfo"))["LostContext"]);
        var (again, _) = await client.Open("$null$;Index");
        Assert.False((bool)client.First.Single(m => Is(m, "AppInfo"))["LostContext"]);
    }

    [Fact]
    public async Task J3_open_pull_update_and_read_single()
    {
        var client = new StreamingClient(server.NewClient());
        var (vm, root) = await client.Open("MAINMENU;NewThing");
        // A new Thing starts with Count 0 and is already marked dirty before any edit.
        Assert.Equal("0", Value(client.First, root, "Count"));
        Assert.Contains(client.First, m => Is(m, "AppInfo") && (bool)m["IsDirty"]);
        await client.Update(vm, root, "Name", "Hammer");
        (await client.UpdatePost(vm, root, "Count", "7")).EnsureSuccessStatusCode();
        var many = new JArray(new JObject { ["VMId"] = vm, ["VMClassId"] = root, ["Attribute"] = "Active", ["Value"] = "true" });
        (await client.Http.PostAsync("api/UpdateMany", Json(many))).EnsureSuccessStatusCode();
        var next = await client.Pull(vm);
        Assert.Equal("Hammer", Value(next, root, "Name"));
        Assert.Equal("7", Value(next, root, "Count"));
        Assert.Equal("true", Value(next, root, "Active"));
        // ReadSingle is given x as vMClassId and still answers Count 7.
        Assert.Equal("7", await client.Http.GetStringAsync($"api/ReadSingle?VMId={vm}&vMClassId=x&attribute=Count"));

        await client.Action(vm, "GLOBAL", "Save");
        // After Save, UpdateMany still targets the old root id, yet the new Count is read back
        // under the saved id.
        var saved = (string)(await client.Pull(vm)).Single(m => Is(m, "IdChange"))["NewVMClassId"];
        many[0]["Attribute"] = "Count";
        many[0]["Value"] = "8";
        (await client.Http.PostAsync("api/UpdateMany", Json(many))).EnsureSuccessStatusCode();
        Assert.Equal("8", Value(await client.Pull(vm), saved, "Count"));
    }

    [Fact]
    public async Task J4_action_save_seen_from_new_session_and_undo_reverts()
    {
        var client = new StreamingClient(server.NewClient());
        var (vm, root) = await client.Open("MAINMENU;NewThing");
        await client.Update(vm, root, "Name", "Drill");
        await client.Update(vm, root, "Active", "true");
        // AddOne answers ok once Name and Active are set; Disabled_action_does_nothing shows the
        // same action disabled on a fresh Thing.
        Assert.Equal("ok", await client.Action(vm, "ThingEdit", "AddOne"));
        Assert.Equal("1", Value(await client.Pull(vm), root, "Count"));
        // Undo takes Count back to 0, and Redo restores 1 before the save, so the other session
        // must see Count 1.
        await client.Action(vm, "GLOBAL", "Undo");
        Assert.Equal("0", Value(await client.Pull(vm), root, "Count"));
        await client.Action(vm, "GLOBAL", "Redo");
        await client.Action(vm, "GLOBAL", "Save");
        var saved = await client.Pull(vm);
        var id = (string)saved.Single(m => Is(m, "IdChange"))["NewVMClassId"];

        // A fresh client opens the saved id, so its values come from the saved state and not from
        // the first session.
        var other = new StreamingClient(server.NewClient());
        await other.Open(id);
        Assert.Equal("Drill", Value(other.First, id, "Name"));
        Assert.Equal("1", Value(other.First, id, "Count"));
    }

    [Fact]
    public async Task J4_row_click_drag_drop_and_roundtrip()
    {
        var client = new StreamingClient(server.NewClient());
        var (category, thing) = await client.MakeThingInCategory("Saw", "Wood");
        // The second category holds Plane, which is later dropped onto the first category's row.
        var (_, loose) = await client.MakeThingInCategory("Plane", "Metal");
        var (vm, _) = await client.Open(category + ";CategoryEdit");
        // Clicking the thing's CategoryThing row runs Open, and the next pull reports this as a
        // Navigate to ThingEdit carrying the thing's id.
        Assert.Equal("ok", await client.Http.GetStringAsync($"api/ActionRowClick?VMId={vm}&vMClassId={thing};CategoryThing&action=Open"));
        var nav = (await client.Pull(vm)).Single(m => Is(m, "Navigate"));
        Assert.Equal("ThingEdit", (string)nav["View"]);
        Assert.Equal(thing, (string)nav["Id"]);

        // Dropping Plane onto the Saw row adds it to the list, so the UpdateCollection message's
        // first new value is Plane's id followed by ;CategoryThing.
        Assert.Equal("ok", await client.Http.GetStringAsync($"api/DragDropAction?VMId={vm}&target={thing};CategoryThing&source={loose}"));
        var added = (await client.Pull(vm)).Single(m => Is(m, "UpdateCollection"));
        Assert.Equal(loose + ";CategoryThing", (string)added["NewValues"][0]);

        // With ***ROUNDTRIPTHIS as the view name, the action name comes back as the Key of a
        // Roundtrip message.
        await client.Action(vm, "***ROUNDTRIPTHIS", "marker1");
        Assert.Contains(await client.Pull(vm), m => Is(m, "Roundtrip") && (string)m["Key"] == "marker1");
    }

    [Fact]
    public async Task J4_modal_opens_and_closes_with_ok_and_cancel()
    {
        var client = new StreamingClient(server.NewClient());
        var (category, thing) = await client.MakeThingInCategory("Chisel", "Hand");
        var (vm, root) = await client.Open(thing + ";ThingEdit");
        await client.Action(vm, "ThingEdit", "EditCategory");
        var nav = (await client.Pull(vm)).Single(m => Is(m, "Navigate"));
        Assert.True((bool)nav["IsModal"]);
        // After EditCategory asks for a modal, OpenModal returns the thing's category id to open
        // in CategoryEdit.
        var oid = await client.Http.GetStringAsync($"api/OpenModal?SourceVMClassId={root}&ContextId={thing}&VMClassName=CategoryEdit&Action=EditCategory");
        Assert.Equal(category, oid);

        var (modal, modalRoot) = await client.Open(oid + ";CategoryEdit");
        await client.Update(modal, modalRoot, "Name", "Dropped");
        // Closing with ClosedWithOk=false keeps the modal's edit out of the parent, which still
        // reads Hand.
        await client.Http.GetStringAsync($"api/ClosingModal?VMId={vm}&ClosedWithOk=false&Action=EditCategory&VMIdForModal={modal}&ActionContextId={thing}");
        Assert.Equal("Hand", await client.Http.GetStringAsync($"api/ReadSingle?VMId={vm}&vMClassId=x&attribute=CategoryName"));

        var (modal2, _) = await client.Open(oid + ";CategoryEdit");
        await client.Update(modal2, modalRoot, "Name", "Edge tools");
        // Closing with OK copies the modal's new name into the parent's CategoryName and leaves
        // the parent dirty.
        Assert.Equal("ok", await client.Http.GetStringAsync($"api/ClosingModal?VMId={vm}&ClosedWithOk=true&Action=EditCategory&VMIdForModal={modal2}&ActionContextId={thing}"));
        var afterOk = await client.Pull(vm);
        Assert.Equal("Edge tools", Value(afterOk, root, "CategoryName"));
        Assert.True((bool)afterOk.Single(m => Is(m, "AppInfo"))["IsDirty"]);
    }

    [Fact]
    public async Task Cursor_gives_only_newer_messages_and_zero_resends_the_state()
    {
        var client = new StreamingClient(server.NewClient());
        var (vm, root) = await client.Open("MAINMENU;NewThing");
        // Open has already moved the cursor past the first pull, so pulling again returns only the
        // AppInfo message.
        var quiet = await client.Pull(vm);
        Assert.Single(quiet);
        Assert.True(Is(quiet[0], "AppInfo"));
        await client.Update(vm, root, "Name", "Rasp");
        var next = await client.Pull(vm);
        // The pull after the Name update carries no Count message, while pulling from 0 resends
        // the whole state, including the unchanged Count 0.
        Assert.DoesNotContain(next, m => (string)m["Attribute"] == "Count");
        var all = await client.Pull(vm, 0);
        Assert.Equal("Rasp", Value(all, root, "Name"));
        Assert.Equal("0", Value(all, root, "Count"));
    }

    [Fact]
    public async Task Unknown_VMId_gives_lost_context_and_action_on_it_not_found()
    {
        var client = new StreamingClient(server.NewClient());
        await client.Open("$null$;Index");
        // Pulling an unknown VM id gives a single message with ServerStatus LOSTCONTEXT.
        var lost = await client.Pull("no-such-vm", 0);
        Assert.Equal("LOSTCONTEXT", (string)lost.Single()["ServerStatus"]);
        Assert.Equal("not found", await client.Action("no-such-vm", "Index", "x"));
    }

    [Fact]
    public async Task Disabled_action_does_nothing()
    {
        var client = new StreamingClient(server.NewClient());
        var (vm, root) = await client.Open("MAINMENU;NewThing");
        Assert.Contains(client.First, m => Is(m, "Action") && (string)m["Action"] == "AddOne" && !(bool)m["Enable"]);
        await client.Action(vm, "ThingEdit", "AddOne");
        // The disabled AddOne produces no Count update, so Value returns null.
        Assert.Null(Value(await client.Pull(vm), root, "Count"));
    }

    [Fact]
    public async Task Undo_after_save_makes_the_view_dirty_again_and_cancel_discards()
    {
        var client = new StreamingClient(server.NewClient());
        var (vm, root) = await client.Open("MAINMENU;NewThing");
        await client.Update(vm, root, "Name", "File");
        await client.Update(vm, root, "Count", "3");
        await client.Action(vm, "GLOBAL", "Save");
        var saved = await client.Pull(vm);
        // The saved id replaces root so that later Value reads match the messages.
        root = (string)saved.Single(m => Is(m, "IdChange"))["NewVMClassId"];
        Assert.False((bool)saved.Single(m => Is(m, "AppInfo"))["IsDirty"]);
        // Undo after Save reverts Count to 0 and makes the view dirty again; **CANCEL then returns
        // to the saved Count 3 and a clean state.
        await client.Action(vm, "GLOBAL", "Undo");
        var undone = await client.Pull(vm);
        Assert.Equal("0", Value(undone, root, "Count"));
        Assert.True((bool)undone.Single(m => Is(m, "AppInfo"))["IsDirty"]);
        await client.Action(vm, "GLOBAL", "**CANCEL");
        var cancelled = await client.Pull(vm);
        Assert.Equal("3", Value(cancelled, root, "Count"));
        Assert.False((bool)cancelled.Single(m => Is(m, "AppInfo"))["IsDirty"]);
    }
}
