/*
 * Compares two MsiDetectionResults sets, passed in as the API side and the registry side, and
 * reports whether they disagree. CompareMsiResults drives the work by calling one of two one-way
 * helpers for each pair of collections, once in each direction, because each helper only reports
 * items of its first argument that its second lacks. Every check runs even after a mismatch is
 * found, so one pass logs all differences. The helpers share no state, and their results are OR-ed
 * into the single flag returned to the caller.
 */
namespace ElvoNia.AgentCleanupTool.Helpers
{
    using System.Collections.Generic;

    using ElvoNia.AgentCleanupTool.Base;

    /// <summary>
    /// This class provides methods used for validating MSI information
    /// </summary>
    internal static class MsiValidator
    {
        /// <summary>
        /// Returns true if any of the twelve one-way checks finds an extra item. Both arguments and
        /// each collection they expose must be non-null, because the helpers read Count on them
        /// before comparing.
        /// </summary>
        internal static bool CompareMsiResults(
            MsiHelperBase.MsiDetectionResults apiResults,
            MsiHelperBase.MsiDetectionResults registryResults)
        {
            // This flag only ever changes from false to true, so a single failed check makes the
            // method return true whatever the later checks find.
            bool hasMismatch = false;
            Logging.LogWriteLine("Validating Msi information.", LogOutputLevels.Verbose);

            // Handle any parity issues (due to an upgrade or installation)

            // Whole dictionary tests
            Logging.LogWriteLine("Checking detected product/component codes (All software). Api -> Registry", LogOutputLevels.Verbose);
            // Running the same pair twice with the arguments swapped makes the comparison
            // symmetric. With API {P1:[C1,C2]} and registry {P1:[C1]}, this call finds C2 missing
            // and returns true, while the swapped call below returns false.
            if (CompareProductComponentDictionary(
                apiResults.AllProductComponentCodes,
                registryResults.AllProductComponentCodes))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            Logging.LogWriteLine("Checking detected product/component codes (All software). Registry -> Api", LogOutputLevels.Verbose);
            if (CompareProductComponentDictionary(
                registryResults.AllProductComponentCodes,
                apiResults.AllProductComponentCodes))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            // This is the same two-way dictionary check, applied to the ProductComponentCodes
            // subset instead of the full AllProductComponentCodes set.
            Logging.LogWriteLine("Checking detected product/component codes (Qualavo/ElvoNia only). Api -> Registry", LogOutputLevels.Verbose);
            if (CompareProductComponentDictionary(
                apiResults.ProductComponentCodes,
                registryResults.ProductComponentCodes))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            Logging.LogWriteLine("Checking detected product/component codes (Qualavo/ElvoNia only). Registry -> Api", LogOutputLevels.Verbose);
            if (CompareProductComponentDictionary(
                registryResults.ProductComponentCodes,
                apiResults.ProductComponentCodes))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            // From here four list pairs are compared the same way, each in both directions: cached
            // files, features, product codes and upgrade codes.
            Logging.LogWriteLine("Checking detected cached Msi file(s). Registry -> Api", LogOutputLevels.Verbose);
            if (CompareLists(registryResults.CachedMsiFiles, apiResults.CachedMsiFiles))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            Logging.LogWriteLine("Checking detected cached Msi file(s). Api -> Registry", LogOutputLevels.Verbose);
            if (CompareLists(apiResults.CachedMsiFiles, registryResults.CachedMsiFiles))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            // Check the contents (this also will be asymmetrical)
            Logging.LogWriteLine("Checking detected product feature(s). Registry -> Api", LogOutputLevels.Verbose);
            if (CompareLists(registryResults.FeatureProductCodes, apiResults.FeatureProductCodes))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            Logging.LogWriteLine("Checking detected product feature(s). Api -> Registry", LogOutputLevels.Verbose);
            if (CompareLists(apiResults.FeatureProductCodes, registryResults.FeatureProductCodes))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            Logging.LogWriteLine("Checking detected product code(s). Registry -> Api", LogOutputLevels.Verbose);
            if (CompareLists(registryResults.ProductProductCodes, apiResults.ProductProductCodes))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            Logging.LogWriteLine("Checking detected product code(s). Api -> Registry", LogOutputLevels.Verbose);
            if (CompareLists(apiResults.ProductProductCodes, registryResults.ProductProductCodes))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            Logging.LogWriteLine("Checking detected upgrade product code(s). Registry -> Api", LogOutputLevels.Verbose);
            if (CompareLists(registryResults.UpgradeProductCodes, apiResults.UpgradeProductCodes))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            Logging.LogWriteLine("Checking detected upgrade product code(s). Api -> Registry", LogOutputLevels.Verbose);
            if (CompareLists(apiResults.UpgradeProductCodes, registryResults.UpgradeProductCodes))
            {
                Logging.LogWriteLine("Mismatch detected.", LogOutputLevels.Verbose);
                hasMismatch = true;
            }

            // The summary line is written once, after all twelve checks, and only when at least
            // one check failed.
            if (hasMismatch)
            {
                Logging.LogWriteLine("Mismatch between what the API and Registry returned.", LogOutputLevels.Quiet);
            }

            Logging.LogWriteLine("Done validating Msi information.");
            return hasMismatch;
        }

