/*
 * Tests the DotNetVersionChecker program end to end. The built executable runs under mono, with
 * MONO_REGISTRY_PATH pointing at a temporary folder in which each test writes registry values in
 * Mono's on-disk form: one folder per key with a values.xml. The printed output is then checked
 * for the listed versions, the highest version and the final verdict. A separate test exercises
 * the comparison operators of Version directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using DotNetVersionChecker;

namespace Tests
{
    public class DotNetVersionCheckerTests
    {
        /*-------------------------------------------------------------------------
         * runChecker
         * Runs the built checker under mono, as the README does, on a registry
         * folder written by the test. Returns what it prints.
         *-------------------------------------------------------------------------*/
        static string runChecker(string registry)
        {
            // The path is quoted so that a base directory containing spaces stays one argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DotNetVersionChecker.exe") + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // This redirects Mono's registry emulation to the test's folder instead of the
            // machine's registry.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process checker = Process.Start(start))
            {
                // The output is read to the end before WaitForExit, so a full output pipe cannot
                // stall the child while the test waits on it.
                string output = checker.StandardOutput.ReadToEnd();
                checker.WaitForExit();
                return output;
            }
        }

        static string newRegistry()
        {
            // A random folder name gives each test its own registry.
            string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The LocalMachine folder stands for HKEY_LOCAL_MACHINE; with nothing under it, there
            // is no NDP key at all.
            Directory.CreateDirectory(Path.Combine(registry, "LocalMachine"));
            return registry;
        }

        // Writes a Version value under HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\<key>, in Mono's form.
        static void writeVersion(string registry, string key, string version)
        {
            string folder = Path.Combine(registry, "LocalMachine", "software", "microsoft", "net framework setup", "ndp", key);
            Directory.CreateDirectory(folder);
            // The value is a string named Version, which is the value the checker reports from
            // each key.
            File.WriteAllText(Path.Combine(folder, "values.xml"), "<values>\n<value name=\"Version\"\ntype=\"string\">" + version + "</value>\n</values>\n");
        }

        [Fact]
        public void listsInstalledVersionsAndAcceptsHighest35()
        {
            string registry = newRegistry();
            writeVersion(registry, "v2.0.50727", "2.0.50727.4927");
            writeVersion(registry, "v3.5", "3.5.30729.4926");
            writeVersion(registry, "v3.0", "3.0.30729.4926");
            // v4 has no Version of its own, only its subkey Full.
            writeVersion(registry, Path.Combine("v4", "full"), "4.8.04084");

            string output = runChecker(registry);

            Assert.Contains("  .NET Framework 2.0\n", output);
            Assert.Contains("  .NET Framework 3.0\n", output);
            Assert.Contains("  .NET Framework 3.5\n", output);
            // The output must not list 4, because its Version sits only under the full subkey.
            Assert.DoesNotContain(".NET Framework 4", output);
            // Of 2.0, 3.0 and 3.5, the highest is 3.5, which meets the 3.5 requirement.
            Assert.Contains("The highest installed .NET Framework version is: 3.5\n", output);
            Assert.Contains("Everything OK", output);
            Assert.DoesNotContain("FAILURE", output);
        }

        [Fact]
        public void missingNdpKeyReportsFailure()
        {
            // An empty registry makes the NDP key missing. The expected output is "Null Key!", a
            // highest version of 0.0 and a failure message.
            string output = runChecker(newRegistry());

            Assert.Contains("Null Key!", output);
            Assert.Contains("The highest installed .NET Framework version is: 0.0\n", output);
            Assert.Contains("FAILURE: Please install at least .NET Framework 3.5", output);
            Assert.DoesNotContain("Everything OK", output);
        }

        static DotNetVersionChecker.Version version(int major, int minor)
        {
            // The test fills the public fields directly and does not go through the registry.
            DotNetVersionChecker.Version v = new DotNetVersionChecker.Version();
            v.major = major;
            v.minor = minor;
            return v;
        }

        [Fact]
        public void versionComparesMajorFirstThenMinor()
        {
            // Equal majors: the minor decides.
            Assert.True(version(3, 5) > version(3, 0));
            Assert.False(version(3, 0) > version(3, 5));
            Assert.True(version(3, 0) < version(3, 5));
            Assert.False(version(3, 5) < version(3, 0));
            // Unequal majors: the major decides, whatever the minors say.
            Assert.True(version(4, 0) > version(3, 5));
            Assert.False(version(3, 5) > version(4, 0));
            Assert.True(version(3, 5) < version(4, 0));
            Assert.False(version(4, 0) < version(3, 5));
            // Equal versions are neither higher nor lower.
            Assert.False(version(3, 5) > version(3, 5));
            Assert.False(version(3, 5) < version(3, 5));
        }
    }
}
