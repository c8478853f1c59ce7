using System.Runtime.CompilerServices;

// Store and AppState are static: one test at a time, in a fresh data folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorriVik.Core.Tests;

static class TestSetup
{
    /// <summary>
    /// Runs once at assembly load, so the variable is set before any test code runs.
    /// </summary>
    [ModuleInitializer]
    internal static void FreshDataFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "norrivik-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }
}
