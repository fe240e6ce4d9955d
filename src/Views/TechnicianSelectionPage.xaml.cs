/*
 * Code-behind for a user control whose constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace SalonCheckin.Views
{
    public partial class TechnicianSelectionPage : UserControl
    {
        public TechnicianSelectionPage()
        {
            InitializeComponent();
        }
    }
}
