/*
 * Drives the main shell. It builds each screen's view model once at startup, gives one database
 * service to every screen that takes one, and gives the scale service only to the till. Screens
 * switch by swapping CurrentViewModel through NavigateTo, which also sets the title. A one-second
 * dispatcher timer refreshes the clock text, while the user, branch and engine properties feed the
 * status display.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;
using KsaRestaurantPos.Wpf.Common;
using KsaRestaurantPos.Wpf.Services.Database;
using KsaRestaurantPos.Wpf.Services.Hardware;

namespace KsaRestaurantPos.Wpf.ViewModels;

public class MainViewModel : ObservableObject
{
    /// <summary>
    /// The single database service here is passed to every data screen, so they all share it.
    /// </summary>
    private readonly DatabaseService _dbService;
    private readonly ScaleService _scaleService;
    private readonly DispatcherTimer _clockTimer;

    /// <summary>
    /// Holds one of the long-lived screen view models, so returning to a screen brings back the
    /// same object with its prior state.
    /// </summary>
    private object _currentViewModel;
    /// <summary>
    /// This is the startup title; the longer till title replaces it only after NavigateTo("pos").
    /// </summary>
    private string _activeSectionName = "POS";
    /// <summary>
    /// Seeded here so the clock shows text before the first tick, one second after start.
    /// </summary>
    private string _currentClock = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss");
    private string _activeUser = "Administrator (Manager)";
    private string _activeBranch = "Main Dining Branch";
    /// <summary>
    /// Copied from the database service once in the constructor and not re-read here.
    /// </summary>
    private string _activeDatabaseEngine;

    public PosViewModel PosVM { get; }
    public KitchenKdsViewModel KdsVM { get; }
    public PurchaseVoucherViewModel PurchaseVM { get; }
    public ExpensesViewModel ExpensesVM { get; }
    public AccountVouchersViewModel AccountVouchersVM { get; }
    public SectionDesignerViewModel SectionDesignerVM { get; }
    public DayReportViewModel DayReportVM { get; }
    public SettingsViewModel SettingsVM { get; }

    public ICommand NavigateCommand { get; }

    public MainViewModel()
    {
        _dbService = new DatabaseService();
        _scaleService = new ScaleService();
        _activeDatabaseEngine = _dbService.ActiveEngine;

        // Only the till receives the scale service; the kitchen, designer and day report screens
        // get no services.
        PosVM = new PosViewModel(_dbService, _scaleService);
        KdsVM = new KitchenKdsViewModel();
        PurchaseVM = new PurchaseVoucherViewModel(_dbService);
        ExpensesVM = new ExpensesViewModel(_dbService);
        AccountVouchersVM = new AccountVouchersViewModel(_dbService);
        SectionDesignerVM = new SectionDesignerViewModel();
        DayReportVM = new DayReportViewModel();
        SettingsVM = new SettingsViewModel(_dbService);

        // Set through the field rather than the property, so no change notification is raised
        // during construction.
        _currentViewModel = PosVM;

        NavigateCommand = new RelayCommand<string>(NavigateTo, null);

        _clockTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        // DispatcherTimer raises Tick on the dispatcher thread, so the bound clock text is updated
        // on the UI thread.
        _clockTimer.Tick += (s, e) => CurrentClock = DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss");
        _clockTimer.Start();
    }

    public object CurrentViewModel
    {
        get { return _currentViewModel; }
        set { SetProperty(ref _currentViewModel, value); }
    }

    public string ActiveSectionName
    {
        get { return _activeSectionName; }
        set { SetProperty(ref _activeSectionName, value); }
    }

    public string CurrentClock
    {
        get { return _currentClock; }
        set { SetProperty(ref _currentClock, value); }
    }

    public string ActiveUser
    {
        get { return _activeUser; }
        set { SetProperty(ref _activeUser, value); }
    }

    public string ActiveBranch
    {
        get { return _activeBranch; }
        set { SetProperty(ref _activeBranch, value); }
    }

    public string ActiveDatabaseEngine
    {
        get { return _activeDatabaseEngine; }
        set { SetProperty(ref _activeDatabaseEngine, value); }
    }

    public void NavigateTo(string destination)
    {
        // A null or empty destination returns early and leaves the current screen in place.
        if (string.IsNullOrEmpty(destination))
            return;

        // Matching is case-insensitive, so "Settings" and "settings" reach the same case. A string
        // that matches no case changes neither the screen nor the title.
        switch (destination.ToLowerInvariant())
        {
            case "pos":
                // Each case swaps the view model and then the title, and both setters raise their
                // own change notification.
                CurrentViewModel = PosVM;
                ActiveSectionName = "POS Express Till";
                break;
            case "kds":
                CurrentViewModel = KdsVM;
                ActiveSectionName = "Kitchen KDS Board";
                break;
            case "purchase":
                CurrentViewModel = PurchaseVM;
                ActiveSectionName = "Purchase Invoices & Bills";
                break;
            case "expenses":
                CurrentViewModel = ExpensesVM;
                ActiveSectionName = "Expense Vouchers";
                break;
            case "vouchers":
                CurrentViewModel = AccountVouchersVM;
                ActiveSectionName = "Account Vouchers (Cash/Bank/Journal)";
                break;
            case "designer":
                CurrentViewModel = SectionDesignerVM;
                ActiveSectionName = "Section Print Designer (IH-PH-DT-PF-IF)";
                break;
            case "report":
                CurrentViewModel = DayReportVM;
                ActiveSectionName = "Day Report & Shift Close";
                break;
            case "settings":
                CurrentViewModel = SettingsVM;
                ActiveSectionName = "System & Database Settings";
                break;
        }
    }
}
