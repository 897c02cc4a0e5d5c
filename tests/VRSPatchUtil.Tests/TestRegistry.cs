using System;
using System.IO;
using Microsoft.Win32;

namespace VRSPatchUtil.Tests
{
    /// <summary>
    /// Mono reads MONO_REGISTRY_PATH once a process, so the tests that use the registry in this
    /// process share one folder of their own, deleted when the tests' domain unloads.
    /// </summary>
    internal static class TestRegistry
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "VRSPatchUtil.Tests.Registry." + Guid.NewGuid().ToString("N"));

        static TestRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Folder);
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Directory.Delete(Folder, true);
        }

        public static RegistryKey LocalMachine
        {
            get { return Registry.LocalMachine; }
        }

        public static RegistryKey ClassesRoot
        {
            get { return Registry.ClassesRoot; }
        }
    }
}
