/*
 * Packs TwinCAT module folders or ZIP files into a self-extracting installer, and reads such
 * packages back to install their contents. For creation, CreateOrReadZipStreams turns each input
 * path into a rewound ZIP stream, and CreateSelfExtractor appends these streams behind an
 * executable, each after an ASCII <ArchiveHdr> block holding its byte size and options. For
 * installation, ReadArchiveInfos finds those blocks (or opens a plain .zip), groups entries into
 * packages by the folder of their .tml/.tmc files and picks each destination. InstallArchives then
 * extracts the files and may run RepTool.exe for PLC libraries. Progress and errors leave through
 * MsgLog, and the static TcInstallInfo supplies the target directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;

namespace TmxPackageInstaller
{
    #region Message Log

    /// <summary>
    /// Severity passed with each MsgLog message; RepTool's standard error is reported as Error and
    /// its standard output as Progress_Level2.
    /// </summary>
    public enum MsgCategory
    {
        Error,
        Warning,
        Progress_Level1,
        Progress_Level2
    }

    /// <summary>
    /// Signature of MsgLog handlers; a handler can receive a null message when RepTool's output
    /// streams close, because DataReceivedEventArgs.Data is null at end of stream.
    /// </summary>
    public delegate void LogEvent(MsgCategory msgCategory, string message);

    #endregion

    /// <summary>
    /// Says what to do with extracted .tml library files. The spaced values make ordered
    /// comparisons work: InstallArchive acts on anything above Skip, converts for Create and
    /// Install (&gt;= Create), and installs only for Install. Undefined means no choice was given,
    /// so ReadArchiveInfos falls back to the value in the package header.
    /// </summary>
    public enum PlcLibMode
    {
        Undefined,
        Skip,
        Create = 10,
        Install = 20
    }

    public class TmxArchiveUtility
    {
        #region Event Handler

        /// <summary>
        /// Receives every progress, warning and error message, including forwarded RepTool output;
        /// with no subscriber the messages are dropped.
        /// </summary>
        public event LogEvent MsgLog;
        /// <summary>
        /// Asked when an installation folder already exists; with no subscriber the answer is Yes,
        /// so the folder is deleted and overwritten.
        /// </summary>
        public event UserPromptEventYN UserQuestion;

        #endregion

        /// <summary>
        /// Shared by all instances and created once; supplies the RepTool location and the
        /// repository, config and custom config directories used as install targets.
        /// </summary>
        private static TcInstallationInfo TcInstallInfo = new TcInstallationInfo();
        /// <summary>
        /// Marker bytes that open and close each archive header; writer and reader both use these
        /// arrays, so changing them stops packages built with the old markers from being read.
        /// </summary>
        private static byte[] hdrStart = System.Text.Encoding.ASCII.GetBytes("<ArchiveHdr>");
        private static byte[] hdrStop = System.Text.Encoding.ASCII.GetBytes("</ArchiveHdr>");

        #region Creation

        /// <summary>
        /// Turns each input path into a ZIP stream positioned at 0, ready for CreateSelfExtractor.
        /// Existing files are opened and checked to contain at least one entry, folders are
        /// compressed into memory, and anything else is reported as not found. Processing continues
        /// after a failure, but only the first failure's code is returned: a missing path followed
        /// by a bad ZIP yields InvalidArg_InputPath. Inputs that fail are not added.
        /// </summary>
        public ReturnCodes CreateOrReadZipStreams(List<string> inputPaths, out List<Stream> archStreams)
        {
            ReturnCodes retVal = ReturnCodes.Success;
            archStreams = new List<Stream>();

            foreach (string inputPath in inputPaths)
            {

                if (File.Exists(inputPath)) // Is ZIP Archive
                {
                    try
                    {
                        MsgLog?.Invoke(MsgCategory.Progress_Level1, string.Format("Importing file \"{0}\"", inputPath));
                        Stream fileStr = new FileStream(inputPath, FileMode.Open, FileAccess.Read);
                        // leaveOpen is true so that disposing or collecting the archive used for
                        // the entry check cannot close fileStream, which is handed on to the
                        // caller.
                        System.IO.Compression.ZipArchive archiveRead = new ZipArchive(fileStr, ZipArchiveMode.Read, true);
                        // An archive with no entries is logged and left out of archStreams.
                        if (archiveRead.Entries.Count == 0)
                        {
                            MsgLog?.Invoke(MsgCategory.Error, string.Format("Error importing archive '{0}': Archive is empty or invalid", inputPath));
                        }
                        else
                        {
                            // Reading the ZIP directory moved the position; rewinding lets the
                            // whole file be copied later.
                            fileStr.Position = 0;
                            archStreams.Add(fileStr);
                        }
                    }
                    catch (Exception ex)
                    {
                        MsgLog?.Invoke(MsgCategory.Error, string.Format("Error importing archive '{0}': {1}", inputPath, ex.Message));
                        if (retVal == ReturnCodes.Success)
                        {
                            retVal = ReturnCodes.Error_LoadZip;
                        }
                    }

                    continue;
                }

                if (Directory.Exists(inputPath)) // Is Directory
                {
                    try
                    {
                        MsgLog?.Invoke(MsgCategory.Progress_Level1, string.Format("Compressing folder \"{0}\"", inputPath));
                        Stream archStream = new MemoryStream();
                        // leaveOpen keeps the MemoryStream usable after the archive is disposed,
                        // and disposing the archive is what writes the ZIP central directory.
                        using (ZipArchive archive = new ZipArchive(archStream, ZipArchiveMode.Create, true))
                        {
                            var fileList = Directory.GetFiles(inputPath, "*", SearchOption.AllDirectories);
                            // Entry names are the file paths relative to inputPath as URIs. A base
                            // URI without a trailing separator drops its last segment, so C:\pkg
                            // with file C:\pkg\sub\a.tmc gives entry pkg/sub/a.tmc, while C:\pkg\
                            // gives sub/a.tmc. UnescapeDataString turns escapes such as %20 back
                            // into spaces.
                            Uri fileRefUri = new Uri(inputPath);
                            foreach (string fullFilename in fileList)
                            {
                                Uri filePathUri = new Uri(fullFilename);
                                string zipEntryName = Uri.UnescapeDataString(fileRefUri.MakeRelativeUri(filePathUri).ToString());
                                archive.CreateEntryFromFile(fullFilename, zipEntryName, CompressionLevel.Optimal);
                            }
                        }
                        // Rewind so that CreateSelfExtractor copies the ZIP from its first byte.
                        archStream.Position = 0;
                        archStreams.Add(archStream);
                    }
                    catch (Exception ex)
                    {
                        MsgLog?.Invoke(MsgCategory.Error, string.Format("Error creating archive of directory '{0}': {1}", inputPath, ex.Message));
                        if (retVal == ReturnCodes.Success)
                        {
                            retVal = ReturnCodes.Error_LoadDirectory;
                        }
                    }

                    continue;
                }

                // A path that is neither a file nor a folder is reported and skipped.
                MsgLog?.Invoke(MsgCategory.Error, string.Format("Input path '{0}' was not found", inputPath));
                if (retVal == ReturnCodes.Success)
                {
                    retVal = ReturnCodes.InvalidArg_InputPath;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Writes outputFile as the bytes of srcExe followed by each stream with its header. For
        /// example, a 2048-byte ZIP with toConfigDir and Install becomes
        /// &lt;ArchiveHdr&gt;&lt;ByteSize&gt;2048&lt;/ByteSize&gt;&lt;TmcInstallDir&gt;Config&lt;/TmcInstallDir&gt;&lt;PlcLib&gt;Install&lt;/PlcLib&gt;&lt;/ArchiveHdr&gt;
        /// plus the 2048 ZIP bytes, which is the layout ReadArchiveInfos parses. Each stream is
        /// closed once it has been handled, and writing stops at the first stream that fails.
        /// Errors opening the output or reading srcExe are not caught here.
        /// </summary>
        public ReturnCodes CreateSelfExtractor(List<Stream> archStreams, string outputFile, string srcExe, bool toConfigDir, PlcLibMode defaultPlcLibMode)
        {
            ReturnCodes retVal = ReturnCodes.Success;

            string path = Path.GetDirectoryName(outputFile);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // FileMode.Create replaces any existing file at outputFile.
            Stream outStream = new FileStream(outputFile, FileMode.Create);

            byte[] srcExeBytes = File.ReadAllBytes(srcExe);
            outStream.Write(srcExeBytes, 0, srcExeBytes.Length);

            foreach (Stream stream in archStreams)
            {
                try
                {
                    outStream.Write(hdrStart, 0, hdrStart.Length);
                    // ByteSize is the full stream length, while CopyTo copies from the current
                    // position, so each stream must be positioned at 0, as CreateOrReadZipStreams
                    // leaves it.
                    string hdrStr = string.Format("<ByteSize>{0}</ByteSize>", stream.Length);
                    if (toConfigDir)
                    {
                        hdrStr += "<TmcInstallDir>Config</TmcInstallDir>";
                    }
                    // Undefined writes no PlcLib tag; the enum name written here is what
                    // Enum.TryParse in ReadArchiveInfos reads back.
                    if (defaultPlcLibMode != PlcLibMode.Undefined)
                    {
                        hdrStr += string.Format("<PlcLib>{0}</PlcLib>", defaultPlcLibMode.ToString());
                    }
                    byte[] hdrBytes = System.Text.Encoding.ASCII.GetBytes(hdrStr);
                    outStream.Write(hdrBytes, 0, hdrBytes.Length);
                    outStream.Write(hdrStop, 0, hdrStop.Length);
                    stream.CopyTo(outStream);
                }
                catch (Exception ex)
                {
                    MsgLog?.Invoke(MsgCategory.Error, string.Format("Error adding archive to self extracting package '{0}': {1}", outputFile, ex.Message));
                    retVal = ReturnCodes.Error_CreateExe;
                }

                if (stream != null)
                {
                    stream.Close();
                }

                if (retVal != ReturnCodes.Success)
                {
                    break;
                }
            }

            outStream.Close();

            if (retVal == ReturnCodes.Success)
            {
                MsgLog?.Invoke(MsgCategory.Progress_Level1, string.Format("TwinCAT Module installer was created successfully: \"{0}\"", outputFile));
            }

            return retVal;
        }

        #endregion

        #region Installation

        /// <summary>
        /// Installs archives in order and returns the first non-success code without touching later
        /// archives; archives installed before that point stay installed.
        /// </summary>
        public ReturnCodes InstallArchives(List<TmxArchiveInfo> archiveInfos)
        {
            foreach (TmxArchiveInfo tmxArchInfo in archiveInfos)
            {
                ReturnCodes retVal = InstallArchive(tmxArchInfo);
                if (retVal != ReturnCodes.Success)
                {
                    return retVal;
                }
            }
            return ReturnCodes.Success;
        }

        /// <summary>
        /// For each package, clears or keeps an existing destination according to UserQuestion,
        /// extracts its file entries there, and then, depending on PlcLibMode, builds and installs
        /// a PLC library from each extracted .tml file. A package without DstFolder
        /// (ReadTmxArchiveInfo could not resolve one) gets no extraction and so no library step,
        /// since only files extracted in this call are considered. Any failure returns at once and
        /// leaves earlier packages installed.
        /// </summary>
        public ReturnCodes InstallArchive(TmxArchiveInfo tmxArchInfo)
        {
            foreach (var tmxInfo in tmxArchInfo.TmxPackages)
            {
                TmxPkgInfo pkgInfo = tmxInfo.Value;

                List<string> installedFiles = new List<string>();
                if (!string.IsNullOrEmpty(pkgInfo.DstFolder))
                {
                    MsgLog?.Invoke(MsgCategory.Progress_Level1, string.Format("\n*** {0} ***", pkgInfo.DisplayName));
                    MsgLog?.Invoke(MsgCategory.Progress_Level2, string.Format("Installation folder: \"{0}\"", pkgInfo.DstFolder));
                    try
                    {
                        if (Directory.Exists(pkgInfo.DstFolder))
                        {
                            UserAnswerYN userAnswer = UserAnswerYN.Yes;
                            if (UserQuestion != null)
                            {
                                userAnswer = UserQuestion(string.Format("Installation folder does already exist. Overwrite?", pkgInfo.DstFolder));
                            }
                            // Yes deletes the whole existing folder before extracting; No skips
                            // this package entirely, including its library step; any other answer
                            // stops the remaining installation with UserCancel.
                            switch (userAnswer)
                            {
                                case UserAnswerYN.Yes:
                                    MsgLog?.Invoke(MsgCategory.Progress_Level2, string.Format("Clearing installation folder"));
                                    Directory.Delete(pkgInfo.DstFolder, true);
                                    break;
                                case UserAnswerYN.No:
                                    MsgLog?.Invoke(MsgCategory.Warning, string.Format("Skipping installation. Directory does already exist."));
                                    continue;
                                default:
                                    MsgLog?.Invoke(MsgCategory.Warning, string.Format("Aborting installation"));
                                    return ReturnCodes.UserCancel;
                            }
                        }

                        foreach (var fileInfo in pkgInfo.FileEntries)
                        {
                            string zipEntryName = fileInfo.Key;
                            string filePath = Path.Combine(pkgInfo.DstFolder, zipEntryName);
                            filePath = Path.GetFullPath(filePath);
                            // Rejects entries that resolve outside DstFolder: ..\..\x.dll under
                            // C:\R\V\L\1.0 resolves to C:\R\V\x.dll. The exception lands in the
                            // general catch below and returns Error_Install.
                            if (!IsPathBelow(pkgInfo.DstFolder, filePath))
                            {
                                throw new InvalidDataException(string.Format("Archive entry \"{0}\" points outside of the installation folder", zipEntryName));
                            }

                            MsgLog?.Invoke(MsgCategory.Progress_Level2, string.Format("Extracting \"{0}\"", zipEntryName));

                            // Make sure the parent folder exists
                            string parFolder = Path.GetDirectoryName(filePath);
                            if (!Directory.Exists(parFolder))
                            {
                                Directory.CreateDirectory(parFolder);
                            }

                            // Existing files are overwritten; the path is recorded so that the
                            // library step only sees files extracted for this package.
                            fileInfo.Value.ExtractToFile(filePath, true);
                            installedFiles.Add(filePath);
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        // Access-denied errors from deleting, creating or extracting get their own
                        // code and a hint to run with elevated permissions.
                        MsgLog?.Invoke(MsgCategory.Error, string.Format("Error installing TwinCAT Module package: {0} Please try to install with elevated permissions.", ex.Message));
                        return ReturnCodes.Error_InstallNoAccess;
                    }

                    catch (Exception ex)
                    {
                        MsgLog?.Invoke(MsgCategory.Error, string.Format("Error installing TwinCAT Module package: {0}", ex.Message));
                        return ReturnCodes.Error_Install;
                    }
                }

                // Runs for Create and Install only; Skip and Undefined leave extracted .tml files
                // as they are.
                if (pkgInfo.PlcLibMode > PlcLibMode.Skip)
                {
                    // Get a list of installed library files
                    var installedLibs = installedFiles.FindAll(f => Path.GetExtension(f).Equals(".tml", StringComparison.InvariantCultureIgnoreCase));

                    foreach (var libTmlPath in installedLibs)
                    {
                        // The compiled library goes next to its source with the same base name:
                        // C:\R\V\L\1.0\L.tml yields C:\R\V\L\1.0\L.library.
                        string libCompPath = Path.Combine(Path.GetDirectoryName(libTmlPath), Path.GetFileNameWithoutExtension(libTmlPath) + ".library");
                        string convLibArgs = string.Format("--profile=\"TwinCAT PLC Control\" --convertLib \"{0}\" \"{1}\"", libTmlPath, libCompPath);
                        string instLibArgs = string.Format("--profile=\"TwinCAT PLC Control\" --installLib \"{0}\"", libCompPath);

                        // Install is numerically above Create, so Install mode first converts and
                        // then installs the freshly built .library.
                        if (pkgInfo.PlcLibMode >= PlcLibMode.Create)
                        {
                            // Call RepTool to Convert Library Project File (*.tml) to Compiled Library (*.library)
                            MsgLog?.Invoke(MsgCategory.Progress_Level1, string.Format("Creating PLC library \"{0}\"", libCompPath));
                            if (CallRepTool(convLibArgs) != ReturnCodes.Success)
                            {
                                return ReturnCodes.Error_CreatePlcLib;
                            }
                        }

                        if (pkgInfo.PlcLibMode >= PlcLibMode.Install)
                        {
                            // Call RepTool to Install Compiled Library (*.library)
                            MsgLog?.Invoke(MsgCategory.Progress_Level1, string.Format("Installing PLC library \"{0}\"", libCompPath));
                            if (CallRepTool(instLibArgs) != ReturnCodes.Success)
                            {
                                return ReturnCodes.Error_InstallPlcLib;
                            }
                        }
                    }
                }
            }
            return ReturnCodes.Success;
        }

        /// <summary>
        /// Runs RepTool.exe from the TwinCAT install directory with args and waits for it to exit,
        /// forwarding its output lines to MsgLog as they arrive. The tool must exist and have a
        /// file version of at least 3.5.13: 3.5.12 fails and 3.5.13 passes, and the revision part
        /// is ignored. A nonzero exit code or a launch failure returns Error_RepTool.
        /// </summary>
        public ReturnCodes CallRepTool(string args)
        {
            string repToolPath = Path.Combine(TcInstallInfo.Tc3InstallDir, @"Components\Plc\Common", "RepTool.exe");
            if (!File.Exists(repToolPath))
            {
                MsgLog?.Invoke(MsgCategory.Error, string.Format("File not found: {0}", repToolPath));
                return ReturnCodes.Error_RepToolNotFound;
            }

            System.Diagnostics.FileVersionInfo repToolVerInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(repToolPath);
            if (new Version(repToolVerInfo.FileMajorPart, repToolVerInfo.FileMinorPart, repToolVerInfo.FileBuildPart) < new Version(3, 5, 13))
            {
                MsgLog?.Invoke(MsgCategory.Error, string.Format("PLC library creation and installation is not supported by the installed TwinCAT version. At least TwinCAT 3.1.4024.0 is required. Please update TwinCAT or disable this function via command line argument '/plcLib:skip'."));
                return ReturnCodes.Error_RepToolWrongVersion;
            }

            try
            {
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = repToolPath;
                p.StartInfo.Arguments = " " + args;
                // Redirecting the output streams requires UseShellExecute to be false;
                // CreateNoWindow suppresses the console window.
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(Proc_OutputDataReceived);
                p.ErrorDataReceived += new System.Diagnostics.DataReceivedEventHandler(Proc_ErrorDataReceived);
                p.Start();
                // Reading both streams asynchronously keeps RepTool from blocking on a full pipe
                // while WaitForExit waits; the handlers are attached before Start so that no line
                // is missed.
                p.BeginErrorReadLine();
                p.BeginOutputReadLine();
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    MsgLog?.Invoke(MsgCategory.Error, string.Format("RepTool.exe returned error code {0}", p.ExitCode));
                    return ReturnCodes.Error_RepTool;
                }
            }
            catch (Exception ex)
            {
                MsgLog?.Invoke(MsgCategory.Error, string.Format("Error executing RepTool.exe: {0}", ex.Message));
                return ReturnCodes.Error_RepTool;
            }
            return ReturnCodes.Success;
        }

        /// <summary>
        /// Each RepTool standard error line becomes an Error message, even when the tool later
        /// exits with 0.
        /// </summary>
        private void Proc_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            MsgLog?.Invoke(MsgCategory.Error, e.Data);
        }

        /// <summary>
        /// Each RepTool standard output line is reported at the detailed progress level.
        /// </summary>
        private void Proc_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            MsgLog?.Invoke(MsgCategory.Progress_Level2, e.Data);
        }

        #endregion

        #region ArchiveInformation

        /// <summary>
        /// Builds one TmxArchiveInfo per embedded archive. A .zip path is read as a single archive
        /// with the given defaults; any other file is scanned for successive header blocks, each
        /// followed by ByteSize bytes of ZIP data loaded into memory. Header options override
        /// toConfigDirDefault, but PlcLib from the header is used only when defaultPlcLibMode is
        /// Undefined, so an explicit choice wins. The first error returns immediately, leaving
        /// archiveInfos with the archives read so far.
        /// </summary>
        public ReturnCodes ReadArchiveInfos(List<string> inputPaths, out List<TmxArchiveInfo> archiveInfos, bool toConfigDirDefault, PlcLibMode defaultPlcLibMode)
        {
            archiveInfos = new List<TmxArchiveInfo>();

            foreach (string inputPath in inputPaths)
            {
                Stream fileStream = null;

                try
                {
                    // The file stream is not closed here; for a .zip it becomes the backing stream
                    // of the ZipArchive that installation extracts from later.
                    fileStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read);

                    // Is regular ZIP-file?
                    if (Path.GetExtension(inputPath).ToLower() == ".zip")
                    {
                        archiveInfos.Add(ReadTmxArchiveInfo(fileStream, toConfigDirDefault, defaultPlcLibMode));
                        continue;
                    }

                    // Does it have self-extracting archive(s)?
                    string archHdr;
                    // GetArchHeader leaves the stream just after </ArchiveHdr>, where the archive
                    // bytes begin, so the loop alternates header and payload until no further
                    // header is found.
                    while (GetArchHeader(fileStream, out archHdr))
                    {
                        var archHdrXml = new XmlDocument();
                        archHdrXml.LoadXml(archHdr);

                        int byteSize = 0;
                        var byteSizeNode = archHdrXml.DocumentElement.SelectSingleNode("ByteSize");
                        // A missing or non-numeric ByteSize leaves 0, which is rejected below as
                        // an empty archive.
                        if (byteSizeNode != null && !int.TryParse(byteSizeNode.InnerText, out byteSize))
                        {
                            byteSize = 0;
                        }

                        bool toConfigDir = toConfigDirDefault;
                        var tmcInstallDir = archHdrXml.DocumentElement.SelectSingleNode("TmcInstallDir");
                        if (tmcInstallDir != null)
                        {
                            // Only the text Config, in any case, selects the config directory; any
                            // other value that is present selects the custom config directory.
                            toConfigDir = tmcInstallDir.InnerText.Equals("Config", StringComparison.InvariantCultureIgnoreCase);
                        }

                        // Determine PLC library setting
                        PlcLibMode plcLibMode = defaultPlcLibMode;
                        if (plcLibMode == PlcLibMode.Undefined) // do not overwrite command line arguments
                        {
                            var plcLibNode = archHdrXml.DocumentElement.SelectSingleNode("PlcLib");
                            // A missing or unparsable tag keeps Undefined, which InstallArchive
                            // treats like Skip.
                            if ((plcLibNode == null) || !Enum.TryParse<PlcLibMode>(plcLibNode.InnerText, true, out plcLibMode))
                            {
                                plcLibMode = defaultPlcLibMode;
                            }
                        }

                        if (byteSize == 0)
                        {
                            MsgLog?.Invoke(MsgCategory.Error, string.Format("Error extracting archive from self extracting package '{0}': Invalid archive", inputPath));
                            return ReturnCodes.Error_EmptyArchive;
                        }

                        try
                        {
                            // Reading exactly the payload leaves the stream at the next header;
                            // the MemoryStream over the buffer becomes the archive's backing
                            // store.
                            byte[] buffer = new byte[byteSize];
                            fileStream.Read(buffer, 0, byteSize);
                            Stream memStream = new MemoryStream(buffer);
                            archiveInfos.Add(ReadTmxArchiveInfo(memStream, toConfigDir, plcLibMode));
                        }
                        catch (Exception ex)
                        {
                            MsgLog?.Invoke(MsgCategory.Error, string.Format("Error extracting archive from self extracting package '{0}': {1}", inputPath, ex.Message));
                            return ReturnCodes.Error_Extract;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MsgLog?.Invoke(MsgCategory.Error, string.Format("Error extracting archive information from '{0}': {1}", inputPath, ex.Message));
                    return ReturnCodes.Error_ReadArchiveInfo;
                }
            }

            return ReturnCodes.Success;
        }

        /// <summary>
        /// Opens archStream as a ZIP and makes three passes over its entries. First, each .tml/.tmc
        /// file is parsed as XML and grouped by its folder into a TmxPkgInfo that collects vendor,
        /// library name and version. Second, each package gets a display name and a destination:
        /// packages with a version go to XaeRepositoryDir\Vendor\LibName\Version, others go to
        /// Modules\&lt;class factory&gt; under ConfigDir or CustomConfigDir. Third, each file entry
        /// is assigned to a package by folder prefix.
        /// </summary>
        private TmxArchiveInfo ReadTmxArchiveInfo(Stream archStream, bool toConfigDir, PlcLibMode defaultPlcLibMode)
        {
            TmxArchiveInfo tmxInfo = new TmxArchiveInfo();
            // Not disposed here: InstallArchive extracts from this archive later, and disposing it
            // would also close archStream.
            tmxInfo.Archive = new ZipArchive(archStream, ZipArchiveMode.Read);

            // Search for TmX-Archives
            foreach (var archEntry in tmxInfo.Archive.Entries)
            {
                string extension = Path.GetExtension(archEntry.Name);

                // Skip files without known TwinCAT Module Library extension
                if (!extension.Equals(".tml", StringComparison.InvariantCultureIgnoreCase) &&
                    !extension.Equals(".tmc", StringComparison.InvariantCultureIgnoreCase))
                {
                    continue;
                }

                string archiveDir = Path.GetDirectoryName(archEntry.FullName);
                // Package keys use forward slashes and end in one: entry Vend/Lib/Lib.tml gives
                // key Vend/Lib/, while a file in the archive root gives the empty key, which
                // prefixes every entry in the third pass.
                archiveDir = archiveDir.Replace("\\", "/").Replace("//", "/"); // make sure forward slashes are used
                if (!string.IsNullOrEmpty(archiveDir) && !archiveDir.EndsWith("/"))
                {
                    archiveDir = archiveDir + "/";
                }

                TmxPkgInfo currentPkgInfo = null;
                if (tmxInfo.TmxPackages.ContainsKey(archiveDir))
                {
                    currentPkgInfo = tmxInfo.TmxPackages[archiveDir];
                }
                else
                {
                    currentPkgInfo = new TmxPkgInfo();
                    currentPkgInfo.PlcLibMode = defaultPlcLibMode;
                    tmxInfo.TmxPackages[archiveDir] = currentPkgInfo;
                }

                // All description files in one folder share a package; the first one's base name
                // becomes the class factory name below.
                currentPkgInfo.TmFileNames.Add(archEntry.Name);
                var stream = archEntry.Open();

                XmlDocument tmDocument = new XmlDocument();
                tmDocument.Load(stream);

                // Read Class Vendor
                var vendorNode = tmDocument.DocumentElement.SelectSingleNode("Vendor/Name");
                // The first value found wins; a later, different value only raises a warning.
                if (vendorNode != null)
                {
                    if (string.IsNullOrEmpty(currentPkgInfo.Vendor))
                    {
                        currentPkgInfo.Vendor = vendorNode.InnerText;
                    }
                    else if (currentPkgInfo.Vendor != vendorNode.InnerText)
                    {
                        MsgLog?.Invoke(MsgCategory.Warning, string.Format("Vendor name was previously set to \"{0}\", while it is defined \"{1}\" in \"{2}\"", currentPkgInfo.Vendor, vendorNode.InnerText, archEntry.Name));
                    }
                }

                // Read Library Information
                var libNode = tmDocument.DocumentElement.SelectSingleNode("Library");
                if (libNode != null)
                {
                    var libNameNode = libNode.SelectSingleNode("Name");
                    if (string.IsNullOrEmpty(currentPkgInfo.LibName))
                    {
                        currentPkgInfo.LibName = libNameNode.InnerText;
                    }
                    else if (currentPkgInfo.LibName != libNameNode.InnerText)
                    {
                        MsgLog?.Invoke(MsgCategory.Warning, string.Format("Library name was previously set to \"{0}\", while it is defined \"{1}\" in \"{2}\"", currentPkgInfo.LibName, libNameNode.InnerText, archEntry.Name));
                    }
                    var libVersionNode = libNode.SelectSingleNode("Version");
                    if (string.IsNullOrEmpty(currentPkgInfo.LibVersion))
                    {
                        currentPkgInfo.LibVersion = libVersionNode.InnerText;
                    }
                    else if (currentPkgInfo.LibVersion != libVersionNode.InnerText)
                    {
                        MsgLog?.Invoke(MsgCategory.Warning, string.Format("Library version was previously set to \"{0}\", while it is defined \"{1}\" in \"{2}\"", currentPkgInfo.LibVersion, libVersionNode.InnerText, archEntry.Name));
                    }
                }
            }

            // For all packages: Check for missing entries
            foreach (var pkgInfo in tmxInfo.TmxPackages.Values)
            {
                // A package without a class factory name takes the base name of its first
                // description file, so Foo.tmc gives Foo.
                if (string.IsNullOrEmpty(pkgInfo.ClassFactoryName) && pkgInfo.TmFileNames.Count > 0) // Library or Submodule
                {
                    pkgInfo.ClassFactoryName = Path.GetFileNameWithoutExtension(pkgInfo.TmFileNames[0]);
                }

                // Set a descriptive package name
                if (string.IsNullOrEmpty(pkgInfo.LibName))
                {
                    // The display name is LibName plus version, or else the class factory name,
                    // followed by the vendor in parentheses: library Foo 1.2.0 from vendor Vend
                    // shows as Foo 1.2.0 (Vend).
                    pkgInfo.DisplayName = pkgInfo.ClassFactoryName;
                }
                else
                {
                    pkgInfo.DisplayName = pkgInfo.LibName;
                    if (!string.IsNullOrEmpty(pkgInfo.LibVersion))
                    {
                        pkgInfo.DisplayName += string.Format(" {0}", pkgInfo.LibVersion);
                    }
                }
                if (!string.IsNullOrEmpty(pkgInfo.Vendor))
                {
                    pkgInfo.DisplayName += string.Format(" ({0})", pkgInfo.Vendor);
                }

                // Determine installation path
                if (!string.IsNullOrEmpty(pkgInfo.LibVersion)) // Module Library
                {
                    // A version marks a module library, which goes into the repository by vendor,
                    // name and version. On any failure DstFolder stays empty, and InstallArchive
                    // skips extraction for the package.
                    if (string.IsNullOrEmpty(TcInstallInfo.XaeRepositoryDir))
                    {
                        MsgLog?.Invoke(MsgCategory.Error, string.Format("Unable to install TwinCAT Module Library: The required TwinCAT installation was not found on your system"));
                        continue;
                    }
                    string libDstFolder = Path.Combine(TcInstallInfo.XaeRepositoryDir, pkgInfo.Vendor, pkgInfo.LibName, pkgInfo.LibVersion);
                    // Vendor, name and version come from the XML and may contain .. or rooted
                    // paths, so the combined folder must stay below the repository.
                    if (!IsPathBelow(TcInstallInfo.XaeRepositoryDir, libDstFolder))
                    {
                        MsgLog?.Invoke(MsgCategory.Error, string.Format("Unable to install TwinCAT Module Library \"{0}\": Invalid vendor, library name or version", pkgInfo.DisplayName));
                        continue;
                    }
                    pkgInfo.DstFolder = libDstFolder;
                    continue;
                }

                // Class factories go to the Modules folder of ConfigDir or CustomConfigDir, chosen
                // by toConfigDir, and are again checked to stay inside it.
                if (toConfigDir)
                {
                    if (string.IsNullOrEmpty(TcInstallInfo.ConfigDir))
                    {
                        MsgLog?.Invoke(MsgCategory.Error, string.Format("Unable to install TwinCAT Module Class Factory: The required TwinCAT installation was not found on your system"));
                        continue;
                    }
                    string modulesDir = Path.Combine(TcInstallInfo.ConfigDir, @"Modules");
                    string cfDstFolder = Path.Combine(modulesDir, pkgInfo.ClassFactoryName);
                    if (!IsPathBelow(modulesDir, cfDstFolder))
                    {
                        MsgLog?.Invoke(MsgCategory.Error, string.Format("Unable to install TwinCAT Module Class Factory \"{0}\": Invalid class factory name", pkgInfo.DisplayName));
                        continue;
                    }
                    pkgInfo.DstFolder = cfDstFolder;
                }
                else
                {
                    if (string.IsNullOrEmpty(TcInstallInfo.CustomConfigDir))
                    {
                        MsgLog?.Invoke(MsgCategory.Error, string.Format("Unable to install TwinCAT Module Class Factory: The required TwinCAT installation was not found on your system"));
                        continue;
                    }
                    string modulesDir = Path.Combine(TcInstallInfo.CustomConfigDir, @"Modules");
                    string cfDstFolder = Path.Combine(modulesDir, pkgInfo.ClassFactoryName);
                    if (!IsPathBelow(modulesDir, cfDstFolder))
                    {
                        MsgLog?.Invoke(MsgCategory.Error, string.Format("Unable to install TwinCAT Module Class Factory \"{0}\": Invalid class factory name", pkgInfo.DisplayName));
                        continue;
                    }
                    pkgInfo.DstFolder = cfDstFolder;
                }
            }

            // Fill files into their corresponding archives
            foreach (var archEntry in tmxInfo.Archive.Entries)
            {
                // Separators are normalized so that entry paths compare with the forward-slash
                // package keys.
                string entryFullName = archEntry.FullName.Replace("\\", "/").Replace("//", "/");

                // Skip directory entries 
                if (entryFullName.EndsWith("/"))
                {
                    continue;
                }

                try
                {
                    // Takes the first package, in the collection's enumeration order, whose key
                    // prefixes the path, ignoring case. Vend/Lib/sub/x.dll under key Vend/Lib/
                    // becomes sub\x.dll relative to that package's DstFolder, and an empty key
                    // matches every entry.
                    var pkgInfo = tmxInfo.TmxPackages.First(x => entryFullName.StartsWith(x.Key, StringComparison.CurrentCultureIgnoreCase));
                    string entryName = entryFullName.Substring(pkgInfo.Key.Length);
                    entryName = entryName.Replace("/", "\\");
                    pkgInfo.Value.FileEntries.Add(entryName, archEntry);
                }
                catch
                {
                    // Reached when no key prefixes the entry (First throws) or when any other step
                    // of the assignment throws; the file is left out of the installation.
                    MsgLog?.Invoke(MsgCategory.Warning, string.Format("File entry \"{0}\" will be ignored. No corresponding TwinCAT Module package information was found.", entryFullName));
                    continue;
                }
            }

            return tmxInfo;
        }

        /// <summary>
        /// True only when path lies strictly inside baseFolder once both are made absolute. The
        /// base gets exactly one trailing separator so that siblings with a longer name fail: with
        /// base C:\R, C:\R\a passes, C:\Rx\a fails, and C:\R itself fails because it is not longer.
        /// The comparison ignores case.
        /// </summary>
        private static bool IsPathBelow(string baseFolder, string path)
        {
            string baseFull = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.Length > baseFull.Length && full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searches forward from the current position for the next &lt;ArchiveHdr&gt;, then for
        /// &lt;/ArchiveHdr&gt; after it, and returns the whole block including both tags. A start
        /// at 1000 and a stop tag found at 1050 give an end of 1063 and a 63-byte header. On
        /// success the stream sits just past the stop tag; on failure header is empty and the
        /// stream has been read to its end.
        /// </summary>
        private static bool GetArchHeader(Stream stream, out string header)
        {
            long posFirstStrtByte = -1;
            long posLastStopByte = -1;

            posFirstStrtByte = FindBytesInStream(stream, hdrStart);
            if (posFirstStrtByte >= 0)
            {
                posLastStopByte = FindBytesInStream(stream, hdrStop);
                if (posLastStopByte >= 0)
                {
                    posLastStopByte = posLastStopByte + hdrStop.Length;
                }
            }

            if (posLastStopByte >= 0)
            {
                // The searches consumed the bytes, so the stream rewinds to the start tag and
                // reads the block again; this read also ends right after the stop tag.
                stream.Position = posFirstStrtByte;
                byte[] buffer = new byte[posLastStopByte - posFirstStrtByte];
                stream.Read(buffer, 0, (int)(posLastStopByte - posFirstStrtByte));
                header = System.Text.Encoding.ASCII.GetString(buffer, 0, buffer.Length);
            }
            else
            {
                header = "";
            }

            return (posLastStopByte >= 0);
        }

        /// <summary>
        /// Reads byte by byte from the current position and returns the offset where pattern
        /// starts, leaving the stream just after the match: a 12-byte pattern completed at position
        /// 1012 returns 1000. Returns -1 after reading to the end of the stream.
        /// </summary>
        private static long FindBytesInStream(Stream stream, byte[] pattern)
        {
            int nextByte;
            int currentIndex = 0;
            while ((nextByte = stream.ReadByte()) >= 0)
            {
                if (nextByte == pattern[currentIndex])
                {
                    currentIndex++;
                    if (currentIndex == pattern.Length)
                    {
                        return stream.Position - pattern.Length;
                    }
                }
                else
                {
                    currentIndex = 0;
                }
            }
            return -1;
        }

        #endregion
    }
}
