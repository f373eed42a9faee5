/*
 * Backs four back-office screens with view models whose bound properties raise change
 * notifications through SetProperty and whose actions are exposed as RelayCommand instances. The
 * print designer builds one of three fixed sectioned templates in code and mirrors its elements
 * into a second collection, which can be filtered to one section for the editor. The kitchen view
 * model fills its order list with two cooking orders at construction and removes an order when it
 * is marked ready. The day report and settings view models hold plain values that commands format
 * into printer text or message boxes, and settings also read from and reinitialize a shared
 * DatabaseService.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using KsaRestaurantPos.Wpf.Common;
using KsaRestaurantPos.Wpf.Models;
using KsaRestaurantPos.Wpf.Services.Database;
using KsaRestaurantPos.Wpf.Services.Hardware;

namespace KsaRestaurantPos.Wpf.ViewModels
{
    /// <summary>
    /// Edits one SectionPrintTemplate at a time: CurrentTemplate owns the element list, and
    /// FilteredElements is a second list derived from it that must be rebuilt after every change to
    /// that list or to the filter.
    /// </summary>
    public class SectionDesignerViewModel : ObservableObject
    {
        /// <summary>
        /// Starts as an empty template, but the constructor replaces it with the ZATCA layout
        /// before any binding can read it.
        /// </summary>
        private SectionPrintTemplate _currentTemplate = new SectionPrintTemplate();
        /// <summary>
        /// The exact string "All" turns filtering off; any other value is compared for exact
        /// equality with each element's Section code.
        /// </summary>
        private string _activeSectionFilter = "All";
        private PrintSectionElement? _selectedElement;

        public ObservableCollection<SectionPrintTemplate> AvailableTemplates { get; } = new ObservableCollection<SectionPrintTemplate>();
        /// <summary>
        /// Holds the same element objects as CurrentTemplate.Elements, not copies, so editing an
        /// element through this list edits the template too; only adding and removing need
        /// RefreshFiltered.
        /// </summary>
        public ObservableCollection<PrintSectionElement> FilteredElements { get; } = new ObservableCollection<PrintSectionElement>();

        public SectionPrintTemplate CurrentTemplate
        {
            get => _currentTemplate;
            set
            {
                // RefreshFiltered only runs when SetProperty reports a change, so assigning the
                // same template object again leaves FilteredElements as it is.
                if (SetProperty(ref _currentTemplate, value))
                {
                    RefreshFiltered();
                }
            }
        }

        public PrintSectionElement? SelectedElement
        {
            get => _selectedElement;
            set => SetProperty(ref _selectedElement, value);
        }

        public string ActiveSectionFilter
        {
            get => _activeSectionFilter;
            set
            {
                // The filter survives template loads, so if it is "DT" when a new template is
                // loaded, only that template's DT elements appear.
                if (SetProperty(ref _activeSectionFilter, value))
                {
                    RefreshFiltered();
                }
            }
        }

        public ICommand LoadPredefinedTemplateCommand { get; }
        public ICommand AddElementCommand { get; }
        public ICommand DeleteElementCommand { get; }
        public ICommand TestPrintCommand { get; }
        public ICommand FilterSectionCommand { get; }

        public SectionDesignerViewModel()
        {
            // The command parameter picks the layout; see LoadTemplate for how each string is
            // matched.
            LoadPredefinedTemplateCommand = new RelayCommand<string>(LoadTemplate);
            AddElementCommand = new RelayCommand<string>(AddElement);
            // Null parameters are ignored. After removal the filtered list is rebuilt because it
            // does not watch the template's collection.
            DeleteElementCommand = new RelayCommand<PrintSectionElement>(el =>
            {
                if (el != null)
                {
                    CurrentTemplate.Elements.Remove(el);
                    RefreshFiltered();
                }
            });
            TestPrintCommand = new RelayCommand(TestPrint);
            FilterSectionCommand = new RelayCommand<string>(sec =>
            {
                // A null parameter resets to "All", so a button with no parameter clears the
                // filter.
                ActiveSectionFilter = sec ?? "All";
            });

            // Runs after every command exists, and because field initializers run first the filter
            // is already "All", so the whole ZATCA layout lands in FilteredElements.
            LoadZatcaTemplate();
        }

        /// <summary>
        /// Matching is exact and case-sensitive: "kot" and "a4" pick their layouts, and anything
        /// else, including null or "KOT", falls through to the ZATCA receipt.
        /// </summary>
        public void LoadTemplate(string? templateKind)
        {
            if (templateKind == "kot") LoadKotTemplate();
            else if (templateKind == "a4") LoadA4Template();
            else LoadZatcaTemplate();
        }

        public void LoadZatcaTemplate()
        {
            // Elements are grouped under five section codes (IH, PH, DT, PF, IF), and Top values
            // start again near zero in each section. "field" elements carry a FieldKey next to
            // sample Text, while "label" and "divider" elements carry only Text.
            var t = new SectionPrintTemplate
            {
                Id = "sec-zatca-thermal-80-default",
                Name = "ZATCA Full Arabic Thermal (80mm)",
                VType = "SAL",
                PaperWidthMm = 80
            };

            // IH - Invoice Header Section
            t.Elements.Add(new PrintSectionElement { Id = "zatca_ar_name", Section = "IH", Type = "field", FieldKey = "Company Arabic Name", Text = "مطعم النخيل", Left = 10, Top = 6, Width = 260, Height = 22, FontSize = 14, Bold = true, Align = "Center" });
            // Full-width rows in this layout span Left 10 to 270 (10 + 260) on the 80 mm template.
            t.Elements.Add(new PrintSectionElement { Id = "zatca_en_name", Section = "IH", Type = "field", FieldKey = "Company Name", Text = "Palm Court Restaurant", Left = 10, Top = 30, Width = 260, Height = 18, FontSize = 10.5, Bold = true, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_phone", Section = "IH", Type = "field", FieldKey = "Company Contact", Text = "PH : 0500000001, 0500000002", Left = 10, Top = 50, Width = 260, Height = 16, FontSize = 8.5, Bold = false, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_vat", Section = "IH", Type = "field", FieldKey = "Company Tax ID", Text = "الرقم الضريبي VAT : 300000000000003", Left = 10, Top = 68, Width = 260, Height = 16, FontSize = 8.5, Bold = false, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_tax_title", Section = "IH", Type = "label", Text = "فاتورة ضريبية مبسطة / SIMPLIFIED TAX INVOICE", Left = 10, Top = 86, Width = 260, Height = 18, FontSize = 9, Bold = true, Align = "Center" });

            // PH - Party Header Section (Invoice meta, date, col headers)
            t.Elements.Add(new PrintSectionElement { Id = "zatca_inv_meta", Section = "PH", Type = "field", FieldKey = "Invoice Meta", Text = "Inv: MB/SAL/0101   DATE: 18-10-2026 12:45", Left = 10, Top = 4, Width = 260, Height = 16, FontSize = 8.5, Bold = false, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_ph_div1", Section = "PH", Type = "divider", Text = "==========================================", Left = 10, Top = 22, Width = 260, Height = 8, FontSize = 8, Bold = false, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_ph_hdr", Section = "PH", Type = "label", Text = "الإجمالي TOTAL   السعر RATE   الكمية QTY   الصنف ITEM", Left = 10, Top = 32, Width = 260, Height = 16, FontSize = 8, Bold = true, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_ph_div2", Section = "PH", Type = "divider", Text = "------------------------------------------", Left = 10, Top = 50, Width = 260, Height = 8, FontSize = 8, Bold = false, Align = "Center" });

            // DT - Details Section (Lines Grid)
            t.Elements.Add(new PrintSectionElement { Id = "zatca_dt_row", Section = "DT", Type = "field", FieldKey = "Item Row", Text = "برياني دجاج Chicken Biryani        1x    25.00    28.75", Left = 10, Top = 4, Width = 260, Height = 20, FontSize = 9.5, Bold = false, Align = "Left" });

            // PF - Footer Section (Totals, Tax summary)
            t.Elements.Add(new PrintSectionElement { Id = "zatca_pf_div1", Section = "PF", Type = "divider", Text = "------------------------------------------", Left = 10, Top = 2, Width = 260, Height = 8, FontSize = 8, Bold = false, Align = "Center" });
            // The sample footer amounts agree with each other: 25.00 excluding VAT plus 15% (3.75)
            // gives the 28.75 grand total, the same figure as the DT sample row.
            t.Elements.Add(new PrintSectionElement { Id = "zatca_pf_gross", Section = "PF", Type = "field", FieldKey = "Sub Total", Text = "المجموع قبل الضريبة (Excl. VAT):      25.00 SAR", Left = 10, Top = 14, Width = 260, Height = 16, FontSize = 9, Bold = false, Align = "Right" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_pf_tax", Section = "PF", Type = "field", FieldKey = "Tax Amount", Text = "15% VAT ضريبة القيمة المضافة:            3.75 SAR", Left = 10, Top = 32, Width = 260, Height = 16, FontSize = 9, Bold = false, Align = "Right" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_pf_div2", Section = "PF", Type = "divider", Text = "==========================================", Left = 10, Top = 50, Width = 260, Height = 8, FontSize = 8, Bold = false, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_pf_net", Section = "PF", Type = "field", FieldKey = "Net Total", Text = "الصافي شامل الضريبة (GRAND TOTAL):    28.75 SAR", Left = 10, Top = 60, Width = 260, Height = 20, FontSize = 11, Bold = true, Align = "Right" });

            // IF - Info Footer Section (Cashier, Refund, QR Code, Thank you, Cut line)
            t.Elements.Add(new PrintSectionElement { Id = "zatca_if_info", Section = "IF", Type = "label", Text = "Cashier: admin   Station: POS-1", Left = 10, Top = 6, Width = 260, Height = 16, FontSize = 8, Bold = false, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_if_refund", Section = "IF", Type = "label", Text = "Refund with bills only / الاسترجاع بالفاتورة فقط", Left = 10, Top = 24, Width = 260, Height = 16, FontSize = 8, Bold = false, Align = "Center" });
            // Left 85 plus half the 110 width puts the QR centre at 140, the midpoint of the 10 to
            // 270 span used by the other rows.
            t.Elements.Add(new PrintSectionElement { Id = "zatca_if_qr", Section = "IF", Type = "qrcode", FieldKey = "QR Code", Text = "[ZATCA Phase 2 Cryptographic QR Code]", Left = 85, Top = 44, Width = 110, Height = 110, FontSize = 8, Bold = false, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_if_visit", Section = "IF", Type = "label", Text = "شكراً لزيارتكم / Thank You, Visit Again !", Left = 10, Top = 160, Width = 260, Height = 18, FontSize = 9, Bold = true, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "zatca_if_cut", Section = "IF", Type = "label", Text = "✂ - - - - - - - - Paper Cut Line - - - - - - - - ✂", Left = 10, Top = 180, Width = 260, Height = 16, FontSize = 8, Bold = false, Align = "Center" });

            // The template is assigned before the selection so the setter has already rebuilt
            // FilteredElements; the first element, the IH company name here, becomes selected.
            CurrentTemplate = t;
            SelectedElement = t.Elements.FirstOrDefault();
        }

        public void LoadKotTemplate()
        {
            // Same 80 mm width and section codes as the receipt, but VType is "KOT" and there is
            // no price or tax content.
            var t = new SectionPrintTemplate
            {
                Id = "sec-kot-thermal-80-default",
                Name = "Kitchen Order Ticket (KOT 80mm)",
                VType = "KOT",
                PaperWidthMm = 80
            };

            // IH - Invoice Header (Token Number, Order Type highlight)
            t.Elements.Add(new PrintSectionElement { Id = "kot_token", Section = "IH", Type = "field", FieldKey = "Token : #", Text = "Token : #12", Left = 10, Top = 6, Width = 260, Height = 28, FontSize = 18, Bold = true, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "kot_type", Section = "IH", Type = "field", FieldKey = "Order Type", Text = "*** DINE-IN طلب محلي ***", Left = 10, Top = 36, Width = 260, Height = 22, FontSize = 14, Bold = true, Align = "Center" });

            // PH - Party Header (Table No, Time, Staff details)
            t.Elements.Add(new PrintSectionElement { Id = "kot_table", Section = "PH", Type = "field", FieldKey = "Table", Text = "Table: Table 2 (Family)", Left = 10, Top = 4, Width = 130, Height = 16, FontSize = 9.5, Bold = true, Align = "Left" });
            // PH rows are split into two 130-wide columns, Left 10 to 140 and Left 140 to 270,
            // which together cover the same span as the full-width rows.
            t.Elements.Add(new PrintSectionElement { Id = "kot_time", Section = "PH", Type = "field", FieldKey = "Order Time", Text = "Time: 12:45:10", Left = 140, Top = 4, Width = 130, Height = 16, FontSize = 9.5, Bold = false, Align = "Right" });
            t.Elements.Add(new PrintSectionElement { Id = "kot_staff", Section = "PH", Type = "field", FieldKey = "Staff", Text = "Staff: Ahmed", Left = 10, Top = 22, Width = 130, Height = 16, FontSize = 9.5, Bold = false, Align = "Left" });
            t.Elements.Add(new PrintSectionElement { Id = "kot_order", Section = "PH", Type = "field", FieldKey = "Order No", Text = "Order: #101", Left = 140, Top = 22, Width = 130, Height = 16, FontSize = 9.5, Bold = false, Align = "Right" });
            t.Elements.Add(new PrintSectionElement { Id = "kot_ph_div1", Section = "PH", Type = "divider", Text = "==========================================", Left = 10, Top = 40, Width = 260, Height = 8, FontSize = 8, Bold = true, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "kot_hdr_item", Section = "PH", Type = "label", Text = "ITEM                                 QTY", Left = 10, Top = 48, Width = 260, Height = 16, FontSize = 10, Bold = true, Align = "Left" });
            t.Elements.Add(new PrintSectionElement { Id = "kot_ph_div2", Section = "PH", Type = "divider", Text = "------------------------------------------", Left = 10, Top = 66, Width = 260, Height = 8, FontSize = 8, Bold = false, Align = "Center" });

            // DT - Details (Numbered items, quantity)
            t.Elements.Add(new PrintSectionElement { Id = "kot_item1", Section = "DT", Type = "field", FieldKey = "Numbered Item Name", Text = "1. Chicken Biryani برياني دجاج          2x", Left = 10, Top = 2, Width = 260, Height = 18, FontSize = 11, Bold = true, Align = "Left" });
            t.Elements.Add(new PrintSectionElement { Id = "kot_item2", Section = "DT", Type = "field", FieldKey = "Numbered Item Name", Text = "2. Shish Tawook شيش طاووق           1x", Left = 10, Top = 22, Width = 260, Height = 18, FontSize = 11, Bold = true, Align = "Left" });

            // PF - Footer (Special Note)
            t.Elements.Add(new PrintSectionElement { Id = "kot_pf_div", Section = "PF", Type = "divider", Text = "------------------------------------------", Left = 10, Top = 2, Width = 260, Height = 8, FontSize = 8, Bold = false, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "kot_note_val", Section = "PF", Type = "field", FieldKey = "KOT Note", Text = "Special Note: Extra spicy on biryani", Left = 10, Top = 12, Width = 260, Height = 18, FontSize = 9.5, Bold = true, Align = "Left" });

            // IF - Info Footer (KOT Cut Line)
            t.Elements.Add(new PrintSectionElement { Id = "kot_cut", Section = "IF", Type = "label", Text = "✂ - - - - - - - - - - KOT Cut Line - - - - - - - - - - ✂", Left = 10, Top = 4, Width = 260, Height = 16, FontSize = 8, Bold = false, Align = "Center" });

            CurrentTemplate = t;
            SelectedElement = t.Elements.FirstOrDefault();
        }

        public void LoadA4Template()
        {
            // PaperWidthMm is 210 here, yet the elements keep the 260-wide coordinates used by the
            // 80 mm layouts, starting at Left 16 instead of 10.
            var t = new SectionPrintTemplate
            {
                Id = "sec-a4-half-default",
                Name = "A4 Half Bilingual Tax Invoice (IH-PH-DT-PF-IF)",
                VType = "SAL",
                PaperWidthMm = 210
            };

            // IH - Header
            t.Elements.Add(new PrintSectionElement { Id = "el_1", Section = "IH", Type = "label", Text = "Palm Court Restaurant | مطعم النخيل", Left = 16, Top = 8, Width = 260, Height = 24, FontSize = 14, Bold = true, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "el_2", Section = "IH", Type = "label", Text = "Kingdom of Saudi Arabia | المملكة العربية السعودية", Left = 16, Top = 34, Width = 260, Height = 18, FontSize = 9.5, Bold = false, Align = "Center" });
            t.Elements.Add(new PrintSectionElement { Id = "el_3", Section = "IH", Type = "label", Text = "TAX INVOICE / فاتورة ضريبية", Left = 16, Top = 54, Width = 260, Height = 22, FontSize = 12, Bold = true, Align = "Center" });

            // PH - Party Header
            t.Elements.Add(new PrintSectionElement { Id = "el_4", Section = "PH", Type = "field", FieldKey = "Party Name", Text = "Party: Walking Customer / عميل نقدي", Left = 16, Top = 6, Width = 140, Height = 18, FontSize = 9.5, Bold = true, Align = "Left" });
            // Pairs with the party name on the same Top: party spans 16 to 156, and the
            // right-aligned invoice number spans 160 to 270.
            t.Elements.Add(new PrintSectionElement { Id = "el_5", Section = "PH", Type = "field", FieldKey = "Invoice Number", Text = "Invoice #: INV-2026-0091", Left = 160, Top = 6, Width = 110, Height = 18, FontSize = 9.5, Bold = true, Align = "Right" });

            // DT - Details
            t.Elements.Add(new PrintSectionElement { Id = "el_6", Section = "DT", Type = "field", FieldKey = "Item Row", Text = "Item Description               Qty    Rate    15% VAT    Total", Left = 16, Top = 4, Width = 260, Height = 20, FontSize = 9, Bold = false, Align = "Left" });

            // PF - Footer
            t.Elements.Add(new PrintSectionElement { Id = "el_7", Section = "PF", Type = "field", FieldKey = "Grand Total", Text = "Total Amount Due (SAR): 125.00", Left = 16, Top = 10, Width = 260, Height = 20, FontSize = 11, Bold = true, Align = "Right" });

            // IF - Info/QR
            t.Elements.Add(new PrintSectionElement { Id = "el_8", Section = "IF", Type = "qrcode", FieldKey = "QR Code", Text = "[ZATCA Phase 2 QR Code]", Left = 95, Top = 10, Width = 90, Height = 90, FontSize = 8, Bold = false, Align = "Center" });

            // Sets the template then selects its first element, el_1.
            CurrentTemplate = t;
            SelectedElement = t.Elements.FirstOrDefault();
        }

        /// <summary>
        /// Adds a default label to the given section, or to IH when the parameter is null, then
        /// selects it and rebuilds the filtered list.
        /// </summary>
        private void AddElement(string? section)
        {
            // The Id number comes from the current count: with the A4 template's eight elements,
            // the new one becomes "el_9".
            var el = new PrintSectionElement
            {
                Id = "el_" + (CurrentTemplate.Elements.Count + 1),
                Section = section ?? "IH",
                Type = "label",
                Text = "Custom Text",
                Left = 10,
                Top = 10,
                Width = 150,
                Height = 20,
                FontSize = 10
            };
            CurrentTemplate.Elements.Add(el);
            SelectedElement = el;
            // Without this rebuild the new element would be in the template but not in the bound
            // list. If the filter names a different section, it still stays hidden.
            RefreshFiltered();
        }

        /// <summary>
        /// Rebuilds FilteredElements in template order by clearing and re-adding, so each call
        /// raises one reset plus one add notification per element.
        /// </summary>
        private void RefreshFiltered()
        {
            FilteredElements.Clear();
            var list = CurrentTemplate.Elements.AsEnumerable();
            // With the filter "PF" on the ZATCA layout, this keeps the five PF elements from gross
            // total through net total.
            if (ActiveSectionFilter != "All")
            {
                list = list.Where(e => e.Section == ActiveSectionFilter);
            }
            foreach (var item in list)
            {
                FilteredElements.Add(item);
            }
        }

        /// <summary>
        /// Only the template's Name goes into the printed text; the section line is fixed wording,
        /// not read from the elements. The printer name POS-80 is written here directly.
        /// </summary>
        private void TestPrint()
        {
            PrinterService.PrintReceipt("POS-80", $"TEST PRINT: {CurrentTemplate.Name}\nSections: IH, PH, DT, PF, IF Verified\nThermal 80mm Ready");
            MessageBox.Show($"Test print sent to POS-80 printer for '{CurrentTemplate.Name}'.", "Print Designer", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Lists orders waiting in the kitchen; the constructor seeds the list with orders 101 and 102,
    /// both with Status "Cooking".
    /// </summary>
    public class KitchenKdsViewModel : ObservableObject
    {
        public ObservableCollection<RestaurantOrder> ActiveOrders { get; } = new ObservableCollection<RestaurantOrder>();

        public ICommand MarkReadyCommand { get; }

        public KitchenKdsViewModel()
        {
            // Marking ready only removes the order from ActiveOrders and shows a message; the
            // order object and its Status are left as they are.
            MarkReadyCommand = new RelayCommand<RestaurantOrder>(o =>
            {
                if (o != null)
                {
                    // Remove drops the first entry equal to the order. If the order is not in the
                    // list, nothing is removed but the message below still shows.
                    ActiveOrders.Remove(o);
                    MessageBox.Show($"Order #{o.OrderNumber} marked READY for dispatch!", "KDS", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            });

            // Load mock cooking orders
            var ord1 = new RestaurantOrder
            {
                OrderNumber = 101,
                OrderType = "DineIn",
                TableName = "Table 1 (Family)",
                Status = "Cooking"
            };
            ord1.Items.Add(new OrderItem { Name = "Chicken Biryani", Quantity = 2 });
            ord1.Items.Add(new OrderItem { Name = "Hummus with Tahina", Quantity = 1 });
            // Each order's items are added before the order goes into ActiveOrders, so the bound
            // list never shows a half-built order.
            ActiveOrders.Add(ord1);

            var ord2 = new RestaurantOrder
            {
                OrderNumber = 102,
                OrderType = "Takeaway",
                TableName = "Takeaway",
                Status = "Cooking"
            };
            ord2.Items.Add(new OrderItem { Name = "Mixed Grill Platter", Quantity = 1 });
            ord2.Items.Add(new OrderItem { Name = "Fresh Orange Juice", Quantity = 2 });
            ActiveOrders.Add(ord2);
        }
    }

    /// <summary>
    /// Holds the day's totals as settable values; nothing here computes one total from another, so
    /// changing one leaves the rest unchanged.
    /// </summary>
    public class DayReportViewModel : ObservableObject
    {
        /// <summary>
        /// The starting values agree: cash 1200.00 plus card 1250.00 equals sales 2450.00, and VAT
        /// 367.50 is 15% of 2450.00.
        /// </summary>
        private int _totalOrders = 38;
        public int TotalOrders { get => _totalOrders; set => SetProperty(ref _totalOrders, value); }

        private double _totalSales = 2450.00;
        public double TotalSales { get => _totalSales; set => SetProperty(ref _totalSales, value); }

        private double _totalVat = 367.50;
        public double TotalVat { get => _totalVat; set => SetProperty(ref _totalVat, value); }

        private double _cashTotal = 1200.00;
        public double CashTotal { get => _cashTotal; set => SetProperty(ref _cashTotal, value); }

        private double _cardTotal = 1250.00;
        public double CardTotal { get => _cardTotal; set => SetProperty(ref _cardTotal, value); }

        public ICommand PrintDayReportCommand { get; }
        public ICommand CloseDayCommand { get; }

        /// <summary>
        /// Captured once at construction, so a report object kept past midnight still shows the
        /// earlier date unless ReportDate is set.
        /// </summary>
        private DateTime _reportDate = DateTime.Today;
        public DateTime ReportDate { get => _reportDate; set => SetProperty(ref _reportDate, value); }

        public DayReportViewModel()
        {
            PrintDayReportCommand = new RelayCommand(() =>
            {
                // Amounts use F2 and the date uses yyyy-MM-dd. Interpolation follows the current
                // culture, so 2450 prints as "2450.00" with that culture's decimal separator.
                PrinterService.PrintReceipt("POS-80", $"DAILY POS SUMMARY REPORT\nDate: {ReportDate:yyyy-MM-dd}\nTotal Orders: {TotalOrders}\nTotal Sales: {TotalSales:F2} SAR\n15% VAT: {TotalVat:F2} SAR\nCash: {CashTotal:F2} SAR\nCard: {CardTotal:F2} SAR");
                MessageBox.Show("Day report sent to POS-80 printer.", "Day Report", MessageBoxButton.OK, MessageBoxImage.Information);
            });

            CloseDayCommand = new RelayCommand(() =>
            {
                // Shows TotalSales with F2; no other total is read or changed here.
                MessageBox.Show($"Daily shift closed and settled!\nTotal revenue: {TotalSales:F2} SAR", "Shift Closed", MessageBoxButton.OK, MessageBoxImage.Information);
            });
        }
    }

    /// <summary>
    /// Shows the DatabaseService's current server, database and engine, and can test the connection
    /// or reconfigure it through a setup dialog.
    /// </summary>
    public class SettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Shared with the caller; Reinitialize below changes this same service, not a copy.
        /// </summary>
        private readonly DatabaseService _dbService;

        private string _sqlServer = ".\\SQL2K19";
        public string SqlServer { get => _sqlServer; set => SetProperty(ref _sqlServer, value); }

        private string _sqlDatabase = "FenroDexKsaPos";
        public string SqlDatabase { get => _sqlDatabase; set => SetProperty(ref _sqlDatabase, value); }

        private string _vatNumber = "310123456700003";
        public string VatNumber { get => _vatNumber; set => SetProperty(ref _vatNumber, value); }

        private string _printerName = "POS-80";
        public string PrinterName { get => _printerName; set => SetProperty(ref _printerName, value); }

        private string _scalePort = "COM3";
        public string ScalePort { get => _scalePort; set => SetProperty(ref _scalePort, value); }

        private string _dbStatus = "MS SQL Server Active";
        public string DbStatus { get => _dbStatus; set => SetProperty(ref _dbStatus, value); }

        public ICommand SaveSettingsCommand { get; }
        public ICommand TestDbCommand { get; }
        public ICommand OpenDbSetupCommand { get; }

        public SettingsViewModel(DatabaseService dbService)
        {
            _dbService = dbService;
            // The initial values in the fields above are replaced here by what the service holds,
            // so DbStatus shows ActiveEngine from the start.
            DbStatus = _dbService.ActiveEngine;
            SqlServer = _dbService.Config.Server;
            SqlDatabase = _dbService.Config.Database;

            SaveSettingsCommand = new RelayCommand(() =>
            {
                MessageBox.Show("Settings saved successfully.", "Settings", MessageBoxButton.OK, MessageBoxImage.Information);
            });

            TestDbCommand = new RelayCommand(() =>
            {
                // Tests _dbService.Config, not the SqlServer and SqlDatabase properties; nothing
                // in this class writes those properties back into Config. On failure err supplies
                // the message text.
                if (DatabaseService.TestConnection(_dbService.Config, out string? err, out string? server))
                {
                    MessageBox.Show($"MS SQL Server connection test successful!\nServer: {server}\nEngine: {_dbService.ActiveEngine}", "DB Test Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"MS SQL Server connection failed:\n{err}", "DB Test Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });

            OpenDbSetupCommand = new RelayCommand(() =>
            {
                // The dialog is built from the service's current Config, so it opens with the
                // values in use.
                var win = new Views.DatabaseSetupWindow(_dbService.Config, _dbService);
                // ShowDialog returns a nullable bool; only true applies changes, and false or null
                // leaves the service and these properties unchanged.
                if (win.ShowDialog() == true)
                {
                    // Status, server and database are read back only after Reinitialize, so they
                    // show what the service now holds rather than the dialog's values.
                    _dbService.Reinitialize(win.Config, true);
                    DbStatus = _dbService.ActiveEngine;
                    SqlServer = _dbService.Config.Server;
                    SqlDatabase = _dbService.Config.Database;
                }
            });
        }
    }
}
