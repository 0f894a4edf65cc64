/*
 * Declares the setup vocabulary: phase and cleanup-outcome enums, plus step contracts for per-user
 * setup, machine-wide setup and package deployment, so callers can run each step without knowing
 * how it is carried out.
 */
using System;

namespace YYDesktopCaption.Setup
{
    /// <summary>
    /// Members take the values 0 to 10 in the order declared, so inserting or reordering one
    /// changes the number of every member after it.
    /// </summary>
    internal enum SetupPhase
    {
        Startup,
        VerifyInstaller,
        Download,
        CheckApps,
        Backup,
        Approval,
        Install,
        Updates,
        Launch,
        Finish,
        Remove
    }

    internal enum CleanupOutcome
    {
        Complete,
        AppInUse,
        RestartRequired,
        CouldNotConfirm,
        Failed,
        ShortcutFailed
    }

    internal interface ISetupSteps
    {
        void Download();
        void CheckApplicationsClosed();
        void Backup();
        void Provision();
        void RegisterUser();
        bool ConfirmApplicationReady();
        bool RemoveLegacyMsi();
        bool CreateDesktopShortcut();
    }

    internal interface IMachineDeploymentSteps
    {
        void Download();
        void CheckApplicationsClosed();
        void ProvisionMachine();
    }
}

namespace YYSystemStream.Deployment
{
    /// <summary>
    /// Query takes a flag choosing all users rather than the current one.
    /// </summary>
    internal interface IPackageDeployment
    {
        DeploymentPackage[] Query(bool allUsers);
        void Stage(string path, string[] dependencies);
        void Provision();
        void Add(string path, string[] dependencies);
        void Deprovision();
        void Remove(string fullName);
    }

    /// <summary>
    /// A package's full name is Name_Version_Architecture_ResourceId_PublisherId, and its family
    /// is the name and the publisher ID. Location is the package file it was installed from.
    /// </summary>
    internal sealed class DeploymentPackage
    {
        public readonly string FullName;
        public readonly Version Version;
        public readonly string Location;

        public DeploymentPackage(string fullName, Version version, string location) { FullName = fullName; Version = version; Location = location; }

        public string FamilyName { get { string[] parts = FullName.Split('_'); return parts[0] + "_" + parts[parts.Length - 1]; } }
    }
}
