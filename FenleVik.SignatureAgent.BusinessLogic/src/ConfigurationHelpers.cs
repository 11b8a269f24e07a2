using System;
using System.Security.Cryptography;
using System.Text;

namespace FenleVik.SignatureAgent.BusinessLogic
{
    /// <summary>
    /// Encrypts the secrets kept in the settings files; the files hold them as Base64.
    /// </summary>
    public static class ConfigurationHelpers
    {
        // Settings of a user-mode program belong to the user; the machine-wide ones are shared by the tool, the service and the agent.
        private static DataProtectionScope Scope =>
            AppConfiguration.DefaultInstance.IsUserMode ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;

        public static string Encrypt(string value)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, Scope));
        }

        public static string Decrypt(string value)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, Scope));
        }
    }
}
