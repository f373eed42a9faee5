/*
 * Code-behind for the expenses screen; it only loads its markup.
 */
using System.Windows.Controls;

namespace KsaRestaurantPos.Wpf.Views;

public partial class ExpensesView : UserControl
{
    public ExpensesView() => InitializeComponent();
}
