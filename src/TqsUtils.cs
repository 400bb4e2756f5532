/*
 * Builds the SQL Server connection string from registry values with a fixed SQL login, and checks
 * the installed .NET Framework release in the registry.
 */
using Microsoft.Win32;

namespace DocumentGeneration
{
    class TqsUtils
    {
        private const string __USERID = "##QSS##";
        private const string __PASSWORD = "<DB_PASSWORD>";

        public string GetConnectionString(string AAlverelServer, string AAlverel, string AApplicationName)
        {
            return "Password=" + __PASSWORD + ";User ID=" + __USERID + ";Initial Catalog=" + AAlverel + ";" + "Data Source=" + AAlverelServer + ";Application Name=" + AApplicationName;
        }

        public bool IsDotnetFrameworkExists()
        {
            // Reads the Release value from the 32-bit view of the .NET Framework 4 setup key; a
            // missing value converts to 0, and the check fails.
            using (RegistryKey versionKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                int releaseKey = System.Convert.ToInt32(versionKey.GetValue("Release"));
                if (releaseKey >= 461808)
                {
                    return true;
                }
                return false;
            }
        }
    }
}
