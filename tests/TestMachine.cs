/*
 * What the tests share: a fresh machine for each test (per-user folders, package store and MSI
 * records under one temporary folder), the download server of stubs/, Setup.exe run as a user
 * runs it, and a driver that clicks the setup window's buttons on one shared UI thread.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YYDesktopCaption.Setup.Tests
{
    internal static class TestMachine
    {
        internal static readonly string Stubs = FindStubs(AppDomain.CurrentDomain.BaseDirectory);
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "yysetup-tests");
        internal static readonly string Store = Path.Combine(Root, "store");
        internal static readonly string MsiProducts = Path.Combine(Root, "msi");
        internal static readonly string Desktop = Path.Combine(Root, "desktop");
        private static readonly Process DownloadServer = Serve(8471);

        static TestMachine()
        {
            Environment.SetEnvironmentVariable("YYSETUP_PACKAGE_STORE", Store);
            Environment.SetEnvironmentVariable("MSI_PRODUCTS", MsiProducts);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "roaming"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "local"));
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Desktop);
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        private static string FindStubs(string directory)
        {
            string stubs = Path.Combine(directory, "stubs");
            return Directory.Exists(stubs) ? stubs : FindStubs(Path.GetDirectoryName(directory.TrimEnd('/')));
        }

        /// <summary>
        /// No package, no old data and an empty desktop; the old MSI is installed. Without it,
        /// msiexec's 1605 would reach the setup as 69, as Linux keeps eight bits of an exit code.
        /// </summary>
        internal static void Reset()
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Directory.CreateDirectory(MsiProducts);
            Directory.CreateDirectory(Desktop);
            File.WriteAllText(Path.Combine(MsiProducts, "{5B3E8C7A-2D41-4F6B-9A0E-7C1D2B3A4F50}"), "");
        }

        /// <summary>
        /// Starts the download server of stubs/feed on the port, once it answers; it stops when
        /// its input is closed, by the test or by the end of the test run.
        /// </summary>
        internal static Process Serve(int port)
        {
            string serve = "python3 -m http.server --bind 127.0.0.1 " + port + " --directory " + Stubs + "/feed 2>/dev/null & read line; kill $!";
            Process server = Process.Start(new ProcessStartInfo("sh", "-c \"" + serve + "\"") { UseShellExecute = false, RedirectStandardInput = true });
            for (int tries = 0; ; tries++, Thread.Sleep(100))
                try { using (new TcpClient("127.0.0.1", port)) return server; }
                catch (SocketException) { if (tries > 50) throw; }
        }

        internal static SetupContract Contract(int port, string sha256 = "d3a7553e928d173e09d73fb4cf8319bd77d8f20c0c2fb80a407bc6acc1589152")
        {
            string xml = "<Release Version='1.4.0.0'><Package Address='http://127.0.0.1:" + port + "/YYDesktop.msix' Sha256='" + sha256 + "' /></Release>";
            return SetupContract.Read(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
        }

        /// <summary>
        /// The contract as Main reads it.
        /// </summary>
        internal static SetupContract Release() { return SetupContract.Read(typeof(SetupWindow).Assembly.GetManifestResourceStream("Release.xml")); }

        internal static Process StartApp()
        {
            File.Copy("/bin/sleep", Root + "/YYDesktopCaption", true);
            return Process.Start(Root + "/YYDesktopCaption", "60");
        }

        /// <summary>
        /// Runs Setup.exe under Mono, on the given Windows version through the stand-in.
        /// </summary>
        internal static int RunSetup(string arguments, string windowsVersion, string user = "root")
        {
            string library = Root + "/winver.so";
            if (!File.Exists(library)) Process.Start("gcc", "-shared -fPIC -o " + library + " " + Stubs + "/winver.c -ldl").WaitForExit();
            ProcessStartInfo start = new ProcessStartInfo("runuser", "-u " + user + " -- mono " + typeof(SetupWindow).Assembly.Location + " " + arguments) { UseShellExecute = false };
            start.EnvironmentVariables["LD_PRELOAD"] = library;
            start.EnvironmentVariables["WINDOWS_VERSION"] = windowsVersion;
            using (Process setup = Process.Start(start)) { setup.WaitForExit(); return setup.ExitCode; }
        }

        internal static bool HelperRuns()
        {
            using (Process pgrep = Process.Start("pgrep", "-f \"Setup.exe --machine\"")) { pgrep.WaitForExit(); return pgrep.ExitCode == 0; }
        }
    }

    /// <summary>
    /// A SetupWindow on the one UI thread that all tests share, as Mono's Windows Forms expects.
    /// </summary>
    internal sealed class WindowDriver : IDisposable
    {
        private static readonly Control UiThread = StartUiThread();
        internal SetupWindow Window;

        private static Control StartUiThread()
        {
            Control marshal = null;
            ManualResetEventSlim ready = new ManualResetEventSlim();
            Thread thread = new Thread(delegate ()
            {
                // xunit's context would flow in here; the window's awaits must come back to it.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                marshal = new Control();
                marshal.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return marshal;
        }

        public WindowDriver(SetupContract contract, bool machineMode, string culture = "en-US")
        {
            UiThread.Invoke((Action)delegate
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(culture);
                Window = new SetupWindow(contract, machineMode);
                Window.Show();
            });
        }

        internal T Read<T>(Func<T> read) { return (T)Window.Invoke(read); }

        private object Field(string name) { return typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window); }

        internal string Text(string control) { return Read(() => ((Control)Field(control)).Text); }

        /// <summary>
        /// Clicks "install" or "close", then waits until the window is idle under that heading.
        /// </summary>
        internal void Click(string button, string headingKey)
        {
            Window.BeginInvoke((Action)delegate { ((Button)Field(button)).PerformClick(); });
            string heading = Read(() => SetupLocalization.Get(headingKey));
            for (int waited = 0; Text("heading") != heading || Read(() => (bool)Field("working")); waited += 100, Thread.Sleep(100))
                Assert.True(waited < 120000, "Still on \"" + Text("heading") + "\": " + Text("status"));
        }

        public void Dispose() { Window.Invoke((Action)Window.Dispose); }
    }
}
