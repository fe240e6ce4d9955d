/*
 * Checks that tickets from TicketGenerator share one daily sequence and that SalonTicketCode
 * formats and parses both the printed and the barcode forms of a code.
 */
using SalonCheckin.Helpers;
using SalonCheckin.TicketFlow;
using Xunit;

namespace SalonCheckin.Tests;

public class TicketCodeTests
{
    [Fact]
    public void TicketNumbersFollowOneDailySequenceAndGiveTheirBarcode()
    {
        var first = TicketGenerator.Next("Sunny Nails");
        var second = TicketGenerator.Next("Q 7");
        // The middle part of the printed code is the day, used to parse both tickets against the
        // same day.
        var day = first.Split('-')[1];

        Assert.Matches(@"^SU-\d{6}-\d{3}$", first);
        Assert.True(SalonTicketCode.TryParseSequence(first, day, out var a));
        Assert.True(SalonTicketCode.TryParseSequence(second, day, out var b));
        Assert.Equal(a + 1, b);
        // The prefix comes from the salon name: "Sunny Nails" gives SU, while "Q 7" gives QX.
        Assert.StartsWith("QX-", second);
        Assert.Equal(first.Replace("-", ""), TicketGenerator.ToBarcode(first));
    }

    [Fact]
    public void PrintedAndBarcodeFormsParseBackToTheSequence()
    {
        // Printed form is prefix-day-sequence with three digits; the barcode form drops the dashes
        // and pads the sequence to four.
        Assert.Equal("SU-260429-001", SalonTicketCode.FormatPrinted("Sunny Nails", "260429", 1));
        Assert.Equal("SU2604290001", SalonTicketCode.FormatBarcode("Sunny Nails", "260429", 1));
        Assert.Equal("MB-260429-012", SalonTicketCode.FormatPrinted("", "260429", 12));
        // The dash-free printed form with a three-digit sequence parses as well as the four-digit
        // barcode.
        foreach (var code in new[] { "SU-260429-001", "SU2604290001", "SU260429001" })
        {
            Assert.True(SalonTicketCode.TryParseSequence(code, "260429", out var seq), code);
            Assert.Equal(1, seq);
        }
        // A code from another day is refused even with a valid sequence.
        Assert.False(SalonTicketCode.TryParseSequence("SU-260430-001", "260429", out _));
    }
}
