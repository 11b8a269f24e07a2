/*
 * Unpacks a downloaded signature zip archive into a signature folder, then reads the extracted
 * timestamp and configuration files. Extract first makes sure the target folder exists. It then
 * writes each entry, optionally stripping a leading path prefix and prefixing a signature name,
 * skips any entry whose resolved path falls outside the folder, and records each written path in
 * Files. Afterwards it parses the timestamp file into LastDownloadServerTime and deserializes the
 * config file, returning a default configuration when that file is absent. Directory, access and
 * argument errors are sent to SentryHelper, traced and rethrown as SignatureDownloadException.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;

namespace FenleVik.SignatureAgent.BusinessLogic.SignatureDownload
{
    public class SignatureDownloadParser
    {
        /// <summary>
        /// Source of the zip archive; Extract reads it each time it is called.
        /// </summary>
        private readonly Stream signatureFileStream;
        /// <summary>
        /// Full paths of every extracted entry, directory entries included. Extract only appends
        /// and nothing clears the list, so two Extract calls on one parser leave both folders'
        /// paths in it.
        /// </summary>
        private readonly Collection<string> files = new Collection<string>();

        public SignatureDownloadParser(Stream signatureFileStream)
        {
            this.signatureFileStream = signatureFileStream;
        }

        /// <summary>
        /// Assigned only when the extracted timestamp file holds non-blank text that parses as a
        /// date; otherwise it keeps its previous value, which is null on a new parser.
        /// </summary>
        public DateTime? LastDownloadServerTime { get; set; }

        public Collection<string> Files
        {
            get { return files; }
        }

        /// <summary>
        /// Example: an entry "user-at-example.com/signature.htm" with prefix "user-at-example.com"
        /// becomes "signature.htm", and with signatureName "Sales" it is written as "Sales
        /// signature.htm". The name is joined to the entry's relative path with a space, so for an
        /// entry in a subfolder it prefixes the first folder name. The prefix match ignores case.
        /// </summary>
        public SignatureDownloadConfiguration Extract(string signatureFilesFolder, string stripEmailPathPrefix = null, string signatureName = null)
        {
            try
            {
                var folderCreated = Directory.Exists(signatureFilesFolder);
                if (!folderCreated)
                {
                    try
                    {
                        Directory.CreateDirectory(signatureFilesFolder);
                        folderCreated = true;
                    }
                    catch (IOException e)
                    {
                        SentryHelper.CaptureHandledException(e);
                        var message = String.Format("Unable to create signature directory {0}. Details: {1}", signatureFilesFolder, e.Message);
                        Tracing.TraceError(message);
                        throw new SignatureDownloadException(message, e);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        SentryHelper.CaptureHandledException(e);
                        var message = String.Format("Unable to create signature directory {0}. Details: {1}", signatureFilesFolder, e.Message);
                        Tracing.TraceError(message);
                        throw new SignatureDownloadException(message, e);
                    }
                    catch (ArgumentException e)
                    {
                        SentryHelper.CaptureHandledException(e);
                        var message = String.Format("Unable to create signature directory {0}. Details: {1}", signatureFilesFolder, e.Message);
                        Tracing.TraceError(message);
                        throw new SignatureDownloadException(message, e);
                    }
                }

                // Always true when reached, because every failed creation above throws.
                if (folderCreated)
                {
                    var zipArchive = new ZipArchive(signatureFileStream);
                    string timestampFilename, configXmlFilename;

                    foreach (var entry in zipArchive.Entries)
                    {
                        // Zip entry names use forward slashes; converting them lets the prefix
                        // test and Path.Combine work with the platform separator.
                        var entryFilename = entry.FullName.Replace('/', Path.DirectorySeparatorChar);

                        if (stripEmailPathPrefix != null && entryFilename.StartsWith(stripEmailPathPrefix, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The separator that followed the prefix is trimmed because
                            // Path.Combine would treat a remainder starting with a separator as
                            // rooted and drop the signature folder. Entries that do not start with
                            // the prefix keep their full path.
                            entryFilename = entryFilename.Substring(stripEmailPathPrefix.Length, entryFilename.Length - stripEmailPathPrefix.Length)
                                .TrimStart(Path.DirectorySeparatorChar);
                        }
                        
                        string filename;

                        if (signatureName == null)
                        {
                            filename = Path.Combine(signatureFilesFolder, entryFilename);
                        }
                        else
                        {
                            filename = Path.Combine(signatureFilesFolder, signatureName + " " + entryFilename);
                        }

                        // Catches entries such as "..\x.htm" that would resolve outside the target
                        // folder; they are traced and skipped, not written and not added to Files.
                        if (!IsInsideFolder(filename, signatureFilesFolder))
                        {
                            Tracing.TraceError(String.Format("Skipping signature file entry outside of the signature directory: {0}", entry.FullName));
                            continue;
                        }

                        var file = new FileInfo(filename);

                        // DirectoryName is null only for a root path; such an entry is silently
                        // skipped.
                        if (file.DirectoryName != null)
                        {
                            var dirCreated = Directory.Exists(file.DirectoryName);
                            if (!dirCreated)
                            {
                                try
                                {
                                    Directory.CreateDirectory(file.DirectoryName);
                                    dirCreated = true;
                                }
                                catch (IOException e)
                                {
                                    SentryHelper.CaptureHandledException(e);
                                    var message = String.Format("Unable to create signature directory {0}. Details: {1}", file.DirectoryName, e.Message);
                                    Tracing.TraceError(message);
                                    throw new SignatureDownloadException(message, e);
                                }
                                catch (UnauthorizedAccessException e)
                                {
                                    SentryHelper.CaptureHandledException(e);
                                    var message = String.Format("Unable to create signature directory {0}. Details: {1}", file.DirectoryName, e.Message);
                                    Tracing.TraceError(message);
                                    throw new SignatureDownloadException(message, e);
                                }
                                catch (ArgumentException e)
                                {
                                    SentryHelper.CaptureHandledException(e);
                                    var message = String.Format("Unable to create signature directory {0}. Details: {1}", file.DirectoryName, e.Message);
                                    Tracing.TraceError(message);
                                    throw new SignatureDownloadException(message, e);
                                }
                            }

                            if (dirCreated)
                            {
                                // Directory entries have an empty Name, so only their folder is
                                // created, but their path is still added to Files.
                                if (!String.IsNullOrEmpty(entry.Name))
                                {
                                    // Overwrite is on, so a repeat download replaces files from
                                    // the previous one.
                                    entry.ExtractToFile(filename, true);
                                }
                                files.Add(filename);
                            }
                        }
                    }

                    if (signatureName == null)
                    {
                        timestampFilename = Path.Combine(signatureFilesFolder, "timestamp.txt");
                    }
                    else
                    {
                        timestampFilename = Path.Combine(signatureFilesFolder, signatureName + " timestamp.txt");
                    }

                    // The check looks at the disk, not the archive. A timestamp or config file
                    // left by an earlier download into the same folder is read even when the
                    // current archive did not contain one.
                    if (File.Exists(timestampFilename))
                    {
                        using (var sr = new StreamReader(timestampFilename, true))
                        {
                            var timestamp = sr.ReadToEnd();

                            if (!String.IsNullOrWhiteSpace(timestamp))
                            {
                                try
                                {
                                    // Convert.ToDateTime parses with the current culture.
                                    LastDownloadServerTime = Convert.ToDateTime(timestamp);
                                }
                                catch (FormatException e)
                                {
                                    var message = String.Format("Invalid last modified date/time encountered in signature file: {0}", timestamp);
                                    Tracing.TraceError(message);
                                    throw new SignatureDownloadException(message, e);
                                }
                            }
                        }
                    }
                    else
                    {
                        Tracing.TraceError("Last modified date/time not found in signature file.");
                    }

                    if (signatureName == null)
                    {
                        configXmlFilename = Path.Combine(signatureFilesFolder, "config.xml");
                    }
                    else
                    {
                        configXmlFilename = Path.Combine(signatureFilesFolder, signatureName + " config.xml");
                    }

                    if (File.Exists(configXmlFilename))
                    {
                        using (var sr = new StreamReader(configXmlFilename, true))
                        {
                            var serializer = new XmlSerializer(typeof(SignatureDownloadConfiguration));
                            return (SignatureDownloadConfiguration)serializer.Deserialize(sr);
                        }
                    }
                }

                // Returned when no config file was found, so callers get default flags.
                return new SignatureDownloadConfiguration();
            }
            catch (IOException e)
            {
                SentryHelper.CaptureHandledException(e);
                var message = "An error occurred while attempting to extract the signature. Details: " + e.Message;
                Tracing.TraceError(message);
                throw new SignatureDownloadException(message, e);
            }
            catch (UnauthorizedAccessException e)
            {
                SentryHelper.CaptureHandledException(e);
                var message = "An error occurred while attempting to extract the signature. Details: " + e.Message;
                Tracing.TraceError(message);
                throw new SignatureDownloadException(message, e);
            }
            catch (ArgumentException e)
            {
                SentryHelper.CaptureHandledException(e);
                var message = "An error occurred while attempting to extract the signature. Details: " + e.Message;
                Tracing.TraceError(message);
                throw new SignatureDownloadException(message, e);
            }
        }

        /// <summary>
        /// Both paths are made absolute and given a trailing separator, so the folder itself counts
        /// as inside and a sibling with a longer name does not. Example: folder "C:\Sig" becomes
        /// "C:\Sig\". "C:\Sig\..\Other\a.htm" resolves to "C:\Other\a.htm\" and is rejected, and
        /// "C:\Signatures\a.htm\" does not start with "C:\Sig\" either. The comparison ignores
        /// case.
        /// </summary>
        private static bool IsInsideFolder(string path, string folder)
        {
            var separator = Path.DirectorySeparatorChar.ToString();
            var folderPath = Path.GetFullPath(folder);
            if (!folderPath.EndsWith(separator, StringComparison.Ordinal))
            {
                folderPath += separator;
            }

            var fullPath = Path.GetFullPath(path);
            if (!fullPath.EndsWith(separator, StringComparison.Ordinal))
            {
                fullPath += separator;
            }

            return fullPath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
