/*
 * Serves LogonUI as a COM credential provider that logs a user on or unlocks the workstation with
 * a password delivered by an external unlock controller, and shows a card-selection combo box on
 * each user tile. SetUsageScenario creates and opens the controller for logon and unlock, and
 * SetUserArray builds one IlutonCredential per user. When the controller reports a connection, the
 * credentials whose SID appears in its configuration get their tag lists and are published through
 * CredentialsChanged. Choosing a card raises TagSelectedChanged, which is forwarded to the
 * controller; a later unlock signal stores the password on the selected credential,
 * GetSerialization packs it, and ReportResult routes the outcome back to the controller. Power
 * suspend and resume close and reopen the connection, and a one-shot timer retries opening after a
 * disconnect.
 */
using CredProvider.NET.Interop2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;

namespace Com.Ixrevio.Iluton
{
    /// <summary>
    /// Registered for COM with no class interface, so LogonUI reaches the provider only through
    /// ICredentialProvider and ICredentialProviderSetUserArray.
    /// </summary>
    [ComVisible(true)]
    [Guid(CredentialProviderConstant.CLSID_ILUTonProvider2String)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("IlutonCredentialProvider.IlutonProvider")]
    public class IlutonProvider : ICredentialProvider, ICredentialProviderSetUserArray
    {
        /// <summary>
        /// Set by SetUsageScenario even for unsupported scenarios; SetUserArray reads it to reject
        /// anything but logon and unlock, and hands it to every credential it builds.
        /// </summary>
        private _CREDENTIAL_PROVIDER_USAGE_SCENARIO _cpus;
        /// <summary>
        /// Events sink and context saved by Advise; every CredentialsChanged call passes this
        /// context so LogonUI re-enumerates this provider's tiles.
        /// </summary>
        private ICredentialProviderEvents _pcpe;
        private ulong _upAdviseContext;
        private ICredentialProviderUserArray _pCredProviderUserArray;
        /// <summary>
        /// Credentials currently shown to LogonUI: null until the controller first connects,
        /// replaced as a whole on each connection, and cleared and nulled by UnAdvise; while null
        /// or empty GetCredentialCount reports no tiles.
        /// </summary>
        private List<IlutonCredential> IlutonCredentials;
        /// <summary>
        /// Credential that unlock signals act on; set when a card is chosen on a tile or when the
        /// controller names the selected SID, and its index becomes the default tile.
        /// </summary>
        private IlutonCredential selectedCredential;
        /// <summary>
        /// Created in SetUsageScenario for logon and unlock and released in UnAdvise; the event
        /// handlers below call into it directly.
        /// </summary>
        private IlutonUnlockController unlockController;
        /// <summary>
        /// One-shot timer that reopens the controller 100 ms after a disconnect.
        /// </summary>
        private Timer connectTimer;
        private Timer readyTimer;

        /// <summary>
        /// Every credential built from the user array, whether or not the controller knows the
        /// user; IlutonCredentials is the subset whose SID appears in the controller's
        /// configuration.
        /// </summary>
        private List<IlutonCredential> IlutonCredentialsFromUserArray = new List<IlutonCredential>();

        /// <summary>
        /// One user tile with three fields: a logo, a header text and a combo box of cards, whose
        /// entry 0 is always the "-- Unselected --" sentinel.
        /// </summary>
        private class IlutonCredential : ICredentialProviderCredential2, ICredentialProviderCredential, ICredentialProviderCredentialWithFieldOptions
        {
            /// <summary>
            /// Field IDs double as keys of both field dictionaries, and GetFieldDescriptorAt uses
            /// its index as a key, so the IDs must stay contiguous from 0.
            /// </summary>
            private const uint FIELD_TITLE_IMAGE = 0;
            private const uint FIELD_HEADER = 1;
            private const uint FIELD_CARDS = 2;

            /// <summary>
            /// Shared by all credentials; the key set is what every field method checks before it
            /// reads the per-instance FieldStatePairs.
            /// </summary>
            internal static readonly Dictionary<uint, _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR> CredProvFieldDescriptors = new Dictionary<uint, _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>
            {
                {FIELD_TITLE_IMAGE, new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR(){ dwFieldID = FIELD_TITLE_IMAGE, cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE, pszLabel = "Image" ,guidFieldType = CredentialProviderConstant.CPFG_CREDENTIAL_PROVIDER_LOGO}},
                {FIELD_HEADER, new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR(){ dwFieldID = FIELD_HEADER, cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT, pszLabel = "Select card to login by ILUTon"}},
                {FIELD_CARDS, new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR(){ dwFieldID = FIELD_CARDS, cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX ,pszLabel = "" }}
            };

            /// <summary>
            /// ReportResult matches an entry only when both status and substatus equal the reported
            /// pair exactly.
            /// </summary>
            private static readonly List<REPORT_RESULT_STATUS_INFO> LogonStatusInfo = new List<REPORT_RESULT_STATUS_INFO>
            {
                new REPORT_RESULT_STATUS_INFO(){ ntsStatus = NtStatus.LogonFailure, ntsSubstatus = NtStatus.Success, Message = "Incorrect password or username.", cpsi = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR },
                new REPORT_RESULT_STATUS_INFO(){ ntsStatus = NtStatus.AccountRestriction, ntsSubstatus = NtStatus.AccountDisabled, Message = "The account is disabled.", cpsi = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_WARNING }
            };

