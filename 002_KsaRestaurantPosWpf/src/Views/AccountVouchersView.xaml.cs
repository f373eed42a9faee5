/*
 * User control whose layout and content come entirely from its XAML markup.
 */
using System.Windows.Controls;

namespace KsaRestaurantPos.Wpf.Views;

public partial class AccountVouchersView : UserControl
{
    public AccountVouchersView()
    {
        InitializeComponent();
    }
}
