using System.Runtime.CompilerServices;

namespace RalvaDor.Tests;

static class TestData
{
    /// <summary>Settings.DataDir follows XDG_DATA_HOME on Linux: point it at a temporary folder
    /// before any test touches Settings, so no test writes to the real user's folders.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataHome() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("ralvador-data").FullName);
}
