/*
 * Tests the lookups on the plug-in config: finding a tariff by vehicle type, matching VIP and
 * blacklisted plates after normalising them, and deciding whether a monthly pass covers a plate or
 * pass id at a given time.
 */
using System;
using System.Collections.Generic;
using ParkingPlugin.Data;
using Xunit;

namespace ParkingPlugin.Tests
{
    public class ParkingPluginConfigTests
    {
        /// <summary>
        /// Midnight, so each pass check at 23:59 lands late on the chosen day.
        /// </summary>
        private static readonly DateTime Day = new DateTime(2026, 3, 2);

        [Theory]
        [InlineData("suv/van", "SUV/Van")]
        [InlineData("Bus", null)]
        public void TariffIsFoundByVehicleTypeInAnyCase(string vehicleType, string? expected)
        {
            // The default config includes an SUV/Van tariff, found whatever the case; an unknown
            // type gives null instead of throwing.
            Assert.Equal(expected, new ParkingPluginConfig().GetTariffForVehicle(vehicleType)?.VehicleType);
        }

        [Theory]
        [InlineData("ab 12-cd", true)]
        [InlineData("AB12CE", false)]
        [InlineData("  ", false)]
        public void VipAndBlacklistMatchNormalisedPlates(string plate, bool listed)
        {
            // The " " and "-" entries normalise to empty, and the blank-plate row proves they
            // never match a blank plate.
            var config = new ParkingPluginConfig
            {
                VipPlates = new List<string> { "AB-12 CD", " " },
                BlacklistedPlates = new List<BlacklistEntry>
                {
                    new BlacklistEntry { PlateNumber = "-" },
                    new BlacklistEntry { PlateNumber = "ab12cd", Reason = "Unpaid dues" }
                }
            };

            Assert.Equal(listed, config.IsVipPlate(plate));
            Assert.Equal(listed ? "Unpaid dues" : null, config.FindBlacklisted(plate)?.Reason);
        }

        [Theory]
        [InlineData("AB12CD", 0, true)]
        [InlineData("ab 12 cd", 30, true)]
        [InlineData(" pass-7 ", 10, true)]
        [InlineData("AB12CD", -1, false)]
        [InlineData("AB12CD", 31, false)]
        [InlineData("XY99ZZ", 10, false)]
        [InlineData("", 10, false)]
        public void ActivePassHoldsFromItsFirstToItsLastDay(string plateOrPassId, int dayOffset, bool active)
        {
            // PASS-7's ValidTo is midnight on day 30, yet a check at 23:59 that day passes, so the
            // whole last day counts; PASS-8 is inactive, so its plate never matches.
            var config = new ParkingPluginConfig
            {
                MonthlyPasses = new List<MonthlyPassEntry>
                {
                    new MonthlyPassEntry { PassId = "PASS-7", PlateNumber = "AB12CD", ValidFrom = Day.AddHours(9), ValidTo = Day.AddDays(30) },
                    new MonthlyPassEntry { PassId = "PASS-8", PlateNumber = "XY99ZZ", ValidFrom = Day, ValidTo = Day.AddDays(30), IsActive = false }
                }
            };

            // A pass is found by plate, matched in any case and spacing, or by pass id given with
            // surrounding spaces and lower case.
            Assert.Equal(active, config.HasActivePass(plateOrPassId, Day.AddDays(dayOffset).AddHours(23).AddMinutes(59)));
        }
    }
}
