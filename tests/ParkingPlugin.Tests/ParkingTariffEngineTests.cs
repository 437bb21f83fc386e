/*
 * Tests how CalculateFee prices a stay. VIP, monthly pass and lost ticket are checked first, then
 * the grace period, flat modes, and slabs plus extra hours. After that come the overnight
 * surcharge, per-day capping, validation discounts, prepayment and rounding. The file also tests
 * the tariff snapshot round trip and its rejection of unusable input. Every case starts from the
 * default Car tariff, priced with the slab rates in the comment below.
 */
using System;
using System.IO;
using System.Linq;
using ParkingPlugin.Data;
using Xunit;

namespace ParkingPlugin.Tests
{
    public class ParkingTariffEngineTests
    {
        /// <summary>
        /// 10:00 entry keeps short stays clear of the overnight window.
        /// </summary>
        private static readonly DateTime Entry = new DateTime(2026, 3, 2, 10, 0, 0);

        // Slabs 2h:40, 4h:70, 8h:120, then 20 an hour; cap 250, overnight 100, lost ticket 500.
        private static VehicleTariffRule Car() => new ParkingPluginConfig().GetTariffForVehicle("Car");

        /// <summary>
        /// 15 minutes is inside grace and costs 0; 16 minutes bills one hour at the first slab
        /// (40); 600 minutes is 10 h, so the 8 h slab of 120 plus 2 extra hours at 20 gives 160.
        /// </summary>
        [Theory]
        [InlineData(15, 0, "Grace Period (15 min)")]
        [InlineData(16, 40, "Hourly (1 hr)")]
        [InlineData(600, 160, "Hourly (10 hr)")]
        public void HourlyFeeFollowsGraceSlabsAndExtraHours(int minutes, decimal net, string appliedRule)
        {
            var fee = ParkingTariffEngine.CalculateFee(Car(), Entry, Entry.AddMinutes(minutes));

            Assert.Equal(net, fee.NetAmount);
            Assert.Equal(appliedRule, fee.AppliedRule);
        }

        /// <summary>
        /// Order of precedence: VIP beats pass and lost ticket, and the pass beats the lost ticket.
        /// The lost-ticket fee of 500 applies even to a 5-minute stay that would otherwise fall in
        /// grace. The VIP and MonthlyPass modes alone trigger their rules.
        /// </summary>
        [Theory]
        [InlineData("Hourly", true, true, true, "VIP / Staff Whitelist", 0)]
        [InlineData("VIP", false, false, true, "VIP / Staff Whitelist", 0)]
        [InlineData("Hourly", false, true, true, "Monthly Pass", 0)]
        [InlineData("MonthlyPass", false, false, true, "Monthly Pass", 0)]
        [InlineData("Hourly", false, false, true, "Lost Ticket Fee", 500)]
        public void VipThenPassThenLostTicketComeBeforeGrace(string mode, bool vip, bool pass, bool lost, string appliedRule, decimal net)
        {
            var fee = ParkingTariffEngine.CalculateFee(Car(), Entry, Entry.AddMinutes(5), mode, vip, pass, lost);

            Assert.Equal(appliedRule, fee.AppliedRule);
            Assert.Equal(net, fee.NetAmount);
        }

        /// <summary>
        /// A flat mode charges FlatEntryRate however long the stay, with the mode name matched in
        /// any case. With a rate of 0 the 5 h stay falls back to the 8 h slab (120), yet the
        /// applied rule still reads flat.
        /// </summary>
        [Theory]
        [InlineData("PayAtEntry", 40, 40)]
        [InlineData("flat", 40, 40)]
        [InlineData("PayAtEntry", 0, 120)]
        public void FlatModesChargeTheEntryRateOrFallBackToSlabs(string mode, decimal flatRate, decimal net)
        {
            var rule = Car();
            rule.FlatEntryRate = flatRate;

            var fee = ParkingTariffEngine.CalculateFee(rule, Entry, Entry.AddHours(5), mode);

            Assert.Equal(net, fee.NetAmount);
            Assert.Equal("Pay-at-Entry / Flat", fee.AppliedRule);
        }

        /// <summary>
        /// Surcharge of 100 is added once per stay. 23:00 for 40 min is 40 + 100 = 140, and 03:00
        /// for 90 min is 40 + 100. From 22:00 for 28 h, two nights are crossed but only one is
        /// charged: 250 for the first capped day, plus 70 for 4 h, plus 100 gives 420.
        /// </summary>
        [Theory]
        [InlineData(23, 0, 40, 140)]
        [InlineData(3, 0, 90, 140)]
        [InlineData(22, 0, 28 * 60, 420)]
        public void OvernightSurchargeIsAddedOnce(int hour, int minute, int minutes, decimal net)
        {
            var entry = new DateTime(2026, 3, 2, hour, minute, 0);

            var fee = ParkingTariffEngine.CalculateFee(Car(), entry, entry.AddMinutes(minutes));

            Assert.Equal(100m, fee.OvernightAmount);
            Assert.Equal(net, fee.NetAmount);
        }

