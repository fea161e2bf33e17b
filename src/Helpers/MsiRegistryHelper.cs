namespace ElvoNia.AgentCleanupTool.Helpers
{
    using System;
    using System.Collections.Generic;

    using ElvoNia.AgentCleanupTool.Base;

    // ReSharper disable InconsistentNaming

    /// <summary>
    /// This class provides helper methods for the MSI registry (get)
    /// </summary>
    internal class MsiRegistryHelper : MsiHelperBase
    {
        /// <summary>
        /// Removes the installer folder value.
        /// </summary>
        /// <param name="folderKey">The folder key.</param>
        internal static void RemoveInstallerFolderValue(string folderKey)
        {
            // Remove the registry entry if everything else failed
            RegistryHelper.DeleteHKLMValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders", folderKey, false);
        }

        /// <summary>
        /// Removes the add remove program.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        internal static void RemoveAddRemoveProgram(MsiGuid productCode)
        {
            // The Uninstall key is named with the default string form of the product code, not the
            // ToRegistry form used under the Installer keys.
            RegistryHelper.DeleteHKLMKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}");
        }

        /// <summary>
        /// Removes the component for product.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <param name="componentCode">The component code.</param>
        internal static void RemoveComponentForProduct(MsiGuid productCode, MsiGuid componentCode)
        {
            // The component might be installed for a single user, or globally
            foreach (string userSid in RegistryHelper.EnumHKLMSubkeys(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData"))
            {
                // One delete is issued per user SID, so per-user and machine-wide registrations of
                // the component are both covered.
                RegistryHelper.DeleteHKLMValue(
                    $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\{userSid}\Components\{componentCode.ToRegistry()}",
                    productCode.ToRegistry(),
                    true);
            }
        }

        /// <summary>
        /// This deletes only the HKCR Features record of the product; the per-user UserData entries
        /// are not touched here.
        /// </summary>
        internal static void RemoveFeature(MsiGuid productCode)
        {
            // Remove old Installer Record
            RegistryHelper.DeleteHKCRKey($@"Installer\Features\{productCode.ToRegistry()}");
        }

        /// <summary>
        /// The HKCR product record is deleted first. It is removed even when the UserData key is
        /// missing and the method returns early.
        /// </summary>
        internal static void RemoveProduct(MsiGuid productCode)
        {
            // Remove old Installer Product Record
            RegistryHelper.DeleteHKCRKey($@"Installer\Products\{productCode.ToRegistry()}");

            // A null result means the UserData key could not be enumerated. This is logged and the
            // per-user cleanup is skipped.
            string[] userSids = RegistryHelper.EnumHKLMSubkeys(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData");
            if (userSids == null)
            {
                Logging.LogWarning(@"Empty MSI UserData key.");
                return;
            }

            foreach (string userSid in userSids)
            {
                // The delete is issued under every SID, whether or not the product was registered
                // for that user.
                RegistryHelper.DeleteHKLMKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\{userSid}\Products\{productCode.ToRegistry()}");
            }
        }

        /// <summary>
        /// Removes the upgrade code.
        /// </summary>
        /// <param name="upgradeCode">The upgrade code.</param>
        internal static void RemoveUpgradeCode(MsiGuid upgradeCode)
        {
            // Per http://msdn.microsoft.com/en-us/library/aa371434.aspx Section 7 Step 6
            RegistryHelper.DeleteHKCRKey($@"Installer\UpgradeCodes\{upgradeCode.ToRegistry()}");
            // Upgrade codes are registered in both HKCR and HKLM, so both keys are deleted.
            RegistryHelper.DeleteHKLMKey($@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\{upgradeCode.ToRegistry()}");
        }

        /// <summary>
        /// Detects any known MSI cached folders.
        /// </summary>
        /// <returns></returns>
        internal sealed override List<string> DetectInstallerFolders()
        {
            // Matching is a case-insensitive prefix test against each agent folder after
            // environment expansion. For example, "%ProgramFiles%\X" expands to "C:\Program
            // Files\X" and matches the value "C:\PROGRAM FILES\X\Bin\". A value is added once for
            // each agent folder that prefixes it.
            var msiFolders = new List<string>();

            foreach (string keyValue in RegistryHelper.EnumHKLMValues(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Folders"))
            {
                foreach (string agentFolder in AgentCleanupInfo.AgentFolders)
                {
                    if (keyValue.ToUpperInvariant().StartsWith(
                        Environment.ExpandEnvironmentVariables(agentFolder).ToUpperInvariant()))
                    {
                        msiFolders.Add(keyValue);
                    }
                }
            }

            return msiFolders;
        }

        /// <summary>
        /// Determines whether the product has a corresponding Add/Remove Program item.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns>
        ///   <c>true</c> if [has add remove item] [the specified product code]; otherwise, <c>false</c>.
        /// </returns>
        internal sealed override bool HasAddRemoveItem(MsiGuid productCode)
        {
            // Only the existence of the Uninstall key is checked; its contents are not read.
            if (RegistryHelper.CheckHKLMKeyExists(
                $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the install folder for product code.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns></returns>
        internal sealed override string GetInstallFolderForProductCode(MsiGuid productCode)
        {
            // This reads the Uninstall entry, keyed by the default string form of the product
            // code, rather than the installer's InstallProperties.
            return RegistryHelper.GetHKLMValueString(
                $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{productCode}",
                "InstallLocation");
        }

        /// <summary>
        /// Gets the features for product code.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns></returns>
        internal sealed override List<string> GetFeaturesForProductCode(MsiGuid productCode)
        {
            // Get wow6432 or 64-bit OS version
            string[] featureNames = RegistryHelper.EnumHKCRValues(@"Installer\Features\" + productCode.ToRegistry());
            // A missing key yields null, not an empty list, so callers must handle null.
            if (featureNames == null)
            {
                // Skip this, no valid values
                return null;
            }

            // Convert to more familiar generic List
            return new List<string>(featureNames);
        }

        /// <summary>
        /// Gets the products with components.
        /// 
        /// Handles multiple users
        /// </summary>
        /// <returns></returns>
        internal sealed override Dictionary<MsiGuid, List<MsiGuid>> GetProductsWithComponents()
        {
            var returnDictionary = new Dictionary<MsiGuid, List<MsiGuid>>();

            // A missing UserData key gives an empty map rather than an exception.
            string[] sids = RegistryHelper.EnumHKLMSubkeys(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData");
            if (sids == null)
            {
                // Skip this, no valid values
                Logging.LogWarning("Empty MSI UserData key.");
                return returnDictionary;
            }

            foreach (string currentUserSid in sids)
            {
                // Get all current values
                string[] componentSubkeys = RegistryHelper.EnumHKLMSubkeys(
                    $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\{currentUserSid}\Components");
                // A user without a Components key is skipped and the remaining users are still
                // scanned.
                if (componentSubkeys == null)
                {
                    // No components, skip
                    Logging.LogWarning($"Missing MSI User Components key for user: '{currentUserSid}'.");
                    continue;
                }

                foreach (string componentSubkey in componentSubkeys)
                {
                    // Get all current values
                    string[] currentProductKeys = RegistryHelper.EnumHKLMValues(
                        $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\{currentUserSid}\Components\{componentSubkey}");
                    // A component key with no values is skipped; the scan continues with the next
                    // component.
                    if (currentProductKeys == null)
                    {
                        // No products, skip
                        Logging.LogWarning($"Missing MSI User Components value for user: '{currentUserSid}' and Component: '{componentSubkey}'.");
                        continue;
                    }

                    // Enumerate and Add/Update our collection
                    foreach (string currentProductKey in currentProductKeys)
                    {
                        try
                        {
                            // Value names are product codes and subkey names are component codes,
                            // both in registry form. Both are parsed inside the try, so one
                            // invalid code skips only that pair.
                            var currentProductGuid = new MsiGuid(currentProductKey);
                            var componentGuid = new MsiGuid(componentSubkey);

                            AddComponentAndProductCode(returnDictionary, currentProductGuid, componentGuid);
                        }
                        catch (ArgumentException ex)
                        {
                            Logging.LogWarning("Invalid component GUID. Skipping this!\n" + ex);
                        }
                    }
                }
            }

            return returnDictionary;
        }

        /// <summary>
        /// Gets the installed product codes from upgrade code.
        /// </summary>
        /// <param name="upgradeCode">The upgrade code.</param>
        /// <returns></returns>
        internal sealed override List<MsiGuid> GetInstalledProductCodesFromUpgradeCode(MsiGuid upgradeCode)
        {
            // Results from HKCR come first, then HKLM. A code found in both places appears once.
            var returnList = new List<MsiGuid>();

            // Always check the current 32bit user (Wow6432Node or 64Bit OS)
            string[] productCodes = RegistryHelper.EnumHKCRValues(@"Installer\UpgradeCodes\" + upgradeCode.ToRegistry());

            if (productCodes != null)
            {
                foreach (string productCode in productCodes)
                {
                    // Add GUID's
                    var guidCode = new MsiGuid(productCode);
                    // Duplicate detection relies on the equality defined by MsiGuid. A malformed
                    // value name throws ArgumentException here, because it is not caught.
                    if (returnList.Contains(guidCode) == false)
                    {
                        returnList.Add(guidCode);
                    }
                }
            }

            // Global Installs
            productCodes = RegistryHelper.EnumHKLMValues(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes\" + upgradeCode.ToRegistry());

            if (productCodes != null)
            {
                foreach (string productCode in productCodes)
                {
                    // Add GUID's
                    var guidCode = new MsiGuid(productCode);
                    if (returnList.Contains(guidCode) == false)
                    {
                        returnList.Add(guidCode);
                    }
                }
            }

            // Return to the caller
            return returnList;
        }

        /// <summary>
        /// Uninstalls the product.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        internal override void UninstallProduct(MsiGuid productCode)
        {
            // The registry view cannot drive an uninstall.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Determines whether the specified product has been installed.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns>
        ///   <c>true</c> if the specified product is installed; otherwise, <c>false</c>.
        /// </returns>
        internal override bool IsProductInstalled(MsiGuid productCode)
        {
            // Check the current user (Wow6432Node or 64Bit) or Local Machine (Windows Installer)
            // More information at http://msdn.microsoft.com/en-us/library/aa370136(v=VS.85).aspx
            if (RegistryHelper.CheckHKCRKeyExists(@"Installer\Products\" + productCode.ToRegistry()))
            {
                // The HKCR record is checked first. A per-user UserData record under any SID also
                // counts as installed.
                return true;
            }

            string[] userSids = RegistryHelper.EnumHKLMSubkeys(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData");
            if (userSids == null)
            {
                // No User Entries (Windows Version < 2000?)
                Logging.LogWarning(@"Empty MSI UserData key.");
                return false;
            }

            foreach (string userSid in userSids)
            {
                if (RegistryHelper.CheckHKLMKeyExists(
                    $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\{userSid}\Products\{productCode.ToRegistry()}"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines whether the specified product has been advertised.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns>
        ///   <c>true</c> if the specified product is advertised; otherwise, <c>false</c>.
        /// </returns>
        internal override bool IsProductAdvertised(MsiGuid productCode)
        {
            throw new NotSupportedException(nameof(this.IsProductAdvertised));
        }

        /// <summary>
        /// Gets the version for the given product code.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns></returns>
        internal sealed override Version GetVersionForProductCode(MsiGuid productCode)
        {
            // DisplayVersion is read from InstallProperties. A null or unparsable value makes
            // TryParse fail and throws FormatException.
            string version = this.GetProductInfo(productCode, "DisplayVersion");

            if (!Version.TryParse(version, out var returnVersion))
            {
                throw new FormatException("Unable to parse Version information");
            }

            return returnVersion;
        }

        /// <summary>
        /// Gets the value of the attribute product info.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <param name="attribute">The (registry value) attribute name</param>
        /// <returns></returns>
        protected sealed override string GetProductInfo(MsiGuid productCode, string attribute)
        {
            // Some CS engine are Globally installed, some per user
            string[] userSids = RegistryHelper.EnumHKLMSubkeys(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData");
            // Null means the UserData key could not be enumerated; callers get null as for a
            // product that is not installed.
            if (userSids == null)
            {
                // No User Entries (Windows Version < 2000?)
                return null;
            }

            // The first SID that has a non-null value wins, in the order the subkeys are
            // enumerated.
            foreach (string userSid in userSids)
            {
                string value = RegistryHelper.GetHKLMValueString(
                    $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\{userSid}\Products\{productCode.ToRegistry()}\InstallProperties",
                    attribute);
                if (value != null)
                {
                    return value;
                }
            }

            // Not installed
            return null;
        }
    }
}
