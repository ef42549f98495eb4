using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LLEAPSimulatorUpdateService.Tests
{
    /// <summary>
    /// The service on a physical simulator: the baseboard stand-in runs first, and the first install is done.
    /// </summary>
    public class PhysicalServiceFixture : ServiceFixture
    {
        /// <summary>
        /// No prepareHost; the service starts with LLEAP_PHYSICAL=1.
        /// </summary>
        public PhysicalServiceFixture() : base(null, true)
        {
        }

        public Simulator Simulator { get; private set; }

        /// <summary>
        /// Called from the base constructor before the service starts, so Simulator is set before
        /// this class's constructor body runs.
        /// </summary>
        protected override void Prepare()
        {
            Simulator = new Simulator(HostFolder);
            // The marker in the download area says the first install is done.
            File.WriteAllText(Path.Combine(Simulator.DownloadArea, "first-install.done"), "");
        }

        public override void Dispose()
        {
            // The simulator is disposed before base.Dispose stops the service and deletes the host
            // folder it was given.
            Simulator.Dispose();
            base.Dispose();
        }
    }

    public class PhysicalServiceTests : IClassFixture<PhysicalServiceFixture>
    {
        private readonly PhysicalServiceFixture _service;

        public PhysicalServiceTests(PhysicalServiceFixture service)
        {
            _service = service;
        }

        private JObject Status() => JObject.Parse(_service.Http.GetStringAsync("api/status").Result);

        private JObject WaitForStatus(Func<JObject, bool> reached)
        {
            var status = Status();
            // Up to 120 polls at 1 s; the last status is returned even when not reached, and the
            // caller's assertion fails instead.
            for (var i = 0; i < 120 && !reached(status); i++)
            {
                Thread.Sleep(1000);
                status = Status();
            }
            return status;
        }

        private static JToken Module(JObject status, string idmodule) => status["modules"].Single(m => (string)m["idmodule"] == idmodule);

        [Fact]
        public void StatusListsTheBoardsWithTheirVersionsAndTheSerial()
        {
            var status = Status();
            Assert.Equal(Simulator.Serial, (string)status["simulator_serial"]);
            Assert.Equal("3.3.0.127", (string)Module(status, "BaseBoard")["version"]);
            Assert.Equal("2.1.0.4", (string)Module(status, "BaseBoard")["notes"]["boot_version"]);
            Assert.Equal("2.0.2.0", (string)Module(status, "BaseBoardFFS")["version"]);
            Assert.Equal("2.4.0.0", (string)Module(status, "ValveBoard")["version"]);
            Assert.Equal("B", (string)Module(status, "ValveBoard")["notes"]["hardware_version"]);
            Assert.Equal("1.0.1.24", (string)Module(status, "ConvulsionRightArm")["version"]);
            // A board the simulator does not hold is not listed.
            Assert.DoesNotContain(status["modules"], m => (string)m["idmodule"] == "LegBoard");
        }

        [Fact]
        public void ThePowerPollShowsTheSimulatorOnItsPowerCord()
        {
            Assert.Equal(1, (int)WaitForStatus(s => (int)s["is_connected_to_power"] == 1)["is_connected_to_power"]);
        }

        [Fact]
        public void RescanReadsTheBoardsAgain()
        {
            // The board change is made while the service is Idle.
            WaitForStatus(s => (string)s["status"] == "Idle");
            // Another SpO2 board is fitted in the left arm while the baseboard is off
            _service.Simulator.StopDevice();
            File.WriteAllText(_service.Simulator.StateFile,
                File.ReadAllText(_service.Simulator.StateFile).Replace("SpO2LeftArm A 1.2.4.40", "SpO2LeftArm A 1.2.5.0"));
            _service.Simulator.StartDevice();

            // A body of "{}": Mono's self-host waits for ever on a POST whose body is empty
            var rescan = _service.Send(HttpMethod.Post, "api/status/rescan", new StringContent("{}", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.OK, rescan.StatusCode);
            // Read right after the rescan answers, so the rescan has read the new version by then.
            Assert.Equal("1.2.5.0", (string)Module(Status(), "SpO2LeftArm")["version"]);
        }
    }
}
