using System;
using System.Diagnostics;
using System.IO;

namespace TmxPackageInstaller.Tests
{
	/// <summary>Starts the built program under mono as a user would, in a temp folder of the test's own.</summary>
	public class Installer
	{
		public static readonly string Root = FindRoot();
		/// <summary>
		/// Tests run the Debug net48 build, so it must be built first.
		/// </summary>
		public static readonly string Exe = Path.Combine(Root, "src", "TmxPackageInstaller", "bin", "Debug", "net48", "TmxPackageInstaller.exe");
		public readonly string Dir = Directory.CreateTempSubdirectory("tmx").FullName;

		/// <summary>Mono's registry folder (MONO_REGISTRY_PATH); empty unless it names a TwinCAT stand-in</summary>
		public string Registry;

		/// <summary>Largest file, in KiB, that the program may write (ulimit -f); no limit if null</summary>
		public long? FileSizeLimit;

		public Installer()
		{
			// By default the registry folder is empty, so no TwinCAT installation is found.
			Registry = Path.Combine(Dir, "registry");
		}

		public string PathOf(string relPath)
		{
			return Path.Combine(Dir, relPath);
		}

		public (int Code, string Output) Run(params string[] args)
		{
			return RunExe(Exe, "", args);
		}

		public (int Code, string Output) RunExe(string exe, string input, params string[] args)
		{
			// With a limit, bash sets ulimit -f before exec'ing mono. trap '' XFSZ ignores the
			// signal, so an oversized write fails with an error and the program still chooses its
			// exit code.
			var psi = new ProcessStartInfo(FileSizeLimit == null ? "mono" : "bash") { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			if (FileSizeLimit != null)
			{
				psi.ArgumentList.Add("-c");
				psi.ArgumentList.Add("trap '' XFSZ; ulimit -f " + FileSizeLimit + "; exec mono \"$@\"");
				// With bash -c, the next argument becomes $0 and the rest "$@", so "mono" fills $0
				// and the exe and its arguments follow.
				psi.ArgumentList.Add("mono");
			}
			psi.ArgumentList.Add(exe);
			foreach (string arg in args)
			{
				psi.ArgumentList.Add(arg);
			}
			// Mono maps Windows-style paths and case-insensitive names.
			psi.Environment["MONO_IOMAP"] = "all";
			psi.Environment["MONO_REGISTRY_PATH"] = Registry;
			using (Process p = Process.Start(psi))
			{
				p.StandardInput.Write(input);
				// Closing stdin gives the program end of input after the scripted answers.
				p.StandardInput.Close();
				// stderr is drained concurrently with stdout so neither full pipe can stall the
				// child. Output is stdout followed by stderr.
				var error = p.StandardError.ReadToEndAsync();
				string output = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				return (p.ExitCode, output + error.Result);
			}
		}

		/// <summary>Makes pkgs/ with a module library package (.tml) and a class factory package (.tmc, a driver in a subfolder)</summary>
		public void MakePackages()
		{
			Write("pkgs/MyLib/MyLib.tml", "<TcModuleLibrary><Vendor><Name>Acme</Name></Vendor><Library><Name>MyLib</Name><Version>1.2.3.4</Version></Library></TcModuleLibrary>");
			Write("pkgs/MyModule/MyModule.tmc", "<TcModuleClass><Vendor><Name>Acme</Name></Vendor></TcModuleClass>");
			Write("pkgs/MyModule/RT/x64/MyModule.sys", "driver");
		}

		public void Write(string relPath, string text)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(PathOf(relPath)));
			File.WriteAllText(PathOf(relPath), text);
		}

		private static string FindRoot()
		{
			DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
			// Walks up from the test binaries to the first folder containing README.md.
			while (!File.Exists(Path.Combine(dir.FullName, "README.md")))
			{
				dir = dir.Parent;
			}
			return dir.FullName;
		}
	}
}
