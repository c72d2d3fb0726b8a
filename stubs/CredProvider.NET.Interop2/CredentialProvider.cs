// Stand-in for CredProvider.NET.Interop2, which no registry serves here: the Windows credential
// provider interfaces, structs and enums that IlutonProvider implements and calls, written from
// those callers. On Windows LogonUI hands these in; here a test or the example plays LogonUI.
using System;
using System.Runtime.InteropServices;

namespace CredProvider.NET.Interop2
{
    public enum _CREDENTIAL_PROVIDER_USAGE_SCENARIO
    {
        CPUS_INVALID,
        CPUS_LOGON,
        CPUS_UNLOCK_WORKSTATION,
        CPUS_CHANGE_PASSWORD,
        CPUS_CREDUI,
        CPUS_PLAP
    }

    public enum _CREDENTIAL_PROVIDER_FIELD_TYPE
    {
        CPFT_INVALID,
        CPFT_LARGE_TEXT,
        CPFT_SMALL_TEXT,
        CPFT_COMMAND_LINK,
        CPFT_EDIT_TEXT,
        CPFT_PASSWORD_TEXT,
        CPFT_TILE_IMAGE,
        CPFT_CHECKBOX,
        CPFT_COMBOBOX,
        CPFT_SUBMIT_BUTTON
    }

    public enum _CREDENTIAL_PROVIDER_FIELD_STATE
    {
        CPFS_HIDDEN,
        CPFS_DISPLAY_IN_SELECTED_TILE,
        CPFS_DISPLAY_IN_DESELECTED_TILE,
        CPFS_DISPLAY_IN_BOTH
    }

    public enum _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE
    {
        CPFIS_NONE,
        CPFIS_READONLY,
        CPFIS_DISABLED,
        CPFIS_FOCUSED
    }

    public enum _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE
    {
        CPGSR_NO_CREDENTIAL_NOT_FINISHED,
        CPGSR_NO_CREDENTIAL_FINISHED,
        CPGSR_RETURN_CREDENTIAL_FINISHED,
        CPGSR_RETURN_NO_CREDENTIAL_FINISHED
    }

    public enum _CREDENTIAL_PROVIDER_STATUS_ICON
    {
        CPSI_NONE,
        CPSI_ERROR,
        CPSI_WARNING,
        CPSI_SUCCESS
    }

    [Flags]
    public enum CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS
    {
        CPCFO_NONE = 0,
        CPCFO_ENABLE_PASSWORD_REVEAL = 0x1,
        CPCFO_IS_EMAIL_ADDRESS = 0x2,
        CPCFO_ENABLE_TOUCH_KEYBOARD_AUTO_INVOKE = 0x4,
        CPCFO_NUMBERS_ONLY = 0x8,
        CPCFO_SHOW_ENGLISH_KEYBOARD = 0x10
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
    {
        public uint dwFieldID;
        public _CREDENTIAL_PROVIDER_FIELD_TYPE cpft;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pszLabel;
        public Guid guidFieldType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
    {
        public uint ulAuthenticationPackage;
        public Guid clsidCredentialProvider;
        public uint cbSerialization;
        public IntPtr rgbSerialization;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct _tagpropertykey
    {
        public Guid fmtid;
        public uint pid;
    }

    /// <summary>
    /// These interfaces carry no ComImport or Guid, unlike the Windows ones, so they are plain .NET
    /// interfaces that COM cannot call through.
    /// </summary>
    public interface ICredentialProviderEvents
    {
        int CredentialsChanged(ulong upAdviseContext);
    }

    /// <summary>
    /// The Windows interface also has GetValue, which is not declared here.
    /// </summary>
    public interface ICredentialProviderUser
    {
        int GetSid(out string sid);
        int GetProviderID(out Guid providerID);
        int GetStringValue(ref _tagpropertykey key, out string stringValue);
    }

    /// <summary>
    /// The Windows interface also has SetProviderFilter and GetAccountOptions, which are not
    /// declared here.
    /// </summary>
    public interface ICredentialProviderUserArray
    {
        int GetCount(out uint userCount);
        int GetAt(uint userIndex, out ICredentialProviderUser user);
    }

    /// <summary>
    /// Only three event methods are declared. The Windows interface also has
    /// SetFieldInteractiveState, SetFieldCheckbox, SetFieldBitmap, the combo box append and delete,
    /// SetFieldSubmitButton and OnCreatingWindow.
    /// </summary>
    public interface ICredentialProviderCredentialEvents
    {
        int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs);
        int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz);
        int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem);
    }

    public interface ICredentialProviderCredentialEvents2 : ICredentialProviderCredentialEvents
    {
        int BeginFieldUpdates();
        int EndFieldUpdates();
    }

    public interface ICredentialProviderCredential
    {
        int Advise(ICredentialProviderCredentialEvents pcpce);
        int UnAdvise();
        int SetSelected(out int pbAutoLogon);
        int SetDeselected();
        int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis);
        int GetStringValue(uint dwFieldID, out string ppsz);
        int GetBitmapValue(uint dwFieldID, out IntPtr phbmp);
        int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel);
        int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo);
        int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem);
        int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem);
        int SetStringValue(uint dwFieldID, string psz);
        int SetCheckboxValue(uint dwFieldID, int bChecked);
        int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem);
        int CommandLinkClicked(uint dwFieldID);
        int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
        int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon);
    }

    public interface ICredentialProviderCredential2 : ICredentialProviderCredential
    {
        int GetUserSid(out string sid);
    }

    public interface ICredentialProviderCredentialWithFieldOptions
    {
        int GetFieldOptions(uint fieldID, out CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS options);
    }

    public interface ICredentialProvider
    {
        int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags);
        int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs);
        int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext);
        int UnAdvise();
        int GetFieldDescriptorCount(out uint pdwCount);
        int GetFieldDescriptorAt(uint dwIndex, [Out] IntPtr ppcpfd);
        int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault);
        int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc);
    }

    public interface ICredentialProviderSetUserArray
    {
        int SetUserArray(ICredentialProviderUserArray users);
    }
}