            /// <summary>
            /// Property key passed to ICredentialProviderUser.GetStringValue in the constructor to
            /// read the user's qualified name.
            /// </summary>
            public static _tagpropertykey PKEY_Identity_QualifiedUserName = new _tagpropertykey()
            {
                fmtid = new Guid(0xDA520E51u, 0xF4E9, 0x4739, 0xAC, 0x82, 0x02, 0xE0, 0xA9, 0x5C, 0x90, 0x30),
                pid = 100
            };

            /// <summary>
            /// Raised by SetComboBoxSelectedValue with the tile's SID and the chosen tag key; never
            /// raised for the sentinel key 0.
            /// </summary>
            public event Action<string, ulong> TagSelectedChanged;
            /// <summary>
            /// Raised by ReportResult with true when the logon status is non-negative and false
            /// otherwise.
            /// </summary>
            public event Action<IlutonCredential, bool> PasswordResult;

            /// <summary>
            /// True when the user's provider ID equals the local-user provider; it picks the
            /// KERB_INTERACTIVE_UNLOCK_LOGON path in GetSerialization instead of
            /// CredPackAuthenticationBuffer.
            /// </summary>
            private readonly bool _fIsLocalUser;
            /// <summary>
            /// Qualified name used as-is by the CredPackAuthenticationBuffer path and split into
            /// Domain and UserName by the constructor.
            /// </summary>
            private readonly string _pszQualifiedUserName;
            /// <summary>
            /// Domain and UserName are set only when the name splits at a backslash into two parts
            /// or at '@' into at least two; otherwise they stay null.
            /// </summary>
            private readonly string Domain;
            private readonly string UserName;
            /// <summary>
            /// Held only when LogonUI supplies the v2 events interface; RequestUpdatePassword and
            /// UnselectCards do nothing while it is null.
            /// </summary>
            private ICredentialProviderCredentialEvents2 _pcpce;
            private readonly _CREDENTIAL_PROVIDER_USAGE_SCENARIO _cpus;
            /// <summary>
            /// Tag ID to display text; the combo box position of an entry is its position when
            /// enumerating the dictionary, so key 0 at position 0 is the sentinel.
            /// </summary>
            private Dictionary<ulong, string> listTag;
            /// <summary>
            /// Combo box position of the chosen card; 0 means the sentinel.
            /// </summary>
            private uint indexSelected { get; set; }

            public string SID { get; }
            /// <summary>
            /// Filled by the provider when an unlock signal arrives; starts empty, and
            /// GetSerialization returns without a credential while it is empty.
            /// </summary>
            public string Password { get; set; }
            /// <summary>
            /// True from the start of GetSerialization until ReportResult, or until
            /// GetSerialization ends without returning a credential; the provider ignores unlock
            /// signals while it is set.
            /// </summary>
            public bool IsBusy { get; private set; }
            /// <summary>
            /// Tracks tile selection through SetSelected and SetDeselected, starting true; an
            /// unlock signal triggers auto-logon only while it is true.
            /// </summary>
            public bool SelectedIluton = true;

            /// <summary>
            /// Per-instance field text and visibility; SetIlutonTag and SetStringValue change it
            /// before LogonUI reads it through GetFieldState and GetStringValue.
            /// </summary>
            private readonly Dictionary<uint, FieldStatePair> FieldStatePairs = new Dictionary<uint, FieldStatePair>
            {
                {FIELD_TITLE_IMAGE, new FieldStatePair(){StringValue = "", CPFIS = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE, CPFS = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_BOTH } },
                {FIELD_HEADER, new FieldStatePair(){StringValue = "Select card to login by iLUTon", CPFIS = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE, CPFS = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE} },
                {FIELD_CARDS, new FieldStatePair(){StringValue = "", CPFIS = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE, CPFS = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE} }
            };

            public int Advise(ICredentialProviderCredentialEvents pcpce)
            {
                // Only the v2 events interface is kept; an older sink gets S_FALSE and the tile
                // cannot push field updates.
                if (pcpce is ICredentialProviderCredentialEvents2 cpce)
                {
                    _pcpce = cpce;
                    return HRESULT._S_OK;
                }
                return HRESULT._S_FALSE;
            }

            public int UnAdvise()
            {
                _pcpce = null;
                return HRESULT._S_OK;
            }

            public int SetSelected(out int pbAutoLogon)
            {
                // Selecting the tile never asks for auto-logon here; auto-logon is requested
                // through GetCredentialCount after an unlock signal.
                pbAutoLogon = 0;
                SelectedIluton = true;
                return HRESULT._S_OK;
            }

            public int SetDeselected()
            {
                SelectedIluton = false;
                return HRESULT._S_OK;
            }

            public int GetFieldState(uint dwFieldID,
                out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs,
                out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE
                pcpfis)
            {
                // Unknown field IDs are reported hidden and disabled together with E_INVALIDARG.
                if (!CredProvFieldDescriptors.ContainsKey(dwFieldID))
                {
                    pcpfs = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                    pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_DISABLED;
                    return HRESULT._E_INVALIDARG;
                }
                else
                {
                    pcpfs = FieldStatePairs[dwFieldID].CPFS;
                    pcpfis = FieldStatePairs[dwFieldID].CPFIS;
                    return HRESULT._S_OK;
                }
            }

