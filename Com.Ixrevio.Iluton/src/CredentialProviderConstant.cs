/*
 * Holds GUIDs and flag values for a Windows credential provider: two provider class IDs,
 * credential packing flags and field-type GUIDs.
 */
using System;

namespace Com.Ixrevio.Iluton
{
    /// <summary>
    /// credui.h 参照
    /// https://msdn.microsoft.com/ja-jp/library/windows/desktop/dn702611.aspx
    /// </summary>
    public static class CredentialProviderConstant
    {
        // {FF032558-38DA-4472-B969-31A636B7E5C7}
        public static readonly Guid CLSID_ILUTonProvider1 =
            new Guid(0xFF032558, 0x38DA, 0x4472, 0xB9, 0x69, 0x31, 0xA6, 0x36, 0xB7, 0xE5, 0xC7);

        // {5FD3D285-0DD9-4362-8855-E0ABAACD4AF6}
        public static readonly Guid CLSID_ILUTonProvider2 =
            new Guid(0x5FD3D285, 0x0DD9, 0x4362, 0x88, 0x55, 0xE0, 0xAB, 0xAA, 0xCD, 0x4A, 0xF6);

        /// <summary>
        /// Each flag is a distinct bit, so the flags can be combined with bitwise OR.
        /// </summary>
        public const uint CRED_PACK_PROTECTED_CREDENTIALS = 0x1;
        public const uint CRED_PACK_WOW_BUFFER = 0x2;
        public const uint CRED_PACK_GENERIC_CREDENTIALS = 0x4;
        public const uint CRED_PACK_ID_PROVIDER_CREDENTIALS = 0x8;

        public static readonly Guid Identity_LocalUserProvider =
            new Guid(0xA198529B, 0x730F, 0x4089, 0xB6, 0x46, 0xA1, 0x25, 0x57, 0xF5, 0x66, 0x5E);
        public static readonly Guid CPFG_CREDENTIAL_PROVIDER_LOGO =
            new Guid(0x2D837775, 0xF6CD, 0x464E, 0xA7, 0x45, 0x48, 0x2F, 0xD0, 0xB4, 0x74, 0x93);
        /// <summary>
        /// This GUID is built from a string, while the others use the numeric Guid constructor;
        /// both forms produce the same kind of value.
        /// </summary>
        public static readonly Guid CPFG_CREDEMTIAL_PROVIDER7_TITLE =
            new Guid("7B2A2605-E8D9-4D16-80E6-A0F1FAB5B0A3");

        /// <summary>
        /// Text forms of the two class IDs, without braces. They must stay identical to
        /// CLSID_ILUTonProvider2 and CLSID_ILUTonProvider1 above.
        /// </summary>
        public const string CLSID_ILUTonProvider2String = "5FD3D285-0DD9-4362-8855-E0ABAACD4AF6";
        public const string CLSID_ILUTonProvider1String = "FF032558-38DA-4472-B969-31A636B7E5C7";
        
    }
}
