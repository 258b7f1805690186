using System;
using Microsoft.Win32;

namespace LicenseKeyManager.Example
{
    /// <summary>
    /// Does an application's part: registers a licence key when one is given, then checks the stored one
    /// as at start-up. Arguments: a licence file path or HKCU\Software\..., a version number, a licence key.
    /// </summary>
    class Program
    {
        const string CURRENT_USER_PREFIX = @"HKCU\";

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine(@"Usage: Example <licence file | HKCU\Software\...> <version> [licence key]");
                return 1;
            }

            LicenseManager licenseManager;
            if (args[0].StartsWith(CURRENT_USER_PREFIX, StringComparison.OrdinalIgnoreCase))
            {
                licenseManager = new LicenseManager(Registry.CurrentUser.CreateSubKey(args[0].Substring(CURRENT_USER_PREFIX.Length)));
            }
            else
            {
                licenseManager = new LicenseManager(args[0]);
            }

            string message;
            Console.WriteLine("MAC address: " + LicenseManager.GetMacAddress());
            Console.WriteLine("Application name: " + licenseManager.GetApplicationName());
            if (args.Length > 2)
            {
                bool stored = licenseManager.SetLicenseKey(args[2], args[1], out message);
                Console.WriteLine("SetLicenseKey: " + stored + " (" + message + ")");
            }

            bool valid = licenseManager.IsValidLicense(args[1], out message);
            Console.WriteLine("IsValidLicense: " + valid + " (" + message + ")");
            Console.WriteLine("LicenseKey: " + licenseManager.LicenseKey);
            Console.WriteLine("LicenseMacAddress: " + licenseManager.LicenseMacAddress);
            Console.WriteLine("LicenseExpiryDateLocal: " + licenseManager.LicenseExpiryDateLocal);
            Console.WriteLine("MaintenanceExpiryDateLocal: " + licenseManager.MaintenanceExpiryDateLocal);
            return 0;
        }
    }
}
