using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.IO;
using Microsoft.Win32;

namespace LicenseKeyManager
{
    /// <summary>
    /// Checks a license key against this machine's MAC address, a version string and an expiry
    /// date. Each instance stores keys in either a registry key or a file, depending on the
    /// constructor used.
    /// </summary>
    public class LicenseManager
    {
        // Private varialbles
        // Names of these variables need not match exactly, but the values in double quotes must match. These
        // variables are used to store the values in registry as name-value paris.
        const string REGISTRY_LICENSE_KEY = "LicenseKey";
        const string ORG_MAC_ADDRESS_SEPERATOR = "-";
        /// <summary>
        /// The machine MAC is formatted with "-" but the license payload holds "^". Comparison
        /// converts the machine form.
        /// </summary>
        const string LIC_MAC_ADDRESS_SEPERATOR = "^";
        const char DET_SEPARATOR = '|';

        RegistryKey mRegistryKey = null;
        string mLicenseFile = null;
        string mLicenseMacAddress = string.Empty;
        DateTime mLicenseExpiryDate = DateTime.MinValue;
        DateTime mMaintenanceExpiryDate = DateTime.MinValue;
        string mVersionNumber = string.Empty;

        public LicenseManager(RegistryKey appRegistryKey)
        {
            mRegistryKey = appRegistryKey;
        }

        public LicenseManager(string licenseFile)
        {
            mLicenseFile = licenseFile;
        }

