/*
 * A Swashbuckle operation filter that rewrites the generated Swagger description of the manifest
 * and payload upload endpoints. It finds them by a case-insensitive match on the operation id. For
 * each one it drops the last parameter and adds a required formData file field named like the
 * controller's parameter. It also declares multipart/form-data so the Swagger UI offers a file
 * picker.
 */
using Swashbuckle.Swagger;
using System.Linq;
using System.Web.Http.Description;

namespace LLEAPSimulatorUpdateService.App_Start {
    public class FileOperationFilter : IOperationFilter {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription) {

            if (operation.operationId.ToLower().Contains("uploadmanifest")) {
                // This assumes the operation has at least one parameter. RemoveAt throws on an
                // empty list.
                operation.parameters.RemoveAt(operation.parameters.Count - 1);
                operation.parameters.Add(new Parameter {
                    name = "manifestFile",
                    @in = "formData",
                    description = "Manifest describing the payload",
                    required = true,
                    type = "file"
                });
                operation.consumes.Add("multipart/form-data");
            }

            if (operation.operationId.ToLower().Contains("uploadpayload")) {
                operation.parameters.RemoveAt(operation.parameters.Count - 1);
                operation.parameters.Add(new Parameter {
                    name = "payloadFile",
                    @in = "formData",
                    description = "Installer file. Must match a previously uploaded manifest for the module",
                    required = true,
                    type = "file"
                });
                operation.consumes.Add("multipart/form-data");
            }
        }

    }
}
