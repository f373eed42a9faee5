/*
 * Holds the sales-side models bound to the UI: menu categories and items, dining tables, and an
 * order with its items. Every property raises change notices through ObservableObject. Money
 * values are derived on read from price, quantity and percentage rate, and an order sums its
 * items' amounts. Edits to an order's Items collection are not watched, so RecalculateTotals must
 * be called after lines change for bound totals to refresh.
 */
using System;
using KsaRestaurantPos.Wpf.Common;

namespace KsaRestaurantPos.Wpf.Models
{
    public class Category : ObservableObject
    {
        private string _id = "";
        private string _name = "";
        private string _nameAr = "";
        private string _icon = "🍽️";

        public string Id { get => _id; set => SetProperty(ref _id, value); }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string NameAr { get => _nameAr; set => SetProperty(ref _nameAr, value); }
        public string Icon { get => _icon; set => SetProperty(ref _icon, value); }
        /// <summary>
        /// Shows "Name | NameAr", or Name alone when the Arabic name is empty or blank.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(NameAr) ? Name : $"{Name} | {NameAr}";
    }

    public class MenuItem : ObservableObject
    {
        private string _id = "";
        private string _no = "";
        private string _name = "";
        private string _nameAr = "";
        private string _categoryId = "";
        private double _price;
        /// <summary>
        /// A percentage rate, 15 by default, the same default used for order and voucher lines.
        /// </summary>
        private double _taxRate = 15.0;
        private string _barcode = "";
        private bool _active = true;

        public string Id { get => _id; set => SetProperty(ref _id, value); }
        public string No { get => _no; set => SetProperty(ref _no, value); }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string NameAr { get => _nameAr; set => SetProperty(ref _nameAr, value); }
        public string CategoryId { get => _categoryId; set => SetProperty(ref _categoryId, value); }
        public double Price { get => _price; set => SetProperty(ref _price, value); }
        public double TaxRate { get => _taxRate; set => SetProperty(ref _taxRate, value); }
        public string Barcode { get => _barcode; set => SetProperty(ref _barcode, value); }
        public bool Active { get => _active; set => SetProperty(ref _active, value); }

        /// <summary>
        /// Puts the Arabic name in parentheses, unlike Category, which uses a bar.
        /// </summary>
        public string DisplayName => string.IsNullOrWhiteSpace(NameAr) ? Name : $"{Name} ({NameAr})";
        /// <summary>
        /// Example: price 10 at rate 15 gives 10 × 1.15 = 11.5.
        /// </summary>
        public double PriceWithVat => Price * (1.0 + TaxRate / 100.0);
    }

    public class OrderItem : ObservableObject
    {
        private string _itemId = "";
        private string _name = "";
        private string _nameAr = "";
        private double _unitPrice;
        private int _quantity = 1;
        private double _taxRate = 15.0;
        private string _notes = "";

        public string ItemId { get => _itemId; set => SetProperty(ref _itemId, value); }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string NameAr { get => _nameAr; set => SetProperty(ref _nameAr, value); }
        public double UnitPrice { get => _unitPrice; set { if (SetProperty(ref _unitPrice, value)) { OnPropertyChanged(nameof(TaxableAmount)); OnPropertyChanged(nameof(VatAmount)); OnPropertyChanged(nameof(TotalAmount)); } } }
        /// <summary>
        /// Values below 1 are stored as 1, so setting 0 or -3 gives quantity 1. If the quantity was
        /// already 1, no notice is raised.
        /// </summary>
        public int Quantity { get => _quantity; set { if (SetProperty(ref _quantity, Math.Max(1, value))) { OnPropertyChanged(nameof(TaxableAmount)); OnPropertyChanged(nameof(VatAmount)); OnPropertyChanged(nameof(TotalAmount)); } } }
        public double TaxRate { get => _taxRate; set => SetProperty(ref _taxRate, value); }
        public string Notes { get => _notes; set => SetProperty(ref _notes, value); }

        /// <summary>
        /// Example: unit price 12.5 × quantity 2 gives 25 taxable, VAT 3.75 and total 28.75.
        /// </summary>
        public double TaxableAmount => UnitPrice * Quantity;
        public double VatAmount => TaxableAmount * (TaxRate / 100.0);
        public double TotalAmount => TaxableAmount + VatAmount;
    }

