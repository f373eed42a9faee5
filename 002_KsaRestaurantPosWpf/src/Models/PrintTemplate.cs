/*
 * Describes a printable layout as data. A SectionPrintTemplate names a voucher type and a paper
 * width and owns an ordered collection of PrintSectionElement items. Each element carries its own
 * section, position, size, font and alignment. Every property raises change notices through
 * ObservableObject, so a bound view updates as elements are moved or edited.
 */
using System;
using KsaRestaurantPos.Wpf.Common;

namespace KsaRestaurantPos.Wpf.Models
{
    public class PrintSectionElement : ObservableObject
    {
        private string _id = "";
        private string _section = "IH";
        private string _type = "field";
        private string _fieldKey = "";
        private string _text = "";
        /// <summary>
        /// A new element starts at 10,10 with a size of 260 by 20.
        /// </summary>
        private double _left = 10.0;
        private double _top = 10.0;
        private double _width = 260.0;
        private double _height = 20.0;
        private string _font = "Segoe UI";
        private double _fontSize = 11.0;
        private bool _bold;
        private string _align = "Left";

        public string Id { get => _id; set => SetProperty(ref _id, value); }
        public string Section { get => _section; set => SetProperty(ref _section, value); }
        public string Type { get => _type; set => SetProperty(ref _type, value); }
        public string FieldKey { get => _fieldKey; set => SetProperty(ref _fieldKey, value); }
        public string Text { get => _text; set => SetProperty(ref _text, value); }
        public double Left { get => _left; set => SetProperty(ref _left, value); }
        public double Top { get => _top; set => SetProperty(ref _top, value); }
        public double Width { get => _width; set => SetProperty(ref _width, value); }
        public double Height { get => _height; set => SetProperty(ref _height, value); }
        public string Font { get => _font; set => SetProperty(ref _font, value); }
        public double FontSize { get => _fontSize; set => SetProperty(ref _fontSize, value); }
        public bool Bold { get => _bold; set => SetProperty(ref _bold, value); }
        public string Align { get => _align; set => SetProperty(ref _align, value); }
    }

    public class SectionPrintTemplate : ObservableObject
    {
        private string _id = "";
        private string _name = "";
        /// <summary>
        /// A voucher type code, "SAL" by default, written in the same short-code style as
        /// AccountingVoucher's VoucherType.
        /// </summary>
        private string _vType = "SAL";
        /// <summary>
        /// Paper width in millimetres, 80 by default.
        /// </summary>
        private double _paperWidthMm = 80;

        public string Id { get => _id; set => SetProperty(ref _id, value); }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string VType { get => _vType; set => SetProperty(ref _vType, value); }
        public double PaperWidthMm { get => _paperWidthMm; set => SetProperty(ref _paperWidthMm, value); }

        /// <summary>
        /// Get-only, so the collection instance never changes and bindings to it stay valid.
        /// Elements are added or removed in place.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<PrintSectionElement> Elements { get; } = new();
    }
}
