/*
 * Extracts an existing zip into a new GUID-named folder and returns that folder's path with a
 * trailing backslash.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace ManikinUpdateClient
{
    public static class  Unzip
    {
        public static  string UnzipFile(string zipFileName, string baseFolder = null)
        {
            if (!File.Exists(zipFileName))
            {
                throw new FileNotFoundException(zipFileName);
            }

            string subFolder = Guid.NewGuid().ToString();
            // baseFolder is joined by plain concatenation, so without a trailing separator the
            // GUID is appended to its last folder name.
            string folder = Path.GetDirectoryName((baseFolder ?? Path.GetTempPath()) + subFolder + "\\") + "\\";            
            ZipFile.ExtractToDirectory(zipFileName, folder);
            return folder;
        }
    }
}