            public int GetStringValue(uint dwFieldID, out string ppsz)
            {
                if (!CredProvFieldDescriptors.ContainsKey(dwFieldID))
                {
                    ppsz = "";
                    return HRESULT._E_INVALIDARG;
                }
                else
                {
                    ppsz = FieldStatePairs[dwFieldID].StringValue;
                    return HRESULT._S_OK;
                }
            }

            public int GetBitmapValue(uint dwFieldID, out IntPtr phbmp)
            {
                // The same image serves every field ID, and a new bitmap handle is created from
                // the resource on each call.
                phbmp = Resource.iLUTon.GetHbitmap();
                return HRESULT._S_OK;
            }

            public int GetCheckboxValue(uint dwFieldID,
                out int pbChecked,
                out string ppszLabel)
            {
                // The tile has no checkbox, so this reports not implemented.
                pbChecked = 0;
                ppszLabel = "";
                return HRESULT._E_NOTIMPL;
            }

            public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
            {
                pdwAdjacentTo = 0;
                return HRESULT._E_NOTIMPL;
            }

            public int GetComboBoxValueCount(uint dwFieldID,
                out uint pcItems,
                out uint pdwSelectedItem)
            {
                pcItems = 0;
                pdwSelectedItem = 0;
                // The count includes the sentinel: with three cards pcItems is 4, and
                // pdwSelectedItem is 0 until a card is chosen or preselected.
                if (dwFieldID == FIELD_CARDS)
                {
                    pcItems = (uint)listTag.Count;
                    pdwSelectedItem = indexSelected;
                    return HRESULT._S_OK;
                }
                else
                {
                    return HRESULT._E_NOTIMPL;
                }
            }

            public int GetComboBoxValueAt(uint dwFieldID,
                uint dwItem, out string ppszItem)
            {
                // Item numbers map to enumeration positions of listTag, so item 0 returns "--
                // Unselected --".
                if (dwFieldID == FIELD_CARDS && dwItem < listTag.Count)
                {
                    ppszItem = listTag.ElementAt((int)dwItem).Value;
                    return HRESULT._S_OK;
                }
                else
                {
                    ppszItem = "";
                    return HRESULT._E_NOTIMPL;
                }
            }

            public int SetStringValue(uint dwFieldID, string psz)
            {
                // Only edit, password and combobox fields accept text; of the declared fields just
                // FIELD_CARDS qualifies, so any other ID returns E_INVALIDARG.
                if (CredProvFieldDescriptors.ContainsKey(dwFieldID) &&
                (CredProvFieldDescriptors[dwFieldID].cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT ||
                    CredProvFieldDescriptors[dwFieldID].cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT ||
                    CredProvFieldDescriptors[dwFieldID].cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX))
                {
                    FieldStatePairs[dwFieldID].StringValue = psz;
                    return HRESULT._S_OK;
                }else
                {
                    return HRESULT._E_INVALIDARG;
                }
              
            }

            public int SetCheckboxValue(uint dwFieldID, int bChecked)
            {
                return HRESULT._E_NOTIMPL;
            }

            public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
            {
                // A position beyond the list, the sentinel included, returns E_INVALIDARG and
                // keeps the selection.
                if (dwFieldID == FIELD_CARDS && dwSelectedItem < listTag.Count)
                {
                    // Re-choosing the current item raises nothing, and choosing the sentinel
                    // updates the index without raising; with tags {0 sentinel, 17, 42}, picking
                    // item 2 sets indexSelected to 2 and raises TagSelectedChanged(SID, 42).
                    if (indexSelected != dwSelectedItem)
                    {
                        indexSelected = dwSelectedItem;
                        ulong tagID = listTag.ElementAt((int)indexSelected).Key;
                        if (tagID != 0)
                        {
                            TagSelectedChanged?.Invoke(SID, tagID);
                        }
                    }                  
                    return HRESULT._S_OK;
                }else
                {
                    return HRESULT._E_INVALIDARG;
                }
            }

            public int CommandLinkClicked(uint dwFieldID)
            {
                return HRESULT._E_NOTIMPL;
            }

