/*
 * Settings types for pricing: a per-vehicle tariff with hourly slabs, caps, surcharge and
 * lost-ticket fee, plus a discount code rule. ParkingTariffEngine reads both, and serializes a
 * VehicleTariffRule to JSON as an entry snapshot.
 */
using System.Collections.Generic;

namespace ParkingPlugin.Data
{
    public class ParkingHourlySlab
    {
        /// <summary>
        /// A stay of up to this many hours within one day costs the flat Rate; slabs are sorted by
        /// this value before use.
        /// </summary>
        public int UpToHours { get; set; }
        public decimal Rate { get; set; }
    }

    public class VehicleTariffRule
    {
        public string VehicleType { get; set; }
        public decimal FlatEntryRate { get; set; }
        public List<ParkingHourlySlab> Slabs { get; set; } = new List<ParkingHourlySlab>();
        public decimal ExtraHourlyRate { get; set; }
        public decimal DailyMaxCap { get; set; }
        public decimal OvernightSurcharge { get; set; }
        public decimal LostTicketFee { get; set; }
        /// <summary>
        /// Stays of this many minutes or fewer are free, but only after the VIP, pass and
        /// lost-ticket cases are checked.
        /// </summary>
        public int GraceMinutes { get; set; } = 15;
    }

    public class ValidationDiscountRule
    {
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Recognised values are FLAT, PERCENT and FREE_HOURS, matched after trimming and
        /// upper-casing; any other value gives no discount.
        /// </summary>
        public string DiscountType { get; set; } = "FREE_HOURS";
        public decimal Value { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
