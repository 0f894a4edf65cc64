/*
 * Rules the steps rest on: the package's hash, the refusal of a linked folder on the backup's
 * way, and string tables that hold every key in every language.
 */
using System.IO;
using System.Linq;
using System.Resources;
using Xunit;

namespace YYDesktopCaption.Setup.Tests
{
    public class StepTests
    {
        /// <summary>
        /// xunit builds a new instance for each test, so each test starts from Reset's fresh root:
        /// no package, no old data and the old MSI record present.
        /// </summary>
        public StepTests() { TestMachine.Reset(); }

        [Fact]
        public void PackageThatFailsItsHashIsUntrusted()
        {
            // The contract points at the server TestMachine starts on 8471, with a hash the served
            // package does not match; progress messages are ignored.
            using (SetupSteps steps = new SetupSteps(TestMachine.Contract(8471, new string('0', 64)), message => { }, true))
            {
                InvalidDataException error = Assert.Throws<InvalidDataException>(() => steps.Download());
                // Wrapping the error with the phase Download reached tests the mapping to user
                // text as well as the throw; a failed hash must not offer Retry.
                SetupNotice notice = SetupPresentation.Error(new SetupStageException(steps.Phase, error));
                Assert.Equal(SetupLocalization.Get("UntrustedFiles"), notice.Text);
                Assert.False(notice.CanRetry);
            }
        }

        [Fact]
        public void BackupRefusesALinkedMigrationFolder()
        {
            Directory.CreateDirectory(TestMachine.Root + "/roaming/YYDesktopCaption");
            File.WriteAllText(TestMachine.Root + "/roaming/YYDesktopCaption/settings.json", "{}");
            string elsewhere = Directory.CreateDirectory(TestMachine.Root + "/elsewhere").FullName;
            Directory.CreateDirectory(TestMachine.Root + "/local");
            // The per-user diagnostics folder becomes a symbolic link to elsewhere; WaitForExit
            // makes sure the link exists before Backup runs.
            System.Diagnostics.Process.Start("ln", "-s " + elsewhere + " " + SetupDiagnostics.Folder(false)).WaitForExit();
            using (SetupSteps steps = new SetupSteps(TestMachine.Release(), message => { }, false))
            {
                IOException error = Assert.Throws<IOException>(() => steps.Backup());
                Assert.Equal(SetupLocalization.Get("BackupFailed"), SetupPresentation.Error(new SetupStageException(steps.Phase, error)).Text);
            }
            // Nothing may have been written through the link.
            Assert.Empty(Directory.GetFileSystemEntries(elsewhere));
        }

        [Fact]
        public void EveryLanguageHasEveryText()
        {
            // ResourceSet enumerates DictionaryEntry items; the English keys are the reference
            // list, so a key found only in another language is not checked.
            string[] keys = Table("en").Cast<System.Collections.DictionaryEntry>().Select(entry => (string)entry.Key).ToArray();
            foreach (string language in SetupLocalization.Languages)
                Assert.DoesNotContain(keys, key => Table(language).GetString(key) == null);
        }

        private static ResourceSet Table(string language) { return new ResourceSet(typeof(SetupWindow).Assembly.GetManifestResourceStream("VELVERO.Setup.Strings." + language + ".resources")); }
    }
}
