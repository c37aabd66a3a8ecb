/*
 * Exercises the BrariTro client against a running test service: signing in, listing projects and
 * floors, publishing an exported drawing, refreshing tokens, the push dialog, file-name cleaning
 * and remembered push preferences. Each test signs in its own client through SignedIn. ListAsync
 * counts stored objects by calling the storage list endpoint directly, so upload results are
 * checked without going through the client's own upload code. Dialog tests run inside OnUiThread,
 * which gives them an STA thread with a WinForms synchronization context. Pump then lets the
 * dialog's awaited loads finish while the test waits on a condition.
 */
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using RvtToCAD.BrariTro;
using RvtToCAD.Export;

namespace RvtToCAD.Tests;

/// <summary>Against the BrariTro stand-in that BRARITRO_SUPABASE_URL points at (see README).</summary>
public class BrariTroTests
{
    [Fact]
    public async Task PushPublishesTheExportedDrawingToEachTabAndRemembersTheTarget()
    {
        using var client = await SignedIn("designer@acme.example", "designer-pass");
        var project = (await client.GetProjectsAsync()).Single(p => p.Name == "Harbor Tower");
        var floors = await client.GetFloorsAsync(project.Id);
        Assert.Equal(new[] { "Basement", "Level 1", "Level 2", "Roof" }, floors.Select(f => f.Name));
        // Index 1 is "Level 1" by the order asserted just above, which matches the sample plan's
        // level name used when remembering the target.
        var floor = floors[1];
        var doc = Models.Sample();
        MepDwgExportService.Validate(doc, doc.ActiveView!, out var plan, out var ids);
        var export = MepDwgExportService.Export(doc, plan!, ids, Path.Combine(Models.NewFolder(), "Harbor L1.dwg"));
        // Counts are taken before publishing because the test service keeps objects from earlier
        // runs; the cad bucket is keyed by project and floor, and the prefab bucket adds a dwg
        // folder.
        var cad = await ListAsync(client, "cad", $"{project.Id}/{floor.Id}");
        var prefab = await ListAsync(client, "prefab", $"{project.Id}/{floor.Id}/dwg");

        // Each destination is published once; the counts below expect exactly one new object in
        // each bucket afterwards.
        foreach (var destination in BrariTroDestination.All)
        {
            await client.UploadDwgAsync(export.DwgPath, "Harbor L1.dwg", project.Id, floor.Id, destination, "try", null);
            // A new PushPreferences is made on every pass and the result is read back through
            // PushPreferences.Load, so Remember has to persist what it stores. The last
            // destination's tab key is the one expected to stick.
            new PushPreferences().Remember(doc.PathName, project.Id, destination.TabKey, plan!.GenLevel!.Name, floor.Id);
        }

        Assert.Equal(cad + 1, await ListAsync(client, "cad", $"{project.Id}/{floor.Id}"));
        Assert.Equal(prefab + 1, await ListAsync(client, "prefab", $"{project.Id}/{floor.Id}/dwg"));
        var remembered = PushPreferences.Load().For(doc.PathName)!;
        // The floor is remembered under the plan's level name, so the level "Level 1" maps to the
        // chosen floor.
        Assert.Equal((project.Id, "prefab", floor.Id), (remembered.ProjectId, remembered.TabKey, remembered.FloorByLevel["Level 1"]));
    }

    [Fact]
    public async Task SignInReportsWrongPasswordsAndUnconfirmedEmails()
    {
        using var client = new BrariTroClient(new BrariTroSession());
        var wrong = await Assert.ThrowsAsync<BrariTroException>(() => client.SignInAsync("designer@acme.example", "nope"));
        // A wrong password surfaces as a BrariTroException carrying the service's message and HTTP
        // status 400.
        Assert.Equal(("Email or password is incorrect.", 400), (wrong.Message, wrong.StatusCode));
        var pending = await Assert.ThrowsAsync<BrariTroException>(() => client.SignInAsync("pending@acme.example", "pending-pass"));
        Assert.StartsWith("Confirm your email first", pending.Message);

        // Surrounding spaces and a capital letter are accepted; the session then holds the email
        // trimmed and in lower case.
        await client.SignInAsync(" Designer@acme.example ", "designer-pass");
        Assert.Equal(("u-designer", "designer@acme.example"), (client.Session.UserId, client.Session.Email));
        Assert.True(client.Session.HasValidAccessToken);
    }

