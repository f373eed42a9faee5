/*
 * Code-behind for the print section designer; it only loads its markup.
 */
using System.Windows.Controls;

namespace KsaRestaurantPos.Wpf.Views;

public partial class SectionDesignerView : UserControl
{
    public SectionDesignerView() => InitializeComponent();
}
