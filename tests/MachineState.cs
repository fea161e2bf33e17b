/*
 * Prepares the registry, files, environment and processes that the tests run the cleanup tool
 * against. Reset clears the registry hives and the work folder, then points the ProgramFiles,
 * ProgramData and SystemRoot variables into that folder, so it has to run before the other
 * helpers. AddProduct records a product twice, as Windows Installer registry keys and as a section
 * appended to the store file, so that the API view and the registry view can be compared.
 * AddLeftovers and StartProcesses create the items that the cleanup steps remove, and Component
 * builds the component codes the tests compare against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using ElvoNia.AgentCleanupTool;

using Microsoft.Win32;

namespace IxvaLor.Tests
{
    /// <summary>
    /// Sets up a machine as the tests need it: Windows Installer records in Mono's registry and in
    /// the msi.dll stand-in's store, and the agent's files in a folder of their own.
    /// </summary>
    internal static class MachineState
    {
        /// <summary>
        /// Per-machine Windows Installer data lives under the UserData key of the LocalSystem SID.
        /// Products and components are written below it and are read back by the registry view.
        /// </summary>
        internal const string UserData = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18";

        /// <summary>
        /// Reset deletes and recreates this folder, so nothing written by one test is seen by the
        /// next.
        /// </summary>
        internal static readonly string Root = Path.Combine(ProgramTests.WorkFolder, "machine");

        /// <summary>
        /// The store file sits inside Root and is removed with it. AddProduct appends to it, so
        /// each registered product adds one more section.
        /// </summary>
        internal static readonly string StorePath = Path.Combine(Root, "msi-store.txt");

        /// <summary>
        /// Reading this needs AgentVersions to hold at least one entry.
        /// </summary>
        internal static AgentVersionInfo Installed => AgentCleanupInfo.AgentVersions[0];

        /// <summary>
        /// Reading this needs AgentVersions to hold at least two entries.
        /// </summary>
        internal static AgentVersionInfo Advertised => AgentCleanupInfo.AgentVersions[1];

        /// <summary>
        /// Empties the registry and the store and points the stand-in at the store.
        /// </summary>
        internal static void Reset()
        {
            // Both hives are opened in the 64-bit view and disposed together once the deletes
            // finish.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey hkcr = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
            {
                // With false as the second argument, a missing key raises no error, so Reset also
                // works on an empty registry.
                hklm.DeleteSubKeyTree("SOFTWARE", false);
                hklm.DeleteSubKeyTree("SYSTEM", false);
                hkcr.DeleteSubKeyTree("Installer", false);
                hkcr.DeleteSubKeyTree("CLSID", false);
            }

            // Directory.Delete throws on a missing folder, so the first Reset of a run skips it.
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }

            // The folder must exist before AddProduct appends to the store file, because
            // File.AppendAllLines creates the file but not its folder.
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("IXVALOR_MSI_STORE", StorePath);
            // These variables change only for this process. They make every %ProgramFiles%,
            // %ProgramData% and %SystemRoot% expansion land under Root.
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Root, "ProgramFiles"));
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "ProgramData"));
            Environment.SetEnvironmentVariable("SystemRoot", Path.Combine(Root, "Windows"));
        }

        /// <summary>
        /// Registers a product with two features and two components in both the registry and the store.
        /// </summary>
        /// <returns>The path of its cached MSI, which is created.</returns>
        internal static string AddProduct(AgentVersionInfo agent, int state)
        {
            // The packed registry form of the product code names the product's keys and its cached
            // package.
            string code = agent.ProductCode.ToRegistry();
            string cachedMsi = Path.Combine(Root, "Installer", code + ".msi");
            Directory.CreateDirectory(Path.GetDirectoryName(cachedMsi));
            // The cached package is a small text file that exists on disk.
            File.WriteAllText(cachedMsi, "msi");
            string[] features = { "Core", "Driver" };
            MsiGuid[] components = { Component(agent, 1), Component(agent, 2) };

            SetValue(Registry.ClassesRoot, @"Installer\Products\" + code, "ProductName", "Agent");
            foreach (string feature in features)
            {
                SetValue(Registry.ClassesRoot, @"Installer\Features\" + code, feature, string.Empty);
            }

            // The UpgradeCodes key is named by the packed upgrade code and holds one empty value
            // named by the packed product code.
            SetValue(Registry.ClassesRoot, @"Installer\UpgradeCodes\" + agent.UpgradeCode.ToRegistry(), code, string.Empty);
            SetValue(Registry.LocalMachine, $@"{UserData}\Products\{code}\InstallProperties", "LocalPackage", cachedMsi);
            SetValue(Registry.LocalMachine, $@"{UserData}\Products\{code}\InstallProperties", "DisplayVersion", agent.AgentVersion);
            foreach (MsiGuid component in components)
            {
                // Each component key holds one value named by the owning product's packed code.
                SetValue(Registry.LocalMachine, $@"{UserData}\Components\{component.ToRegistry()}", code, "C:\\file");
            }

            // The state is written only to the store and never to the registry. The section has a
            // header line, five key=value lines, then one Feature line per feature and one
            // Component line per component.
            File.AppendAllLines(StorePath, new[]
            {
                $"[{agent.ProductCode}]",
                $"State={state}",
                $"UpgradeCode={agent.UpgradeCode}",
                $"LocalPackage={cachedMsi}",
                $"VersionString={agent.AgentVersion}",
                $"PackageName=agent-{agent.AgentVersion}.msi",
            }.Concat(features.Select(f => "Feature=" + f)).Concat(components.Select(c => "Component=" + c)));
            return cachedMsi;
        }

        /// <summary>
        /// Sets up two items for each step besides the products, and one foreign item that must stay.
        /// </summary>
        internal static void AddLeftovers()
        {
            // Each folder is expanded through the redirected variables and gets a file, so the
            // folder is not empty.
            foreach (string folder in AgentCleanupInfo.AgentFolders.Concat(AgentCleanupInfo.JobFolders).Select(Environment.ExpandEnvironmentVariables))
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "agent.dat"), "data");
            }

            foreach (string file in AgentCleanupInfo.SecurityCatalogFiles.Concat(AgentCleanupInfo.EtlFiles).Concat(AgentCleanupInfo.Files)
                                                    .Select(Environment.ExpandEnvironmentVariables))
            {
                // File.WriteAllText does not create folders, so the parent folder is created
                // first.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "data");
            }

            string catalog = AgentCleanupInfo.WinsockCatalogKeys[1];
            // Entry 1 points at a system library, while entries 2 and 3 point under Program Files.
            // All three paths are stored with their variables unexpanded.
            SetValue(Registry.LocalMachine, catalog + @"\000000000001", "LibraryPath", @"%SystemRoot%\system32\NLAapi.dll");
            SetValue(Registry.LocalMachine, catalog + @"\000000000002", "LibraryPath", Path.Combine("%ProgramFiles%", "Qualavo", "feAgent", "nsp.dll"));
            SetValue(Registry.LocalMachine, catalog + @"\000000000003", "LibraryPath", Path.Combine("%ProgramFiles%", "ElvoNia", "xAgent", "nsp.dll"));
            foreach (string clsid in AgentCleanupInfo.ComClsids)
            {
                // An empty value name sets the key's default value.
                SetValue(Registry.ClassesRoot, @"CLSID\" + clsid + @"\InprocServer32", string.Empty, "agent.dll");
            }

            foreach (string service in AgentCleanupInfo.Services)
            {
                // An int value is stored as a DWORD.
                SetValue(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + service, "Start", 2);
            }

            // OtherTool is written to the same run key as the agent's startup values.
            SetValue(Registry.LocalMachine, AgentCleanupInfo.StartupRunKeys[0], "OtherTool", "other.exe");
            foreach (string value in AgentCleanupInfo.StartupValues)
            {
                SetValue(Registry.LocalMachine, AgentCleanupInfo.StartupRunKeys[0], value, value + ".exe");
            }

            foreach (string key in AgentCleanupInfo.MalwareProtectionKeys.Concat(AgentCleanupInfo.RegistryKeys))
            {
                SetValue(Registry.LocalMachine, key, "Version", "3.1.0");
            }
        }

        /// <summary>
        /// Starts the agent's processes: copies of sleep under the agent's process names.
        /// </summary>
        internal static List<Process> StartProcesses()
        {
            var processes = new List<Process>();
            foreach (string name in AgentCleanupInfo.Processes)
            {
                string program = Path.Combine(Root, name);
                // Copying sleep under each name gives the process the expected name. Overwrite is
                // on, so a copy left by an earlier test does no harm.
                File.Copy("/bin/sleep", program, true);
                // Each process sleeps for 300 seconds unless it is stopped first. The returned
                // list lets the caller reach them.
                processes.Add(Process.Start(new ProcessStartInfo(program, "300") { UseShellExecute = false }));
            }

            return processes;
        }

        internal static MsiGuid Component(AgentVersionInfo agent, int number)
        {
            // For version "3.1.0" and number 2, the dots are removed to give "310", and the last
            // group becomes 000000003102. This keeps twelve digits only while the version has
            // three digits and number stays below ten.
            return new MsiGuid("{C0000000-0000-0000-0000-00000000" + agent.AgentVersion.Replace(".", string.Empty) + number + "}");
        }

        internal static void SetValue(RegistryKey hive, string path, string name, object value)
        {
            // CreateSubKey opens the path, or creates every missing key along it.
            using (RegistryKey key = hive.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        internal static bool KeyExists(RegistryKey hive, string path)
        {
            using (RegistryKey key = hive.OpenSubKey(path))
            {
                // OpenSubKey returns null for a missing path, and a using block on null is
                // allowed.
                return key != null;
            }
        }
    }
}