            public int GetSerialization(out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
out string ppszOptionalStatusText,
out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
            {
                // Marked busy before any packing so that an unlock signal arriving meanwhile
                // cannot overwrite Password.
                IsBusy = true;
                logger.Info("Credential GetSerialization");
                // Defaults say no credential and an empty serialization; the caller gets them
                // whenever a step below fails.
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                ppszOptionalStatusText = "";
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
                pcpcs.cbSerialization = 0;
                pcpcs.clsidCredentialProvider = Guid.Empty;
                pcpcs.rgbSerialization = IntPtr.Zero;
                pcpcs.ulAuthenticationPackage = 0;
                try
                {
                    int hr = -1;
                    // An empty password returns -1, a failing HRESULT, with the defaults, and the
                    // finally block clears the busy flag.
                    if (string.IsNullOrEmpty(Password)) return hr;
                    logger.Info(string.Format("_fIsLocalUser = {0}", _fIsLocalUser));
                    if (_fIsLocalUser)
                    {
                        string password;
                        // The password is protected when the helper judges it needed for this
                        // scenario before it goes into the logon structure.
                        hr = CredentialHelpers.ProtectIfNecessaryAndCopyPassword(Password, _cpus, out password);
                        if (HRESULT.Succeeded(hr))
                        {
                            CredentialHelpers.KERB_INTERACTIVE_UNLOCK_LOGON kiul;
                            hr = CredentialHelpers.KerbInteractiveUnlockLogonInit(Domain, UserName, password, _cpus, out kiul);
                            if (HRESULT.Succeeded(hr))
                            {
                                // The buffer is sized as the marshalled structure plus the three
                                // string Length values and zeroed before the pack call writes into
                                // it.
                                pcpcs.cbSerialization = (uint)(Marshal.SizeOf(kiul) + kiul.Logon.LogonDomainName.Length + kiul.Logon.UserName.Length + kiul.Logon.Password.Length);
                                pcpcs.rgbSerialization = Marshal.AllocCoTaskMem((int)pcpcs.cbSerialization);
                                CredentialHelpers.RtlZeroMemory(pcpcs.rgbSerialization, (int)pcpcs.cbSerialization);

                                hr = CredentialHelpers.KerbInteractiveUnlockLogonPack(kiul, ref pcpcs.rgbSerialization);
                                if (HRESULT.Succeeded(hr))
                                {
                                    uint authPackage;
                                    // The Negotiate package ID tells LogonUI which authentication
                                    // package consumes the serialization.
                                    hr = CredentialHelpers.RetrieveNegotiateAuthPackage(out authPackage);
                                    if (HRESULT.Succeeded(hr))
                                    {
                                        logger.Info(string.Format("hr = {0}", hr));
                                        pcpcs.ulAuthenticationPackage = authPackage;
                                        pcpcs.clsidCredentialProvider = CredentialProviderConstant.CLSID_ILUTonProvider2;
                                        // Only after every step succeeds does the response become
                                        // RETURN_CREDENTIAL_FINISHED, which keeps IsBusy set until
                                        // ReportResult.
                                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                                    }
                                }
                            }
                        }
                    }else
                    {
                        // Requests protected credentials in the identity-provider credential
                        // format for a non-local user.
                        uint packFlags = CredentialProviderConstant.CRED_PACK_PROTECTED_CREDENTIALS | CredentialProviderConstant.CRED_PACK_ID_PROVIDER_CREDENTIALS;
                        uint outputBufferSize = 0;

                        // First call passes a null buffer so that outputBufferSize receives the
                        // needed size; only a failure with last error 122 continues, and any other
                        // outcome returns 0x8000FFFF.
                        if (!CredentialHelpers.CredPackAuthenticationBuffer(packFlags, this._pszQualifiedUserName, Password, IntPtr.Zero, ref outputBufferSize)
                            && (CredentialHelpers.GetLastError() == 122))
                        {
                            pcpcs.cbSerialization = outputBufferSize;
                            pcpcs.rgbSerialization = Marshal.AllocCoTaskMem((int)pcpcs.cbSerialization);

                            if (pcpcs.rgbSerialization != IntPtr.Zero)
                            {
                                // The second call writes the packed credentials into the CoTaskMem
                                // buffer and may update cbSerialization to the size actually used.
                                if (CredentialHelpers.CredPackAuthenticationBuffer(packFlags, this._pszQualifiedUserName, Password, pcpcs.rgbSerialization, ref pcpcs.cbSerialization))
                                {
                                    uint authPackage;
                                    hr = CredentialHelpers.RetrieveNegotiateAuthPackage(out authPackage);
                                    if (HRESULT.Succeeded(hr))
                                    {
                                        pcpcs.ulAuthenticationPackage = authPackage;
                                        pcpcs.clsidCredentialProvider = CredentialProviderConstant.CLSID_ILUTonProvider2;
                                        pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                                    }
                                }
                                else
                                {
                                    // After a failed pack the buffer is freed only when the last
                                    // error converts to a failing HRESULT.
                                    if (!HRESULT.Succeeded(HRESULT.HRESULT_FROM_WIN32((int)CredentialHelpers.GetLastError())))
                                    {
                                        Marshal.FreeCoTaskMem(pcpcs.rgbSerialization);
                                        pcpcs.rgbSerialization = IntPtr.Zero;
                                    }
                                }
                            }else
                            {
                                hr = HRESULT._E_OUTOFMEMORY;
                            }
                        }else
                        {
                            hr = unchecked((int)0x8000FFFF);
                        }
                    }
                    return hr;
                }
                catch(Exception ex)
                {
                    // Any exception returns 0x8000FFFF with the defaults still in the out
                    // parameters.
                    int hr = unchecked((int)0x8000FFFF);
                    logger.Error(string.Format("ex = {0}",ex));
                    return hr;
                }
                finally
                {
                    // Only a returned credential gets a ReportResult, which ends the busy state.
                    IsBusy = pcpgsr == _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
                }
            }

            /// <summary>
            /// Picks the message and icon for the reported status pair, falling back to "Undefine
            /// Message" with a warning icon, then tells the provider the outcome and ends the busy
            /// state.
            /// </summary>
            public int ReportResult(int ntsStatus, int ntsSubstatus,
out string ppszOptionalStatusText,
out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
            {
                ppszOptionalStatusText = "Undefine Message";
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_WARNING;
                foreach (REPORT_RESULT_STATUS_INFO rsi in LogonStatusInfo)
                {
                    if (rsi.ntsStatus == (NtStatus)ntsStatus && rsi.ntsSubstatus == (NtStatus)ntsSubstatus)
                    {
                        logger.Info(string.Format("rsi.ntsStatus {0}", rsi.ntsStatus));
                        ppszOptionalStatusText = rsi.Message;
                        pcpsiOptionalStatusIcon = rsi.cpsi;
                        break;
                    }
                }
                PasswordResult?.Invoke(this, ntsStatus >= 0);
                // A negative NTSTATUS is an error, so the tile hides the card list and asks for a
                // typed password.
                if (ntsStatus < 0) RequestUpdatePassword();
                IsBusy = false;
                return HRESULT._S_OK;
            }

            public int GetUserSid(out string sid)
            {
                sid = SID;
                return HRESULT._S_OK;
            }

            /// <summary>
            /// Password fields get the reveal button and the tile image gets touch-keyboard
            /// auto-invoke; the declared fields include no password field, so only
            /// FIELD_TITLE_IMAGE gets an option.
            /// </summary>
            public int GetFieldOptions(uint fieldID, out CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS options)
            {
                options = CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS.CPCFO_NONE;
                if (CredProvFieldDescriptors.ContainsKey(fieldID) &&
                    CredProvFieldDescriptors[fieldID].cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT)
                {
                    options = CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS.CPCFO_ENABLE_PASSWORD_REVEAL;
                }
                else if (CredProvFieldDescriptors.ContainsKey(fieldID) &&
                  CredProvFieldDescriptors[fieldID].cpft == _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE)
                {
                    options = CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS.CPCFO_ENABLE_TOUCH_KEYBOARD_AUTO_INVOKE;
                }
                return HRESULT._S_OK;
            }

            /// <summary>
            /// Reads provider ID, qualified name and SID from the LogonUI user object; any
            /// exception is logged and swallowed, which can leave SID, Domain or UserName null.
            /// </summary>
            public IlutonCredential(ICredentialProviderUser pCredUser, _CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus)
            {
                try
                {
                    // The sentinel goes in first so that combo box position 0 always means no
                    // card.
                    listTag = new Dictionary<ulong, string>
                    {
                        { 0, "-- Unselected --" }
                    };
                    indexSelected = 0;

                    pCredUser.GetProviderID(out Guid pID);
                    _fIsLocalUser = (pID == CredentialProviderConstant.Identity_LocalUserProvider);
                    _cpus = cpus;
                    pCredUser.GetStringValue(ref PKEY_Identity_QualifiedUserName, out string pszUserName);
                    _pszQualifiedUserName = pszUserName;
                    pCredUser.GetSid(out string sid);
                    logger.Info(pID.ToString() + "|" + pszUserName + "|" +sid);
                    SID = sid;
                    string[] username = _pszQualifiedUserName.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                    if (username.Length == 2)
                    {
                        this.Domain = username[0];
                        this.UserName = username[1];
                    }else
                    {
                        var domainName = Environment.UserDomainName;
                        IlutonProvider.logger.Info("domainName = " + domainName);
                        string[] accounts = _pszQualifiedUserName.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                        // A name with neither separator leaves Domain and UserName unset.
                        if (accounts.Length > 1)
                        {
                            this.Domain = domainName;
                            this.UserName = accounts[0];
                        }
                    }
                    IsBusy = false;
                    Password = "";
                }catch(Exception ex)
                {
                    logger.Error(ex.ToString());                  
                }
            }

            /// <summary>
            /// Live-updates the visible tile: hides the card list and replaces the header with a
            /// password prompt, all inside one Begin/End batch.
            /// </summary>
            public void RequestUpdatePassword()
            {
                logger.Info("Credential RequestUpdatePassword");
                if (_pcpce != null)
                {
                    _pcpce.BeginFieldUpdates();
                    _pcpce.SetFieldState(this, FIELD_CARDS, _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN);
                    _pcpce.SetFieldString(this, FIELD_HEADER, "iLUTon is disabled. Please type in password to unlock your computer");
                    _pcpce.EndFieldUpdates();
                }
            }

            /// <summary>
            /// Resets the combo box to the sentinel when a card was chosen on this tile; it does
            /// nothing if nothing is chosen or no events sink is held.
            /// </summary>
            public void UnselectCards()
            {
                if (indexSelected > 0 && _pcpce != null)
                {
                    _pcpce.BeginFieldUpdates();
                    indexSelected = 0;
                    _pcpce.SetFieldComboBoxSelectedItem(this, FIELD_CARDS, indexSelected);
                    _pcpce.EndFieldUpdates();
                }
            }

            /// <summary>
            /// A null dictionary changes nothing; an empty one hides the card list and changes the
            /// header in the stored state that LogonUI reads next, keeping the old list.
            /// </summary>
            public void SetIlutonTag(Dictionary<ulong, string> tags, ulong tagID = 0)
            {
                if (tags != null)
                {
                    uint pos = 1;
                    if (tags.Count == 0)
                    {
                        FieldStatePairs[FIELD_CARDS].CPFS = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
                        FieldStatePairs[FIELD_HEADER].StringValue = "iLUTon is disabled. Please type in password to unlock your computer";                        
                    }
                    else
                    {
                        // Rebuilds the list behind the sentinel and preselects tagID's position;
                        // with tags {17, 42} and tagID 42, listTag becomes {0, 17, 42} and
                        // indexSelected 2, while a tag keyed 0 would collide with the sentinel and
                        // make Add throw.
                        listTag.Clear();
                        listTag.Add(0, "-- Unselected --");
                        indexSelected = 0;
                        foreach (KeyValuePair<ulong, string> tag in tags)
                        {
                            listTag.Add(tag.Key, tag.Value);
                            if(tag.Key == tagID) {
                                indexSelected = pos;
                            }
                            pos++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts the unlock controller once for logon or unlock and reports which scenarios this
        /// provider serves.
        /// </summary>
        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            logger.Info("");

            // The controller serves only the scenarios this provider supports.
            if (unlockController == null && (cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON || cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION))
            {
                // UnAdvise stops the power events; a new controller gets them again.
                Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
                Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
                // Handlers are attached before Open so the first ConnectionChanged event, which
                // publishes the tiles, is not missed.
                unlockController = new IlutonUnlockController();
                unlockController.UnlockSignalReceived += UnlockController_UnlockSignalReceived;
                unlockController.ConnectionChanged += UnlockController_ConnectionChanged;
                unlockController.RequestUpdatePassword += UnlockController_RequestUpdatePassword;
                unlockController.Open();
            }
            // Stored before the scenario check, so an unsupported scenario still makes
            // SetUserArray reject its users later.
            _cpus = cpus;
            logger.Info("SetUsageScenario _cpus = " + _cpus);
            switch (_cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    return HRESULT._S_OK;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                    logger.Info("Change Password Mode");
                    return HRESULT._E_NOTIMPL;
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_INVALID:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_PLAP:
                    return HRESULT._E_NOTIMPL;
                default:
                    return HRESULT._E_INVALIDARG;
            }
        }

        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            logger.Info("");
            return HRESULT._E_NOTIMPL;
        }
        /// <summary>
        /// Returns 0, which is S_OK.
        /// </summary>
        public int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
        {
            logger.Info("");
            _pcpe = pcpe;
            _upAdviseContext = upAdviseContext;
            logger.Info(string.Format("(_pcpe != null) = {0}; _upAdviseContext = {1}", (_pcpe != null), _upAdviseContext));
            return 0;
        }
        /// <summary>
        /// Detaches power events, releases the controller and drops the shown credentials;
        /// IlutonCredentialsFromUserArray and selectedCredential are kept.
        /// </summary>
        public int UnAdvise()
        {
            logger.Info("");
            Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            if (unlockController != null)
            {
                unlockController.Release();
                unlockController = null;
            }       

            if (IlutonCredentials != null)
            {
                IlutonCredentials.Clear();
                IlutonCredentials = null;
            }
            // Clears any auto-logon request so the next enumeration does not log on automatically.
            _pbAutoLogonWithDefault = 0;

            return 0;
        }
        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            logger.Info("");
            // Reports three, one per entry in the shared descriptor dictionary.
            pdwCount = (uint)IlutonCredential.CredProvFieldDescriptors.Count;
            return 0;
        }
        public int GetFieldDescriptorAt(uint dwIndex, [Out] IntPtr ppcpfd)
        {
            logger.Info("");
            // dwIndex is used as a dictionary key, which works only because the field IDs run 0,
            // 1, 2.
            if (dwIndex < IlutonCredential.CredProvFieldDescriptors.Count)
            {
                // LogonUI frees the descriptor with CoTaskMemFree.
                IntPtr descriptor = Marshal.AllocCoTaskMem(Marshal.SizeOf(IlutonCredential.CredProvFieldDescriptors[dwIndex]));
                // Copies the descriptor into task memory, then writes that pointer into the
                // caller's slot at ppcpfd.
                Marshal.StructureToPtr(IlutonCredential.CredProvFieldDescriptors[dwIndex], descriptor, fDeleteOld: false);
                Marshal.StructureToPtr(descriptor, ppcpfd, fDeleteOld: false);
                return 0;
            }
            else
                return HRESULT._E_INVALIDARG;
        }
        public int GetCredentialCount(out uint pdwCount,
                                  out uint pdwDefault,
                                  out int pbAutoLogonWithDefault)
        {
            logger.Info("");
            pdwCount = 0;
            // UInt32.MaxValue means no default tile.
            pdwDefault = UInt32.MaxValue;
            pbAutoLogonWithDefault = 0;
            if ((IlutonCredentials?.Count??0) == 0)
            {
                logger.Warn("IlutonCredentials.Count == 0");
                return HRESULT._S_OK;
            }

            pdwCount = (uint)IlutonCredentials.Count;

            logger.Info(pdwCount.ToString());
            if (selectedCredential != null)
            {
                // A default and auto-logon are given only with a selected credential; if it sits
                // at index 1 after an unlock signal, LogonUI gets default 1 with auto-logon 1 and
                // calls GetSerialization on it.
                pbAutoLogonWithDefault = _pbAutoLogonWithDefault;
                pdwDefault = (uint)IlutonCredentials.IndexOf(selectedCredential);
            }

            return HRESULT._S_OK;
        }
        public int GetCredentialAt(uint dwIndex,
                               out ICredentialProviderCredential ppcpc)
        {
            logger.Info("");
            // Covers both a null list before the controller connects and an index past its end.
            if (dwIndex >= (IlutonCredentials?.Count ?? 0))
            {
                ppcpc = null;
                logger.Warn("Out of range list credentials");
                return HRESULT._E_INVALIDARG;
            }

            ppcpc = IlutonCredentials[(int)dwIndex];
            // Unless auto-logon is pending, each fetched tile schedules a Ready call to the
            // controller 50 ms later on a thread-pool thread.
            if (_pbAutoLogonWithDefault == 0) {
                Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(50);
                    unlockController.Ready();
                });
            }

            return HRESULT._S_OK;
        }

        /// <summary>
        /// Builds a credential for every user LogonUI offers, subscribing to its tag and result
        /// events; these tiles stay hidden until the controller connects and names their SIDs.
        /// </summary>
        public int SetUserArray(ICredentialProviderUserArray users)
        {
            logger.Info("");
            if (!(_cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON || _cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION) || users == null)
            {
                logger.Info("SetUserArray return E_INVALIDARG");
                return HRESULT._E_INVALIDARG;
            }

            _pCredProviderUserArray = users;
            _pCredProviderUserArray.GetCount(out uint count);

            // Emptied first so that a repeated call rebuilds the list instead of growing it.
            IlutonCredentialsFromUserArray.Clear();
            for (uint i = 0; i < count; ++i)
            {
                if (_pCredProviderUserArray.GetAt(i, out ICredentialProviderUser user) >= 0)
                {
                   
                    user.GetSid(out string sid);
                    IlutonCredential cred = new IlutonCredential(user, _cpus);
                    cred.TagSelectedChanged += Credential_TagSelectedChanged;
                    cred.PasswordResult += Credential_PasswordResult;
                    IlutonCredentialsFromUserArray.Add(cred);
                }else
                {
                    // A user that cannot be fetched is skipped with a warning, and the loop
                    // carries on.
                    logger.Warn(string.Format("Failed to get ICredentialProviderUser at {0}", i) );
                }
            }
            return HRESULT._S_OK;
        }

        /// <summary>
        /// Subscribes to power events, sets the log file and prepares two one-shot timers.
        /// </summary>
        public IlutonProvider()
        {
            logger.Info("IlutonProvider constructor");
            Microsoft.Win32.SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;
            IlutonLoggerFile.SetSource("credential-provider.log");
            connectTimer = new Timer();
            // With AutoReset false each Start fires Elapsed exactly once.
            connectTimer.AutoReset = false;
            connectTimer.Interval = 100;
            connectTimer.Elapsed += ConnectTimer_Elapsed;

            // One-shot timer that calls Ready on the controller 50 ms after it is started.
            readyTimer = new Timer();
            readyTimer.AutoReset = false;
            readyTimer.Interval = 50;
            readyTimer.Elapsed += ReadyTimer_Elapsed;
        }

        /// <summary>
        /// On resume it reopens the controller only if one exists and is disconnected; on suspend
        /// it closes it and clears IsPowerOn, which stops the reconnect timer from being started.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            logger.Info($"e.Mode = {e.Mode}");
            logger.Info($"unlockController != null = {unlockController != null}");
            logger.Info($"unlockController.IsConnected = {unlockController?.IsConnected}");
            if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            {
               
                if(unlockController != null && !unlockController.IsConnected)
                {
                    IsPowerOn = true;
                    unlockController.Open();
                }
            }else if(e.Mode == Microsoft.Win32.PowerModes.Suspend)
            {
                IsPowerOn = false;
                unlockController?.Close();
            }
        }

