/*
 * Carries out the install: the order of the steps (SetupFlow, MachineDeploymentFlow) and each
 * step itself (SetupSteps), with the old app's data backup and the package family's maintenance.
 * A per-user install downloads and checks the package, backs up the old app's data, has the
 * elevated helper stage and provision the package, registers it and the update feed for the
 * user, confirms it, has the helper remove the old MSI and puts a shortcut on the desktop. A
 * machine deployment downloads, checks and provisions for every user in this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using YYSystemStream.Deployment;

namespace YYDesktopCaption.Setup
{
    internal static class SetupFlow
    {
        /// <summary>
        /// A version that cannot be confirmed keeps the old MSI, and an MSI that is not removed
        /// leaves the shortcut unmade; the steps record why in CleanupResult.
        /// </summary>
        public static void Run(ISetupSteps steps)
        {
            steps.Download();
            steps.CheckApplicationsClosed();
            steps.Backup();
            steps.Provision();
            steps.RegisterUser();
            if (steps.ConfirmApplicationReady() && steps.RemoveLegacyMsi()) steps.CreateDesktopShortcut();
        }
    }

    internal static class MachineDeploymentFlow
    {
        public static void Run(IMachineDeploymentSteps steps)
        {
            steps.Download();
            steps.CheckApplicationsClosed();
            steps.ProvisionMachine();
        }
    }

    internal sealed class SetupSteps : ISetupSteps, IMachineDeploymentSteps, IDisposable
    {
        /// <summary>
        /// The old MSI's product code; msiexec answers 1605 where it is not installed.
        /// </summary>
        private const string LegacyProductCode = "{5B3E8C7A-2D41-4F6B-9A0E-7C1D2B3A4F50}";
        private static readonly string[] ApplicationProcesses = { "YYDesktopCaption" };
        private readonly SetupContract contract;
        private readonly Action<string> progress;
        private readonly IPackageDeployment deployment = new PackageDeployment();
        private readonly string workFolder = Path.Combine(Path.GetTempPath(), "YYDesktopCaptionSetup-" + Guid.NewGuid().ToString("N"));
        private string packagePath;
        private MachineSession session;

        public SetupPhase Phase { get; private set; }
        public string DiagnosticOperation { get; private set; }
        public CleanupOutcome CleanupResult { get; private set; }

        /// <summary>
        /// Both modes run the same steps; the flow that is run picks the machine or per-user ones.
        /// </summary>
        public SetupSteps(SetupContract contract, Action<string> progress, bool machineMode)
        {
            this.contract = contract;
            this.progress = progress;
        }

        /// <summary>
        /// Names what runs next before it runs, so that a failure is reported against it.
        /// </summary>
        private void Begin(SetupPhase phase, string operation, string progressKey)
        {
            Phase = phase;
            DiagnosticOperation = operation;
            if (progressKey != null) progress(SetupLocalization.Get(progressKey));
        }

        public void Download()
        {
            Begin(SetupPhase.Download, "Package.Download", "Downloading");
            Directory.CreateDirectory(workFolder);
            packagePath = Path.Combine(workFolder, Path.GetFileName(contract.PackageAddress.LocalPath));
            using (WebClient client = new WebClient()) client.DownloadFile(contract.PackageAddress, packagePath);
            Verify(contract, packagePath);
        }

        /// <summary>
        /// Throws InvalidDataException unless the file's SHA-256 is the contract's.
        /// </summary>
        internal static void Verify(SetupContract contract, string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream file = File.OpenRead(path))
                if (!BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").Equals(contract.PackageSha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The package does not match the release's SHA-256.");
        }

        public void CheckApplicationsClosed()
        {
            Begin(SetupPhase.CheckApps, "Process.Check", "CheckingApps");
            if (ApplicationRunning()) throw new COMException("The app is still running.", unchecked((int)0x80073D02));
        }

        private static bool ApplicationRunning() { return ApplicationProcesses.Any(name => Process.GetProcessesByName(name).Length > 0); }

        public void Backup()
        {
            Begin(SetupPhase.Backup, "LegacyData.Copy", "BackingUp");
            LegacyDataBackup.Copy();
        }

        public void Provision()
        {
            Begin(SetupPhase.Approval, "MachineSession.Start", "Approving");
            session = new MachineSession();
            Begin(SetupPhase.Install, "Package.Provision", "Installing");
            if (session.Command("PROVISION", packagePath) != "PROVISIONED") throw new InvalidOperationException("Unexpected provisioning response");
        }

        public void RegisterUser()
        {
            Begin(SetupPhase.Install, "Package.Add", null);
            deployment.Add(packagePath, PackageMaintenance.NoDependencies);
            Begin(SetupPhase.Updates, "Feed.Register", "RegisteringUpdates");
            WindowsOperations.RegisterFeed();
        }

        public bool ConfirmApplicationReady()
        {
            Begin(SetupPhase.Launch, "Package.Query", "Finishing");
            if (PackageMaintenance.IsRegistered(deployment, contract.Version)) return true;
            CleanupResult = CleanupOutcome.CouldNotConfirm;
            return false;
        }

        /// <summary>
        /// Leaves the MSI in place while the old app runs; otherwise the helper runs msiexec and
        /// its exit code becomes the outcome.
        /// </summary>
        public bool RemoveLegacyMsi()
        {
            Begin(SetupPhase.Finish, "Msi.Uninstall", null);
            CleanupResult = ApplicationRunning() ? CleanupOutcome.AppInUse : SetupPresentation.CleanupExitCode(int.Parse(session.Command("UNINSTALL", LegacyProductCode)));
            return CleanupResult == CleanupOutcome.Complete;
        }

        public bool CreateDesktopShortcut()
        {
            Begin(SetupPhase.Finish, "Shortcut.Create", null);
            try
            {
                File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), SetupLocalization.Get("Product") + ".url"), "[InternetShortcut]\r\nURL=shell:AppsFolder\\" + PackageMaintenance.Family + "!App\r\n");
                return true;
            }
            catch (Exception) { CleanupResult = CleanupOutcome.ShortcutFailed; return false; }
        }

        public void ProvisionMachine()
        {
            Begin(SetupPhase.Install, "Package.Provision", "Installing");
            PackageMaintenance.Provision(deployment, packagePath);
        }

        /// <summary>
        /// Lets the helper go and deletes the downloaded package.
        /// </summary>
        public void Dispose()
        {
            if (session != null) session.Dispose();
            try { Directory.Delete(workFolder, true); } catch (IOException) { }
        }
    }

    internal static class LegacyDataBackup
    {
        /// <summary>
        /// Throws when the path or any existing folder above it is a reparse point or link, so
        /// that nothing is written where a link points.
        /// </summary>
        public static void RejectReparseAncestors(string path)
        {
            for (DirectoryInfo directory = new DirectoryInfo(Path.GetFullPath(path)); directory != null; directory = directory.Parent)
                if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Refusing a path through a link: " + directory.FullName);
        }

        /// <summary>
        /// Copies the old app's data folder, when there is one, into Backup in the migration folder,
        /// keeping its layout and overwriting an earlier copy.
        /// </summary>
        public static void Copy()
        {
            string source = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "YYDesktopCaption");
            string target = Path.Combine(SetupDiagnostics.Folder(false), "Backup");
            if (!Directory.Exists(source)) return;
            RejectReparseAncestors(target);
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(target, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy, true);
            }
        }
    }

    internal static class PackageMaintenance
    {
        internal const string Family = "YYDesktop_zm60b6gj0grkw";
        internal static readonly string[] NoDependencies = new string[0];

        /// <summary>
        /// Windows refuses a package older than the installed one with 0x80073D06.
        /// </summary>
        public static bool IsNewerPackage(int hresult) { return hresult == unchecked((int)0x80073D06); }

        internal static DeploymentPackage Find(DeploymentPackage[] packages, Version version)
        {
            return packages.FirstOrDefault(package => package.FamilyName == Family && package.Version == version);
        }

        internal static bool IsRegistered(IPackageDeployment deployment, Version version) { return Find(deployment.Query(false), version) != null; }

        internal static void Provision(IPackageDeployment deployment, string path)
        {
            deployment.Stage(path, NoDependencies);
            deployment.Provision();
        }

        /// <summary>
        /// Deprovisions, then removes every installed package of the family for all users.
        /// </summary>
        internal static void RemoveAllUsers(IPackageDeployment deployment, string family)
        {
            deployment.Deprovision();
            foreach (DeploymentPackage package in deployment.Query(true))
                if (package.FamilyName == family) deployment.Remove(package.FullName);
        }
    }
}
