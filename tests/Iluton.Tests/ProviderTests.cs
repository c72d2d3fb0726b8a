/*
 * Exercises IlutonProvider and its credentials through the Windows credential provider COM
 * interfaces. The tests call them directly, with fake user-array and field-event objects in place
 * of LogonUI. The Credential helper follows the real order of calls, usage scenario and then user
 * array, and then injects the card list by reflection, because the unlock pipe never connects
 * here. Every test except the descriptor test ends with UnAdvise on its provider.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Com.Ixrevio.Iluton;
using CredProvider.NET.Interop2;
using Xunit;

namespace Iluton.Tests
{
    public class ProviderTests
    {
        /// <summary>
        /// One fake local user that acts as both the array and its only member. GetAt returns
        /// itself for any index, and GetStringValue gives the same name for any property key.
        /// </summary>
        private class Users : ICredentialProviderUserArray, ICredentialProviderUser
        {
            public int GetCount(out uint userCount) { userCount = 1; return 0; }
            public int GetAt(uint userIndex, out ICredentialProviderUser user) { user = this; return 0; }
            public int GetSid(out string sid) { sid = "S-1-5-21-1111-2222-3333-1001"; return 0; }
            public int GetProviderID(out Guid providerID) { providerID = CredentialProviderConstant.Identity_LocalUserProvider; return 0; }
            public int GetStringValue(ref _tagpropertykey key, out string stringValue) { stringValue = @"PC\tester"; return 0; }
        }

        private class FieldEvents : ICredentialProviderCredentialEvents2
        {
            /// <summary>
            /// Records each field change as "fieldId:value", in call order, so a test can compare
            /// the whole sequence.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs) { Calls.Add(dwFieldID + ":" + cpfs); return 0; }
            public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz) { Calls.Add(dwFieldID + ":" + psz); return 0; }
            public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem) { Calls.Add(dwFieldID + ":" + dwSelectedItem); return 0; }
            public int BeginFieldUpdates() { return 0; }
            public int EndFieldUpdates() { return 0; }
        }

        // The credential SetUserArray built for the test's user, given the cards as the controller's configuration gives them.
        private static ICredentialProviderCredential2 Credential(IlutonProvider provider, Dictionary<ulong, string> cards, ulong selected)
        {
            provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, 0);
            provider.SetUserArray(new Users());
            // After SetUserArray, the private list already holds a credential at index 0, even
            // though GetCredentialCount reports 0 in the no-controller test below.
            var list = (IList)typeof(IlutonProvider).GetField("IlutonCredentialsFromUserArray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(provider);
            var credential = list[0];
            // SetIlutonTag takes the card ids with their names and the selected id, which the
            // controller's configuration would otherwise supply.
            credential.GetType().GetMethod("SetIlutonTag").Invoke(credential, new object[] { cards, selected });
            return (ICredentialProviderCredential2)credential;
        }

        [Fact]
        public void TileHasImageHeaderAndCardCombobox()
        {
            var provider = new IlutonProvider();
            Assert.Equal(HRESULT._S_OK, provider.GetFieldDescriptorCount(out uint count));
            Assert.Equal(3u, count);
            // The slot holds one pointer. GetFieldDescriptorAt writes the address of a descriptor
            // into it, which ReadIntPtr fetches and PtrToStructure copies.
            IntPtr slot = Marshal.AllocHGlobal(IntPtr.Size);
            var types = new _CREDENTIAL_PROVIDER_FIELD_TYPE[count];
            for (uint i = 0; i < count; i++)
            {
                Assert.Equal(HRESULT._S_OK, provider.GetFieldDescriptorAt(i, slot));
                var descriptor = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(Marshal.ReadIntPtr(slot));
                // Field ids match their indexes 0 to 2.
                Assert.Equal(i, descriptor.dwFieldID);
                types[i] = descriptor.cpft;
            }
            // An index equal to the count is out of range.
            Assert.Equal(HRESULT._E_INVALIDARG, provider.GetFieldDescriptorAt(count, slot));
            Marshal.FreeHGlobal(slot);
            // The fields are the image (0), the header text (1) and the card combobox (2), which
            // is why later tests use fields 1 and 2.
            Assert.Equal(new[] { _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_TILE_IMAGE, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_LARGE_TEXT, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX }, types);
        }

        [Theory]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON, HRESULT._S_OK)]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, HRESULT._S_OK)]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD, HRESULT._E_NOTIMPL)]
        [InlineData(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI, HRESULT._E_NOTIMPL)]
        [InlineData((_CREDENTIAL_PROVIDER_USAGE_SCENARIO)42, HRESULT._E_INVALIDARG)]
        public void UsageScenarios(_CREDENTIAL_PROVIDER_USAGE_SCENARIO scenario, int expected)
        {
            var provider = new IlutonProvider();
            Assert.Equal(expected, provider.SetUsageScenario(scenario, 0));
            // Only the scenarios served open the unlock controller.
            Assert.Equal(expected == HRESULT._S_OK, typeof(IlutonProvider).GetField("unlockController", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(provider) != null);
            // After a refused scenario, SetUserArray is refused as well.
            Assert.Equal(expected == HRESULT._S_OK ? HRESULT._S_OK : HRESULT._E_INVALIDARG, provider.SetUserArray(new Users()));
            provider.UnAdvise();
        }

        [Fact]
        public void WithoutTheControllerThereAreNoCredentials()
        {
            // The unlock pipe does not connect here, so the user's configuration never arrives.
            var provider = new IlutonProvider();
            provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, 0);
            Assert.Equal(HRESULT._S_OK, provider.SetUserArray(new Users()));
            // A null array is refused, but the user array set just before is not lost by that.
            Assert.Equal(HRESULT._E_INVALIDARG, provider.SetUserArray(null));
            Assert.Equal(HRESULT._S_OK, provider.GetCredentialCount(out uint count, out uint byDefault, out int autoLogon));
            Assert.Equal(0u, count);
            // uint.MaxValue is CREDENTIAL_PROVIDER_NO_DEFAULT: with no credentials there is no
            // default either.
            Assert.Equal(uint.MaxValue, byDefault);
            Assert.Equal(HRESULT._E_INVALIDARG, provider.GetCredentialAt(0, out var credential));
            Assert.Null(credential);
            provider.UnAdvise();
        }

        [Fact]
        public void CardComboboxListsTheCardsAndChoosingOneIsReported()
        {
            var provider = new IlutonProvider();
            var credential = Credential(provider, new Dictionary<ulong, string> { { 11, "Card A" }, { 22, "Card B" } }, 22);
            Assert.Equal(HRESULT._S_OK, credential.GetUserSid(out string sid));
            Assert.Equal("S-1-5-21-1111-2222-3333-1001", sid);
            // There are three items: a placeholder at index 0, then the cards in insertion order.
            // Card B, id 22, is therefore selected at index 2.
            Assert.Equal(HRESULT._S_OK, credential.GetComboBoxValueCount(2, out uint items, out uint selected));
            Assert.Equal(3u, items);
            Assert.Equal(2u, selected);
            credential.GetComboBoxValueAt(2, 0, out string none);
            credential.GetComboBoxValueAt(2, 1, out string first);
            Assert.Equal(new[] { "-- Unselected --", "Card A" }, new[] { none, first });
            // Both an item index past the end and a field that is not the combobox give E_NOTIMPL,
            // not E_INVALIDARG.
            Assert.Equal(HRESULT._E_NOTIMPL, credential.GetComboBoxValueAt(2, 3, out _));
            Assert.Equal(HRESULT._E_NOTIMPL, credential.GetComboBoxValueCount(1, out _, out _));

            var chosen = new List<string>();
            // The event is public on the credential class but not on the COM interface, so it is
            // subscribed by reflection.
            credential.GetType().GetEvent("TagSelectedChanged").AddEventHandler(credential, new Action<string, ulong>((s, id) => chosen.Add(s + "/" + id)));
            // Picking Card A reports the SID and id 11. Picking it again reports nothing, because
            // the selection did not change. Picking the placeholder reports nothing either, and
            // index 3 is refused.
            Assert.Equal(HRESULT._S_OK, credential.SetComboBoxSelectedValue(2, 1));
            Assert.Equal(HRESULT._S_OK, credential.SetComboBoxSelectedValue(2, 1));
            Assert.Equal(HRESULT._S_OK, credential.SetComboBoxSelectedValue(2, 0));
            Assert.Equal(HRESULT._E_INVALIDARG, credential.SetComboBoxSelectedValue(2, 3));
            Assert.Equal(new[] { "S-1-5-21-1111-2222-3333-1001/11" }, chosen);
            provider.UnAdvise();
        }

        [Fact]
        public void WithoutCardsTheComboboxIsHiddenAndThePasswordIsAskedFor()
        {
            var provider = new IlutonProvider();
            var credential = Credential(provider, new Dictionary<ulong, string>(), 0);
            // With no cards, the combobox is hidden and the header asks for the password.
            credential.GetFieldState(2, out var state, out _);
            credential.GetStringValue(1, out string header);
            Assert.Equal(_CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN, state);
            Assert.Equal("iLUTon is disabled. Please type in password to unlock your computer", header);
            // Field 3 does not exist, and the header text cannot be set from outside.
            Assert.Equal(HRESULT._E_INVALIDARG, credential.GetFieldState(3, out _, out _));
            Assert.Equal(HRESULT._E_INVALIDARG, credential.SetStringValue(1, "typed"));
            provider.UnAdvise();
        }

        [Fact]
        public void WrongPasswordIsReportedAndTheCardsAreHidden()
        {
            var provider = new IlutonProvider();
            var credential = Credential(provider, new Dictionary<ulong, string> { { 11, "Card A" } }, 11);
            var events = new FieldEvents();
            Assert.Equal(HRESULT._S_OK, credential.Advise(events));
            // A logon failure gives the error text and icon. Through the events, it then hides the
            // combobox and rewrites the header, in that order.
            Assert.Equal(HRESULT._S_OK, credential.ReportResult(unchecked((int)NtStatus.LogonFailure), (int)NtStatus.Success, out string text, out var icon));
            Assert.Equal("Incorrect password or username.", text);
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR, icon);
            Assert.Equal(new[] { "2:CPFS_HIDDEN", "1:iLUTon is disabled. Please type in password to unlock your computer" }, events.Calls);

            events.Calls.Clear();
            // An unknown status pair gives a warning with a generic text and touches no field.
            credential.ReportResult(0, 0, out text, out icon);
            Assert.Equal("Undefine Message", text);
            Assert.Equal(_CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_WARNING, icon);
            Assert.Empty(events.Calls);
            provider.UnAdvise();
        }

        [Fact]
        public void WithoutAPasswordNothingIsSerialized()
        {
            var provider = new IlutonProvider();
            var credential = Credential(provider, new Dictionary<ulong, string> { { 11, "Card A" } }, 11);
            // Without a stored password, the call returns -1 and asks for no submission, with an
            // empty serialization.
            Assert.Equal(-1, credential.GetSerialization(out var response, out var serialization, out _, out _));
            Assert.Equal(_CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED, response);
            Assert.Equal(IntPtr.Zero, serialization.rgbSerialization);
            Assert.Equal(0u, serialization.cbSerialization);
            // Nothing was submitted, so no ReportResult follows: the credential is free for the next unlock.
            Assert.False((bool)credential.GetType().GetProperty("IsBusy").GetValue(credential));
            provider.UnAdvise();
        }
    }
}
