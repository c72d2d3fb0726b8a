using CredProvider.NET.Interop2;

namespace Com.Ixrevio.Iluton
{
    public static class HRESULT
    {
        public const int _S_OK = 0;
        public const int _S_FALSE = 1;
        public const int _E_NOTIMPL = unchecked((int)0x80004001);
        public const int _E_OUTOFMEMORY = unchecked((int)0x8007000E);
        public const int _E_INVALIDARG = unchecked((int)0x80070057);

        public static bool Succeeded(int hr)
        {
            return hr >= 0;
        }

        public static int HRESULT_FROM_WIN32(int error)
        {
            return error <= 0 ? error : unchecked((int)(((uint)error & 0x0000FFFF) | (7 << 16) | 0x80000000));
        }
    }

    /// <summary>
    /// The NTSTATUS codes ReportResult tells apart.
    /// </summary>
    public enum NtStatus : uint
    {
        Success = 0x00000000,
        LogonFailure = 0xC000006D,
        AccountRestriction = 0xC000006E,
        AccountDisabled = 0xC0000072
    }

    /// <summary>
    /// The message and icon the tile shows for a logon result.
    /// </summary>
    public struct REPORT_RESULT_STATUS_INFO
    {
        public NtStatus ntsStatus;
        public NtStatus ntsSubstatus;
        public string Message;
        public _CREDENTIAL_PROVIDER_STATUS_ICON cpsi;
    }

    /// <summary>
    /// A field's current text and states.
    /// </summary>
    public class FieldStatePair
    {
        public string StringValue { get; set; }
        public _CREDENTIAL_PROVIDER_FIELD_STATE CPFS { get; set; }
        public _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE CPFIS { get; set; }
    }
}
