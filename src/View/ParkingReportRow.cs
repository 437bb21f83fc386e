/*
 * Display row for the parking report: one ticket's vehicle, slot, pass or gate, entry and exit
 * times, billing and payment state, validation details, linked sales bill and net amount. Date and
 * duration columns arrive as preformatted text, with ElapsedMinutes kept as a number.
 */
namespace ParkingPlugin.View
{
    public class ParkingReportRow
    {
        public string TicketNo { get; set; }
        public string BillDateText { get; set; }
        public string VehicleNo { get; set; }
        public string VehicleType { get; set; }
        public string SlotName { get; set; }
        public string PassOrGate { get; set; }
        public string EntryTimeFormatted { get; set; }
        public string ExitTimeFormatted { get; set; }
        public string DurationText { get; set; }
        public int ElapsedMinutes { get; set; }
        public string BillingMode { get; set; }
        public string PaymentStatus { get; set; }
        public string Status { get; set; }
        public string ValidationInfo { get; set; }
        public string SalesBillNo { get; set; }
        public decimal NetAmount { get; set; }
    }
}
