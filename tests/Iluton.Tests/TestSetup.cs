using Microsoft.Win32;
using Xunit;

// The tests share the registry (IlutonConfiguare) and %ProgramData%, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Iluton.Tests
{
    internal static class TestSetup
    {
        /// <summary>
        /// A fresh MONO_REGISTRY_PATH holds no HKLM\SOFTWARE, which every Windows machine has.
        /// </summary>
        public static void Registry()
        {
            Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE")?.Close();
        }
    }
}
