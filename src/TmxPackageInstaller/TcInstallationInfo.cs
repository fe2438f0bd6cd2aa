/*
 * Reads the local TwinCAT 3 installation folders from the registry once, in the constructor, and
 * exposes them as read-only properties; a value still missing after its fallbacks stays null.
 */
using System.IO;
using Microsoft.Win32;

namespace TmxPackageInstaller
{
	class TcInstallationInfo
	{
		public string Tc3CurrentVer { get; private set; }
		public string Tc3InstallDir { get; private set; }
		public string Tc3DataDir { get; private set; }
		public string CustomConfigDir { get; private set; }
		public string ConfigDir { get; private set; }
		public string XaeRepositoryDir { get; private set; }

		public TcInstallationInfo()
		{
			// The 32-bit view is opened explicitly, so the same keys are read whether the process
			// runs as 32- or 64-bit.
			RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
			RegistryKey tcConfig = root?.OpenSubKey(@"Software\Beckhoff\TwinCAT3");
			Tc3CurrentVer = tcConfig?.GetValue("CurrentVersion") as string;
			// CurrentVersion names the subkey that holds every folder value read below.
			RegistryKey tcVer = tcConfig?.OpenSubKey(Tc3CurrentVer);
			Tc3InstallDir = tcVer?.GetValue("InstallDir") as string;
			Tc3DataDir = tcVer?.GetValue("DataDir") as string;

			if (string.IsNullOrEmpty(Tc3DataDir))
			{
				// DataDir is settled first because the CustomConfig and Repository fallbacks build
				// on it; with only InstallDir set, both end up under InstallDir.
				Tc3DataDir = Tc3InstallDir;
			}

			ConfigDir = tcVer?.GetValue("ConfigDir") as string;
			if (string.IsNullOrEmpty(ConfigDir) && !string.IsNullOrEmpty(Tc3InstallDir))
			{
				ConfigDir = Path.Combine(Tc3InstallDir, "Config");
			}

			CustomConfigDir = tcVer?.GetValue("CustomConfigDir") as string;
			if (string.IsNullOrEmpty(CustomConfigDir) && !string.IsNullOrEmpty(Tc3DataDir))
			{
				CustomConfigDir = Path.Combine(Tc3DataDir, "CustomConfig");
			}

			XaeRepositoryDir = tcVer?.GetValue("RepositoryDir") as string;
			if (string.IsNullOrEmpty(XaeRepositoryDir))
			{
				// Lookup order: RepositoryDir, then XaeLibRepositoryDir, then a "Repository"
				// folder under DataDir.
				XaeRepositoryDir = tcVer?.GetValue("XaeLibRepositoryDir") as string;
			}
			if (string.IsNullOrEmpty(XaeRepositoryDir) && !string.IsNullOrEmpty(Tc3DataDir))
			{
				XaeRepositoryDir = Path.Combine(Tc3DataDir, "Repository");
			}

			tcVer?.Close();
			tcConfig?.Close();
			root?.Close();
		}
	}
}