    [Fact]
    public async Task ProjectsCanBeUploadedToByEditorRolesOfActiveMembershipsOnly()
    {
        using var dual = await SignedIn("dual@example.com", "dual-pass");
        var projects = await dual.GetProjectsAsync();
        // The list is expected in name order; only the first project refuses uploads for this
        // user.
        Assert.Equal(new[] { "Airport Hangar 3", "Harbor Tower", "Mill Street Lofts", "Riverside Clinic" }, projects.Select(p => p.Name));
        Assert.Equal(new[] { false, true, true, true }, projects.Select(p => p.CanUpload));
        Assert.Equal("Bolt Fire Protection", projects[0].CompanyName);

        using var moved = await SignedIn("moved@bolt.example", "moved-pass");
        var hangar = Assert.Single(await moved.GetProjectsAsync());
        Assert.True(hangar.CanUpload);
        // DisplayName is built as the project number, a middle dot and the name.
        Assert.Equal("B-7 · Airport Hangar 3", hangar.DisplayName);
    }

    [Fact]
    public async Task ARefusedPublishLeavesNoStoredObject()
    {
        using var viewer = await SignedIn("viewer@acme.example", "viewer-pass");
        var file = Path.Combine(Models.NewFolder(), "plan.dwg");
        File.WriteAllText(file, "drawing");

        var refused = await Assert.ThrowsAsync<BrariTroException>(() => viewer.UploadDwgAsync(
            file, "plan.dwg", "p-harbor", "f-harbor-2", BrariTroDestination.ShopCad, null, null));

        // A refused upload is reported as status 403 rather than being treated as success.
        Assert.Equal(403, refused.StatusCode);
        Assert.Contains("designers can publish", refused.Message);
        // Listing the floor's cad prefix afterwards proves the refusal left nothing stored.
        Assert.Equal(0, await ListAsync(viewer, "cad", "p-harbor/f-harbor-2"));
    }

    [Fact]
    public async Task AnExpiredAccessTokenIsRefreshedAndARejectedRefreshSignsOut()
    {
        using var client = await SignedIn("designer@acme.example", "designer-pass");
        var refresh = client.Session.RefreshToken;
        // An expires_in of 0 marks the access token as already expired, so the next call has to
        // refresh first.
        client.Session.Apply(new JsonObject { ["access_token"] = "stale", ["refresh_token"] = refresh, ["expires_in"] = 0 });

        Assert.NotEmpty(await client.GetFloorsAsync("p-harbor"));
        Assert.NotEqual("stale", client.Session.AccessToken);
        // The refresh rotates both tokens, which makes the old refresh token spent.
        Assert.NotEqual(refresh, client.Session.RefreshToken);

        // Reapplying the spent refresh token makes the next refresh fail; EnsureSignedInAsync then
        // reports false and clears the known user.
        client.Session.Apply(new JsonObject { ["access_token"] = "stale", ["refresh_token"] = refresh, ["expires_in"] = 0 });
        Assert.False(await client.EnsureSignedInAsync());
        Assert.False(client.Session.IsKnownUser);
        // Once signed out, a request fails with an unauthorized exception instead of silently
        // retrying.
        Assert.True((await Assert.ThrowsAsync<BrariTroException>(() => client.GetProjectsAsync())).IsUnauthorized);
    }

    [Fact]
    public async Task TypingASearchThatStillMatchesKeepsTheProjectAndTheFloorChosen()
    {
        using var client = await SignedIn("designer@acme.example", "designer-pass");
        OnUiThread(() =>
        {
            // The level name "Level 1" lets the dialog preselect the matching floor once a project
            // is chosen.
            using var form = new PushToBrariTroForm(client, null, "Level 1", "plan.dwg");
            form.Show();
            var controls = Descendants(form).ToList();
            var projects = controls.OfType<ListView>().Single();
            var floors = controls.OfType<ComboBox>().Single();
            // Projects load asynchronously, so the test pumps messages until the list fills.
            Pump(() => projects.Items.Count > 0);
            projects.Items.Cast<ListViewItem>().Single(i => i.Text.EndsWith("Harbor Tower")).Selected = true;
            Pump(() => floors.SelectedItem is BrariTroFloor { Name: "Level 1" });
            // Changing the floor by hand is what the search below must not undo.
            floors.SelectedItem = floors.Items.Cast<BrariTroFloor>().Single(f => f.Name == "Roof");

            // The first TextBox found in pre-order is taken to be the search box.
            controls.OfType<TextBox>().First().Text = "Harb";
            // The condition is never true, so this always waits the full 500 ms, giving any
            // delayed filtering time to run.
            Pump(() => false, 500);

            Assert.Equal("24-101 · Harbor Tower", Assert.Single(projects.SelectedItems.Cast<ListViewItem>()).Text);
            Assert.Equal("Roof", (floors.SelectedItem as BrariTroFloor)?.Name);
        });
    }

