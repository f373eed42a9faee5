/*
 * Drives a purchase-bill form that keeps one CurrentVoucher whose lines are changed by commands,
 * with totals refreshed through RecalculateFromLines after most edits. Header fields live on the
 * view model and are copied into CurrentVoucher only on save. Saving then stores a snapshot of the
 * header and totals in SavedPurchases, and NewVoucher reuses the same CurrentVoucher with a fresh
 * number and one blank line. The form opens with three sample lines already totalled.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using KsaRestaurantPos.Wpf.Common;
using KsaRestaurantPos.Wpf.Models;
using KsaRestaurantPos.Wpf.Services.Database;

namespace KsaRestaurantPos.Wpf.ViewModels;

public class PurchaseVoucherViewModel : ObservableObject
{
    private readonly DatabaseService _dbService;

    /// <summary>
    /// This property is get-only, so the form stays bound to one object for its whole life, and
    /// starting a new bill clears its lines instead of replacing it.
    /// </summary>
    public AccountingVoucher CurrentVoucher { get; } = new AccountingVoucher { VoucherType = "PUR" };
    public ObservableCollection<AccountingVoucher> SavedPurchases { get; } = new();

    public System.Windows.Input.ICommand AddLineCommand { get; }
    public System.Windows.Input.ICommand RemoveLineCommand { get; }
    public System.Windows.Input.ICommand SaveVoucherCommand { get; }
    public System.Windows.Input.ICommand ScanBarcodeCommand { get; }
    public System.Windows.Input.ICommand NewVoucherCommand { get; }

    private string _voucherNo = "PUR-" + DateTime.Now.ToString("yyyyMMdd-001");
    private DateTime _date = DateTime.Today;
    private string _supplierName = "Al-Marai Food Distribution Co.";
    private string _supplierVat = "310987654300003";
    private string _referenceNo = "INV-99823";
    private string _barcodeInput = "";

    public PurchaseVoucherViewModel(DatabaseService dbService)
    {
        _dbService = dbService;

        AddLineCommand = new RelayCommand(AddEmptyLine);
        // The parameter is the line the command was invoked on, and a null parameter does nothing.
        // Totals are recalculated after the removal so that Amount and VAT match the lines that
        // remain.
        RemoveLineCommand = new RelayCommand<VoucherLineItem>(line =>
        {
            if (line != null)
            {
                CurrentVoucher.LineItems.Remove(line);
                CurrentVoucher.RecalculateFromLines();
            }
        });
        SaveVoucherCommand = new RelayCommand(SaveVoucher);
        ScanBarcodeCommand = new RelayCommand(ScanBarcode);
        NewVoucherCommand = new RelayCommand(NewVoucher);

        // Pre-populate some seed goods
        AddSeedLines();
    }

    public string VoucherNo
    {
        get => _voucherNo;
        set => SetProperty(ref _voucherNo, value);
    }

    public DateTime Date
    {
        get => _date;
        set => SetProperty(ref _date, value);
    }

    public string SupplierName
    {
        get => _supplierName;
        set => SetProperty(ref _supplierName, value);
    }

    public string SupplierVat
    {
        get => _supplierVat;
        set => SetProperty(ref _supplierVat, value);
    }

    public string ReferenceNo
    {
        get => _referenceNo;
        set => SetProperty(ref _referenceNo, value);
    }

    public string BarcodeInput
    {
        get => _barcodeInput;
        set => SetProperty(ref _barcodeInput, value);
    }

    private void AddSeedLines()
    {
        CurrentVoucher.LineItems.Add(new VoucherLineItem 
        { 
            ItemCode = "RAW-01", ItemName = "Basmati Rice 20kg Bag", Barcode = "6281001", 
            Quantity = 5, UnitPrice = 120.00
        });
        CurrentVoucher.LineItems.Add(new VoucherLineItem 
        { 
            ItemCode = "RAW-02", ItemName = "Fresh Chicken (Carton 10x1kg)", Barcode = "6281002", 
            Quantity = 8, UnitPrice = 145.00
        });
        CurrentVoucher.LineItems.Add(new VoucherLineItem 
        { 
            ItemCode = "RAW-03", ItemName = "Cooking Oil 18L Tin", Barcode = "6281003", 
            Quantity = 4, UnitPrice = 85.00
        });
        CurrentVoucher.RecalculateFromLines();
    }

    /// <summary>
    /// The item code is numbered from the count before the add. With the three seed lines present
    /// the new line is ITM-4, and after NewVoucher clears the list it is ITM-1.
    /// </summary>
    private void AddEmptyLine()
    {
        CurrentVoucher.LineItems.Add(new VoucherLineItem 
        { 
            ItemCode = "ITM-" + (CurrentVoucher.LineItems.Count + 1), ItemName = "New Item", 
            Quantity = 1, UnitPrice = 0.0
        });
    }

    /// <summary>
    /// Blank or whitespace-only input is ignored. Otherwise the trimmed code becomes a one-unit
    /// line priced at 50.00, and the input box is cleared for the next scan. Scanning the same code
    /// twice adds two separate lines.
    /// </summary>
    private void ScanBarcode()
    {
        if (string.IsNullOrWhiteSpace(BarcodeInput)) return;
        
        string barcode = BarcodeInput.Trim();
        CurrentVoucher.LineItems.Add(new VoucherLineItem 
        { 
            ItemCode = $"BC-{barcode}", ItemName = $"Scanned Item ({barcode})", 
            Barcode = barcode, Quantity = 1, UnitPrice = 50.00
        });
        CurrentVoucher.RecalculateFromLines();
        BarcodeInput = "";
    }

    /// <summary>
    /// A bill with no lines is refused with a warning, and nothing is stored.
    /// </summary>
    private void SaveVoucher()
    {
        if (CurrentVoucher.LineItems.Count == 0)
        {
            MessageBox.Show("Please add at least one line item.", "Empty Voucher", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        CurrentVoucher.VoucherNo = VoucherNo;
        CurrentVoucher.Date = Date;
        CurrentVoucher.PartyName = SupplierName;
        CurrentVoucher.ReferenceNo = ReferenceNo;
        CurrentVoucher.RecalculateFromLines();

        // Add to history
        SavedPurchases.Add(new AccountingVoucher 
        {
            VoucherNo = CurrentVoucher.VoucherNo,
            VoucherType = "PUR",
            Date = CurrentVoucher.Date,
            PartyName = CurrentVoucher.PartyName,
            ReferenceNo = CurrentVoucher.ReferenceNo,
            Amount   = CurrentVoucher.Amount,
            VatAmount = CurrentVoucher.VatAmount,
        });
        
        // This message reads GrandTotal before NewVoucher resets the bill; run after the reset, it
        // would show the blank voucher's total.
        MessageBox.Show($"Purchase Bill {VoucherNo} saved successfully!\nTotal: {CurrentVoucher.GrandTotal:F2} SAR", 
            "Purchase Saved", MessageBoxButton.OK, MessageBoxImage.Information);
            
        NewVoucher();
    }

    private void NewVoucher()
    {
        // The number follows the count of saved bills. After the first save Count is 1, so today's
        // date is followed by 002.
        VoucherNo = "PUR-" + DateTime.Now.ToString("yyyyMMdd-") + (SavedPurchases.Count + 1).ToString("D3");
        CurrentVoucher.LineItems.Clear();
        AddEmptyLine();
        CurrentVoucher.RecalculateFromLines();
    }
}