        private void ReadyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            unlockController.Ready();
        }

        /// <summary>
        /// Set true by an unlock signal and, within this class, never reset; it makes later
        /// successful logons report unlock success instead of sending a password update.
        /// </summary>
        bool IsUnlockSignalReceived = false;
        /// <summary>
        /// Gates the reconnect timer so that a disconnect during sleep does not trigger retries.
        /// </summary>
        bool IsPowerOn = true;
        /// <summary>
        /// Ignores the sentinel and the case of no shown tiles; when the choice moves to another
        /// user, that user's credential becomes selected and every other tile resets its combo box.
        /// </summary>
        private void Credential_TagSelectedChanged(string sid, ulong id)
        {
            if (id == 0 || (IlutonCredentials?.Count ?? 0) == 0) return;
            if (selectedCredential == null || !selectedCredential.SID.Equals(sid))
            {
                foreach (IlutonCredential cred in IlutonCredentials)
                {
                    if (cred.SID.Equals(sid))
                    {
                        selectedCredential = cred;
                    }else
                    {
                        cred.UnselectCards();
                    }
                }
            }
            // The controller must accept the SID and tag pair before Ready is sent; a refusal is
            // only logged.
            if (!unlockController.SetTagSelected(sid, id))
            {
                logger.Error("Failed to set tag selected");
            }else
            {
                logger.Info("TagSelectedChanged");
                unlockController.Ready();
            }
        }

