/*
 * Turns a domain, user name and password into the KERB_INTERACTIVE_UNLOCK_LOGON buffer the
 * Negotiate package reads, and looks up that package's id. The steps go in order.
 * ProtectIfNecessaryAndCopyPassword comes first. KerbInteractiveUnlockLogonInit then copies each
 * string into unmanaged memory. KerbInteractiveUnlockLogonPack last moves the strings after the
 * structure and frees those copies. Only Pack frees what Init allocated, so each structure from
 * Init must pass through Pack once. RetrieveNegotiateAuthPackage stands apart and opens and closes
 * its own LSA connection.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using CredProvider.NET.Interop2;

namespace Com.Ixrevio.Iluton
{
    /// <summary>
    /// Builds the serialized credential LogonUI hands to the Negotiate package.
    /// </summary>
    public static class CredentialHelpers
    {
        /// <summary>
        /// Only the two values used here are declared, and their numbers must match the native
        /// enum.
        /// </summary>
        public enum KERB_LOGON_SUBMIT_TYPE
        {
            KerbInteractiveLogon = 2,
            KerbWorkstationUnlockLogon = 7
        }

        /// <summary>
        /// Mirrors the native UNICODE_STRING, whose Length and MaximumLength count bytes and leave
        /// out the terminating null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Field order must match the native struct, since Pack writes it byte for byte with
        /// StructureToPtr.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct KERB_INTERACTIVE_LOGON
        {
            public KERB_LOGON_SUBMIT_TYPE MessageType;
            public UNICODE_STRING LogonDomainName;
            public UNICODE_STRING UserName;
            public UNICODE_STRING Password;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// LogonId is never set in this class, so Pack writes it as zeros.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct KERB_INTERACTIVE_UNLOCK_LOGON
        {
            public KERB_INTERACTIVE_LOGON Logon;
            public LUID LogonId;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPStr)]
            public string Buffer;
        }

        private enum CRED_PROTECTION_TYPE
        {
            CredUnprotected,
            CredUserProtection,
            CredTrustedProtection
        }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredIsProtected(string pszProtectedCredentials, out CRED_PROTECTION_TYPE pProtectionType);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CredProtect(bool fAsSelf, string pszCredentials, uint cchCredentials, StringBuilder pszProtectedCredentials, ref uint pcchMaxChars, out CRED_PROTECTION_TYPE protectionType);

        [DllImport("secur32.dll")]
        private static extern int LsaConnectUntrusted(out IntPtr lsaHandle);

        [DllImport("secur32.dll")]
        private static extern int LsaLookupAuthenticationPackage(IntPtr lsaHandle, ref LSA_STRING packageName, out uint authenticationPackage);

        [DllImport("secur32.dll")]
        private static extern int LsaDeregisterLogonProcess(IntPtr lsaHandle);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(int status);

        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CredPackAuthenticationBuffer(uint dwFlags, string pszUserName, string pszPassword, IntPtr pPackedCredentials, ref uint pcbPackedCredentials);

        [DllImport("kernel32.dll")]
        public static extern void RtlZeroMemory(IntPtr dst, int length);

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        /// <summary>
        /// Protects the password with CredProtect unless it already is, or the scenario is CredUI
        /// (which protects it itself); an empty password is copied as it is.
        /// </summary>
        public static int ProtectIfNecessaryAndCopyPassword(string password, _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, out string protectedPassword)
        {
            // Starts as the input, so every early return still hands back a usable password.
            protectedPassword = password;
            // CredUI callers protect the password themselves, and an empty string has nothing to
            // protect.
            if (string.IsNullOrEmpty(password) || cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI) return HRESULT._S_OK;
            // A password CredIsProtected reports as protected in any way is returned as given. If
            // the check itself fails, the code goes on to protect it.
            if (CredIsProtected(password, out CRED_PROTECTION_TYPE type) && type != CRED_PROTECTION_TYPE.CredUnprotected) return HRESULT._S_OK;

            // The first call passes no buffer, only to learn the size. Only error 122 lets it go
            // on, and any other error is returned as an HRESULT. The count includes the
            // terminating null, so an 8-character password passes 9.
            uint size = 0;
            CredProtect(false, password, (uint)password.Length + 1, null, ref size, out type);
            if (Marshal.GetLastWin32Error() != 122) return HRESULT.HRESULT_FROM_WIN32(Marshal.GetLastWin32Error());
            // Capacity comes from the size call, and the second call fills it.
            var buffer = new StringBuilder((int)size);
            if (!CredProtect(false, password, (uint)password.Length + 1, buffer, ref size, out type))
                return HRESULT.HRESULT_FROM_WIN32(Marshal.GetLastWin32Error());
            protectedPassword = buffer.ToString();
            return HRESULT._S_OK;
        }

        public static int KerbInteractiveUnlockLogonInit(string domain, string userName, string password, _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, out KERB_INTERACTIVE_UNLOCK_LOGON kiul)
        {
            // Starts zeroed, so an unsupported scenario returns E_INVALIDARG with empty strings
            // and nothing allocated.
            kiul = new KERB_INTERACTIVE_UNLOCK_LOGON();
            switch (cpus)
            {
                // Unlock uses the workstation-unlock message type, while logon and CredUI use the
                // interactive one. Change-password, PLAP and any other value are rejected.
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    kiul.Logon.MessageType = KERB_LOGON_SUBMIT_TYPE.KerbWorkstationUnlockLogon;
                    break;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                    kiul.Logon.MessageType = KERB_LOGON_SUBMIT_TYPE.KerbInteractiveLogon;
                    break;
                default:
                    return HRESULT._E_INVALIDARG;
            }
            // Each string is copied to unmanaged memory here, and only
            // KerbInteractiveUnlockLogonPack frees it.
            kiul.Logon.LogonDomainName = UnicodeString(domain);
            kiul.Logon.UserName = UnicodeString(userName);
            kiul.Logon.Password = UnicodeString(password);
            return HRESULT._S_OK;
        }

        /// <summary>
        /// Null becomes empty. Lengths are in bytes, two per UTF-16 character, so "user" gives 8,
        /// and a string must stay under 32768 characters to fit the ushort.
        /// </summary>
        private static UNICODE_STRING UnicodeString(string value)
        {
            value = value ?? "";
            return new UNICODE_STRING
            {
                Length = (ushort)(value.Length * 2),
                MaximumLength = (ushort)(value.Length * 2),
                Buffer = Marshal.StringToHGlobalUni(value)
            };
        }

        /// <summary>
        /// Packs the structure and, after it, the three strings into the buffer; each Buffer then
        /// holds its string's offset from the start, as the authentication package expects, and the
        /// strings KerbInteractiveUnlockLogonInit allocated are cleared and freed. The caller
        /// allocates the buffer with room for the structure and the strings.
        /// </summary>
        public static int KerbInteractiveUnlockLogonPack(KERB_INTERACTIVE_UNLOCK_LOGON kiul, ref IntPtr buffer)
        {
            if (buffer == IntPtr.Zero) return HRESULT._E_INVALIDARG;
            // Strings go right after the structure in the order domain, user, password. In a
            // 64-bit process the structure takes 64 bytes, so domain "D" fills bytes 64–65, user
            // "ab" fills 66–69, and the password starts at 70.
            int offset = Marshal.SizeOf(typeof(KERB_INTERACTIVE_UNLOCK_LOGON));
            kiul.Logon.LogonDomainName = PackString(kiul.Logon.LogonDomainName, buffer, ref offset);
            kiul.Logon.UserName = PackString(kiul.Logon.UserName, buffer, ref offset);
            kiul.Logon.Password = PackString(kiul.Logon.Password, buffer, ref offset);
            // Written last, once the Buffer fields hold offsets. kiul is a value copy, so the
            // caller's own structure still holds the freed pointers and must not be packed again.
            Marshal.StructureToPtr(kiul, buffer, false);
            return HRESULT._S_OK;
        }

        private static UNICODE_STRING PackString(UNICODE_STRING value, IntPtr buffer, ref int offset)
        {
            // Length leaves out the null that StringToHGlobalUni added, so the terminator is not
            // copied into the buffer.
            var bytes = new byte[value.Length];
            if (value.Length > 0) Marshal.Copy(value.Buffer, bytes, 0, value.Length);
            Marshal.Copy(bytes, 0, IntPtr.Add(buffer, offset), bytes.Length);
            // Zeroes the unmanaged copy from Init before freeing it.
            Marshal.ZeroFreeGlobalAllocUnicode(value.Buffer);
            // From here Buffer holds a byte offset from the start of buffer, not an address.
            value.Buffer = new IntPtr(offset);
            offset += bytes.Length;
            return value;
        }

        public static int RetrieveNegotiateAuthPackage(out uint authPackage)
        {
            authPackage = 0;
            // A non-zero NTSTATUS from either LSA call becomes a Win32 error and then an HRESULT.
            int status = LsaConnectUntrusted(out IntPtr lsaHandle);
            if (status != 0) return HRESULT.HRESULT_FROM_WIN32(LsaNtStatusToWinError(status));
            // Length counts the 9 bytes of "Negotiate" without a terminator, and MaximumLength
            // leaves room for the null the marshaler appends.
            var name = new LSA_STRING { Buffer = "Negotiate", Length = 9, MaximumLength = 10 };
            status = LsaLookupAuthenticationPackage(lsaHandle, ref name, out authPackage);
            // Deregistered before the status check, so the handle is closed on success and failure
            // alike.
            LsaDeregisterLogonProcess(lsaHandle);
            return status == 0 ? HRESULT._S_OK : HRESULT.HRESULT_FROM_WIN32(LsaNtStatusToWinError(status));
        }
    }
}
