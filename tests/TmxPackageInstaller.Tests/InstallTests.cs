/*
 * Runs the installer against the TwinCAT installation from TwinCatStandIn, checking listing,
 * installs from a zip and from a setup exe, PLC library handling through RepTool.exe, answers to
 * the overwrite prompt, and zip entries that leave their package folder. Before each test, the
 * constructor clears the output folders of that shared installation and builds package.zip from
 * pkgs/. This gives every test the same starting state. Because the installation folder is shared,
 * the tests depend on running one after another.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace TmxPackageInstaller.Tests
{
	/// <summary>The jobs that read the TwinCAT installation, against the stand-in of stubs/ (run one after another)</summary>
	public class InstallTests
	{
		readonly Installer installer = new Installer();
		/// <summary>
		/// Reading InstallDir builds the installation on its first use in the test run.
		/// </summary>
		readonly string tc = TwinCatStandIn.InstallDir;

		public InstallTests()
		{
			// Use must run before any Run so that the installer finds this installation and none
			// of the files an earlier test installed.
			TwinCatStandIn.Use(installer);
			installer.MakePackages();
			installer.Run("/create:package.zip", "pkgs", "/noprompt");
		}

		string Lib(string file)
		{
			// Libraries land under Repository/vendor/name/version, taken from the Vendor, Name and
			// Version elements of MyLib.tml.
			return Path.Combine(tc, "Repository", "Acme", "MyLib", "1.2.3.4", file);
		}

		[Fact]
		public void ListShowsThePackagesWithTheirInstallationFolders()
		{
			installer.Run("/create:setup.exe", "package.zip", "/configfolder", "/noprompt");

			var (code, output) = installer.Run("/list", "package.zip", "/noprompt");
			// setup.exe is given no package argument, so it lists the archives appended to it.
			var (setupCode, setupOutput) = installer.RunExe(installer.PathOf("setup.exe"), "", "/list", "/noprompt");

			Assert.Equal(0, code);
			Assert.Contains("*** MyLib 1.2.3.4 (Acme) ***", output);
			Assert.Contains(string.Format("Installation folder: \"{0}\"", Path.Combine(tc, "Repository/Acme/MyLib/1.2.3.4")), output);
			Assert.Contains("*** MyModule (Acme) ***", output);
			// A zip install targets CustomConfig, while the setup built with /configfolder targets
			// Config.
			Assert.Contains(string.Format("Installation folder: \"{0}\"", Path.Combine(tc, "CustomConfig/Modules/MyModule")), output);
			Assert.Equal(0, setupCode);
			Assert.Contains("*** MyLib 1.2.3.4 (Acme) ***", setupOutput);
			Assert.Contains(string.Format("Installation folder: \"{0}\"", Path.Combine(tc, "Config/Modules/MyModule")), setupOutput);
			// Listing must install nothing.
			Assert.False(Directory.Exists(Path.Combine(tc, "Repository")));
		}

		[Fact]
		public void InstallFromZipPutsLibrariesIntoTheRepositoryAndClassFactoriesIntoCustomConfig()
		{
			var (code, _) = installer.Run("package.zip", "/noprompt");

			Assert.Equal(0, code);
			Assert.True(File.Exists(Lib("MyLib.tml")));
			// Without /plcLib only the .tml is copied, and no .library is made.
			Assert.False(File.Exists(Lib("MyLib.library")));
			Assert.True(File.Exists(Path.Combine(tc, "CustomConfig/Modules/MyModule/MyModule.tmc")));
			Assert.Equal("driver", File.ReadAllText(Path.Combine(tc, "CustomConfig/Modules/MyModule/RT/x64/MyModule.sys")));
		}

		[Fact]
		public void SetupExeInstallsIntoConfigAndCreatesPlcLibrariesAsItsHeaderSays()
		{
			installer.Run("/create:setup.exe", "pkgs", "/configfolder", "/plcLib:create", "/noprompt");

			// The options come only from the header written by /configfolder and /plcLib:create.
			var (code, _) = installer.RunExe(installer.PathOf("setup.exe"), "", "/noprompt");

			Assert.Equal(0, code);
			Assert.True(File.Exists(Path.Combine(tc, "Config/Modules/MyModule/RT/x64/MyModule.sys")));
			Assert.False(Directory.Exists(Path.Combine(tc, "CustomConfig")));
			Assert.True(File.Exists(Lib("MyLib.library")));
			// Create makes the .library in the repository but does not copy it into Managed
			// Libraries.
			Assert.False(Directory.Exists(Path.Combine(tc, "Components/Plc/Managed Libraries")));
		}

		[Fact]
		public void PlcLibArgumentOverridesTheSetupDefault()
		{
			installer.Run("/create:setup.exe", "pkgs", "/plcLib:create", "/noprompt");

			// The command-line /plcLib value wins over the Create stored in the header.
			var (skipCode, _) = installer.RunExe(installer.PathOf("setup.exe"), "", "/plcLib:skip", "/noprompt");
			bool skipMadeLibrary = File.Exists(Lib("MyLib.library"));
			var (installCode, _) = installer.RunExe(installer.PathOf("setup.exe"), "", "/plcLib:install", "/noprompt");

			Assert.Equal(0, skipCode);
			Assert.False(skipMadeLibrary);
			Assert.Equal(0, installCode);
			Assert.True(File.Exists(Lib("MyLib.library")));
			// RepTool --installLib copies into "../Managed Libraries" next to its own
			// Components/Plc/Common folder, which gives this path.
			Assert.True(File.Exists(Path.Combine(tc, "Components/Plc/Managed Libraries/MyLib.library")));
		}

		[Fact]
		public void MissingRepToolStopsTheInstallation()
		{
			// The finally block puts RepTool back, because later tests share it.
			File.Move(TwinCatStandIn.RepTool, TwinCatStandIn.RepTool + ".away");
			try
			{
				var (code, output) = installer.Run("/plcLib:create", "package.zip", "/noprompt");

				Assert.Equal(0x83, code);
				Assert.Contains("RepTool.exe", output);
				Assert.False(File.Exists(Lib("MyLib.library")));
			}
			finally
			{
				File.Move(TwinCatStandIn.RepTool + ".away", TwinCatStandIn.RepTool);
			}
		}

		[Fact]
		public void NewerRepToolIsAccepted()
		{
			string build = installer.PathOf("reptool-3.6");
			using (var p = System.Diagnostics.Process.Start("dotnet", new[] { "build", Path.Combine(Installer.Root, "stubs/RepTool/RepTool.csproj"), "-v", "q", "-p:FileVersion=3.6.0.0", "-o", build }))
			{
				p.WaitForExit();
			}
			File.Move(TwinCatStandIn.RepTool, TwinCatStandIn.RepTool + ".away");
			try
			{
				File.Copy(Path.Combine(build, "RepTool.exe"), TwinCatStandIn.RepTool);

				var (code, _) = installer.Run("/plcLib:create", "package.zip", "/noprompt");

				Assert.Equal(0, code);
				Assert.True(File.Exists(Lib("MyLib.library")));
			}
			finally
			{
				// Overwrite is needed because the copied build now sits at that path.
				File.Move(TwinCatStandIn.RepTool + ".away", TwinCatStandIn.RepTool, true);
			}
		}

		[Fact]
		public void ExistingInstallationFolderIsSkippedOverwrittenOrCancelledAsAnswered()
		{
			string[] markers = { Lib("marker"), Path.Combine(tc, "CustomConfig/Modules/MyModule/marker") };
			// A /noprompt install first fills both installation folders, then markers go into
			// both, then the prompted run follows. A marker survives only where that run left its
			// folder alone, which Left counts.
			int Install(string input, params string[] args)
			{
				installer.Run("package.zip", "/noprompt");
				foreach (string marker in markers)
				{
					File.WriteAllText(marker, "");
				}
				return installer.RunExe(Installer.Exe, input, args.Append("package.zip").ToArray()).Code;
			}
			int Left()
			{
				return markers.Count(File.Exists);
			}

			// Answering no to one folder and yes to the other leaves one marker.
			Assert.Equal(0, Install("N\nY\n"));
			Assert.Equal(1, Left());
			// NA answers no for all folders.
			Assert.Equal(0, Install("NA\n"));
			Assert.Equal(2, Left());
			// C cancels with exit code 5 and leaves both folders untouched.
			Assert.Equal(5, Install("C\n"));
			Assert.Equal(2, Left());
			Assert.Equal(0, Install("", "/noprompt:s"));
			Assert.Equal(2, Left());
			// /noprompt:s skips without asking, while plain /noprompt overwrites both folders and
			// removes both markers.
			Assert.Equal(0, Install("", "/noprompt"));
			Assert.Equal(0, Left());
		}

		[Fact]
		public void EntryOutsideItsPackageFolderStopsTheInstallation()
		{
			using (ZipArchive zip = ZipFile.Open(installer.PathOf("evil.zip"), ZipArchiveMode.Create))
			{
				using (StreamWriter w = new StreamWriter(zip.CreateEntry("MyModule/MyModule.tmc").Open()))
				{
					w.Write("<TcModuleClass><Vendor><Name>Acme</Name></Vendor></TcModuleClass>");
				}
				// The name climbs two levels above its package folder. The check below searches
				// the whole parent of tc, so nothing may be written before the installer stops.
				zip.CreateEntry("MyModule/../../evil.txt");
			}

			var (code, output) = installer.Run("evil.zip", "/noprompt");

			Assert.Equal(0x70, code);
			Assert.Contains("points outside of the installation folder", output);
			Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(tc), "*evil*", SearchOption.AllDirectories));
		}

		[Fact]
		public void ListWithoutTwinCatReportsItMissing()
		{
			// This folder is the installer's own empty registry, so no TwinCAT entry is found.
			installer.Registry = installer.PathOf("registry");

			var (_, output) = installer.Run("/list", "package.zip", "/noprompt");

			Assert.Contains("The required TwinCAT installation was not found", output);
		}
	}
}
