/*
 * Builds a parking pairing link and its QR code when the window opens. The store code comes
 * through reflection from the host's pairing manager, then a pairing bridge cache, and finally the
 * letters and digits of the machine name. The port is read from the host company settings,
 * defaulting to 9090. The link also carries the first non-loopback IPv4 address, and can gain
 * extra query parameters from a settings JSON file. Each lookup swallows its own failures and
 * falls back, so the dialog still shows a link. The QR image is produced by rendering a DevExpress
 * report to PNG in memory.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using DevExpress.Drawing;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BarCode;
using DevExpress.XtraReports.UI;

namespace ParkingPlugin.View
{
    /// <summary>
    /// Interaction logic for ParkingPairingDialog.xaml
    /// </summary>
    public partial class ParkingPairingDialog : Window
    {
        /// <summary>
        /// Stays empty if LoadPairingInfo fails before assigning it, and then the copy button does
        /// nothing.
        /// </summary>
        private string _pairingUrl = string.Empty;

        public ParkingPairingDialog()
        {
            InitializeComponent();
            // Runs after InitializeComponent because it writes into the named text and image
            // controls.
            LoadPairingInfo();
        }

        private void LoadPairingInfo()
        {
            try
            {
                // 1. Fetch Store Code from Server Pairing Manager
                string? storeCode = null;
                try
                {
                    // Tries the assembly-qualified name first, then scans assemblies already
                    // loaded into the domain for the type.
                    var type = Type.GetType("InventoryPlus.Services.Rest.Security.ServerPairingManager, InventoryPlus")
                               ?? AppDomain.CurrentDomain.GetAssemblies()
                                          .Select(a => a.GetType("InventoryPlus.Services.Rest.Security.ServerPairingManager", false))
                                          .FirstOrDefault(t => t != null);
                    // Instance is static, so it is read with a null target. Any missing member
                    // makes the chain yield null, and a non-string result becomes null through the
                    // `as` cast.
                    var instance = type?.GetProperty("Instance")?.GetValue(null);
                    storeCode = type?.GetMethod("GetStoreCode")?.Invoke(instance, null) as string;

                    // Try WebRTC Bridge if standard fails
                    if (string.IsNullOrWhiteSpace(storeCode))
                    {
                        // The bridge is looked up only by assembly-qualified name, without the
                        // loaded-assembly scan.
                        var bridgeType = Type.GetType("InventoryPlus.Services.Rest.Security.WebRtcPairingBridge, InventoryPlus");
                        var bridgeInst = bridgeType?.GetProperty("Instance")?.GetValue(null);
                        var cache = bridgeInst?.GetType().GetProperty("CurrentPairingCache")?.GetValue(bridgeInst);
                        storeCode = cache?.GetType().GetProperty("StoreCode")?.GetValue(cache) as string;
                    }
                }
                catch
                {
                }

                if (string.IsNullOrWhiteSpace(storeCode))
                {
                    // Fallback to normalized machine name if store code is not yet assigned
                    string host = Environment.MachineName ?? "DEV";
                    // Keeps only letters and digits, then lowercases them; "POS-Server 01" becomes
                    // "posserver01".
                    storeCode = new string(host.Where(char.IsLetterOrDigit).ToArray()).ToLower();
                }

                // 2. Fetch Local LAN IP and Port
                int port = 9090;
                try
                {
                    // Reads CompanySettings.Port from the host by reflection.
                    var gpType = Type.GetType("Business.Data.Common.GlobalProperty, Business")
                                 ?? AppDomain.CurrentDomain.GetAssemblies()
                                            .Select(a => a.GetType("Business.Data.Common.GlobalProperty", false))
                                            .FirstOrDefault(t => t != null);
                    var gpInstance = gpType?.GetProperty("Instance")?.GetValue(null);
                    var settings = gpInstance?.GetType().GetProperty("CompanySettings")?.GetValue(gpInstance);
                    if (settings != null)
                    {
                        var portProp = settings.GetType().GetProperty("Port");
                        if (portProp != null)
                        {
                            var portVal = portProp.GetValue(settings);
                            // Only a positive int replaces 9090. A value of another type, such as
                            // a string, or zero keeps the default.
                            if (portVal is int pVal && pVal > 0) port = pVal;
                        }
                    }
                }
                catch
                {
                }

                string ip = GetLocalIpAddress();
                TxtStoreCode.Text = $"Store: {storeCode}";
                TxtLanEndpoint.Text = $"LAN: {ip}:{port}";

                _pairingUrl =
                    $"https://pos.webpos.example/#/s/{Uri.EscapeDataString(storeCode)}?mode=parking" +
                    $"&lan={Uri.EscapeDataString($"{ip}:{port}")}";

                // Append BYOC Firebase LAN Handshake parameters if configured in ByocCloudSettings.json
                _pairingUrl = AppendByocParamsIfConfigured(_pairingUrl);

                // The QR code below encodes this same string, so the text box and the image always
                // agree.
                TxtUrl.Text = _pairingUrl;

                // 3. Generate QR Code using DevExpress XRBarCode Zero-Dependency Pure Backend Exporting
                GenerateQRCode(_pairingUrl);
            }
            catch (Exception ex)
            {
                // The error text takes the place of the link, and no QR code is generated on this
                // path.
                TxtUrl.Text = "Error generating pairing info: " + ex.Message;
            }
        }

        private static string GetLocalIpAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                        return ip.ToString();
                }
            }
            catch
            {
            }

            return "127.0.0.1";
        }

        /// <summary>
        /// Local app data is checked before roaming app data. The file is scanned with regexes
        /// rather than parsed as JSON, so only a plain string value is found and only its first
        /// occurrence counts. Any error returns the URL with whatever had been appended before the
        /// failure.
        /// </summary>
        private static string AppendByocParamsIfConfigured(string url)
        {
            try
            {
                string localAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "InventoryPlus", "Config", "ByocCloudSettings.json");
                string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "InventoryPlus", "Config", "ByocCloudSettings.json");

                string? byocPath = File.Exists(localAppDataPath) ? localAppDataPath :
                                   File.Exists(appDataPath) ? appDataPath : null;

                if (byocPath == null) return url;

                string content = File.ReadAllText(byocPath);
                var match = System.Text.RegularExpressions.Regex.Match(content, "\"FirebaseDatabaseUrl\"\\s*:\\s*\"([^\"]*)\"",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (!match.Success) return url;

                string rawUrl = System.Text.RegularExpressions.Regex.Unescape(match.Groups[1].Value).Trim().TrimEnd('/');
                if (string.IsNullOrWhiteSpace(rawUrl)) return url;

                // Prepend https:// as browser URL fragments don't support schemeless hosts
                if (!rawUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !rawUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    rawUrl = "https://" + rawUrl;
                }

                // Anything that is not an absolute http or https URI leaves the link unchanged.
                // The turn parameter is then skipped too, since it is only added after fb.
                if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var parsed) ||
                    (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp))
                {
                    return url;
                }

                url += "&fb=" + Uri.EscapeDataString(rawUrl);

                var turnMatch = System.Text.RegularExpressions.Regex.Match(content, "\"CloudflareTurnToken\"\\s*:\\s*\"([^\"]*)\"",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (turnMatch.Success)
                {
                    string turnRaw = System.Text.RegularExpressions.Regex.Unescape(turnMatch.Groups[1].Value).Trim();
                    if (!string.IsNullOrWhiteSpace(turnRaw))
                    {
                        // Added only when the value is non-blank after unescaping and trimming.
                        url += "&turn=" + Uri.EscapeDataString(turnRaw);
                    }
                }
            }
            catch
            {
            }

            return url;
        }

        private void GenerateQRCode(string text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(text)) return;

                // Byte compaction encodes the URL characters as they are. Level L error correction
                // with automatic version picks the smallest symbol that holds the text.
                var qrCodeGenerator = new QRCodeGenerator
                {
                    CompactionMode = QRCodeCompactionMode.Byte,
                    ErrorCorrectionLevel = QRCodeErrorCorrectionLevel.L,
                    Version = QRCodeVersion.AutoVersion
                };

                var barcode = new XRBarCode
                {
                    Symbology = qrCodeGenerator,
                    AutoModule = true,
                    ShowText = false
                };
                barcode.Text = text;
                barcode.WidthF = 220f;
                barcode.HeightF = 220f;

                // The page is the same 220 units as the barcode and has zero margins, so the
                // exported PNG holds only the code.
                using var report = new DevExpress.XtraReports.UI.XtraReport();
                report.Bands.Add(new DetailBand());
                report.Bands[0].Controls.Add(barcode);
                report.PaperKind = DXPaperKind.Custom;
                report.PageWidth = 220;
                report.PageHeight = 220;
                report.Margins = new DXMargins(0f, 0f, 0f, 0f);

                using (var ms = new MemoryStream())
                {
                    report.ExportToImage(ms, new ImageExportOptions { Format = DXImageFormat.Png });
                    // The stream is rewound before WPF reads it, or the bitmap would load nothing.
                    ms.Position = 0;

                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the bitmap stays valid
                    // after the MemoryStream is disposed at the end of this block.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.StreamSource = ms;
                    bitmap.EndInit();

                    ImgQrCode.Source = bitmap;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// With an empty link nothing is copied and no message appears. Clipboard errors are
        /// reported in a message box.
        /// </summary>
        private void BtnCopyUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_pairingUrl))
                {
                    Clipboard.SetText(_pairingUrl);
                    MessageBox.Show("Pairing URL copied to clipboard!", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to copy URL: " + ex.Message);
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
