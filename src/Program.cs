using System;
using System.Windows.Forms;
using System.DirectoryServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace WindowsApplication1
{
    static class Program
    {
        private static string sSubKey = @"SOFTWARE\GarnoVo\SendAsGroup";
        public static string sAppName = "SendAsGroup";
        public static string sSetupTitle = sAppName + " setup";

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
        /// <summary>
        /// Writes under the machine-wide key. Any exception, such as lacking write access, returns
        /// false instead of throwing.
        /// </summary>
        public static bool WriteReg(string KeyName, Object Value)
        {
            try
            {
                RegistryKey rk = Registry.LocalMachine;
                using (RegistryKey sk1 = rk.CreateSubKey(sSubKey))
                {
                    sk1.SetValue(KeyName, Value);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }
        public static string ReadReg(string KeyName)
        {
            RegistryKey rk;
            RegistryKey sk1 = null;
            try
            {
                rk = Registry.LocalMachine;
                sk1 = rk.OpenSubKey(sSubKey);
            }
            catch
            {
            }
            // A missing key, or a failure while opening it, yields "".
            if (sk1 == null)
            {
                return "";
            }
            else
            {
                try
                {
                    // The value is read under the name it was written with. Only a multi-string
                    // value passes the string[] cast. A missing value gives null, which fails in the loop, and a
                    // value of another type fails the cast. Either way the catch returns "".
                    string[] s1 = (string[])sk1.GetValue(KeyName);
                    string s2 = "";
                    int i = 0;
                    foreach (string s in s1)
                    {
                        s2 += s;
                        if (i < s1.GetUpperBound(0))
                        {
                            // The separator is the line feed. No separator follows the last
                            // element: {"a","b"} becomes "a\nb".
                            s2 += "\n";
                        }
                        i++;
                    }
                    return s2;
                }
                catch
                {
                    return "";
                }
                finally
                {
                    sk1.Close();
                }
            }
        }
    }
}
