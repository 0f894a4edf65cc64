/*
 * Links the setup window to an elevated copy of this program (the helper), which does what the
 * per-user install cannot do itself. The window starts the helper with "--machine <its process
 * id> <pipe id>" and connects to its named pipe; each command is one line "VERB argument", each
 * reply one line, or "ERROR <HResult> <message>" when the command failed.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using YYSystemStream.Deployment;

namespace YYDesktopCaption.Setup
{
    internal sealed class MachineSession : IDisposable
    {
        private readonly NamedPipeClientStream pipe;
        private readonly StreamReader reader;
        private readonly StreamWriter writer;

        /// <summary>
        /// Starts the helper through the elevation prompt, which throws Win32Exception 1223 when
        /// the user refuses it, and waits up to a minute for its pipe.
        /// </summary>
        public MachineSession()
        {
            string id = Guid.NewGuid().ToString("N");
            using (Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--machine " + Process.GetCurrentProcess().Id + " " + id) { Verb = "runas", UseShellExecute = true })) { }
            pipe = new NamedPipeClientStream(".", PipeName(id), PipeDirection.InOut);
            pipe.Connect(60000);
            reader = new StreamReader(pipe);
            writer = new StreamWriter(pipe) { AutoFlush = true };
        }

        /// <summary>
        /// Returns the helper's reply; an error it hands back is thrown again with its HResult.
        /// </summary>
        public string Command(string verb, string argument)
        {
            writer.WriteLine(verb + " " + argument);
            string reply = reader.ReadLine();
            if (reply == null) throw new EndOfStreamException("The elevated helper ended.");
            if (!reply.StartsWith("ERROR ", StringComparison.Ordinal)) return reply;
            string[] parts = reply.Split(new[] { ' ' }, 3);
            throw new COMException(parts[2], int.Parse(parts[1], NumberStyles.HexNumber));
        }

        /// <summary>
        /// Closing the pipe lets the helper end.
        /// </summary>
        public void Dispose() { pipe.Dispose(); }

        private static string PipeName(string id) { return "YYDesktopCaptionSetup." + id; }

        /// <summary>
        /// The helper: serves one window until it closes the pipe. Ends with 1 when the window's
        /// process is gone before it connected.
        /// </summary>
        public static int RunWorker(SetupContract contract, int parentProcessId, string pipeId)
        {
            IPackageDeployment deployment = new PackageDeployment();
            using (NamedPipeServerStream server = new NamedPipeServerStream(PipeName(pipeId), PipeDirection.InOut, 1))
            {
                IAsyncResult connecting = server.BeginWaitForConnection(null, null);
                while (!connecting.AsyncWaitHandle.WaitOne(1000)) if (!ProcessRuns(parentProcessId)) return 1;
                server.EndWaitForConnection(connecting);
                StreamReader reader = new StreamReader(server);
                StreamWriter writer = new StreamWriter(server) { AutoFlush = true };
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    string[] parts = line.Split(new[] { ' ' }, 2);
                    string reply;
                    try { reply = Execute(contract, deployment, parts[0], parts.Length > 1 ? parts[1] : ""); }
                    catch (Exception error) { reply = "ERROR " + error.HResult.ToString("X8") + " " + error.Message.Replace('\r', ' ').Replace('\n', ' '); }
                    writer.WriteLine(reply);
                }
            }
            return 0;
        }

        /// <summary>
        /// PROVISION stages and provisions a package that matches the contract, REMOVE removes a
        /// package family for all users and UNINSTALL removes an MSI product, replying msiexec's
        /// exit code.
        /// </summary>
        private static string Execute(SetupContract contract, IPackageDeployment deployment, string verb, string argument)
        {
            switch (verb)
            {
                case "PROVISION":
                    SetupSteps.Verify(contract, argument);
                    PackageMaintenance.Provision(deployment, argument);
                    return "PROVISIONED";
                case "REMOVE":
                    PackageMaintenance.RemoveAllUsers(deployment, argument);
                    return "REMOVED";
                case "UNINSTALL":
                    using (Process msiexec = Process.Start(new ProcessStartInfo("msiexec", "/x " + argument + " /qn /norestart") { UseShellExecute = false }))
                    {
                        msiexec.WaitForExit();
                        return msiexec.ExitCode.ToString(CultureInfo.InvariantCulture);
                    }
                default:
                    throw new InvalidOperationException("Unknown command: " + verb);
            }
        }

        private static bool ProcessRuns(int id)
        {
            try { using (Process process = Process.GetProcessById(id)) return !process.HasExited; }
            catch (ArgumentException) { return false; }
        }
    }
}
