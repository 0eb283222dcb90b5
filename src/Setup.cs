/*
 * Installs or removes a mod's native library and its loader script in a game profile folder, from
 * a small Windows Forms window. The window suggests a default profile path, lets the user change
 * it, and sends Install, Uninstall and Close to the static helpers. Each action first checks that
 * no process with the game's name is running, then validates the path. Every failure ends up as
 * text in the status label rather than a dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

internal static class Setup {
    /// <summary>
    /// P/Invoke into the shell's known-folder lookup; the returned HRESULT is zero on success, and
    /// the path buffer belongs to the caller.
    /// </summary>
    [DllImport(
       "shell32.dll",
       EntryPoint = "SHGetKnownFolderPath")]
    private static extern int SHGetKnownFolderPath(
       ref Guid id,
       uint flags,
       IntPtr token,
       out IntPtr path);

    /// <summary>
    /// Builds the default profile path by resolving the known folder whose ID is given below and
    /// appending the game's subfolder.
    /// </summary>
    internal static string DefaultProfile() {
        Guid id = new Guid(
           "4C5C32FF-BB9D-43B0-BF7D-601F18B4B3F9");
        IntPtr pointer;
        int result = SHGetKnownFolderPath(
           ref id,
           0,
           IntPtr.Zero,
           out pointer);
        try {
            // On any nonzero result it falls back to a "Saved Games" folder under the user
            // profile, so the caller always gets a path.
            string root = result == 0
               ? Marshal.PtrToStringUni(pointer)
               : Path.Combine(
                    Environment.GetFolderPath(
                       Environment.SpecialFolder.UserProfile),
                    "Saved Games");
            return Path.Combine(root, "DCS");
        } finally {
            // The shell API expects the caller to free the buffer whether or not the call
            // succeeded; freeing IntPtr.Zero does nothing, so this runs on both paths.
            Marshal.FreeCoTaskMem(pointer);
        }
    }

    /// <summary>
    /// Throws if any process with the game's name is running, so no file is replaced while the game
    /// may have it loaded.
    /// </summary>
    internal static void EnsureClosed() {
        Process[] processes = Process.GetProcessesByName("DCS");
        try {
            if (processes.Length > 0) {
                throw new InvalidOperationException(
                   "Close DCS before installing or removing the mod.");
            }
        } finally {
            // Every Process object is disposed, including when the exception is thrown.
            foreach (Process process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// Rejects a folder without Config/options.lua, which serves as proof that the path is a real
    /// profile, then writes the library before the hook script that loads it.
    /// </summary>
    internal static void Install(string profile) {
        string options = Path.Combine(
           profile,
           "Config",
           "options.lua");
        if (!File.Exists(options)) {
            throw new InvalidOperationException(
               "Select a DCS Saved Games profile containing Config/options.lua.");
        }

        WriteResource(
           "CockpitCursor.dll",
           Path.Combine(
              profile,
              "Scripts",
              "CockpitCursor",
              "CockpitCursor.dll"));
        WriteResource(
           "CockpitCursor.lua",
           Path.Combine(
              profile,
              "Scripts",
              "Hooks",
              "CockpitCursor.lua"));
    }

    /// <summary>
    /// Copies an embedded resource to a uniquely named temporary file next to the target, then
    /// swaps it in. A failed copy therefore leaves any existing target untouched.
    /// </summary>
    private static void WriteResource(
       string name,
       string path) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temporary = path + "." +
           Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (Stream source = Assembly
               .GetExecutingAssembly()
               .GetManifestResourceStream(name)) {
                if (source == null) {
                    throw new InvalidOperationException(
                       "The setup package is incomplete.");
                }
                using (FileStream target =
                   File.Create(temporary)) {
                    source.CopyTo(target);
                }
            }
            if (File.Exists(path)) {
                // File.Replace needs an existing destination, so a first install uses File.Move
                // instead. The null argument means no backup copy is kept.
                File.Replace(temporary, path, null);
            } else {
                File.Move(temporary, path);
            }
        } finally {
            // Clears a leftover temporary file when the copy or the swap failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Deletes the hook first so the game no longer tries to load the library. Folders are left in
    /// place, and so is any other file in them. File.Delete ignores a missing file but throws if
    /// its folder is missing.
    /// </summary>
    internal static void Remove(string profile) {
        File.Delete(Path.Combine(
           profile,
           "Scripts",
           "Hooks",
           "CockpitCursor.lua"));
        File.Delete(Path.Combine(
           profile,
           "Scripts",
           "CockpitCursor",
           "CockpitCursor.dll"));
    }

    /// <summary>
    /// Windows Forms and the COM-based folder dialog need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupWindow());
    }
}

/// <summary>
/// Builds all controls in code at fixed pixel positions. The text box holds the chosen profile path
/// and the label reports each result.
/// </summary>
internal sealed class SetupWindow : Form {
    private readonly TextBox profile = new TextBox();
    private readonly Label status = new Label();

    internal SetupWindow() {
        Text = "ATLAS VR Cockpit Cursor Setup";
        ClientSize = new Size(540, 276);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 10F);

        Panel header = new Panel();
        header.BackColor = Color.FromArgb(19, 30, 47);
        header.Dock = DockStyle.Top;
        header.Height = 89;
        header.Controls.Add(new Label {
           Text = "ATLAS",
           ForeColor = Color.FromArgb(119, 211, 229),
           Font = new Font(
              "Segoe UI",
              11F,
              FontStyle.Bold),
           AutoSize = true,
           Location = new Point(19, 13)
        });
        header.Controls.Add(new Label {
           Text = "VR Cockpit Cursor",
           ForeColor = Color.White,
           Font = new Font(
              "Segoe UI",
              21F,
              FontStyle.Bold),
           AutoSize = true,
           Location = new Point(17, 36)
        });
        Controls.Add(header);
        Controls.Add(new Label {
           Text = "DCS Saved Games profile",
           AutoSize = true,
           Location = new Point(18, 104)
        });

        profile.SetBounds(20, 130, 403, 27);
        profile.Text = Setup.DefaultProfile();
        Controls.Add(profile);
        AddButton("Browse", 432, 127, 88, Browse);
        status.SetBounds(20, 169, 500, 51);
        status.Text =
           "DCS World 2.9.31 / 2.9.32" + "   |   " +
           "Ctrl+Shift+F9 opens the panel in flight";
        Controls.Add(status);
        // The returned buttons become AcceptButton and CancelButton, so Enter installs and Escape
        // closes.
        AcceptButton = AddButton(
           "Install / Update",
           20,
           228,
           140,
           delegate { Apply(false); });
        AddButton(
           "Uninstall",
           170,
           228,
           104,
           delegate { Apply(true); });
        CancelButton = AddButton(
           "Close",
           432,
           228,
           88,
           delegate { Close(); });
    }

    /// <summary>
    /// Every button is 32 pixels high; it is returned so the caller can assign it as a form
    /// default.
    /// </summary>
    private Button AddButton(
       string text,
       int x,
       int y,
       int width,
       EventHandler click) {
        Button button = new Button();
        button.Text = text;
        button.SetBounds(x, y, width, 32);
        button.Click += click;
        Controls.Add(button);
        return button;
    }

    private void Browse(object sender, EventArgs args) {
        using (FolderBrowserDialog dialog =
           new FolderBrowserDialog()) {
            dialog.Description =
               "Select your DCS Saved Games profile.";
            // Opens the dialog at the typed path. The text box changes only when the user confirms
            // with OK.
            dialog.SelectedPath = profile.Text;
            dialog.ShowNewFolderButton = false;
            if (dialog.ShowDialog(this) == DialogResult.OK) {
                profile.Text = dialog.SelectedPath;
            }
        }
    }

    /// <summary>
    /// Shared by install and uninstall. The running-process check comes first, so it fails fast
    /// even when the path is bad.
    /// </summary>
    private void Apply(bool remove) {
        try {
            Setup.EnsureClosed();
            // A relative path would resolve against the working directory, so only rooted paths
            // are accepted; GetFullPath then normalizes the path, for example removing "..".
            if (!Path.IsPathRooted(profile.Text.Trim())) {
                throw new InvalidOperationException(
                   "Select a DCS Saved Games profile.");
            }
            string selected = Path.GetFullPath(
               profile.Text.Trim());
            if (remove) {
                string loader = Path.Combine(
                   selected,
                   "Scripts",
                   "Hooks",
                   "CockpitCursor.lua");
                string library = Path.Combine(
                   selected,
                   "Scripts",
                   "CockpitCursor",
                   "CockpitCursor.dll");
                // If neither file exists, this reports it and returns without asking for
                // confirmation.
                if (!File.Exists(loader) &&
                    !File.Exists(library)) {
                    status.Text =
                       "ATLAS VR Cockpit Cursor is already absent from this profile.";
                    return;
                }
                if (MessageBox.Show(
                       this,
                       "Remove ATLAS VR Cockpit Cursor from this profile?",
                       Text,
                       MessageBoxButtons.YesNo,
                       MessageBoxIcon.Question)
                    != DialogResult.Yes) return;
                // Only the two mod files are deleted, which is why the message says saved settings
                // remain.
                Setup.Remove(selected);
                status.Text =
                   "Removed from this profile. Your saved settings are still available.";
            } else {
                Setup.Install(selected);
                status.Text =
                   "Installed. Start DCS and press Ctrl+Shift+F9 during a mission.";
            }
        } catch (Exception exception) {
            // Every exception, from the checks or from file I/O, is reported here and the window
            // stays open.
            status.Text = exception.Message;
        }
    }
}
