/*
 * Runs the built installer as a child process through Installer and checks its exit codes, console
 * output and the files it writes for help, zip creation, setup exe creation, logging and argument
 * errors. Tests that need input first call MakePackages to write pkgs/ into their own temp folder.
 * The setup exe test walks the bytes appended after the program copy as a chain of header-plus-zip
 * records. No test here points the registry at a TwinCAT installation.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TmxPackageInstaller.Tests
{
	/// <summary>The jobs that read no TwinCAT installation</summary>
	public class CommandLineTests
	{
		/// <summary>
		/// xUnit makes a new class instance for each test, so each test gets its own Installer and
		/// temp folder.
		/// </summary>
		readonly Installer installer = new Installer();

		[Fact]
		public void HelpPrintsTheOptions()
		{
			var (code, output) = installer.Run("/?");

			Assert.Equal(0, code);
			Assert.Contains("/create:<name>.zip", output);
			Assert.Contains("/plcLib", output);
			Assert.Contains("/log:<logfile>", output);
		}

		[Fact]
		public void CreateZipHoldsTheFolderFilesUnderRelativePaths()
		{
			installer.MakePackages();

			var (code, _) = installer.Run("/create:out.zip", "pkgs", "/noprompt");

			Assert.Equal(0, code);
			using (ZipArchive zip = ZipFile.OpenRead(installer.PathOf("out.zip")))
			{
				// Entry names keep the pkgs/ prefix given on the command line and use forward
				// slashes. Ordinal sorting makes the check independent of the order the program
				// adds entries.
				Assert.Equal(new[] { "pkgs/MyLib/MyLib.tml", "pkgs/MyModule/MyModule.tmc", "pkgs/MyModule/RT/x64/MyModule.sys" },
					zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
			}
		}

		[Fact]
		public void CreateSetupExeAppendsAHeaderAndAZipPerInputToTheProgram()
		{
			installer.MakePackages();
			installer.Run("/create:in.zip", "pkgs", "/noprompt");

			var (code, _) = installer.Run("/create:setup.exe", "pkgs", "in.zip", "/configfolder", "/plcLib:create", "/noprompt");

			Assert.Equal(0, code);
			byte[] exe = File.ReadAllBytes(Installer.Exe);
			byte[] setup = File.ReadAllBytes(installer.PathOf("setup.exe"));
			Assert.Equal(exe, setup.Take(exe.Length));
			// Latin1 maps each byte to one char and back, so string offsets equal byte offsets and
			// GetBytes restores the zip exactly.
			string appended = Encoding.Latin1.GetString(setup, exe.Length, setup.Length - exe.Length);
			// \G pins each match to pos, so no bytes may lie between records. ByteSize is the
			// length of the zip after the header, and the header records /configfolder as Config
			// and /plcLib:create as Create.
			var header = new Regex(@"\G<ArchiveHdr><ByteSize>(\d+)</ByteSize><TmcInstallDir>Config</TmcInstallDir><PlcLib>Create</PlcLib></ArchiveHdr>");
			int pos = 0;
			string lastZip = null;
			for (int i = 0; i < 2; i++)
			{
				Match m = header.Match(appended, pos);
				Assert.True(m.Success, "header " + i);
				int size = int.Parse(m.Groups[1].Value);
				lastZip = appended.Substring(m.Index + m.Length, size);
				// For example, a header of length H at 0 with ByteSize 500 puts the next header at
				// H + 500.
				pos = m.Index + m.Length + size;
			}
			// The second record must end exactly at the end of the file.
			Assert.Equal(appended.Length, pos);
			Assert.Equal(File.ReadAllBytes(installer.PathOf("in.zip")), Encoding.Latin1.GetBytes(lastZip));
		}

		[Fact]
		public void CreateSetupExeFailsWhenTheArchiveCannotBeWritten()
		{
			installer.MakePackages();
			// The fixed seed gives the same bytes each run, and random bytes barely compress, so
			// the archive stays near 64 KiB.
			byte[] noise = new byte[64 * 1024];
			new Random(1).NextBytes(noise);
			File.WriteAllBytes(installer.PathOf("pkgs/MyModule/RT/x64/MyModule.sys"), noise);
			// ulimit -f counts KiB. The exe size plus 8 lets the program copy fit but not the
			// archive; for example, a 300 KiB exe gives a limit of 308. Because RunExe ignores
			// XFSZ, writes past the limit fail instead of killing the process.
			installer.FileSizeLimit = new FileInfo(Installer.Exe).Length / 1024 + 8;

			var (code, output) = installer.Run("/create:setup.exe", "pkgs", "/noprompt");

			Assert.Equal(0x60, code);
			Assert.DoesNotContain("created successfully", output);
		}

		[Fact]
		public void LogFileGetsTheMessagesWithTimestamps()
		{
			installer.MakePackages();

			installer.Run("/log:run.log", "/create:out.zip", "pkgs", "/noprompt");

			string[] lines = File.ReadAllLines(installer.PathOf("run.log"));
			// Each line starts with a yyyy-MM-dd HH:mm:ss timestamp and ": ".
			Assert.Contains(lines, l => Regex.IsMatch(l, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d: Compressing folder "));
		}

		[Fact]
		public void ArgumentErrorsExitWithTheirReturnCode()
		{
			installer.MakePackages();
			installer.Run("/create:in.zip", "pkgs", "/noprompt");

			Assert.Equal(0x20, installer.Run("/create:", "/noprompt").Code);
			Assert.Equal(0x11, installer.Run("/create:x.zip", "/noprompt").Code);
			// Leaving out the folder and naming one that does not exist give the same code.
			Assert.Equal(0x11, installer.Run("/create:x.zip", "missing", "/noprompt").Code);
			// A folder plus a zip is accepted for a .exe target in the setup test, but a .zip
			// target with both gives 0x62.
			Assert.Equal(0x62, installer.Run("/create:x.zip", "pkgs", "in.zip", "/noprompt").Code);
			Assert.Equal(0x22, installer.Run("/create:x.txt", "pkgs", "/noprompt").Code);
			Assert.Equal(0x40, installer.Run("/plcLib:bogus", "/noprompt").Code);
			Assert.Equal(0x30, installer.Run("/log:", "/noprompt").Code);
		}
	}
}
