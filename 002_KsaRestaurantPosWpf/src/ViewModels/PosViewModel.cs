/*
 * Drives the desktop till. The menu groups, items and tables are read once from the seeded
 * documents (itemGroups, items, tables); picking a group narrows the item list to that group. Items
 * are added to CurrentOrder, whose totals are refreshed through RecalculateTotals after every
 * change. The live scale weight follows ScaleService's readings. Checkout stores the order, prints
 * its receipt on POS-80 and starts the next order with the following number.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows.Input;
using KsaRestaurantPos.Wpf.Common;
using KsaRestaurantPos.Wpf.Models;
using KsaRestaurantPos.Wpf.Services.Database;
using KsaRestaurantPos.Wpf.Services.Hardware;

namespace KsaRestaurantPos.Wpf.ViewModels;

public class PosViewModel : ObservableObject
{
    private readonly DatabaseService _dbService;
    private readonly ScaleService _scaleService;

    /// <summary>
    /// Every active item read from the database; MenuItems shows the part of it in the picked
    /// group.
    /// </summary>
    private readonly List<MenuItem> _allItems = new List<MenuItem>();

    private Category? _selectedCategory;
    private DiningTable? _selectedTable;
    private RestaurantOrder _currentOrder = new RestaurantOrder();
    private double _scaleWeight;

    public ObservableCollection<Category> Categories { get; } = new ObservableCollection<Category>();
    public ObservableCollection<MenuItem> MenuItems { get; } = new ObservableCollection<MenuItem>();
    public ObservableCollection<DiningTable> Tables { get; } = new ObservableCollection<DiningTable>();
    public ObservableCollection<string> OrderTypes { get; } = new ObservableCollection<string> { "DineIn", "Takeaway", "Delivery" };

    public ICommand AddItemCommand { get; }
    public ICommand IncreaseQuantityCommand { get; }
    public ICommand DecreaseQuantityCommand { get; }
    public ICommand RemoveItemCommand { get; }
    public ICommand ClearOrderCommand { get; }
    public ICommand CheckoutCommand { get; }

    public PosViewModel(DatabaseService dbService, ScaleService scaleService)
    {
        _dbService = dbService;
        _scaleService = scaleService;

        AddItemCommand = new RelayCommand<MenuItem>(AddItem);
        IncreaseQuantityCommand = new RelayCommand<OrderItem>(line => ChangeQuantity(line, 1));
        // OrderItem keeps the quantity at 1 or more, so decreasing a single unit leaves the line.
        DecreaseQuantityCommand = new RelayCommand<OrderItem>(line => ChangeQuantity(line, -1));
        RemoveItemCommand = new RelayCommand<OrderItem>(line =>
        {
            if (line != null)
            {
                CurrentOrder.Items.Remove(line);
                CurrentOrder.RecalculateTotals();
            }
        });
        ClearOrderCommand = new RelayCommand(ClearOrder);
        CheckoutCommand = new RelayCommand(Checkout);

        LoadMenu();

        // Readings arrive on the scale's timer thread; WPF marshals the property notice to the UI.
        _scaleWeight = _scaleService.CurrentWeight;
        _scaleService.ReadingChanged += (s, r) => ScaleWeight = r.Weight;
    }

    /// <summary>
    /// Null shows the items of every group.
    /// </summary>
    public Category? SelectedCategory
    {
        get => _selectedCategory;
        set
        {
            if (SetProperty(ref _selectedCategory, value))
            {
                RefreshMenuItems();
            }
        }
    }

    /// <summary>
    /// The picked table is written into the current order; null clears it.
    /// </summary>
    public DiningTable? SelectedTable
    {
        get => _selectedTable;
        set
        {
            if (SetProperty(ref _selectedTable, value))
            {
                CurrentOrder.TableId = value?.Id;
                CurrentOrder.TableName = value?.Name ?? "";
            }
        }
    }

    public RestaurantOrder CurrentOrder
    {
        get => _currentOrder;
        set => SetProperty(ref _currentOrder, value);
    }

    public double ScaleWeight
    {
        get => _scaleWeight;
        set => SetProperty(ref _scaleWeight, value);
    }

    private void LoadMenu()
    {
        foreach (var d in ReadDocs("itemGroups"))
        {
            Categories.Add(new Category { Id = Str(d, "id"), Name = Str(d, "name"), NameAr = Str(d, "nameAr") });
        }

        foreach (var d in ReadDocs("items"))
        {
            var item = new MenuItem
            {
                Id = Str(d, "id"),
                No = Str(d, "no"),
                Name = Str(d, "name"),
                NameAr = Str(d, "nameAr"),
                CategoryId = Str(d, "group"),
                Price = Num(d, "price", 0) / (d.TryGetProperty("taxInclusive", out var t) && t.ValueKind == JsonValueKind.True ? 1.0 + Num(d, "taxRate", 15.0) / 100.0 : 1.0),
                TaxRate = Num(d, "taxRate", 15.0),
                Barcode = Str(d, "barcode"),
                Active = !(d.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.False)
            };
            if (item.Active) _allItems.Add(item);
        }

        foreach (var d in ReadDocs("tables"))
        {
            Tables.Add(new DiningTable
            {
                Id = Str(d, "id"),
                Number = Str(d, "no"),
                Name = Str(d, "name"),
                Section = Str(d, "section"),
                Capacity = (int)Num(d, "capacity", 4)
            });
        }

        RefreshMenuItems();
    }

    /// <summary>
    /// Returns the data bodies of a collection's documents, in the order QueryDocs gives them.
    /// </summary>
    private IEnumerable<JsonElement> ReadDocs(string collection)
    {
        var arr = _dbService.QueryDocs(collection, null);
        if (!arr.HasValue || arr.Value.ValueKind != JsonValueKind.Array) yield break;
        foreach (var el in arr.Value.EnumerateArray())
        {
            if (el.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object) yield return d;
        }
    }

    private static string Str(JsonElement d, string name) =>
        d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static double Num(JsonElement d, string name, double fallback) =>
        d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : fallback;

    private void RefreshMenuItems()
    {
        MenuItems.Clear();
        foreach (var item in _allItems.Where(i => SelectedCategory == null || i.CategoryId == SelectedCategory.Id))
        {
            MenuItems.Add(item);
        }
    }

    /// <summary>
    /// A second tap on an item already in the order raises that line's quantity instead of adding
    /// another line.
    /// </summary>
    private void AddItem(MenuItem item)
    {
        if (item == null) return;
        var line = CurrentOrder.Items.FirstOrDefault(i => i.ItemId == item.Id);
        if (line != null)
        {
            line.Quantity++;
        }
        else
        {
            CurrentOrder.Items.Add(new OrderItem
            {
                ItemId = item.Id,
                Name = item.Name,
                NameAr = item.NameAr,
                UnitPrice = item.Price,
                TaxRate = item.TaxRate,
                Quantity = 1
            });
        }
        CurrentOrder.RecalculateTotals();
    }

    private void ChangeQuantity(OrderItem line, int delta)
    {
        if (line == null) return;
        line.Quantity += delta;
        CurrentOrder.RecalculateTotals();
    }

    private void ClearOrder()
    {
        CurrentOrder.Items.Clear();
        CurrentOrder.RecalculateTotals();
    }

    /// <summary>
    /// An empty order is not checked out. The next order takes the following number, with no table
    /// and the default order type.
    /// </summary>
    private void Checkout()
    {
        var order = CurrentOrder;
        if (order.Items.Count == 0) return;

        _dbService.InsertOrder(order.OrderNumber, order.OrderType, order.TableId, order.TaxableAmount,
            order.VatAmount, order.GrandTotal, order.PaymentMethod, order.ZatcaHash);
        PrinterService.PrintReceipt("POS-80", BuildReceiptText(order));

        CurrentOrder = new RestaurantOrder { OrderNumber = order.OrderNumber + 1 };
        SelectedTable = null;
    }

    private static string BuildReceiptText(RestaurantOrder order)
    {
        var sb = new StringBuilder();
        sb.Append($"ORDER #{order.OrderNumber}\n");
        sb.Append($"{order.OrderType} {order.TableName}\n");
        sb.Append($"Date: {order.CreatedAt:yyyy-MM-dd HH:mm}\n");
        foreach (var i in order.Items)
        {
            sb.Append($"{i.Name} {i.Quantity}x {i.UnitPrice:F2} {i.TotalAmount:F2}\n");
        }
        sb.Append($"Sub Total: {order.TaxableAmount:F2} SAR\n");
        sb.Append($"VAT: {order.VatAmount:F2} SAR\n");
        sb.Append($"Grand Total: {order.GrandTotal:F2} SAR\n");
        sb.Append($"Payment: {order.PaymentMethod}");
        return sb.ToString();
    }
}
