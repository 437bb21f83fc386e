/*
 * Computes a parking fee breakdown from a vehicle tariff rule and the entry and exit times, and
 * freezes or restores that rule as a JSON snapshot. CalculateFee checks VIP, monthly pass, lost
 * ticket and grace period in that order and returns early on the first match. Otherwise it prices
 * by flat rate or hourly slabs, adds an overnight surcharge, then subtracts a validation discount
 * and any prepaid amount. Hourly pricing splits billed hours into whole days and a remainder, each
 * priced through the slab table and limited by DailyMaxCap. Money amounts are rounded half away
 * from zero only at the end.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ParkingPlugin.Data
{
    public class ParkingFeeBreakdown
    {
        public decimal BaseAmount { get; set; }
        public decimal OvernightAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        /// <summary>
        /// Net is gross minus discount minus prepaid, floored at zero, so it can differ from
        /// BaseAmount + OvernightAmount - DiscountAmount.
        /// </summary>
        public decimal NetAmount { get; set; }
        public double TotalMinutes { get; set; }
        public int BilledHours { get; set; }
        public string AppliedRule { get; set; }
    }

    public static class ParkingTariffEngine
    {
        /// <summary>Freezes tariff rule at entry for audit when host settings change later.</summary>
        public static string SerializeTariffSnapshot(VehicleTariffRule rule)
        {
            if (rule == null) throw new ArgumentNullException(nameof(rule));
            return JsonConvert.SerializeObject(rule, Formatting.None);
        }

        /// <summary>
        /// Blank input and snapshots without VehicleType both throw, so a rule saved with no
        /// vehicle type cannot be restored.
        /// </summary>
        public static VehicleTariffRule DeserializeTariffSnapshot(string snapshotJson)
        {
            if (string.IsNullOrWhiteSpace(snapshotJson))
                throw new InvalidDataException("Entry tariff snapshot is missing on ticket.");

            var rule = JsonConvert.DeserializeObject<VehicleTariffRule>(snapshotJson);
            if (rule == null || string.IsNullOrWhiteSpace(rule.VehicleType))
                throw new InvalidDataException("Entry tariff snapshot is corrupt or invalid.");
            return rule;
        }

        public static ParkingFeeBreakdown CalculateFee(
            VehicleTariffRule rule,
            DateTime entryTime,
            DateTime exitTime,
            string billingMode = ParkingFieldMap.ModeHourly,
            bool isVipWhitelisted = false,
            bool hasActiveMonthlyPass = false,
            bool isLostTicket = false,
            decimal prepaidAmount = 0m,
            ValidationDiscountRule validation = null,
            int decimalPlaces = 2)
        {
            if (rule == null) throw new ArgumentNullException(nameof(rule));
            // Equal times are allowed and give zero minutes and zero billed hours.
            if (exitTime < entryTime) throw new ArgumentException("Exit time cannot be earlier than entry time.", nameof(exitTime));

            double totalMinutes = (exitTime - entryTime).TotalMinutes;
            // Any started hour counts in full: 60 minutes bills 1 hour, 61 minutes bills 2.
            int billedHours = totalMinutes <= 0 ? 0 : (int)Math.Ceiling(totalMinutes / 60.0);

            // Either the flag or the mode name is enough; free results still report duration and
            // billed hours.
            if (isVipWhitelisted || string.Equals(billingMode, ParkingFieldMap.ModeVip, StringComparison.OrdinalIgnoreCase))
            {
                return new ParkingFeeBreakdown
                {
                    TotalMinutes = totalMinutes,
                    BilledHours = billedHours,
                    AppliedRule = "VIP / Staff Whitelist"
                };
            }

            if (hasActiveMonthlyPass || string.Equals(billingMode, ParkingFieldMap.ModeMonthlyPass, StringComparison.OrdinalIgnoreCase))
            {
                return new ParkingFeeBreakdown
                {
                    TotalMinutes = totalMinutes,
                    BilledHours = billedHours,
                    AppliedRule = "Monthly Pass"
                };
            }

            // The lost-ticket fee replaces time charges, discounts and prepaid credit, and is
            // checked before grace, so even a five-minute stay pays it.
            if (isLostTicket)
            {
                decimal lostFee = Round(rule.LostTicketFee, decimalPlaces);
                return new ParkingFeeBreakdown
                {
                    BaseAmount = lostFee,
                    NetAmount = lostFee,
                    TotalMinutes = totalMinutes,
                    BilledHours = billedHours,
                    AppliedRule = "Lost Ticket Fee"
                };
            }

            // Exact minutes are compared, so with the default 15 a 15-minute stay is free while
            // 15.5 minutes bills 1 hour.
            if (totalMinutes <= rule.GraceMinutes)
            {
                return new ParkingFeeBreakdown
                {
                    TotalMinutes = totalMinutes,
                    BilledHours = billedHours,
                    AppliedRule = $"Grace Period ({rule.GraceMinutes} min)"
                };
            }

            decimal baseAmount;
            string appliedRule;

            if (string.Equals(billingMode, ParkingFieldMap.ModePayAtEntry, StringComparison.OrdinalIgnoreCase)
                || string.Equals(billingMode, ParkingFieldMap.ModeFlat, StringComparison.OrdinalIgnoreCase))
            {
                // A zero or negative flat rate falls back to hourly pricing while keeping the flat
                // rule label.
                baseAmount = rule.FlatEntryRate > 0 ? rule.FlatEntryRate : ResolveHourlyAmount(rule, billedHours);
                appliedRule = "Pay-at-Entry / Flat";
            }
            else
            {
                baseAmount = ResolveHourlyAmount(rule, billedHours);
                appliedRule = $"Hourly ({billedHours} hr)";
            }

            decimal overnight = 0m;
            // The surcharge is added at most once, however many nights the stay spans.
            if (rule.OvernightSurcharge > 0 && CrossesOvernightWindow(entryTime, exitTime))
            {
                overnight = rule.OvernightSurcharge;
            }

            decimal gross = baseAmount + overnight;
            // The discount sees gross including the overnight surcharge, and the helper caps it at
            // gross.
            decimal discount = ComputeValidationDiscount(rule, validation, gross, billedHours);

            // A negative prepaid amount counts as zero, and net never drops below zero: gross 100,
            // discount 20, prepaid 90 gives 0, not -10.
            decimal net = Math.Max(0m, gross - discount - Math.Max(0m, prepaidAmount));

            return new ParkingFeeBreakdown
            {
                BaseAmount = Round(baseAmount, decimalPlaces),
                OvernightAmount = Round(overnight, decimalPlaces),
                DiscountAmount = Round(discount, decimalPlaces),
                NetAmount = Round(net, decimalPlaces),
                TotalMinutes = totalMinutes,
                BilledHours = billedHours,
                AppliedRule = appliedRule
            };
        }

        /// <summary>
        /// Example: with DailyMaxCap 200, 30 billed hours cost one full day at 200 plus the slab
        /// price for 6 hours, itself capped at 200. Without a cap each full day costs the 24-hour
        /// slab price.
        /// </summary>
        private static decimal ResolveHourlyAmount(VehicleTariffRule rule, int billedHours)
        {
            if (billedHours <= 0) return 0m;

            int fullDays = billedHours / 24;
            int remainderHours = billedHours % 24;

            decimal amount = 0m;
            if (fullDays > 0)
            {
                decimal perDay = rule.DailyMaxCap > 0 ? rule.DailyMaxCap : ComputeSingleDayRaw(rule, 24);
                amount += fullDays * perDay;
            }

            if (remainderHours > 0)
            {
                decimal remainder = ComputeSingleDayRaw(rule, remainderHours);
                if (rule.DailyMaxCap > 0 && remainder > rule.DailyMaxCap)
                    remainder = rule.DailyMaxCap;
                amount += remainder;
            }

            return amount;
        }

        /// <summary>
        /// Slabs are sorted ascending and the first whose UpToHours covers the hours gives a flat
        /// price. With slabs {2:30, 6:60} and ExtraHourlyRate 10, 1 hour costs 30, 5 hours 60, and
        /// 8 hours 60 + 2 × 10 = 80. With no slabs, hours × ExtraHourlyRate is charged.
        /// </summary>
        private static decimal ComputeSingleDayRaw(VehicleTariffRule rule, int hours)
        {
            var slabs = (rule.Slabs ?? new System.Collections.Generic.List<ParkingHourlySlab>())
                .OrderBy(s => s.UpToHours)
                .ToList();

            if (slabs.Count == 0)
                return hours * rule.ExtraHourlyRate;

            var match = slabs.FirstOrDefault(s => s.UpToHours >= hours);
            if (match != null)
                return match.Rate;

            var last = slabs[slabs.Count - 1];
            int extra = Math.Max(0, hours - last.UpToHours);
            return last.Rate + (extra * rule.ExtraHourlyRate);
        }

        private static decimal ComputeValidationDiscount(
            VehicleTariffRule rule,
            ValidationDiscountRule validation,
            decimal gross,
            int billedHours)
        {
            if (validation == null || !validation.IsActive || validation.Value <= 0)
                return 0m;

            string type = (validation.DiscountType ?? "").Trim().ToUpperInvariant();
            if (type == "FLAT")
                return Math.Min(gross, validation.Value);

            if (type == "PERCENT")
                return Math.Min(gross, gross * (validation.Value / 100m));

            if (type == "FREE_HOURS")
            {
                // A fractional value is truncated, so 2.5 gives 2 free hours. Free hours are
                // priced with hourly pricing even in flat mode; with the slabs above, 2 free hours
                // of a 5-hour stay credit 30.
                int freeHours = (int)validation.Value;
                decimal freeValue = ResolveHourlyAmount(rule, Math.Min(billedHours, freeHours));
                return Math.Min(gross, freeValue);
            }

            return 0m;
        }

        /// <summary>
        /// Any stay ending on a later calendar day qualifies; a same-day stay qualifies when entry
        /// is at or after 23:00 or exit is before 05:00, so 23:10 to 23:50 counts.
        /// </summary>
        private static bool CrossesOvernightWindow(DateTime entry, DateTime exit)
        {
            if (exit.Date > entry.Date) return true;
            return entry.Hour >= 23 || exit.Hour < 5;
        }

        private static decimal Round(decimal value, int decimalPlaces)
        {
            // Half away from zero: 2.345 at two places becomes 2.35.
            return Math.Round(value, decimalPlaces, MidpointRounding.AwayFromZero);
        }
    }
}
