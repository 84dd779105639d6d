using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PRIRETIA.ACE.MOM.Tests
{
    /// <summary>
    /// Runs mom.exe and MOM.InstallProxy.exe from the build's bin folder, with each one's trace on its output.
    /// </summary>
    public class ProgramTests
    {
        private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "bin"));
        // Only the 32-bit view's key, the one the proxy checks and must watch under 64-bit Mono.
        private const string InstallKey = @"SOFTWARE\Wow6432Node\PRIRETIA\ACE\Settings\MOM\Install";

        // Mono reads MONO_REGISTRY_PATH at this process's first registry call, which only these tests make.
        private static readonly string Store = NewFolder("store");

        static ProgramTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Store);
        }

        private static string NewFolder(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), "mom-tests-" + Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static Process Start(string exe, string arguments, string store)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(exe, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Out";
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = store;
            return Process.Start(startInfo);
        }

        [Fact]
        public void MomQueuesItsCommandLineAndTracesTheItem()
        {
            Process mom = Start(Path.Combine(Bin, "mom.exe"), "Start Display a b", Store);
            string output = mom.StandardOutput.ReadToEnd();
            mom.WaitForExit();

            Assert.Equal(0, mom.ExitCode);
            Assert.Contains("Event: StartComponent, Source: CLI, PID: -1, CommandString: Display, Parameter: a b", output);
        }

        // Sets a value under the install key until the proxy ends, so that a value set before its watch
        // cannot hang the test.
        private static string RunProxyUntilInstallSettingIsSet(string folder)
        {
            RegistryKey install = Registry.LocalMachine.CreateSubKey(InstallKey);
            Process proxy = Start(Path.Combine(folder, "MOM.InstallProxy.exe"), "", Store);
            Assert.False(proxy.WaitForExit(3000));
            for (int i = 0; i < 20 && !proxy.HasExited; i++)
            {
                install.SetValue("Version", i.ToString());
                install.Flush();
                proxy.WaitForExit(3000);
            }
            Assert.True(proxy.HasExited);
            return proxy.StandardOutput.ReadToEnd();
        }

        [Fact]
        public void InstallProxyWaitsForTheInstallSettingsThenStartsMom()
        {
            Assert.Contains("Hooking up System events", RunProxyUntilInstallSettingIsSet(Bin));
        }

        [Fact]
        public void InstallProxyWithoutMomSaysSoAndEnds()
        {
            string folder = NewFolder("proxy");
            foreach (string file in new[] { "MOM.InstallProxy.exe", "MOM.InstallProxy.exe.config", "libwin32registry.so" })
            {
                File.Copy(Path.Combine(Bin, file), Path.Combine(folder, file));
            }

            Assert.Contains("Check the path.", RunProxyUntilInstallSettingIsSet(folder));
        }

        [Fact]
        public void InstallProxyWithoutTheInstallKeyEndsAtOnce()
        {
            Process proxy = Start(Path.Combine(Bin, "MOM.InstallProxy.exe"), "", NewFolder("empty"));
            Assert.True(proxy.WaitForExit(10000));
            Assert.Equal("", proxy.StandardOutput.ReadToEnd());
        }
    }
}
