using System;
using System.ServiceModel.Channels;
using System.Web.Http.SelfHost;
using System.Web.Http.SelfHost.Channels;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// The self-host configuration: an https endpoint gets transport security, a plain http one none.
    /// Each request the server waits for holds a thread of the pool under Mono, so it waits for a few at a time
    /// and leaves the pool to the service's own tasks.
    /// </summary>
    public class HttpSelfHostSecureConfiguration : HttpSelfHostConfiguration
    {
        public HttpSelfHostSecureConfiguration(string baseAddress) : base(baseAddress)
        {
            MaxConcurrentRequests = 2 * Environment.ProcessorCount;
        }

        protected override BindingParameterCollection OnConfigureBinding(HttpBinding httpBinding)
        {
            if (BaseAddress.Scheme == Uri.UriSchemeHttps)
            {
                httpBinding.Security.Mode = HttpBindingSecurityMode.Transport;
            }
            return base.OnConfigureBinding(httpBinding);
        }
    }
}
