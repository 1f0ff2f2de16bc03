using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EvtaLix.Setup.UI
{
    /// <summary>The setup window: one page at a time, install or uninstall, with the engines run off the UI thread.</summary>
    internal sealed class SetupForm : Form
    {
        private const float PageWidth = 560, PageHeight = 340, Edge = 32;
        /// <summary>A path on one line, shortened in the middle when it doesn't fit.</summary>
        private const TextFormatFlags PathText = TextFormatFlags.PathEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

        private readonly string? backend;
        private readonly string? inUseFile;
        private readonly int parentProcess;
        private readonly bool uninstall;
        private readonly Image logo;
        private string installDir;
        private CancellationTokenSource? running;

        private SetupForm(string installDir, bool uninstall, string? backend, string? inUseFile, int parentProcess)
        {
            this.installDir = installDir;
            this.uninstall = uninstall;
            this.backend = backend;
            this.inUseFile = inUseFile;
            this.parentProcess = parentProcess;
            Text = uninstall ? "Uninstall EvtaLix Launcher" : "EvtaLix Launcher Setup";
            Icon = Assets.LoadIcon();
            logo = Assets.LoadLogo();
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = Theme.Font;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size((int)PaintedControl.S(PageWidth), (int)PaintedControl.S(PageHeight));
            if (uninstall) ShowUninstallPage(); else ShowInstallPage();
        }

        /// <summary>0 once the install or uninstall is done, 1 when it failed or was left.</summary>
        public int ExitCode { get; private set; } = 1;

        public static SetupForm ForInstall(string installDir, string backend) => new SetupForm(installDir, false, backend, null, 0);

        /// <summary><paramref name="parentProcess"/>: the Uninstall.exe that started this copy, 0 when this is not a copy.</summary>
        public static SetupForm ForUninstall(string installDir, string inUseFile, int parentProcess)
            => new SetupForm(installDir, true, null, inUseFile, parentProcess);

        // ---- pages ----

        private void ShowInstallPage()
        {
            Page(GlyphMode.Logo, "Install EvtaLix Launcher", "For you only; no administrator rights needed.");
            Add(new TextLabel { Text = "Install folder", ForeColor = Theme.Muted }, Edge, 104, 496, 20);
            RoundedBox box = FolderBox(installDir);
            LinkText change = Add(new LinkText { Text = "Change…", BackColor = Theme.Surface }, 404, 10, 80, 20, box);
            change.Flags |= TextFormatFlags.Right;
            change.Click += delegate { PickFolder(); };
            ThemedCheckBox desktop = Add(new ThemedCheckBox { Text = "Create a desktop shortcut", Checked = true }, Edge, 184, 496, 24);
            Buttons("Install", () => RunInstall(desktop.Checked), "Cancel", Close);
        }

        private void ShowUninstallPage()
        {
            Page(GlyphMode.Logo, "Uninstall EvtaLix Launcher", "This removes the launcher from this PC.");
            Add(new TextLabel { Text = "Folder", ForeColor = Theme.Muted }, Edge, 104, 496, 20);
            FolderBox(installDir);
            ThemedCheckBox userData = Add(new ThemedCheckBox { Text = "Also remove your games and settings" }, Edge, 184, 496, 24);
            Buttons("Uninstall", () => RunUninstall(userData.Checked), "Cancel", Close);
        }

        private RoundedBox FolderBox(string folder)
        {
            RoundedBox box = Add(new RoundedBox(), Edge, 128, 496, 40);
            Add(new TextLabel { Text = folder, BackColor = Theme.Surface, Flags = PathText }, 12, 10, 384, 20, box);
            return box;
        }

        private (ProgressLine Line, TextLabel Status, TextLabel Detail) ShowProgressPage(string title)
        {
            Page(GlyphMode.Logo, title, installDir);
            TextLabel status = Add(new TextLabel(), Edge, 120, 496, 22);
            ProgressLine line = Add(new ProgressLine { Indeterminate = true }, Edge, 150, 496, 6);
            TextLabel detail = Add(new TextLabel { ForeColor = Theme.Muted }, Edge, 164, 496, 20);
            detail.Flags |= TextFormatFlags.Right;
            Buttons(null, null, "Cancel", () => running?.Cancel());
            return (line, status, detail);
        }

        private void ShowInstalled(InstallResult result)
        {
            ExitCode = 0;
            Page(GlyphMode.Success, "EvtaLix Launcher is installed", "Version " + result.Version + " in " + result.InstallDir);
            Notes(result.Warnings);
            Buttons("Start EvtaLix Launcher", () => StartLauncher(result), "Close", Close, primaryWidth: 184);
        }

        private void ShowUninstalled(UninstallResult result)
        {
            ExitCode = result.Failed ? 1 : 0;
            Page(result.Failed ? GlyphMode.Error : GlyphMode.Success,
                result.Success ? "EvtaLix Launcher was removed" : "Uninstall finished with notes", installDir);
            Notes(result.Problems);
            Buttons("Close", Close, null, null);
        }

        private void ShowError(Exception ex)
        {
            Page(GlyphMode.Error, uninstall ? "Uninstall couldn't finish" : "Setup couldn't finish", installDir);
            Add(Wrapped(ex is SetupException ? ex.Message : "Something went wrong. Please try again."), Edge, 104, 496, 96);
            LinkText open = Add(new LinkText { Text = "Open the log" }, Edge, 208, 200, 20);
            open.Click += delegate { OpenLog(); };
            Buttons("Try again", uninstall ? ShowUninstallPage : ShowInstallPage, "Close", Close);
        }

        // ---- the runs ----

        private async void RunInstall(bool desktopShortcut)
        {
            var (line, status, detail) = ShowProgressPage("Installing EvtaLix Launcher");
            using var cts = running = new CancellationTokenSource();
            try
            {
                var request = new InstallRequest(installDir, Net.ParseBackend(backend)) { DesktopShortcut = desktopShortcut };
                var engine = new InstallEngine { ConfirmCloseLauncher = AskToClose };
                var progress = Progress(line, status, detail);
                ShowInstalled(await Task.Run(() => engine.RunAsync(request, progress, cts.Token)));
            }
            catch (OperationCanceledException) { Log.Info("Install cancelled."); ShowInstallPage(); }
            catch (Exception ex) { Failed("Install", ex); }
            finally { running = null; }
        }

        private async void RunUninstall(bool deleteUserData)
        {
            var (line, status, detail) = ShowProgressPage("Removing EvtaLix Launcher");
            using var cts = running = new CancellationTokenSource();
            try
            {
                var request = new UninstallRequest(installDir) { DeleteUserData = deleteUserData, InUseFile = inUseFile };
                var engine = new UninstallEngine { ConfirmCloseLauncher = AskToClose };
                var progress = Progress(line, status, detail);
                UninstallResult result = await Task.Run(() => engine.RunAsync(request, progress, cts.Token));
                // The Uninstall.exe that started this copy goes once it has exited, with the marker and the folder.
                if (parentProcess != 0) await Task.Run(() => { WaitForExit(parentProcess); UninstallEngine.FinishDeferred(result); });
                ShowUninstalled(result);
            }
            catch (OperationCanceledException) { Log.Info("Uninstall cancelled."); ShowUninstallPage(); }
            catch (Exception ex) { Failed("Uninstall", ex); }
            finally { running = null; }
        }

        private static IProgress<InstallProgress> Progress(ProgressLine line, TextLabel status, TextLabel detail)
        {
            // Created on the UI thread, so the reports arrive there.
            return new Progress<InstallProgress>(p =>
            {
                status.Text = p.Text;
                detail.Text = p.Detail ?? "";
                if (p.Fraction is double fraction && !p.Indeterminate) line.Value = fraction;
                else line.Indeterminate = true;
            });
        }

        private Task<bool> AskToClose(IReadOnlyList<string> paths, CancellationToken ct)
        {
            var answer = (DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(this,
                "EvtaLix Launcher is running and has to be closed first:\n\n" + string.Join("\n", paths) + "\n\nClose it now?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question)));
            return Task.FromResult(answer == DialogResult.Yes);
        }

        private void Failed(string what, Exception ex)
        {
            Log.Error(what + " failed" + (ex is SetupException se && se.Detail != null ? " (" + se.Detail + ")" : ""), ex);
            ShowError(ex);
        }

        private static void WaitForExit(int pid)
        {
            try { using (Process parent = Process.GetProcessById(pid)) parent.WaitForExit(); }
            catch (ArgumentException) { } // already gone
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A run is cancelled rather than cut off halfway; its page then comes back.
            if (running != null)
            {
                running.Cancel();
                e.Cancel = true;
            }
            base.OnFormClosing(e);
        }

        private void PickFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Where should EvtaLix Launcher go?", SelectedPath = installDir })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                string picked = PathUtil.Normalize(dialog.SelectedPath);
                // A folder that isn't an install already gets a folder of the launcher's own inside it.
                installDir = PathUtil.LooksLikeInstall(picked, null) || string.Equals(Path.GetFileName(picked), "EvtaLix Launcher", StringComparison.OrdinalIgnoreCase)
                    ? picked : Path.Combine(picked, "EvtaLix Launcher");
            }
            ShowInstallPage();
        }

        private void StartLauncher(InstallResult result)
        {
            try { Process.Start(new ProcessStartInfo(result.ExePath) { WorkingDirectory = result.InstallDir, UseShellExecute = false })?.Dispose(); }
            catch (Exception ex) { Log.Error("Could not start " + result.ExePath, ex); }
            Close();
        }

        private static void OpenLog()
        {
            try { Process.Start(new ProcessStartInfo(Log.Path) { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) { Log.Warn("Could not open the log " + Log.Path + ": " + ex.Message); }
        }

        // ---- layout, in design units ----

        private void Page(GlyphMode mode, string title, string subtitle)
        {
            Control[] old = new Control[Controls.Count];
            Controls.CopyTo(old, 0);
            Controls.Clear();
            foreach (Control control in old) control.Dispose();
            AcceptButton = null;
            Add(new HeaderGlyph { Mode = mode, Logo = logo }, Edge, 28, 48, 48);
            Add(new TextLabel { Text = title, Font = Theme.TitleFont }, 96, 24, 432, 32);
            Add(new TextLabel { Text = subtitle, ForeColor = Theme.Muted, Flags = PathText }, 96, 56, 432, 22);
        }

        private void Notes(List<string> notes)
        {
            if (notes.Count > 0) Add(Wrapped(string.Join(Environment.NewLine, notes)), Edge, 104, 496, 150);
        }

        private static TextLabel Wrapped(string text)
            => new TextLabel { Text = text, Flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis };

        /// <summary>The primary button at the right edge, the other one left of it; a null text leaves a button out.</summary>
        private void Buttons(string? primary, Action? onPrimary, string? secondary, Action? onSecondary, float primaryWidth = 128)
        {
            float y = PageHeight - Edge - 36, x = PageWidth - Edge;
            if (primary != null)
            {
                x -= primaryWidth;
                FlatButton button = Add(new FlatButton { Text = primary, Primary = true }, x, y, primaryWidth, 36);
                button.Click += delegate { onPrimary!(); };
                AcceptButton = button;
                x -= 12;
            }
            if (secondary != null)
            {
                FlatButton button = Add(new FlatButton { Text = secondary }, x - 104, y, 104, 36);
                button.Click += delegate { onSecondary!(); };
            }
        }

        private T Add<T>(T control, float x, float y, float width, float height, Control? parent = null) where T : Control
        {
            control.Bounds = Rectangle.Round(new RectangleF(PaintedControl.S(x), PaintedControl.S(y), PaintedControl.S(width), PaintedControl.S(height)));
            if (control.BackColor == DefaultBackColor) control.BackColor = Theme.Background;
            (parent ?? this).Controls.Add(control);
            return control;
        }
    }
}
