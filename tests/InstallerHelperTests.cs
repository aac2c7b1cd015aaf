/*
 * Tests installerhelper against real processes and the local-machine registry. Each test creates
 * CardToken subkeys or starts copies of /bin/sleep under chosen file names, calls the helper, then
 * asserts which processes ended and which keys remain. A finally block removes the whole CardToken
 * tree or kills leftover processes so later tests start clean.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace CredentialProviderInstaller.Tests
{
    // One class: the tests share the CardToken key and process names, so they must not run in parallel.
    public class InstallerHelperTests
    {
        private const string CardToken = @"SOFTWARE\WOW6432Node\MiteTia\CP\CardToken";

        // Starts a copy of /bin/sleep named like the given exe: its module name is that file name.
        private static Process StartNamed(string exeFileName)
        {
            // A fresh GUID directory per call lets repeated runs reuse a file name without
            // File.Copy failing on an existing file.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, exeFileName);
            File.Copy("/bin/sleep", path);
            return Process.Start(new ProcessStartInfo(path, "60") { UseShellExecute = false });
        }

        private static void CreateCardTokenKeys(params string[] names)
        {
            using (var root = Registry.LocalMachine.CreateSubKey(CardToken))
                foreach (var name in names)
                    root.CreateSubKey(name).Close();
        }

        private static bool CardTokenKeyExists(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(CardToken + "\\" + name))
                return key != null;
        }

        private static void EndIfRunning(Process p)
        {
            // The HasExited check skips killing a process the helper already ended, and Dispose
            // releases the handle either way.
            if (!p.HasExited) p.Kill();
            p.Dispose();
        }

        [Fact]
        public void KillCredentialProviderProcesses_EndsListedProcessesAndDeletesCurrentUsersKeys()
        {
            string mine = "token-" + Environment.UserName;
            CreateCardTokenKeys(mine);
            var listed = StartNamed("mitetia_tray.exe");
            var unlisted = StartNamed("unlisted_tray.exe");
            try
            {
                installerhelper.KillCredentialProviderProcesses();

                // The listed copy gets up to five seconds to end, while the unlisted copy must
                // still be running.
                Assert.True(listed.WaitForExit(5000));
                Assert.False(unlisted.HasExited);
                Assert.False(CardTokenKeyExists(mine));
            }
            finally
            {
                EndIfRunning(listed);
                EndIfRunning(unlisted);
                // Passing false makes the delete do nothing when the tree is already gone.
                Registry.LocalMachine.DeleteSubKeyTree(CardToken, false);
            }
        }

        [Fact]
        public void DeleteCardTokenKeysForCurrentUser_DeletesOnlyTheCurrentUsersKeys()
        {
            // Expecting a count of 1 here shows that matching ignores case in both the prefix and
            // the user name, and that longerName survives because a prefix match alone is not
            // enough.
            string mine = "Token_" + Environment.UserName.ToUpperInvariant();
            string other = "token_someone-else";
            string longerName = "token_" + Environment.UserName + "x";
            CreateCardTokenKeys(mine, other, longerName);
            try
            {
                Assert.Equal(1, installerhelper.DeleteCardTokenKeysForCurrentUser());
                Assert.False(CardTokenKeyExists(mine));
                Assert.True(CardTokenKeyExists(other));
                Assert.True(CardTokenKeyExists(longerName));

                // With the tree gone, the call must return 0 rather than throw.
                Registry.LocalMachine.DeleteSubKeyTree(CardToken, false);
                Assert.Equal(0, installerhelper.DeleteCardTokenKeysForCurrentUser());
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(CardToken, false);
            }
        }

        [Fact]
        public void KillProcessByExeName_AddsTheMissingExeExtension()
        {
            var p = StartNamed("codebtray.exe");
            try
            {
                // The bare name must still end the process started as codebtray.exe.
                installerhelper.KillProcessByExeName("codebtray");
                Assert.True(p.WaitForExit(5000));
            }
            finally
            {
                EndIfRunning(p);
            }
        }
    }
}
