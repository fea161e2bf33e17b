using System;
using System.Collections.Generic;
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
        internal const string UserData = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18";

        internal static readonly string Root = Path.Combine(ProgramTests.WorkFolder, "machine");

        internal static readonly string StorePath = Path.Combine(Root, "msi-store.txt");

        internal static AgentVersionInfo Installed => AgentCleanupInfo.AgentVersions[0];

        internal static AgentVersionInfo Advertised => AgentCleanupInfo.AgentVersions[1];

        /// <summary>
        /// Empties the registry and the store and points the stand-in at the store.
        /// </summary>
        internal static void Reset()
        {
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey hkcr = RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64))
            {
                hklm.DeleteSubKeyTree("SOFTWARE", false);
                hklm.DeleteSubKeyTree("SYSTEM", false);
                hkcr.DeleteSubKeyTree("Installer", false);
                hkcr.DeleteSubKeyTree("CLSID", false);
            }

            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }

            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("IXVALOR_MSI_STORE", StorePath);
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(Root, "ProgramFiles"));
            Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Root, "ProgramData"));
        }

        /// <summary>
        /// Registers a product with two features and two components in both the registry and the store.
        /// </summary>
        /// <returns>The path of its cached MSI, which is created.</returns>
        internal static string AddProduct(AgentVersionInfo agent, int state)
        {
            string code = agent.ProductCode.ToRegistry();
            string cachedMsi = Path.Combine(Root, "Installer", code + ".msi");
            Directory.CreateDirectory(Path.GetDirectoryName(cachedMsi));
            File.WriteAllText(cachedMsi, "msi");
            string[] features = { "Core", "Driver" };
            MsiGuid[] components = { Component(agent, 1), Component(agent, 2) };

            SetValue(Registry.ClassesRoot, @"Installer\Products\" + code, "ProductName", "Agent");
            foreach (string feature in features)
            {
                SetValue(Registry.ClassesRoot, @"Installer\Features\" + code, feature, string.Empty);
            }

            SetValue(Registry.ClassesRoot, @"Installer\UpgradeCodes\" + agent.UpgradeCode.ToRegistry(), code, string.Empty);
            SetValue(Registry.LocalMachine, $@"{UserData}\Products\{code}\InstallProperties", "LocalPackage", cachedMsi);
            SetValue(Registry.LocalMachine, $@"{UserData}\Products\{code}\InstallProperties", "DisplayVersion", agent.AgentVersion);
            foreach (MsiGuid component in components)
            {
                SetValue(Registry.LocalMachine, $@"{UserData}\Components\{component.ToRegistry()}", code, "C:\\file");
            }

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

        internal static MsiGuid Component(AgentVersionInfo agent, int number)
        {
            return new MsiGuid("{C0000000-0000-0000-0000-00000000" + agent.AgentVersion.Replace(".", string.Empty) + number + "}");
        }

        internal static void SetValue(RegistryKey hive, string path, string name, object value)
        {
            using (RegistryKey key = hive.CreateSubKey(path))
            {
                key.SetValue(name, value);
            }
        }

        internal static bool KeyExists(RegistryKey hive, string path)
        {
            using (RegistryKey key = hive.OpenSubKey(path))
            {
                return key != null;
            }
        }
    }
}
