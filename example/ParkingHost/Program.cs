using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Windows;
using Dapper;
using InventoryPlusPlugIn;
using Microsoft.Data.Sqlite;

namespace ParkingPlugin.Example
{
    /// <summary>
    /// A short example host: it loads the plug-in through MEF and shows its page, the way the
    /// point-of-sale host does.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // First, because the plug-in's tray icon takes Application.Current's dispatcher.
            var app = new Application();

            string dbPath = Path.GetFullPath(args.Length > 0 ? args[0] : "parking.db");
            string connection = "Data Source=" + dbPath;
            if (!File.Exists(dbPath))
            {
                using var conn = new SqliteConnection(connection);
                conn.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "host_schema.sql")));
            }

            using var container = new CompositionContainer(
                new AssemblyCatalog(Path.Combine(AppContext.BaseDirectory, "ParkingPlugin.dll")));
            var plugin = container.GetExportedValue<IVisualPlugin>();

            // Subscribed before Connection is set, because the setter hands the event's delegate
            // of that moment to the plug-in's DBHelper.
            plugin.RaisePluginEvent += (s, e) => OnPluginEvent(connection, e);
            plugin.Connection = connection;

            app.Run(new Window { Title = plugin.Name, Content = plugin.GetView(), Width = 1200, Height = 760 });
        }

        /// <summary>
        /// Stands in for the host's sales screen: the estimation is billed at once.
        /// </summary>
        private static void OnPluginEvent(string connection, PluginEventArgs e)
        {
            dynamic param = e.param;
            if (param == null || param.Action != "OpenSalesForEstimation") return;

            string billNo = param.BillNo;
            using (var conn = new SqliteConnection(connection))
            {
                conn.Execute("UPDATE Estimation_header SET sales_bill_no = @SalesBillNo, splFld2 = @Status WHERE bill_no = @BillNo;",
                    new { SalesBillNo = $"S-{DateTime.Now:yyyyMMddHHmmss}", Status = "Completed", BillNo = billNo });
            }

            Action onClosed = param.OnClosed;
            onClosed?.Invoke();
        }
    }
}
