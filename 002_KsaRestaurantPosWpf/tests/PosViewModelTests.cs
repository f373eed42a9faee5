using System;
using System.IO;
using System.Linq;
using System.Text;
using KsaRestaurantPos.Wpf.Common;
using KsaRestaurantPos.Wpf.Models;
using KsaRestaurantPos.Wpf.Services.Hardware;
using KsaRestaurantPos.Wpf.ViewModels;
using TormeVo;
using Xunit;

namespace KsaRestaurantPos.Wpf.Tests
{
    [Collection("DatabaseService")]
    public class PosViewModelTests : IDisposable
    {
        private readonly TestStore _store = new TestStore("Sqlite");
        private readonly string _printerFolder;
        private readonly PosViewModel _vm;

        public PosViewModelTests()
        {
            // A spooler folder with the receipt printer the till prints to.
            _printerFolder = Path.Combine(_store.Folder, "spool", "POS-80");
            Directory.CreateDirectory(_printerFolder);
            File.WriteAllText(Path.Combine(_printerFolder, "port"), "USB001");
            Environment.SetEnvironmentVariable("TORMEVO_SPOOLER_DIR", Path.GetDirectoryName(_printerFolder));
            RawSpoolerEngine.GetPrinters(forceRescan: true);

            // Built as MainViewModel builds it.
            _vm = new PosViewModel(_store.Db, new ScaleService());
        }

        public void Dispose() => _store.Dispose();

        private MenuItem Item(string id) => _vm.MenuItems.First(i => i.Id == id);
        private string[] Receipts() => Directory.GetFiles(_printerFolder, "*.prn");
        private long OrderRows() => (long)_store.SqliteScalar("SELECT COUNT(*) FROM Orders")!;

        [Fact]
        public void CheckoutStoresTheOrderPrintsItsReceiptAndStartsTheNextOrder()
        {
            Assert.Equal(5, _vm.Categories.Count);
            Assert.Equal(10, _vm.MenuItems.Count);
            Assert.Equal(6, _vm.Tables.Count);

            _vm.SelectedCategory = _vm.Categories.First(c => c.Id == "grp_rice");
            Assert.Equal(new[] { "itm_biryani_chk", "itm_mandi_mutton" }, _vm.MenuItems.Select(i => i.Id).OrderBy(x => x));

            _vm.AddItemCommand.Execute(Item("itm_biryani_chk"));
            _vm.AddItemCommand.Execute(Item("itm_biryani_chk"));
            _vm.AddItemCommand.Execute(Item("itm_mandi_mutton"));
            _vm.SelectedTable = _vm.Tables.First(t => t.Id == "tbl_2");
            _vm.CurrentOrder.OrderType = "Takeaway";

            // 2 x 25 + 45 = 95 with VAT, 12.39 of it VAT.
            Assert.Equal(2, _vm.CurrentOrder.Items.Count);
            Assert.Equal(95.00, _vm.CurrentOrder.GrandTotal, 2);

            _vm.CheckoutCommand.Execute(null);

            Assert.Equal("1001|Takeaway|tbl_2|82.61|12.39|95.0|Cash",
                _store.SqliteScalar("SELECT OrderNumber || '|' || OrderType || '|' || TableId || '|' || ROUND(TaxableAmount, 2) || '|' || ROUND(VatAmount, 2) || '|' || ROUND(GrandTotal, 2) || '|' || PaymentMethod FROM Orders"));

            var receipt = Encoding.ASCII.GetString(File.ReadAllBytes(Assert.Single(Receipts())));
            Assert.Contains("ORDER #1001", receipt);
            Assert.Contains("Chicken Biryani 2x 21.74 50.00", receipt);
            Assert.Contains("Grand Total: 95.00 SAR", receipt);

            Assert.Equal(1002, _vm.CurrentOrder.OrderNumber);
            Assert.Empty(_vm.CurrentOrder.Items);
            Assert.Null(_vm.SelectedTable);
            Assert.Null(_vm.CurrentOrder.TableId);
        }

        [Fact]
        public void EveryOrderChangeRefreshesTotalsAndAnEmptyOrderIsNotCheckedOut()
        {
            var order = _vm.CurrentOrder;
            int totalNotices = 0;
            order.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(RestaurantOrder.GrandTotal)) totalNotices++; };

            _vm.AddItemCommand.Execute(Item("itm_hummus"));
            _vm.AddItemCommand.Execute(Item("itm_soft_drink"));
            var hummus = order.Items[0];
            _vm.IncreaseQuantityCommand.Execute(hummus);
            Assert.Equal(2, hummus.Quantity);
            _vm.DecreaseQuantityCommand.Execute(hummus);
            _vm.DecreaseQuantityCommand.Execute(hummus);
            Assert.Equal(1, hummus.Quantity);
            Assert.Equal(2, order.Items.Count);

            _vm.RemoveItemCommand.Execute(order.Items[1]);
            Assert.Equal(new[] { "itm_hummus" }, order.Items.Select(i => i.ItemId));
            Assert.Equal(12.0, order.GrandTotal, 2);

            _vm.ClearOrderCommand.Execute(null);
            Assert.Empty(order.Items);
            Assert.Equal(0, order.GrandTotal);
            Assert.Equal(7, totalNotices);

            _vm.CheckoutCommand.Execute(null);
            Assert.Equal(0, OrderRows());
            Assert.Empty(Receipts());
            Assert.Same(order, _vm.CurrentOrder);
        }

        // A command on a number bound with no command parameter runs with 0, the value CanExecute allowed.
        [Fact]
        public void ValueTypeCommandWithoutParameterRunsWithTheDefault()
        {
            int? run = null;
            var command = new RelayCommand<int>(n => run = n, n => n == 0);

            Assert.True(command.CanExecute(null));
            command.Execute(null);
            Assert.Equal(0, run);
        }
    }
}
