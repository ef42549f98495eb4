/*
 * Serves an HTML landing page from a GET Index action that shows the entry assembly's version and
 * links to the Swagger page at /swagger.
 */
namespace LLEAPSimulatorUpdateService.Controllers
{
	using System;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Reflection;
	using System.Web.Http;
#pragma warning disable 0618
	[LogEndpoint]
	[TotpValidationFilter]
	public class HomeController : ApiController
	{
		[HttpGet]
		public HttpResponseMessage Index()
		{
			var response = new HttpResponseMessage();
			response.Content = new StringContent("<html><head><title>LLEAP Simulator Update Service</title></head><body><h1>LLEAP Simulator Update Service v " +
		  Assembly.GetEntryAssembly().GetName().Version.ToString() +
		@"</h1><a href='/swagger'>Documentation of API in Swagger</a></body></html>");
			// Without this header, StringContent would send text/plain, so browsers would show the
			// markup as text.
			response.Content.Headers.ContentType = new MediaTypeHeaderValue("text/html");

			return response;
		}
	}
#pragma warning restore 0618
}
