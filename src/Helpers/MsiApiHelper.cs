namespace ElvoNia.AgentCleanupTool.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Text;

    using ElvoNia.AgentCleanupTool.Base;

    // ReSharper disable InconsistentNaming

    /// <summary>
    /// This class wraps the Windows Installer API
    /// </summary>
    internal class MsiApiHelper : MsiHelperBase
    {
        /// <summary>
        /// Gets the install folder for product code.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns></returns>
        internal sealed override string GetInstallFolderForProductCode(MsiGuid productCode)
        {
            // bufferSize is counted in characters and is passed by reference, so it must match the
            // capacity given to sb. Any nonzero status becomes an exception, including the one
            // returned when the value does not fit; the call is not repeated with a larger buffer.
            uint bufferSize = 1024;
            var sb = new StringBuilder((int)bufferSize);

            // The product code is passed as a StringBuilder because the imported signatures
            // declare every string parameter as a StringBuilder.
            StringBuilder sbProductCode = productCode.ToStringBuilder();
            StringBuilder sbAttribute = new StringBuilder("InstallLocation");

            int ret = NativeMethods.MsiGetProductInfo(sbProductCode, sbAttribute, sb, ref bufferSize);

            // An unknown product also gives a nonzero status. Callers therefore get an exception,
            // never an empty string, when the product is not registered.
            if (ret != 0)
            {
                var msg = $"Error in MsiGetProductInfo(): 0x{ret:X8}";
                Logging.TraceWriteLine(msg);
                throw new Win32Exception(ret, msg);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets the features for product code.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns></returns>
        internal sealed override List<string> GetFeaturesForProductCode(MsiGuid productCode)
        {
            // Guid length plus braces "{}" + char for ending \0
            const int MAX_FEATURE_CHARS = 39;
            // These buffers are reused for every call. Each successful call overwrites
            // featureName, so its text is copied out with ToString before the next call.
            var featureName = new StringBuilder(MAX_FEATURE_CHARS);
            var parent = new StringBuilder(MAX_FEATURE_CHARS); // unused

            // The index must start at 0 and rise by one per call. Enumeration ends only when the
            // installer reports that no items are left.
            uint dwIndex = 0;
            var returnList = new List<string>();

            // Post-increment means the first call uses index 0 and dwIndex is 1 afterwards.
            int ret = NativeMethods.MsiEnumFeatures(productCode.ToStringBuilder(), dwIndex++, featureName, parent);

            while (ret == NativeMethods.ERROR_SUCCESS)
            {
                returnList.Add(featureName.ToString());
                ret = NativeMethods.MsiEnumFeatures(productCode.ToStringBuilder(), dwIndex++, featureName, parent);
            }

            // An unknown product is treated like the end of the list. A product that is not
            // registered yields the names collected so far, usually an empty list, instead of
            // throwing.
            if (ret == NativeMethods.ERROR_NO_MORE_ITEMS || ret == NativeMethods.ERROR_UNKNOWN_PRODUCT)
            {
                return returnList;
            }

            var msg = $"Error in MsiEnumComponents(): 0x{ret:X8}";
            Logging.TraceWriteLine(msg);
            throw new Win32Exception(ret, msg);
        }

        /// <summary>
        /// Gets the dictionary of all component codes as keys and a list of Product codes as the value (that contains
        /// this component)
        /// </summary>
        /// <returns>
        /// A list of Product codes that contain this component
        /// </returns>
        internal sealed override Dictionary<MsiGuid, List<MsiGuid>> GetProductsWithComponents()
        {
            // This builds a product-to-components map from two nested enumerations: all
            // components, then the client products of each component.
            Logging.TraceWriteLine("Reading All Product Components");

            const int MAX_GUID_CHARS = 39;
            var componentCode = new StringBuilder(MAX_GUID_CHARS);
            uint componentIndex = 0;
            var returnDictionary = new Dictionary<MsiGuid, List<MsiGuid>>();

            // componentCode holds the current component and is also the input to MsiEnumClients.
            // The outer index is advanced only after the inner loop has finished with that buffer.
            int ret = NativeMethods.MsiEnumComponents(componentIndex++, componentCode);

            while (ret == NativeMethods.ERROR_SUCCESS)
            {
                MsiGuid currentComponentGuid;
                try
                {
                    // A component code that MsiGuid rejects is skipped. The outer index must still
                    // advance before continue, or the same index would be read forever.
                    currentComponentGuid = new MsiGuid(componentCode);
                }
                catch (ArgumentException)
                {
                    Logging.LogWarning($"Invalid component GUID '{componentCode}'. Skipping this!");
                    ret = NativeMethods.MsiEnumComponents(componentIndex++, componentCode);
                    continue;
                }

                // Each component gets a fresh product buffer, and its client index restarts at 0.
                var productCode = new StringBuilder(MAX_GUID_CHARS);
                uint dwIndex = 0;

                ret = NativeMethods.MsiEnumClients(componentCode, dwIndex++, productCode);

                while (ret == NativeMethods.ERROR_SUCCESS)
                {
                    MsiGuid currentProductGuid;
                    try
                    {
                        currentProductGuid = new MsiGuid(productCode);
                    }
                    catch (ArgumentException)
                    {
                        Logging.LogWarning($"Invalid ProductCode '{productCode}' under component '{componentCode}'. Skipping this!");

                        // Skipping this invalid GUID and skip to next
                        ret = NativeMethods.MsiEnumClients(componentCode, dwIndex++, productCode);
                        continue;
                    }

                    // Add or Update our collection with the current ProductCode and its (single) ComponentCode
                    AddComponentAndProductCode(returnDictionary, currentProductGuid, currentComponentGuid);

                    ret = NativeMethods.MsiEnumClients(componentCode, dwIndex++, productCode);
                }

                // The normal end of the inner loop is "no more items". A component without clients
                // is only logged and the scan moves on. Any other status aborts the whole scan,
                // discarding what was collected.
                if (ret == NativeMethods.ERROR_NO_MORE_ITEMS)
                {
                    ret = NativeMethods.MsiEnumComponents(componentIndex++, componentCode);
                }
                else if (ret == NativeMethods.ERROR_UNKNOWN_COMPONENT)
                {
                    Logging.LogWarning($"Component '{currentComponentGuid}' ({currentComponentGuid.ToRegistry()}) does not have any associated ProductCodes");
                    ret = NativeMethods.MsiEnumComponents(componentIndex++, componentCode);
                }
                else
                {
                    var msg = $"Error in MsiEnumClients(): 0x{ret:X8}";
                    Logging.TraceWriteLine(msg);
                    throw new Win32Exception(ret, msg);
                }
            }

            // ret here always comes from MsiEnumComponents. Only "no more items" counts as a
            // complete scan; any other status throws.
            if (ret != NativeMethods.ERROR_NO_MORE_ITEMS)
            {
                var msg = $"Error in MsiEnumComponents(): 0x{ret:X8}";
                Logging.TraceWriteLine(msg);
                throw new Win32Exception(ret, msg);
            }

            // Keys are product codes. Each value holds the components that reported that product
            // as a client, merged by AddComponentAndProductCode.
            return returnDictionary;
        }

        /// <summary>
        /// Uninstalls the product.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        internal sealed override void UninstallProduct(MsiGuid productCode)
        {
            // An uninstall is attempted only when the query reports Default. Advertised, absent or
            // broken products are logged and left untouched.
            if (this.IsProductInstalled(productCode))
            {
                Logging.TraceWriteLine($@"Product {productCode} is installed");
                Logging.LogWriteLine($"Attempting uninstall of {productCode}");
                Logging.TraceWriteLine(string.Empty);

                // The UI level must be set before MsiConfigureProduct so the removal runs without
                // dialogs. The setting applies to the whole process, and the previous level it
                // returns is not kept.
                NativeMethods.MsiSetInternalUI(NativeMethods.INSTALLUILEVEL.NONE, IntPtr.Zero);

                // Install level 0 is the default level. Requesting the Absent state removes the
                // product, and a nonzero status throws.
                int ret = NativeMethods.MsiConfigureProduct(productCode.ToStringBuilder(), 0, NativeMethods.INSTALLSTATE.Absent);
                if (ret != 0)
                {
                    var msg = $"Error in MsiConfigureProduct(): 0x{ret:X8}";
                    Logging.TraceWriteLine(msg);
                    throw new Win32Exception(ret, msg);
                }
            }
            else
            {
                Logging.TraceWriteLine($@"Product {productCode} is NOT installed");
            }
        }

        /// <summary>
        /// Determines whether [is product code installed] [the specified product code].
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns>
        ///   <c>true</c> if [is product code installed] [the specified product code]; otherwise, <c>false</c>.
        /// </returns>
        internal sealed override bool IsProductInstalled(MsiGuid productCode)
        {
            // Per http://msdn.microsoft.com/library/aa370136%28v=VS.85%29.aspx
            NativeMethods.INSTALLSTATE state = NativeMethods.MsiQueryProductState(productCode.ToStringBuilder());

            // Only Default counts as installed. Advertised shares value 1 with Removed, and it and
            // every negative state return false.
            return state == NativeMethods.INSTALLSTATE.Default;
        }

        /// <summary>
        /// Determines whether [is product code advertised] [the specified product code].
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns>
        ///   <c>true</c> if [is product code advertised] [the specified product code]; otherwise, <c>false</c>.
        /// </returns>
        internal sealed override bool IsProductAdvertised(MsiGuid productCode)
        {
            // Per http://msdn.microsoft.com/library/aa370136%28v=VS.85%29.aspx
            var state = NativeMethods.MsiQueryProductState(productCode.ToStringBuilder());
            // Only the Advertised state (value 1) returns true. An installed product reports
            // Default and returns false here.
            return state == NativeMethods.INSTALLSTATE.Advertised;
        }

        /// <summary>
        /// Gets the installed product codes from upgrade code.
        /// </summary>
        /// <param name="upgradeCode">The upgrade code.</param>
        /// <returns></returns>
        internal sealed override List<MsiGuid> GetInstalledProductCodesFromUpgradeCode(MsiGuid upgradeCode)
        {
            const int MAX_GUID_CHARS = 39;
            var productCode = new StringBuilder(MAX_GUID_CHARS);

            uint dwIndex = 0;
            var productCodesGuids = new List<MsiGuid>();

            // The reserved argument must be 0. The index starts at 0 and is post-incremented on
            // every call.
            int ret =
                NativeMethods.MsiEnumRelatedProducts(
                    upgradeCode.ToStringBuilder(),
                    0,
                    dwIndex++,
                    productCode);

            // Unlike the component scan, a malformed product code is not caught here. A MsiGuid
            // ArgumentException aborts the whole lookup.
            while (ret == NativeMethods.ERROR_SUCCESS)
            {
                // Convert ProductCode to GUID and add the guid to our local list
                productCodesGuids.Add(new MsiGuid(productCode));

                // Next iteration of the loop (increment index)
                ret = NativeMethods.MsiEnumRelatedProducts(
                    upgradeCode.ToStringBuilder(),
                    0,
                    dwIndex++,
                    productCode);
            }

            // Only "no more items" ends the enumeration normally. An unknown upgrade code or any
            // other status throws.
            if (ret != NativeMethods.ERROR_NO_MORE_ITEMS)
            {
                var msg = $"Error in MsiEnumRelatedProducts(): 0x{ret:X8}";
                Logging.TraceWriteLine(msg);
                throw new Win32Exception(ret, msg);
            }

            return productCodesGuids;
        }

        /// <summary>
        /// Gets the version for product code.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns></returns>
        internal sealed override Version GetVersionForProductCode(MsiGuid productCode)
        {
            string version = this.GetProductInfo(productCode, "VersionString");
            if (!Version.TryParse(version, out var returnVersion))
            {
                var msg = $@"Unable to parse Version information: '{version}'";
                Logging.TraceWriteLine(msg);
                throw new ArgumentException(msg, "VersionString");
            }

            return returnVersion;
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
            // Not available for API work
            return false;
        }

        /// <summary>
        /// Detects any known MSI cached folders.
        /// </summary>
        /// <returns></returns>
        internal override List<string> DetectInstallerFolders()
        {
            // Not available for API work
            return new List<string>();
        }

        /// <summary>
        /// Gets the product info.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <param name="attribute">The attribute.</param>
        /// <returns></returns>
        protected sealed override string GetProductInfo(MsiGuid productCode, string attribute)
        {
            // This follows the same 1024-character buffer rule as GetInstallFolderForProductCode.
            // The attribute name is passed through unchanged.
            uint bufferSize = 1024;
            var sb = new StringBuilder((int)bufferSize);

            StringBuilder sbProductCode = productCode.ToStringBuilder();
            StringBuilder sbAttribute = new StringBuilder(attribute);

            int ret = NativeMethods.MsiGetProductInfo(sbProductCode, sbAttribute, sb, ref bufferSize);

            if (ret != 0)
            {
                var msg = $"Error in MsiGetProductInfo() while attempting to read {attribute} value: 0x{ret:X8}";
                Logging.TraceWriteLine(msg);
                throw new Win32Exception(ret, msg);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Gets the installer's state of the product.
        /// </summary>
        /// <param name="productCode">The product code.</param>
        /// <returns></returns>
        internal static NativeMethods.INSTALLSTATE GetProductState(MsiGuid productCode)
        {
            return NativeMethods.MsiQueryProductState(productCode.ToStringBuilder());
        }

        /// <summary>
        /// Contains MSI API Native Methods
        /// </summary>
        internal class NativeMethods
        {
            #region Windows Native Methods

            /// <summary>
            /// Enumerates features associated with the product.
            /// </summary>
            /// <param name="productCode">Null terminated string containing the GUID whose features are to be enumerated.</param>
            /// <param name="iFeatureIndex">Zero-based index of next feature to be enumerated.</param>
            /// <param name="lpFeatureBuf">Buffer to receive null terminated feature name string.</param>
            /// <param name="lpParentBuf">Buffer to receive null terminated parent component string. Pass null to ignore this value.</param>
            /// <returns></returns>
            /// <remarks>
            /// http://msdn.microsoft.com/en-us/library/aa370559.aspx
            /// </remarks>
            [DllImport("msi.dll", CharSet = CharSet.Unicode)]
            internal static extern int MsiEnumFeatures(
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder productCode,
                uint /*DWORD* */ iFeatureIndex,
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpFeatureBuf,
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpParentBuf);

            /// <summary>
            /// Configures an installed product.
            /// </summary>
            /// <param name="productCode">
            /// The product code of the product to configure.
            /// </param>
            /// <param name="installLevel">
            /// The install level to be set for the product. Can be the directly specified integer numerical value or one of the values listed in Remarks.
            /// </param>
            /// <param name="installState">
            /// The install level to be set for the product. Can be the directly specified integer numerical value or one of the values listed in Remarks.
            /// Remarks MsiInstallState
            /// </param>
            /// <returns>
            /// The string's value contains the null-terminated string that represents the call return value described in the following Return Values table.
            /// </returns>
            /// <remarks>
            /// http://msdn.microsoft.com/library/aa370135.aspx
            /// </remarks>
            [DllImport("msi.dll", CharSet = CharSet.Unicode)]
            internal static extern int MsiConfigureProduct(
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder productCode,
                int installLevel,
                INSTALLSTATE installState);

            /// <summary>
            /// Enumerates related products that are currently installed on the computer by using the specified UpgradeCode.
            /// </summary>
            /// <param name="strUpgradeCode">
            /// Specifies the GUID of UpgradeCode needed to match the related products. Upgrade codes should always be double-Guid compressed.
            /// </param>
            /// <param name="reserved">
            /// This parameter must be zero.
            /// </param>
            /// <param name="iIndex">
            /// Specifies the zero-based index into array of the related products registered in the system. This index cannot be used across processes or system restarts. Must be in the range 0 to 1024 inclusive.
            /// </param>
            /// <param name="sbProductCode">
            /// Buffer for ProductCode that this Index maps into.
            /// </param>
            /// <returns></returns>
            /// <remarks>
            /// http://msdn.microsoft.com/library/aa370133.aspx
            /// </remarks>
            [DllImport("msi.dll", CharSet = CharSet.Unicode)]
            internal static extern int MsiEnumRelatedProducts(
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder strUpgradeCode,
                int reserved,
                uint /*DWORD*/ iIndex,
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder sbProductCode);

            /// <summary>
            /// Returns product information for published or installed products.
            /// </summary>
            /// <param name="szProduct">
            /// Product code of the product in the form "{ProductID}" for which the product information is requested.
            /// </param>
            /// <param name="szAttribute">
            /// Name of a predefined property to get.
            /// </param>
            /// <param name="buffer">
            /// The buffer that receives the null-terminated string containing the value of the requested state.
            /// </param>
            /// <param name="bufferSize">
            /// Number of characters to write to szValueBuf. If the product is not installed for the current user, pcchValueBuf returns the required size in characters of the run-time environment.
            /// </param>
            /// <returns></returns>
            /// <remarks>
            /// http://msdn.microsoft.com/library/aa370130.aspx
            /// </remarks>
            [DllImport("msi.dll", CharSet = CharSet.Unicode)]
            internal static extern int MsiGetProductInfo(
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder szProduct,
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder szAttribute,
                [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer,
                ref uint bufferSize);

            /// <summary>
            /// Returns the state of a product.
            /// </summary>
            /// <param name="szProduct">
            /// Pointer to a null-terminated string that contains the GUID of the product code. GUIDs can be presented with or without brackets.
            /// </param>
            /// <returns></returns>
            /// <remarks>
            /// http://msdn.microsoft.com/library/aa370136.aspx
            /// </remarks>
            [DllImport("msi.dll", CharSet = CharSet.Unicode)]
            internal static extern INSTALLSTATE MsiQueryProductState(
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder szProduct);

            /// <summary>
            /// Enumerates (sequentially) the installed MSI component GUIDs of all installed products. This function does not detect installed components beonging to other users on the computer.
            /// </summary>
            /// <param name="iComponentIndex">Zero-based index of the components to be enumerated.</param>
            /// <param name="lpComponentBuf">If function is successful, contains the installed MSI Component's GUID that corresponds to iComponentInde.</param>
            /// <returns></returns>
            /// <remarks>http://msdn.microsoft.com/en-us/library/aa370597.aspx</remarks>
            [DllImport("msi.dll", CharSet = CharSet.Unicode)]
            internal static extern int MsiEnumComponents(
                uint iComponentIndex,
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpComponentBuf);

            /// <summary>
            /// Returns a list of the installed MSI ProductCodes for the component that is specified by szComponent.
            /// </summary>
            /// <param name="szComponent">The MSI component GUID for which the associated ProductCode(s) (szProductBuf) are requested.</param>
            /// <param name="iProductIndex">Zero-based index. Specifies the Nth product code requested for component szComponent. To request the first product code from a given component, set iProductIndex to zero.</param>
            /// <param name="lpProductBuf">When the function returns successfully (no error codes). This string contains an installed product's code that includes the component specified by szComponent at the index specified by iProductIndex.</param>
            /// <returns></returns>
            /// <remarks>http://msdn.microsoft.com/en-us/library/aa370561.aspx</remarks>
            [DllImport("msi.dll", CharSet = CharSet.Unicode)]
            internal static extern int MsiEnumClients(
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder szComponent,
                uint iProductIndex,
                [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpProductBuf);

            /// <summary>
            /// Sets the level of user interface (UI) for package installation.
            /// </summary>
            /// <param name="dwUILevel">
            /// The UI level of the external user interface that replaces the default Windows Installer UI.
            /// </param>
            /// <param name="phWnd">
            /// Pointer to a window handle that replaces the Windows Installer message window, and is the parent for any windows created by the user interface level set in dwUILevel. This parameter must be NULL if dwUILevel defines INSTALLUILEVEL_NONE or INSTALLUILEVEL_READONLY.
            /// </param>
            /// <returns></returns>
            /// <remarks>
            /// http://msdn.microsoft.com/library/aa370557.aspx
            /// </remarks>
            [DllImport("msi.dll", CharSet = CharSet.Unicode)]
            internal static extern INSTALLUILEVEL MsiSetInternalUI(INSTALLUILEVEL dwUILevel, IntPtr phWnd);
            #endregion

            #region Windows Native constants
            /// <summary>
            /// The action completed successfully.
            /// </summary>
            internal const uint ERROR_SUCCESS = 0x0;

            /// <summary>
            /// No more items available
            /// </summary>
            internal const uint ERROR_NO_MORE_ITEMS = 259;

            /// <summary>
            /// Product is unknown
            /// </summary>
            internal const uint ERROR_UNKNOWN_PRODUCT = 1605;

            /// <summary>
            /// Unknown component error code
            /// </summary>
            internal const uint ERROR_UNKNOWN_COMPONENT = 1607;

            /// <summary>
            /// Max chars in a string for a GUID component, includes room for trailing NULL
            /// </summary>
            internal const int MAX_FEATURE_CHARS = 39;

            #region Enumerations

            /// <summary>
            /// The values that can be returned as state of an installed product.
            /// </summary>
            internal enum INSTALLSTATE
            {
                /// <summary>
                /// The product is not registered to have the feature.
                /// </summary>
                NotUsed = -7,

                /// <summary>
                /// Configuration data for the product is corrupt.
                /// </summary>
                BadConfig = -6,

                /// <summary>
                /// An installation for this product is in progress.
                /// </summary>
                Incomplete = -5,

                /// <summary>
                /// The feature does not have its source files available. This can indicate that the user has chosen not to install the optional feature.
                /// </summary>
                SourceAbsent = -4,

                /// <summary>
                /// The return buffer is too small.
                /// </summary>
                MoreData = -3,

                /// <summary>
                /// An invalid parameter was passed to the function.
                /// </summary>
                InvalidArgument = -2,

                /// <summary>
                /// Product is not installed
                /// </summary>
                Unknown = -1,

                /// <summary>
                /// An unrecoverable error occurred during installation.
                /// </summary>
                Broken = 0,

                /// <summary>
                /// The product is advertised but not installed.
                /// </summary>
                Advertised = 1,

                /// <summary>
                /// The feature is not installed.
                /// </summary>
                Removed = 1,

                /// <summary>
                /// The feature is not installed.
                /// </summary>
                Absent = 2,

                /// <summary>
                /// The feature is installed on the local drive.
                /// </summary>
                Local = 3,

                /// <summary>
                /// The feature will be run from the source directory.
                /// </summary>
                Source = 4,

                /// <summary>
                /// The feature is installed according to its default condition.
                /// 
                /// </summary>
                Default = 5,
            }

            /// <summary>
            /// The values that specify the level of user interface to be set for the package installation.
            /// </summary>
            internal enum INSTALLUILEVEL
            {
                /// <summary>
                /// Leave unchanged
                /// </summary>
                NOCHANGE = 0,

                /// <summary>
                /// Installer is using the basic user interface.
                ///
                /// If dwUILevel includes INSTALLUILEVEL_BASIC, only basic dialog boxes such as the Progress, Error, and Source
                /// Resolution dialog boxes are displayed; the UI is not fully decorated. Installers are recommended to use the
                /// basic UI unless they have a specific need for the reduced or full UI.
                /// </summary>
                DEFAULT = 1,

                /// <summary>
                /// Windows Installer suppresses all user interfaces.
                /// 
                /// If dwUILevel equals this value, Windows Installer tries to use the external UI before reverting to INSTALLUILEVEL_NONE
                /// mode. If the external UI is not used, Windows Installer will prompt the user for information only if necessary to
                /// install the product.
                /// </summary>
                NONE = 2,

                /// <summary>
                /// Installer is using the basic user interface.
                /// 
                /// Basic UI will display only basic dialog boxes such as the Progress, Error, and Source Resolution dialog boxes.
                /// The UI is not fully decorated.
                /// </summary>
                BASIC = 3,

                /// <summary>
                /// Installer is using the reduced user interface.
                /// 
                /// Reduced UI displays the full UI except the cancel button, title text, navigation back button, logo, and dialog title.
                /// </summary>
                REDUCED = 4,

                /// <summary>
                /// Installer is using the full user interface.
                /// 
                /// The full UI displays all UI dialog boxes.
                /// </summary>
                FULL = 5,

                /// <summary>
                ///  Flag can be passed in addition to another INSTALLUILEVEL value to indicate that the last message box of the installation should
                ///  be a modal message box reporting success or failure of the installation, even if UI level is set to none. Allows an installer
                ///  executed in UI-less mode to provide a dialog box at the end of the installation reporting the success of the failure of the installation.
                /// </summary>
                ENDDIALOG = 0x80,

                /// <summary>
                /// Progress only
                /// </summary>
                PROGRESSONLY = 0x40,

                /// <summary>
                /// Hides cancel button
                /// </summary>
                HIDECANCEL = 0x20,

                /// <summary>
                /// Show source resolution
                /// </summary>
                SOURCERESONLY = 0x100,
            }

            #endregion
            #endregion
        }
    }
}
