/*
 * Hosts a setup window that runs the install on a worker task, then switches between a few
 * screens: ready, busy, completed, failure, removal confirmation and removal result. The install
 * button's click handler acts as a small state machine over the flags working, finished,
 * removalAvailable and confirmingRemoval. Each Show method rewrites the heading, status text,
 * note, button labels and those flags together, so they stay consistent. Progress messages from
 * the worker are marshalled back to the UI thread. Failures are wrapped with the phase they
 * occurred in, which lets the failure screen decide whether to offer retry or removal.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace YYDesktopCaption.Setup
{
    /// <summary>
    /// Single window that owns its fonts, icon and logo image and releases them in Dispose.
    /// </summary>
    internal sealed class SetupWindow : Form
    {
        /// <summary>
        /// True while an install or removal task is running; it blocks both button handlers and
        /// cancels window closing.
        /// </summary>
        private bool working;
        /// <summary>
        /// Set when the next install click should simply close the window instead of running setup
        /// again.
        /// </summary>
        private bool finished;
        /// <summary>
        /// True when the last failure can be resolved by removing the installed package; the
        /// install button then leads to the confirmation screen.
        /// </summary>
        private bool removalAvailable;
        /// <summary>
        /// True only while the removal confirmation screen is shown, which is the one state where
        /// the install click actually removes.
        /// </summary>
        private bool confirmingRemoval;
        /// <summary>
        /// Error kept so that declining the confirmation can restore the exact failure screen it
        /// came from.
        /// </summary>
        private Exception removalPromptError;
        private readonly bool machineMode;
        private readonly SetupText status;
        private readonly Button install;
        private readonly Button close;
        private readonly Label heading;
        private readonly Label note;
        private readonly ProgressBar progress;
        private readonly List<Font> ownedFonts;
        private Icon brandIcon;
        private Image brandImage;
        /// <summary>
        /// Read by the caller after the window closes; only completion and failure screens change
        /// it from its initial value.
        /// </summary>
        internal int ExitCode { get; private set; }

        /// <summary>
        /// Interactive mode; machine mode is chosen only through the two-argument overload.
        /// </summary>
        public SetupWindow(SetupContract contract) : this(contract, false) { }

        public SetupWindow(SetupContract contract, bool machineMode)
        {
            this.machineMode = machineMode;
            // Stays in effect if the window is closed before any outcome screen sets another code.
            ExitCode = 1602;
            status = new SetupText { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, BorderStyle = BorderStyle.None, AccessibleName = SetupLocalization.Get("AccessibleGuidance"), Margin = Padding.Empty };
            install = new SetupButton(true) { Text = SetupLocalization.Get("Install"), Size = new Size(164, 46) };
            close = new SetupButton(false) { Text = SetupLocalization.Get("Close"), Size = new Size(112, 46) };
            heading = new Label { Dock = DockStyle.Fill, AutoSize = true, Margin = Padding.Empty };
            note = new Label { Dock = DockStyle.Fill, AutoSize = true, Margin = Padding.Empty };
            progress = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Height = 4,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 0,
                Visible = false,
                Margin = Padding.Empty
            };
            ownedFonts = new List<Font>();
            BuildLayout(contract);
            if (machineMode) status.Text = SetupLocalization.Get("MachineIntro");
            // Close acts as Back while confirming, rebuilding the previous screen. A removal
            // failure is restored through ShowRemovalFailure so the Remove action is offered
            // again; any other stored error goes back through ShowFailure.
            close.Click += delegate
            {
                if (confirmingRemoval)
                {
                    confirmingRemoval = false;
                    SetupStageException staged = removalPromptError as SetupStageException;
                    if (staged != null && staged.Phase == SetupPhase.Remove) ShowRemovalFailure(removalPromptError);
                    else ShowFailure(removalPromptError);
                }
                else Close();
            };
            FormClosing += delegate (object sender, FormClosingEventArgs e)
            {
                // Prevents closing the window mid-install or mid-removal; the flag is cleared in
                // the handlers' finally blocks.
                e.Cancel = working;
            };
            // The order of checks matters: a pending confirmation removes, an available removal
            // only asks first, a finished run closes, and every other case (first run, retry,
            // reinstall after removal) starts setup.
            install.Click += async delegate
            {
                if (working) return;
                if (confirmingRemoval) { await RemoveApplicationAsync(); return; }
                // Close is a safe state-machine decline and must not be
                // reinterpreted as permission to delete installed software.
                if (removalAvailable) { ShowRemovalConfirmation(); return; }
                if (finished) { Close(); return; }
                working = true;
                install.Enabled = false;
                close.Enabled = false;
                ShowProgress(SetupLocalization.Get("Preparing"));
                try {
                    // Captured on the UI thread and reapplied on the worker so strings produced
                    // there use the same language as the window.
                    CultureInfo uiCulture = CultureInfo.CurrentUICulture;
                    string message = await Task.Run(delegate {
                        return SetupLocalization.InCulture(uiCulture, delegate {
                        SetupSteps steps = new SetupSteps(contract, delegate (string progressMessage)
                        {
                            // Reports arrive on the worker thread, so they are posted to the UI
                            // thread. The working check drops late messages queued after the
                            // outcome screen was shown.
                            BeginInvoke((Action)delegate
                            {
                                if (working) ShowProgress(progressMessage);
                            });
                        }, machineMode);
                            try {
                                if (machineMode) {
                                    MachineDeploymentFlow.Run(steps);
                                    SetupDiagnostics.TryWriteDeployment(0, null, true);
                                    return SetupLocalization.Get("MachineComplete");
                                }
                                SetupFlow.Run(steps);
                                return SetupPresentation.Completion(steps.CleanupResult);
                            } catch (Exception x) {
                                // Records the phase and operation that were active when the step
                                // failed; ShowFailure and diagnostics read them.
                                throw new SetupStageException(steps.Phase, x, steps.DiagnosticOperation);
                            } finally { steps.Dispose(); }
                        });
                    });
                    ShowCompletion(message);
                } catch (Exception ex) {
                    // Both modes write a deployment record on failure, while the success record is
                    // written only in machine mode, on the worker.
                    SetupDiagnostics.TryWriteDeployment(1603, ex, machineMode);
                    ShowFailure(ex);
                } finally {
                    // Runs after ShowCompletion or ShowFailure, so the buttons are re-enabled even
                    // if the outcome screen threw.
                    working = false;
                    install.Enabled = true;
                    close.Enabled = true;
                }
            };
        }

        /// <summary>
        /// Marks the run finished, so the single visible button, relabelled Close, ends the wizard.
        /// </summary>
        internal void ShowCompletion(string message)
        {
            ResetRemovalAction();
            // Only an ordinal match with the plain completion text, or in machine mode the machine
            // completion text, counts as success. A different message, for example one that
            // includes a cleanup result, gets exit code 1603 and the warning-coloured pending
            // heading.
            bool success = string.Equals(message, SetupPresentation.Complete, StringComparison.Ordinal);
            ExitCode = success || (machineMode && message == SetupLocalization.Get("MachineComplete")) ? 0 : 1603;
            SetVisualState(ExitCode == 0 ? SetupLocalization.Get("CompleteHeading") : SetupLocalization.Get("PendingHeading"), ExitCode == 0 ? SetupTheme.Success : SetupTheme.Warning, false);
            status.Text = message;
            note.Text = "";
            finished = true;
            close.Visible = false;
            install.Text = SetupLocalization.Get("Close");
            install.Enabled = true;
            close.Enabled = true;
        }

        /// <summary>
        /// Picks the next action from the notice. For example, CanRetry with no CanRemove shows
        /// Retry, keeps Close visible and leaves finished false, so the next click reruns setup.
        /// With neither flag, finished is true and the single button closes.
        /// </summary>
        internal void ShowFailure(Exception error)
        {
            ResetRemovalAction();
            ExitCode = 1603;
            SetupNotice notice = SetupPresentation.Error(error);
            // Removal is never offered in machine mode; there, a removable conflict is only
            // reported through the MachineConflict text.
            removalAvailable = !machineMode && notice.CanRemove;
            if (removalAvailable) removalPromptError = error;
            SetVisualState(SetupLocalization.Get(removalAvailable ? "NewerVersionHeading" : "ErrorHeading"), SetupTheme.Error, false);
            status.Text = machineMode && notice.CanRemove
                ? SetupLocalization.Get("MachineConflict")
                : notice.Text;
            note.Text = SetupPresentation.DataPreserved;
            finished = !notice.CanRetry && !removalAvailable;
            install.Text = SetupLocalization.Get(removalAvailable ? "Remove" : notice.CanRetry ? "Retry" : "Close");
            close.Visible = notice.CanRetry || removalAvailable;
            install.Enabled = true;
            close.Enabled = true;
            if (removalAvailable) {
                // The default button becomes Close, so pressing Enter does not start removal.
                AcceptButton = close;
                ActiveControl = close;
            }
        }

        /// <summary>
        /// Clears both removal flags and restores Close's label and Enter behaviour after a removal
        /// screen relabelled it Back.
        /// </summary>
        private void ResetRemovalAction()
        {
            removalAvailable = false;
            confirmingRemoval = false;
            close.Text = SetupLocalization.Get("Close");
            AcceptButton = install;
        }

        /// <summary>
        /// First of two required clicks before anything is removed; does nothing unless a failure
        /// offered removal.
        /// </summary>
        internal void ShowRemovalConfirmation()
        {
            if (!removalAvailable) return;
            confirmingRemoval = true;
            SetVisualState(SetupLocalization.Get("RemoveHeading"), SetupTheme.Warning, false);
            status.Text = SetupLocalization.Get("RemoveConfirm");
            note.Text = "";
            install.Text = SetupLocalization.Get("RemoveConfirmButton");
            close.Text = SetupLocalization.Get("Back");
            close.Visible = true;
            AcceptButton = close;
            ActiveControl = close;
        }

        /// <summary>
        /// Sends a REMOVE command through a machine session and accepts only the exact REMOVED
        /// reply; any other reply or exception becomes a Remove-phase error shown by
        /// ShowRemovalFailure.
        /// </summary>
        private async Task RemoveApplicationAsync()
        {
            working = true;
            ShowProgress(SetupLocalization.Get("Removing"));
            SetVisualState(SetupLocalization.Get("RemoveHeading"), SetupTheme.Accent, true);
            // ShowProgress relabelled the install button, so the removal label is put back while
            // the task runs.
            install.Text = SetupLocalization.Get("RemoveConfirmButton");
            try {
                await Task.Run(delegate {
                    using (MachineSession session = new MachineSession())
                        if (session.Command("REMOVE", PackageMaintenance.Family) != "REMOVED")
                            throw new InvalidOperationException("Unexpected removal response");
                });
                ShowRemovalCompleted();
            } catch (Exception ex) {
                // The Remove phase tag is what the Back handler checks to return here rather than
                // to the install failure screen.
                SetupStageException staged = new SetupStageException(SetupPhase.Remove, ex, "Package.RemoveAllUsers");
                SetupDiagnostics.TryWrite(staged);
                ShowRemovalFailure(staged);
            } finally {
                working = false;
                install.Enabled = true;
                close.Enabled = true;
            }
        }

        /// <summary>
        /// Keeps removalAvailable set so that clicking Remove reopens the confirmation and the user
        /// can try again.
        /// </summary>
        internal void ShowRemovalFailure(Exception error)
        {
            ExitCode = 1603;
            confirmingRemoval = false;
            removalAvailable = true;
            finished = false;
            removalPromptError = error;
            SetVisualState(SetupLocalization.Get("ErrorHeading"), SetupTheme.Error, false);
            status.Text = SetupPresentation.Error(error).Text;
            note.Text = "";
            install.Text = SetupLocalization.Get("Remove");
            close.Text = SetupLocalization.Get("Close");
            close.Visible = true;
            install.Enabled = true;
            close.Enabled = true;
            AcceptButton = close;
            ActiveControl = close;
        }

        /// <summary>
        /// Clears finished and relabels the button Install, so the next click runs setup again on
        /// the now-clean machine.
        /// </summary>
        internal void ShowRemovalCompleted()
        {
            ResetRemovalAction();
            SetVisualState(SetupLocalization.Get("RemovedHeading"), SetupTheme.Success, false);
            status.Text = SetupLocalization.Get("Removed");
            note.Text = "";
            finished = false;
            install.Text = SetupLocalization.Get("Install");
            close.Visible = true;
            install.Enabled = true;
            close.Enabled = true;
        }

        /// <summary>
        /// Every font created here is tracked so Dispose can release it; controls do not dispose
        /// fonts assigned to them.
        /// </summary>
        private Font UiFont(float size, FontStyle style)
        {
            Font font = new Font(SetupLocalization.FontFamily, size, style);
            ownedFonts.Add(font);
            return font;
        }

        /// <summary>
        /// Builds the three-row layout (header, card, footer) and loads branding from embedded
        /// resources, then shows the ready screen.
        /// </summary>
        private void BuildLayout(SetupContract contract)
        {
            SuspendLayout();
            Text = SetupPresentation.Title;
            Font = UiFont(11F, FontStyle.Regular);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(720, 520);
            MinimumSize = new Size(660, 500);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = SetupTheme.Canvas;
            ForeColor = SetupTheme.Ink;
            using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("VELVERO.Setup.Icon"))
            using (Icon original = new Icon(iconStream, new Size(32, 32))) brandIcon = (Icon)original.Clone();
            Icon = brandIcon;
            using (Stream markStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("VELVERO.Setup.Mark"))
            using (Image original = Image.FromStream(markStream)) brandImage = new Bitmap(original);

            TableLayoutPanel root = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                Padding = new Padding(32, 24, 32, 24),
                ColumnCount = 1,
                RowCount = 3,
                BackColor = SetupTheme.Canvas
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Fixed header and footer heights; the card row takes all remaining space when the
            // window is resized.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 88F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76F));

            TableLayoutPanel header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = Padding.Empty };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            header.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            PictureBox brand = new PictureBox {
                Image = brandImage,
                SizeMode = PictureBoxSizeMode.Zoom,
                Size = new Size(56, 56),
                Margin = new Padding(0, 2, 16, 0),
                AccessibleName = SetupLocalization.Get("AccessibleLogo"),
                TabStop = false
            };
            header.Controls.Add(brand, 0, 0);
            // The logo spans both header rows so the title and subtitle sit beside it.
            header.SetRowSpan(brand, 2);
            Label title = new Label {
                Text = SetupLocalization.Get("Product"),
                AutoSize = true,
                Font = UiFont(19F, FontStyle.Bold),
                ForeColor = SetupTheme.Ink,
                Margin = Padding.Empty,
                Dock = DockStyle.Fill
            };
            Label subtitle = new Label {
                Text = SetupLocalization.Get("Subtitle"),
                AutoSize = true,
                ForeColor = SetupTheme.Muted,
                Margin = Padding.Empty,
                Dock = DockStyle.Fill
            };
            header.Controls.Add(title, 1, 0);
            header.Controls.Add(subtitle, 1, 1);

            SetupCard card = new SetupCard { Dock = DockStyle.Fill, Padding = new Padding(28), Margin = Padding.Empty };
            TableLayoutPanel body = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                BackColor = SetupTheme.Surface,
                Margin = Padding.Empty
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The last body row is exactly the progress bar's height, so hiding the bar changes
            // little of the layout.
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 4F));
            heading.Font = UiFont(18F, FontStyle.Bold);
            heading.Padding = new Padding(0,0,0,16);
            status.Font = Font;
            status.BackColor = SetupTheme.Surface;
            status.ForeColor = SetupTheme.Ink;
            note.Font = UiFont(10F, FontStyle.Regular);
            note.ForeColor = SetupTheme.Muted;
            note.Padding = new Padding(0,12,0,12);
            note.Text = "";
            body.Controls.Add(heading, 0, 0);
            body.Controls.Add(status, 0, 1);
            body.Controls.Add(note, 0, 2);
            body.Controls.Add(progress, 0, 3);
            card.Controls.Add(body);

            TableLayoutPanel footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Padding = new Padding(0,24,0,0), Margin = Padding.Empty };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Label version = new Label {
                Text = contract == null ? "" : SetupLocalization.Get("VersionPrefix") + contract.Version.ToString(3),
                ForeColor = SetupTheme.Muted,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = UiFont(9F, FontStyle.Regular),
                Margin = Padding.Empty
            };
            // With right-to-left flow, the first control added (install) sits at the right edge
            // and close sits to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
            install.Margin = Padding.Empty;
            close.Margin = new Padding(0,0,12,0);
            buttons.Controls.Add(install);
            buttons.Controls.Add(close);
            footer.Controls.Add(version, 0, 0);
            footer.Controls.Add(buttons, 1, 0);

            root.Controls.Add(header, 0, 0);
            root.Controls.Add(card, 0, 1);
            root.Controls.Add(footer, 0, 2);
            Controls.Add(root);
            status.Text = SetupPresentation.Intro;
            SetVisualState(SetupLocalization.Get("ReadyHeading"), SetupTheme.Ink, false);
            AcceptButton = install;
            ActiveControl = install;
            ResumeLayout(true);
        }

        private void SetVisualState(string title, Color color, bool busy)
        {
            heading.Text = title;
            heading.ForeColor = color;
            // A speed of zero stops the marquee animation while the bar is hidden.
            progress.MarqueeAnimationSpeed = busy ? 30 : 0;
            progress.Visible = busy;
        }

        internal void ShowProgress(string message)
        {
            SetVisualState(SetupLocalization.Get("BusyHeading"), SetupTheme.Accent, true);
            status.Text = message;
            note.Text = SetupLocalization.Get("WaitNote");
            install.Text = SetupLocalization.Get("InstallingButton");
            install.Enabled = false;
            close.Enabled = false;
            // Puts the caret at the start without a selection, so the new message is not shown
            // highlighted.
            status.Select(0,0);
        }

        protected override void Dispose(bool disposing)
        {
            // Branding and fonts are released only on explicit disposal, after the controls that
            // used them have been disposed by the base class.
            base.Dispose(disposing);
            if (disposing)
            {
                if (brandImage != null) { brandImage.Dispose(); brandImage = null; }
                if (brandIcon != null) { brandIcon.Dispose(); brandIcon = null; }
                for (int i = 0; i < ownedFonts.Count; i++)
                    ownedFonts[i].Dispose();
                ownedFonts.Clear();
            }
        }
    }
}
