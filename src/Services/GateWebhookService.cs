/*
 * Handles the two directions of gate traffic. ValidateAnprKey checks the key sent with an inbound
 * plate-recognition call against GateWebhookConfig.InboundAnprApiKey. TriggerGateOpenAsync posts a
 * JSON "OPEN" command to the entry or exit gate URL and reports the outcome as a GateTriggerResult
 * rather than throwing. Missing config, missing URL, HTTP errors, timeouts and transport
 * exceptions each come back as Success = false with a readable Message.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ParkingPlugin.Data;

namespace ParkingPlugin.Services
{
    /// <summary>
    /// StatusCode stays 0 whenever no HTTP response was received: missing config, no URL, or an
    /// exception.
    /// </summary>
    public class GateTriggerResult
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public int StatusCode { get; set; }
    }

    public static class GateWebhookService
    {
        /// <summary>
        /// One client serves all gate calls. Each call sets its own timeout through a cancellation
        /// token instead of the client's Timeout.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Both sides are trimmed and then compared exactly, so " abc " matches "abc" but "ABC"
        /// does not. A null provided key, or an unset configured key, returns false.
        /// </summary>
        public static bool ValidateAnprKey(GateWebhookConfig config, string? providedKey)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.InboundAnprApiKey))
                return false;

            return string.Equals(config.InboundAnprApiKey.Trim(), providedKey?.Trim(), StringComparison.Ordinal);
        }

        public static async Task<GateTriggerResult> TriggerGateOpenAsync(GateWebhookConfig config, string gateType, string? ticketNo, string? plateNumber)
        {
            if (config == null)
            {
                return new GateTriggerResult { Success = false, Message = "Gate webhook configuration is missing." };
            }

            // Only "EXIT", in any case, picks the exit URL. Every other gateType value, including
            // null, goes to the entry URL.
            string url = string.Equals(gateType, "EXIT", StringComparison.OrdinalIgnoreCase)
                ? config.ExitGateWebhookUrl
                : config.EntryGateWebhookUrl;

            if (string.IsNullOrWhiteSpace(url))
            {
                return new GateTriggerResult { Success = false, Message = $"No webhook URL configured for {gateType} gate." };
            }

            try
            {
                // The timestamp uses the round-trip "o" format in UTC. A null ticketNo or
                // plateNumber is serialized as JSON null.
                var payload = JsonConvert.SerializeObject(new
                {
                    gate = gateType,
                    action = "OPEN",
                    ticketNo,
                    plateNumber,
                    timestamp = DateTime.UtcNow.ToString("o")
                });

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
                    if (!string.IsNullOrWhiteSpace(config.InboundAnprApiKey))
                    {
                        // The same inbound key is sent outward, so the barrier endpoint can check
                        // it.
                        request.Headers.Add("X-Parking-Webhook-Key", config.InboundAnprApiKey);
                    }

                    // The timeout cannot be shorter than 500 ms. When it expires, SendAsync is
                    // cancelled and the catch below reports "Gate unreachable".
                    using var cts = new CancellationTokenSource(Math.Max(500, config.TimeoutMs));
                    using var resp = await _httpClient.SendAsync(request, cts.Token).ConfigureAwait(false);
                    // A non-2xx reply does not throw. It is returned with Success false and its
                    // status code, for example 503 gives "Gate returned HTTP 503."
                    return new GateTriggerResult
                    {
                        Success = resp.IsSuccessStatusCode,
                        StatusCode = (int)resp.StatusCode,
                        Message = resp.IsSuccessStatusCode ? $"{gateType} barrier opened." : $"Gate returned HTTP {(int)resp.StatusCode}."
                    };
                }
            }
            catch (Exception ex)
            {
                // Catches every failure, including timeout cancellation and a malformed URL.
                return new GateTriggerResult { Success = false, Message = "Gate unreachable: " + ex.Message };
            }
        }
    }
}
