/*
 * Action filter that logs the controller name, action name and full request URI before each
 * decorated action runs, then defers to the base filter. It can be applied once per class or
 * method and is not inherited by subclasses.
 */
using System;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using Lleap.Simulator.Update.Common;
 
namespace LLEAPSimulatorUpdateService
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public class LogEndpointAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            string controller = actionContext.ControllerContext.ControllerDescriptor.ControllerName;
            string action = actionContext.ActionDescriptor.ActionName;
            Log.Info($"Endpoint called: {controller}.{action} - {actionContext.Request.RequestUri}");
            base.OnActionExecuting(actionContext);
        }
    }
}
