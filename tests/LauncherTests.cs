/*
 * Drives the launcher window, the patch engine's manifest flow, the settings window and the client
 * option helpers in-process, plus one run of the built BRIDETIA.exe. The window tests show a form,
 * then pump Application.DoEvents until a label reaches the expected text, reading private fields
 * through reflection. The update tests use one fresh folder as the client and another as the
 * server. The manifest and base URLs point at local paths, so no network is involved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using BRIDETIA;
using Xunit;
using static Helpers;

public class LauncherTests
{
    /// <summary>
    /// Reads a private instance field of Launcher by name; a misspelt name makes GetField return
    /// null and the call fails with a null reference.
    /// </summary>
    static T Field<T>(Launcher launcher, string name) { return (T)typeof(Launcher).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(launcher); }

    [Fact]
    public void StartReportsMissingSettingsUnconfiguredUpdatesAndAnUnreachableServer()
    {
        // The three cases are: no launcher.ini at all, an ini with empty URLs, and URLs the test
        // expects to be unreachable. Play stays enabled in the last two.
        var cases = new[] {
            (ini: (string)null, text: "Launcher settings are unavailable.", play: false),
            (ini: "# no source\nManifestURL=\nBaseURL=\n", text: "Ready. Updates are not configured in this build.", play: true),
            (ini: "ManifestURL=https://127.0.0.1:9/manifest.json\nBaseURL=https://127.0.0.1:9/\n", text: "No internet connection or update server is unavailable. You can still play.", play: true) };
        foreach (var c in cases)
        {
            var root = Client();
            // A null ini leaves the BRIDETIA folder empty, which is the missing-settings case.
            if (c.ini != null) Write(root, "BRIDETIA/launcher.ini", c.ini);
            using (var launcher = new Launcher())
            {
                // The launcher's folder is its own; the test points it at a client folder of its own.
                typeof(Launcher).GetField("root", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(launcher, root);
                launcher.Show();
                var status = Field<Label>(launcher, "status");
                // Polls for up to 30 seconds, pumping messages so the launcher's status changes
                // can run, and stops early once the expected text appears; on timeout the assert
                // below shows the last text seen.
                for (var end = DateTime.Now.AddSeconds(30); status.Text != c.text && DateTime.Now < end; Thread.Sleep(20)) Application.DoEvents();
                Assert.Equal(c.text, status.Text);
                Assert.Equal(c.play, Field<Button>(launcher, "play").Enabled);
            }
        }
    }

    [Fact]
    public void UpdateThroughTheLauncherInstallsChangedAndMissingFilesOnly()
    {
        string root = Client(), server = Client();
        Write(server, "ini/GameSetUp.ini", "[ScreenMode]\r\nScreenModeRecord=2");
        Write(server, "data/new.dat", "added");
        Write(root, "ini/GameSetUp.ini", "[ScreenMode]\r\nScreenModeRecord=0");
        // keep.dat is not on the server: fetching it would fail the update.
        Write(root, "keep.dat", "unchanged");
        // The manifest lists a changed ini, a missing new.dat, and keep.dat recorded from the
        // client itself so it already matches. The trailing newline is part of the bytes later
        // compared with the installed manifest.
        var manifest = new JavaScriptSerializer().Serialize(new Manifest { Version = "5096", Files = new List<Entry> { Record(server, "ini/GameSetUp.ini"), Record(server, "data/new.dat"), Record(root, "keep.dat") } }) + "\n";
        var manifestPath = Write(server, "manifest.json", manifest);
        Write(root, "BRIDETIA/launcher.ini", "ManifestURL=" + manifestPath + "\nBaseURL=" + server + "\n");
        File.Copy(Path.Combine(Built, "BRIDETIA.exe"), Path.Combine(root, "BRIDETIA.exe"));
        var installed = Path.Combine(root, "BRIDETIA", "installed-manifest.json");
        using (var launcher = Start(Path.Combine(root, "BRIDETIA.exe"), ""))
        {
            // Waits up to 60 seconds for installed-manifest.json or for the process to exit; the
            // extra two seconds let the launcher keep running after the file appears before it is
            // killed.
            for (var end = DateTime.Now.AddSeconds(60); !File.Exists(installed) && DateTime.Now < end && !launcher.HasExited;) Thread.Sleep(100);
            Thread.Sleep(2000);
            if (!launcher.HasExited) launcher.Kill();
        }
        // The installed manifest must equal the served one byte for byte, newline included.
        Assert.Equal(manifest, File.ReadAllText(installed));
        Assert.Equal("[ScreenMode]\r\nScreenModeRecord=2", Read(root, "ini/GameSetUp.ini"));
        Assert.Equal("added", Read(root, "data/new.dat"));
    }

    [Fact]
    public void UpdateFetchesOnlyChangedFilesAndRefusesWhatDoesNotMatch()
    {
        string root = Client(), server = Client();
        Write(server, "a.dat", "new a"); Write(root, "a.dat", "old a"); Write(server, "b.dat", "new b"); Write(root, "c.dat", "same");
        var manifest = new Manifest { Version = "2", Files = new List<Entry> { Record(server, "a.dat"), Record(server, "b.dat"), Record(root, "c.dat") } };
        var fetched = new List<string>();
        // The fetch hook records each requested path before copying from the server folder, so the
        // test can see exactly which entries were downloaded.
        Action<Entry, string> fetch = (entry, destination) => { fetched.Add(entry.Path); PatchEngine.Download(Path.Combine(server, entry.Path), destination); };
        var engine = new PatchEngine { Fetch = fetch };
        // c.dat already matches its recorded hash, so only a.dat and b.dat are expected to be
        // fetched, in manifest order, into a separate staging folder.
        var stage = engine.Prepare(root, manifest, Client(), (message, progress) => { });
        Assert.Equal(new[] { "a.dat", "b.dat" }, fetched);
        // Before Install the client still has the old a.dat and no b.dat, so Revalidate is
        // expected to throw; after Install the same call must pass.
        Assert.Throws<IOException>(() => engine.Revalidate(root, manifest, (message, progress) => { }));
        engine.Install(stage);
        engine.Revalidate(root, manifest, (message, progress) => { });

        // Restoring the old a.dat and changing the server copy makes the downloaded bytes differ
        // from the recorded hash, so Prepare is expected to refuse them.
        Write(root, "a.dat", "old a"); Write(server, "a.dat", "tampered");
        Assert.Throws<InvalidDataException>(() => new PatchEngine { Fetch = fetch }.Prepare(root, manifest, Client(), (message, progress) => { }));
        // A manifest with an empty file list is expected to be refused as invalid data.
        Assert.Throws<InvalidDataException>(() => PatchEngine.ReadManifest(Write(server, "empty.json", "{\"Version\":\"3\",\"Files\":[]}")));
    }

    [Fact]
    public void SettingsSaveWritesTheChosenOptions()
    {
        var root = Client();
        using (var window = new SettingsWindow(root))
        {
            window.Show();
            var choices = window.Controls.OfType<ComboBox>().ToList();
            var toggles = window.Controls.OfType<CheckBox>().ToList();
            // Controls are picked by type in their Controls order, so the expected values below
            // depend on that order; reordering controls in SettingsWindow changes which option
            // each index sets.
            choices[0].SelectedIndex = 2; choices[1].SelectedIndex = 1; choices[2].SelectedIndex = 0;
            toggles[0].Checked = true; toggles[1].Checked = false; toggles[2].Checked = true;
            // The window has exactly one button; Single throws otherwise, and PerformClick runs
            // its handler at once.
            window.Controls.OfType<Button>().Single().PerformClick();
        }
        // A null default makes a key that was not saved show up as null and fail the comparison.
        var saved = new[] { "Resolution", "Fullscreen", "FPS", "Detail", "GemEffects", "Priority" }.Select(key => ClientOptions.Read(root, key, null));
        Assert.Equal(new[] { "1024", "1", "30", "0", "0", "1" }, saved);
    }

    [Fact]
    public void PlaySettingsStepRefusesAnUnsupportedClientAndLeavesItsFilesAlone()
    {
        var root = Client();
        // Conquer.exe holds plain text, not a client build, so the FPS step must refuse; the
        // dictionary keeps each original text for the check afterwards.
        var files = new Dictionary<string, string> { { "Conquer.exe", "not a supported client" }, { "ini/GameSetUp.ini", "[ScreenMode]\r\nScreenModeRecord=0" }, { "ini/3DEffect.ini", "[phoenix]\r\nAmount=5" } };
        foreach (var file in files) Write(root, file.Key, file.Value);
        Write(root, "BRIDETIA/settings-defaults/3DEffect.ini", "[phoenix]\r\nAmount=9");
        Write(root, "BRIDETIA/user-settings.ini", "FPS=30\nGemEffects=0\nFullscreen=1");
        // Assert.Throws requires the exact type Exception, so a subclass would fail this test.
        Assert.Equal("This client build does not support the selected FPS control.", Assert.Throws<Exception>(() => ClientOptions.Apply(root)).Message);
        // Every listed file, including 3DEffect.ini despite its differing default under
        // settings-defaults, must be unchanged after the refusal.
        foreach (var file in files) Assert.Equal(file.Value, Read(root, file.Key));
    }

    [Fact]
    public void FrameLimitRefusesEachUnknownClientLayout()
    {
        var data = new byte[900000];
        // 60 is expected to be rejected as an argument before any layout check, while 30 goes
        // through the checks.
        Assert.Throws<ArgumentException>(() => ClientOptions.FrameLimit(data, 60));
        Action<string> refused = message => Assert.Equal(message, Assert.Throws<Exception>(() => ClientOptions.FrameLimit(data, 30)).Message);
        refused("This client build does not support the selected FPS control.");
        // Each group of writes lets one more check pass, so the next call fails with the following
        // message; the expected sequence fixes the order in which FrameLimit checks.
        data[536384] = 0x8D; data[536385] = 0x51; data[536386] = data[536395] = 0x22; data[536387] = 0x3B; data[536388] = 0xC2; data[536393] = 0x83; data[536394] = 0xC1; data[536396] = 0x51;
        refused("Unknown inspection instruction.");
        data[847365] = 0xFF; data[847366] = 0x90; data[847367] = 0xFC;
        refused("Unknown display-mode instruction.");
        foreach (var at in new[] { 614422, 614888, 615269, 615512 }) data[at] = 0x20;
        // The copy taken before the last refusal proves the buffer is left untouched even after
        // the earlier checks have passed.
        var before = (byte[])data.Clone();
        refused("Client version changed. FPS compatibility needs a launcher update.");
        Assert.Equal(before, data);
    }

    [Fact]
    public void IniHelpersKeepEachKeyInItsSection()
    {
        var text = "[A]\nk=1\n[B]\nk=2";
        // Section and key match regardless of case ("b", "K"), and a missing section returns the
        // given default, here null.
        Assert.Equal("2", ClientOptions.GetIni(text, "b", "K", null));
        Assert.Null(ClientOptions.GetIni(text, "C", "k", null));
        // SetIni writes CRLF line endings: it replaces an existing key in place, appends a new key
        // at the end of its section, and appends a missing section at the end of the text.
        Assert.Equal("[A]\r\nk=1\r\n[B]\r\nk=9", ClientOptions.SetIni(text, "B", "k", "9"));
        Assert.Equal("[A]\r\nk=1\r\nj=5\r\n[B]\r\nk=2", ClientOptions.SetIni(text, "A", "j", "5"));
        Assert.Equal("[A]\r\nk=1\r\n[B]\r\nk=2\r\n[C]\r\nk=3", ClientOptions.SetIni(text, "C", "k", "3"));
    }
}
