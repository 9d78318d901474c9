/*
 * Each test runs BladePCPowerSettings.exe under mono against its own copy of stubs/registry, with
 * Mono's registry and the user's home pointed at that copy, and then reads back the values.xml
 * files Mono keeps for each key. Run builds the copy and must come before Throttles or Value.
 * Dispose deletes the copy after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace BladePCPowerSettings.Tests
{
    // Runs the program as a user does, under mono on a fresh copy of stubs/registry.
    public class ProgramTests : IDisposable
    {
        private static readonly String bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Resolves the stubs folder four directory levels above the build output.
        /// </summary>
        private static readonly String stubs = Path.GetFullPath(Path.Combine(bin, "../../../../stubs"));
        /// <summary>
        /// A random name gives each test instance its own root; the folder only exists once Run
        /// copies files into it.
        /// </summary>
        private readonly String root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private int Run(bool onXp)
        {
            String source = stubs + "/registry";
            foreach (String file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's path relative to source, so source/LocalMachine/x/values.xml
                // becomes root/LocalMachine/x/values.xml.
                String copy = root + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // With onXp, XpHost.exe starts first and then runs the program named as its first
            // argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", (onXp ? "XpHost.exe " : "") + "BladePCPowerSettings.exe");
            start.WorkingDirectory = bin;
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = root;
            // HOME and UserProfile both point at root/Admin.
            start.EnvironmentVariables["HOME"] = start.EnvironmentVariables["UserProfile"] = root + "/Admin";
            // Putting stubs first on PATH means executables there are found before system ones.
            start.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            Process p = Process.Start(start);
            p.WaitForExit();
            return p.ExitCode;
        }

        private String[] Throttles()
        {
            // Gives one entry per power scheme key, or null where the scheme has no
            // ProcessorThrottleAc.
            return Directory.GetDirectories(root + "/LocalMachine/software/microsoft/windows/currentversion/controls folder/powercfg/powerpolicies").Select(s => Value(s, "ProcessorThrottleAc")).ToArray();
        }

        private String Value(String key, String name)
        {
            String file = Path.Combine(root, key, "values.xml");
            // Takes the last entry with the given name, and returns null when the key has no
            // values.xml or no such entry.
            return File.Exists(file) ? XDocument.Load(file).Root.Elements().Where(v => (String)v.Attribute("name") == name).Select(v => v.Value).LastOrDefault() : null;
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void EveryPowerSchemeGetsAdaptiveThrottlingOnXp()
        {
            Run(true);
            Assert.Equal(new[] { "ADAPTIVE", "ADAPTIVE" }, Throttles());
        }

        [Fact]
        public void NothingChangesOffXp()
        {
            Assert.Equal(0, Run(false));
            Assert.Equal(new String[] { null, null }, Throttles());
            Assert.Null(Value("Users/s-1-5-21-1002/control panel/powercfg", "CurrentPowerPolicy"));
            Assert.Null(Value("Default User/ntuser.dat/control panel/powercfg", "CurrentPowerPolicy"));
        }

        [Fact]
        public void CurrentUsersPowerSettingsAreMergedIntoEveryUserHive()
        {
            Assert.Equal(0, Run(true));
            Assert.Equal("kept", Value("Users/s-1-5-21-1001/control panel/powercfg", "OwnSetting"));
            foreach (String hive in new[] { "Users/s-1-5-21-1001", "Users/s-1-5-21-1002", "Default User/ntuser.dat" })
            {
                Assert.Equal("2", Value(hive + "/control panel/powercfg", "CurrentPowerPolicy"));
                Assert.Equal("current-user", Value(hive + "/control panel/powercfg/globalpowerpolicy", "Policies"));
            }
            // The _Classes hive must not gain a control panel key.
            Assert.False(Directory.Exists(root + "/Users/s-1-5-21-1001_Classes/control panel"));
            Assert.False(Directory.Exists(root + "/Users/bladepcdefaultuser"));
        }
    }
}
