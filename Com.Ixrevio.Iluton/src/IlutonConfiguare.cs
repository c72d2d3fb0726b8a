/*
 * Stores the program's settings in the local machine registry under SOFTWARE\ILUTon. It uses the
 * 64-bit view on 64-bit Windows, so 32-bit and 64-bit processes see the same keys. The root key
 * holds the lock and unlock parameters and the controller addresses. One GUID-named group holds a
 * subkey per tag, named by its id as 16 hex digits; another holds a subkey per user SID with the
 * password, the main and selected tag ids, and one DWORD per owned tag. Public members build these
 * paths and go through the private helpers at the end, each of which opens and closes its own key
 * and logs failures instead of throwing. The root and its two group keys are created only by
 * InitializeConfiguare, and writers that only open existing keys return false while they are
 * missing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Com.Ixrevio.Iluton
{
    public static class IlutonConfiguare
    {
        /// <summary>
        /// Shared by every method; failures are written here and turned into null, false or 0
        /// results rather than exceptions.
        /// </summary>
        static IlutonLogger logger = IlutonLogger.GetLogger("IlutonConfiguare");


        #region Iluton Tag Source

        /// <summary>
        /// Path relative to HKLM\SOFTWARE; it may use IlutonTag_Source_Name declared below because
        /// constants resolve regardless of declaration order. Each tag lives in a subkey named by
        /// its id formatted with {0:X16}, so id 255 becomes 00000000000000FF.
        /// </summary>
        private const string IlutonTag_Source = @"ILUTon\" + IlutonTag_Source_Name;
        private const string IlutonTag_Source_Name = "{BB280629-0704-4A1B-8E1C-9B6717E70434}";

        #region Iluton Tag
        /// <summary>
        /// These value names are used both in a tag's subkey and in a user's SID subkey, where Main
        /// and Selected hold 16-digit hex tag ids. Key and Address are binary and the rest are
        /// strings. Each name is a 38-character GUID, so it never matches the 16-character tag-id
        /// value names that the user methods select by length.
        /// </summary>
        private const string IlutonTag_Main = "{4AB2763A-FECC-4528-BDCF-D841EBB5FD4B}";
        private const string IlutonTag_Selected = "{9BFDF1EB-59AA-4D98-B04A-7D9436E30194}";
        private const string IlutonTag_Key = "{C08E97C7-1679-4EFC-8A2B-97C4D7F02591}";
        private const string IlutonTag_Address = "{B2FC76D0-192B-45EC-94BB-486F2971CC59}";
        private const string IlutonTag_Name = "{54CE670F-50F5-4637-87F7-8801FFC8B342}";
        private const string IlutonTag_Email = "{34D861EF-11A3-4489-A366-83D52811D638}";
        private const string IlutonTag_Note = "{1B37CD44-83C3-4261-A836-35C132A41CE9}";
        private const string IlutonTag_StartDate = "{E90E7054-6F5E-44A9-9E91-D760DA72BEAF}";
        private const string IlutonTag_EndDate = "{EB34C5CC-77B5-4322-B4F7-3D08E1621B52}";
        #endregion


        #region Iluton Parameter
        /// <summary>
        /// Value names read by GetJudgmentParameter directly under the root key. The A, B and C
        /// boundary parameters are 8-byte doubles from BitConverter, while the delays, buffer
        /// counts and lock time are DWORDs. InitializeConfiguare writes their defaults, and
        /// SetUnlockDistance rewrites both C parameters.
        /// </summary>
        public const string UnlockBoundaryParameterA = "{00A0BD34-B523-4446-9664-11803799D5FB}";
        public const string UnlockBoundaryParameterB = "{86BE6110-B7FD-40AE-BA3A-1347864D7EB7}";
        public const string UnlockBoundaryParameterC = "{D86F074D-484A-43AF-BC3C-FA4CAD20C1DD}";

        public const string LockBoundaryParameterA = "{929E4BA4-CF3A-476A-9D57-01D201EC3364}";
        public const string LockBoundaryParameterB = "{476BE744-4A05-4588-81E8-DA13BD7F8D04}";
        public const string LockBoundaryParameterC = "{EB0177C7-5546-4033-8EDE-1DC67EB129D8}";

        public const string LockCounterDelay = "{9673ED23-8565-4723-9569-5D43188C7DBC}";
        public const string UnlockCounterDelay = "{A3C2609E-38C8-4E85-ABDD-56EEB99BD9A7}";
        public const string LockRecordBufferCount = "{A41C40B8-40DA-40A6-BEF2-3C0C25296140}";
        public const string UnlockRecordBufferCount = "{049A1FE1-768B-418A-9D59-461D45362291}";

        public const string LockTimeSetting = "{9661E6DF-115C-2B86-F1BE-098F439465A0}";
        #endregion


        #region Iluton Tag Readable
        /// <summary>
        /// Get IlutonTag
        /// </summary>
        public static bool GetIlutonTag(Int64 id, out IlutonTagLicense tag)
        {
            // Assigned before the try so the out parameter is set on every path; on failure the
            // caller may get a partly filled object together with false.
            tag = new IlutonTagLicense();
            try
            {
                // A missing tag subkey returns false before any value is read.
                if (!ContainSubKey(IlutonTag_Source, string.Format("{0:X16}", id)))
                    return false;
                string source = string.Format(@"{0}\{1:X16}", IlutonTag_Source, id);
                tag.TagID = id;
                tag.Key = GetValue(source, IlutonTag_Key) as byte[];
                tag.Address = GetValue(source, IlutonTag_Address) as byte[];
                tag.Name = GetValue(source, IlutonTag_Name) as string;
                tag.Email = GetValue(source, IlutonTag_Email) as string;
                tag.Note = GetValue(source, IlutonTag_Note) as string;
                // SetIlutonTagConfiguare writes the dates with DateTime.ToString in the current
                // culture, and they are parsed back the same way here. A missing or unparsable
                // value throws, and the method then returns false.
                tag.StartDate = DateTime.Parse(GetValue(source, IlutonTag_StartDate) as string);
                tag.EndDate = DateTime.Parse(GetValue(source, IlutonTag_EndDate) as string);
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return false;
            }
        }

        public static Dictionary<string, object> GetJudgmentParameter()
        {
            Dictionary<string, object> values = new Dictionary<string, object>();
            values.Add(UnlockBoundaryParameterA, GetValue(Iluton_Source, UnlockBoundaryParameterA));
            values.Add(UnlockBoundaryParameterB, GetValue(Iluton_Source, UnlockBoundaryParameterB));
            values.Add(UnlockBoundaryParameterC, GetValue(Iluton_Source, UnlockBoundaryParameterC));
            values.Add(LockBoundaryParameterA, GetValue(Iluton_Source, LockBoundaryParameterA));
            values.Add(LockBoundaryParameterB, GetValue(Iluton_Source, LockBoundaryParameterB));
            values.Add(LockBoundaryParameterC, GetValue(Iluton_Source, LockBoundaryParameterC));
            values.Add(LockCounterDelay, GetValue(Iluton_Source, LockCounterDelay));
            values.Add(UnlockCounterDelay, GetValue(Iluton_Source, UnlockCounterDelay));
            values.Add(LockRecordBufferCount, GetValue(Iluton_Source, LockRecordBufferCount));
            values.Add(UnlockRecordBufferCount, GetValue(Iluton_Source, UnlockRecordBufferCount));
            values.Add(LockTimeSetting, GetValue(Iluton_Source, LockTimeSetting));

            return values;
        }

        /// <summary>
        /// Get Lock Time Setting
        /// </summary>
        public static int GetLockTimeSetting()
        {
            try
            {
                if (!ContainSubKey("", Iluton_Source))
                {
                    // Falls back to 5 when the root key or the stored value is missing or cannot be
                    // read, which matches the default written by InitializeConfiguare.
                    return 5;
                }
                // The value is written as a DWORD, so GetValue returns an Int32 and
                // Convert.ToInt32 passes it through. A null result means the root exists but the
                // setting was never written.
                var lockTime = GetValue(Iluton_Source, LockTimeSetting);
                return lockTime == null ? 5 : Convert.ToInt32(lockTime);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return 5;
            }
        }
        #endregion

        #region  Iluton Tag Save

        /// <summary>
        /// Set Lock Time Setting
        /// </summary>
        public static bool SetLockTimeSetting(int value)
        {
            try
            {
                // Nothing is created here: without the root key the call returns false before any
                // write is attempted.
                if (!ContainSubKey("", Iluton_Source))
                {
                    return false;
                }
                return SetValue(Iluton_Source, LockTimeSetting, value, RegistryValueKind.DWord);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Clear source
        /// </summary>
        public static void ClearRegistryKey()
        {
            // DeleteSubKey removes the whole tree, so all tags, users, passwords and parameters go
            // with the root.
            if (ContainSubKey("", Iluton_Source))
                DeleteSubKey("", Iluton_Source);
        }
        /// <summary>
        /// Rebuilds the store from nothing. The clear comes first so stale tags and users are
        /// dropped; then the root and its two group keys are created, and then every parameter gets
        /// its default. CreateSubKey already returns true for an existing key, so the ContainSubKey
        /// checks only skip a redundant call.
        /// </summary>
        public static void InitializeConfiguare()
        {
            ClearRegistryKey();
            CreateSubKey("", Iluton_Source);
            if (!ContainSubKey(Iluton_Source, IlutonTag_Source_Name))
                CreateSubKey(Iluton_Source, IlutonTag_Source_Name);
            if (!ContainSubKey(Iluton_Source, IlutonUser_Source_Name))
                CreateSubKey(Iluton_Source, IlutonUser_Source_Name);

            // An unlock C of -55 and a lock C of -65 are what SetUnlockDistance writes for a
            // distance of 5: 2*(10-5)-65 = -55 and 2*(10-5)-75 = -65.
            SetValue(Iluton_Source, UnlockBoundaryParameterA, BitConverter.GetBytes(0.300), RegistryValueKind.Binary);
            SetValue(Iluton_Source, UnlockBoundaryParameterB, BitConverter.GetBytes(-2.000), RegistryValueKind.Binary);
            SetValue(Iluton_Source, UnlockBoundaryParameterC, BitConverter.GetBytes(-55.0), RegistryValueKind.Binary);

            SetValue(Iluton_Source, LockBoundaryParameterA, BitConverter.GetBytes(-0.300), RegistryValueKind.Binary);
            SetValue(Iluton_Source, LockBoundaryParameterB, BitConverter.GetBytes(2.0), RegistryValueKind.Binary);
            SetValue(Iluton_Source, LockBoundaryParameterC, BitConverter.GetBytes(-65.0), RegistryValueKind.Binary);

            // Stored as DWORDs, so GetValue later returns them as Int32 values.
            SetValue(Iluton_Source, LockCounterDelay, 3, RegistryValueKind.DWord);
            SetValue(Iluton_Source, UnlockCounterDelay, 0, RegistryValueKind.DWord);
            SetValue(Iluton_Source, LockRecordBufferCount, 6, RegistryValueKind.DWord);
            SetValue(Iluton_Source, UnlockRecordBufferCount, 4, RegistryValueKind.DWord);
            SetValue(Iluton_Source, LockTimeSetting, 5, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Maps a distance from 0 to 10 onto both C parameters with a slope of -2, keeping the lock
        /// value exactly 10 below the unlock value. For distance 3, unlock C = 2*(10-3)-65 = -51
        /// and lock C = 14-75 = -61. Distance 0 gives -45 and -55, and distance 10 gives -65 and
        /// -75. Out-of-range input, NaN included, writes nothing and returns false.
        /// </summary>
        public static bool SetUnlockDistance(double distance)
        {
            if (distance >= 0 && distance <= 10)
            {
                // Because of the &&, a failed unlock write skips the lock write. A failed lock
                // write still leaves the new unlock value in place.
                return SetValue(Iluton_Source, UnlockBoundaryParameterC, BitConverter.GetBytes(2 * (10 - distance) - 65), RegistryValueKind.Binary)
                && SetValue(Iluton_Source, LockBoundaryParameterC, BitConverter.GetBytes(2 * (10 - distance) - 75), RegistryValueKind.Binary);
            }
            return false;
        }

        /// <summary>
        /// Subkey names under the user group that do not match RegexContanst.SID are dropped. A
        /// missing group key gives null from GetListSub, which becomes an empty list here.
        /// </summary>
        public static List<string> GetListSIDConfig()
        {
            List<string> sids = GetListSub(IlutonUser_Source);
            if (sids == null || sids.Count == 0) return new List<string>();
            return sids.Where(s => RegexContanst.SID.IsMatch(s)).ToList();
        }

        /// <summary>
        /// Returns null when the SID has no subkey, and otherwise a list that may be empty. Tag ids
        /// come from the SID's 16-character value names parsed as hex, which excludes the
        /// GUID-named values. Ids for which GetIlutonTag returns false are skipped. Int64 parsing
        /// accepts all 16 digits: FFFFFFFFFFFFFFFF becomes -1, which {0:X16} formats back to the
        /// same text.
        /// </summary>
        public static List<IlutonTagLicense> GetIlutonTagConfiguare(string sid)
        {
            if (!ContainSubKey(IlutonUser_Source, sid))
                return null;
            IEnumerable<Int64> ids = GetListValues(IlutonUser_Source + @"\" + sid).Where(s => s.Length == 16).Select(id => Convert.ToInt64(id, 16));
            List<IlutonTagLicense> tags = new List<IlutonTagLicense>();
            foreach (var id in ids)
            {
                IlutonTagLicense tag;
                if (GetIlutonTag(id, out tag))
                {
                    tags.Add(tag);
                }
            }
            return tags;
        }

        /// <summary>
        /// Maps each SID to its tag ids and names. A user with no stored password, or an empty one,
        /// still gets an entry, mapped to an empty dictionary. Tags without a name are left out.
        /// Ids are parsed as UInt64 here rather than Int64, but the same 16 hex digits give the
        /// same tag path.
        /// </summary>
        public static Dictionary<string, Dictionary<UInt64, string>> GetIlutonUserConfiguare()
        {
            Dictionary<string, Dictionary<UInt64, string>> keyValuePairs = new Dictionary<string, Dictionary<UInt64, string>>();
            List<string> sids = GetListSIDConfig();
            if ((sids?.Count ?? 0) == 0) return keyValuePairs;
            foreach (var sid in sids)
            {
                // GetListSIDConfig has just listed these names, so this branch is reached only if
                // the subkey cannot be opened when checked again.
                if (!ContainSubKey(IlutonUser_Source, sid))
                {
                    logger.Error("IlutonUser_Source " + sid);
                }
                else
                {
                    var listName = GetListValues(IlutonUser_Source + @"\" + sid);
                    var ids = listName.Where(s => s.Length == 16).Select(id => Convert.ToUInt64(id, 16));
                    Dictionary<ulong, string> idNames = new Dictionary<ulong, string>();
                    // GetPassword returns null for an unknown SID, and SetPasswordUser stores an
                    // empty array for an empty password; both count as having no password here.
                    if ((GetPassword(sid)?.Length ?? 0) != 0)
                        foreach (var id in ids)
                        {
                            logger.Info("id = " + id.ToString());
                            // The name is read from the shared tag subkey, not from the user's
                            // key. {1:X16} rebuilds the same 16-digit path that the value name
                            // came from.
                            string name = GetValue(string.Format(@"{0}\{1:X16}", IlutonTag_Source, id), IlutonTag_Name) as string;
                            if (string.IsNullOrEmpty(name))
                            {
                                continue;
                            }
                            logger.Info("name = " + name);
                            idNames.Add(id, name);
                        }
                    keyValuePairs.Add(sid, idNames);
                }
            }
            return keyValuePairs;
        }

        /// <summary>
        /// Returns 0 for an empty or unknown SID, and also when the selected value is missing,
        /// since Convert.ToInt64 of a null string in base 16 gives 0. Text that is not hex throws
        /// and is logged. A result of 0 therefore means no selection, which the SIDSelected getter
        /// tests for.
        /// </summary>
        public static Int64 GetTagIDSelected(string sid)
        {
            try
            {
                if (string.IsNullOrEmpty(sid)
                    || !ContainSubKey(IlutonUser_Source, sid))
                    return 0;
                return Convert.ToInt64(GetValue(IlutonUser_Source + @"\" + sid, IlutonTag_Selected) as string, 16);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return 0;
            }
        }
        /// <summary>
        /// Same lookup as GetTagIDSelected, but for the main tag and read as unsigned.
        /// </summary>
        public static UInt64 GetTagIDMain(string sid)
        {
            try
            {
                if (string.IsNullOrEmpty(sid)
                    || !ContainSubKey(IlutonUser_Source, sid))
                    return 0;
                return Convert.ToUInt64(GetValue(IlutonUser_Source + @"\" + sid, IlutonTag_Main) as string, 16);
            }
            catch (Exception e)
            {
                logger.Error(e.ToString());
                return 0;
            }
        }

        /// <summary>
        /// Returns the bytes exactly as SetPasswordUser stored them, or null when the SID or value
        /// is absent; nothing is decrypted here.
        /// </summary>
        public static byte[] GetPassword(string sid)
        {
            if (string.IsNullOrEmpty(sid)
                || !ContainSubKey(IlutonUser_Source, sid))
                return null;
            return GetValue(IlutonUser_Source + @"\" + sid, PasswordKey) as byte[];
        }

        /// <summary>
        /// The logon state is kept per tag: the SID key holds a DWORD named by each tag id, and
        /// this reads the one named by the main tag id. An empty or unknown SID, or an empty main
        /// id, gives 0.
        /// </summary>
        public static byte GetLogonState(string sid)
        {
            if (string.IsNullOrEmpty(sid)
                || !ContainSubKey(IlutonUser_Source, sid))
                return 0; 
            var mainTag = GetValue(IlutonUser_Source + @"\" + sid, IlutonTag_Main) as string;
            {

                if (mainTag!="")
                {
                    return Convert.ToByte(GetValue(IlutonUser_Source + @"\" + sid, mainTag));
                }
                else
                    return 0;
               
            }
        }
        /// <summary>
        /// Writes the same state to every tag-id value of the SID, widened to a DWORD, so
        /// GetLogonState reads it back through whichever tag is main. Returns false for a malformed
        /// or unknown SID or one with no tags. Failures of individual writes do not change the
        /// result.
        /// </summary>
        public static bool SetLogonState(string sid, byte state)
        {
            if (!RegexContanst.SID.IsMatch(sid))
                return false;
            if (!ContainSubKey(IlutonUser_Source, sid))
                return false;
            List<string> ids = GetListValues(IlutonUser_Source + @"\" + sid);
            var tagIds = ids.Where(s => s.Length == 16);
            if (tagIds.Count() == 0) return false;
            foreach (var tagId in tagIds)
            {
                SetValue(IlutonUser_Source + @"\" + sid, tagId, state, RegistryValueKind.DWord);
            }
            return true;
        }
        /// <summary>
        /// Replaces a user's tag list. It removes every 16-character value name from the SID key,
        /// then writes each tag's data into its shared tag subkey and adds a tag-id value with
        /// logon state 0. Tag subkeys are not deleted, so other SIDs that list them still find
        /// their data. The first tag in the list becomes both main and selected, even if its subkey
        /// could not be created.
        /// </summary>
        public static bool SetIlutonTagConfiguare(string sid, List<IlutonTagLicense> listTag)
        {
            if (!RegexContanst.SID.IsMatch(sid) || listTag == null || listTag.Count == 0)
                return false;
            // The SID key is created on demand; because of the &&, creation is attempted only when
            // the key is absent.
            if (!ContainSubKey(IlutonUser_Source, sid) && !CreateSubKey(IlutonUser_Source, sid))
                return false;
            string source = IlutonUser_Source + @"\" + sid;
            // The user's tags are the values named by a 16-digit tag id.
            List<string> oldTags = GetListValues(source).Where(s => s.Length == 16).ToList();
            foreach (var oldTag in oldTags)
            {
                DeleteValue(source, oldTag);
            }
            foreach (var tag in listTag)
            {
                // A tag whose subkey neither exists nor can be created is skipped entirely,
                // including its tag-id value for this user.
                if (!ContainSubKey(IlutonTag_Source, string.Format("{0:X16}", tag.TagID)) && !CreateSubKey(IlutonTag_Source, string.Format("{0:X16}", tag.TagID)))
                    continue;
                string tagSource = string.Format(@"{0}\{1:X16}", IlutonTag_Source, tag.TagID);
                SetValue(tagSource, IlutonTag_Key, tag.Key, RegistryValueKind.Binary);
                SetValue(tagSource, IlutonTag_Address, tag.Address, RegistryValueKind.Binary);
                SetValue(tagSource, IlutonTag_Name, tag.Name, RegistryValueKind.String);
                SetValue(tagSource, IlutonTag_Email, tag.Email, RegistryValueKind.String);
                // A null Note is stored as an empty string; the other fields are written as given.
                SetValue(tagSource, IlutonTag_Note, tag?.Note ?? "", RegistryValueKind.String);
                SetValue(tagSource, IlutonTag_StartDate, tag.StartDate.ToString(), RegistryValueKind.String);
                SetValue(tagSource, IlutonTag_EndDate, tag.EndDate.ToString(), RegistryValueKind.String);
               // This DWORD named by the tag id is what GetLogonState, SetLogonState and the id
               // listings read.
               SetValue(source, string.Format("{0:X16}", tag.TagID), 0, RegistryValueKind.DWord);

            }
            SetValue(source, IlutonTag_Main, string.Format("{0:X16}", listTag[0].TagID), RegistryValueKind.String);
            SetValue(source, IlutonTag_Selected, string.Format("{0:X16}", listTag[0].TagID), RegistryValueKind.String);
            return true;
        }
        /// <summary>
        /// Same as the other overload, except each tag-id value starts at the given state instead
        /// of 0.
        /// </summary>
        public static bool SetIlutonTagConfiguare(string sid, List<IlutonTagLicense> listTag, byte state)
        {
            if (!RegexContanst.SID.IsMatch(sid) || listTag == null || listTag.Count == 0)
                return false;
            if (!ContainSubKey(IlutonUser_Source, sid) && !CreateSubKey(IlutonUser_Source, sid))
                return false;
            string source = IlutonUser_Source + @"\" + sid;
            // The user's tags are the values named by a 16-digit tag id.
            List<string> oldTags = GetListValues(source).Where(s => s.Length == 16).ToList();
            foreach (var oldTag in oldTags)
            {
                DeleteValue(source, oldTag);
            }
            foreach (var tag in listTag)
            {
                if (!ContainSubKey(IlutonTag_Source, string.Format("{0:X16}", tag.TagID)) && !CreateSubKey(IlutonTag_Source, string.Format("{0:X16}", tag.TagID)))
                    continue;
                string tagSource = string.Format(@"{0}\{1:X16}", IlutonTag_Source, tag.TagID);
                SetValue(tagSource, IlutonTag_Key, tag.Key, RegistryValueKind.Binary);
                SetValue(tagSource, IlutonTag_Address, tag.Address, RegistryValueKind.Binary);
                SetValue(tagSource, IlutonTag_Name, tag.Name, RegistryValueKind.String);
                SetValue(tagSource, IlutonTag_Email, tag.Email, RegistryValueKind.String);
                SetValue(tagSource, IlutonTag_Note, tag?.Note ?? "", RegistryValueKind.String);
                SetValue(tagSource, IlutonTag_StartDate, tag.StartDate.ToString(), RegistryValueKind.String);
                SetValue(tagSource, IlutonTag_EndDate, tag.EndDate.ToString(), RegistryValueKind.String);
                SetValue(source, string.Format("{0:X16}", tag.TagID), state, RegistryValueKind.DWord);

            }
            SetValue(source, IlutonTag_Main, string.Format("{0:X16}", listTag[0].TagID), RegistryValueKind.String);
            SetValue(source, IlutonTag_Selected, string.Format("{0:X16}", listTag[0].TagID), RegistryValueKind.String);
            return true;
        }

        /// <summary>
        /// Requires a well-formed, existing SID and an existing tag subkey; the id is not checked
        /// against the SID's own tag list. It also makes this SID current through the SIDSelected
        /// setter, and the getter then reports it because the selected id points at an existing tag
        /// key.
        /// </summary>
        public static bool SetTagSelected(string sid, UInt64 id)
        {
            if (!RegexContanst.SID.IsMatch(sid))
                return false;
            if (!ContainSubKey(IlutonUser_Source, sid))
                return false;
            if (!ContainSubKey(IlutonTag_Source, string.Format("{0:X16}", id)))
                return false;
            SIDSelected = sid;
            SetValue(IlutonUser_Source + @"\" + sid, IlutonTag_Selected, string.Format("{0:X16}", id), RegistryValueKind.String);
            return true;
        }
        /// <summary>
        /// The user key is created when missing, and SetValue's result shows whether it could be
        /// opened. A null or empty password is stored as a zero-length binary value, which
        /// GetIlutonUserConfiguare treats as no password.
        /// </summary>
        public static bool SetPasswordUser(string sid, string password)
        {
            if (!ContainSubKey(IlutonUser_Source, sid))
                CreateSubKey(IlutonUser_Source, sid);
            byte[] encrypted = new byte[0];
            if (!string.IsNullOrEmpty(password))
            {
                encrypted = Encryptor.EncryptStringToBytes_Aes(password);
            }
            return SetValue(IlutonUser_Source + @"\" + sid, PasswordKey, encrypted, RegistryValueKind.Binary);
        }
        public static bool DeleteUserConfiguare(string sid)
        {
            if (string.IsNullOrEmpty(sid) )
                return false;
            // The setter ignores empty values, so the stored selection is cleared here.
            if (sid.Equals(SIDSelected))
                 SetValue(IlutonUser_Source, SIDSelectedKey, "", RegistryValueKind.String);
            // The selection is cleared before the existence check, so it is cleared even when the
            // user key is already gone. DeleteSubKey then removes the SID key with its password
            // and tag-id values but leaves the shared tag subkeys.
            if(!ContainSubKey(IlutonUser_Source, sid ))
                return false;
            return DeleteSubKey(IlutonUser_Source, sid);
        }
        #endregion


        #endregion

        #region Iluton User Source
        /// <summary>
        /// Path relative to HKLM\SOFTWARE of the group that holds one subkey per user SID.
        /// </summary>
        private const string IlutonUser_Source = @"ILUTon\" + IlutonUser_Source_Name;
        private const string IlutonUser_Source_Name = "{DAA1238E-3A86-4A7A-977A-5CF9C1928CA4}";

        /// <summary>
        /// PasswordKey names a value inside a SID subkey; SIDSelectedKey names a value in the user
        /// group key itself.
        /// </summary>
        private const string PasswordKey = "{7D8DB52A-1E74-498F-B759-4F58F83CF1D2}";
        private const string SIDSelectedKey = "{D03E7055-2362-4C21-BCE9-E3C42642EACC}";

        /// <summary>
        /// Returned by SIDSelected whenever no valid selection is stored.
        /// </summary>
        public const string SIDDefault = "S-1-5-21-0-0-0-0000";

        /// <summary>
        /// The getter validates the stored SID on every read. The SID subkey must exist, its
        /// selected tag id must be nonzero, and that tag's subkey must exist; otherwise SIDDefault
        /// is returned. The setter writes nothing for values that are empty, not SIDs, or without a
        /// subkey.
        /// </summary>
        public static string SIDSelected
        {
            get
            {
                string sid = GetValue(IlutonUser_Source, SIDSelectedKey) as string;
                if (string.IsNullOrEmpty(sid) || !ContainSubKey(IlutonUser_Source, sid)) return SIDDefault;

                var idSelected = GetTagIDSelected(sid);
                if (idSelected == 0 || !ContainSubKey(IlutonTag_Source, string.Format("{0:X16}", idSelected)))
                    return SIDDefault;

                return sid;
            }
            set
            {
                if (string.IsNullOrEmpty(value) || !RegexContanst.SID.IsMatch(value)
                    || !(ContainSubKey(IlutonUser_Source, value))) return;
                SetValue(IlutonUser_Source, SIDSelectedKey, value, RegistryValueKind.String);
            }
        }
        #endregion



        #region Iluton Source
        /// <summary>
        /// Root key under HKLM\SOFTWARE; it holds the parameters and controller addresses directly.
        /// </summary>
        private const string Iluton_Source = @"ILUTon";

        private const string LockControllerAddress_Key = "{FBD53EF2-4958-45D4-9F98-C36FCEFC60D0}";
        private const string UnlockControllerAddress_Key = "{714DE737-180A-4549-872D-65665F4E69A7}";

        /// <summary>
        /// Returns null when the value or root key is missing. Assigning null is ignored and does
        /// not delete the stored value.
        /// </summary>
        public static string LockControllerAddress
        {
            get
            {
                return GetValue(Iluton_Source, LockControllerAddress_Key) as string;
            }
            set
            {
                if (value != null) SetValue(Iluton_Source, LockControllerAddress_Key, value, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// Follows the same storage rules as LockControllerAddress, under its own value name.
        /// </summary>
        public static string UnlockControllerAddress
        {
            get
            {
                return GetValue(Iluton_Source, UnlockControllerAddress_Key) as string;
            }
            set
            {
                if (value != null) SetValue(Iluton_Source, UnlockControllerAddress_Key, value, RegistryValueKind.String);
            }
        }

        #endregion
        #region util
        /// <summary>
        /// Lay 1 gia tri tai HKEY_LOCAL_MACHINE/SOFTWARE/source/key
        /// </summary>
        private static object GetValue(string source, string name)
        {
            // Every helper opens HKLM in the 64-bit view on a 64-bit OS and the 32-bit view
            // otherwise, so a 32-bit process is not redirected to WOW6432Node. Source is appended
            // to SOFTWARE\, so an empty source addresses SOFTWARE itself. A missing key, a missing
            // value and an error all give null.
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                RegistryKey rKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\" + source);
                if (rKey == null)
                {
                    logger.Error("Failed to open source = " + source);
                    return null;
                }
                var vl = rKey.GetValue(name);
                rKey.Close();
                return vl;
            }
            catch (Exception e)
            {
                logger.Error($" Source = {source}, Name = {name}\r\n{e.ToString()}");
                return null;
            }
        }
        /// <summary>
        /// Cap nhat 1 gia tri tai HKEY_LOCAL_MACHINE/SOFTWARE/source/key
        /// </summary>
        private static bool SetValue(string source, string name, object value, RegistryValueKind kind)
        {
            // Opens the key writable but never creates it, so a missing source gives false.
            // RegistryKey.SetValue throws when the value does not fit the given kind, or when
            // write access to HKLM is denied; both end as a logged false.
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                RegistryKey rKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\" + source, true);
                if (rKey == null)
                {
                    logger.Error("Failed to open source = " + source);
                    return false;
                }
                rKey.SetValue(name, value, kind);
                rKey.Close();
                return true;
            }
            catch (Exception e)
            {
                logger.Error($" Source = {source}, Name = {name}\r\n{e.ToString()}");
                return false;
            }
        }
        /// <summary>
        ///  Tao the con moi tai  HKEY_LOCAL_MACHINE/SOFTWARE/source
        /// </summary>
        private static bool CreateSubKey(string source, string key)
        {
            // Returns true at once for an existing key, so callers can use it without checking
            // first. The key is created one level under source only, and the returned handle is
            // closed immediately.
            try
            {
                if (ContainSubKey(source, key)) return true;
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                RegistryKey rKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\" + source, true);
                if (rKey == null)
                {
                    logger.Error("Failed to open source = " + source);
                    return false;
                }
                rKey.CreateSubKey(key)?.Close();
                rKey.Close();
                return true;
            }
            catch (Exception e)
            {
                logger.Error($" Source = {source}, Key = {key}\r\n{e.ToString()}");
                return false;
            }
        }
        /// <summary>
        /// Delete key tai HKEY_LOCAL_MACHINE/SOFTWARE/source
        /// </summary>
        private static bool DeleteSubKey(string source, string key)
        {
            // DeleteSubKeyTree removes the key with all its subkeys and values. A missing key
            // throws, which is logged and returns false.
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                RegistryKey rKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\" + source, true);
                if (rKey == null)
                {
                    logger.Error("Failed to open source = " + source);
                    return false;
                }
                rKey.DeleteSubKeyTree(key);
                rKey.Close();
                return true;
            }
            catch (Exception e)
            {
                logger.Error($" Source = {source}, Key = {key}\r\n{e.ToString()}");
                return false;
            }
        }

        /// <summary>
        /// Delete valuename tai HKEY_LOCAL_MACHINE/SOFTWARE/source
        /// </summary>
        private static bool DeleteValue(string source, string valueName)
        {
            // RegistryKey.DeleteValue throws for an absent value, which ends as a logged false.
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                RegistryKey rKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\" + source, true);
                if (rKey == null)
                {
                    logger.Error("Failed to open source = " + source);
                    return false;
                }
                rKey.DeleteValue(valueName);
                rKey.Close();
                return true;
            }
            catch (Exception e)
            {
                logger.Error($" Source = {source}, Name = {valueName}\r\n{e.ToString()}");
                return false;
            }
        }
        /// <summary>
        /// Kiem tra source co chua key
        /// </summary>
        private static bool ContainSubKey(string source, string key)
        {
            // Opened read-only. The check fetches every subkey name, so its cost grows with the
            // number of tags or users.
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                RegistryKey rKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\" + source);
                if (rKey == null)
                {
                    logger.Error("Failed to open source = " + source);
                    return false;
                }
                // Registry names are case-insensitive, so the lookup is too. This method returns
                // false both when the name is absent and when the parent key cannot be opened.
                bool contain = new List<string>(rKey.GetSubKeyNames()).Contains(key, StringComparer.OrdinalIgnoreCase);
                rKey.Close();
                return contain;
            }
            catch (Exception e)
            {
                logger.Error($" Source = {source}, Key = {key}\r\n{e.ToString()}");
                return false;
            }
        }

        /// <summary>
        /// Returns null when the source key cannot be opened, but an empty list when reading fails
        /// after that, so callers check for both.
        /// </summary>
        private static List<string> GetListSub(string source)
        {
            List<string> list = new List<string>();
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                RegistryKey rKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\" + source);
                if (rKey == null)
                {
                    logger.Error("Failed to open source = " + source);
                    return null;
                }
                list = new List<string>(rKey.GetSubKeyNames());
                rKey.Close();
            }
            catch (Exception e)
            {
                logger.Error($" Source = {source}\r\n{e.ToString()}");
            }
            return list;
        }

        /// <summary>
        /// Lists value names rather than subkeys, with the same null versus empty-list results as
        /// GetListSub. The user methods use it to find tag ids among a SID key's values.
        /// </summary>
        private static List<string> GetListValues(string source)
        {
            List<string> list = new List<string>();
            try
            {
                RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                RegistryKey rKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\" + source);
                if (rKey == null)
                {
                    logger.Error("Failed to open source = " + source);
                    return null;
                }
                list = new List<string>(rKey.GetValueNames());
                rKey.Close();
            }
            catch (Exception e)
            {
                logger.Error($" Source = {source}\r\n{e.ToString()}");
            }
            return list;
        }
        #endregion
    }
}
