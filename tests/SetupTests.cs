/*
 * Runs xUnit tests against the setup window and the static Setup.Install and Setup.Remove calls,
 * each on a fresh temporary profile. The constructor builds that profile with a Config/options.lua
 * and shows the window, and Dispose deletes both. Tests press buttons by their caption and read
 * results from the status label. OnDialog answers a modal dialog from a timer; the tests register
 * it before the click that opens the dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Each test runs the window as Setup.Main creates it, on a profile folder of its own.
public sealed class SetupTests : IDisposable {
    /// <summary>
    /// A GUID in "N" format is 32 hex digits without hyphens, so each test instance gets a folder
    /// no other test touches.
    /// </summary>
    private readonly string profile = Path.Combine(
       Path.GetTempPath(),
       "SetupTests-" + Guid.NewGuid().ToString("N"));
    private readonly SetupWindow window = new SetupWindow();

    public SetupTests() {
        // Install refuses a folder without Config/options.lua, so every profile starts with a
        // minimal one.
        Directory.CreateDirectory(Path.Combine(profile, "Config"));
        File.WriteAllText(Path.Combine(profile, "Config", "options.lua"), "options = {}");
        // Shown so the buttons are visible; PerformClick raises Click only on a button that can be
        // selected.
        window.Show();
    }

    public void Dispose() {
        window.Dispose();
        // Recursive, so the Scripts tree written by an install goes too.
        Directory.Delete(profile, true);
    }

    private string Script => Path.Combine(profile, "Scripts", "Hooks", "CockpitCursor.lua");
    private string Library => Path.Combine(profile, "Scripts", "CockpitCursor", "CockpitCursor.dll");
    /// <summary>
    /// Single fails the test unless the window holds exactly one TextBox.
    /// </summary>
    private TextBox ProfileBox => window.Controls.OfType<TextBox>().Single();
    // The status line is the last label the window adds.
    private string Status => window.Controls.OfType<Label>().Last().Text;

    private void Click(Control parent, string text) {
        // Fails the test if no button, or more than one, carries that caption.
        parent.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick();
    }

    // Acts on the next modal dialog once it is open, from inside its message loop.
    private void OnDialog(Action<Form> act) {
        // A Windows Forms timer ticks on the UI thread, so it still fires inside the nested
        // message loop of a modal dialog while the click that opened it has not returned.
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += delegate {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window);
            // Until a second form is open, each tick returns and polling goes on every 100 ms.
            if (dialog == null) return;
            // Stopped before acting, so it cannot fire again while the dialog closes.
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }

    private static byte[] Embedded(string name) {
        using (Stream stream = typeof(Setup).Assembly.GetManifestResourceStream(name))
        using (MemoryStream copy = new MemoryStream()) {
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    private string[] TemporaryFiles() {
        // Searches every subfolder, so a leftover .tmp file anywhere in the profile is found.
        return Directory.GetFiles(profile, "*.tmp", SearchOption.AllDirectories);
    }

    [Fact]
    public void StartShowsTheDefaultProfile() {
        // The expected default is built from HOME, then Saved Games/DCS.
        Assert.Equal(
           Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Saved Games", "DCS"),
           ProfileBox.Text);
    }

    [Fact]
    public void BrowsePutsTheChosenFolderInTheProfileBox() {
        OnDialog(dialog => {
            // Mono's dialog opens at the top of its tree; the test walks down to the profile, by the
            // folder each node holds.
            TreeNode folder = dialog.Controls.OfType<TreeView>().Single().Nodes[0].Nodes
               .Cast<TreeNode>().Single(node => node.Text == "My Computer");
            // Each pass descends one level to the child whose path is a prefix of the profile.
            // Adding "/" to both sides keeps /tmp/a from matching /tmp/ab. For example, node /tmp
            // becomes "/tmp/", which prefixes "/tmp/SetupTests-x/".
            while (folder.Tag.ToString() != profile) {
                folder.Expand();
                folder = folder.Nodes.Cast<TreeNode>().Single(node =>
                   (profile + "/").StartsWith(node.Tag.ToString().TrimEnd('/') + "/"));
            }
            folder.TreeView.SelectedNode = folder;
            Click(dialog, "OK");
        });
        Click(window, "Browse");
        Assert.Equal(profile, ProfileBox.Text);
    }

    [Fact]
    public void InstallWritesBothFilesAndUpdateReplacesThem() {
        ProfileBox.Text = profile;
        Click(window, "Install / Update");
        Assert.StartsWith("Installed.", Status);
        // The files are overwritten with stale content, so the second install must replace them
        // with the embedded bytes.
        File.WriteAllText(Script, "old");
        File.WriteAllText(Library, "old");
        Click(window, "Install / Update");
        Assert.StartsWith("Installed.", Status);
        Assert.Equal(Embedded("CockpitCursor.lua"), File.ReadAllBytes(Script));
        Assert.Equal(Embedded("CockpitCursor.dll"), File.ReadAllBytes(Library));
        Assert.Empty(TemporaryFiles());
    }

    [Fact]
    public void InstallRejectsAFolderWithoutOptionsAndWritesNothing() {
        File.Delete(Path.Combine(profile, "Config", "options.lua"));
        InvalidOperationException error =
           Assert.Throws<InvalidOperationException>(() => Setup.Install(profile));
        Assert.Equal(
           "Select a DCS Saved Games profile containing Config/options.lua.",
           error.Message);
        // No Scripts folder shows that nothing was written before the check failed.
        Assert.False(Directory.Exists(Path.Combine(profile, "Scripts")));
    }

    [Fact]
    public void AFailedWriteLandsInTheStatusLineAndLeavesNoTemporaryFile() {
        // A directory at the script's path makes writing the script fail.
        Directory.CreateDirectory(Script);
        ProfileBox.Text = profile;
        Click(window, "Install / Update");
        Assert.DoesNotMatch("^Installed", Status);
        Assert.NotEmpty(Status);
        Assert.Empty(TemporaryFiles());
    }

    [Fact]
    public void UninstallRemovesBothFilesOnlyWhenConfirmed() {
        Setup.Install(profile);
        ProfileBox.Text = profile;
        // Answering "No" must leave both files in place.
        OnDialog(dialog => Click(dialog, "No"));
        Click(window, "Uninstall");
        Assert.True(File.Exists(Script) && File.Exists(Library));
        OnDialog(dialog => Click(dialog, "Yes"));
        Click(window, "Uninstall");
        Assert.False(File.Exists(Script) || File.Exists(Library));
        Assert.StartsWith("Removed from this profile.", Status);
    }

    [Fact]
    public void RemoveCleansAProfileHoldingOnlyOneFile() {
        Setup.Install(profile);
        // With the library already gone, Remove must still delete the script.
        File.Delete(Library);
        Setup.Remove(profile);
        Assert.False(File.Exists(Script));
    }

    [Fact]
    public void TheWindowRejectsABlankProfileAndReportsAnAbsentMod() {
        // Whitespace alone counts as a blank profile.
        ProfileBox.Text = "  ";
        Click(window, "Install / Update");
        Assert.Equal("Select a DCS Saved Games profile.", Status);
        ProfileBox.Text = profile;
        Click(window, "Uninstall");
        Assert.Equal("ATLAS VR Cockpit Cursor is already absent from this profile.", Status);
    }

    [Fact]
    public void InstallIsRefusedWhileDcsRuns() {
        string game = Path.Combine(profile, "DCS");
        // A copy of sleep named DCS, run for 60 seconds, gives a live process with that name. The
        // finally block kills it even if the click throws.
        File.Copy("/bin/sleep", game);
        using (Process running = Process.Start(game, "60")) {
            try {
                ProfileBox.Text = profile;
                Click(window, "Install / Update");
            } finally {
                running.Kill();
                running.WaitForExit();
            }
        }
        Assert.Equal("Close DCS before installing or removing the mod.", Status);
        Assert.False(Directory.Exists(Path.Combine(profile, "Scripts")));
    }

    [Fact]
    public void CloseEndsTheWindow() {
        // Close is expected to dispose the window, not merely hide it.
        Click(window, "Close");
        Assert.True(window.IsDisposed);
    }
}
