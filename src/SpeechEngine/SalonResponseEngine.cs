/*
 * Builds short English or Spanish answers to the intents SalonIntentRouter produces, looking
 * services up in ServiceRepository's shared instance by the keys Classify extracted. Each answer
 * method returns an empty string when the lookup fails or there is nothing worth saying, so
 * callers can fall back. The exact code "es" selects Spanish and any other code gets English.
 */
using System.Globalization;
using SalonCheckin.SpeechEngine.Data;

namespace SalonCheckin.SpeechEngine;

/// <summary>
/// Spoken answers for mid-flow questions, built from the salon catalog in
/// <see cref="ServiceRepository"/>. An empty answer means "not handled".
/// </summary>
public sealed class SalonResponseEngine
{
    /// <summary>
    /// One shared instance holding no state of its own.
    /// </summary>
    public static SalonResponseEngine Instance { get; } = new();

    private SalonResponseEngine()
    {
    }

    /// <summary>Points the catalog at the given services; without them it starts from the app's own on first use.</summary>
    public void EnsureLoaded(IServiceProvider? services = null)
    {
        // A null provider leaves the repository as it is.
        if (services is not null)
        {
            ServiceRepository.Instance.Start(services);
        }
    }

    public string FallbackDefault(string lang) =>
        lang == "es"
            ? "Perdón, no le entendí. Dígalo otra vez, o use la pantalla."
            : "Sorry, I didn't catch that. Say it once more, or use the screen.";

    public string AnswerIncludes(SalonIntent intent)
    {
        var repo = ServiceRepository.Instance;
        var service = repo.GetServiceByName(intent.ServiceKey);
        if (service is null)
        {
            return string.Empty;
        }

        var name = repo.DisplayName(service, intent.Language);
        var includes = repo.IncludesText(service, intent.Language);
        // When the includes text is just the service name there is nothing to tell, so the
        // question counts as not handled.
        if (string.Equals(includes, service.Name, StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return intent.Language == "es" ? $"{name} incluye: {includes}." : $"{name} includes {includes}.";
    }

    public string AnswerPrice(SalonIntent intent)
    {
        var repo = ServiceRepository.Instance;
        var service = repo.GetServiceByName(intent.ServiceKey);
        // A category named without a service is answered with that category's price range.
        var category = string.Equals(service?.Name, intent.ServiceKey, StringComparison.OrdinalIgnoreCase) ? null
            : repo.GetAllServices().FirstOrDefault(s => string.Equals(s.CategoryName, intent.CategoryKey, StringComparison.OrdinalIgnoreCase))?.CategoryName;
        // Classify gives both keys the same words, so a category is chosen only when they do not
        // exactly name a service but equal some service's category name. A range of 25 to 45 reads
        // "Nails is $25 to $45.", and equal ends give one price. Without a range it falls through
        // to the service answer.
        if (category is not null && repo.GetCategoryPriceRange(category) is { } range)
        {
            var es = intent.Language == "es";
            var prices = range.Min == range.Max ? Money(range.Min)
                : es ? $"de {Money(range.Min)} a {Money(range.Max)}" : $"{Money(range.Min)} to {Money(range.Max)}";
            return es ? $"{category} cuesta {prices}." : $"{category} is {prices}.";
        }

        // An unknown key with no category answer yields the empty "not handled" result.
        if (service is null)
        {
            return string.Empty;
        }

        var name = repo.DisplayName(service, intent.Language);
        return intent.Language == "es"
            ? $"{name} cuesta {Money(service.Price)}."
            : $"{name} is {Money(service.Price)}.";
    }

    public string AnswerTypes(SalonIntent intent)
    {
        var types = ServiceRepository.Instance.GetServiceTypes(intent.CategoryKey);
        // No types for the key means no answer.
        if (types.Count == 0)
        {
            return string.Empty;
        }

        var list = string.Join(", ", types);
        return intent.Language == "es" ? $"Tenemos {list}." : $"We offer {list}.";
    }

    /// <summary>The last kiosk line, else the on-screen status, else the fallback prompt.</summary>
    public string BuildRepeatBody(string lastSpoken, string status, string lang)
    {
        if (!string.IsNullOrWhiteSpace(lastSpoken))
        {
            return lastSpoken;
        }

        return string.IsNullOrWhiteSpace(status) ? FallbackDefault(lang) : status;
    }

    public string GetIntentAck(SalonIntentKind kind, string lang)
    {
        var es = lang == "es";
        // Kinds with no acknowledgement here, such as Repeat or the service questions, get an
        // empty string.
        return kind switch
        {
            SalonIntentKind.EditName => es ? "Claro. ¿Cuál es su nombre?" : "Sure. What's your name?",
            SalonIntentKind.EditBirthday => es
                ? "Claro. Diga el mes y el día, o elíjalo en la pantalla."
                : "Sure. Say the month and day, or pick it on screen.",
            SalonIntentKind.EditPhone => es ? "Claro. ¿Cuál es su número de teléfono?" : "Sure. What's your phone number?",
            SalonIntentKind.SwitchToPhone => es ? "Claro, usemos su número de teléfono." : "Sure, let's use your phone number.",
            SalonIntentKind.SwitchToName => es ? "Claro, usemos su nombre." : "Sure, let's use your name.",
            SalonIntentKind.SwitchToMobile => es ? "Claro, usemos el código QR de su teléfono." : "Sure, let's use the QR code on your phone.",
            SalonIntentKind.SwitchToQr => es
                ? "Claro. Acerque su teléfono a la cámara y escanearé su código QR."
                : "Sure. Hold your phone up to the camera, and I'll scan your QR code.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Whole amounts drop the cents and others keep two places: 25 gives "$25" and 25.5 gives
    /// "$25.50". The invariant culture keeps the decimal separator a period.
    /// </summary>
    private static string Money(decimal amount) =>
        "$" + amount.ToString(amount % 1 == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);
}
