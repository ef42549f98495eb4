using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using MDNSServices;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// Tests in the "service" collection share one running service, so its log and state carry over
    /// between them, and xUnit does not run them in parallel.
    /// </summary>
    [Collection("service")]
    public class HostTests
    {
        private readonly ServiceFixture _service;

        public HostTests(ServiceFixture service)
        {
            _service = service;
        }

        /// <summary>
        /// Fails the test unless the answer is 200, so callers get only bodies of successful calls.
        /// Send passes a code that the guarded endpoints accept.
        /// </summary>
        private string Get(string path)
        {
            var response = _service.Send(HttpMethod.Get, path);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Content.ReadAsStringAsync().Result;
        }

        [Fact]
        public void TheServiceStartsAndShowsItsHomePage()
        {
            Assert.Contains("LLEAPSimulatorUpdateService started successfully", _service.LogText);
            Assert.Contains("LLEAP Simulator Update Service", Get(""));
        }

        [Fact]
        public void StatusNeedsNoCodeAndListsLleap()
        {
            var status = JObject.Parse(_service.Http.GetStringAsync("api/status").Result);
            Assert.Contains(status["modules"], m => (string)m["idmodule"] == "LLEAP");
            Assert.Equal("LLEAP", (string)JObject.Parse(Get("api/status/module/LLEAP"))["idmodule"]);
        }

        [Fact]
        public void RequestsWithoutOrWithAWrongCodeAreRefused()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, _service.Http.GetAsync("api/status/schedule").Result.StatusCode);
            // Picks a code that cannot be the current one: 111111 when the current code happens to
            // be 000000.
            var wrong = _service.Code() == "000000" ? "111111" : "000000";
            Assert.Equal(HttpStatusCode.Unauthorized, _service.Send(HttpMethod.Get, "api/status/schedule", code: wrong).StatusCode);
        }

        [Fact]
        public void NoScheduleAndNoResultGiveNull()
        {
            Assert.Equal("null", Get("api/status/schedule"));
            Assert.Equal("null", Get("api/status/lastinstall"));
        }

        [Fact]
        public void TheLogComesNewestFirst()
        {
            // Empty lines are dropped so the first and last entries are real log lines.
            var lines = JArray.Parse(Get("api/status/log")).Select(l => (string)l).Where(l => l.Length > 0).ToList();
            // The log call itself is logged before the log is returned, so it must be the newest
            // line.
            Assert.Contains("Endpoint called: Status.GetLog", lines.First());
            // Newest first means the first line sorts after the last in ordinal order.
            Assert.True(string.CompareOrdinal(lines.First(), lines.Last()) > 0);
        }

        [Fact]
        public void TheInternetCheckAsksTheConfiguredAddress()
        {
            // Nothing listens on the configured address yet, so the check must fail.
            Assert.Equal("false", Get("api/status/internet"));

            var internet = new HttpListener();
            internet.Prefixes.Add("http://127.0.0.1:8090/");
            internet.Start();
            // Answers every request with an empty 200 until the listener is stopped.
            new Thread(() => { while (internet.IsListening) internet.GetContext().Response.Close(); }) { IsBackground = true }.Start();
            try
            {
                // The check gives up after 3 s, which the service's busy thread pool does not always leave it.
                Assert.Contains("true", Enumerable.Range(0, 5).Select(i => Get("api/status/internet")));
            }
            finally
            {
                internet.Stop();
            }
        }

        [Fact]
        public void ServerTimeNeedsNoCode()
        {
            Assert.Equal(HttpStatusCode.OK, _service.Http.GetAsync("api/status/getservertime").Result.StatusCode);
        }

        [Fact]
        public void TheServiceIsFoundOverMdns()
        {
            Dictionary<string, ServiceInfo> found = null;
            // Up to 3 browses of 2 s each, stopping as soon as one finds something.
            for (var i = 0; i < 3 && (found == null || found.Count == 0); i++)
            {
                var resolver = new BonjourResolver(new List<string> { "_lleap._tcp" });
                resolver.Connect();
                Thread.Sleep(2000);
                resolver.Disconnect();
                found = resolver.GetServiceList();
            }

            // Exactly one _lleap._tcp service must be advertised.
            var service = found.Values.Single();
            Assert.Equal(8080, service.Port);
            Assert.Equal("ss,ba", service.TxtDictionary["sec"]);
        }
    }
}