    public class DiningTable : ObservableObject
    {
        private string _id = "";
        private string _number = "";
        private string _name = "";
        private string _section = "Family";
        private int _capacity = 4;
        private string _status = "Available";

        public string Id { get => _id; set => SetProperty(ref _id, value); }
        public string Number { get => _number; set => SetProperty(ref _number, value); }
        public string Name { get => _name; set => SetProperty(ref _name, value); }
        public string Section { get => _section; set => SetProperty(ref _section, value); }
        public int Capacity { get => _capacity; set => SetProperty(ref _capacity, value); }
        public string Status { get => _status; set => SetProperty(ref _status, value); }

        /// <summary>
        /// Uses an exact, case-sensitive match on Status, so any other text, such as "occupied",
        /// counts as not occupied.
        /// </summary>
        public bool IsOccupied => Status == "Occupied";
        /// <summary>
        /// Example: Name "T1" with capacity 4 shows "T1 (Seats 4)".
        /// </summary>
        public string DisplayLabel => $"{Name} (Seats {Capacity})";
    }

    public class RestaurantOrder : ObservableObject
    {
        /// <summary>
        /// A new order starts at 1001; nothing here assigns later numbers.
        /// </summary>
        private int _orderNumber = 1001;
        private string _orderType = "DineIn";
        /// <summary>
        /// Nullable, unlike TableName, and unset by default.
        /// </summary>
        private string? _tableId;
        private string _tableName = "";
        private string _customerName = "Walk-in Customer";
        private string _paymentMethod = "Cash";
        private string _status = "Active";
        /// <summary>
        /// Stored as given; nothing here computes the hash or the QR text.
        /// </summary>
        private string _zatcaHash = "";
        private string _zatcaQrBase64 = "";
        /// <summary>
        /// Set from the local clock when the object is created.
        /// </summary>
        private DateTime _createdAt = DateTime.Now;

        public int OrderNumber { get => _orderNumber; set => SetProperty(ref _orderNumber, value); }
        public string OrderType { get => _orderType; set => SetProperty(ref _orderType, value); }
        public string? TableId { get => _tableId; set => SetProperty(ref _tableId, value); }
        public string TableName { get => _tableName; set => SetProperty(ref _tableName, value); }
        public string CustomerName { get => _customerName; set => SetProperty(ref _customerName, value); }
        public string PaymentMethod { get => _paymentMethod; set => SetProperty(ref _paymentMethod, value); }
        public string Status { get => _status; set => SetProperty(ref _status, value); }
        public string ZatcaHash { get => _zatcaHash; set => SetProperty(ref _zatcaHash, value); }
        public string ZatcaQrBase64 { get => _zatcaQrBase64; set => SetProperty(ref _zatcaQrBase64, value); }
        public DateTime CreatedAt { get => _createdAt; set => SetProperty(ref _createdAt, value); }

        public System.Collections.ObjectModel.ObservableCollection<OrderItem> Items { get; } = new();

        /// <summary>
        /// Summed from Items on every read, so it is 0 with no items.
        /// </summary>
        public double TaxableAmount
        {
            get
            {
                double sum = 0;
                foreach (var i in Items) sum += i.TaxableAmount;
                return sum;
            }
        }

        public double VatAmount
        {
            get
            {
                double sum = 0;
                foreach (var i in Items) sum += i.VatAmount;
                return sum;
            }
        }

        /// <summary>
        /// Example: items of 20 + 3 VAT and 10 + 1.5 VAT give 30 taxable, 4.5 VAT and 34.5 total.
        /// </summary>
        public double GrandTotal => TaxableAmount + VatAmount;

        /// <summary>
        /// Only raises notifications. The getters recompute the values when bindings read them.
        /// </summary>
        public void RecalculateTotals()
        {
            OnPropertyChanged(nameof(TaxableAmount));
            OnPropertyChanged(nameof(VatAmount));
            OnPropertyChanged(nameof(GrandTotal));
        }
    }
}
