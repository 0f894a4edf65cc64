/*
 * Start-up as Main decides it: the command line, the platform and elevation gates with their exit
 * codes and deployment records, the unattended deployment of Setup.exe run as a user runs it, the
 * elevated helper's own end and the per-user completion.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using YYSystemStream.Deployment;

namespace YYDesktopCaption.Setup.Tests
{
    public class StartupTests
    {
        private static readonly string MachineRecord = SetupDiagnostics.Folder(true) + "/deployment.log";

        public StartupTests() { TestMachine.Reset(); }

        [Fact]
        public void CommandLineAcceptsOnlyItsOwnForms()
        {
            Assert.True(SetupCommandLine.Parse(new[] { "--quiet" }).MachineMode(false, false, false));
            Assert.False(SetupCommandLine.Parse(new string[0]).MachineMode(false, false, false));
            Assert.Equal("--machine", SetupCommandLine.Parse(new[] { "--machine", "42", Guid.NewGuid().ToString("N") }).InternalMode);
            foreach (string[] args in new[] { new[] { "--machine", "42" }, new[] { "--machine", "42", "not-a-guid" }, new[] { "--quiet", "--register-feed" } })
                Assert.Throws<ArgumentException>(() => SetupCommandLine.Parse(args));
            Assert.False(SetupCommandLine.RequestsQuiet(null));
        }

        [Fact]
        public void PlatformGateGivesWindows10ItsOwnText()
        {
            Assert.Null(SetupPresentation.CheckPlatform(new Version(10, 0, 22631, 0)));
            Assert.Equal(SetupLocalization.Get("Windows10"), SetupPresentation.CheckPlatform(new Version(10, 0, 19045)).Text);
            Assert.Equal(SetupLocalization.Get("UnsupportedOS"), SetupPresentation.CheckPlatform(new Version(10, 0, 17763)).Text);
            Assert.Equal(SetupLocalization.Get("UnsupportedOS"), SetupPresentation.CheckPlatform(null).Text);
        }

        /// <summary>
        /// 87 for bad arguments, 1633 on Linux's own version, 740 for a per-user mode when not
        /// interactive and for a user who is no administrator (Linux keeps eight bits of that).
        /// </summary>
        [Fact]
        public void MainEndsWithItsStartupCodes()
        {
            Assert.Equal(87, Main("--bogus"));
            Assert.EndsWith(" 87 - - System.ArgumentException 0x80070057", File.ReadLines(MachineRecord).Last());
            Assert.Equal(1633, Main());
            Assert.Equal(740, Main("--complete-user"));
            Assert.Equal(740 & 255, TestMachine.RunSetup("", "10.0.22631", "nobody"));
        }

        private static int Main(params string[] args) { return (int)typeof(SetupWindow).Assembly.EntryPoint.Invoke(null, new object[] { args }); }

        /// <summary>
        /// On Windows 11 Setup.exe --quiet provisions for every user, with the app open it fails in
        /// CheckApps, and on Windows 10 it stops at the gate; the record keeps the whole code.
        /// </summary>
        [Fact]
        public void QuietRunDeploysForEveryUser()
        {
            Assert.Equal(0, TestMachine.RunSetup("--quiet", "10.0.22631"));
            Assert.Equal("YYDesktop_1.4.0.0_x64__zm60b6gj0grkw", Path.GetFileName(Directory.GetFiles(TestMachine.Store + "/provisioned").Single()));
            using (System.Diagnostics.Process app = TestMachine.StartApp())
            {
                Assert.Equal(1603 & 255, TestMachine.RunSetup("--quiet", "10.0.22631"));
                app.Kill();
            }
            Assert.EndsWith(" 1603 CheckApps Process.Check System.Runtime.InteropServices.COMException 0x80073D02", File.ReadLines(MachineRecord).Last());
            Assert.Equal(1633 & 255, TestMachine.RunSetup("--quiet", "10.0.19045"));
            Assert.EndsWith(" 1633 - - - -", File.ReadLines(MachineRecord).Last());
        }

        [Fact]
        public void HelperEndsWhenItsWindowIsGone()
        {
            Assert.Equal(1, TestMachine.RunSetup("--machine 999999 " + Guid.NewGuid().ToString("N"), "10.0.22631"));
        }

        [Fact]
        public void CompleteUserRegistersTheProvisionedPackage()
        {
            Assert.False(WindowsOperations.CompleteUser(TestMachine.Release()));
            using (SetupSteps steps = new SetupSteps(TestMachine.Release(), message => { }, true)) MachineDeploymentFlow.Run(steps);
            Assert.True(WindowsOperations.CompleteUser(TestMachine.Release()));
            Assert.Equal(new Version(1, 4, 0, 0), new PackageDeployment().Query(false).Single().Version);
            using (RegistryKey feed = Registry.CurrentUser.OpenSubKey(@"Software\YYDesktopCaption\UpdateFeed")) Assert.Equal(PackageMaintenance.Family, feed.GetValue("PackageFamily"));
        }
    }
}
