/*
 * Holds the plugin settings as a Newtonsoft.Json object graph: tariffs per vehicle type,
 * validation discount rules, monthly passes, VIP and blacklisted plates, user roles and gate
 * webhook settings. The lookup methods never compare raw plate text. They pass both the query and
 * each stored entry through ParkingFieldMap.NormalizePlate and compare the results, so stored
 * plates can keep any spacing or case that the normalizer removes. Tariffs and ValidationRules
 * load with Replace handling. The other lists are filled into the instances created here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ParkingPlugin.Data
{
    /// <summary>
    /// Settings read by GateWebhookService: the inbound key gates ValidateAnprKey and is also sent
    /// as a header on outgoing barrier calls.
    /// </summary>
    public class GateWebhookConfig
    {
        /// <summary>
        /// While this stays empty, ValidateAnprKey rejects every key and outgoing webhook calls
        /// carry no key header.
        /// </summary>
        public string InboundAnprApiKey { get; set; } = string.Empty;
        public double MinAnprConfidence { get; set; } = 0.80;
        public bool AutoOpenOnAnprEntry { get; set; } = false;
        public bool AutoOpenOnZeroFeeExit { get; set; } = true;
        public string EntryGateWebhookUrl { get; set; } = string.Empty;
        public string ExitGateWebhookUrl { get; set; } = string.Empty;
        /// <summary>
        /// GateWebhookService waits at least 500 ms, so a value of 100 behaves as 500.
        /// </summary>
        public int TimeoutMs { get; set; } = 3000;
    }

    public class ParkingPluginConfig
    {
        public int Version { get; set; } = 1;
        public int OverstayAlertHours { get; set; } = 24;
        public string DefaultBillingMode { get; set; } = "Hourly";
        public string LastQuickBillingMode { get; set; } = "Hourly";
        /// <summary>
        /// Starts as a default instance, so it is null only if loaded JSON sets it to null
        /// explicitly.
        /// </summary>
        public GateWebhookConfig GateWebhooks { get; set; } = new GateWebhookConfig();

        // Replaced on load, so the saved lists do not add to the defaults.
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<VehicleTariffRule> Tariffs { get; set; } = CreateDefaultTariffs();

        /// <summary>
        /// With Replace handling, the two built-in codes remain only when the saved JSON has no
        /// ValidationRules property at all. An empty saved array yields no rules.
        /// </summary>
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<ValidationDiscountRule> ValidationRules { get; set; } = new List<ValidationDiscountRule>
        {
            new ValidationDiscountRule { Code = "MALL2HR", Description = "Mall 2 Hours Free", DiscountType = "FREE_HOURS", Value = 2m, IsActive = true },
            new ValidationDiscountRule { Code = "DISC50", Description = "50% Off Validation", DiscountType = "PERCENT", Value = 50m, IsActive = true }
        };

        /// <summary>
        /// These lists use the default handling, so deserialization appends loaded items to the
        /// empty lists created here.
        /// </summary>
        public List<MonthlyPassEntry> MonthlyPasses { get; set; } = new List<MonthlyPassEntry>();
        public List<string> VipPlates { get; set; } = new List<string>();
        public List<BlacklistEntry> BlacklistedPlates { get; set; } = new List<BlacklistEntry>();
        /// <summary>
        /// This property is not marked Replace, so Json.NET fills this existing dictionary and the
        /// case-insensitive comparer survives loading. "Admin" and "admin" then share one key.
        /// </summary>
        public Dictionary<string, string> UserRoles { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds a new list on every call, so callers can edit the result without changing another
        /// config's tariffs. It holds four vehicle types, each with slab limits at 2, 4 and 8
        /// hours.
        /// </summary>
        public static List<VehicleTariffRule> CreateDefaultTariffs()
        {
            return new List<VehicleTariffRule>
            {
                new VehicleTariffRule
                {
                    VehicleType = "2-Wheeler",
                    GraceMinutes = 15,
                    FlatEntryRate = 20m,
                    Slabs = new List<ParkingHourlySlab> { new ParkingHourlySlab { UpToHours = 2, Rate = 20m }, new ParkingHourlySlab { UpToHours = 4, Rate = 30m }, new ParkingHourlySlab { UpToHours = 8, Rate = 50m } },
                    ExtraHourlyRate = 10m,
                    DailyMaxCap = 100m,
                    OvernightSurcharge = 50m,
                    LostTicketFee = 200m
                },
                new VehicleTariffRule
                {
                    VehicleType = "Car",
                    GraceMinutes = 15,
                    FlatEntryRate = 40m,
                    Slabs = new List<ParkingHourlySlab> { new ParkingHourlySlab { UpToHours = 2, Rate = 40m }, new ParkingHourlySlab { UpToHours = 4, Rate = 70m }, new ParkingHourlySlab { UpToHours = 8, Rate = 120m } },
                    ExtraHourlyRate = 20m,
                    DailyMaxCap = 250m,
                    OvernightSurcharge = 100m,
                    LostTicketFee = 500m
                },
                new VehicleTariffRule
                {
                    VehicleType = "SUV/Van",
                    GraceMinutes = 15,
                    FlatEntryRate = 60m,
                    Slabs = new List<ParkingHourlySlab> { new ParkingHourlySlab { UpToHours = 2, Rate = 60m }, new ParkingHourlySlab { UpToHours = 4, Rate = 100m }, new ParkingHourlySlab { UpToHours = 8, Rate = 160m } },
                    ExtraHourlyRate = 30m,
                    DailyMaxCap = 350m,
                    OvernightSurcharge = 150m,
                    LostTicketFee = 750m
                },
                new VehicleTariffRule
                {
                    VehicleType = "Heavy/Truck",
                    GraceMinutes = 15,
                    FlatEntryRate = 100m,
                    Slabs = new List<ParkingHourlySlab> { new ParkingHourlySlab { UpToHours = 2, Rate = 100m }, new ParkingHourlySlab { UpToHours = 4, Rate = 180m }, new ParkingHourlySlab { UpToHours = 8, Rate = 300m } },
                    ExtraHourlyRate = 50m,
                    DailyMaxCap = 600m,
                    OvernightSurcharge = 250m,
                    LostTicketFee = 1000m
                }
            };
        }

        /// <summary>
        /// Matching ignores case, so "car" finds the "Car" rule. If two rules share a type, the
        /// first one wins. Returns null when Tariffs is null or nothing matches.
        /// </summary>
        public VehicleTariffRule? GetTariffForVehicle(string vehicleType)
        {
            return Tariffs?.FirstOrDefault(t => string.Equals(t.VehicleType, vehicleType, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsVipPlate(string plate)
        {
            var norm = ParkingFieldMap.NormalizePlate(plate);
            // The `== true` turns a null VipPlates list into false. A plate that normalizes to
            // empty is never VIP, even if an entry also normalizes to empty.
            return !string.IsNullOrEmpty(norm) && VipPlates?.Any(p => ParkingFieldMap.NormalizePlate(p) == norm) == true;
        }

        public BlacklistEntry? FindBlacklisted(string plate)
        {
            var norm = ParkingFieldMap.NormalizePlate(plate);
            if (string.IsNullOrEmpty(norm)) return null;
            // Returns the first matching entry so the caller can show its Reason. Null means the
            // plate is not blacklisted or normalized to empty.
            return BlacklistedPlates?.FirstOrDefault(b => ParkingFieldMap.NormalizePlate(b.PlateNumber) == norm);
        }

        /// <summary>
        /// The argument may be a plate or a pass id. A pass counts when it is active and the check
        /// date falls within ValidFrom..ValidTo inclusive, comparing dates only. For example,
        /// ValidTo of the 31st at 00:00 still covers the 31st at 23:59. A pass id match compares
        /// trimmed text without regard to case, and is only tried when the argument also normalizes
        /// to a non-empty plate.
        /// </summary>
        public bool HasActivePass(string plateOrPassId, DateTime atTime)
        {
            var norm = ParkingFieldMap.NormalizePlate(plateOrPassId);
            if (string.IsNullOrEmpty(norm) || MonthlyPasses == null) return false;
            return MonthlyPasses.Any(p => p.IsActive && atTime.Date >= p.ValidFrom.Date && atTime.Date <= p.ValidTo.Date &&
                                          (ParkingFieldMap.NormalizePlate(p.PlateNumber) == norm || string.Equals(p.PassId?.Trim(), plateOrPassId?.Trim(), StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>
    /// One monthly pass. HasActivePass compares only the date parts of ValidFrom and ValidTo.
    /// </summary>
    public class MonthlyPassEntry
    {
        public string PassId { get; set; }
        public string PlateNumber { get; set; }
        public string VehicleType { get; set; }
        public string HolderName { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public bool IsActive { get; set; } = true;
    }

    public class BlacklistEntry
    {
        public string PlateNumber { get; set; }
        public string Reason { get; set; }
    }
}
