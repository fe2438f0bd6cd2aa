// Stand-in for TwinCAT's RepTool.exe: TwinCAT is a host program and is not rebuilt here.
// It takes the calls that TmxPackageInstaller makes (--profile=... is ignored):
//   --convertLib <tml> <library>  writes <library> from the <tml> file
//   --installLib <library>        copies <library> into "Components/Plc/Managed Libraries" of its installation
using System;
using System.IO;

namespace RepTool
{
	internal class Program
	{
		private static int Main(string[] args)
		{
			int convert = Array.IndexOf(args, "--convertLib");
			int install = Array.IndexOf(args, "--installLib");
			try
			{
				if (convert >= 0 && args.Length > convert + 2)
				{
					File.Copy(args[convert + 1], args[convert + 2], true);
					Console.WriteLine(string.Format("Library \"{0}\" created", args[convert + 2]));
					return 0;
				}
				if (install >= 0 && args.Length > install + 1)
				{
					string managedLibs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Managed Libraries");
					Directory.CreateDirectory(managedLibs);
					File.Copy(args[install + 1], Path.Combine(managedLibs, Path.GetFileName(args[install + 1])), true);
					Console.WriteLine(string.Format("Library \"{0}\" installed", args[install + 1]));
					return 0;
				}
				Console.Error.WriteLine("Usage: RepTool.exe [--profile=<profile>] --convertLib <tml> <library> | --installLib <library>");
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(ex.Message);
			}
			return 1;
		}
	}
}
