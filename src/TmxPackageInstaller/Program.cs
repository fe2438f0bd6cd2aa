/*
 * Parses command-line switches into static flags, then runs one of three modes: printing help,
 * building a package (.zip or self-extracting .exe) from input files and folders, or listing or
 * installing packages from the given archives plus the running executable itself. Archive work
 * goes through TmxArchiveUtility, whose log and yes/no-question events are wired to LogMsg and
 * UserQuestion here, so console prompts and the optional log file are handled in this class. Each
 * step runs only while ret is still Success, and ret finally becomes the process exit code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace TmxPackageInstaller
{
	internal class Program
	{
		/// <summary>
		/// The flags are static so the event handlers (LogMsg, UserQuestion, UserConfirmation) see
		/// the values set while the arguments are parsed.
		/// </summary>
		static bool _CreateArchive = false;
		static bool _ConsoleMode = true;
		static bool _ToConfigDir = false;
		static bool _ViewHelp = false;
		static bool _NoPrompt = false;
		/// <summary>
		/// Stays null unless /log opened a file; LogMsg writes to it only when set, and Main closes
		/// it just before returning.
		/// </summary>
		static StreamWriter _LogFile = null;
		/// <summary>
		/// Undefined means ask on the console; /noprompt sets Yes or No, and an answer containing
		/// "A" in UserQuestion also fills it for every later question.
		/// </summary>
		static UserAnswerYN _DefaultAnswer = UserAnswerYN.Undefined;
		/// <summary>
		/// Undefined when no /plcLib switch was given; passed on to CreateSelfExtractor or
		/// ReadArchiveInfos.
		/// </summary>
		static PlcLibMode _DefaultPlcLibMode = PlcLibMode.Undefined;
		static bool _OnlyList = false;

		private static int Main(string[] args)
		{
			ReturnCodes ret = ReturnCodes.Success;

			// Create updater object
			TmxArchiveUtility updater = new TmxArchiveUtility();
			// The handlers are attached before any archive call, so messages and questions raised
			// by the utility reach the console and the log file.
			updater.MsgLog += new LogEvent(LogMsg);
			updater.UserQuestion += new UserPromptEventYN(UserQuestion);
			List<string> archives = new List<string>();
			string archiveToCreate = "";

			// Make args case-insensitive
			foreach (string s in args)
			{
				// Argument order matters: the first invalid switch or path sets ret and breaks
				// out, so later arguments are never read, and errors logged before a /log switch
				// reach only the console.
				if (s.Equals("/?", StringComparison.InvariantCultureIgnoreCase) || s.Equals("/help", StringComparison.InvariantCultureIgnoreCase))
				{
					_ViewHelp = true;
				}
				else if (s.Equals("/console", StringComparison.InvariantCultureIgnoreCase))
				{
					_ConsoleMode = true;
				}
				else if (s.StartsWith("/noprompt", StringComparison.InvariantCultureIgnoreCase))
				{
					// Only the exact ":s" suffix means skip (No); "/noprompt", "/noprompt:o" or
					// any other suffix answers Yes.
					if (s.Equals("/noprompt:s", StringComparison.InvariantCultureIgnoreCase))
					{
						_DefaultAnswer = UserAnswerYN.No;
					}
					else
					{
						_DefaultAnswer = UserAnswerYN.Yes;
					}
					_NoPrompt = true;
				}
				else if (s.Equals("/list", StringComparison.InvariantCultureIgnoreCase))
				{
					_OnlyList = true;
				}
				else if (s.Equals("/configfolder", StringComparison.InvariantCultureIgnoreCase))
				{
					_ToConfigDir = true;
				}
				else if (s.StartsWith("/plcLib:", StringComparison.InvariantCultureIgnoreCase))
				{
					if (s.Equals("/plcLib:create", StringComparison.InvariantCultureIgnoreCase))
					{
						_DefaultPlcLibMode = PlcLibMode.Create;
					}
					else if (s.Equals("/plcLib:install", StringComparison.InvariantCultureIgnoreCase))
					{
						_DefaultPlcLibMode = PlcLibMode.Install;
					}
					else if (s.Equals("/plcLib:skip", StringComparison.InvariantCultureIgnoreCase))
					{
						_DefaultPlcLibMode = PlcLibMode.Skip;
					}
					else
					{
						LogMsg(MsgCategory.Error, string.Format("Invalid argument: '{0}'. Optional argument '/plcLib:' must be followed by 'create', 'install' or 'skip'", s));
						ret = ReturnCodes.InvalidArg_PlcLib;
						break;
					}
				}
				else if (s.StartsWith("/create", StringComparison.InvariantCultureIgnoreCase))
				{
					_CreateArchive = true;
					// "/create:" is 8 characters, so "/create:Setup.exe" gives "Setup.exe"; a bare
					// "/create" leaves the name empty and fails the check below.
					if (s.Length > 8)
					{
						archiveToCreate = s.Substring(8);
					}

					// Filename is required for create mode
					if (string.IsNullOrEmpty(archiveToCreate))
					{
						LogMsg(MsgCategory.Error, "Invalid argument: Output file name is required: /create:<FILENAME>");
						ret = ReturnCodes.InvalidArg_Create;
						break;
					}

					// Get absolute path to archive output file
					try
					{
						// Quotes and spaces are trimmed only after the empty check, so whatever is
						// left is handed to GetFullPath, and a rejected path is reported by the
						// catch below.
						archiveToCreate = archiveToCreate.Trim(new char[] { '"', ' ' });
						archiveToCreate = Path.GetFullPath(archiveToCreate);
					}
					catch (Exception ex)
					{
						LogMsg(MsgCategory.Error, string.Format("Invalid path '{0}': {1}", archiveToCreate, ex.Message));
						ret = ReturnCodes.InvalidArg_CreatePath;
						break;
					}
				}
				else if (s.StartsWith("/log", StringComparison.InvariantCultureIgnoreCase))
				{
					// Create log file

					string logFile = "";
					// "/log:" is 5 characters, so "/log:run.txt" yields "run.txt".
					if (s.Length > 5)
					{
						logFile = s.Substring(5);
					}

					// Filename is required for log
					if (string.IsNullOrEmpty(logFile))
					{
						LogMsg(MsgCategory.Error, "Invalid argument: Log file name is required: /log:<FILENAME>");
						ret = ReturnCodes.InvalidArg_Log;
						break;
					}

					// Get absolute path to log file
					try
					{
						logFile = logFile.Trim(new char[] { '"', ' ' });
						logFile = Path.GetFullPath(logFile);
					}
					catch (Exception ex)
					{
						LogMsg(MsgCategory.Error, string.Format("Invalid path '{0}': {1}", logFile, ex.Message));
						ret = ReturnCodes.InvalidArg_LogPath;
						break;
					}

					try
					{
						// StreamWriter creates the file or overwrites an existing one; if opening
						// fails, parsing stops with Error_LogOpen.
						_LogFile = new StreamWriter(logFile);
					}
					catch (Exception ex)
					{
						LogMsg(MsgCategory.Error, string.Format("Error creating log file '{0}': {1}", logFile, ex.Message));
						ret = ReturnCodes.Error_LogOpen;
						break;
					}
				}
				else
				{
					// Not a mode keyword, assume this is a file path
					string fileOrFolder = s.Trim(new char[] { '"', ' ' });

					// Get absolute path
					try
					{
						// If GetFullPath fails, the error is logged but parsing continues with the
						// trimmed text, which then has to pass the existence check below.
						fileOrFolder = Path.GetFullPath(fileOrFolder);
					}
					catch (Exception ex)
					{
						LogMsg(MsgCategory.Error, string.Format("Invalid path '{0}': {1}", s, ex.Message));
					}

					// Add archive to list, but verify folder/file exists first
					if (File.Exists(fileOrFolder) || Directory.Exists(fileOrFolder))
					{
						// Files and directories go into the same list, which later feeds either
						// CreateOrReadZipStreams or ReadArchiveInfos depending on the mode.
						archives.Add(fileOrFolder);
					}
					else
					{
						LogMsg(MsgCategory.Error, string.Format("Invalid argument: '{0}' is not a file or directory", fileOrFolder));
						ret = ReturnCodes.InvalidArg_InputPath;
						break;
					}
				}
			}

			// Logged after parsing, so the banner also reaches the log file when /log was given,
			// even if a later argument failed.
			LogMsg(MsgCategory.Progress_Level1, string.Format("TmxPackageInstaller (Version {0})", Assembly.GetExecutingAssembly().GetName().Version));

			// Check mode and create archive OR extract
			if (ret == ReturnCodes.Success)
			{
				// The running executable's path; the help text shows its name and create mode
				// passes it to CreateSelfExtractor.
				string exePath = Assembly.GetEntryAssembly().Location;

				// Help wins over every other mode: with /? present, create, list and install
				// switches are ignored.
				if (_ViewHelp)
				{
					Console.WriteLine("\n*************************************************************************************************");
					Console.WriteLine("*** Adds TwinCAT Modules or versioned TwinCAT Module Libraries to the TwinCAT installation or ***");
					Console.WriteLine("*** creates a setup package containing TwinCAT Modules or versioned TwinCAT Module Libraries  ***");
					Console.WriteLine("*************************************************************************************************\n");

					Console.WriteLine(string.Format("{0}[{1}]   [/?|/help] [/noWindow] [/list] [/noprompt[:o|:s]] [/create:<PackageName>[.exe|.zip]] [/plcLib:skip|create|install] [<path 1> [... <path N>]]\n", Path.GetFileNameWithoutExtension(exePath), Path.GetExtension(exePath)));
					Console.WriteLine("\t/?, /help ............ view options");
					Console.WriteLine("\t/console ............. run in console mode");
					Console.WriteLine("\t/noprompt ............ suppress user prompt");
					Console.WriteLine("\t         :o .......... overwrite existing files (default)");
					Console.WriteLine("\t         :s .......... skip existing files");
					Console.WriteLine("\t/list ................ list all contained TwinCAT Module packages without installation\n");
					Console.WriteLine("\t/create:<name>.exe ... create a new setup executable <name>.exe containing the archives or directories (<path 1>...<path N>)");
					Console.WriteLine("\t/create:<name>.zip ... create a new ZIP archive <name>.zip containing the archives or directories (<path 1>...<path N>)\n");

					Console.WriteLine("\t/plcLib .............. create a PLC library from a containing TML file and optionally install it");
					Console.WriteLine("\t         :skip ....... don't create a PLC library");
					Console.WriteLine("\t         :create...... create a PLC library, but don't install it");
					Console.WriteLine("\t         :install..... create and install a PLC library");
					Console.WriteLine("\t                    .. combined with '/create': specifies the default behaviour for the created setup executable");
					Console.WriteLine("\t                    .. used without '/create': forces the behaviour for the extracted setup executable or archive\n");

					Console.WriteLine("\t<path 1>...<path N> .. combined with '/create': archive or directory paths which will be added to the new package");
					Console.WriteLine("\t                    .. used without '/create': archive (.zip or .exe) paths to install (in addition to packages possibly contained in this executable itself)");

					Console.WriteLine("\t/log:<logfile> ....... create a log file");
				}
				else if (_CreateArchive)
				{
					// *****************************************************
					// ****** Zip mode ******
					// *****************************************************
					// Create output archive

					// Check output filename
					if (!Path.HasExtension(archiveToCreate))
					{
						// A name without an extension defaults to a setup executable, e.g.
						// "/create:Setup" writes Setup.exe.
						archiveToCreate += ".exe";
					}
					// Lower-cased so ".ZIP" or ".Exe" still match the switch cases below.
					string archiveExt = Path.GetExtension(archiveToCreate).ToLower();

					// Check at least one input archive or folder is specified
					if (archives.Count == 0)
					{
						LogMsg(MsgCategory.Error, string.Format("Unable to create archive '{0}'. No input archive or folder was specified.", archiveToCreate));
						UserConfirmation("");
						ret = ReturnCodes.InvalidArg_InputPath;
					}

					// Open input archives or create new zips from folders
					List<Stream> inputArchives = null;
					if (ret == ReturnCodes.Success)
					{
						// On failure the switch below is skipped, but the cleanup after it still
						// closes any streams returned in inputArchives.
						ret = updater.CreateOrReadZipStreams(archives, out inputArchives);
						if (ret != ReturnCodes.Success)
						{
							LogMsg(MsgCategory.Error, string.Format("Unable to create archive '{0}' due to previous errors during import of input files or folders.", archiveToCreate));
							UserConfirmation("");
						}
					}

					if (ret == ReturnCodes.Success)
					{
						// Create new output archive (not self extracting)
						switch (archiveExt)
						{
							case ".zip":
								// A plain ZIP output is a byte copy of a single input stream, so
								// two or more inputs cannot be merged here and are rejected.
								if (inputArchives.Count > 1)
								{
									LogMsg(MsgCategory.Error, string.Format("Unable to create archive '{0}'. Multiple input archives are not supported for ZIP output files.", archiveToCreate));
									UserConfirmation("");
									ret = ReturnCodes.Error_CreateZipMultiInput;
									break;
								}

								try
								{
									FileStream fs = new FileStream(archiveToCreate, FileMode.Create, FileAccess.Write);
									inputArchives[0].CopyTo(fs);
									fs.Close();
									UserConfirmation("Archive file was created successfully!");
								}
								catch (Exception ex)
								{
									LogMsg(MsgCategory.Error, string.Format("Unable to create archive '{0}': {1}", archiveToCreate, ex.Message));
									UserConfirmation("");
									ret = ReturnCodes.Error_CreateZip;
								}
								break;
							case ".exe":
								try
								{
									// Receives the input streams, the output path, this
									// executable's path and the /configfolder and /plcLib
									// settings; its return code decides whether the success
									// message is shown.
									ret = updater.CreateSelfExtractor(inputArchives, archiveToCreate, exePath, _ToConfigDir, _DefaultPlcLibMode);
									UserConfirmation(ret == ReturnCodes.Success ? "Setup file was created successfully!" : "");
								}
								catch (Exception ex)
								{
									LogMsg(MsgCategory.Error, string.Format("Unable to create archive '{0}': {1}", archiveToCreate, ex.Message));
									UserConfirmation("");
									ret = ReturnCodes.Error_CreateExe;
								}
								break;
							default:
								LogMsg(MsgCategory.Error, string.Format("Invalid argument found: The output file '{0}' has an unsupported extension. Supported extensions are '.exe' and '.zip'.", archiveToCreate));
								UserConfirmation("");
								ret = ReturnCodes.InvalidArg_CreateExt;
								break;
						}
					}

					// Clean up file streams such as temp zip archives
					if (inputArchives != null)
					{
						// Runs on success and failure alike, so the input streams are closed
						// whether or not the output was written.
						foreach (Stream st in inputArchives)
						{
							st.Close();
						}
					}

				}
				else
				{
					// *****************************************************
					// ****** Unzip mode ******
					// *****************************************************
					// Input archives are opened but not extracted yet

					// Add archives in executable to list of archives to be unpacked (i.e. self extractor)
					#region Unpack
					archives.Add(Assembly.GetEntryAssembly().Location);

					List<TmxArchiveInfo> archiveInfos;
					// The list now ends with the running executable, so packages embedded in a
					// self-extractor are read together with the archives named on the command
					// line.
					ret = updater.ReadArchiveInfos(archives, out archiveInfos, _ToConfigDir, _DefaultPlcLibMode);
					if (ret == ReturnCodes.Success)
					{
						// Count number of packages
						int pkgCount = 0;
						// Total over all archives for the messages, e.g. two archives holding 3
						// and 1 packages give "4 package(s) from 2 archive(s)".
						foreach (TmxArchiveInfo info in archiveInfos)
						{
							pkgCount += info.TmxPackages.Count;
						}

						if (_OnlyList)
						{
							// List packages and install paths, but don't install
							LogMsg(MsgCategory.Progress_Level1, string.Format("Found {0} TwinCAT Module package(s) in {1} archive(s):", pkgCount, archiveInfos.Count));

							foreach (TmxArchiveInfo archInfo in archiveInfos)
							{
								foreach (TmxPkgInfo pkgInfo in archInfo.TmxPackages.Values)
								{
									LogMsg(MsgCategory.Progress_Level1, string.Format("*** {0} ***", pkgInfo.DisplayName));
									LogMsg(MsgCategory.Progress_Level2, string.Format("Installation folder: \"{0}\"", pkgInfo.DstFolder));
								}
							}
							UserConfirmation("");
						}
						else
						{
							// Unpack archives and install packages
							LogMsg(MsgCategory.Progress_Level1, string.Format("Preparing to install {0} TwinCAT Module package(s) from {1} archive(s)", pkgCount, archiveInfos.Count));
							// Installation works from the archive infos read above rather than
							// from the raw paths.
							ret = updater.InstallArchives(archiveInfos);
							if (ret == ReturnCodes.Success)
							{
								UserConfirmation("TwinCAT Module package installation succeeded.");
							}
						}
					}
					#endregion
				}
			}

			// Every failure path ends here, so the FAILED prompt follows any earlier error
			// message; /noprompt suppresses it too.
			if (ret != ReturnCodes.Success)
			{
				UserConfirmation(string.Format("'{0}' FAILED!!!", Assembly.GetEntryAssembly().Location));
			}

			if (_LogFile != null)
			{
				_LogFile.Close();
			}

			// The ReturnCodes value is the process exit code, so a calling script can tell the
			// failure kinds apart.
			return (int)ret;
		}

		/// <summary>
		/// Pauses so the console output can be read; with /noprompt it returns at once, letting
		/// unattended runs finish.
		/// </summary>
		private static void UserConfirmation(string message)
		{
			if (_NoPrompt) { return; }
			Console.Write(string.Format("{0} Press any key to continue...", message));
			Console.ReadKey();
		}
		/// <summary>
		/// Returns the stored answer without prompting when one exists. Otherwise it reads a line,
		/// upper-cased: a leading N gives No, a leading C gives Cancel, anything else, an empty
		/// line included, gives Yes. An "A" anywhere stores the answer, e.g. "na" returns No now
		/// and for every later question.
		/// </summary>
		private static UserAnswerYN UserQuestion(string message)
		{
			if (_DefaultAnswer != UserAnswerYN.Undefined) { return _DefaultAnswer; }

			Console.WriteLine(string.Format("{0} [[Y]|N|C] [R]", message));
			Console.WriteLine("   Y = yes (default), N = no, C = cancel installation");
			Console.WriteLine("   additional A = do this for all packages (optional)");

			// Read the user answer
			string ans = Console.ReadLine().ToUpper();
			UserAnswerYN ansYN = UserAnswerYN.Yes;

			if (ans.StartsWith("N"))
			{
				ansYN = UserAnswerYN.No;
			}
			else if (ans.StartsWith("C"))
			{
				ansYN = UserAnswerYN.Cancel;
			}

			// Check all entry
			if (ans.Contains("A"))
			{
				_DefaultAnswer = ansYN;
			}

			return ansYN;
		}
		/// <summary>
		/// Colors the console line by category (errors red, warnings dark yellow, level-1 progress
		/// cyan, all others in the current color) and restores the previous color afterwards. An
		/// open log file gets the same text with a "yyyy-MM-dd HH:mm:ss: " timestamp that the
		/// console line lacks.
		/// </summary>
		public static void LogMsg(MsgCategory cat, string msg)
		{
			ConsoleColor cOld = Console.ForegroundColor;
			switch (cat)
			{
				case MsgCategory.Error:
					Console.ForegroundColor = ConsoleColor.Red;
					break;
				case MsgCategory.Warning:
					Console.ForegroundColor = ConsoleColor.DarkYellow;
					break;
				case MsgCategory.Progress_Level1:
					Console.ForegroundColor = ConsoleColor.Cyan;
					break;
			}

			Console.WriteLine(msg);
			if (_LogFile != null)
			{
				_LogFile.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": " + msg);
			}

			Console.ForegroundColor = cOld;
		}
	}
}