        /// <summary>
        /// This method sets the License Key value in the registry. If license key is valid then returns
        /// true along with message otherwise returns false.
        /// </summary>
        /// <param name="licenseKey">License key value to be set in registry.</param>
        /// <param name="versionNumber">Version number of the application in string format. Example: 6.4.0</param>
        /// <param name="message">Message to be shown to users.</param>
        public bool SetLicenseKey(string licenseKey, string versionNumber, out string message)
        {
            // Only a valid key is stored, so a rejected key leaves the stored one intact. With no
            // registry key or file set, true is returned without storing.
            if (IsValidLicense(licenseKey, versionNumber, out message))
            {
                if (mRegistryKey != null)
                {
                    mRegistryKey.SetValue(REGISTRY_LICENSE_KEY, licenseKey, RegistryValueKind.String);
                    mRegistryKey.Flush();
                }
                else if (!string.IsNullOrEmpty(mLicenseFile))
                {
                    // Passing false overwrites any earlier license file.
                    StreamWriter sw = new StreamWriter(mLicenseFile, false);
                    sw.Write(licenseKey);
                    sw.Close();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// This method returns name of application from which the object of this class is created. This method
        /// returns name of the application based on the path mentioned in the constructor.
        /// </summary>
        public string GetApplicationName()
        {
            if (mRegistryKey != null)
            {
                // The last segment of the registry path is used, e.g. a key ending in \MyApp
                // yields MyApp.
                string registryKeyPath = mRegistryKey.Name;
                string[] splitPath = registryKeyPath.Split('\\');
                return splitPath[splitPath.Length - 1];
            }

            if (!string.IsNullOrEmpty(mLicenseFile))
            {
                return Path.GetFileNameWithoutExtension(mLicenseFile);
            }

            return string.Empty;
        }

        /// <summary>
        /// This and below method returns true or false depending upon whether Mac Address in the license key
        /// matches that of the current machine. It also reads the version and expiry dates.
        /// </summary>
        private bool IsValidLicense(string licenseKey, string versionNumber, out string message)
        {
            bool valid = false;
            message = string.Empty;

            if (!string.IsNullOrEmpty(licenseKey))
            {
                try
                {
                    string orgMacAddress = GetMacAddressForLicenseKey();

                    // Read MacAddress and expiry date from registry license key.
                    Decryptor decryptor = new Decryptor();
                    // The application name is the pass phrase. Renaming the registry key or
                    // license file makes existing keys fail to decrypt.
                    string decryptedLicense = decryptor.Decrypt(licenseKey, GetApplicationName());
                    // The fields are MAC|version|expiry|maintenance expiry, with both expiries as
                    // file times. Missing fields keep earlier values. If the expiry is still
                    // DateTime.MinValue, ToFileTimeUtc throws and the catch reports an invalid
                    // key.
                    string[] splitDetails = decryptedLicense.Split(new char[] { DET_SEPARATOR });
                    if (splitDetails.Length > 0)
                    {
                        mLicenseMacAddress = splitDetails[0];
                    }

                    if (splitDetails.Length > 1)
                    {
                        mVersionNumber = splitDetails[1];
                    }

                    if (splitDetails.Length > 2)
                    {
                        // File time counts 100 ns ticks since 1601 UTC. A field that isn't a
                        // number makes long.Parse throw into the catch.
                        mLicenseExpiryDate = DateTime.FromFileTimeUtc(long.Parse(splitDetails[2]));
                    }

                    if (splitDetails.Length > 3)
                    {
                        mMaintenanceExpiryDate = DateTime.FromFileTimeUtc(long.Parse(splitDetails[3]));
                    }

                    // The MAC is checked before expiry and version, so a key for another machine
                    // reports a mismatch even when it has expired. The comparison is exact and
                    // case-sensitive.
                    if (mLicenseMacAddress != orgMacAddress)
                    {
                        message = "The license key entered does not match the machine details.";
                    }
                    else
                    {
                        DateTime currentTime = DateTime.Now;
                        // Comparing file times compares UTC instants, so the local time zone does
                        // not shift the result.
                        if (currentTime.ToFileTimeUtc() > mLicenseExpiryDate.ToFileTimeUtc())
                        {
                            message = "License key has expired (Date of expiry: " +
                                mLicenseExpiryDate.ToLocalTime().ToString("dd/MMM/yyyy") + ")";
                        }
                        else if (mVersionNumber.ToLowerInvariant() != versionNumber.ToLowerInvariant())
                        {
                            message = "Incorrect version number in the license key. Please request license key for version " +
                                versionNumber +
                                " of the application.";
                        }
                        else
                        {
                            message = "License key is valid";
                            valid = true;
                        }
                    }
                }
                catch
                {
                    message = "Invalid license key entered.";
                }
            }
            else
            {
                message = "Invalid license key entered.";
            }

            return valid;
        }

        /// <summary>
        /// This method returns true or false depending upon whether Mac Address in the license key
        /// matches that of the current machine. It also reads the version and expiry dates.
        /// </summary>
        public bool IsValidLicense(string versionNumber, out string message)
        {
            bool valid = false;
            message = string.Empty;

            try
            {
                string licenseKey = GetMachineLicenseKeyValue();
                // Any exception while reading the stored key gives false with an empty message.
                return IsValidLicense(licenseKey, versionNumber, out message);
            }
            catch
            {

            }

            return valid;
        }

        /// <summary>
        /// This properties returns license key
        /// </summary>
        public string LicenseKey
        {
            get
            {
                return GetMachineLicenseKeyValue();
            }
        }

        /// <summary>
        /// This property returns the date of expiry as stored in the license key in local date and time
        /// </summary>
        public DateTime LicenseExpiryDateLocal
        {
            get
            {
                // These properties hold whatever the last validation parsed, and DateTime.MinValue
                // before any.
                return this.mLicenseExpiryDate.ToLocalTime();
            }
        }

        /// <summary>
        /// This property returns the date of maintenance expiry as stored in the license key in local date and time
        /// </summary>
        public DateTime MaintenanceExpiryDateLocal
        {
            get
            {
                return this.mMaintenanceExpiryDate.ToLocalTime();
            }
        }

        /// <summary>
        /// This property returns the Mac Address as stored in the license key
        /// </summary>
        public string LicenseMacAddress
        {
            get
            {
                return mLicenseMacAddress;
            }
        }

        /// <summary>
        /// Public static method to get MacAddress of the current machine
        /// </summary>
        public static string GetMacAddress()
        {
            string macAddress = string.Empty;

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            if (networkInterfaces.Length > 0)
            {
                // Below code is written to retrive Mac Id of ethernet and wireless adapters
                // in a specific manner, i.e. Mac Id of ethernet adapter must be first, then
                // if ethernet adapter is not present then Mac Id of wireless adapter must be used
                // if both adapters are not available then the first Mac Id will be used.
                // Below code achieves this in two loops over the network interfaces array and a fallback.
                foreach (NetworkInterface adapter in networkInterfaces)
                {
                    // The loop does not break, so if several adapters match, the last one wins.
                    if (adapter.Name.ToUpper() == "Local Area Connection".ToUpper() &&
                        adapter.GetPhysicalAddress().ToString() != "")
                    {
                        macAddress = FormatMacAddress(adapter.GetPhysicalAddress().ToString());
                    }
                }

                if (macAddress == string.Empty)
                {
                    foreach (NetworkInterface adapter in networkInterfaces)
                    {
                        if (adapter.Name.ToUpper() == "Wireless Network Connection".ToUpper() &&
                            adapter.GetPhysicalAddress().ToString() != "")
                        {
                            macAddress = FormatMacAddress(adapter.GetPhysicalAddress().ToString());
                        }
                    }
                }

                if (macAddress == string.Empty)
                {
                    // The fallback takes the first interface without checking that its address is
                    // non-empty.
                    macAddress = FormatMacAddress(networkInterfaces[0].GetPhysicalAddress().ToString());
                }
            }

            return macAddress;
        }

        /// <summary>
        /// It formats Mac Address so that it can be used in GUI. Example: 0013DFD3A5B1 would look like 00-13-DF-D3-A5-B1
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private static string FormatMacAddress(string macAddress)
        {
            int count = 0;
            string formatedMacAddress = "";
            // A separator goes before every third character and never at the end, e.g.
            // 0013DFD3A5B1 becomes 00-13-DF-D3-A5-B1.
            foreach (char c in macAddress.ToCharArray())
            {
                if (count == 2)
                {
                    formatedMacAddress += ORG_MAC_ADDRESS_SEPERATOR;
                    count = 0;
                }
                formatedMacAddress += c;
                count++;
            }
            return formatedMacAddress;
        }

        /// <summary>
        /// It returns Mac Address to be used in generating License Key. Reason of using this method
        /// instead of method GetMacAddress() is that to use the Mac Id as part of License Key minus character 
        /// is not allowed, hence it gets replaced by ^. During license verification this function 
        /// result is used.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private string GetMacAddressForLicenseKey()
        {
            // For example, 00-13-DF-D3-A5-B1 becomes 00^13^DF^D3^A5^B1, the form found in the
            // decrypted license.
            return GetMacAddress().Replace(ORG_MAC_ADDRESS_SEPERATOR, LIC_MAC_ADDRESS_SEPERATOR);
        }

        /// <summary>
        /// This private method is used to retrieve License Key value stored in registry or in the license file
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        private string GetMachineLicenseKeyValue()
        {
            string licenseKey = string.Empty;
            // The registry is tried first. Nothing stored gives an empty key, which validation
            // reports as an invalid key.
            if (mRegistryKey != null && mRegistryKey.GetValue(REGISTRY_LICENSE_KEY) != null)
            {
                licenseKey = mRegistryKey.GetValue(REGISTRY_LICENSE_KEY).ToString();
            }
            else if (!string.IsNullOrEmpty(mLicenseFile) && File.Exists(mLicenseFile))
            {
                StreamReader sr = new StreamReader(mLicenseFile);
                licenseKey = sr.ReadToEnd();
                sr.Close();
            }
            return licenseKey;
        }
    }
}
