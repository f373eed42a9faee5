/*
 * Writes first-run starter documents (company, printing and POS settings, a main branch, an admin
 * and a waiter, five menu groups, ten dishes, six tables) through PutDoc, each serialized with
 * System.Text.Json and flagged for online sync. The work runs in a fixed order: a cloud-backend
 * check, approved section templates, an already-seeded check, settings plus their SQLite mirror,
 * then the remaining collections, and a final template pass. Any exception ends the method without
 * rethrowing, so documents written before the failure stay in place.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Npgsql;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using KsaRestaurantPos.Wpf.Services.License;

namespace KsaRestaurantPos.Wpf.Services.Database
{
    public partial class DatabaseService
    {
        /// <summary>
        /// Returns early in three cases: when AWS sync has a Lambda URL, when the app settings
        /// already mark the store as seeded, or when an exception is thrown. Only the second case
        /// also sanitizes company settings.
        /// </summary>
        public void SeedInitialData()
        {
            // The single try covers every write, so a failure partway through leaves a partly
            // seeded store and gives the caller no signal.
            try
            {
                // Defer lifecycle seeding to the backend in AWS mode
                if (_config.AwsSyncEnabled && !string.IsNullOrWhiteSpace(_config.AwsLambdaUrl))
                    return;

                // Runs before the seeded check, so the templates are ensured on every startup and
                // not only on first run.
                EnsureApprovedSectionTemplatesSeeded();

                // Check if already seeded
                var appSettings = GetDoc("settings", "app");
                // Counts as seeded only when the stored app document has an "exists" property
                // holding true. A missing document, a missing property or a false value falls
                // through to full seeding. A non-boolean value makes GetBoolean throw, and the
                // outer catch then ends the method.
                if (appSettings.HasValue && appSettings.Value.TryGetProperty("exists", out var exists) && exists.GetBoolean())
                {
                    // Only the already-seeded path reaches this call, and nothing after it runs on
                    // that path.
                    SanitizeCompanySettings();
                    return;
                }

                // Seed default settings
                var licensedCustomerName = LicenseService.GetActivatedCustomerName();
                // With a licensed name such as "Al Noor", the English name becomes "Al Noor" and
                // the Arabic name is left empty. With no licensed name, both get the generic
                // placeholders.
                var seedCustomerNameEn = !string.IsNullOrWhiteSpace(licensedCustomerName) ? licensedCustomerName : "Commercial Store";
                var seedCustomerNameAr = !string.IsNullOrWhiteSpace(licensedCustomerName) ? string.Empty : "متجر تجاري";
                // @default is needed because default is a C# keyword; the serialized JSON property
                // is plain "default". All three print roles point to the same default printer.
                var settings = new {
                    id = "app",
                    mode = "restaurant",
                    installationVersion = "basic",
                    posScreenLayout = "saleculator",
                    allowPosLayoutSwitch = true,
                    resetTokenOnCloseCounter = true,
                    company = new { name = seedCustomerNameEn, nameAr = seedCustomerNameAr, phone = "", vatNumber = "", currency = "SAR", country = "SA", city = "", address = "" },
                    printing = new { @default = "POS-80", autoCut = true, cashDrawer = true, roles = new { invoice = "POS-80", receipt = "POS-80", kot = "POS-80" } },
                    pos = new { showAllItems = true, showRecent = true, showFavourites = true, enableKOT = true, barcodeScan = true }
                };
                // The settings document is written first, and
                // MirrorPrimarySettingsToSqliteFallback runs right after it, before any branch,
                // user or menu data is seeded.
                PutDoc("settings", "app", JsonSerializer.Serialize(settings), syncOnline: true);
                MirrorPrimarySettingsToSqliteFallback();

                // Seed default branch
                var branch = new { id = "b_main", name = "Main Branch", code = "MAIN", active = true };
                // The branch id "b_main" is the value the admin's branches array refers to.
                PutDoc("branches", branch.id, JsonSerializer.Serialize(branch), syncOnline: true);

                // Seed default users
                var admin = new { id = "admin", name = "Administrator", email = "admin", password = "1234", role = "admin", pin = "1234", active = true, branches = new[] { "b_main" } };

                // The same admin object is stored under two keys. The staff copy at "staff_admin"
                // still carries id "admin" inside its JSON.
                PutDoc("users", "admin", JsonSerializer.Serialize(admin), syncOnline: true);
                PutDoc("staff", "staff_admin", JsonSerializer.Serialize(admin), syncOnline: true);

                // The waiter is stored only in staff and has no email, password or branches. It
                // differs from the admin, which is written to both users and staff.
                var waiter = new
                {
                    id = "staff_waiter",
                    name = "Waiter 1",
                    role = "waiter",
                    pin = "0000",
                    active = true
                };
                // A PIN of "0000" keeps its leading zeros because it is serialized as a string.
                PutDoc("staff", "staff_waiter", JsonSerializer.Serialize(waiter), syncOnline: true);

                // Seed restaurant menu (5 categories, 10 items)
                var categories = new[]
                {
                new { id = "grp_rice", name = "Rice & Biryani", nameAr = "الأرز والبرياني", active = true },
                new { id = "grp_grill", name = "Grills & Kebabs", nameAr = "المشويات والكباب", active = true },
                new { id = "grp_shawarma", name = "Shawarma & Sandwiches", nameAr = "الشاورما والسندويشات", active = true },
                new { id = "grp_appetizers", name = "Appetizers & Salads", nameAr = "المقبلات والسلطات", active = true },
                new { id = "grp_drinks", name = "Beverages & Juices", nameAr = "المشروبات والعصائر", active = true }
            };
                foreach (var c in categories)
                {
                    // Each group is keyed by its id. The items below point to these ids through
                    // their group field and repeat the English name in category.
                    PutDoc("itemGroups", c.id, JsonSerializer.Serialize(c), syncOnline: true);
                }

                // Each item stores one price three times (price, saleRate, rate) and the 15% rate
                // twice, with both inclusive flags true. Read as tax-inclusive, the 25.00 biryani
                // splits into about 21.74 net and 3.26 tax.
                var items = new[]
                {
                new { id = "itm_biryani_chk", no = "101", name = "Chicken Biryani", nameAr = "برياني دجاج", group = "grp_rice", category = "Rice & Biryani", price = 25.00, saleRate = 25.00, rate = 25.00, tax = 15.00, taxRate = 15.00, taxInclusive = true, rateInclusiveTax = true, active = true, barcode = "10101" },
                new { id = "itm_mandi_mutton", no = "102", name = "Mutton Mandi", nameAr = "مندي لحم", group = "grp_rice", category = "Rice & Biryani", price = 45.00, saleRate = 45.00, rate = 45.00, tax = 15.00, taxRate = 15.00, taxInclusive = true, rateInclusiveTax = true, active = true, barcode = "10102" },
                new { id = "itm_mix_grill", no = "103", name = "Mixed Grill Platter", nameAr = "مشاوي مشكلة", group = "grp_grill", category = "Grills & Kebabs", price = 55.00, saleRate = 55.00, rate = 55.00, tax = 15.00, taxRate = 15.00, taxInclusive = true, rateInclusiveTax = true, active = true, barcode = "10103" },
                new { id = "itm_shish_tawook", no = "104", name = "Shish Tawook", nameAr = "شيش طاووق", group = "grp_grill", category = "Grills & Kebabs", price = 32.00, saleRate = 32.00, rate = 32.00, tax = 15.00, taxRate = 15.00, taxInclusive = true, rateInclusiveTax = true, active = true, barcode = "10104" },
                new { id = "itm_shawarma_plate", no = "105", name = "Shawarma Arabic Plate", nameAr = "صحن شاورما عربي", group = "grp_shawarma", category = "Shawarma & Sandwiches", price = 20.00, saleRate = 20.00, rate = 20.00, tax = 15.00, taxRate = 15.00, taxInclusive = true, rateInclusiveTax = true, active = true, barcode = "10105" },
                new { id = "itm_shawarma_wrap", no = "106", name = "Shawarma Sandwich", nameAr = "سندويش شاورما", group = "grp_shawarma", category = "Shawarma & Sandwiches", price = 9.00, saleRate = 9.00, rate = 9.00, tax = 15.00, taxRate = 15.00, taxInclusive = true, rateInclusiveTax = true, active = true, barcode = "10106" },
                new { id = "itm_hummus", no = "107", name = "Hummus with Tahina", nameAr = "حمص بالطحينة", group = "grp_appetizers", category = "Appetizers & Salads", price = 12.00, saleRate = 12.00, rate = 12.00, tax = 15.00, taxRate = 15.00, taxInclusive = true, rateInclusiveTax = true, active = true, barcode = "10107" },
                new { id = "itm_fattoush", no = "108", name = "Fattoush Salad", nameAr = "سلطة فتوش", group = "grp_appetizers", category = "Appetizers & Salads", price = 14.00, saleRate = 14.00, rate = 14.00, tax = 15.00, taxRate = 15.00, taxInclusive = true, rateInclusiveTax = true, active = true, barcode = "10108" },
                new { id = "itm_orange_juice", no = "109", name = "Fresh Orange Juice", nameAr = "عصير برتقال طازج", group = "grp_drinks", category = "Beverages & Juices", price = 10.00, saleRate = 10.00, rate = 10.00, tax = 15.00, taxRate = 15.00, taxInclusive = true, rateInclusiveTax = true, active = true, barcode = "10109" },
                new { id = "itm_soft_drink", no = "110", name = "Soft Drink 330ml", nameAr = "مشروب غازي", group = "grp_drinks", category = "Beverages & Juices", price = 4.00, saleRate = 4.00, rate = 4.00, tax = 15.00, taxRate = 15.00, taxInclusive = true, rateInclusiveTax = true, active = true, barcode = "11010" }
            };
                foreach (var it in items)
                {
                    // Items are keyed by id, so running this again would overwrite a record with
                    // the same id instead of adding a duplicate.
                    PutDoc("items", it.id, JsonSerializer.Serialize(it), syncOnline: true);
                }

                // Seed default restaurant tables
                var tables = new[]
                {
                new { id = "tbl_1", no = "1", name = "Table 1 (Family)", capacity = 4, section = "Family", active = true },
                new { id = "tbl_2", no = "2", name = "Table 2 (Family)", capacity = 6, section = "Family", active = true },
                new { id = "tbl_3", no = "3", name = "Table 3 (Family)", capacity = 4, section = "Family", active = true },
                new { id = "tbl_4", no = "4", name = "Table 4 (Singles)", capacity = 2, section = "Singles", active = true },
                new { id = "tbl_5", no = "5", name = "Table 5 (Singles)", capacity = 4, section = "Singles", active = true },
                new { id = "tbl_6", no = "6", name = "Table 6 (VIP)", capacity = 8, section = "VIP", active = true }
            };
                foreach (var tbl in tables)
                {
                    // Tables carry section names (Family, Singles, VIP) as plain strings, not
                    // references to another collection.
                    PutDoc("tables", tbl.id, JsonSerializer.Serialize(tbl), syncOnline: true);
                }

                // This second call repeats the one at the top on the first-run path. It runs only
                // if every write above succeeded.
                EnsureApprovedSectionTemplatesSeeded();
            }
            catch (Exception) { }
        }

    }
}
