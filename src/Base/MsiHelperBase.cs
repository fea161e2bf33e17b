namespace ElvoNia.AgentCleanupTool.Base
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// One view of Windows Installer (its API or its registry records) and the detection of the
    /// agent's products through it.
    /// </summary>
    internal abstract class MsiHelperBase
    {
        /// <summary>
        /// Gets the product codes to look for besides the agent versions (/ProductCodes).
        /// </summary>
        internal List<MsiGuid> ExtraProductCodes { get; } = new List<MsiGuid>();

        /// <summary>
        /// Gets the upgrade codes to look for besides the agent versions' (/UpgradeCodes).
        /// </summary>
        internal List<MsiGuid> ExtraUpgradeCodes { get; } = new List<MsiGuid>();

        internal abstract string GetInstallFolderForProductCode(MsiGuid productCode);

        internal abstract List<string> GetFeaturesForProductCode(MsiGuid productCode);

        internal abstract Dictionary<MsiGuid, List<MsiGuid>> GetProductsWithComponents();

        internal abstract void UninstallProduct(MsiGuid productCode);

        internal abstract bool IsProductInstalled(MsiGuid productCode);

        internal abstract bool IsProductAdvertised(MsiGuid productCode);

        internal abstract List<MsiGuid> GetInstalledProductCodesFromUpgradeCode(MsiGuid upgradeCode);

        internal abstract Version GetVersionForProductCode(MsiGuid productCode);

        internal abstract bool HasAddRemoveItem(MsiGuid productCode);

        /// <summary>
        /// Detects the installer folder records that lie in an agent folder.
        /// </summary>
        internal virtual List<string> DetectInstallerFolders()
        {
            return new List<string>();
        }

        /// <summary>
        /// Gets the path of the product's cached MSI (its LocalPackage).
        /// </summary>
        internal string GetCachedMsiFile(MsiGuid productCode)
        {
            return this.GetProductInfo(productCode, "LocalPackage");
        }

        /// <summary>
        /// Gets the file name of the product's MSI (its PackageName).
        /// </summary>
        internal string GetPackageName(MsiGuid productCode)
        {
            return this.GetProductInfo(productCode, "PackageName");
        }

        /// <summary>
        /// Reads the agent's products, their features, components, cached MSI files and the
        /// products of their upgrade codes.
        /// </summary>
        internal virtual MsiDetectionResults DetectMsiInfo()
        {
            var results = new MsiDetectionResults();
            Logging.LogWriteLine("Loading all installed products...", LogOutputLevels.Verbose);
            results.AllProductComponentCodes = this.GetProductsWithComponents();

            var upgradeCodes = new List<MsiGuid>(this.ExtraUpgradeCodes);
            var productCodes = new List<MsiGuid>(this.ExtraProductCodes);
            foreach (AgentVersionInfo item in AgentCleanupInfo.AgentVersions)
            {
                upgradeCodes.Add(item.UpgradeCode);
                productCodes.Add(item.ProductCode);
            }

            foreach (MsiGuid upgradeCode in upgradeCodes)
            {
                Logging.LogWriteLine($"Checking upgrade code {upgradeCode}", LogOutputLevels.Verbose);
                foreach (MsiGuid productCode in this.GetInstalledProductCodesFromUpgradeCode(upgradeCode))
                {
                    Logging.TraceWriteLine($"Found ProductCode {productCode} for UpgradeCode {upgradeCode}");
                    AddOnce(results.UpgradeProductCodes, productCode);
                    AddOnce(productCodes, productCode);
                }
            }

            foreach (MsiGuid productCode in productCodes)
            {
                Logging.LogWriteLine($"Checking product code {productCode}", LogOutputLevels.Verbose);
                if (results.ProductProductCodes.Contains(productCode) || !this.IsProductInstalled(productCode))
                {
                    continue;
                }

                results.ProductProductCodes.Add(productCode);
                string cachedMsiFile = this.GetCachedMsiFile(productCode);
                if (!string.IsNullOrEmpty(cachedMsiFile))
                {
                    results.CachedMsiFiles.Add(cachedMsiFile);
                }

                foreach (string feature in this.GetFeaturesForProductCode(productCode) ?? new List<string>())
                {
                    Logging.TraceWriteLine($"Detected feature: '{feature}' for ProductCode: '{productCode}'");
                    results.FeatureProductCodes.Add(productCode);
                }

                if (results.AllProductComponentCodes.TryGetValue(productCode, out List<MsiGuid> components))
                {
                    foreach (MsiGuid componentCode in components)
                    {
                        AddComponentAndProductCode(results.ProductComponentCodes, productCode, componentCode);
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Adds the component to the product's list, creating the list for a new product.
        /// </summary>
        internal static void AddComponentAndProductCode(Dictionary<MsiGuid, List<MsiGuid>> productComponents, MsiGuid productCode, MsiGuid componentCode)
        {
            if (!productComponents.TryGetValue(productCode, out List<MsiGuid> components))
            {
                components = new List<MsiGuid>();
                productComponents.Add(productCode, components);
            }

            AddOnce(components, componentCode);
        }

        protected abstract string GetProductInfo(MsiGuid productCode, string attribute);

        private static void AddOnce(List<MsiGuid> list, MsiGuid code)
        {
            if (!list.Contains(code))
            {
                list.Add(code);
            }
        }

        /// <summary>
        /// What DetectMsiInfo found.
        /// </summary>
        internal class MsiDetectionResults
        {
            /// <summary>
            /// Gets or sets the components of every product on the machine, by product code.
            /// </summary>
            internal Dictionary<MsiGuid, List<MsiGuid>> AllProductComponentCodes { get; set; } = new Dictionary<MsiGuid, List<MsiGuid>>();

            /// <summary>
            /// Gets the components of the agent's products, by product code.
            /// </summary>
            internal Dictionary<MsiGuid, List<MsiGuid>> ProductComponentCodes { get; } = new Dictionary<MsiGuid, List<MsiGuid>>();

            internal List<string> CachedMsiFiles { get; } = new List<string>();

            /// <summary>
            /// Gets the product code once for each of its features.
            /// </summary>
            internal List<MsiGuid> FeatureProductCodes { get; } = new List<MsiGuid>();

            /// <summary>
            /// Gets the agent's products that are installed.
            /// </summary>
            internal List<MsiGuid> ProductProductCodes { get; } = new List<MsiGuid>();

            /// <summary>
            /// Gets the products found from the upgrade codes.
            /// </summary>
            internal List<MsiGuid> UpgradeProductCodes { get; } = new List<MsiGuid>();
        }
    }
}
