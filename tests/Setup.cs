using System.IO;
using System.Runtime.CompilerServices;
using datalib;

namespace Security.Tests
{
    /// <summary>Before any test runs: what the installer makes on an installed machine.</summary>
    internal static class Setup
    {
        [ModuleInitializer]
        internal static void Installed()
        {
            Directory.CreateDirectory(JalnoTecData.IGCommonDataFolder);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // The framework's own attribute is .NET 5's; the compiler takes it by name.
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
