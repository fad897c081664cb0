/*
 * Keeps request texts that could not be sent as text files in an UnSentFiles folder beside the
 * application and resends them later, counting attempts in each file name. CreateUnsentFile stores
 * a text as "name-0.txt"; ProcessUnsentFiles reads each file, passes its content to
 * RemoteClient.SendRequest, and deletes the file on a "1" status or once three failed attempts are
 * counted, otherwise renaming it with the new count. Both folders are created on demand, and
 * progress is written to the console and to a daily file under UnsentFilesLog.
 */
namespace SdkWsWrapper.UnsentFiles
{
    #region Using Directives
    using System;
    using System.Collections.Generic;
    using System.IO;
    using SdkRemote.remote.rest;
    using log4net;
    #endregion

    /// <summary>
	/// Class UnsentFilesManager.
	/// </summary>
	public class UnsentFilesManager
    {
        /// <summary>
        /// The _logger
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(UnsentFilesManager));

        /// <summary>
        /// Gets the unsent files directory path.
        /// </summary>
        /// <returns>System.String.</returns>
        public static string GetUnsentFilesDirectoryPath()
        {
            // The application folder itself: BaseDirectory may or may not end with a separator
            // (under mono-service it does not).
            string folderRootPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            // The returned path ends with a backslash, so callers append file names directly or
            // add one more separator.
            var unsentFilesFolderPath = $"{folderRootPath}\\UnSentFiles\\";

            // The folder is checked on every call, so a folder removed while running is recreated
            // on the next create or process call.
            if (!Directory.Exists(unsentFilesFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(unsentFilesFolderPath);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to create folder for unsent files", ex);
                    // Null tells callers the folder cannot be used; both public callers stop when
                    // they get null or white space.
                    return null;
                }
            }

            return unsentFilesFolderPath;
        }

        /// <summary>
        /// Creates the unsent file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="fileContent">Content of the file.</param>
        public static void CreateUnsentFile(string fileName, string fileContent)
        {
            // The whole file content is written to the log at Info level before any validation.
            _logger.Info($"Creating unsent file. fileName: {fileName}; fileContent: {fileContent}");

            // Blank names or contents are rejected with a log entry rather than an exception, so
            // callers get no signal that nothing was stored.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                _logger.Info($"fileName is null, empty, or white space. fileName is required. Unsent file will not be created.");
                return;
            }

            if (string.IsNullOrWhiteSpace(fileContent))
            {
                _logger.Info($"fileContent is null, empty, or white space. fileContent is required. Unsent file will not be created.");
                return;
            }

            var unsentFilesFolderPath = GetUnsentFilesDirectoryPath();

            if (string.IsNullOrWhiteSpace(unsentFilesFolderPath))
            {
                _logger.Info($"Unsent folder is required. Unsent file will not be created.");
                return;
            }

            // New files always start with the attempt suffix "-0", e.g. fileName "order17" gives
            // "order17-0.txt", which ExtractSendAttemptsFromFileName later reads back as 0.
            var unsentFilePath = $"{unsentFilesFolderPath}\\{fileName}-0.txt";
            // An existing file with the same name is kept as it is, so its attempt count and
            // content are not reset; a same-named file that already has a higher count is not
            // detected here.
            if (File.Exists(unsentFilePath))
            {
                _logger.Info($"File {unsentFilePath} already exists.");
                return;
            }

            try
            {
                // Write failures are logged and swallowed.
                File.WriteAllText(unsentFilePath, fileContent);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to create unsent file {unsentFilePath}", ex);
                return;
            }

