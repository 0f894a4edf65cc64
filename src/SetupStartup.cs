/*
 * What Main decides with before any step runs: the command line, the release contract embedded
 * as Release.xml, the Windows builds that update registration needs and the account's rights.
 * Also the per-user completion modes and the deployment and failure records, each a line
 * appended in the folder that holds the registration status file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Xml.Linq;
using Microsoft.Win32;
using YYSystemStream.Deployment;

namespace YYDesktopCaption.Setup
{
    internal sealed class SetupCommandLine
    {
        private readonly bool quiet;
        /// <summary>
        /// Null for a public run, else "--machine", "--register-feed" or "--complete-user".
        /// </summary>
        public readonly string InternalMode;

        private SetupCommandLine(bool quiet, string internalMode) { this.quiet = quiet; InternalMode = internalMode; }

        public static bool RequestsQuiet(string[] args) { return args != null && args.Contains("--quiet"); }

        /// <summary>
        /// Accepts nothing, "--quiet", one of the two per-user modes alone, or "--machine" with a
        /// process id and a 32-digit GUID; anything else is an ArgumentException.
        /// </summary>
        public static SetupCommandLine Parse(string[] args)
        {
            int parent; Guid pipe;
            if (args.Length == 0) return new SetupCommandLine(false, null);
            if (args.Length == 1 && args[0] == "--quiet") return new SetupCommandLine(true, null);
            if (args.Length == 1 && (args[0] == "--register-feed" || args[0] == "--complete-user")) return new SetupCommandLine(false, args[0]);
            if (args.Length == 3 && args[0] == "--machine" && int.TryParse(args[1], out parent) && Guid.TryParseExact(args[2], "N", out pipe)) return new SetupCommandLine(false, args[0]);
            throw new ArgumentException("Unknown command line: " + string.Join(" ", args));
        }

        /// <summary>
        /// A quiet run deploys for the machine just as an elevated, system or non-interactive one.
        /// </summary>
        public bool MachineMode(bool elevated, bool system, bool nonInteractive) { return quiet || elevated || system || nonInteractive; }

        public static bool CanCompleteUser(bool elevated, bool system, bool nonInteractive) { return !elevated && !system && !nonInteractive; }
    }

    /// <summary>
    /// The release this setup installs: its version and the package's address and SHA-256.
    /// </summary>
    internal sealed class SetupContract
    {
        public readonly Version Version;
        public readonly Uri PackageAddress;
        public readonly string PackageSha256;

        private SetupContract(Version version, Uri packageAddress, string packageSha256) { Version = version; PackageAddress = packageAddress; PackageSha256 = packageSha256; }

        public static SetupContract Read(Stream stream)
        {
            using (stream)
            {
                XElement release = XDocument.Load(stream).Root;
                XElement package = release.Element("Package");
                return new SetupContract(Version.Parse((string)release.Attribute("Version")), new Uri((string)package.Attribute("Address")), (string)package.Attribute("Sha256"));
            }
        }
    }

    /// <summary>
    /// Update registration needs Windows 11, build 22000 or later.
    /// </summary>
    internal static class UpdateRegistrationPolicy
    {
        public static bool IsSupported(Version version) { return version != null && version >= new Version(10, 0, 22000); }
    }

    internal static class WindowsOperations
    {
        public static bool Elevated { get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); } }

        /// <summary>
        /// Registers the contract's package for this user from the machine's copy when the user
        /// does not have it yet, then the update feed; true when the user has that version.
        /// </summary>
        public static bool CompleteUser(SetupContract contract)
        {
            IPackageDeployment deployment = new PackageDeployment();
            if (!PackageMaintenance.IsRegistered(deployment, contract.Version))
            {
                DeploymentPackage held = PackageMaintenance.Find(deployment.Query(true), contract.Version);
                if (held != null) deployment.Add(held.Location, PackageMaintenance.NoDependencies);
            }
            RegisterFeed();
            return PackageMaintenance.IsRegistered(deployment, contract.Version);
        }

        /// <summary>
        /// Enrols the package family in the app's update feed for the current user.
        /// </summary>
        public static void RegisterFeed()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\YYDesktopCaption\UpdateFeed")) key.SetValue("PackageFamily", PackageMaintenance.Family);
        }
    }

    internal static class SetupDiagnostics
    {
        /// <summary>
        /// The per-user folder holds the registration status file; the per-machine one has the same
        /// name under the machine's application data.
        /// </summary>
        internal static string Folder(bool machine)
        {
            return Path.Combine(Environment.GetFolderPath(machine ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), "YYDesktopCaptionMigration");
        }

        public static void TryWriteDeployment(int code, Exception error, bool machine) { TryAppend(machine, "deployment.log", code, error); }

        /// <summary>
        /// The failure record of a removal, kept for the user who asked for it.
        /// </summary>
        public static void TryWrite(Exception error) { TryAppend(false, "failure.log", 1603, error); }

        /// <summary>
        /// Appends "time code phase operation type HResult", with "-" for what is not known, and
        /// swallows every error so that a record never changes the outcome.
        /// </summary>
        private static void TryAppend(bool machine, string file, int code, Exception error)
        {
            try
            {
                SetupStageException staged = error as SetupStageException;
                Exception cause = staged == null ? error : staged.InnerException;
                string directory = Folder(machine);
                LegacyDataBackup.RejectReparseAncestors(directory);
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, file), string.Join(" ", DateTime.UtcNow.ToString("O"), code, staged == null ? "-" : staged.Phase.ToString(), staged == null || staged.Operation == null ? "-" : staged.Operation, cause == null ? "-" : cause.GetType().FullName, cause == null ? "-" : "0x" + cause.HResult.ToString("X8")) + Environment.NewLine);
            }
            catch { }
        }
    }
}
