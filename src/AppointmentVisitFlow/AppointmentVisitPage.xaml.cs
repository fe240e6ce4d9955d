using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace SalonCheckin.AppointmentVisitFlow;

/// <summary>Interior kiosk screen — appointment found vs ask (Yes/No).</summary>
public partial class AppointmentVisitPage : UserControl
{
    /// <summary>
    /// Layout only; state is held by AppointmentVisitOverride.Page.
    /// </summary>
    public AppointmentVisitPage()
    {
        InitializeComponent();
    }
}
