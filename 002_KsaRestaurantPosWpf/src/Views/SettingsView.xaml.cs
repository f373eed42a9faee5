/*
 * Code-behind for the settings screen; it only loads its markup.
 */
using System.Windows.Controls;

namespace KsaRestaurantPos.Wpf.Views;

public partial class SettingsView : UserControl
{
    public SettingsView() => InitializeComponent();
}
