// The speech sources linked here name these namespaces in usings; their WPF types stay out of the tests.
namespace SalonCheckin.ViewModels { }
namespace SalonCheckin.PhoneDetection { }

namespace SalonCheckin
{
    /// <summary>Stands in for the WPF application class: the catalog reads its services from here when not started.</summary>
    internal static class App
    {
        public static IServiceProvider? Services { get; set; }
    }
}
