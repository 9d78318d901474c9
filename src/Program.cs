/*
 * On Windows XP only, sets adaptive processor throttling on AC power for each power scheme listed
 * in the registry by running PowerCfg.exe. It then copies the current user's Control
 * Panel\PowerCfg registry tree into each loaded user hive, including the default-user hive that
 * reg.exe loads under HKU beforehand and unloads afterward. Every external program runs through
 * one shared ProcessStartInfo, so MyRunProgramInit must run before MyRunProgram.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.Threading;


namespace BladePCPowerSettings
{
    class Program
    {

        /// <summary>
        /// Null until MyRunProgramInit runs; each call reuses it after changing only the file name
        /// and arguments.
        /// </summary>
        private static ProcessStartInfo proc;

        private static bool IsXP()
        {
            OperatingSystem os = Environment.OSVersion;

            // XP reports NT version 5.1, so 5.2 or 6.0 returns false and Main does nothing.
            return (os.Platform == PlatformID.Win32NT) &&
                   (os.Version.Major == 5) && (os.Version.Minor == 1);
        }


        public static void MyRunProgramInit()
        {
            proc = new ProcessStartInfo();
            proc.CreateNoWindow = true;
            proc.RedirectStandardOutput = false;
            // CreateNoWindow takes effect only when UseShellExecute is false.
            proc.UseShellExecute = false;
        }
        
        public static void MyRunProgram(String cmd, String cmdLineArgs)
        {
            proc.Arguments = cmdLineArgs;
            proc.FileName = cmd;
            Process p = Process.Start(proc);
            // Blocking keeps the steps in order: the hive must be loaded before the copy, and the
            // copy must finish before the unload.
            p.WaitForExit();
            p.Close();
        }

        /// <summary>
        /// Recursively copies values and subkeys, creating missing destination keys. Same-named
        /// values are overwritten and other values are kept. A missing source key leaves the
        /// destination unchanged.
        /// </summary>
        public static void CopyRegKey(RegistryKey SourceKey, String SourceSubKey,RegistryKey DestinationKey,String DestinationSubKey)
        {
            RegistryKey SKey = SourceKey.OpenSubKey(SourceSubKey);

            if (SKey != null)
            {
                // Opened writable so that SetValue can succeed.
                RegistryKey DKey = DestinationKey.OpenSubKey(DestinationSubKey, true);

                if (DKey == null)
                {
                    DKey = DestinationKey.CreateSubKey(DestinationSubKey);
                }

                if (DKey != null)
                {
                    foreach (String name in SKey.GetValueNames())
                    {
                        DKey.SetValue(name, SKey.GetValue(name));
                    }

                    foreach (String subKeyName in SKey.GetSubKeyNames())
                    {
                         CopyRegKey(SKey, subKeyName, DKey, subKeyName);
                    }


                    DKey.Close();
                }
                SKey.Close();
            }
        }

        static void Main()
        {
            if (IsXP())
            {
                MyRunProgramInit();

                /* Loop over the predefined power profiles */
                RegistryKey ppKey = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Controls Folder\\PowerCfg\\PowerPolicies");
                foreach (String subKeyName in ppKey.GetSubKeyNames())
                {
                    // /numerical makes PowerCfg read the subkey name as a scheme number.
                    String pargs = "/CHANGE " + subKeyName + " /numerical /processor-throttle-ac ADAPTIVE";
                    MyRunProgram("PowerCfg.exe", pargs);
                }


                // Treats Default User as a sibling of the current profile folder.
                String defPath = Environment.GetEnvironmentVariable("UserProfile") + "\\..\\Default User";
                
                // Mounting the default profile's ntuser.dat means the loop below also sets what
                // new users start with.
                String cmd = "load HKU\\BladePCDefaultUser \"" + defPath + "\\ntuser.dat\"";

                MyRunProgram("reg.exe", cmd);

                Thread.Sleep(0);

                // enumerate all currently loaded user hives
                foreach (String userHiveName in Registry.Users.GetSubKeyNames()) 
                {
                    if (!userHiveName.EndsWith("_Classes"))
                    {
                        RegistryKey hive = Registry.Users.OpenSubKey(userHiveName, true);
                        CopyRegKey(Registry.CurrentUser, "Control Panel\\PowerCfg", hive, "Control Panel\\PowerCfg");
                        // An open key keeps its hive in use, and reg.exe can't unload a hive in use.
                        hive.Close();
                    }
                }

                Thread.Sleep(0);

                MyRunProgram("reg.exe","unload HKU\\BladePCDefaultUser");

                Thread.Sleep(0);

            }
        }
    }
}
