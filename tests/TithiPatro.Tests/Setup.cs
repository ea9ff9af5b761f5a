using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Xunit;

// The tests share App.State and the files in App.DataDir, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TithiPatro.Tests;

static class Setup
{
    /// <summary>
    /// Runs before App is touched: the data folder points at a temporary folder, and the WinRT
    /// projection finds no native library, so App.Packaged is false as in an unpackaged run.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("tithipatro-tests").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        // GetFolderPath gives an empty path for a folder that does not exist yet.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        DllImportResolver none = (name, _, _) => throw new InvalidOperationException("no WinRT here: " + name);
        NativeLibrary.SetDllImportResolver(typeof(WinRT.IObjectReference).Assembly, none);
        NativeLibrary.SetDllImportResolver(typeof(Windows.ApplicationModel.Package).Assembly, none);
    }
}
