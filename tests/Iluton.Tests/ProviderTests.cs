using System;
using System.Runtime.InteropServices;
using Com.Ixrevio.Iluton;
using CredProvider.NET.Interop2;
using Xunit;

namespace Iluton.Tests
{
    public class ProviderTests
    {
        private class Users : ICredentialProviderUserArray, ICredentialProviderUser
        {
            public int GetCount(out uint userCount) { userCount = 1; return 0; }
            public int GetAt(uint userIndex, out ICredentialProviderUser user) { user = this; return 0; }
            public int GetSid(out string sid) { sid = "S-1-5-21-1111-2222-3333-1001"; return 0; }
            public int GetProviderID(out Guid providerID) { providerID = CredentialProviderConstant.Identity_LocalUserProvider; return 0; }
            public int GetStringValue(ref _tagpropertykey key, out string stringValue) { stringValue = @"PC\tester"; return 0; }
        }

        [Fact]
        public void TileHasImageHeaderAndCardCombobox()
        {
            var provider = new IlutonProvider();
            Assert.Equal(HRESULT._S_OK, provider.GetFieldDescriptorCount(out uint count));
            Assert.Equal(3u, count);
            IntPtr slot = Marshal.AllocHGlobal(IntPtr.Size);
            var types = new _CREDENTIAL_PROVIDER_FIELD_TYPE[count];
            for (uint i = 0; i < count; i++)
            {
                Assert.Equal(HRESULT._S_OK, provider.GetFieldDescriptorAt(i, slot));
                var descriptor = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(Marshal.ReadIntPtr(slot));
                Assert.Equal(i, descriptor.dwFieldID);
                types[i] = descriptor.cpft;
            }
            Assert.Equal(HRESULT._E_INVALIDARG, provider.GetFieldDescriptorAt(count, slot));
            Marshal.FreeHGlobal(slot);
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
            Assert.Equal(HRESULT._E_INVALIDARG, provider.SetUserArray(null));
            Assert.Equal(HRESULT._S_OK, provider.GetCredentialCount(out uint count, out uint byDefault, out int autoLogon));
            Assert.Equal(0u, count);
            Assert.Equal(uint.MaxValue, byDefault);
            Assert.Equal(HRESULT._E_INVALIDARG, provider.GetCredentialAt(0, out var credential));
            Assert.Null(credential);
            provider.UnAdvise();
        }
    }
}
