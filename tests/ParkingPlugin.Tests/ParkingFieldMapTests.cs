/*
 * Tests the text forms used for parking records: minute-precision timestamps, ticket numbers built
 * from date, branch and sequence, and plate normalisation.
 */
using System;
using ParkingPlugin.Data;
using Xunit;

namespace ParkingPlugin.Tests
{
    public class ParkingFieldMapTests
    {
        [Fact]
        public void TimestampRoundTripDropsSeconds()
        {
            string text = ParkingFieldMap.FormatTimestamp(new DateTime(2026, 3, 2, 9, 5, 42));

            // The 12-digit form is year, month, day, hour and minute, so the 42 seconds are lost
            // and parsing gives 09:05:00.
            Assert.Equal("202603020905", text);
            Assert.True(ParkingFieldMap.TryParseTimestamp(text, out var parsed));
            Assert.Equal(new DateTime(2026, 3, 2, 9, 5, 0), parsed);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("20260302090542")]
        public void OtherTimestampFormatsDoNotParse(string? text)
        {
            // Only the exact 12-digit form parses; null and the 14-digit form with seconds both
            // fail.
            Assert.False(ParkingFieldMap.TryParseTimestamp(text, out _));
        }

        [Fact]
        public void TicketNumberCarriesDateBranchAndSequence()
        {
            // The time of day is ignored; branch 7 becomes B7 and sequence 12 is zero-padded to
            // four digits.
            Assert.Equal("PKT-20260302-B7-0012", ParkingFieldMap.FormatTicketNumber(new DateTime(2026, 3, 2, 23, 59, 0), 7, 12));
        }

        [Theory]
        [InlineData(" ab 12-cd ", "AB12CD")]
        [InlineData(null, "")]
        public void PlateIsNormalised(string? plate, string expected)
        {
            // Spaces and hyphens are removed and letters upper-cased; null becomes an empty
            // string.
            Assert.Equal(expected, ParkingFieldMap.NormalizePlate(plate));
        }
    }
}
