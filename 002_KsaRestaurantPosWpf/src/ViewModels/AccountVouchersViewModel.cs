/*
 * Posts cash, bank, contra and journal vouchers from one form. Picking a type renumbers the form
 * using that type's code. Saving inserts the voucher at the top of RecentVouchers, then renumbers
 * with the same code and clears the amount and narration. Three sample vouchers are preloaded.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using KsaRestaurantPos.Wpf.Common;
using KsaRestaurantPos.Wpf.Models;
using KsaRestaurantPos.Wpf.Services.Database;

namespace KsaRestaurantPos.Wpf.ViewModels;

public class AccountVouchersViewModel : ObservableObject
{
    private readonly DatabaseService _dbService;

    /// <summary>
    /// Each entry is a code, a space and a description. Only the part before the first space is
    /// used for numbering and stored as the voucher type.
    /// </summary>
    public ObservableCollection<string> VoucherTypes { get; } = new ObservableCollection<string>
    {
        "CRCT - Cash Receipt",
        "CPAY - Cash Payment",
        "BRCT - Bank Receipt",
        "BPAY - Bank Payment",
        "CONT - Contra Voucher",
        "JRNL - Journal Voucher"
    };

    public ObservableCollection<AccountingVoucher> RecentVouchers { get; } = new ObservableCollection<AccountingVoucher>();

    public System.Windows.Input.ICommand SaveVoucherCommand { get; }

    /// <summary>
    /// This starts as a bare code with no description, and splitting it on a space still yields
    /// CRCT.
    /// </summary>
    private string _selectedType = "CRCT";
    private string _voucherNo = "CRCT-1001";
    private DateTime _date = DateTime.Today;
    private string _fromAccount = "Cash on Hand";
    private string _toAccount = "Customer Account";
    private double _amount = 1500.00;
    private string _referenceNo = "RCPT-501";
    private string _narration = "Advance cash received for dining event";

    public AccountVouchersViewModel(DatabaseService dbService)
    {
        _dbService = dbService;
        SaveVoucherCommand = new RelayCommand(SaveVoucher);

        // Populate seed voucher history
        RecentVouchers.Add(new AccountingVoucher 
        { 
            VoucherNo = "CRCT-1000", VoucherType = "CRCT", Date = DateTime.Today.AddDays(-1),
            PartyName = "Walking Customer", AccountName = "Cash on Hand",
            Amount = 450.00, Narration = "Cash collection"
        });
        RecentVouchers.Add(new AccountingVoucher 
        { 
            VoucherNo = "CPAY-1001", VoucherType = "CPAY", Date = DateTime.Today.AddDays(-1),
            PartyName = "Fresh Veggies Vendor", AccountName = "Cash on Hand",
            Amount = 350.00, Narration = "Vegetable purchase payment"
        });
        RecentVouchers.Add(new AccountingVoucher 
        { 
            VoucherNo = "BPAY-1002", VoucherType = "BPAY", Date = DateTime.Today,
            PartyName = "Al-Rajhi Bank", AccountName = "Supplier Al-Marai",
            Amount = 2400.00, Narration = "Bank transfer for invoice 99823"
        });
    }

    /// <summary>
    /// Only a real change renumbers the form. Choosing "BPAY - Bank Payment" while the three seed
    /// vouchers are listed gives BPAY, today's date and 04.
    /// </summary>
    public string SelectedType
    {
        get => _selectedType;
        set
        {
            if (SetProperty(ref _selectedType, value))
            {
                string prefix = value.Split(' ')[0];
                VoucherNo = $"{prefix}-{DateTime.Now:yyyyMMdd}-{RecentVouchers.Count + 1:D2}";
            }
        }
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

    public string FromAccount
    {
        get => _fromAccount;
        set => SetProperty(ref _fromAccount, value);
    }

    public string ToAccount
    {
        get => _toAccount;
        set => SetProperty(ref _toAccount, value);
    }

    public double Amount
    {
        get => _amount;
        set => SetProperty(ref _amount, value);
    }

    public string ReferenceNo
    {
        get => _referenceNo;
        set => SetProperty(ref _referenceNo, value);
    }

    public string Narration
    {
        get => _narration;
        set => SetProperty(ref _narration, value);
    }

    /// <summary>
    /// The form's To account is stored as the party name, and the From account as the account name.
    /// </summary>
    private void SaveVoucher()
    {
        string prefix = SelectedType.Split(' ')[0];

        RecentVouchers.Insert(0, new AccountingVoucher
        {
            VoucherNo = VoucherNo,
            VoucherType = prefix,
            Date = Date,
            PartyName = ToAccount,
            AccountName = FromAccount,
            Amount = Amount,
            ReferenceNo = ReferenceNo,
            Narration = Narration
        });

        MessageBox.Show($"Voucher {VoucherNo} posted successfully!\nAmount: {Amount:F2} SAR", 
            "Voucher Posted", MessageBoxButton.OK, MessageBoxImage.Information);

        // The count already includes the voucher just inserted, so after the first save with three
        // seeds the suffix is 05. Accounts, reference, date and type carry over to the next
        // voucher.
        VoucherNo = $"{prefix}-{DateTime.Now:yyyyMMdd}-{RecentVouchers.Count + 1:D2}";
        Amount = 0;
        Narration = "";
    }
}
