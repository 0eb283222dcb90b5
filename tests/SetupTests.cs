using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Each test runs the window as Setup.Main creates it, on a profile folder of its own.
public sealed class SetupTests : IDisposable {
    private readonly string profile = Path.Combine(
       Path.GetTempPath(),
       "SetupTests-" + Guid.NewGuid().ToString("N"));
    private readonly SetupWindow window = new SetupWindow();

    public SetupTests() {
        Directory.CreateDirectory(Path.Combine(profile, "Config"));
        File.WriteAllText(Path.Combine(profile, "Config", "options.lua"), "options = {}");
        window.Show();
    }

    public void Dispose() {
        window.Dispose();
        Directory.Delete(profile, true);
    }

    private TextBox ProfileBox => window.Controls.OfType<TextBox>().Single();

    private void Click(Control parent, string text) {
        parent.Controls.OfType<Button>().Single(button => button.Text == text).PerformClick();
    }

    // Acts on the next modal dialog once it is open, from inside its message loop.
    private void OnDialog(Action<Form> act) {
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += delegate {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window);
            if (dialog == null) return;
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }

    [Fact]
    public void StartShowsTheDefaultProfile() {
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
    public void CloseEndsTheWindow() {
        Click(window, "Close");
        Assert.True(window.IsDisposed);
    }
}
