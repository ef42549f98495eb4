using System;
using System.ServiceModel.Channels;
using System.Web.Http.SelfHost;
using System.Web.Http.SelfHost.Channels;

namespace LLEAPSimulatorUpdateService
{
    /// <summary>
    /// The self-host configuration: an https endpoint gets transport security, a plain http one none.
    /// </summary>
    public class HttpSelfHostSecureConfiguration : HttpSelfHostConfiguration
    {
        public HttpSelfHostSecureConfiguration(string baseAddress) : base(baseAddress)
        {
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