        /// <summary>
        /// Stays are priced per 24 h, each day no more than the cap. With cap 250, 30 h costs 250
        /// for the first day plus 120 for the remaining 6 h. With cap 100 both parts cap at 100,
        /// giving 200. With no cap the total is 120 plus 22 extra hours at 20, which is 560.
        /// </summary>
        [Theory]
        [InlineData(250, 370)]
        [InlineData(100, 200)]
        [InlineData(0, 560)]
        public void LongStaysArePricedByDayWithOrWithoutACap(decimal dailyCap, decimal net)
        {
            var rule = Car();
            rule.DailyMaxCap = dailyCap;
            rule.OvernightSurcharge = 0m;

            var fee = ParkingTariffEngine.CalculateFee(rule, Entry, Entry.AddHours(30));

            Assert.Equal(30, fee.BilledHours);
            Assert.Equal(net, fee.NetAmount);
        }

        /// <summary>
        /// The gross for 3 h is 70 and no discount exceeds it; type names match in any case. A flat
        /// 500 is cut to 70, 50 percent gives 35, and 2 free hours take off the 2 h slab price of
        /// 40. Ten free hours are cut to 70, and an unknown type gives nothing.
        /// </summary>
        [Theory]
        [InlineData("flat", 500, 70)]
        [InlineData("PERCENT", 50, 35)]
        [InlineData("FREE_HOURS", 2, 40)]
        [InlineData("FREE_HOURS", 10, 70)]
        [InlineData("CASHBACK", 30, 0)]
        public void ValidationDiscountsAreCappedAtTheGross(string type, decimal value, decimal discount)
        {
            var validation = new ValidationDiscountRule { DiscountType = type, Value = value };

            var fee = ParkingTariffEngine.CalculateFee(Car(), Entry, Entry.AddHours(3), validation: validation);

            Assert.Equal(discount, fee.DiscountAmount);
            Assert.Equal(70m - discount, fee.NetAmount);
        }

        /// <summary>
        /// Prepaid 100 against 70 leaves 0 rather than a negative net; a negative prepayment is
        /// ignored, not added.
        /// </summary>
        [Theory]
        [InlineData(100, 0)]
        [InlineData(-30, 70)]
        public void PrepaymentComesOffAndNetNeverDropsBelowZero(decimal prepaid, decimal net)
        {
            var fee = ParkingTariffEngine.CalculateFee(Car(), Entry, Entry.AddHours(3), prepaidAmount: prepaid);

            Assert.Equal(net, fee.NetAmount);
        }

        /// <summary>
        /// A 2.5 charge rounded to 0 places gives 3, not the 2 that banker's rounding would give.
        /// </summary>
        [Fact]
        public void AmountsRoundAwayFromZero()
        {
            var rule = Car();
            rule.Slabs.First().Rate = 2.5m;

            var fee = ParkingTariffEngine.CalculateFee(rule, Entry, Entry.AddHours(1), decimalPlaces: 0);

            Assert.Equal(3m, fee.NetAmount);
        }

        [Fact]
        public void ExitBeforeEntryThrows()
        {
            Assert.Throws<ArgumentException>(() => ParkingTariffEngine.CalculateFee(Car(), Entry, Entry.AddMinutes(-1)));
        }

        [Fact]
        public void SnapshotRoundTripKeepsTheRule()
        {
            var rule = Car();

            var restored = ParkingTariffEngine.DeserializeTariffSnapshot(ParkingTariffEngine.SerializeTariffSnapshot(rule));

            // Serialising the restored rule yields the same text, so the snapshot keeps every
            // serialised field.
            Assert.Equal(ParkingTariffEngine.SerializeTariffSnapshot(rule), ParkingTariffEngine.SerializeTariffSnapshot(restored));
            Assert.Equal(3, restored.Slabs.Count);
        }

        /// <summary>
        /// An empty snapshot, or one with a blank vehicle type, raises InvalidDataException.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"VehicleType\":\"\",\"LostTicketFee\":500}")]
        public void BlankOrUntypedSnapshotIsRejected(string snapshot)
        {
            Assert.Throws<InvalidDataException>(() => ParkingTariffEngine.DeserializeTariffSnapshot(snapshot));
        }
    }
}
