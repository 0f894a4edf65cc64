/*
 * The setup window as a user runs it under Xvfb, with the stand-ins of stubs/: the ready screen in
 * each language, a per-user and a machine-wide install, failures with Retry, and the removal of a
 * newer version.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using YYSystemStream.Deployment;
using static YYDesktopCaption.Setup.SetupLocalization;

namespace YYDesktopCaption.Setup.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// xunit makes a new instance per test, so each test gets a fresh root with the old MSI
        /// record in place.
        /// </summary>
        public WindowTests() { TestMachine.Reset(); }

        [Theory]
        [InlineData("ja-JP", "ja")]
        [InlineData("zh-TW", "zh-TW")]
        [InlineData("th-TH", "th")]
        [InlineData("vi-VN", "vi")]
        [InlineData("fr-FR", "en")]
        public void ReadyScreenSpeaksTheUserInterfaceLanguage(string culture, string language)
        {
            using (WindowDriver driver = new WindowDriver(TestMachine.Release(), false, culture))
            {
                // Expected text is read with the expected language's culture, so each case
                // compares against that language's table.
                Func<string, string> text = key => InCulture(new CultureInfo(language), () => Get(key));
                Assert.Equal(text("Title"), driver.Read(() => driver.Window.Text));
                Assert.Equal(text("Intro"), driver.Text("status"));
                Assert.Equal(text("Install"), driver.Text("install"));
                // The version label is found by searching the text of every control.
                Assert.Contains(text("VersionPrefix") + "1.4.0", driver.Read(() => AllText(driver.Window)));
                // Only English may equal the English intro, so a language that silently falls back
                // to English fails here.
                Assert.Equal(language == "en", text("Intro") == InCulture(new CultureInfo("en"), () => Get("Intro")));
            }
        }

        /// <summary>
        /// Depth first: the control's own text, then each child's text with its children's.
        /// </summary>
        private static string AllText(Control control) { return control.Text + "\n" + string.Concat(control.Controls.Cast<Control>().Select(AllText)); }

        /// <summary>
        /// The package is registered for the user, the old data backed up, the old MSI removed, a
        /// shortcut made, and the helper is gone.
        /// </summary>
        [Fact]
        public void PerUserInstallCompletes()
        {
            // Old per-user data under the roaming folder, which Backup must carry over keeping its
            // relative path.
            Directory.CreateDirectory(TestMachine.Root + "/roaming/YYDesktopCaption/profiles");
            File.WriteAllText(TestMachine.Root + "/roaming/YYDesktopCaption/profiles/default.json", "{}");
            using (WindowDriver driver = new WindowDriver(TestMachine.Release(), false))
            {
                // Click blocks until the heading reads CompleteHeading and the window is no longer
                // working, failing after 120 seconds.
                driver.Click("install", "CompleteHeading");
                Assert.Equal(Get("Complete"), driver.Text("status"));
                Assert.Equal(0, driver.Window.ExitCode);
            }
            Assert.NotNull(PackageMaintenance.Find(new PackageDeployment().Query(false), new Version(1, 4, 0, 0)));
            Assert.True(File.Exists(SetupDiagnostics.Folder(false) + "/Backup/profiles/default.json"));
            // Reset wrote one MSI record; an empty folder means the old product was removed.
            Assert.Empty(Directory.GetFiles(TestMachine.MsiProducts));
            Assert.Single(Directory.GetFiles(TestMachine.Desktop, "*.url"));
            // The helper may take a moment to exit, so it is polled for up to about five seconds
            // before asserting.
            for (int tries = 0; tries < 50 && TestMachine.HelperRuns(); tries++) Thread.Sleep(100);
            Assert.False(TestMachine.HelperRuns());
        }

        /// <summary>
        /// The old app running at cleanup keeps the old MSI and leaves the shortcut unmade; the
        /// window shows the pending text with exit code 1603.
        /// </summary>
        [Fact]
        public void OldAppRunningAtCleanupLeavesItPending()
        {
            Process app = null;
            // The callback starts the fake old app when progress reaches the Finishing text, so it
            // runs during cleanup; SetupFlow.Run drives the steps directly, without the window.
            using (SetupSteps steps = new SetupSteps(TestMachine.Release(), message => { if (message == Get("Finishing")) app = TestMachine.StartApp(); }, false))
            using (WindowDriver driver = new WindowDriver(TestMachine.Release(), false))
            {
                SetupFlow.Run(steps);
                app.Kill();
                // Read runs ShowCompletion on the UI thread; the returned 0 only satisfies Read's
                // return type.
                driver.Read(() => { driver.Window.ShowCompletion(SetupPresentation.Completion(steps.CleanupResult)); return 0; });
                Assert.Equal(Get("PendingLead") + Get("PendingBusy"), driver.Text("status"));
                Assert.Equal(1603, driver.Window.ExitCode);
            }
            Assert.Single(Directory.GetFiles(TestMachine.MsiProducts));
            Assert.Empty(Directory.GetFiles(TestMachine.Desktop));
        }

        [Fact]
        public void NoConnectionOffersRetryThatRunsSetupAgain()
        {
            // No server listens on 8472, so the download cannot connect.
            using (WindowDriver driver = new WindowDriver(TestMachine.Contract(8472), false))
            {
                driver.Click("install", "ErrorHeading");
                Assert.Equal(Get("ConnectionFailed"), driver.Text("status"));
                Assert.Equal(1603, driver.Window.ExitCode);
                // With a server now on 8472 the same install button retries and completes; closing
                // its input makes the shell kill the server even if the click fails.
                using (Process server = TestMachine.Serve(8472))
                    try { driver.Click("install", "CompleteHeading"); }
                    finally { server.StandardInput.Close(); }
            }
        }

        /// <summary>
        /// Remove asks first and Back returns; a confirmed removal takes the newer version away
        /// for every user, and Install then completes.
        /// </summary>
        [Fact]
        public void NewerVersionIsRemovedAfterConfirmation()
        {
            InstallNewerVersion();
            using (WindowDriver driver = new WindowDriver(TestMachine.Release(), false))
            {
                // A newer version turns the install button into Remove; the first click only asks
                // for confirmation and Back returns to the newer-version screen.
                driver.Click("install", "NewerVersionHeading");
                Assert.Equal(Get("Remove"), driver.Text("install"));
                driver.Click("install", "RemoveHeading");
                Assert.Equal(Get("Back"), driver.Text("close"));
                driver.Click("close", "NewerVersionHeading");
                driver.Click("install", "RemoveHeading");
                driver.Click("install", "RemovedHeading");
                // The query for all users must be empty, not only the current user's.
                Assert.Empty(new PackageDeployment().Query(true));
                driver.Click("install", "CompleteHeading");
            }
        }

        [Fact]
        public void FailedRemovalIsRecordedAndOfferedAgain()
        {
            InstallNewerVersion();
            // A plain file takes the path that the machine-mode test shows as a folder, so removal
            // for all users fails.
            File.WriteAllText(TestMachine.Store + "/provisioned", "");
            using (WindowDriver driver = new WindowDriver(TestMachine.Release(), false))
            {
                driver.Click("install", "NewerVersionHeading");
                driver.Click("install", "RemoveHeading");
                driver.Click("install", "ErrorHeading");
                Assert.StartsWith(Get("RemovalFailed"), driver.Text("status"));
                // After the error, the install button offers the removal confirmation again.
                driver.Click("install", "RemoveHeading");
            }
            // The failure log records the exit code, stage, step and exception type as
            // space-separated fields.
            Assert.Contains(" 1603 Remove Package.RemoveAllUsers System.Runtime.InteropServices.COMException ", File.ReadAllText(SetupDiagnostics.Folder(false) + "/failure.log"));
        }

        /// <summary>
        /// Elevated, the window provisions for every user, and a newer version is a
        /// MachineConflict with no Remove.
        /// </summary>
        [Fact]
        public void MachineModeProvisionsAndReportsConflicts()
        {
            using (WindowDriver driver = new WindowDriver(TestMachine.Release(), true))
            {
                driver.Click("install", "CompleteHeading");
                Assert.Equal(Get("MachineComplete"), driver.Text("status"));
                Assert.Equal(0, driver.Window.ExitCode);
                Assert.Single(Directory.GetFiles(TestMachine.Store + "/provisioned"));
            }
            InstallNewerVersion();
            using (WindowDriver driver = new WindowDriver(TestMachine.Release(), true))
            {
                // In machine mode a newer version goes straight to the error screen, with Close in
                // place of Remove.
                driver.Click("install", "ErrorHeading");
                Assert.Equal(Get("MachineConflict"), driver.Text("status"));
                Assert.Equal(Get("Close"), driver.Text("install"));
            }
        }

        private static void InstallNewerVersion()
        {
            string package = TestMachine.Root + "/newer.msix";
            // The inner writer is disposed first, so the manifest entry is flushed before the
            // archive is written.
            using (ZipArchive zip = ZipFile.Open(package, ZipArchiveMode.Create))
            using (StreamWriter manifest = new StreamWriter(zip.CreateEntry("AppxManifest.xml").Open()))
                manifest.Write("<Package><Identity Name='YYDesktop' Publisher='CN=zm60b6gj0grkw' Version='1.5.0.0' ProcessorArchitecture='x64' /></Package>");
            new PackageDeployment().Add(package, new string[0]);
        }
    }
}
