/*
 * Holds the kiosk's in-progress check-in: matched customer, chosen service, add-ons and
 * technician, raw phone and name input, route, wait estimate and any decoded QR token. Reset
 * returns every property to its initial value so the next guest starts empty. The add-on totals
 * are recomputed from SelectedUpsells on each read.
 */
namespace SalonCheckin.Models;

public class CheckInSession
{
    public Customer? Customer { get; set; }
    public ServiceItem? SelectedService { get; set; }
    public List<UpsellService> SelectedUpsells { get; set; } = new();
    public Technician? SelectedTechnician { get; set; }
    public Ticket? Ticket { get; set; }
    public string PhoneInput { get; set; } = string.Empty;
    public string NameInput { get; set; } = string.Empty;
    public RouteChoice Route { get; set; } = RouteChoice.None;
    public int EstimatedWaitMinutes { get; set; }
    /// <summary>When set, category/add-ons were pre-selected from a phone QR customer profile.</summary>
    public CheckInQrToken? QrToken { get; set; }
    /// <summary>Phone haptic flow — no kiosk TTS, and no microphone name detection.</summary>
    public bool SkipVoice { get; set; }

    public bool CategoryWelcomeSpoken { get; set; }

    public decimal UpsellTotal => SelectedUpsells.Sum(u => u.Price);
    public int UpsellExtraMinutes => SelectedUpsells.Sum(u => u.ExtraMinutes);

    /// <summary>Category welcome + marquee should run once per category session.</summary>
    public bool TryClaimCategoryWelcome()
    {
        // The first call after a Reset sets the flag and returns true; later calls return false
        // until the next Reset.
        if (CategoryWelcomeSpoken) return false;
        CategoryWelcomeSpoken = true;
        return true;
    }

    public void Reset()
    {
        Customer = null;
        SelectedService = null;
        // A new list is assigned rather than the old one cleared, so any reference to the old list
        // elsewhere keeps its items.
        SelectedUpsells = new List<UpsellService>();
        SelectedTechnician = null;
        Ticket = null;
        PhoneInput = string.Empty;
        NameInput = string.Empty;
        Route = RouteChoice.None;
        EstimatedWaitMinutes = 0;
        QrToken = null;
        SkipVoice = false;
        CategoryWelcomeSpoken = false;
    }
}
