/*
 * Display row for a parking slot node. Its Rule text packs vehicle type and capacity as
 * "VehicleType|Capacity=N", which ParseRule and FormatRule convert in each direction.
 */
using System;

namespace ParkingPlugin.View
{
    public class SlotRow
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string NodeType { get; set; }
        public string Rule { get; set; }
        public string VehicleType { get; set; }
        public int Capacity { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// "Car|Capacity=4" gives Car and 4. Capacity stays 1 when the part is missing, not a
        /// number, or not positive, so "Car|Capacity=0" gives Car and 1. A blank rule gives an
        /// empty type and 1.
        /// </summary>
        public static void ParseRule(string rawRule, out string vehicleType, out int capacity)
        {
            vehicleType = string.Empty;
            capacity = 1;
            if (string.IsNullOrWhiteSpace(rawRule)) return;

            string[] parts = rawRule.Split('|');
            vehicleType = parts[0].Trim();
            foreach (string part in System.Linq.Enumerable.Skip(parts, 1))
            {
                string trimmed = part.Trim();
                if (trimmed.StartsWith("Capacity=", StringComparison.OrdinalIgnoreCase))
                {
                    if (int.TryParse(trimmed.Substring("Capacity=".Length), out int parsedCap) && parsedCap > 0)
                    {
                        capacity = parsedCap;
                    }
                }
            }
        }

        /// <summary>
        /// A missing or non-positive capacity is written as 1: ("Car", 0) gives "Car|Capacity=1".
        /// Only a blank type with capacity of at most 0 gives an empty string, while ("", 3) gives
        /// "|Capacity=3".
        /// </summary>
        public static string FormatRule(string vehicleType, int capacity)
        {
            string vt = (vehicleType ?? string.Empty).Trim();
            int cap = capacity > 0 ? capacity : 1;
            if (string.IsNullOrEmpty(vt) && capacity <= 0) return string.Empty;
            return $"{vt}|Capacity={cap}";
        }
    }
}
