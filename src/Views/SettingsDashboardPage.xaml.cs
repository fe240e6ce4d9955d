/*
 * Code-behind for a user control that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace SalonCheckin.Views
{
    public partial class SettingsDashboardPage : UserControl
    {
        public SettingsDashboardPage()
        {
            InitializeComponent();
        }
    }
}
