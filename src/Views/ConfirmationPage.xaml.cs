/*
 * Code-behind whose constructor loads this control's XAML-defined layout through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace SalonCheckin.Views;

public partial class ConfirmationPage : UserControl
{
    public ConfirmationPage()
    {
        InitializeComponent();
    }
}