        /// <summary>
        /// A true state (logged as "Lock") loads the controller's selected SID and user
        /// configuration and republishes the tiles; a false state schedules a reconnect.
        /// </summary>
        private void UnlockController_ConnectionChanged(bool state)
        {
            string stateString = state ? "Lock" : "Unlock";
            logger.Info($"UnlockController_ConnectionChanged {state} - ${stateString}");

            try
            {
                if (state)
                {
                    // If either lookup fails the controller is closed and the shown tiles stay as
                    // they were.
                    if (!unlockController.GetSIDSelected(out string selectedSid))
                    {
                        logger.Error($"Failed to GetSIDSelected");
                        unlockController.Close();
                        return;
                    }

                    if (!unlockController.GetIlutonUserConfiguare(out Dictionary<string, Dictionary<ulong, string>> ilutonUserConfiguration))
                    {
                        logger.Error($"Failed to get GetIlutonUserConfiguare");
                        unlockController.Close();

                        return;
                    }
                    // Filled aside and then handed over whole, as LogonUI may be reading the list.
                    var credentials = new List<IlutonCredential>();
                    foreach (var credential in IlutonCredentialsFromUserArray)
                    {
                        // Users missing from the controller's configuration get no tile from this
                        // provider.
                        if (!ilutonUserConfiguration.ContainsKey(credential.SID)) { continue; }
                        // Only the SID the controller marks as selected gets its stored tag
                        // preselected, and that credential becomes the unlock target.
                        if (credential.SID.Equals(selectedSid) && unlockController.GetTagIDSelected(credential.SID, out ulong tagId))
                        {
                            credential.SetIlutonTag(ilutonUserConfiguration[credential.SID], tagId);
                            selectedCredential = credential;
                        }else
                        {
                            credential.SetIlutonTag(ilutonUserConfiguration[credential.SID]);
                        }

                        credentials.Add(credential);
                    }
                    IlutonCredentials = credentials;

                    // CredentialsChanged makes LogonUI call GetCredentialCount and GetCredentialAt
                    // again.
                    if (_pcpe != null)
                    {
                        _pcpe?.CredentialsChanged(_upAdviseContext);
                        IlutonProvider.logger.Info("On Update Credential");
                    }
                    else
                    {
                        logger.Warn("_pcpe == null");
                    }
                }
                else
                {
                    if(unlockController != null && IsPowerOn)
                    {
                        // One-shot retry; if reopening fails and another disconnect is reported,
                        // the timer starts again, giving retries every 100 ms while disconnected
                        // and powered on.
                        connectTimer.Start();
                    }else
                    {
                        logger.Warn($"(unlockController != null) = {(unlockController != null)} && IsPowerOn = {IsPowerOn}");
                    }
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex.ToString());
            }
        }

