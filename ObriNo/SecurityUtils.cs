using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ObriNo
{
    public static class SecurityUtils
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int ERROR_LOGON_FAILURE = 1326;
 
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);
 
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
 
        public static bool IsCurrentUserPasswordSet()
        {
            using WindowsIdentity? identity = WindowsIdentity.GetCurrent();
            if (identity == null) return false;

            string[] split = identity.Name.Split('\\');
            string domain = split.Length > 1 ? split[0] : ".";
            string username = split.Length > 1 ? split[1] : split[0];
 
            IntPtr token = IntPtr.Zero;
            try
            {
                // Try logging in with an empty password.
                // If it succeeds (returns true), the user has NO password.
                // If it is refused as a wrong password (ERROR_LOGON_FAILURE), the user HAS a password.
                // Any other refusal, such as the restriction of blank passwords to the console, shows none.
                bool hasNoPassword = LogonUser(username, domain, "", LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token)
                    || Marshal.GetLastWin32Error() != ERROR_LOGON_FAILURE;
                return !hasNoPassword; 
            }
            finally
            {
                if (token != IntPtr.Zero) CloseHandle(token);
            }
        }
    }
}
