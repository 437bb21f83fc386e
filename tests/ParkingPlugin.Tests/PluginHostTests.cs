/*
 * Tests the plug-in as the host sees it. It is found through a MEF catalog as an IVisualPlugin,
 * and its Connection drives its own DBHelper and the settings path. Its connection can come from
 * the host's static InventoryPlus.DBHelper instance, and checkout is sent to the host through
 * RaisePluginEvent. Both DBHelper types keep static state, so parallel test runs are disabled and
 * Dispose clears the host instance.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using InventoryPlusPlugIn;
using ParkingPlugin;
using ParkingPlugin.Data;
using ParkingPlugin.Helper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InventoryPlus
{
    /// <summary>
    /// The host's own DBHelper, found by its full name when the plug-in resolves its connection.
    /// </summary>
    public class DBHelper
    {
        /// <summary>
        /// Shared static state read by any plug-in created while it is set; cleared after each
        /// test.
        /// </summary>
        public static DBHelper Instance { get; set; }
        public string ConnectionString { get; set; }
        /// <summary>
        /// When set, this path wins over the path taken from ConnectionString.
        /// </summary>
        public string DBCompanyNamePath { get; set; }
    }
}

namespace ParkingPlugin.Tests
{
    public class PluginHostTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // Clearing it stops the next test's plug-in from reading this test's host connection.
            InventoryPlus.DBHelper.Instance = null;
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void HostLoadsPluginThroughMefAndHandsItTheDatabase()
        {
            string dbPath = Path.Combine(_dir, "shop.db");
            // The catalog holds only the service type, so exactly one IVisualPlugin export is
            // available to resolve.
            using var container = new CompositionContainer(new TypeCatalog(typeof(ParkingTicketingService)));

            var plugin = container.GetExportedValue<IVisualPlugin>();
            plugin.Connection = "Data Source=" + dbPath;

            Assert.Equal("Parking Ticketing", plugin.Name);
            // The icon bytes begin with the PNG file signature.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, plugin.image.Take(4));
            // With no host instance, the database path is taken from Data Source, and the settings
            // file sits in the same folder.
            Assert.Equal(dbPath, DBHelper.Instance.DBCompanyNamePath);
            Assert.Equal(Path.Combine(_dir, ParkingConfigService.ConfigFileName),
                ParkingConfigService.GetConfigFilePath(DBHelper.Instance.DBCompanyNamePath));
        }

        [Fact]
        public void ConnectionComesFromTheHostsDbHelperAndItsExplicitPathWins()
        {
            string connection = "Data Source=" + Path.Combine(_dir, "derived.db");
            string explicitPath = Path.Combine(_dir, "company", "shop.db");
            // derived.db and the company path differ, so the assertions show which source won.
            InventoryPlus.DBHelper.Instance = new InventoryPlus.DBHelper { ConnectionString = connection, DBCompanyNamePath = explicitPath };

            // No Connection is set; the constructor alone takes it from the host instance.
            var plugin = new ParkingTicketingService();

            Assert.Equal(connection, plugin.Connection);
            Assert.Equal(connection, DBHelper.Instance.ConnectionString);
            Assert.Equal(explicitPath, DBHelper.Instance.DBCompanyNamePath);
        }

        [Fact]
        public void CheckoutHandsTheEstimationToTheHost()
        {
            var plugin = new ParkingTicketingService();
            PluginEventArgs received = null;
            plugin.RaisePluginEvent += (s, e) => received = e;
            plugin.Connection = "Data Source=" + Path.Combine(_dir, "shop.db");
            bool closed = false;
            var billDate = new DateTime(2026, 3, 2);

            ParkingTicketingService.TriggerOpenSalesForEstimation("PKT-20260302-B1-0001", 7, "Parking", billDate, () => closed = true);

            // The event payload is read by property name through dynamic, so the property names
            // asserted here are what the host must look up.
            dynamic param = received.param;
            Assert.Equal(PluginType.BillerModule, received.pluginType);
            Assert.Equal("OpenSalesForEstimation", (string)param.Action);
            Assert.Equal("PKT-20260302-B1-0001", (string)param.BillNo);
            Assert.Equal(billDate, (DateTime?)param.BillDate);
            Assert.Equal(7L, (long)param.LocationId);
            Assert.Equal("Parking", (string)param.WaiterHint);
            ((Action)param.OnClosed)();
            // OnClosed is the callback passed to TriggerOpenSalesForEstimation, so invoking it
            // runs the caller's close action.
            Assert.True(closed);
        }

        [Fact]
        public void CheckoutWithoutAHostHandlerDoesNotThrow()
        {
            // No RaisePluginEvent handler is attached, and the trigger must still return without
            // throwing.
            new ParkingTicketingService { Connection = "Data Source=" + Path.Combine(_dir, "shop.db") };

            ParkingTicketingService.TriggerOpenSalesForEstimation("PKT-1", 0, "Parking");
        }
    }
}
