/*
 * Tests the slot rule text, "VehicleType|Capacity=N", which ParseRule reads and FormatRule writes.
 * Reading and writing must agree so that a saved slot keeps its type and capacity when loaded.
 */
using ParkingPlugin.View;
using Xunit;

namespace ParkingPlugin.Tests
{
    public class SlotRowTests
    {
        /// <summary>
        /// Spaces around the separator are trimmed. A missing, non-numeric or zero capacity becomes
        /// 1, and blank text gives an empty type.
        /// </summary>
        [Theory]
        [InlineData("Car | Capacity=3", "Car", 3)]
        [InlineData("SUV/Van", "SUV/Van", 1)]
        [InlineData("Car|Capacity=x", "Car", 1)]
        [InlineData("Car|Capacity=0", "Car", 1)]
        [InlineData("  ", "", 1)]
        public void SlotRuleGivesVehicleTypeAndCapacity(string rule, string vehicleType, int capacity)
        {
            SlotRow.ParseRule(rule, out string parsedType, out int parsedCapacity);

            Assert.Equal(vehicleType, parsedType);
            Assert.Equal(capacity, parsedCapacity);
        }

        /// <summary>
        /// FormatRule trims the type and raises a capacity below 1 to 1, but a null type gives an
        /// empty string.
        /// </summary>
        [Theory]
        [InlineData(" Car ", 3, "Car|Capacity=3")]
        [InlineData("Car", 0, "Car|Capacity=1")]
        [InlineData(null, 0, "")]
        public void SlotRuleIsWrittenBackInTheFormItIsRead(string? vehicleType, int capacity, string expected)
        {
            Assert.Equal(expected, SlotRow.FormatRule(vehicleType, capacity));
        }

        [Fact]
        public void SlotWithoutAVehicleTypeKeepsItsCapacityWhenSavedAndLoaded()
        {
            // An empty type with capacity 2 is still written with its capacity, so reading it back
            // gives 2 rather than the default 1.
            SlotRow.ParseRule(SlotRow.FormatRule("", 2), out string parsedType, out int parsedCapacity);

            Assert.Equal("", parsedType);
            Assert.Equal(2, parsedCapacity);
        }
    }
}
