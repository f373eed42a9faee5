/*
 * Code-behind for the till screen; it loads its markup and opens the control's context menu from a
 * button.
 */
using System.Windows;
using System.Windows.Controls;

namespace KsaRestaurantPos.Wpf.Views;

public partial class PosView : UserControl
{
    public PosView() => InitializeComponent();

    /// <summary>
    /// Anchors the control's own context menu to the clicked element and opens it, doing nothing if
    /// no menu is set.
    /// </summary>
    private void OpenContextMenu_Click(object sender, RoutedEventArgs e)
    {
        if (ContextMenu != null)
        {
            ContextMenu.PlacementTarget = sender as UIElement;
            ContextMenu.IsOpen = true;
        }
    }
}
