/*
 * Models a voucher and its line items for data binding. Each line derives its taxable, VAT and
 * total amounts from quantity, unit price and rate. The voucher stores Amount and VatAmount, which
 * RecalculateFromLines fills by summing its lines. Edits to LineItems are not watched here, so the
 * voucher totals change only when RecalculateFromLines is called.
 */
using System;
using System.Collections.ObjectModel;
using KsaRestaurantPos.Wpf.Common;

namespace KsaRestaurantPos.Wpf.Models
{
    public class VoucherLineItem : ObservableObject
    {
        private string _itemCode = "";
        private string _itemName = "";
        private string _barcode = "";
        private double _quantity = 1.0;
        private double _unitPrice;
        private double _taxRate = 15.0;

        public string ItemCode { get => _itemCode; set => SetProperty(ref _itemCode, value); }
        public string ItemName { get => _itemName; set => SetProperty(ref _itemName, value); }
        public string Barcode { get => _barcode; set => SetProperty(ref _barcode, value); }
        /// <summary>
        /// Quantity and UnitPrice also raise change notices for the three derived amounts, which
        /// are recomputed on every read.
        /// </summary>
        public double Quantity { get => _quantity; set { if (SetProperty(ref _quantity, value)) { OnPropertyChanged(nameof(TaxableAmount)); OnPropertyChanged(nameof(VatAmount)); OnPropertyChanged(nameof(TotalAmount)); } } }
        public double UnitPrice { get => _unitPrice; set { if (SetProperty(ref _unitPrice, value)) { OnPropertyChanged(nameof(TaxableAmount)); OnPropertyChanged(nameof(VatAmount)); OnPropertyChanged(nameof(TotalAmount)); } } }
        public double TaxRate { get => _taxRate; set => SetProperty(ref _taxRate, value); }

        /// <summary>
        /// Example: quantity 2 at unit price 10 with rate 15 gives taxable 20, VAT 20 × 0.15 = 3
        /// and total 23.
        /// </summary>
        public double TaxableAmount => Quantity * UnitPrice;
        public double VatAmount => TaxableAmount * (TaxRate / 100.0);
        public double TotalAmount => TaxableAmount + VatAmount;
    }

    public class AccountingVoucher : ObservableObject
    {
        private string _voucherNo = "";
        private string _voucherType = "PUR";
        private DateTime _date = DateTime.Today;
        private string _partyName = "";
        private string _accountName = "";
        private string _referenceNo = "";
        private string _narration = "";
        private double _amount;
        private double _vatAmount;

        public string VoucherNo { get => _voucherNo; set => SetProperty(ref _voucherNo, value); }
        public string VoucherType { get => _voucherType; set => SetProperty(ref _voucherType, value); }
        public DateTime Date { get => _date; set => SetProperty(ref _date, value); }
        public string PartyName { get => _partyName; set => SetProperty(ref _partyName, value); }
        public string AccountName { get => _accountName; set => SetProperty(ref _accountName, value); }
        public string ReferenceNo { get => _referenceNo; set => SetProperty(ref _referenceNo, value); }
        public string Narration { get => _narration; set => SetProperty(ref _narration, value); }
        public double Amount { get => _amount; set => SetProperty(ref _amount, value); }
        public double VatAmount { get => _vatAmount; set => SetProperty(ref _vatAmount, value); }
        /// <summary>
        /// This is computed, so no setter announces it. RecalculateFromLines raises the notice
        /// itself.
        /// </summary>
        public double GrandTotal => Amount + VatAmount;

        public ObservableCollection<VoucherLineItem> LineItems { get; } = new();

        /// <summary>
        /// With no lines, both totals become 0. Lines of 20 + 3 VAT and 10 + 1.5 VAT give Amount
        /// 30, VatAmount 4.5 and GrandTotal 34.5.
        /// </summary>
        public void RecalculateFromLines()
        {
            double taxable = 0;
            double vat = 0;
            foreach (var l in LineItems)
            {
                taxable += l.TaxableAmount;
                vat += l.VatAmount;
            }
            Amount = taxable;
            VatAmount = vat;
            OnPropertyChanged(nameof(GrandTotal));
        }
    }
}