        /// <summary>
        /// This method will check for a mismatch on the two dictionaries (Keys and values).
        /// </summary>
        /// <param name="firstDictionary">The first dictionary.</param>
        /// <param name="secondDictionary">The second dictionary.</param>
        /// <returns></returns>
        private static bool CompareProductComponentDictionary(
            Dictionary<MsiGuid, List<MsiGuid>> firstDictionary,
            Dictionary<MsiGuid, List<MsiGuid>> secondDictionary)
        {
            bool hasMismatch = false;

            Logging.TraceWriteLine($"Comparing dictionaries. First dictionary has {firstDictionary.Count} items. Second has {secondDictionary.Count} items.");

            // Only the keys of the first dictionary are walked. Products or components present
            // only in the second are not noticed here, which is why the caller repeats the call
            // with the arguments swapped.
            foreach (var firstKvp in firstDictionary)
            {
                Logging.TraceWriteLine($"Comparing item: '{firstKvp.Key}' ({firstKvp.Value.Count} child items)");

                // A product missing from the second dictionary counts as one mismatch, and its
                // component list is not examined further.
                if (secondDictionary.ContainsKey(firstKvp.Key))
                {
                    // Compare all sub keys
                    foreach (var subValue in firstKvp.Value)
                    {
                        // Each component of this product that the second dictionary's list lacks
                        // sets the flag. The lookup uses List.Contains, so matching rests on
                        // MsiGuid equality, and duplicate entries in the first list are each
                        // checked separately.
                        if (secondDictionary[firstKvp.Key].Contains(subValue) == false)
                        {
                            Logging.LogWarning($"Found component mismatch. Additional item: {firstKvp.Key} ({firstKvp.Key.ToRegistry()})");
                            hasMismatch = true;
                        }
                    }
                }
                else
                {
                    Logging.LogWarning($"Found product mismatch. Additional item: {firstKvp.Key} ({firstKvp.Key.ToRegistry()})");
                    hasMismatch = true;
                }
            }

            // The result is also false when the first dictionary is empty, whatever the second
            // dictionary holds.
            return hasMismatch;
        }

        /// <summary>
        /// This will look and report any extra item in the "First List" that is not in the "Second List" (This method will not detect any mismatch
        /// if a value in the "Second List" is not in the "First List").
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="firstList">The first list.</param>
        /// <param name="secondList">The second list.</param>
        /// <returns></returns>
        private static bool CompareLists<T>(List<T> firstList, List<T> secondList)
        {
            bool hasMismatch = false;

            // Count is read on both lists before the loop, so a null list throws here instead of
            // yielding a result.
            Logging.TraceWriteLine($"Comparing Lists: First list count:{firstList.Count}. Second list count: {secondList.Count}");

            // With first [A, B, B] and second [B, C], one warning is logged for A and the method
            // returns true. C is not reported until the caller swaps the lists. A missing value
            // that appears twice in the first list is logged once per occurrence.
            foreach (T value in firstList)
            {
                // List.Contains uses the default equality for T, so string entries compare
                // case-sensitively, and each item costs a linear scan of the second list.
                if (secondList.Contains(value) == false)
                {
                    Logging.LogWarning($"List item mismatch. Additional item: '{value}'");
                    hasMismatch = true;
                }
            }

            return hasMismatch;
        }
    }
}
