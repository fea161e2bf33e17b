/*
 * Runs one command-line action over the agent's leftovers. DoActions stores the options, decides
 * whether found items are removed and starts one step or the ordered set of steps. Each step lists
 * its candidates from AgentCleanupInfo and the options, and hands each item it finds to Item,
 * which reports it and, when removing, runs its removal. All steps share the result, which only
 * ever rises through Raise, and the rebootNeeded flag, which Remove and Services set when
 * something can only go at reboot. DoActions must set the options before any step runs, and it
 * reads the reboot flag only after the last step.
 */
namespace ElvoNia.AgentCleanupTool
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;

    using ElvoNia.AgentCleanupTool.Base;
    using ElvoNia.AgentCleanupTool.Helpers;

    /// <summary>
    /// Runs the actions that detect, clean up or check the agent's installations. Each step finds
    /// its items from AgentCleanupInfo and, in a cleanup, removes them.
    /// </summary>
    internal class CleanupSteps
    {
        /// <summary>
        /// The trailing backslash lets a service name be appended directly, as in
        /// SYSTEM\CurrentControlSet\Services\feAgentSvc.
        /// </summary>
        private const string ServicesKey = @"SYSTEM\CurrentControlSet\Services\";

        /// <summary>
        /// Set at the start of DoActions; every step reads it, so no step may run before that.
        /// </summary>
        private ToolOptions options;
        /// <summary>
        /// When false, Item only reports what it finds, as in Detect, CheckMSI and the detect-only
        /// advertised action.
        /// </summary>
        private bool removeItems;
        /// <summary>
        /// Set by a removal that is finished only at reboot; Item resets and restores it around
        /// each removal.
        /// </summary>
        private bool rebootNeeded;
        /// <summary>
        /// Starts at Default and changes only through Raise, so it ends as the highest value any
        /// step reported.
        /// </summary>
        private ToolResults result = ToolResults.Default;

        /// <summary>
        /// Runs the action of the command line.
        /// </summary>
        /// <returns>The highest result of the run.</returns>
        internal ToolResults DoActions(ToolOptions toolOptions)
        {
            this.options = toolOptions;
            // Only these three actions remove items; StopService turns removal on further down so
            // that Item runs its stop action.
            this.removeItems = toolOptions.ActionToDo == ToolOptions.ToolAction.Cleanup ||
                               toolOptions.ActionToDo == ToolOptions.ToolAction.Remove ||
                               toolOptions.ActionToDo == ToolOptions.ToolAction.CleanupAdvertisedInstallations;
            switch (toolOptions.ActionToDo)
            {
                case ToolOptions.ToolAction.Detect:
                case ToolOptions.ToolAction.Cleanup:
                    this.RunSteps();
                    break;
                case ToolOptions.ToolAction.Remove:
                    // Remove only uninstalls through the Windows Installer API and leaves records,
                    // files and folders alone.
                    this.RunStep("Remove", this.MsiApiProducts);
                    break;
                case ToolOptions.ToolAction.CheckMSI:
                case ToolOptions.ToolAction.FixMSI:
                    this.RunStep(toolOptions.ActionToDo.ToString(), this.CheckCachedMsiFiles);
                    break;
                case ToolOptions.ToolAction.CleanupAdvertisedInstallations:
                case ToolOptions.ToolAction.DetectAdvertisedInstallations:
                    this.RunStep("Advertised", this.AdvertisedProducts);
                    break;
                case ToolOptions.ToolAction.StopService:
                    // Without this, Item would only report the services and processes;
                    // Services(false) stops without deleting, and Item then logs "Stopped".
                    this.removeItems = true;
                    this.RunStep("SCM", () => this.Services(false));
                    this.RunStep("Process", this.Processes);
                    break;
            }

            // A pending reboot sets the result to at least RebootRequired before StartReboot
            // decides whether to actually restart.
            if (this.rebootNeeded)
            {
                this.Raise(ToolResults.RebootRequired);
                this.StartReboot();
            }

            Logging.LogWriteLine($"Result: {this.result}", LogOutputLevels.Quiet);
            return this.result;
        }

        /// <summary>
        /// Runs the steps in /XHelp order: all of them, or those named by /Run, less those named by /Skip.
        /// </summary>
        private void RunSteps()
        {
            // Every name in ToolOptions.StepNames needs an entry here: the lookup below runs
            // outside RunStep's try, so a missing key would end the whole run instead of a single
            // step.
            var steps = new Dictionary<string, Action>
            {
                ["MsiApi"] = this.MsiApiProducts,
                ["MsiReg"] = this.MsiRegistryRecords,
                ["Winsock"] = this.WinsockProviders,
                ["COM"] = () => this.HkcrKeys(AgentCleanupInfo.ComClsids.Select(clsid => @"CLSID\" + clsid)),
                ["SCM"] = () => this.Services(true),
                ["Process"] = this.Processes,
                ["Startup"] = this.StartupValues,
                ["SecCat"] = () => this.Files(AgentCleanupInfo.SecurityCatalogFiles),
                ["ETL"] = () => this.Files(AgentCleanupInfo.EtlFiles),
                ["AV"] = () => this.HklmKeys(AgentCleanupInfo.MalwareProtectionKeys),
                ["Registry"] = () => this.HklmKeys(AgentCleanupInfo.RegistryKeys),
                ["File"] = () => this.Files(AgentCleanupInfo.Files),
                ["Folder"] = () => this.Folders(AgentCleanupInfo.AgentFolders.Concat(this.options.ProgramFolders), true),
                ["Job"] = () => this.Folders(AgentCleanupInfo.JobFolders, false),
            };

            // StepNames fixes the order, not the dictionary. /Skip wins over /Run: with /Run
            // MsiApi,File and /Skip File, only MsiApi runs.
            foreach (string name in ToolOptions.StepNames)
            {
                if ((this.options.RunSteps.Count == 0 || this.options.RunSteps.Contains(name)) && !this.options.SkipSteps.Contains(name))
                {
                    this.RunStep(name, steps[name]);
                }
            }
        }

        private void RunStep(string name, Action step)
        {
            Logging.LogWriteLine($"Step {name}:", LogOutputLevels.Verbose);
            // A failing step raises StepFailed and logs, but the steps after it still run.
            try
            {
                step();
            }
            catch (Exception ex)
            {
                Logging.LogWriteLine($"Step {name} failed: {ex.Message}", LogOutputLevels.Quiet);
                Logging.TraceWriteLine(ex.ToString());
                this.Raise(ToolResults.StepFailed);
            }
        }

        /// <summary>
        /// Reports an item that was found and, when removing, removes it.
        /// </summary>
        private void Item(string description, Action remove)
        {
            Logging.LogWriteLine("Found " + description);
            this.Raise(ToolResults.ItemsFound);
            if (!this.removeItems)
            {
                return;
            }

            // The flag is cleared so that only this item's removal can set it; if it does, the
            // item is not counted as removed.
            bool pendingBefore = this.rebootNeeded;
            this.rebootNeeded = false;
            remove();
            if (!this.rebootNeeded)
            {
                Logging.LogWriteLine((this.options.ActionToDo == ToolOptions.ToolAction.StopService ? "Stopped " : "Removed ") + description);
                this.Raise(ToolResults.ItemsRemoved);
            }

            // Restores a reboot need left by earlier items. If the first item needed a reboot and
            // the second was removed at once, the flag is true again after the second.
            this.rebootNeeded |= pendingBefore;
        }

        private void Raise(ToolResults value)
        {
            // Relies on the enum order of ToolResults: a lower value never overwrites a higher
            // one.
            if (value > this.result)
            {
                this.result = value;
            }
        }

        private T WithExtraCodes<T>(T helper)
            where T : MsiHelperBase
        {
            // DetectMsiInfo reads these lists, so the codes given on the command line must be
            // added before detection.
            helper.ExtraProductCodes.AddRange(this.options.ProductCodes);
            helper.ExtraUpgradeCodes.AddRange(this.options.UpgradeCodes);
            return helper;
        }

        private void MsiApiProducts()
        {
            MsiApiHelper api = this.WithExtraCodes(new MsiApiHelper());
            // ProductProductCodes already holds the installed products found through the upgrade
            // codes, so each of them is uninstalled as well.
            foreach (MsiGuid productCode in api.DetectMsiInfo().ProductProductCodes)
            {
                this.Item($"Windows Installer product {productCode}", () => api.UninstallProduct(productCode));
            }
        }

        private void MsiRegistryRecords()
        {
            MsiRegistryHelper registry = this.WithExtraCodes(new MsiRegistryHelper());
            MsiHelperBase.MsiDetectionResults results = registry.DetectMsiInfo();
            this.ProductRecords(results);

            IEnumerable<MsiGuid> upgradeCodes = AgentCleanupInfo.AgentVersions.Select(agent => agent.UpgradeCode).Concat(this.options.UpgradeCodes);
            // An upgrade code is reported only while the registry view still maps it to at least
            // one product code.
            foreach (MsiGuid upgradeCode in upgradeCodes.Where(code => registry.GetInstalledProductCodesFromUpgradeCode(code).Count > 0))
            {
                this.Item($"Windows Installer upgrade code {upgradeCode}", () => MsiRegistryHelper.RemoveUpgradeCode(upgradeCode));
            }

            // Only the agent versions' own product codes are checked here; codes from
            // /ProductCodes are not.
            foreach (MsiGuid productCode in AgentCleanupInfo.AgentVersions.Select(agent => agent.ProductCode).Where(registry.HasAddRemoveItem))
            {
                this.Item($"Add/Remove Programs entry {productCode}", () => MsiRegistryHelper.RemoveAddRemoveProgram(productCode));
            }

            foreach (string folder in registry.DetectInstallerFolders())
            {
                this.Item($"Windows Installer folder record {folder}", () => MsiRegistryHelper.RemoveInstallerFolderValue(folder));
            }
        }

        /// <summary>
        /// Reports, and when removing removes, the installer records of each product found.
        /// </summary>
        private void ProductRecords(MsiHelperBase.MsiDetectionResults results)
        {
            foreach (MsiGuid productCode in results.ProductProductCodes)
            {
                // One item covers all records of a product; if any of the removals below throws,
                // the rest of them are skipped and RunStep reports the step as failed.
                this.Item($"Windows Installer records of product {productCode}", () =>
                {
                    // Products without an entry in ProductComponentCodes skip the component
                    // removal and still lose their feature, product and Add/Remove Programs
                    // records.
                    if (results.ProductComponentCodes.TryGetValue(productCode, out List<MsiGuid> components))
                    {
                        components.ForEach(component => MsiRegistryHelper.RemoveComponentForProduct(productCode, component));
                    }

                    MsiRegistryHelper.RemoveFeature(productCode);
                    MsiRegistryHelper.RemoveProduct(productCode);
                    MsiRegistryHelper.RemoveAddRemoveProgram(productCode);
                });
            }
        }

        private void AdvertisedProducts()
        {
            // Uses the advertised-installations view of Windows Installer and the same record
            // removal as the MsiReg step; it reads no codes from the command line.
            this.ProductRecords(new MsiAdvertisedInstallationsHelper().DetectMsiInfo());
        }

        /// <summary>
        /// Compares the two views of Windows Installer and checks the agent's cached MSI files;
        /// with /FixMSI, copies each missing one back from the given folder.
        /// </summary>
        private void CheckCachedMsiFiles()
        {
            MsiApiHelper api = this.WithExtraCodes(new MsiApiHelper());
            MsiHelperBase.MsiDetectionResults apiResults = api.DetectMsiInfo();
            // A true result from CompareMsiResults raises MsiMismatch; the cached files are
            // checked whatever it returns.
            if (MsiValidator.CompareMsiResults(apiResults, this.WithExtraCodes(new MsiRegistryHelper()).DetectMsiInfo()))
            {
                this.Raise(ToolResults.MsiMismatch);
            }

            foreach (MsiGuid productCode in apiResults.ProductProductCodes)
            {
                // The path comes from the API view's LocalPackage; a file that exists there ends
                // the check for that product.
                string cachedMsi = api.GetCachedMsiFile(productCode);
                if (File.Exists(cachedMsi))
                {
                    Logging.LogWriteLine($"Cached MSI of {productCode} is present: {cachedMsi}");
                    continue;
                }

                if (this.options.ActionToDo == ToolOptions.ToolAction.FixMSI)
                {
                    // The source is the product's PackageName in /FixMSI's folder or, without it,
                    // in the working folder: with no folder given and package xAgent.msi, it is
                    // the current directory plus xAgent.msi.
                    string source = Path.Combine(this.options.FixMsiPath ?? Environment.CurrentDirectory, api.GetPackageName(productCode));
                    if (File.Exists(source))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(cachedMsi));
                        // File.Copy does not overwrite; the target is known to be missing here,
                        // and the folder was created just before in case the cache folder is gone
                        // too.
                        File.Copy(source, cachedMsi);
                        Logging.LogWriteLine($"Fixed cached MSI of {productCode}: copied {source} to {cachedMsi}", LogOutputLevels.Quiet);
                        continue;
                    }

                    // A failed fix falls through, so the product is still logged as missing and
                    // raises CachedMsiMissing.
                    Logging.LogWriteLine($"Could not fix cached MSI of {productCode}: {source} not found", LogOutputLevels.Quiet);
                }

                Logging.LogWriteLine($"Cached MSI of {productCode} is missing: {cachedMsi}", LogOutputLevels.Quiet);
                this.Raise(ToolResults.CachedMsiMissing);
            }
        }

        private bool IsInAgentFolder(string path)
        {
            // Compares expanded folders from AgentCleanupInfo and /ProgramFolders as
            // case-insensitive prefixes of the given path, which must already be expanded.
            return AgentCleanupInfo.AgentFolders.Concat(this.options.ProgramFolders)
                                   .Any(folder => path.StartsWith(Environment.ExpandEnvironmentVariables(folder), StringComparison.OrdinalIgnoreCase));
        }

        private void WinsockProviders()
        {
            foreach (string catalog in AgentCleanupInfo.WinsockCatalogKeys)
            {
                Logging.LogWriteLine($@"Checking HKLM\{catalog}", LogOutputLevels.Verbose);
                foreach (string entry in RegistryHelper.EnumHKLMSubkeys(catalog))
                {
                    string key = catalog + @"\" + entry;
                    string library = RegistryHelper.GetHKLMValueString(key, "LibraryPath");
                    // LibraryPath can hold environment variables, so it is expanded before the
                    // comparison; entries without the value are skipped.
                    if (library != null && this.IsInAgentFolder(Environment.ExpandEnvironmentVariables(library)))
                    {
                        // The whole catalog entry key is deleted, not only its LibraryPath value.
                        this.Item($@"Winsock provider HKLM\{key} ({library})", () => RegistryHelper.DeleteHKLMKey(key));
                    }
                }
            }
        }

        private void HkcrKeys(IEnumerable<string> keys)
        {
            foreach (string key in keys)
            {
                Logging.LogWriteLine($@"Checking HKCR\{key}", LogOutputLevels.Verbose);
                if (RegistryHelper.CheckHKCRKeyExists(key))
                {
                    this.Item($@"registry key HKCR\{key}", () => RegistryHelper.DeleteHKCRKey(key));
                }
            }
        }

        private void HklmKeys(IEnumerable<string> keys)
        {
            foreach (string key in keys)
            {
                Logging.LogWriteLine($@"Checking HKLM\{key}", LogOutputLevels.Verbose);
                if (RegistryHelper.CheckHKLMKeyExists(key))
                {
                    this.Item($@"registry key HKLM\{key}", () => RegistryHelper.DeleteHKLMKey(key));
                }
            }
        }

        private void StartupValues()
        {
            foreach (string runKey in AgentCleanupInfo.StartupRunKeys)
            {
                Logging.LogWriteLine($@"Checking HKLM\{runKey}", LogOutputLevels.Verbose);
                foreach (string value in RegistryHelper.EnumHKLMValues(runKey))
                {
                    // Run-key value names are compared case-insensitively with the agent's names;
                    // other programs' values are left alone.
                    if (AgentCleanupInfo.StartupValues.Contains(value, StringComparer.OrdinalIgnoreCase))
                    {
                        this.Item($@"startup value HKLM\{runKey}\{value}", () => RegistryHelper.DeleteHKLMValue(runKey, value, false));
                    }
                }
            }
        }

        /// <summary>
        /// Stops the agent's services with sc.exe and, when deleting, deletes them; a service that
        /// is still registered after the delete goes at reboot.
        /// </summary>
        private void Services(bool delete)
        {
            foreach (string service in AgentCleanupInfo.Services)
            {
                Logging.LogWriteLine($@"Checking service {service}", LogOutputLevels.Verbose);
                // A service counts as present only while its key under Services exists, so a
                // deleted service is detected by the key's absence.
                if (!RegistryHelper.CheckHKLMKeyExists(ServicesKey + service))
                {
                    continue;
                }

                this.Item($"service {service}", () =>
                {
                    // sc.exe's exit code is not checked; its output only goes to the trace log
                    // through RunTool.
                    this.RunTool("sc.exe", "stop " + service);
                    if (delete)
                    {
                        this.RunTool("sc.exe", "delete " + service);
                        // A key that outlives the delete means the service is only marked for
                        // deletion, so the item is not reported as removed.
                        if (RegistryHelper.CheckHKLMKeyExists(ServicesKey + service))
                        {
                            Logging.LogWriteLine($"Service {service} is marked for deletion; it is removed at reboot.");
                            this.rebootNeeded = true;
                        }
                    }
                });
            }
        }

        private void Processes()
        {
            foreach (string name in AgentCleanupInfo.Processes)
            {
                Logging.LogWriteLine($"Checking process {name}", LogOutputLevels.Verbose);
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    // Each running instance is its own item, identified by its id.
                    this.Item($"process {name} ({process.Id})", () =>
                    {
                        // Polls by id, since Mono cannot wait for a process that it did not start.
                        process.Kill();
                        // Polls every 100 ms until the id is gone: with a 30 second /Timeout that
                        // is about 300 checks. The exception ends the whole Process step through
                        // RunStep.
                        DateTime deadline = DateTime.Now.AddSeconds(this.options.Timeout);
                        while (Process.GetProcessesByName(name).Any(running => running.Id == process.Id))
                        {
                            if (DateTime.Now > deadline)
                            {
                                throw new TimeoutException($"Process {name} ({process.Id}) did not stop in {this.options.Timeout} seconds.");
                            }

                            Thread.Sleep(100);
                        }
                    });
                }
            }
        }

        private void Files(IEnumerable<string> files)
        {
            // Paths are expanded first, so the log and the existence check use real paths.
            foreach (string file in files.Select(Environment.ExpandEnvironmentVariables))
            {
                Logging.LogWriteLine($"Checking file {file}", LogOutputLevels.Verbose);
                if (File.Exists(file))
                {
                    // Deletion goes through Remove, so a locked file is scheduled for reboot
                    // instead of failing the step.
                    this.Item("file " + file, () => this.Remove(file, () => File.Delete(file)));
                }
            }
        }

        private void Folders(IEnumerable<string> folders, bool removeEmptyParent)
        {
            foreach (string folder in folders.Select(Environment.ExpandEnvironmentVariables))
            {
                Logging.LogWriteLine($"Checking folder {folder}", LogOutputLevels.Verbose);
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                this.Item("folder " + folder, () =>
                {
                    this.Remove(folder, () => Directory.Delete(folder, true));
                    // TrimEnd makes a trailing separator not count as the last level: for
                    // C:\Program Files\Qualavo\feAgent the parent is C:\Program Files\Qualavo.
                    string parent = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar));
                    // The parent goes only when it is empty; a folder that was only scheduled for
                    // reboot still exists, so its parent stays. Job folders pass false and keep
                    // their parent.
                    if (removeEmptyParent && !this.options.NoRemoveEmptyParent && Directory.Exists(parent) && !Directory.EnumerateFileSystemEntries(parent).Any())
                    {
                        Directory.Delete(parent);
                        Logging.LogWriteLine("Removed empty parent folder " + parent);
                    }
                });
            }
        }

        /// <summary>
        /// Removes a file or folder; one that cannot be removed now is removed at reboot.
        /// </summary>
        private void Remove(string path, Action remove)
        {
            try
            {
                remove();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Logging.LogWriteLine($"{path} could not be removed now ({ex.Message}); it is removed at reboot.");
                // MoveFileEx with no new name and the delay flag asks Windows to delete the path
                // at the next reboot; on other platforms nothing is scheduled, yet the reboot is
                // still requested.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    NativeMethods.MoveFileEx(path, null, NativeMethods.MOVEFILE_DELAY_UNTIL_REBOOT);
                }

                // Setting the flag tells Item not to count the item as removed.
                this.rebootNeeded = true;
            }
        }

        /// <summary>
        /// Runs a system tool and waits for it at most /Timeout seconds.
        /// </summary>
        private void RunTool(string fileName, string arguments)
        {
            Logging.TraceWriteLine($"Running {fileName} {arguments}");
            // Standard output is redirected and read asynchronously into the trace log, so the
            // tool cannot block on a full output buffer.
            var startInfo = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(startInfo))
            {
                process.OutputDataReceived += (sender, line) => Logging.TraceWriteLine(line.Data ?? string.Empty);
                process.BeginOutputReadLine();
                // /Timeout is given in seconds: 60 becomes 60000 ms. On timeout only a warning is
                // logged and the caller carries on.
                if (!process.WaitForExit(this.options.Timeout * 1000))
                {
                    Logging.LogWarning($"{fileName} {arguments} did not end in {this.options.Timeout} seconds.");
                }
            }
        }

        /// <summary>
        /// With /Reboot, restarts the machine through shutdown.exe once a cleanup needs it.
        /// </summary>
        private void StartReboot()
        {
            // The message is logged even without /Reboot, so the user learns a manual restart is
            // needed.
            Logging.LogWriteLine("A reboot is needed to finish the cleanup.", LogOutputLevels.Quiet);
            if (!this.options.Reboot)
            {
                return;
            }

            // With RebootTime 60, message "Bye" and force set, the arguments are /r /t 60 /c "Bye"
            // /f; the message and /f are added only when given.
            string arguments = $"/r /t {this.options.RebootTime}" +
                               (this.options.RebootMessage == null ? string.Empty : $" /c \"{this.options.RebootMessage}\"") +
                               (this.options.RebootForce ? " /f" : string.Empty);
            Logging.LogWriteLine($"Rebooting: shutdown.exe {arguments}", LogOutputLevels.Quiet);
            this.RunTool("shutdown.exe", arguments);
        }

        private static class NativeMethods
        {
            /// <summary>
            /// The Win32 value of MOVEFILE_DELAY_UNTIL_REBOOT.
            /// </summary>
            internal const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

            [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            internal static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);
        }
    }
}
