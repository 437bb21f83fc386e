/*
 * Exposes the parking module to the host as a MEF-exported visual plugin, and connects the
 * plugin's database helper to the host's SQLite connection. The constructor registers the
 * singleton Instance, hands RaisePluginEvent to DBHelper, tries to resolve the connection by
 * reflection over loaded assemblies, and starts the tray icon. Setting Connection pushes the
 * string and its extracted file path into DBHelper, which is why GetView calls
 * EnsureConnectionString before building the dashboard. The static TriggerOpenSalesForEstimation
 * reaches the host only through the handler stored on DBHelper, while Func relays refresh requests
 * to the active dashboard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Data.Common;
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;
using InventoryPlusPlugIn;
using ParkingPlugin.Helper;
using ParkingPlugin.View;

namespace ParkingPlugin
{
    /// <summary>
    /// The export lets a MEF container compose this class as an IVisualPlugin.
    /// </summary>
    [Export(typeof(InventoryPlusPlugIn.IVisualPlugin))]
    public class ParkingTicketingService : INotifyPropertyChanged, IVisualPlugin, IDisposable
    {
        private string _connection;
        private byte[] _imageBytes;

        /// <summary>
        /// Assigned by the constructor, so it holds the most recently constructed service;
        /// TrayIconManager routes refresh requests through it.
        /// </summary>
        public static ParkingTicketingService Instance { get; private set; }
        public string Connection
        {
            get => _connection;
            set
            {
                _connection = value;
                // Null or empty values are stored in _connection but leave DBHelper's connection
                // string and path untouched.
                if (!string.IsNullOrEmpty(value))
                {
                    DBHelper.Instance._ConnectionString = value;
                    // Extract actual file path if connection is SQLite source=path
                    var filePath = ExtractFilePath(value);
                    // Example: "Data Source=C:\x\co.db;Version=3" yields C:\x\co.db; if no path
                    // can be extracted, the whole string is used as the path.
                    DBHelper.Instance.DBCompanyNamePath = !string.IsNullOrEmpty(filePath) ? filePath : value;
                }
                // Runs on every set, even for empty values, copying the current RaisePluginEvent
                // delegate into DBHelper as the route used by TriggerOpenSalesForEstimation.
                DBHelper.Instance.EstimationTrigerParentMethodhandler = RaisePluginEvent;
            }
        }
        public string ImagePath { get; set; }

        // Plugin icon bytes, loaded once from the embedded resource.
        public byte[] image
        {
            get
            {
                // The bytes are cached only when the load succeeds; a null result is not kept, so
                // a missing resource is looked up again on each access.
                if (_imageBytes != null) return _imageBytes;
                _imageBytes = LoadEmbeddedResourceBytes("ParkingPlugin.Images.Parking32x32.png");
                return _imageBytes;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the resource name is not present or reading fails.
        /// </summary>
        private static byte[] LoadEmbeddedResourceBytes(string resourceName)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var rs = asm.GetManifestResourceStream(resourceName))
                {
                    if (rs == null) return null;
                    using (var ms = new MemoryStream()) { rs.CopyTo(ms); return ms.ToArray(); }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A new list is built on every read; the plugin declares only the biller module type.
        /// </summary>
        public List<PluginType> Extention => new List<PluginType> { PluginType.BillerModule };

        public object param { get; set; }

        public int Permission => 3;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<PluginEventArgs> RaisePluginEvent;

        public string Name { get; set; } = "Parking Ticketing";
        private TrayIconManager _trayManager;

        public ParkingTicketingService()
        {
            // Instance is assigned before anything that can throw, so it is set even if the rest
            // of initialization fails.
            Instance = this;
            Name = "Parking Ticketing";
            // Any failure here, including starting the tray icon, is traced and swallowed so the
            // plugin still constructs.
            try
            {
                DBHelper.Instance.EstimationTrigerParentMethodhandler = RaisePluginEvent;
                EnsureConnectionString();

                _trayManager = new TrayIconManager();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("ParkingTicketingService init error: " + ex.Message);
            }
        }

        /// <summary>
        /// Fire-and-forget trigger to open the Parking Sales Popup for an estimation bill.
        /// </summary>
        public static void TriggerOpenSalesForEstimation(string billNo, long locationId,
            string operatorHint, DateTime? billDate = null, Action onClosed = null)
        {
            // An ExpandoObject lets the receiver read members such as Action and BillNo
            // dynamically; Action names the request and OnClosed is passed through for the
            // receiver to call.
            dynamic param = new ExpandoObject();
            param.Action     = "OpenSalesForEstimation";
            param.BillNo     = billNo;
            param.BillDate   = billDate;
            param.LocationId = locationId;
            param.WaiterHint = operatorHint;
            param.OnClosed   = onClosed;
            // Does nothing when DBHelper holds no handler, so the request is silently dropped.
            DBHelper.Instance?.EstimationTrigerParentMethodhandler?.Invoke(null, new PluginEventArgs
            {
                pluginType = PluginType.BillerModule,
                param      = param
            });
        }

        public void Proc() { }

        public void Dispose()
        {
            _trayManager?.Dispose();
            _trayManager = null;
        }

        /// <summary>
        /// Each call returns a new dashboard bound to this service.
        /// </summary>
        public object GetView()
        {
            EnsureConnectionString(); // Ensure we have connection before loading the view
            return new ParkingDashboard { DataContext = this };
        }
        /// <summary>
        /// The parameter is ignored.
        /// </summary>
        public object GetView(object param) { return GetView(); }

        public void Func(object param)
        {
            // Handle "RefreshTickets" action
            try
            {
                // A null param yields null; an object without an Action member makes the dynamic
                // binder throw, which the catch below traces, so unknown inputs are ignored.
                // Example: new { Action = "refreshtickets" } still matches because the comparison
                // ignores case.
                string action = (param as dynamic)?.Action as string;
                if (string.Equals(action, "RefreshTickets", StringComparison.OrdinalIgnoreCase))
                {
                    // Trigger reload on active dashboard instance
                    ParkingDashboard.CurrentInstance?.RefreshFromHost();
                }
            }
            catch (Exception ex) { System.Diagnostics.Trace.TraceWarning("ParkingTicketingService.Func error: " + ex.Message); }
        }

        /// <summary>
        /// Resolve the SQLite connection path from the host at plugin activation.
        /// Tries InventoryPlus.DBHelper → InventoryPlus.Clients.Library.DBHelper.
        /// </summary>
        public void EnsureConnectionString()
        {
            // Already resolved? Skip.
            if (!string.IsNullOrEmpty(_connection) && !string.IsNullOrEmpty(DBHelper.Instance.DBCompanyNamePath))
                return;

            // Scans every loaded assembly in order and stops at the first host helper whose
            // Instance yields a non-empty ConnectionString or DBCompanyNamePath; if none does, the
            // connection stays unset and the next call scans again.
            try
            {
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Try both namespaces
                    Type dbHelperType = asm.GetType("InventoryPlus.DBHelper")
                                     ?? asm.GetType("InventoryPlus.Clients.Library.DBHelper");
                    // The static Instance property is found whether public or not; assemblies
                    // without either type give null and are skipped.
                    var instanceProp = dbHelperType?.GetProperty("Instance",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                    var inst = instanceProp?.GetValue(null);
                    if (inst == null)
                    {
                        continue;
                    }

                    // Try ConnectionString first (core SQLite connection string)
                    var connProp = inst.GetType().GetProperty("ConnectionString");
                    string conn = connProp?.GetValue(inst) as string;

                    // Fallback: DBCompanyNamePath property
                    string path = inst.GetType().GetProperty("DBCompanyNamePath")?.GetValue(inst) as string;

                    if (!string.IsNullOrEmpty(conn) || !string.IsNullOrEmpty(path))
                    {
                        // ConnectionString wins over DBCompanyNamePath; assigning Connection also
                        // pushes the value into DBHelper through its setter.
                        Connection = !string.IsNullOrEmpty(conn) ? conn : path;
                        // A path reported by the host overrides the one the setter derived from
                        // the connection string.
                        if (!string.IsNullOrEmpty(path)) DBHelper.Instance.DBCompanyNamePath = path;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the whole scan rather than moving on to the next assembly.
                System.Diagnostics.Trace.TraceWarning("EnsureConnectionString lookup: " + ex.Message);
            }
        }

        /// <summary>
        /// Extracts the "Data Source" file path from a SQLite connection string.
        /// </summary>
        private static string ExtractFilePath(string connStr)
        {
            if (string.IsNullOrWhiteSpace(connStr)) return null;

            // If it looks like a direct file path, return it
            if (File.Exists(connStr)) return connStr;

            // Parse "source=" or "Data Source=" from the connection string
            try
            {
                // The builder parses semicolon-separated key=value pairs with case-insensitive
                // keys, so "data source=..." also matches; a malformed string throws and falls
                // through to null.
                var dcsb = new DbConnectionStringBuilder { ConnectionString = connStr };
                // Example: "source=app.db" fails the Data Source lookup and returns app.db from
                // the second lookup.
                if ((dcsb.TryGetValue("Data Source", out object val) || dcsb.TryGetValue("source", out val)) && val != null)
                {
                    return val.ToString();
                }
            }
            catch { }

            return null;
        }
    }
}
