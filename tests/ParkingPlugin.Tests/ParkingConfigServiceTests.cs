/*
 * Tests where the plug-in's settings file lives and how it is saved and loaded. The folder is
 * resolved from a connection string, a database path or a folder. Each test gets a fresh temp
 * folder, since xUnit builds a new instance per test, and Dispose deletes it. Load falls back to
 * defaults when no file exists, restores saved settings with the schema version stamped, and
 * rejects a file whose version is 0.
 */
using System;
using System.IO;
using ParkingPlugin.Data;
using Xunit;

namespace ParkingPlugin.Tests
{
    public class ParkingConfigServiceTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            // Recursive delete also removes the settings file written by Save.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void CompanyDirectoryComesFromConnectionStringFilePathOrFolder()
        {
            string dbPath = Path.Combine(_dir, "shop.db");

            // shop.db is never created, yet all three forms resolve to the same folder: the Data
            // Source of a connection string, a bare file path, and the folder itself.
            Assert.Equal(_dir, ParkingConfigService.ResolveCompanyDirectory($"Data Source={dbPath};Cache=Shared"));
            Assert.Equal(_dir, ParkingConfigService.ResolveCompanyDirectory(dbPath));
            Assert.Equal(_dir, ParkingConfigService.ResolveCompanyDirectory(_dir));
        }

        [Fact]
        public void BlankCompanyPathFallsBackToTheBaseDirectory()
        {
            // A whitespace-only path resolves to the application's base directory.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, ParkingConfigService.ResolveCompanyDirectory("   "));
        }

        [Fact]
        public void LoadWithoutAFileGivesTheDefaults()
        {
            var config = ParkingConfigService.Load(Path.Combine(_dir, "shop.db"));

            Assert.Equal(1, config.Version);
            Assert.Equal(24, config.OverstayAlertHours);
            Assert.Equal(4, config.Tariffs.Count);
        }

        [Fact]
        public void SaveThenLoadKeepsTheSettings()
        {
            string dbPath = Path.Combine(_dir, "shop.db");
            // Version 0 is saved on purpose: the loaded copy reports 1, so the current schema
            // version is stamped during the round trip.
            var config = new ParkingPluginConfig { Version = 0, OverstayAlertHours = 6 };
            config.VipPlates.Add("AB12CD");
            config.UserRoles["alice"] = "Cashier";
            config.GetTariffForVehicle("Car").LostTicketFee = 650m;

            ParkingConfigService.Save(dbPath, config);
            var loaded = ParkingConfigService.Load(dbPath);

            Assert.Equal(1, loaded.Version);
            Assert.Equal(6, loaded.OverstayAlertHours);
            Assert.Equal(new[] { "AB12CD" }, loaded.VipPlates);
            // The role was stored under "alice" but is read as "ALICE", so the loaded role map
            // matches keys in any case.
            Assert.Equal("Cashier", loaded.UserRoles["ALICE"]);
            Assert.Equal(4, loaded.Tariffs.Count);
            Assert.Equal(650m, loaded.GetTariffForVehicle("Car").LostTicketFee);
            // No validation rules were added before saving, yet two come back, so loading supplies
            // the default rules.
            Assert.Equal(2, loaded.ValidationRules.Count);
        }

        [Fact]
        public void AFileWithoutASchemaVersionIsRejected()
        {
            // A version of 0 counts as no schema version, and Load throws instead of using
            // defaults.
            File.WriteAllText(Path.Combine(_dir, ParkingConfigService.ConfigFileName), "{\"Version\":0}");

            Assert.Throws<InvalidDataException>(() => ParkingConfigService.Load(Path.Combine(_dir, "shop.db")));
        }
    }
}
