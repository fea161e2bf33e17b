/*
 * Finds agent products that Windows Installer reports as advertised, and collects what a cleanup
 * needs for each one. DetectMsiInfo loads the component lists of all products once, then goes
 * through the known agent versions. For each advertised product code it records the code, its
 * cached msi path, one feature entry per feature and its components, all in one results object.
 */
using System.Collections.Generic;

namespace ElvoNia.AgentCleanupTool.Helpers
{
    class MsiAdvertisedInstallationsHelper : MsiRegistryHelper
    {
        /// <summary>
        /// Overrides the base check so that "installed" here means advertised only; a product in
        /// any other install state returns false.
        /// </summary>
        internal override bool IsProductInstalled(MsiGuid productCode)
        {
            return IsProductAdvertised(productCode);
        }

        internal bool IsProductAdvertised(MsiGuid productCode)
        {
            // Only the Advertised state counts, so any other state, including a product that is
            // absent, gives false.
            return MsiApiHelper.GetProductState(productCode) == MsiApiHelper.NativeMethods.INSTALLSTATE.Advertised;
        }

        internal override MsiDetectionResults DetectMsiInfo()
        {
            MsiDetectionResults returnResults = new MsiDetectionResults();
            Logging.LogWriteLine("Loading all installed products...", LogOutputLevels.Verbose );
            // Loaded once before the loop, so each agent version looks up its components in this
            // map instead of querying again.
            returnResults.AllProductComponentCodes = GetProductsWithComponents();
            Logging.LogWriteLine(string.Format( "{0} product(s) found.", returnResults.AllProductComponentCodes.Count ), LogOutputLevels.Verbose );

            foreach( AgentVersionInfo item in AgentCleanupInfo.AgentVersions )
            {
                Logging.TraceWriteLine(
                    string.Format( "Checking for msi advertised items for ProductCode: '{0}' v{1} ({2})",
                        item.ProductCode,
                        item.AgentVersion, item.ProductCode.ToRegistry() )
                    );
                if (IsProductAdvertised( item.ProductCode ) )
                {
                    Logging.TraceWriteLine( string.Format( "Found Agent ProductCode: {0}", item.ProductCode ) );

                    returnResults.ProductProductCodes.Add( item.ProductCode );

                    string cachedFileMsiPath = GetCachedMsiFile( item.ProductCode );
                    Logging.TraceWriteLine( "Found cached msi file entry: '" + cachedFileMsiPath + "'" );
                    returnResults.CachedMsiFiles.Add( cachedFileMsiPath );

                    List<string> features = GetFeaturesForProductCode( item.ProductCode );
                    if (features != null)
                    {
                        foreach (string feature in features)
                        {
                            Logging.TraceWriteLine( string.Format( "Detected feature: '{0}' for ProductCode: '{1}'", feature, item.ProductCode ) );
                            // The product code is added once per feature, so a product with three
                            // features appears three times; the feature name itself is only
                            // logged.
                            returnResults.FeatureProductCodes.Add( item.ProductCode );
                        }
                    }

                    List<MsiGuid> components;
                    // Products missing from the map, or mapped to null, add no components.
                    if( returnResults.AllProductComponentCodes.TryGetValue( item.ProductCode, out components ) && components != null )
                    {
                        foreach( MsiGuid compCode in components )
                        {
                            Logging.TraceWriteLine(
                                string.Format( "Found component '{0}' for ProductCode '{1}'", compCode, item.ProductCode )
                                );
                            AddComponentAndProductCode( returnResults.ProductComponentCodes, item.ProductCode, compCode );
                        }
                    }
                }
            }

            return returnResults;
        }
    }
}
