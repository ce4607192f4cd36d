using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeetingDesk.Tests
{
    // Points LocalApplicationData (XDG_DATA_HOME) at a temporary folder before any test touches
    // AppStore or a service, so nothing is written into the real profile.
    internal static class TestProfile
    {
        internal static string AppData { get; private set; }

        /// <summary>
        /// Runs before any test code in the assembly, so the variable is set before anything
        /// resolves the data folder.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize()
        {
            string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "meetingdesk-tests-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
            AppData = Directory.CreateDirectory(Path.Combine(root, "MeetingDesk")).FullName;
            // Errors are swallowed so a file still held open at exit doesn't fail the run.
            AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(root, true); } catch { } };
        }

        // The services' JSON mappings are private statics: the tests reach them by reflection.
        internal static T Call<T>(Type type, string name, params object[] arguments)
        {
            // Only non-public statics are looked up. A renamed method fails Assert.NotNull instead
            // of throwing a null reference.
            MethodInfo method = type.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
            Assert.NotNull(method);
            return (T)method.Invoke(null, arguments);
        }
    }
}
