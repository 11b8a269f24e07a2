/*
 * Chooses an unused random file path with a given extension in the user's temporary folder and
 * deletes that file on Dispose. The constructor only picks the path; AutoUpdateClient creates the
 * file itself with FileMode.CreateNew.
 */
using System;
using System.IO;

namespace FenleVik.SignatureAgent.AutoUpdate
{
    public class TemporaryFile : IDisposable
    {
        #region Constructors

        public TemporaryFile(string extension)
        {
            var tempFolder = System.IO.Path.GetTempPath();
            Path = GetTempFilePath(tempFolder, extension);
        }

        #endregion

        public string Path { get; set; }

        private static string GetTempFilePath(string tempFolder, string extension)
        {
            var tempFilename = System.IO.Path.GetRandomFileName();
            // GetRandomFileName returns an 8.3 name such as "abcdefgh.xyz"; cutting the last four
            // characters drops ".xyz", so ".msi" yields "abcdefgh.msi".
            var tempFilenameNoExt = tempFilename.Substring(0, tempFilename.Length - 4);

            // This is probably overkill since we're using a .msi extension but let's use the best practices anyway.
            var tempFilePath = System.IO.Path.Combine(tempFolder, tempFilenameNoExt + extension);
            // On a collision a fresh random name is tried by recursion; the body returns at once,
            // so the loop runs at most once per call.
            while (File.Exists(tempFilePath))
            {
                return GetTempFilePath(tempFolder, extension);
            }

            return tempFilePath;
        }

        #region Implementation of IDisposable

        /// <inheritdoc />
        public void Dispose()
        {
            try
            {
                // File.Exists returns false for a null path, so a second Dispose does nothing.
                if (File.Exists(Path))
                {
                    File.Delete(Path);
                }

                // Cleared only when deletion succeeded or no file existed; on an IO or access
                // error Path keeps its value and the file stays on disk.
                Path = null;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        #endregion
    }
}
