/*
 * Runs the calling thread under another Windows account's credentials for the life of an
 * Impersonator, and holds three group-name constants. Either constructor reverts any impersonation
 * already on the thread. It then logs the user on with the NEW_CREDENTIALS logon type, duplicates
 * the token and impersonates through a WindowsIdentity, keeping the context in a field. Undo and
 * Dispose both end the impersonation through that context, so wrapping the work in a using block
 * ends it on exit. Each failed Win32 step surfaces as a Win32Exception carrying the last error
 * code. A null or empty user name skips the logon.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace SolbeVex.Common.Security
{
    /// <summary>
    /// This class is used to store user groups
    /// </summary>
    public class UserGroups
    {
        /// <summary>
        /// The users with permissions to administer the server
        /// </summary>
        public const string Administrators = @"ALREDOR-Client-Administrators";

        /// <summary>
        /// The users with general permissions
        /// </summary>
        public const string Users = @"ALREDOR-Client-Users";

        /// <summary>
        /// Users with permissions to connect to the sGrid.
        /// </summary>
        public const string Screeners   = @"ALREDOR-Client-Screeners";
    }
    /// <summary>
    /// Both constructors impersonate at once, so the thread runs as the given user from
    /// construction until Undo or Dispose.
    /// </summary>
    public class Impersonator : IDisposable
    {
        #region Unmanaged Code

        private const int LOGON32_PROVIDER_DEFAULT = 0;

        // This parameter causes LogonUser to create a primary token.
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_SERVICE = 5;
        /// <summary>
        /// Logon type 9 gives a token whose new credentials are used for outbound network access,
        /// while local access checks still see the caller. Both logon paths pass this type.
        /// </summary>
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;

        /// <summary>
        /// No CharSet is given, so the string password is marshalled as ANSI text.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int LogonUser(string lpszUserName,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        /// <summary>
        /// Unicode is needed because the password pointer comes from SecureStringToBSTR, and a BSTR
        /// holds UTF-16 characters.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int LogonUser(string lpszUserName,
            string lpszDomain,
            IntPtr lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DuplicateToken(IntPtr hToken,
            int impersonationLevel,
            ref IntPtr hNewToken);

        /// <summary>
        /// Returns false on failure. SetLastError lets the caller read the reason through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        #endregion

        /// <summary>
        /// Set only when a logon succeeds. It stays null for an empty user name, which makes Undo
        /// and Dispose do nothing.
        /// </summary>
        private WindowsImpersonationContext impersonationContext;

        public Impersonator( string userName, string password, string domainName )
        {
            ImpersonateValidUser(userName, password, domainName);
        }

        public Impersonator( string userName, SecureString password, string domainName )
        {
            ImpersonateValidUser(userName, password, domainName);
        }

        public void Undo()
        {
            UndoImpersonation();
        }

        public void Dispose()
        {
            UndoImpersonation();
        }

        /// <summary>
        /// Runs RevertToSelf, LogonUser, DuplicateToken and Impersonate in that order and throws
        /// Win32Exception at the first step that fails. The duplicated token, not the logon token,
        /// backs the WindowsIdentity.
        /// </summary>
        private void ImpersonateValidUser(String userName, String password, String domain)
        {
            WindowsIdentity tempWindowsIdentity = null;
            IntPtr token = IntPtr.Zero;
            IntPtr tokenDuplicate = IntPtr.Zero;

            try
            {
                // Reverting first drops any impersonation already on this thread, so the logon
                // starts from the process identity. This happens even when no user name is given.
                if (RevertToSelf())
                {
                    if( !String.IsNullOrEmpty(userName) )
                    {
                        // LogonUser returns nonzero on success and writes the new handle into
                        // token.
                        if (LogonUser(userName, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_DEFAULT, ref token) != 0)
                        {
                            if (DuplicateToken(token, 2, ref tokenDuplicate) != 0)
                            {
                                tempWindowsIdentity = new WindowsIdentity(tokenDuplicate);
                                impersonationContext = tempWindowsIdentity.Impersonate();
                            }
                            else
                            {
                                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                            }
                        }
                        else
                        {
                            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                        }
                    }
                    else
                    {
                        // Someone doesn't want to use Impersonation (which is okay)
                    }
                }
                else
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                // Both handles are closed whether the steps succeed or throw. A handle that is
                // still zero was never opened.
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
                if (tokenDuplicate != IntPtr.Zero)
                {
                    CloseHandle(tokenDuplicate);
                }
            }
        }

        /// <summary>
        /// Same sequence as the string overload, except that the password is copied out of the
        /// SecureString into an unmanaged BSTR only for the LogonUser call.
        /// </summary>
        private void ImpersonateValidUser(String userName, SecureString password, String domain)
        {
            WindowsIdentity tempWindowsIdentity = null;
            IntPtr token = IntPtr.Zero;
            IntPtr tokenDuplicate = IntPtr.Zero;

            try
            {
                if (RevertToSelf())
                {
                    if( !String.IsNullOrEmpty(userName) )
                    {
                        IntPtr passwordPtr = Marshal.SecureStringToBSTR(password);
                        try
                        {
                            if (LogonUser(userName, domain, passwordPtr, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_DEFAULT, ref token) != 0)
                            {
                                if (DuplicateToken(token, 2, ref tokenDuplicate) != 0)
                                {
                                    tempWindowsIdentity = new WindowsIdentity(tokenDuplicate);
                                    impersonationContext = tempWindowsIdentity.Impersonate();
                                }
                                else
                                {
                                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                                }
                            }
                            else
                            {
                                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                            }
                        }
                        finally
                        {
                            // Zeroes the plaintext copy before freeing it, on success and on
                            // failure, so the password does not stay in unmanaged memory.
                            Marshal.ZeroFreeBSTR(passwordPtr);
                        }
                    }
                    else
                    {
                        // Someone doesn't want to use Impersonation (which is okay)
                    }
                }
                else
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
                if (tokenDuplicate != IntPtr.Zero)
                {
                    CloseHandle(tokenDuplicate);
                }
            }
        }

        /// <summary>
        /// Reverts to the identity that was active when Impersonate ran, which after RevertToSelf
        /// is the process identity. With no context, nothing happens.
        /// </summary>
        private void UndoImpersonation()
        {
            if (impersonationContext != null)
            {
                impersonationContext.Undo();
            }
        }
    }
}
