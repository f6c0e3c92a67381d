using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Threading;

namespace DotNetVersionChecker
{
    class Program
    {
        static void Main(string[] args)
        {
            // With no readable versions this stays at 0.0, which then counts as below 3.5.
            Version highest = getDotNetVersion();

            Console.WriteLine();
            Console.Out.WriteLine("The highest installed .NET Framework version is: " + highest.toString());
            Console.WriteLine();

            Version atLeastVersion = new Version();
            atLeastVersion.major = 3;
            atLeastVersion.minor = 5;

            if (highest < atLeastVersion)
            {
                Console.Out.WriteLine("FAILURE: Please install at least .NET Framework 3.5");
            }
            else
            {
                Console.Out.WriteLine("Everything OK");
            }

            // Wait 10 seconds before exiting:
            Thread.Sleep(10000);
        }

        private const string regLocation = "SOFTWARE\\Microsoft\\NET Framework Setup\\NDP";
        
        /// <summary>
        /// Returns the highest .NET Version installed on this machine
        /// </summary>
        /// <returns></returns>
        public static Version getDotNetVersion()
        {
            // Reads the registry to produce a List of the installed .NET Framework Versions:
            List<string> versions = getVersionStrings_v2();

            // We need to find the highest version in the list:
            Version highest = new Version();

            // Displays the available .NET versions in the Console:
            Console.WriteLine("Your installed .NET Framework versions are:");

            // For each version we normalize the version numbers to be able to compare the version later:
            foreach (string s in versions)
            {
                if (s == null)
                {
                    continue;
                }

                // Values stored with commas are turned into dotted form before splitting.
                string normalizedVersion = s.Replace(",", ".");

                string part1 = normalizedVersion.Substring(0, normalizedVersion.IndexOf("."));
                // The length argument runs past the end when the major has more than one digit,
                // and Substring then throws ArgumentOutOfRangeException.
                string part2 = normalizedVersion.Substring(normalizedVersion.IndexOf("."), normalizedVersion.Length - 1);
                part2 = part2.Replace(".", "");
                // Keeps only the first minor digit, so "4.5.2" would give minor 5 and "3.51" minor
                // 5.
                part2 = part2.Substring(0, 1);

                Version nowVersion = new Version();
                nowVersion.major = Convert.ToInt32(part1);
                nowVersion.minor = Convert.ToInt32(part2);

                Console.WriteLine("  .NET Framework " + nowVersion.toString());

                // Strictly greater, so among equal versions the first one found is kept.
                if(nowVersion > highest)
                {
                    highest = nowVersion;
                }
            }

            return highest;
        }

        /// <summary>
        /// Reads the Registry and gives a List<string> of Version Strings back
        /// </summary>
        /// <returns></returns>
        public static List<string> getVersionStrings()
        {
            List<String> versions = new List<String>();
            string RegistryLoc = "SOFTWARE\\Microsoft\\Active Setup\\Installed Components";  //This is where Active Setup Information is held
            string StringVal = null;
            string VersionNum;

            // OpenSubKey returns null when the key is absent, and the next line would then throw.
            RegistryKey installedKey = Registry.LocalMachine.OpenSubKey(RegistryLoc);
            string[] CmpntNames = installedKey.GetSubKeyNames();

            foreach (string CmpntName in CmpntNames)
            {
                RegistryKey subKey = installedKey.OpenSubKey(CmpntName);  //Find the Default key in this folder
                // A null name reads the key's default value.
                StringVal = (string)subKey.GetValue(null);
                if (StringVal != null)
                {
                    // The search is case-sensitive and keeps every component whose default value
                    // mentions the framework.
                    if (StringVal.IndexOf(".NET Framework") >= 0)
                    {
                        VersionNum = (string)subKey.GetValue("Version");

                        versions.Add(VersionNum);
                    }
                }
            }

            return versions;
        }

        /// <summary>
        /// Reads the Registry and gives a List<string> of Version Strings back
        /// </summary>
        /// <returns></returns>
        public static List<String> getVersionStrings_v2()
        {
            List<String> versions = new List<String>();

            // Read Registry Key:
            RegistryKey hklm = Registry.LocalMachine;
            // A missing NDP key yields an empty list, and the caller then reports 0.0.
            RegistryKey ndpNode = hklm.OpenSubKey(regLocation);
            if (ndpNode == null)
            {
                Console.WriteLine("Null Key!");
            }
            else
            {
                RegistryKey subNode;

                // Get Children .NET Version Strings:
                string[] valueNameArray = ndpNode.GetSubKeyNames();
                for (int i = 0; i < valueNameArray.Length; i++)
                {
                    // Subkeys without a Version value add null, which the caller skips; if a
                    // subkey vanishes between listing and opening, subNode is null and the call
                    // throws.
                    subNode = hklm.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\" + valueNameArray[i]);
                    versions.Add((string)subNode.GetValue("Version"));
                    subNode.Close();
                }
                ndpNode.Close();
            }

            Console.WriteLine();
            return versions;
        }
    }
}
