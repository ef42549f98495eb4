/*
 * HTTP endpoints that manage one module's download area: clear it, store a manifest, and then
 * store and verify the payload that the manifest describes. Every endpoint first asks
 * ModuleStatusManager whether the module may be changed and answers 409 if not. The order is
 * fixed: uploading a manifest wipes the area, and a payload is refused with 400 unless a manifest
 * is already on disk. During a payload upload the module's status is marked as transferring. Every
 * exit after that point clears action_in_progress again and records an error text where one
 * applies.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Web.Http;
using LLEAPSimulatorUpdateService.App_Start;
using LLEAPSimulatorUpdateService.Framework;
using LLEAPSimulatorUpdateService.Services.ServiceUser;
using LLEAPSimulatorUpdateService.UpdateService;
using Lleap.Common.Configs;
using Lleap.Simulator.Update.Common;
using Lleap.Simulator.Update.Library;
using Swashbuckle.Swagger.Annotations;

namespace LLEAPSimulatorUpdateService.Controllers {
    [LogEndpoint]
    [TotpValidationFilter]
    public class UploadController : ApiController {
        [HttpDelete]
        public HttpResponseMessage Delete(string idpackage) {
            if (!ServiceImplementation.ModuleStatusManager.MayAlterModule(idpackage)) {
                return Request.CreateResponse(HttpStatusCode.Conflict); 
            }

            // This is 202 Accepted rather than a result body. The area is cleared synchronously
            // before the response is returned.
            FolderManager.ClearModuleDownloadArea(idpackage);
            return Request.CreateResponse(HttpStatusCode.Accepted);
        }

        [HttpPut]
        [SwaggerResponse(HttpStatusCode.Created, Type = typeof(HttpResponseMessage))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(HttpResponseMessage))]
        [SwaggerResponse(HttpStatusCode.Conflict, Type = typeof(HttpResponseMessage))]
        public async Task<HttpResponseMessage> UploadManifest(string idpackage, HttpRequestMessage manifestFile) {
            if (!ServiceImplementation.ModuleStatusManager.MayAlterModule(idpackage)) {
                return Request.CreateResponse(HttpStatusCode.Conflict, UploadResultDto.FromFileUploadStatus(FileUploadFailure.AnotherActionInProgress)); 
            }

            // Clearing first means a new manifest discards any earlier manifest or payload for
            // this module.
            FolderManager.ClearModuleDownloadArea(idpackage);

            string savePath = FolderManager.GetManifestFilePath(idpackage);
            Result result = await FileHandler.Receive(manifestFile, savePath);
            if (!result.IsSuccessful) {
                ServiceImplementation.ModuleStatusManager.UpdateStatus(idpackage, status => {
                    status.action_in_progress = "";
                    status.action_error = "Upload failed";
                });

                // The cast holds because FileHandler.Receive returns
                // ObjectResult<FileUploadFailure> on every failure.
                return Request.CreateResponse(HttpStatusCode.BadRequest, UploadResultDto.FromFileUploadStatus(((ObjectResult<FileUploadFailure>) result).Data));
            }

            return Request.CreateResponse(HttpStatusCode.Created, UploadResultDto.FromMessage(savePath));
        }

        [HttpPut]
        [SwaggerResponse(HttpStatusCode.Created, Type = typeof(HttpResponseMessage))]
        [SwaggerResponse(HttpStatusCode.InternalServerError, Type = typeof(HttpResponseMessage))]
        [SwaggerResponse(HttpStatusCode.Conflict, Type = typeof(HttpResponseMessage))]
        [SwaggerResponse(HttpStatusCode.BadRequest, Type = typeof(HttpResponseMessage))]
        public async Task<HttpResponseMessage> UploadPayload(string idpackage, HttpRequestMessage payloadFile) {
            if (!ServiceImplementation.ModuleStatusManager.MayAlterModule(idpackage)) {
                Log.Error($"Unable to upload payload for package {idpackage} due to conflict (action in progress)");
                return Request.CreateResponse(HttpStatusCode.Conflict, UploadResultDto.FromFileUploadStatus(FileUploadFailure.AnotherActionInProgress));
            }

            string manifestFilePath = FolderManager.GetManifestFilePath(idpackage);
            if (!File.Exists(manifestFilePath)) {
                Log.Error($"Unable to upload payload for package {idpackage} due to missing manifest");
                return Request.CreateResponse(HttpStatusCode.BadRequest, UploadResultDto.FromFileUploadStatus(FileUploadFailure.ManifestFileMissing));
            }
            // From here on, every return path and the catch block reset action_in_progress to an
            // empty string.
            ServiceImplementation.ModuleStatusManager.UpdateStatus(idpackage, status => status.action_in_progress = "transferring");

            try {
                var manifest = InstallationPackageManifest.CreateFromFile(manifestFilePath);

                // The version gate applies only to the exact, case-sensitive id "LLEAP". A
                // manifest version that fails to parse skips the check and is accepted.
                if (idpackage == "LLEAP" && Version.TryParse(manifest.version, out Version newVersion) && newVersion < CommonConstants.Q7Version) {
                    Log.Error($"Unable to accept uploading LLEAP installer of version less than {CommonConstants.Q7Version} ({newVersion})");
                    ServiceImplementation.ModuleStatusManager.UpdateStatus(idpackage, status => status.action_in_progress = "");

                    return Request.CreateResponse(HttpStatusCode.BadRequest, UploadResultDto.FromFileUploadStatus(FileUploadFailure.InvalidVersion));
                }

                // The save path depends on the manifest, so the manifest must be parsed before the
                // payload is received.
                var saveLocation = FolderManager.GetPayloadFilePath(idpackage, manifest);
                Result result = await FileHandler.Receive(payloadFile, saveLocation);
                if (!result.IsSuccessful) {
                    ServiceImplementation.ModuleStatusManager.UpdateStatus(idpackage, status => {
                        status.action_in_progress = "";
                        status.action_error = "Upload failed";
                    });

                    return Request.CreateResponse(HttpStatusCode.BadRequest, UploadResultDto.FromFileUploadStatus(((ObjectResult<FileUploadFailure>) result).Data));

                }

                Result verificationResult = ServiceImplementation.ModuleStatusManager.VerifyPayload(idpackage, manifest);
                if (!verificationResult.IsSuccessful) {
                    ServiceImplementation.ModuleStatusManager.UpdateStatus(idpackage, status => {
                        status.action_in_progress = "";
                        status.action_error = "Upload verification failed";
                    });
                    // Clearing the area on a verification failure removes the rejected payload, so
                    // the next attempt starts from a new manifest upload.
                    FolderManager.ClearModuleDownloadArea(idpackage);
                    return Request.CreateResponse(HttpStatusCode.BadRequest, UploadResultDto.FromPayloadVerificationStatus(((ObjectResult<PayloadVerificationFailure>)verificationResult).Data));
                }

                // Firmware payloads are moved to the firmware locations. Only the first firmware
                // entry is used, and an empty firmware list throws here and ends in the 500
                // response.
                if (manifest.payload_format == "firmware") {
                    // Put payload in the right place
                    Log.Info("Payload is firmware, so adjust locations and manifests");
                    string oldManifest = FolderManager.GetManifestFilePath(idpackage);
                    string newManifest = FolderManager.GetFirmwareManifestFilePath(idpackage);
                    // Deleting the original manifest means a later payload upload for this module
                    // fails the manifest check until a new manifest is uploaded.
                    File.Delete(oldManifest);
                    File.WriteAllText(newManifest, Newtonsoft.Json.JsonConvert.SerializeObject(manifest.firmware[0]));

                    string newPath = FolderManager.GetFirmwarePayloadPath(idpackage, manifest.firmware[0]);
                    // File.Move throws if the destination exists, so any earlier firmware file is
                    // deleted first. File.Delete does nothing when the file is absent.
                    File.Delete(newPath);
                    File.Move(saveLocation, newPath);
                }

                Log.Info("Mark as download finished");
                ServiceImplementation.ModuleStatusManager.UpdateStatus(idpackage, status => {
                    status.action_in_progress = "";
                    // Status records the first firmware entry or the whole package manifest,
                    // depending on the format, matching where the files were placed above.
                    if (manifest.payload_format == "firmware") {
                        status.firmware_manifest = manifest.firmware[0];
                    } else {
                        status.package_manifest = manifest;
                    }
                });

                // The reported path is saveLocation, the path the payload was received at.
                return Request.CreateResponse(HttpStatusCode.Created, UploadResultDto.FromMessage(saveLocation));
            }
            catch (Exception exception) {
                Log.Error(exception, "Exception in uploadPayload");

                ServiceImplementation.ModuleStatusManager.UpdateStatus(idpackage, status => {
                    status.action_in_progress = "";
                    status.action_error = "Upload failed";
                });
                return Request.CreateResponse(HttpStatusCode.InternalServerError, UploadResultDto.FromMessage("Failed to upload payload"));
            }
        }
    }
}
