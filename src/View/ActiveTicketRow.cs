/*
 * Display row for a vehicle still parked. It pairs the underlying bill and ticket identifiers with
 * preformatted text for entry time, duration and overstay, plus an estimated fee and tariff
 * snapshot shown without recalculation.
 */
using System;

namespace ParkingPlugin.View
{
    public class ActiveTicketRow
    {
        public string BillNo { get; set; }
        public DateTime BillDate { get; set; }
        public long LocationId { get; set; }
        public string SlotName { get; set; }
        public string TicketNo { get; set; }
        public string VehicleNo { get; set; }
        public string VehicleType { get; set; }
        public string EntryTime { get; set; }
        public string EntryTimeFormatted { get; set; }
        public string DurationText { get; set; }
        public decimal EstimatedFee { get; set; }
        public string TariffSnapshot { get; set; }
        public string OverstayBadge { get; set; }
        public string BillingMode { get; set; }
        public string Status { get; set; }
    }
}
