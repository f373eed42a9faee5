/*
 * Code-behind for the purchase invoice screen; it only loads its markup.
 */
using System.Windows.Controls;

namespace KsaRestaurantPos.Wpf.Views;

public partial class PurchaseVoucherView : UserControl
{
    public PurchaseVoucherView() => InitializeComponent();
}
