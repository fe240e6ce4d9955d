/*
 * Holds the salon's service policy as two compile-time string constants: a two-sentence summary
 * and a longer text made of headed sections.
 */
namespace SalonCheckin.Models.Settings;

/// <summary>
/// Nail salon service policy text.
/// </summary>
public static class NailSalonPolicy
{
    /// <summary>
    /// Restates the full text's rules in short form, including the 3-day fix window and the
    /// guardian rule, so a change to either rule must be made in both constants because nothing
    /// links them. Being const, the value is copied into any referencing assembly when it is
    /// compiled.
    /// </summary>
    public const string Summary =
        "We may refuse service. A finished service is not refunded. We will fix that service within 3 days. " +
        "Children must stay with a parent or guardian.";

    /// <summary>
    /// Each section is a heading line, one \r\n, then its paragraph; sections are separated by
    /// \r\n\r\n, and the last section ends with no trailing break. The concatenated literals fold
    /// into one constant at compile time.
    /// </summary>
    public const string FullText =
        "Right to refuse service\r\n" +
        "We may refuse or stop a service when it is not safe, when a nail or skin condition needs a doctor, " +
        "when a guest is late and we cannot finish in the time we have, or when behavior makes the salon uncomfortable for guests or staff.\r\n\r\n" +
        "No refund after the service is complete\r\n" +
        "Payment is due when the service is finished. We do not give refunds after a service is complete. " +
        "If something is not right, ask us to fix it instead.\r\n\r\n" +
        "Fix within 3 days\r\n" +
        "Come back within 3 days and we will fix the same service if it chips, lifts, or does not match the shape or color you approved before we finished. " +
        "The fix does not cover a new design, a longer length, nail growth, or damage from picking, water, or removing the set at home. " +
        "A change of mind after you approved the finished look is a new service.\r\n\r\n" +
        "Children\r\n" +
        "Children under 13 must be with a parent or guardian who stays in the salon. We may refuse a child who cannot sit safely for the service. " +
        "A parent approves the service and the price before we start.\r\n\r\n" +
        "Before we start\r\n" +
        "Tell us about allergies, cuts, fungus, or sensitive skin. We will tell you the price, including extra length, repair, or nail art, before we begin. " +
        "The color and shape are confirmed with you before we finish.\r\n\r\n" +
        "Your visit\r\n" +
        "Posted prices are for today's service. Please keep your appointment time. A late arrival may be shortened or asked to rebook. " +
        "Please watch personal belongings. Gratuity is not included.";
}
