using System.Windows;
using System.Windows.Controls;
using SalonCheckin.ViewModels;

namespace SalonCheckin.Views;

/// <summary>
/// הסכמה להצהרת פרטיות אחרי עדכון (גרסה).
/// </summary>
public partial class PolicyConsentPage : UserControl
{
    public PolicyConsentPage()
    {
        // InitializeComponent builds the markup, so it must run before any element is used.
        InitializeComponent();
    }
}
