/*
 * Handles a single expense form in which the tax-exclusive amount drives a 15% VAT figure and a
 * computed grand total. Saving puts a record of the entry at the top of RecentExpenses, then
 * resets the number, amount and remarks for the next entry. Two sample expenses are preloaded.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using KsaRestaurantPos.Wpf.Common;
using KsaRestaurantPos.Wpf.Models;
using KsaRestaurantPos.Wpf.Services.Database;

namespace KsaRestaurantPos.Wpf.ViewModels;

public class ExpensesViewModel : ObservableObject
{
    private readonly DatabaseService _dbService;

    public ObservableCollection<string> Categories { get; } = new ObservableCollection<string>
    {
        "Electricity & Utilities",
        "Store Rent & Maintenance",
        "Staff Meals & Tea",
        "Cleaning & Detergents",
        "Packaging Materials",
        "Marketing & Ads",
        "Gas Cylinders & Fuel",
        "Miscellaneous"
    };

    /// <summary>
    /// Saved entries go in at index 0, so the newest is listed first, while the two seed entries
    /// keep constructor order.
    /// </summary>
    public ObservableCollection<AccountingVoucher> RecentExpenses { get; } = new ObservableCollection<AccountingVoucher>();

    public System.Windows.Input.ICommand SaveExpenseCommand { get; }

    private string _voucherNo = "EXP-" + DateTime.Now.ToString("yyyyMMdd-001");
    private DateTime _date = DateTime.Today;
    private string _expenseCategory = "Electricity & Utilities";
    private string _paymentMethod = "Cash";
    private double _taxableAmount = 450.00;  // net, tax-exclusive
    private double _vatAmount = 67.50;
    private string _remarks = "Monthly store electricity bill";

    public ExpensesViewModel(DatabaseService dbService)
    {
        _dbService = dbService;
        SaveExpenseCommand = new RelayCommand(SaveExpense);

        // Populate a few seed recent expenses
        RecentExpenses.Add(new AccountingVoucher 
        { 
            VoucherNo = "EXP-20261020-01", VoucherType = "EXP", Date = DateTime.Today.AddDays(-2),
            AccountName = "Gas Cylinders & Fuel", Amount = 300.00, VatAmount = 45.00,
            Narration = "Kitchen gas refill"
        });
        RecentExpenses.Add(new AccountingVoucher 
        { 
            VoucherNo = "EXP-20261022-02", VoucherType = "EXP", Date = DateTime.Today.AddDays(-1),
            AccountName = "Packaging Materials", Amount = 520.00, VatAmount = 78.00,
            Narration = "Takeaway boxes & paper bags"
        });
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

    public string ExpenseCategory
    {
        get => _expenseCategory;
        set => SetProperty(ref _expenseCategory, value);
    }

    public string PaymentMethod
    {
        get => _paymentMethod;
        set => SetProperty(ref _paymentMethod, value);
    }

    /// <summary>
    /// Each change to the net amount recomputes VAT at 15%: 450.00 gives 67.50 and a grand total of
    /// 517.50. VAT typed in directly is kept only until the net amount changes again.
    /// </summary>
    public double TaxableAmount
    {
        get => _taxableAmount;
        set
        {
            if (SetProperty(ref _taxableAmount, value))
            {
                VatAmount = value * 0.15;
                // GrandTotal has no backing field, so its change notice is raised by hand here and
                // in the VatAmount setter.
                OnPropertyChanged(nameof(GrandTotal));
            }
        }
    }

    public double VatAmount
    {
        get => _vatAmount;
        set
        {
            if (SetProperty(ref _vatAmount, value))
            {
                OnPropertyChanged(nameof(GrandTotal));
            }
        }
    }

    public double GrandTotal => TaxableAmount + VatAmount;

    public string Remarks
    {
        get => _remarks;
        set => SetProperty(ref _remarks, value);
    }

    /// <summary>
    /// The record stores the net amount and VAT separately. The grand total is only shown in the
    /// message.
    /// </summary>
    private void SaveExpense()
    {
        RecentExpenses.Insert(0, new AccountingVoucher
        {
            VoucherNo = VoucherNo,
            VoucherType = "EXP",
            Date = Date,
            AccountName = ExpenseCategory,
            Amount = TaxableAmount,   // net, VAT-exclusive
            VatAmount = VatAmount,
            Narration = Remarks
        });

        MessageBox.Show($"Expense voucher {VoucherNo} recorded!\nTotal: {GrandTotal:F2} SAR", 
            "Expense Recorded", MessageBoxButton.OK, MessageBoxImage.Information);

        // With the two seed entries plus one new entry, Count is 3 and the suffix becomes 004.
        VoucherNo = "EXP-" + DateTime.Now.ToString("yyyyMMdd-") + (RecentExpenses.Count + 1).ToString("D3");
        // Setting the net amount to 0 also resets VAT to 0 through the setter, but only if the net
        // amount was not already 0. Category, payment method and date carry over to the next
        // entry.
        TaxableAmount = 0;
        Remarks = "";
    }
}