    /// <summary>
    /// Names are trimmed, a slash becomes an underscore and the extension ends in lower-case .dwg.
    /// An existing inner ".dwg" is kept, and an empty base such as ".dwg" or blank input gives
    /// null.
    /// </summary>
    [Theory]
    [InlineData("  plan/A.DWG ", "plan_A.dwg")]
    [InlineData("Level 1.dwg.dwg", "Level 1.dwg.dwg")]
    [InlineData(".dwg", null)]
    [InlineData("   ", null)]
    public void FileNamesAreCleanedToOneDwgExtension(string raw, string? expected) =>
        Assert.Equal(expected, PushToBrariTroForm.CleanFileName(raw));

    [Fact]
    public void FileNamesOverTwoHundredCharactersAreRefused()
    {
        // 196 characters plus ".dwg" make exactly 200, the longest accepted; 197 would make 201.
        Assert.Equal(200, PushToBrariTroForm.CleanFileName(new string('a', 196))!.Length);
        Assert.Null(PushToBrariTroForm.CleanFileName(new string('a', 197)));
    }

    [Fact]
    public void PreferencesKeepFloorsPerLevelUntilTheProjectChanges()
    {
        var preferences = new PushPreferences();
        preferences.Remember("model.rvt", "p1", "prefab", "Level 1", "f1");
        // The model path is matched without regard to case, so this updates the same entry, adds
        // Level 2 and switches the tab.
        preferences.Remember("MODEL.rvt", "p1", "shop-cad", "Level 2", "f2");
        // An empty level name stores no floor, so the map keeps its two entries.
        preferences.Remember("model.rvt", "p1", "shop-cad", "", "ignored");
        Assert.Equal(2, preferences.For("model.rvt")!.FloorByLevel.Count);
        Assert.Equal("shop-cad", preferences.For("model.rvt")!.TabKey);

        // A different project drops the floors remembered for the old one, leaving only this
        // level.
        preferences.Remember("model.rvt", "p2", "shop-cad", "level 1", "f9");
        Assert.Equal("f9", Assert.Single(preferences.For("model.rvt")!.FloorByLevel).Value);
        // Level keys also ignore case, so "LEVEL 1" finds the entry stored as "level 1".
        Assert.Equal("f9", preferences.For("model.rvt")!.FloorByLevel["LEVEL 1"]);
        Assert.Null(preferences.For("other.rvt"));
    }

    private static async Task<BrariTroClient> SignedIn(string email, string password)
    {
        // The caller owns the returned client and disposes it.
        var client = new BrariTroClient(new BrariTroSession());
        await client.SignInAsync(email, password);
        return client;
    }

    /// <summary>Runs a dialog test on its own thread with the WinForms context that the dialogs' awaits return to.</summary>
    private static void OnUiThread(Action test)
    {
        Exception? failure = null;
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try { test(); }
            catch (Exception ex) { failure = ex; }
        });
        // WinForms controls need a single-threaded apartment thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        // An exception left unhandled on the worker thread would not reach xUnit as this test's
        // failure, so it is captured there and rethrown here with its original stack trace.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Handles window messages and finished awaits until the condition holds or the time is up.</summary>
    private static void Pump(Func<bool> done, int milliseconds = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        // On timeout the loop just ends without failing; the assertions that follow report what
        // was not reached.
        while (!done() && DateTime.UtcNow < until)
        {
            // DoEvents also runs continuations posted to the WindowsFormsSynchronizationContext,
            // which is how the dialog's awaits complete on this thread.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static IEnumerable<Control> Descendants(Control control) =>
        control.Controls.Cast<Control>().SelectMany(c => Descendants(c).Prepend(c));

    /// <summary>How many objects the stand-in holds under the prefix.</summary>
    private static async Task<int> ListAsync(BrariTroClient client, string bucket, string prefix)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{BrariTroConfig.SupabaseUrl}/storage/v1/object/list/{bucket}")
        {
            Content = new StringContent(new JsonObject { ["prefix"] = prefix }.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // The session's bearer token is sent so the listing is made with this user's access.
        request.Headers.Add("apikey", BrariTroConfig.PublishableKey);
        request.Headers.Add("Authorization", "Bearer " + client.Session.AccessToken);
        using var response = await http.SendAsync(request);
        // The response is a JSON array with one entry per stored object under the prefix.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsArray().Count;
    }
}
