/*
 * Decides how setup runs from the account, session, elevation and command line, then either checks
 * the platform and deploys or runs one of the internal modes. Deployment runs silently through
 * SetupSteps and MachineDeploymentFlow or interactively in a SetupWindow. Any failure is wrapped
 * with the phase it happened in, so SetupPresentation.Error can turn it into a localized notice
 * that says whether a retry makes sense. All user text comes from SetupLocalization, which reads
 * embedded per-language resources once and picks a language from the current UI culture on every
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using YYSystemStream.Deployment;

namespace YYDesktopCaption.Setup
{
    /// <summary>
    /// Loads every supported language when the type is first used, so a missing resource surfaces
    /// as an exception on the first string lookup rather than partway through setup.
    /// </summary>
    internal static class SetupLocalization
    {
        /// <summary>
        /// Supported languages; "en" must stay in this list because Get and Resolve fall back to
        /// it.
        /// </summary>
        internal static readonly string[] Languages = { "ja", "en", "zh-TW", "th", "vi" };
        private static readonly Dictionary<string, System.Resources.ResourceSet> Resources = LoadResources();

        private static Dictionary<string, System.Resources.ResourceSet> LoadResources()
        {
            var resources = new Dictionary<string, System.Resources.ResourceSet>(StringComparer.Ordinal);
            foreach (string language in Languages)
            {
                // Resource names are the "VELVERO.Setup.Strings." prefix plus the language code, so
                // each entry in Languages needs a matching embedded file.
                Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("VELVERO.Setup.Strings." + language + ".resources");
                if (stream == null) throw new InvalidOperationException("Missing embedded setup language: " + language);
                resources.Add(language, new System.Resources.ResourceSet(stream));
            }
            return resources;
        }

        /// <summary>
        /// Walks from the culture up through its parents and returns the first supported language,
        /// or "en". For example, ja-JP moves to its parent ja and gives "ja", and fr-FR reaches the
        /// invariant culture, whose empty name ends the loop, and gives "en".
        /// </summary>
        internal static string Resolve(System.Globalization.CultureInfo culture)
        {
            if (culture == null) return "en";
            for (System.Globalization.CultureInfo candidate = culture; !string.IsNullOrEmpty(candidate.Name); candidate = candidate.Parent)
            {
                // All the traditional Chinese names share the single zh-TW resource set.
                if (candidate.Name.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase) || candidate.Name.Equals("zh-TW", StringComparison.OrdinalIgnoreCase) || candidate.Name.Equals("zh-HK", StringComparison.OrdinalIgnoreCase) || candidate.Name.Equals("zh-MO", StringComparison.OrdinalIgnoreCase)) return "zh-TW";
                if (candidate.Name == "ja" || candidate.Name == "th" || candidate.Name == "vi") return candidate.Name;
            }
            return "en";
        }

        /// <summary>
        /// Resolves the language again on each call, so a culture change made through InCulture
        /// takes effect at once.
        /// </summary>
        internal static string Get(string key)
        {
            string language = Resolve(System.Globalization.CultureInfo.CurrentUICulture);
            // Fallback is per key: a string missing from the chosen language comes from English,
            // and only a key missing from both throws.
            string value = Resources[language].GetString(key) ?? Resources["en"].GetString(key);
            if (value == null) throw new InvalidOperationException("Missing setup string: " + key);
            return value;
        }

        /// <summary>
        /// Runs the operation under a different UI culture and restores the previous culture in
        /// finally, even when the operation throws.
        /// </summary>
        internal static T InCulture<T>(System.Globalization.CultureInfo culture, Func<T> operation)
        {
            System.Globalization.CultureInfo previous = Thread.CurrentThread.CurrentUICulture;
            try { Thread.CurrentThread.CurrentUICulture = culture; return operation(); }
            finally { Thread.CurrentThread.CurrentUICulture = previous; }
        }

        /// <summary>
        /// Picks a UI font suited to the script of the resolved language and uses a default font
        /// for English and Vietnamese.
        /// </summary>
        internal static string FontFamily { get { string language = Resolve(System.Globalization.CultureInfo.CurrentUICulture); return language == "ja" ? "Yu Gothic UI" : language == "zh-TW" ? "Microsoft JhengHei UI" : language == "th" ? "Leelawadee UI" : "Segoe UI"; } }
    }

    /// <summary>
    /// Message for the user, plus whether a retry is offered and whether removing something is
    /// offered. Error sets CanRemove only in the newer-package case.
    /// </summary>
    internal sealed class SetupNotice { public readonly string Text; public readonly bool CanRetry; public readonly bool CanRemove; public SetupNotice(string text, bool canRetry, bool canRemove = false) { Text = text; CanRetry = canRetry; CanRemove = canRemove; } }
    /// <summary>
    /// Carries a ready-made notice, which Error returns unchanged once any stage wrapper has been
    /// removed.
    /// </summary>
    internal sealed class SetupFailure : Exception { public readonly SetupNotice Notice; public SetupFailure(string text, bool canRetry) : base(text) { Notice = new SetupNotice(text, canRetry); } }
    internal sealed class SetupStageException : Exception
    {
        public readonly SetupPhase Phase; public readonly string Operation;
        /// <summary>
        /// Keeps the phase and operation that were active when the cause was thrown, and Error
        /// classifies by that phase.
        /// </summary>
        public SetupStageException(SetupPhase phase, Exception cause, string operation = null) : base("Setup step failed", cause) { Phase = phase; Operation = operation; }
    }
    internal static class SetupPresentation
    {
        public static string Title { get { return SetupLocalization.Get("Title"); } }
        public static string Intro { get { return SetupLocalization.Get("Intro"); } }
        public static string Complete { get { return SetupLocalization.Get("Complete"); } }
        public static string DataPreserved { get { return SetupLocalization.Get("DataPreserved"); } }
        public static string AppsInUse { get { return SetupLocalization.Get("AppsInUse"); } }
        public static string DiskFull { get { return SetupLocalization.Get("DiskFull"); } }
        /// <summary>
        /// Returns null when the version is supported. Otherwise it returns a non-retryable notice,
        /// with a separate message for Windows 10 build 19041 or later. A null version skips the
        /// build test.
        /// </summary>
        public static SetupNotice CheckPlatform(Version version)
        {
            if (UpdateRegistrationPolicy.IsSupported(version)) return null;
            if (version != null && version.Major == 10 && version.Build >= 19041) return new SetupNotice(SetupLocalization.Get("Windows10"), false);
            return new SetupNotice(SetupLocalization.Get("UnsupportedOS"), false);
        }
        /// <summary>
        /// Order matters: a SetupFailure notice comes first, then any failure in the Remove phase,
        /// then a newer package found during Install. After that come the codes that do not depend
        /// on phase, then disk and access errors, and the per-phase messages last.
        /// </summary>
        public static SetupNotice Error(Exception error)
        {
            // An exception that is not wrapped counts as the Startup phase.
            var wrapper = error as SetupStageException; var phase = wrapper == null ? SetupPhase.Startup : wrapper.Phase;
            if (wrapper != null) error = wrapper.InnerException;
            var failure = error as SetupFailure; if (failure != null) return failure.Notice;
            var win32 = error as System.ComponentModel.Win32Exception;
            if (phase == SetupPhase.Remove) return new SetupNotice(SetupLocalization.Get("RemovalFailed") + error.HResult.ToString("X8"), true);
            if (phase == SetupPhase.Install && PackageMaintenance.IsNewerPackage(error.HResult)) return new SetupNotice(SetupLocalization.Get("NewerVersion") + "\r\n0x" + error.HResult.ToString("X8"), false, true);
            if (error.HResult == unchecked((int)0x80073D02)) return new SetupNotice(AppsInUse, true);
            if (win32 != null && win32.NativeErrorCode == 1223) return new SetupNotice(SetupLocalization.Get("PermissionCancelled"), true);
            // Passes status 0 when there is no HTTP response, so only the transport status is
            // used.
            var web = error as WebException; if (web != null) { var http = web.Response as HttpWebResponse; return NetworkError(web.Status, (int)(http == null ? 0 : http.StatusCode)); }
            // Keeps the low 16 bits of the HResult. For example, 0x80070070 gives 0x70, which is
            // 112, so DiskFull is chosen.
            int native = error.HResult & 65535;
            if (error is IOException && (native == 112 || native == 39)) return new SetupNotice(DiskFull, true);
            if (error is IOException && (native == 32 || native == 33)) return new SetupNotice(SetupLocalization.Get("FileInUse"), true);
            if (error is UnauthorizedAccessException) return new SetupNotice(SetupLocalization.Get("AccessDenied"), false);
            // Because unwrapped errors count as Startup, any unwrapped exception not matched above
            // ends up here.
            if (phase == SetupPhase.Startup || phase == SetupPhase.VerifyInstaller || (phase == SetupPhase.Download && error is System.IO.InvalidDataException)) return new SetupNotice(SetupLocalization.Get("UntrustedFiles"), false);
            if (phase == SetupPhase.Backup) return new SetupNotice(SetupLocalization.Get("BackupFailed"), false);
            if (phase == SetupPhase.Approval) return new SetupNotice(SetupLocalization.Get("ApprovalFailed"), true);
            if (phase == SetupPhase.Updates) return new SetupNotice(SetupLocalization.Get("UpdateFailed"), false);
            if (phase == SetupPhase.Launch) return new SetupNotice(SetupLocalization.Get("LaunchFailed"), true);
            return new SetupNotice(SetupLocalization.Get("UnknownErrorPrefix") + error.HResult.ToString("X8"), false);
        }
        /// <summary>
        /// HTTP denial and missing-file statuses are checked before transport status, and both are
        /// final. Name-resolution and connection failures can be retried, as can any other download
        /// error.
        /// </summary>
        internal static SetupNotice NetworkError(WebExceptionStatus status, int httpStatus)
        {
            if (httpStatus == 403 || httpStatus == 401) return new SetupNotice(SetupLocalization.Get("HttpDenied"), false);
            if (httpStatus == 404) return new SetupNotice(SetupLocalization.Get("HttpMissing"), false);
            if (status == WebExceptionStatus.TrustFailure || status == WebExceptionStatus.SecureChannelFailure) return new SetupNotice(SetupLocalization.Get("TlsFailed"), false);
            if (status == WebExceptionStatus.NameResolutionFailure || status == WebExceptionStatus.ProxyNameResolutionFailure || status == WebExceptionStatus.ConnectFailure) return new SetupNotice(SetupLocalization.Get("ConnectionFailed"), true);
            return new SetupNotice(SetupLocalization.Get("DownloadFailed"), true);
        }
        /// <summary>
        /// A shortcut failure gets its own message, and every other incomplete outcome is prefixed
        /// with the PendingLead text.
        /// </summary>
        public static string Completion(CleanupOutcome outcome)
        {
            if (outcome == CleanupOutcome.Complete) return Complete;
            string lead = SetupLocalization.Get("PendingLead");
            switch (outcome)
            {
                case CleanupOutcome.ShortcutFailed: return SetupLocalization.Get("ShortcutFailed");
                case CleanupOutcome.AppInUse: return lead + SetupLocalization.Get("PendingBusy");
                case CleanupOutcome.RestartRequired: return lead + SetupLocalization.Get("PendingRestart");
                default: return lead + SetupLocalization.Get("PendingOther");
            }
        }
        /// <summary>
        /// Maps an exit code to an outcome: 0 or 1605 give Complete, 3010 or 1641 give
        /// RestartRequired, and anything else gives Failed.
        /// </summary>
        internal static CleanupOutcome CleanupExitCode(int code)
        {
            if (code == 0 || code == 1605) return CleanupOutcome.Complete;
            if (code == 3010 || code == 1641) return CleanupOutcome.RestartRequired;
            return CleanupOutcome.Failed;
        }
    }

    internal static class SetupProgram
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // These flags are computed before the try block so the catch can still decide about
            // quiet mode and diagnostics when parsing fails.
            bool systemAccount = WindowsIdentity.GetCurrent().IsSystem;
            bool nonInteractive = !Environment.UserInteractive || System.Diagnostics.Process.GetCurrentProcess().SessionId == 0;
            bool elevated = WindowsOperations.Elevated;
            bool quiet = SetupCommandLine.RequestsQuiet(args) || systemAccount || nonInteractive;
            bool internalMode = args.Any(a => a == "--machine" || a == "--register-feed" || a == "--complete-user");
            // Fallback value used by the catch block if Parse throws before the parsed mode
            // replaces it.
            bool machineMode = elevated || systemAccount || nonInteractive;
            try
            {
                SetupCommandLine commandLine = SetupCommandLine.Parse(args);
                machineMode = commandLine.MachineMode(elevated, systemAccount, nonInteractive);
                // Only the public, non-internal run checks elevation and the platform.
                if (commandLine.InternalMode == null)
                {
                    // Machine mode needs elevation, so the run stops with 740 and an
                    // ElevationRequired message.
                    if (machineMode && !elevated) return StartupFailure(740, "ElevationRequired", quiet, false);
                    var platform = SetupPresentation.CheckPlatform(Environment.OSVersion.Version);
                    // An unsupported platform ends with 1633 after an information message, unless
                    // the run is quiet.
                    if (platform != null) { if (!quiet) MessageBox.Show(platform.Text, SetupPresentation.Title, MessageBoxButtons.OK, MessageBoxIcon.Information); SetupDiagnostics.TryWriteDeployment(1633, null, machineMode); return 1633; }
                }
                // The contract is read once and shared by every mode below.
                SetupContract contract = SetupContract.Read(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Release.xml"));
                if (commandLine.InternalMode == "--register-feed" || commandLine.InternalMode == "--complete-user")
                {
                    // Per-user completion refuses to run elevated, as system or without
                    // interaction, according to CanCompleteUser, and returns 740 instead.
                    if (!SetupCommandLine.CanCompleteUser(elevated, systemAccount, nonInteractive)) return 740;
                    bool userComplete = true;
                    if (commandLine.InternalMode == "--complete-user") userComplete = WindowsOperations.CompleteUser(contract);
                    else WindowsOperations.RegisterFeed();
                    // The outcome is written to the status file for both modes, and only a failed
                    // --complete-user returns 1603.
                    WriteRegistrationStatus(userComplete ? "checked" : "pending registration");
                    return userComplete ? 0 : 1603;
                }
                // The worker receives args[1] as an integer and args[2] as a GUID in "N" format.
                // Round-tripping the GUID through ParseExact both checks its format and normalizes
                // it.
                if (commandLine.InternalMode == "--machine") return MachineSession.RunWorker(contract, int.Parse(args[1]), Guid.ParseExact(args[2], "N").ToString("N"));
                if (quiet)
                {
                    // Wraps any failure with the phase and operation that SetupSteps reported at
                    // the moment of failure.
                    using (var steps = new SetupSteps(contract, ignored => { }, true)) { try { MachineDeploymentFlow.Run(steps); } catch (Exception error) { throw new SetupStageException(steps.Phase, error, steps.DiagnosticOperation); } }
                    SetupDiagnostics.TryWriteDeployment(0, null, true);
                    return 0;
                }
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
                // The exit code is read from the window after the message loop returns.
                using (var window = new SetupWindow(contract, machineMode)) { Application.Run(window); return window.ExitCode; }
            }
            catch (Exception error)
            {
                // An ArgumentException exits with 87 and shows the InvalidArguments message, and
                // every other exception exits with 1603.
                int code = error is ArgumentException ? 87 : 1603;
                // Only the interactive, non-elevated internal user modes record the failure type
                // and HResult in the status file.
                if (internalMode && !args.Contains("--machine") && !elevated && !systemAccount && !nonInteractive) WriteRegistrationStatus("pending " + error.GetType().Name + " 0x" + error.HResult.ToString("X8"));
                // Internal modes skip the deployment record and the message box.
                if (!internalMode)
                {
                    SetupDiagnostics.TryWriteDeployment(code, error, machineMode);
                    if (!quiet) MessageBox.Show(error is ArgumentException ? SetupLocalization.Get("InvalidArguments") : SetupPresentation.Error(error).Text, SetupPresentation.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                return code;
            }
        }

        private static int StartupFailure(int code, string key, bool quiet, bool machine)
        {
            SetupDiagnostics.TryWriteDeployment(code, null, machine);
            if (!quiet) MessageBox.Show(SetupLocalization.Get(key), SetupPresentation.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return code;
        }

        /// <summary>
        /// Writes a single line, a UTC round-trip timestamp and then the status, replacing any
        /// earlier contents. All errors are swallowed, so writing the status can never change the
        /// exit code.
        /// </summary>
        private static void WriteRegistrationStatus(string status)
        {
            try
            {
                string directory = SetupDiagnostics.Folder(false);
                // Checks the path for reparse ancestors before the directory is created or
                // written.
                LegacyDataBackup.RejectReparseAncestors(directory);
                Directory.CreateDirectory(directory);
                File.WriteAllText(Path.Combine(directory, "feed-registration.status"), DateTime.UtcNow.ToString("O") + " " + status);
            }
            catch { }
        }
    }
}
