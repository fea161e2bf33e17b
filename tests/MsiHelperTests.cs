/*
 * Checks the MSI helpers against products registered through MachineState, covering the API and
 * registry views, the advertised-only helper, the validator and uninstall.
 */
using System.Linq;

using ElvoNia.AgentCleanupTool;
using ElvoNia.AgentCleanupTool.Base;
using ElvoNia.AgentCleanupTool.Helpers;

using Xunit;

namespace IxvaLor.Tests
{
    public class MsiHelperTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so this constructor resets the machine
        /// before each one.
        /// </summary>
        public MsiHelperTests()
        {
            MachineState.Reset();
        }

        [Fact]
        public void BothViewsDetectTheInstalledProduct()
        {
            string cachedMsi = MachineState.AddProduct(MachineState.Installed, 5);
            MachineState.AddProduct(MachineState.Advertised, 1);
            MsiGuid product = MachineState.Installed.ProductCode;

            // Both helpers face the same assertions, so the API view and the registry view must
            // report the same data.
            foreach (MsiHelperBase helper in new MsiHelperBase[] { new MsiApiHelper(), new MsiRegistryHelper() })
            {
                MsiHelperBase.MsiDetectionResults results = helper.DetectMsiInfo();
                Assert.Contains(product, results.ProductProductCodes);
                Assert.Contains(product, results.UpgradeProductCodes);
                Assert.Contains(cachedMsi, results.CachedMsiFiles);
                // The product has two features, so its code appears once per feature.
                Assert.Equal(2, results.FeatureProductCodes.Count(code => code.Equals(product)));
                // The component order must match the order in which AddProduct registered them.
                Assert.Equal(new[] { MachineState.Component(MachineState.Installed, 1), MachineState.Component(MachineState.Installed, 2) },
                             results.ProductComponentCodes[product]);
            }
        }

        [Fact]
        public void AdvertisedHelperFindsOnlyTheAdvertisedProduct()
        {
            MachineState.AddProduct(MachineState.Installed, 5);
            MachineState.AddProduct(MachineState.Advertised, 1);

            MsiHelperBase.MsiDetectionResults results = new MsiAdvertisedInstallationsHelper().DetectMsiInfo();

            // This is an exact match, so the installed product must be left out.
            Assert.Equal(new[] { MachineState.Advertised.ProductCode }, results.ProductProductCodes);
            Assert.Equal(2, results.ProductComponentCodes[MachineState.Advertised.ProductCode].Count);
        }

        [Fact]
        public void ValidatorMatchesAgreeingViewsAndReportsADifference()
        {
            MachineState.AddProduct(MachineState.Installed, 5);
            // False here means no difference, because the store and the registry hold the same
            // product.
            Assert.False(MsiValidator.CompareMsiResults(new MsiApiHelper().DetectMsiInfo(), new MsiRegistryHelper().DetectMsiInfo()));

            MsiGuid extraComponent = MachineState.Component(MachineState.Installed, 3);
            // A third component is added to the registry only, so the two views stop agreeing.
            MachineState.SetValue(Microsoft.Win32.Registry.LocalMachine, $@"{MachineState.UserData}\Components\{extraComponent.ToRegistry()}",
                                  MachineState.Installed.ProductCode.ToRegistry(), "C:\\file");
            Assert.True(MsiValidator.CompareMsiResults(new MsiApiHelper().DetectMsiInfo(), new MsiRegistryHelper().DetectMsiInfo()));
        }

        [Fact]
        public void UninstallRemovesAnInstalledProductOnly()
        {
            MachineState.AddProduct(MachineState.Installed, 5);
            MachineState.AddProduct(MachineState.Advertised, 1);
            var api = new MsiApiHelper();

            // Both products are uninstalled, but only the installed one is expected to go.
            api.UninstallProduct(MachineState.Installed.ProductCode);
            api.UninstallProduct(MachineState.Advertised.ProductCode);

            Assert.False(api.IsProductInstalled(MachineState.Installed.ProductCode));
            Assert.True(api.IsProductAdvertised(MachineState.Advertised.ProductCode));
        }
    }
}
