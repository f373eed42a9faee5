/*
 * Code-behind for the kitchen display screen; it only loads its markup.
 */
using System.Windows.Controls;

namespace KsaRestaurantPos.Wpf.Views;

public partial class KitchenKdsView : UserControl
{
    public KitchenKdsView() => InitializeComponent();
}
