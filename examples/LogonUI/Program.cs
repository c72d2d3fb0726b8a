// Does LogonUI's part: creates the provider, sets the unlock scenario, advises, hands it one user
// (SID and qualified name from the command line), and prints its fields and credentials.
using System;
using System.Runtime.InteropServices;
using Com.Ixrevio.Iluton;
using CredProvider.NET.Interop2;

/// <summary>
/// One user acting as both the user and the array. GetCount is 1, GetAt returns this object for any
/// index, and GetStringValue gives the qualified name for whatever key is asked.
/// </summary>
internal class User : ICredentialProviderUser, ICredentialProviderUserArray
{
    private readonly string sid, name;

    public User(string sid, string name)
    {
        this.sid = sid;
        this.name = name;
    }

    public int GetSid(out string sid) { sid = this.sid; return 0; }
    public int GetProviderID(out Guid providerID) { providerID = CredentialProviderConstant.Identity_LocalUserProvider; return 0; }
    public int GetStringValue(ref _tagpropertykey key, out string stringValue) { stringValue = name; return 0; }
    public int GetCount(out uint userCount) { userCount = 1; return 0; }
    public int GetAt(uint userIndex, out ICredentialProviderUser user) { user = this; return 0; }
}

/// <summary>
/// Prints each CredentialsChanged callback with the context 1 that was passed to Advise.
/// </summary>
internal class Events : ICredentialProviderEvents
{
    public int CredentialsChanged(ulong upAdviseContext)
    {
        Console.WriteLine("CredentialsChanged " + upAdviseContext);
        return 0;
    }
}

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.WriteLine("usage: LogonUI.exe SID DOMAIN\\USER");
            return 2;
        }
        var provider = new IlutonProvider();
        // Follows LogonUI's order: scenario, then Advise, then the user array, before any field or
        // credential is read.
        Console.WriteLine("SetUsageScenario(CPUS_UNLOCK_WORKSTATION) = " + provider.SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION, 0));
        Console.WriteLine("Advise = " + provider.Advise(new Events(), 1));
        Console.WriteLine("SetUserArray = " + provider.SetUserArray(new User(args[0], args[1])));

        // From here on the returned HRESULTs are not checked.
        provider.GetFieldDescriptorCount(out uint fields);
        // GetFieldDescriptorAt writes a pointer to the descriptor into this pointer-sized slot.
        // The descriptor is read through ReadIntPtr, and the same slot is reused for every index.
        IntPtr slot = Marshal.AllocHGlobal(IntPtr.Size);
        for (uint i = 0; i < fields; i++)
        {
            provider.GetFieldDescriptorAt(i, slot);
            var descriptor = Marshal.PtrToStructure<_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR>(Marshal.ReadIntPtr(slot));
            Console.WriteLine($"field {descriptor.dwFieldID}: {descriptor.cpft} \"{descriptor.pszLabel}\"");
        }
        Marshal.FreeHGlobal(slot);

        // autoLogon is non-zero when the provider asks for the default credential to be submitted
        // without a click.
        provider.GetCredentialCount(out uint count, out uint byDefault, out int autoLogon);
        Console.WriteLine($"credentials: {count}, default {byDefault}, auto logon {autoLogon}");
        for (uint i = 0; i < count; i++)
        {
            provider.GetCredentialAt(i, out ICredentialProviderCredential credential);
            // Field indexes are used directly as field ids for each credential.
            for (uint f = 0; f < fields; f++)
            {
                credential.GetStringValue(f, out string text);
                credential.GetFieldState(f, out var state, out var interactive);
                Console.WriteLine($"  field {f}: \"{text}\" {state} {interactive}");
            }
            // Field 2 is taken as the card combo box, and the credential gives its item count and
            // selected index.
            credential.GetComboBoxValueCount(2, out uint cards, out uint selected);
            for (uint c = 0; c < cards; c++)
            {
                credential.GetComboBoxValueAt(2, c, out string card);
                Console.WriteLine($"  card {c}: {card}{(c == selected ? " (selected)" : "")}");
            }
        }
        provider.UnAdvise();
        return 0;
    }
}
