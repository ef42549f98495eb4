/*
 * Saves the single file attached to a multipart HTTP request to a target path, and reads an
 * installed version number from a text file. Receive turns every failure inside its try block into
 * an ObjectResult carrying a FileUploadFailure code, and callers cast the result back to that type
 * to read the code. GetLleapVersion returns null instead of throwing when the file is missing or
 * cannot be parsed.
 */
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace LLEAPSimulatorUpdateService.App_Start {
    public static class FileHandler {
        public static async Task<Result> Receive(HttpRequestMessage request, string target) {
            Log.Info($"FileHandler.Receive to {target}");
            
            // This runs outside the try block, so an error while creating the folder reaches the
            // caller instead of becoming a failure result.
            var directoryPath = Path.GetDirectoryName(target);
            if (!Directory.Exists(directoryPath)) {
                Directory.CreateDirectory(directoryPath);
            }

            try {
                var contents = (await request.Content.ReadAsMultipartAsync()).Contents;
                // Only parts whose Content-Disposition has a filename count as files, so plain
                // form fields are ignored.
                IList<HttpContent> files = contents.Where(c => c.Headers.ContentDisposition?.FileName != null).ToList();

                if (files.Count == 0) {
                    return ObjectResult<FileUploadFailure>.Failure(FileUploadFailure.NoFilesAttached, "No files attached");
                }
                if (files.Count > 1) {
                    return ObjectResult<FileUploadFailure>.Failure(FileUploadFailure.TooManyFiles, "Multiple files attached");
                }

                var file = files.First();

                // We should check if there's enough space on disk for the incoming file
                var driveInfo = new DriveInfo(target.Substring(0,1));
                // The drive is taken from the first character of target, so C:\data\m.json checks
                // drive C. ContentLength is nullable, and a part without a length makes this
                // comparison false, which skips the space check.
                if (driveInfo.AvailableFreeSpace < file.Headers.ContentLength) {
                    Log.Info($"Not enough space to store the file");
                    return ObjectResult<FileUploadFailure>.Failure(FileUploadFailure.NotEnoughSpace, "Insufficient space to store file");
                }

                // File.Create overwrites any file already at target.
                using (FileStream fileStream = File.Create(target)) {
                    await file.CopyToAsync(fileStream);
                }

                return Result.Success();
            } catch (Exception exception) {
                Log.Error(exception, "Error while uploading file");
                return ObjectResult<FileUploadFailure>.Failure(FileUploadFailure.Exception, exception);
            }

        }

        public static Version GetLleapVersion() {
            string riAppVerPath = FolderManager.GetRiAppVerPath();

            if (File.Exists(riAppVerPath)) {
                try {
                    return Version.Parse(File.ReadAllText(riAppVerPath).Trim());
                } catch {
                    Log.Info($"Invalid version file at {riAppVerPath}");
                }
            }

            return null;
        }

    }
}
