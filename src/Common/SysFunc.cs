using System;
using System.IO;
using Microsoft.Win32;

namespace PelteTor.Common
{
    /// <summary>
    /// Host system functions. The autorun entry is the current user's Run key in the Windows
    /// registry, named after the program file; reached on Windows only.
    /// </summary>
    public static class SysFunc
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// True when the program starts at logon with exactly these arguments.
        /// </summary>
        public static bool GetAutoRun(string exe, string args)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                return key != null && (key.GetValue(Path.GetFileNameWithoutExtension(exe)) as string) == "\"" + exe + "\"" + args;
            }
        }

        public static void SetAutoRun(string exe, string args, bool isAuto)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (isAuto)
                {
                    key.SetValue(Path.GetFileNameWithoutExtension(exe), "\"" + exe + "\"" + args);
                }
                else
                {
                    key.DeleteValue(Path.GetFileNameWithoutExtension(exe), false);
                }
            }
        }
    }
}
