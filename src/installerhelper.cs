/*
 * Stops a fixed set of credential-provider helper processes and removes the current user's
 * card-token registry entries, so that an install or uninstall can replace files that would
 * otherwise be in use. The registry cleanup runs first, then three rounds of kill requests are
 * queued on the thread pool, and a polling wait gives those background kills time to finish.
 * Failures at every stage are caught and dropped, so the public entry point reports nothing and
 * leaves no way to tell whether it succeeded.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace CredentialProviderInstaller
{
    internal static class installerhelper
    {
        public static void KillCredentialProviderProcesses()
        {
            try
            {
                // Any exception here, such as one from opening the machine-wide key without write
                // access, is discarded so that the process kills still run.
                DeleteCardTokenKeysForCurrentUser();
            }
            catch (Exception ex)
            {
                _ = ex;
            }

            // Each call only queues work and returns at once, so the three rounds overlap on the
            // thread pool instead of running one after another.
            for (int i = 1; i <= 3; i++)
            {
                try { KillProcessByExeName("AloahaCSPProxy.exe"); } catch (Exception ex) { _ = ex; }
                try { KillProcessByExeName("MiteTiaScheduledTask.exe"); } catch (Exception ex) { _ = ex; }
                try { KillProcessByExeName("MiteTia_ScheduledTask.exe"); } catch (Exception ex) { _ = ex; }
                try { KillProcessByExeName("MiteTiaService.exe"); } catch (Exception ex) { _ = ex; }
                try { KillProcessByExeName("MiteTia_Service.exe"); } catch (Exception ex) { _ = ex; }
                try { KillProcessByExeName("mitetia_tray.exe"); } catch (Exception ex) { _ = ex; }
                try { KillProcessByExeName("codebtray.exe"); } catch (Exception ex) { _ = ex; }
            }

            try
            {
                // These names have no ".exe" because Process.GetProcessesByName expects the bare
                // process name.
                WaitForProcessesToEnd(
                    new[]
                    {
                        "AloahaCSPProxy",
                        "MiteTiaScheduledTask",
                        "MiteTia_ScheduledTask",
                        "MiteTiaService",
                        "MiteTia_Service",
                        "mitetia_tray",
                        "codebtray"
                    },
                    10000);
            }
            catch (Exception ex)
            {
                _ = ex;
            }
        }

        /// <summary>
        /// Polls until no listed process is found or the deadline passes. With a 10000 ms timeout
        /// it can block for about 11.5 s, counting the sleeps before and after the loop.
        /// </summary>
        private static void WaitForProcessesToEnd(string[] names, int timeoutMs)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            // Gives the queued kill work items a head start before the first check.
            System.Threading.Thread.Sleep(500);

            while (true)
            {
                bool anyRunning = false;
                foreach (var name in names)
                {
                    // A name whose lookup throws counts as not running, so errors can end the wait
                    // early.
                    try
                    {
                        var procs = Process.GetProcessesByName(name);
                        if (procs != null && procs.Length > 0)
                            anyRunning = true;
                        foreach (var p in procs)
                        {
                            p.Dispose();
                        }
                    }
                    catch
                    {
                    }
                }

                if (!anyRunning) break;
                if (DateTime.UtcNow >= deadline) break;

                System.Threading.Thread.Sleep(250);
            }

            // Extra pause after the loop, which may help let the system release file handles held
            // by the ended processes.
            System.Threading.Thread.Sleep(1000);
        }

        /// <summary>
        /// Returns how many subkeys were deleted. A missing key gives 0, and a subkey that fails to
        /// delete is skipped and not counted.
        /// </summary>
        public static int DeleteCardTokenKeysForCurrentUser()
        {
            int deleted = 0;
            string userName = System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            // For "DOMAIN\alice" this gives "alice". A name ending in a backslash keeps the full
            // name, because the slash must not be the last character.
            string userShort = userName;
            int slash = userName.IndexOf('\\');
            if (slash >= 0 && slash < userName.Length - 1)
                userShort = userName.Substring(slash + 1);

            Microsoft.Win32.RegistryKey baseKey = null;
            Microsoft.Win32.RegistryKey root = null;
            try
            {
                baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                // The path names WOW6432Node explicitly inside the 64-bit view, so this opens the
                // 32-bit redirected key. It is opened writable so that subkeys can be deleted.
                root = baseKey.OpenSubKey(@"SOFTWARE\WOW6432Node\MiteTia\CP\CardToken", true);
                if (root != null)
                {
                    var subNames = root.GetSubKeyNames();
                    int count = 0;
                    foreach (var sub in subNames)
                    {
                        // Only the first 1000 subkey names are examined, and any after that are
                        // left alone.
                        if (++count > 1000) break;
                        // Deletes any subkey whose name contains either the short or the full user
                        // name as a whole word (no letter or digit beside it), ignoring case.
                        if (ContainsWord(sub, userShort) || ContainsWord(sub, userName))
                        {
                            try
                            {
                                root.DeleteSubKeyTree(sub, false);
                                deleted++;
                            }
                            catch (Exception ex) { _ = ex; }
                        }
                    }
                }
            }
            finally
            {
                if (root != null) root.Close();
                if (baseKey != null) baseKey.Close();
            }
            return deleted;
        }

        /// <summary>
        /// The user name is escaped so that characters such as "." or "$" match literally. The
        /// lookarounds allow a match next to "_" or "-" but not next to a letter or digit, so
        /// "alice_card" matches "alice" and "malice" does not.
        /// </summary>
        private static bool ContainsWord(string text, string word)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(text,
                @"(?<![\p{L}\p{N}])" + System.Text.RegularExpressions.Regex.Escape(word) + @"(?![\p{L}\p{N}])",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Runs the kill in the background, and the caller cannot observe whether it succeeded.
        /// </summary>
        public static void KillProcessByExeName(string exeFileName)
        {
            System.Threading.ThreadPool.QueueUserWorkItem(
                o => { try { KillProcessByExeName_org((string)o); } catch { } },
                exeFileName);
        }

        public static void KillProcessByExeName_org(string exeFileName)
        {
            try
            {
                string exeName = exeFileName;
                // The comparison is case-sensitive, so "APP.EXE" still gets ".exe" appended.
                if (!exeName.EndsWith(".exe"))
                    exeName += ".exe";

                var processes = Process.GetProcesses();
                for (int i = 0; i < processes.Length; i++)
                {
                    var p = processes[i];
                    try
                    {
                        // Reading MainModule throws for processes the caller cannot inspect. Such
                        // a process is skipped, and it is still disposed in the finally block.
                        if (string.Equals(p.MainModule.ModuleName, exeName, StringComparison.OrdinalIgnoreCase))
                        {
                            try { p.Kill(); } catch { }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        p.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                _ = ex;
            }
        }
    }
}
