/*
 * Checks that opening a gate posts a JSON body naming the gate, the OPEN action, the ticket and
 * the plate to that gate's URL. It also checks that the key header is sent only when a key is set,
 * and that the gate's reply, a missing URL or a refused connection each become a result with
 * success, status and message. The theory runs a real HttpListener on a free loopback port. It
 * starts the service call first, then accepts and answers the request, and only then awaits the
 * result. The last test covers how a supplied ANPR key is compared with the configured one.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ParkingPlugin.Data;
using ParkingPlugin.Services;
using Xunit;

namespace ParkingPlugin.Tests
{
    public class GateWebhookServiceTests
    {
        /// <summary>
        /// Binding to port 0 makes the OS pick an unused port, which is read back and released so a
        /// listener can bind it, or so that nothing answers there.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Both gates share one host and port and differ only by path, so the request path shows
        /// which gate URL was used; the key fills InboundAnprApiKey, and the theory expects that
        /// same value in the outgoing header.
        /// </summary>
        private static GateWebhookConfig GatesAt(int port, string key) => new GateWebhookConfig
        {
            InboundAnprApiKey = key,
            EntryGateWebhookUrl = $"http://127.0.0.1:{port}/entry/",
            ExitGateWebhookUrl = $"http://127.0.0.1:{port}/exit/"
        };

        [Theory]
        [InlineData("ENTRY", "gate-key", 200, "/entry/", true, "ENTRY barrier opened.")]
        [InlineData("EXIT", "", 500, "/exit/", false, "Gate returned HTTP 500.")]
        public async Task GateCallPostsTheTicketToItsGateUrl(string gate, string key, int status, string path, bool success, string message)
        {
            int port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();

            // The call is started but not awaited, so the request is already in flight when the
            // listener waits for it; awaiting it here would hang, since nothing answers until the
            // response is closed.
            var call = GateWebhookService.TriggerGateOpenAsync(GatesAt(port, key), gate, "PKT-1", "AB12CD");
            var context = await listener.GetContextAsync();
            var body = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
            string sentKey = context.Request.Headers["X-Parking-Webhook-Key"];
            context.Response.StatusCode = status;
            // Closing the response completes the HTTP exchange, which lets the pending call finish
            // with the chosen status.
            context.Response.Close();
            var result = await call;

            Assert.Equal(path, context.Request.Url.AbsolutePath);
            Assert.Equal(gate, (string)body["gate"]);
            Assert.Equal("OPEN", (string)body["action"]);
            Assert.Equal("PKT-1", (string)body["ticketNo"]);
            Assert.Equal("AB12CD", (string)body["plateNumber"]);
            // With an empty key the header is absent, so the headers indexer yields null; with a
            // key it is sent verbatim.
            Assert.Equal(string.IsNullOrEmpty(key) ? null : key, sentKey);
            Assert.Equal(success, result.Success);
            Assert.Equal(status, result.StatusCode);
            Assert.Equal(message, result.Message);
        }

        [Fact]
        public async Task GateWithoutAUrlIsNotCalled()
        {
            // A default config has no gate URLs, so the result is a failure naming the gate and no
            // request is made.
            var result = await GateWebhookService.TriggerGateOpenAsync(new GateWebhookConfig(), "EXIT", "PKT-1", "AB12CD");

            Assert.False(result.Success);
            Assert.Equal("No webhook URL configured for EXIT gate.", result.Message);
        }

        [Fact]
        public async Task ClosedGatePortIsReportedUnreachable()
        {
            // Nothing listens on the fresh port, so the connection fails; StatusCode 0 marks that
            // no HTTP reply came back.
            var result = await GateWebhookService.TriggerGateOpenAsync(GatesAt(FreePort(), ""), "ENTRY", "PKT-1", "AB12CD");

            Assert.False(result.Success);
            Assert.Equal(0, result.StatusCode);
            Assert.StartsWith("Gate unreachable", result.Message);
        }

        /// <summary>
        /// A blank configured key rejects even a blank input; surrounding spaces are ignored on
        /// both sides, but case must match exactly.
        /// </summary>
        [Theory]
        [InlineData("", "", false)]
        [InlineData(" anpr-key ", "anpr-key  ", true)]
        [InlineData("anpr-key", "ANPR-KEY", false)]
        public void AnprKeyMustMatchTheConfiguredKey(string configured, string provided, bool valid)
        {
            Assert.Equal(valid, GateWebhookService.ValidateAnprKey(new GateWebhookConfig { InboundAnprApiKey = configured }, provided));
        }
    }
}