            _logger.Info($"Unsent file {unsentFilePath} created successfully");
        }

        /// <summary>
        /// Deletes the file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        private static void DeleteFile(string fileName)
        {
            // Failures are caught and logged, and the success message below is written in either
            // case.
            try
            {
                File.Delete(fileName);
            }
            catch (Exception ex)
            {
                WriteToUnsentFilesLog($"Failed to delete file");
                WriteToUnsentFilesLog($"{ex}");
            }

            WriteToUnsentFilesLog($"Successfully deleted file");
        }

        /// <summary>
        /// Extracts the send attempts from file name.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>System.Int32.</returns>
        private static int ExtractSendAttemptsFromFileName(string fileName)
        {
            WriteToUnsentFilesLog($"Extracting send attempts from file {fileName}");
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            // Only the text after the last hyphen is treated as the count, so "a-b-2.txt" yields
            // 2.
            var lastIndex = fileNameWithoutExtension.LastIndexOf("-");

            if (lastIndex < 0)
            {
                WriteToUnsentFilesLog($"File is missing send attempts in its name");
                // -1 marks a name with no usable count; ProcessUnsentFiles then renames the file
                // with a "-0" suffix.
                return -1;
            }

            var fileSendAttemptsString = fileNameWithoutExtension.Substring(lastIndex + 1);
            int fileSendAttempts = 0;
            // A non-numeric tail also yields -1, e.g. "abc-def.txt" gives "def", which fails to
            // parse; the file becomes "abc-def-0.txt".
            if (!Int32.TryParse(fileSendAttemptsString, out fileSendAttempts))
            {
                WriteToUnsentFilesLog($"File is missing send attempts in its name");
                return -1;
            }

            WriteToUnsentFilesLog($"Extracted send attempts: {fileSendAttempts}");
            return fileSendAttempts;
        }

        /// <summary>
        /// Adds the send attempts to file name.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="sendAttempts">The send attempts.</param>
        /// <returns>System.String.</returns>
        private static string AddSendAttemptsToFileName(string fileName, int sendAttempts)
        {
            WriteToUnsentFilesLog($"Adding send attempts to file {fileName}");
            var fileFolder = Path.GetDirectoryName(fileName);
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            // The count is appended after the whole existing name and the extension is forced to
            // ".txt".
            var newFileName = $"{fileFolder}\\{fileNameWithoutExtension}-{sendAttempts}.txt";

            WriteToUnsentFilesLog($"New file name {newFileName}");

            try
            {
                File.Move(fileName, newFileName);
            }
            catch (Exception ex)
            {
                WriteToUnsentFilesLog($"Failed to rename file");
                WriteToUnsentFilesLog($"{ex}");
                // The empty string signals a failed rename; ProcessUnsentFiles checks for it and
                // skips that file.
                return string.Empty;
            }

            WriteToUnsentFilesLog($"Successfully renamed file");
            return newFileName;
        }

        /// <summary>
        /// Updates the send attempts in file name.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="sendAttempts">The send attempts.</param>
        private static void UpdateSendAttemptsInFileName(string fileName, int sendAttempts)
        {
            WriteToUnsentFilesLog($"Updating send attempts in file {fileName}");
            var fileFolder = Path.GetDirectoryName(fileName);
            var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            var lastIndex = fileNameWithoutExtension.LastIndexOf("-");

            if (lastIndex < 0)
            {
                WriteToUnsentFilesLog($"File is missing send attempts in its name");
                // With no hyphen the count is appended instead of replaced; the result of that
                // rename is not used.
                AddSendAttemptsToFileName(fileName, sendAttempts);
                return;
            }

            // Everything from the last hyphen on is dropped, e.g. "abc-2" becomes "abc" and the
            // new name is "abc-3.txt".
            fileNameWithoutExtension = fileNameWithoutExtension.Remove(lastIndex);
            var newFileName = $"{fileFolder}\\{fileNameWithoutExtension}-{sendAttempts}.txt";

            WriteToUnsentFilesLog($"New file name {newFileName}");

            try
            {
                File.Move(fileName, newFileName);
            }
            catch (Exception ex)
            {
                WriteToUnsentFilesLog($"Failed to rename file");
                WriteToUnsentFilesLog($"{ex}");
                return;
            }

            WriteToUnsentFilesLog($"Successfully renamed file");
        }

        /// <summary>
        /// Processes the unsent files.
        /// </summary>
        public static void ProcessUnsentFiles()
        {
            _logger.Info($"Processing unsent files");
            var unsentFilesFolderPath = GetUnsentFilesDirectoryPath();

            if (string.IsNullOrWhiteSpace(unsentFilesFolderPath))
            {
                _logger.Info($"Unsent files directory is required. Cannot process unsent fiels.");
                return;
            }

            try
            {
                // The file list is taken once, so files created while the loop runs wait for the
                // next call.
                string[] unsentFiles = Directory.GetFiles(unsentFilesFolderPath);
                WriteToUnsentFilesLog($"{unsentFiles.Length} unsent files found");

                for (int i = 0; i <= unsentFiles.Length - 1; i++)
                {
                    var unsentFile = unsentFiles[i];
                    WriteToUnsentFilesLog($"Processing {unsentFile}");
                    // The count stored in the name is the number of failed sends so far.
                    int numberOfSendAttempts = ExtractSendAttemptsFromFileName(unsentFile);

                    if (numberOfSendAttempts == -1)
                    {
                        numberOfSendAttempts = 0;
                        unsentFile = AddSendAttemptsToFileName(unsentFile, 0);
                    }

                    // Empty here means the rename above failed.
                    if (string.IsNullOrWhiteSpace(unsentFile))
                    {
                        WriteToUnsentFilesLog($"Cannot process file {unsentFile}");
                        continue;
                    }

                    // A read or send exception escapes to the outer catch, which ends the whole
                    // run and leaves the remaining files for the next call.
                    string unsentFileContent = File.ReadAllText(unsentFile);
                    WriteToUnsentFilesLog($"File content: {unsentFileContent}");

                    WriteToUnsentFilesLog($"Sending file content to remote");
                    // Only the raw file content is sent; the file name is not part of the request.
                    Dictionary<string, string> result = RemoteClient.SendRequest(unsentFileContent);

                    // A null result counts as one failed attempt, the same as a non-success
                    // status.
                    if (result == null)
                    {
                        WriteToUnsentFilesLog($"Received no response from remote");
                        numberOfSendAttempts++;
                    }
                    else
                    {
                        // Missing keys become empty strings so the log line and status check do
                        // not throw.
                        var status = result.ContainsKey("Status") ? result["Status"] : string.Empty;
                        var error = result.ContainsKey("ErrorText") ? result["ErrorText"] : string.Empty;
                        WriteToUnsentFilesLog($"Remote response status: {status}, error: {error}");

                        // Only the exact status "1" is taken as success; any other value,
                        // including an empty one, counts as a failure.
                        if (status == "1")
                        {
                            WriteToUnsentFilesLog($"Received successfull status from remote. Deleting file.");
                            DeleteFile(unsentFile);
                            continue;
                        }

                        numberOfSendAttempts++;
                    }

                    // With the limit of three, a file moves from "-0" to "-1" to "-2" and is
                    // deleted on the third failure, one attempt per call.
                    if (numberOfSendAttempts >= 3)
                    {
                        WriteToUnsentFilesLog($"Maximum send attempts reached {numberOfSendAttempts} out of 3. Deleting file.");
                        DeleteFile(unsentFile);
                        continue;
                    }

                    // The count passed in is already the incremented value, e.g. 1 after the first
                    // failure, giving "name-1.txt".
                    UpdateSendAttemptsInFileName(unsentFile, numberOfSendAttempts++);
                }
            }
            catch (Exception ex)
            {
                // Files already handled before the exception keep their renames or deletions.
                WriteToUnsentFilesLog($"Exception on processing unsent files");
                WriteToUnsentFilesLog($"{ex}");
            }
        }
        
        /// <summary>
        /// Gets the unsent files log directory.
        /// </summary>
        /// <returns>System.String.</returns>
        private static string GetUnsentFilesLogDirectory()
        {
            // Built the same way as the unsent files folder, but under UnsentFilesLog.
            string folderRootPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            var unsentFilesLogFolderPath = $"{folderRootPath}\\UnsentFilesLog\\";

            if (!Directory.Exists(unsentFilesLogFolderPath))
            {
                try
                {
                    Directory.CreateDirectory(unsentFilesLogFolderPath);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to create folder for unsent files log", ex);
                    // Null makes WriteToUnsentFilesLog skip the file write; the text still reaches
                    // the console.
                    return null;
                }
            }

            return unsentFilesLogFolderPath;
        }

        /// <summary>
        /// Writes to unsent files log.
        /// </summary>
        /// <param name="content">The content.</param>
        private static void WriteToUnsentFilesLog(string content)
        {
            Console.WriteLine(content);
            // The folder is resolved and checked on every log line.
            var unsentFilesLogFolderPath = GetUnsentFilesLogDirectory();

            if (string.IsNullOrWhiteSpace(unsentFilesLogFolderPath))
            {
                _logger.Info($"Unsent files log folder is required. No unsent files log would be written.");
                return;
            }

            // One log file per local calendar day, e.g. "2024-05-01.txt"; this path also has a
            // doubled separator, since the folder path already ends with a backslash.
            var logFilePath = $"{unsentFilesLogFolderPath}\\{DateTime.Now.ToString("yyyy-MM-dd")}.txt";
            // Each entry starts with the short time and "||", and ends with CRLF.
            var formattedContent = $"{DateTime.Now.ToString("t")}||{content}\r\n";
            try
            {
                // Append failures go to the main logger only and do not stop processing.
                File.AppendAllText(logFilePath, formattedContent);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to write unsent files log", ex);
            }
        }
    }
}
