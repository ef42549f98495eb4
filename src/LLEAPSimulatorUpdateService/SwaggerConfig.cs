/*
 * Enables Swagger documentation and its UI on the Web API global configuration, using one API
 * version. The assembly's XML documentation file is included when it exists in the application
 * base folder. LoadDescription is a separate helper: given a Swagger docs configuration, it also
 * groups actions by controller and labels each group with that controller's XML summary.
 */
using Lleap.Simulator.Update.Common;
using Swashbuckle.Application;
using System;
using System.IO;
using System.Web.Http.Description;
using System.Xml.Linq;
using System.Xml.XPath;

namespace LLEAPSimulatorUpdateService
{
    public class SwaggerConfig
    {
        public static void Register()
        {
            System.Web.Http.GlobalConfiguration.Configuration.EnableSwagger(c =>
                    {
                        c.SingleApiVersion("v1", "LLEAPSimulatorUpdateService");
                        c.PrettyPrint();
                        c.IgnoreObsoleteActions();
                        var xmlPath = GetXmlCommentsPath();
                        if (xmlPath != null)
                        {
                            c.IncludeXmlComments(xmlPath);
                        }
                    })
                .EnableSwaggerUi(c =>
                    {

                    });

        }

        public static string GetXmlCommentsPath()
        {
            // The file name is appended directly to BaseDirectory, which normally ends in a
            // separator. When the file is missing, the message is logged and null makes callers
            // skip XML comments.
            var tempXmlPath = string.Format(@"{0}LLEAPSimulatorUpdateService.XML", AppDomain.CurrentDomain.BaseDirectory);
            if (!File.Exists(tempXmlPath))
            {
                Log.Info("Unable to find XML comments");
                return null;
            }
            return tempXmlPath;
        }

        /// <summary>
        /// Groups the actions by controller, labelled with the controller's XML summary.
        /// </summary>
        /// <param name="config">The Swagger configuration to extend.</param>
        public static void LoadDescription(SwaggerDocsConfig config)
        {
            var xmlPath = GetXmlCommentsPath();

            if (xmlPath != null)
            {
                config.IncludeXmlComments(xmlPath);
            }

            // Loaded once, outside the grouping lambda, so every action's lookup reuses the same
            // document.
            var xmlDoc = xmlPath != null ? XDocument.Load(xmlPath) : null;

            config.GroupActionsBy(apiDesc =>
            {
                var controllerDesc = apiDesc.ActionDescriptor.ControllerDescriptor;
                var controllerName = controllerDesc.ControllerName;
                var controllerFullName = controllerDesc.ControllerType.FullName;
                // Looks up the documentation file's member entry for the type, named "T:" plus the
                // full type name. The null-conditional steps give null when there is no document
                // or no such entry.
                var summaryNode = xmlDoc?.Root?.XPathSelectElement("/doc/members/member[@name=\"T:" + controllerFullName + "\"]/summary");

                // Example: controller Update with summary "Handles updates" gives "Update :
                // Handles updates". The summary text is used as is, including its surrounding
                // whitespace; without a summary, the label is just the controller name.
                return summaryNode != null ? $"{controllerName} : {summaryNode.Value}" : controllerName ?? "";
            });
        }
    }
}
