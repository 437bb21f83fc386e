/*
 * Shared string constants and small helpers for parking records: a marker, node kinds, slot
 * states, ticket statuses, billing modes, payment states and vehicle types. Timestamps are written
 * and parsed with the same invariant yyyyMMddHHmm pattern, so they round-trip at minute precision
 * and seconds are dropped. ParkingTariffEngine compares billing modes against these mode values
 * case-insensitively.
 */
using System;
using System.Globalization;

namespace ParkingPlugin.Data
{
    public static class ParkingFieldMap
    {
        public const string ParkingMarker = "PARKING";
        public const string TimestampFormat = "yyyyMMddHHmm";

        public const string NodeZone = "ZONE";
        public const string NodeFloor = "FLOOR";
        public const string NodeSlot = "SLOT";

        public const string SlotAvailable = "Available";
        public const string SlotOccupied = "Occupied";
        public const string SlotReserved = "Reserved";
        public const string SlotMaintenance = "Maintenance";

        public const string StatusActive = "Active";
        public const string StatusExitPending = "ExitPending";
        public const string StatusCompleted = "Completed";
        public const string StatusCancelled = "Cancelled";
        public const string StatusLostTicket = "LostTicket";

        public const string ModeHourly = "Hourly";
        public const string ModePayAtEntry = "PayAtEntry";
        public const string ModeFlat = "Flat";
        public const string ModeOvernight = "Overnight";
        public const string ModeMonthlyPass = "MonthlyPass";
        public const string ModeVip = "VIP";

        public const string PayUnpaid = "Unpaid";
        public const string PayPrepaid = "Prepaid";
        public const string PayPaid = "Paid";

        public const string VehicleTwoWheeler = "2-Wheeler";
        public const string VehicleCar = "Car";
        public const string VehicleSuvVan = "SUV/Van";
        public const string VehicleHeavyTruck = "Heavy/Truck";

        public static string FormatTimestamp(DateTime dt)
        {
            return dt.ToString(TimestampFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parsing is exact: a value with seconds, separators or a different length fails, and null
        /// input also returns false.
        /// </summary>
        public static bool TryParseTimestamp(string value, out DateTime result)
        {
            return DateTime.TryParseExact(
                value?.Trim(),
                TimestampFormat,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out result);
        }

        /// <summary>
        /// The sequence is zero-padded to at least four digits, so branch 7 and sequence 42 give
        /// PKT-&lt;yyyyMMdd&gt;-B7-0042; sequences above 9999 simply print more digits.
        /// </summary>
        public static string FormatTicketNumber(DateTime entryTime, long branchId, int sequence)
        {
            return string.Format("PKT-{0}-B{1}-{2:D4}",
                entryTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture), branchId, sequence);
        }

        /// <summary>
        /// Only spaces and hyphens are removed before upper-casing, so "ab-12 cd" becomes "AB12CD";
        /// inner tabs and other punctuation remain. Null or blank input gives an empty string.
        /// </summary>
        public static string NormalizePlate(string plate)
        {
            if (string.IsNullOrWhiteSpace(plate)) return string.Empty;
            return plate.Trim().Replace(" ", "").Replace("-", "").ToUpperInvariant();
        }
    }
}
