/*
 * Code-behind for the day report screen; it only loads its markup.
 */
using System.Windows.Controls;

namespace KsaRestaurantPos.Wpf.Views;

public partial class DayReportView : UserControl
{
    public DayReportView() => InitializeComponent();
}
