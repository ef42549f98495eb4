// Stand-in for the [SwaggerResponse] attribute of Swashbuckle.Core 5.x (namespace Swashbuckle.Swagger.Annotations),
// which is not served. The controllers only declare it; nothing here produces a Swagger document.

using System;
using System.Net;

namespace Swashbuckle.Swagger.Annotations
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
    public class SwaggerResponseAttribute : Attribute
    {
        public SwaggerResponseAttribute(HttpStatusCode statusCode)
        {
            StatusCode = (int)statusCode;
        }

        public int StatusCode { get; }

        public Type Type { get; set; }
    }
}