        /// <summary>
        /// On success after an unlock signal the controller hears of the success; on success with a
        /// typed password for the selected user it receives the new password; on failure it hears
        /// of a wrong password.
        /// </summary>
        private void Credential_PasswordResult(IlutonCredential credential, bool result)
        {
            if (result)
            {               
                if (IsUnlockSignalReceived)
                {
                    unlockController.ReportUnlockSuccess(credential.SID);
                }
                else
                {
                    if (credential.SID.Equals(selectedCredential?.SID ?? ""))
                    {
                        unlockController.UpdatePassword(credential.SID, credential.Password);
                    }
                }
            }
            else
            {
                unlockController.ReportWrongPassword(credential.SID);
            }
        }


        /// <summary>
        /// Static so the nested credential class shares the same logger.
        /// </summary>
        public static IlutonLogger logger = IlutonLogger.GetLogger("IlutonProvider");
        /// <summary>
        /// Set to 1 by an unlock signal on a selected tile, so GetCredentialCount asks for
        /// auto-logon and GetCredentialAt skips scheduling Ready; reset to 0 by UnAdvise or a
        /// signal while the tile is deselected.
        /// </summary>
        int _pbAutoLogonWithDefault;
        /// <summary>
        /// Acts only with a selected credential that is not already being serialized, so a signal
        /// during GetSerialization is dropped.
        /// </summary>
        private void UnlockController_UnlockSignalReceived(string pass)
        {
           
            try
            {
                if (selectedCredential != null && !selectedCredential.IsBusy)
                {
                    IsUnlockSignalReceived = true;
                    selectedCredential.Password = pass;      
                    // A selected tile leads LogonUI through GetCredentialCount with auto-logon
                    // into GetSerialization; a deselected one keeps the password and tells the
                    // controller it is ready again.
                    if (selectedCredential.SelectedIluton)
                    {
                     
                        _pbAutoLogonWithDefault = 1;
                        _pcpe?.CredentialsChanged(_upAdviseContext);
                        logger.Info("Unlock Device at Received Signal");
                    }
                    else
                    {                  
                        _pbAutoLogonWithDefault = 0;
                        unlockController.Ready();


                    }
                }
            }
            catch(Exception ex)
            {
                logger.Error($"ex = {ex}");
            }
        }

        /// <summary>
        /// The first shown credential with a matching SID switches its tile to the password prompt;
        /// unknown SIDs and an empty list are ignored.
        /// </summary>
        private void UnlockController_RequestUpdatePassword(string sid)
        {
            if ((IlutonCredentials?.Count ?? 0) == 0) return;
            foreach (var credential in IlutonCredentials)
            {
                if (credential.SID.Equals(sid))
                {
                    credential.RequestUpdatePassword();
                    return;
                }
            }
        }

        /// <summary>
        /// Runs on a timer thread 100 ms after a disconnect and reopens the controller, whose next
        /// ConnectionChanged decides whether to retry.
        /// </summary>
        private void ConnectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            unlockController.Open();
            logger.Info("unlockController.Open()");
        }
    }
}
