/*
 * Builds one TwinCAT 3.1 installation by running stubs/twincat3.sh into a temp folder, the first
 * time any member needs it, and hands out paths inside it. Use clears the folders the installer
 * writes into, so each test starts with nothing installed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TmxPackageInstaller.Tests
{
	/// <summary>One stand-in TwinCAT 3.1 installation (stubs/twincat3.sh) for the whole test run</summary>
	public static class TwinCatStandIn
	{
		/// <summary>
		/// Lazy runs Make at most once per process, even with several threads.
		/// </summary>
		static readonly Lazy<string> Dir = new Lazy<string>(Make);

		public static string InstallDir
		{
			get { return Path.Combine(Dir.Value, "TwinCAT", "3.1"); }
		}

		public static string RepTool
		{
			get { return Path.Combine(InstallDir, "Components", "Plc", "Common", "RepTool.exe"); }
		}

		/// <summary>Points the installer at the stand-in, with nothing installed in it yet</summary>
		public static void Use(Installer installer)
		{
			installer.Registry = Path.Combine(Dir.Value, "registry");
			// These are the folders that installs and RepTool write into.
			foreach (string folder in new[] { "Config", "CustomConfig", "Repository", Path.Combine("Components", "Plc", "Managed Libraries") })
			{
				if (Directory.Exists(Path.Combine(InstallDir, folder)))
				{
					Directory.Delete(Path.Combine(InstallDir, folder), true);
				}
			}
		}

		private static string Make()
		{
			string dir = Directory.CreateTempSubdirectory("tc3").FullName;
			using (Process p = Process.Start("bash", new[] { Path.Combine(Installer.Root, "stubs", "twincat3.sh"), dir }))
			{
				p.WaitForExit();
				// If Make throws, Lazy caches the exception, so every later access fails the same
				// way.
				if (p.ExitCode != 0)
				{
					throw new InvalidOperationException("stubs/twincat3.sh failed");
				}
			}
			return dir;
		}
	}
}
