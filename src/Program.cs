/*
 * Calls installerhelper.KillCredentialProviderProcesses as the program's only action.
 */
namespace CredentialProviderInstaller
{
    internal static class Program
    {
        private static void Main()
        {
            installerhelper.KillCredentialProviderProcesses();
        }
    }
}
