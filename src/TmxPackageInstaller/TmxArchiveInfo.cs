/*
 * Plain data holders: a TmxArchiveInfo pairs an open ZipArchive with its packages keyed by string,
 * and each TmxPkgInfo keeps one package's metadata, install folder and zip entries.
 */
using System.Collections.Generic;
using System.IO.Compression;

namespace TmxPackageInstaller
{
	public class TmxPkgInfo
	{
		public PlcLibMode PlcLibMode;
		public List<string> TmFileNames = new List<string>();
		public string DisplayName = "";
		public string Vendor = "";
		public string ClassFactoryName = "";
		public string LibName = "";
		public string LibVersion = "";
		public string DstFolder = "";
		public Dictionary<string, ZipArchiveEntry> FileEntries = new Dictionary<string, ZipArchiveEntry>();
	}
	public class TmxArchiveInfo
	{
		public ZipArchive Archive;
		public Dictionary<string, TmxPkgInfo> TmxPackages = new Dictionary<string, TmxPkgInfo>();
	}
}
