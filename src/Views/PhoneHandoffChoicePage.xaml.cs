using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SalonCheckin.Services;
using SalonCheckin.ViewModels;

namespace SalonCheckin.Views;

/// <summary>
/// מסך בחירה: המשך בטלפון או המשך בקופה.
/// </summary>
public partial class PhoneHandoffChoicePage : UserControl
{
    public PhoneHandoffChoicePage()
    {
        // InitializeComponent loads the XAML markup; named elements and bindings do not exist
        // before this call.
        InitializeComponent();
    }
}
