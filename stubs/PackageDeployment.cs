/*
 * Stand-in for Windows' package manager, which is not on this machine. It keeps its state as
 * files in the folder that the YYSETUP_PACKAGE_STORE setting names: packages/<full name> is a
 * staged package's file, provisioned/<full name> marks one provisioned for every user and
 * users/<user name>/<full name> one registered for a user. It reads a package's identity from
 * the AppxManifest.xml inside it and, as Windows does, refuses a version older than one it holds
 * with HResult 0x80073D06. Windows hashes the publisher into the publisher ID; this stand-in
 * takes the publisher's CN as the ID.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace YYSystemStream.Deployment
{
    internal sealed class PackageDeployment : IPackageDeployment
    {
        private readonly string store = Environment.GetEnvironmentVariable("YYSETUP_PACKAGE_STORE") ?? Path.Combine(Path.GetTempPath(), "yysetup-packages");
        private string staged;

        /// <summary>
        /// For all users: every package the machine holds; else those registered for this user.
        /// </summary>
        public DeploymentPackage[] Query(bool allUsers)
        {
            return Directory.GetFiles(allUsers ? Folder("packages") : UserFolder()).Select(Path.GetFileName)
                .Select(name => new DeploymentPackage(name, Version.Parse(name.Split('_')[1]), Path.Combine(Folder("packages"), name))).ToArray();
        }

        public void Stage(string path, string[] dependencies) { staged = Install(path); }

        public void Provision() { File.WriteAllText(Path.Combine(Folder("provisioned"), staged), ""); }

        /// <summary>
        /// Registers the package for this user in place of any other version of it.
        /// </summary>
        public void Add(string path, string[] dependencies)
        {
            string fullName = Install(path);
            foreach (string other in Directory.GetFiles(UserFolder(), fullName.Split('_')[0] + "_*")) File.Delete(other);
            File.WriteAllText(Path.Combine(UserFolder(), fullName), "");
        }

        public void Deprovision() { foreach (string file in Directory.GetFiles(Folder("provisioned"))) File.Delete(file); }

        /// <summary>
        /// Removes the package for every user and from the machine.
        /// </summary>
        public void Remove(string fullName) { foreach (string file in Directory.GetFiles(store, fullName, SearchOption.AllDirectories)) File.Delete(file); }

        /// <summary>
        /// Keeps a copy of the package under its full name, unless a newer version is held.
        /// </summary>
        private string Install(string path)
        {
            XElement identity;
            using (ZipArchive package = ZipFile.OpenRead(path))
            using (Stream manifest = package.GetEntry("AppxManifest.xml").Open())
                identity = XDocument.Load(manifest).Root.Elements().First(element => element.Name.LocalName == "Identity");
            string name = (string)identity.Attribute("Name");
            Version version = Version.Parse((string)identity.Attribute("Version"));
            if (Query(true).Any(held => held.FullName.Split('_')[0] == name && held.Version > version))
                throw new COMException("A newer version of " + name + " is installed.", unchecked((int)0x80073D06));
            string fullName = name + "_" + version + "_" + (string)identity.Attribute("ProcessorArchitecture") + "__" + ((string)identity.Attribute("Publisher")).Substring(3);
            string copy = Path.Combine(Folder("packages"), fullName);
            if (Path.GetFullPath(path) != copy) File.Copy(path, copy, true);
            return fullName;
        }

        private string UserFolder() { return Folder(Path.Combine("users", Environment.UserName)); }

        private string Folder(string name) { return Directory.CreateDirectory(Path.Combine(store, name)).FullName; }
    }
}
