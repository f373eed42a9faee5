/*
 * Seeds two section-based print layouts and wires them into the app settings. Each layout is an
 * anonymous object that System.Text.Json serializes into a document in the "sectionPrintTemplates"
 * collection. A stored document is overwritten only when HasValidTemplateDoc finds no designer
 * flag and no elements in it. The settings "app" document is then reloaded as a dictionary,
 * patched with "tpl:"-prefixed template ids and cleaned of marker company values, and written back
 * only if something changed, followed by a copy into SQLite. Every public method swallows all
 * exceptions, so callers never see a failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Npgsql;
using Microsoft.Data.Sqlite;

namespace KsaRestaurantPos.Wpf.Services.Database
{
    public partial class DatabaseService
    {
        // Keeps Arabic text unescaped, so the company markers below can match it.
        private static readonly JsonSerializerOptions RelaxedJson = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        /// <summary>
        /// Safe to call on every start: every write is guarded by a check of what is already
        /// stored, so a second run with nothing missing writes nothing. The now argument stamps
        /// only the two "sec-" default documents; the "active-" documents and the settings use the
        /// current UTC clock instead.
        /// </summary>
        public void EnsureApprovedSectionTemplatesSeeded(long now = 1000L)
        {
            // Decides whether a stored template should be kept. For example, a document with
            // exists true, an object data, no flags and "elements": [] returns false and gets
            // reseeded, while the same document with "designerLocked": true returns true and is
            // left alone.
            bool HasValidTemplateDoc(JsonElement? docSnap)
            {
                // The snapshot shape read here is an object with an "exists" boolean and a "data"
                // payload; a missing snapshot or exists false counts as not valid.
                if (!docSnap.HasValue || !docSnap.Value.TryGetProperty("exists", out var existsProp) || !existsProp.GetBoolean())
                    return false;

                // A data value that is present but not a JSON object, such as a string or an
                // array, is treated the same as no document.
                if (!docSnap.Value.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Object)
                    return false;

                // Only the JSON literal true counts; a string "true" or the number 1 does not
                // match ValueKind.True and falls through to the next check.
                if (dataEl.TryGetProperty("updatedByDesigner", out var byDesigner) && byDesigner.ValueKind == JsonValueKind.True)
                    return true;

                if (dataEl.TryGetProperty("designerLocked", out var lockedProp) && lockedProp.ValueKind == JsonValueKind.True)
                    return true;

                // A non-empty elements array is enough to keep a document even without designer
                // flags, so an existing layout with content is not replaced by the seed.
                if (dataEl.TryGetProperty("elements", out var elements) && elements.ValueKind == JsonValueKind.Array && elements.GetArrayLength() > 0)
                    return true;

                return false;
            }

            // The catch at the end of this try discards every exception, so an error part way
            // through leaves whatever writes had already happened and stops the remaining steps
            // silently.
            try
            {
                // The elements share one coordinate space in which left 10 plus width 260 ends at
                // 270. The PH column headers and the DT fields use the same columns so headers sit
                // over values: 10–62, 64–116, 118–158 and 160–270, with 2-unit gaps. Each PF row
                // puts a value at 10–68, Arabic text at 70–174 and English text at 176–270. The
                // Net row narrows to 10–75 and 76–98 wide. The two DT name fields stack at top 2
                // and top 19 in the same column.
                var zatcaElements = new object[]
                {
                new { id = "zatca_ar_name", sec = "IH", type = "field", fieldKey = "Company Arabic Name", text = "Company Arabic Name", left = 10, top = 6, width = 260, height = 22, font = "Arial", size = 14.0, bold = true, align = "center" },
                new { id = "zatca_en_name", sec = "IH", type = "field", fieldKey = "Company Name", text = "Company Name", left = 10, top = 30, width = 260, height = 18, font = "Arial", size = 10.5, bold = true, align = "center" },
                new { id = "zatca_phone", sec = "IH", type = "field", fieldKey = "Company Contact", text = "PH : Phone", left = 10, top = 50, width = 260, height = 16, font = "Arial", size = 8.5, bold = false, align = "center" },
                new { id = "zatca_vat", sec = "IH", type = "field", fieldKey = "Company Tax ID", text = "VAT : Tax ID", left = 10, top = 68, width = 260, height = 16, font = "Arial", size = 8.5, bold = false, align = "center" },
                new { id = "zatca_token", sec = "IH", type = "field", fieldKey = "Token : #", text = "Token :  0101", left = 10, top = 88, width = 260, height = 26, font = "Arial", size = 16.0, bold = true, align = "center" },
                new { id = "zatca_tax_title", sec = "IH", type = "label", text = "فاتورة ضريبية مبسطة\nSIMPLIFIED TAX INVOICE", left = 10, top = 116, width = 260, height = 22, font = "Arial", size = 10.0, bold = true, align = "center" },

                new { id = "zatca_inv_meta", sec = "PH", type = "field", fieldKey = "Invoice Meta", text = "Invoice Meta", left = 10, top = 4, width = 260, height = 42, font = "Arial", size = 8.5, bold = false, align = "left" },
                new { id = "zatca_ph_cust", sec = "PH", type = "field", fieldKey = "Customer Name", text = "Cash Customer", left = 10, top = 48, width = 260, height = 16, font = "Arial", size = 8.5, bold = true, align = "center", hide = "If Blank" },
                new { id = "zatca_ph_div1", sec = "PH", type = "divider", text = "", left = 10, top = 66, width = 260, height = 2 },
                new { id = "zatca_th_ar_amount", sec = "PH", type = "label", text = "الاجمالي\nTotal", left = 10, top = 70, width = 52, height = 28, font = "Arial", size = 8.0, bold = true, align = "left" },
                new { id = "zatca_th_ar_rate", sec = "PH", type = "label", text = "سعرالوحدة\nPrice", left = 64, top = 70, width = 52, height = 28, font = "Arial", size = 8.0, bold = true, align = "center" },
                new { id = "zatca_th_ar_qty", sec = "PH", type = "label", text = "الكمية\nQty", left = 118, top = 70, width = 40, height = 28, font = "Arial", size = 8.0, bold = true, align = "center" },
                new { id = "zatca_th_ar_item", sec = "PH", type = "label", text = "البيان\nItem Description", left = 160, top = 70, width = 110, height = 28, font = "Arial", size = 8.0, bold = true, align = "right" },
                new { id = "zatca_ph_div2", sec = "PH", type = "divider", text = "", left = 10, top = 100, width = 260, height = 2 },

                new { id = "zatca_dt_amount", sec = "DT", type = "field", fieldKey = "Item NetTotal", text = "Item NetTotal", left = 10, top = 6, width = 52, height = 20, font = "Arial", size = 10.0, bold = true, align = "left", format = "Currency" },
                new { id = "zatca_dt_rate", sec = "DT", type = "field", fieldKey = "Item Rate", text = "Item Rate", left = 64, top = 6, width = 52, height = 20, font = "Arial", size = 9.5, bold = false, align = "center", format = "Currency" },
                new { id = "zatca_dt_qty", sec = "DT", type = "field", fieldKey = "Item Qty", text = "Item Qty", left = 118, top = 6, width = 40, height = 20, font = "Arial", size = 9.5, bold = true, align = "center", format = "Number" },
                new { id = "zatca_dt_name_ar", sec = "DT", type = "field", fieldKey = "Item Arabic Name", text = "Item Arabic Name", left = 160, top = 2, width = 110, height = 18, font = "Arial", size = 11.0, bold = true, align = "right" },
                new { id = "zatca_dt_name_en", sec = "DT", type = "field", fieldKey = "Item Name", text = "Item Name", left = 160, top = 19, width = 110, height = 15, font = "Arial", size = 8.0, bold = false, align = "right" },

                new { id = "zatca_pf_div1", sec = "PF", type = "divider", text = "", left = 10, top = 2, width = 260, height = 2 },
                new { id = "zatca_pf_qty_val", sec = "PF", type = "field", fieldKey = "Item Total Qty", text = "Total Qty", left = 10, top = 8, width = 58, height = 18, font = "Arial", size = 9.0, bold = true, align = "left" },
                new { id = "zatca_pf_qty_ar", sec = "PF", type = "label", text = "عدد القطع", left = 70, top = 8, width = 104, height = 18, font = "Arial", size = 8.5, bold = false, align = "center" },
                new { id = "zatca_pf_qty_en", sec = "PF", type = "label", text = "Total Qty", left = 176, top = 8, width = 94, height = 18, font = "Arial", size = 8.5, bold = false, align = "right" },
                new { id = "zatca_pf_gross_val", sec = "PF", type = "field", fieldKey = "Sub Total", text = "Sub Total", left = 10, top = 28, width = 58, height = 18, font = "Arial", size = 9.0, bold = false, align = "left", format = "Currency" },
                new { id = "zatca_pf_gross_ar", sec = "PF", type = "label", text = "قيمة الفاتورة", left = 70, top = 28, width = 104, height = 18, font = "Arial", size = 8.5, bold = false, align = "center" },
                new { id = "zatca_pf_gross_en", sec = "PF", type = "label", text = "Gross Total", left = 176, top = 28, width = 94, height = 18, font = "Arial", size = 8.5, bold = false, align = "right" },
                new { id = "zatca_pf_tax_val", sec = "PF", type = "field", fieldKey = "Tax Amount", text = "Tax Amount", left = 10, top = 48, width = 58, height = 18, font = "Arial", size = 9.0, bold = false, align = "left", format = "Currency" },
                new { id = "zatca_pf_tax_ar", sec = "PF", type = "label", text = "ضريبة القيمه 15%", left = 70, top = 48, width = 104, height = 18, font = "Arial", size = 8.5, bold = false, align = "center" },
                new { id = "zatca_pf_tax_en", sec = "PF", type = "label", text = "VAT Amount 15%", left = 176, top = 48, width = 94, height = 18, font = "Arial", size = 8.5, bold = false, align = "right" },
                new { id = "zatca_pf_div2", sec = "PF", type = "divider", text = "", left = 10, top = 68, width = 260, height = 2 },
                new { id = "zatca_pf_net_val", sec = "PF", type = "field", fieldKey = "Net Total", text = "Net Total", left = 10, top = 74, width = 65, height = 24, font = "Arial", size = 13.0, bold = true, align = "left", format = "Currency" },
                new { id = "zatca_pf_net_ar", sec = "PF", type = "label", text = "الصافي", left = 76, top = 74, width = 98, height = 24, font = "Arial", size = 13.0, bold = true, align = "center" },
                new { id = "zatca_pf_net_en", sec = "PF", type = "label", text = "Net Total", left = 176, top = 74, width = 94, height = 24, font = "Arial", size = 12.0, bold = true, align = "right" },

                new { id = "zatca_if_info", sec = "IF", type = "label", text = "Cashier: Cashier   Station: POS-1", left = 10, top = 8, width = 260, height = 16, font = "Arial", size = 8.0, bold = false, align = "center" },
                new { id = "zatca_if_refund", sec = "IF", type = "label", text = "Refund with bills only", left = 10, top = 26, width = 260, height = 16, font = "Arial", size = 8.0, bold = false, align = "center" },
                new { id = "zatca_if_qr", sec = "IF", type = "qrcode", qrType = "zatca", text = "ZATCA QR Code", fieldKey = "QR Code", left = 95, top = 46, width = 90, height = 90, align = "center" },
                new { id = "zatca_if_visit", sec = "IF", type = "label", text = "شكراً لزيارتكم / Thank You, Visit Again !", left = 10, top = 142, width = 260, height = 18, font = "Arial", size = 9.0, bold = true, align = "center" },
                new { id = "zatca_if_cut", sec = "IF", type = "label", text = "✄ - - - - - - - - Paper Cut Line - - - - - - - - ✄", left = 10, top = 162, width = 260, height = 16, font = "Arial", size = 7.5, bold = false, align = "center" }
                };

                // Each section height covers its lowest element. IH is 140 against 116+22=138, PH
                // is 102 against the divider at 100+2=102, DT is 36 against 19+15=34, PF is 104
                // against 74+24=98, and IF is 180 against 162+16=178. Changing an element's top or
                // height may require raising the matching section height.
                var secZatcaDoc = new
                {
                    id = "sec-zatca-thermal-80-default",
                    name = "ZATCA Full Arabic Thermal (80mm)",
                    format = "section",
                    vType = "SAL",
                    paperType = "Thermal",
                    paperWidth = 80,
                    paperHeight = 0,
                    printerType = "Advanced",
                    printCopies = 1,
                    itemsPerPage = 0,
                    itemsGap = 36,
                    alignBarsToLeft = true,
                    sections = new { IH = new { height = 140 }, PH = new { height = 102 }, DT = new { height = 36 }, PF = new { height = 104 }, IF = new { height = 180 } },
                    elements = zatcaElements
                };

                // The ticket uses two columns: 10–194 for the item name and 196–270 for the
                // quantity. The header rows split the width into 10–138 and 140–270. The same id
                // values are reused only within this array; the two layouts have distinct id
                // prefixes.
                var kotElements = new object[]
                {
                new { id = "kot_token", sec = "IH", type = "field", fieldKey = "Token : #", text = "Token : #", left = 10, top = 6, width = 260, height = 28, font = "Courier New, monospace", size = 19.0, bold = true, align = "center" },
                new { id = "kot_type", sec = "IH", type = "field", fieldKey = "Order Type", text = "Order Type", left = 10, top = 36, width = 260, height = 22, font = "Arial", size = 16.0, bold = true, align = "center" },

                new { id = "kot_kitchen", sec = "PH", type = "field", fieldKey = "Kitchen", text = "Kitchen", left = 10, top = 4, width = 128, height = 16, font = "Arial", size = 9.5, bold = false, align = "left" },
                new { id = "kot_table", sec = "PH", type = "field", fieldKey = "Table", text = "Table", left = 140, top = 4, width = 130, height = 16, font = "Arial", size = 9.5, bold = true, align = "right" },
                new { id = "kot_staff", sec = "PH", type = "field", fieldKey = "Staff", text = "Staff", left = 10, top = 22, width = 128, height = 16, font = "Arial", size = 9.5, bold = false, align = "left" },
                new { id = "kot_time", sec = "PH", type = "field", fieldKey = "Order Time", text = "Order Time", left = 140, top = 22, width = 130, height = 16, font = "Arial", size = 9.5, bold = false, align = "right" },
                new { id = "kot_order", sec = "PH", type = "field", fieldKey = "Order No", text = "Order No", left = 10, top = 40, width = 128, height = 16, font = "Arial", size = 9.5, bold = false, align = "left" },
                new { id = "kot_date", sec = "PH", type = "field", fieldKey = "Order Date", text = "Order Date", left = 140, top = 40, width = 130, height = 16, font = "Arial", size = 9.5, bold = false, align = "right" },
                new { id = "kot_ph_div1", sec = "PH", type = "divider", text = "", left = 10, top = 58, width = 260, height = 2 },
                new { id = "kot_hdr_item", sec = "PH", type = "label", text = "ITEM", left = 10, top = 62, width = 184, height = 18, font = "Arial", size = 10.0, bold = true, align = "left" },
                new { id = "kot_hdr_qty", sec = "PH", type = "label", text = "QTY", left = 196, top = 62, width = 74, height = 18, font = "Arial", size = 10.0, bold = true, align = "right" },
                new { id = "kot_ph_div2", sec = "PH", type = "divider", text = "", left = 10, top = 82, width = 260, height = 2 },

                new { id = "kot_item_name", sec = "DT", type = "field", fieldKey = "Numbered Item Name", text = "Numbered Item Name", left = 10, top = 2, width = 184, height = 20, font = "Arial", size = 11.0, bold = true, align = "left" },
                new { id = "kot_item_qty", sec = "DT", type = "field", fieldKey = "Item Qty (x Qty)", text = "Item Qty (x Qty)", left = 196, top = 2, width = 74, height = 20, font = "Courier New, monospace", size = 13.0, bold = true, align = "right" },

                new { id = "kot_pf_div", sec = "PF", type = "divider", text = "", left = 10, top = 2, width = 260, height = 2 },
                new { id = "kot_note_val", sec = "PF", type = "field", fieldKey = "KOT Note", text = "KOT Note", left = 10, top = 8, width = 260, height = 18, font = "Arial", size = 9.5, bold = true, align = "left", hide = "If Blank" },

                new { id = "kot_cut", sec = "IF", type = "label", text = "✂ - - - - - - - - KOT Cut Line - - - - - - - - ✂", left = 10, top = 4, width = 260, height = 16, font = "Courier New, monospace", size = 7.5, bold = false, align = "center" }
                };

                // Section heights again cover their lowest element. IH is 62 against 36+22=58, PH
                // is 86 against 82+2=84, DT is 24 against 2+20=22, PF is 32 against 8+18=26, and
                // IF is 22 against 4+16=20.
                var kotDoc = new
                {
                    id = "sec-kot-thermal-80-default",
                    name = "Kitchen Order Ticket (KOT 80mm)",
                    format = "section",
                    vType = "KOT",
                    paperType = "Thermal",
                    paperWidth = 80,
                    paperHeight = 0,
                    printerType = "Advanced",
                    printCopies = 1,
                    itemsPerPage = 0,
                    itemsGap = 16,
                    alignBarsToLeft = true,
                    sections = new { IH = new { height = 62 }, PH = new { height = 86 }, DT = new { height = 24 }, PF = new { height = 32 }, IF = new { height = 22 } },
                    elements = kotElements
                };

                // Both layouts are serialized once up front and reused for the "sec-" documents;
                // the "active-" documents below are built and serialized separately because their
                // id and vType differ.
                string zatcaDocJson = JsonSerializer.Serialize(secZatcaDoc);
                string kotDocJson = JsonSerializer.Serialize(kotDoc);

                // Each layout is written under its fixed "sec-" id before the settings are pointed
                // at "tpl:" ids of the same name further down.
                if (!HasValidTemplateDoc(GetDoc("sectionPrintTemplates", "sec-zatca-thermal-80-default")))
                {
                    PutDoc("sectionPrintTemplates", "sec-zatca-thermal-80-default", zatcaDocJson, now, true);
                }

                // This array is used twice: here to create "active-" documents and later to fill
                // voucherTemplates, so adding a type here affects both places.
                string[] voucherTypes = { "SAL", "ORD", "POS" };
                foreach (var vType in voucherTypes)
                {
                    // Each voucher type gets its own "active-{type}" document, checked on its own.
                    // If only "active-ORD" is missing or empty, only that one is written.
                    if (!HasValidTemplateDoc(GetDoc("sectionPrintTemplates", $"active-{vType}")))
                    {
                        // Same page settings and the same zatcaElements array as secZatcaDoc; only
                        // id and vType vary per loop pass, so the serialized documents differ in
                        // those two fields.
                        var autoDoc = new
                        {
                            id = $"active-{vType}",
                            name = "ZATCA Full Arabic Thermal (80mm)",
                            format = "section",
                            vType = vType,
                            paperType = "Thermal",
                            paperWidth = 80,
                            paperHeight = 0,
                            printerType = "Advanced",
                            printCopies = 1,
                            itemsPerPage = 0,
                            itemsGap = 36,
                            alignBarsToLeft = true,
                            sections = new { IH = new { height = 140 }, PH = new { height = 102 }, DT = new { height = 36 }, PF = new { height = 104 }, IF = new { height = 180 } },
                            elements = zatcaElements
                        };
                        // Stamped with the current time rather than the now argument, unlike the
                        // default document above.
                        PutDoc("sectionPrintTemplates", $"active-{vType}", JsonSerializer.Serialize(autoDoc), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true);
                    }
                }

                // The ticket default and its active copy follow the same keep-or-write rule as the
                // receipt layouts, under a single "KOT" voucher type.
                if (!HasValidTemplateDoc(GetDoc("sectionPrintTemplates", "sec-kot-thermal-80-default")))
                {
                    PutDoc("sectionPrintTemplates", "sec-kot-thermal-80-default", kotDocJson, now, true);
                }

                if (!HasValidTemplateDoc(GetDoc("sectionPrintTemplates", "active-KOT")))
                {
                    // Mirrors kotDoc with the "active-KOT" id; the elements and section heights
                    // must stay in step with kotDoc by hand, since they are written out twice.
                    var autoDocKot = new
                    {
                        id = "active-KOT",
                        name = "Kitchen Order Ticket (KOT 80mm)",
                        format = "section",
                        vType = "KOT",
                        paperType = "Thermal",
                        paperWidth = 80,
                        paperHeight = 0,
                        printerType = "Advanced",
                        printCopies = 1,
                        itemsPerPage = 0,
                        itemsGap = 16,
                        alignBarsToLeft = true,
                        sections = new { IH = new { height = 62 }, PH = new { height = 86 }, DT = new { height = 24 }, PF = new { height = 32 }, IF = new { height = 22 } },
                        elements = kotElements
                    };
                    PutDoc("sectionPrintTemplates", "active-KOT", JsonSerializer.Serialize(autoDocKot), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true);
                }

                // Update settings
                var settingsSnap = GetDoc("settings", "app");
                // A missing or non-existing settings document is left alone; this method never
                // creates settings from nothing.
                if (settingsSnap.HasValue && settingsSnap.Value.TryGetProperty("exists", out var sExists) && sExists.GetBoolean())
                {
                    if (settingsSnap.Value.TryGetProperty("data", out var sData))
                    {
                        // Deserializing into Dictionary<string, object> leaves every value as a
                        // JsonElement, so nested objects such as voucherTemplates and company need
                        // their own re-parse before keys can be set in them.
                        string rawJson = sData.GetRawText();
                        // Tracks whether any default was actually filled in, so an already
                        // complete settings document is not rewritten.
                        bool changed = false;

                        var settingsDict = JsonSerializer.Deserialize<Dictionary<string, object>>(rawJson) ?? new Dictionary<string, object>();

                        Dictionary<string, object>? vtDict = null;
                        // Only a JSON object is re-parsed into a dictionary. Any other kind, such
                        // as a string, still arrives as a JsonElement, so the "as" cast yields
                        // null and the value is replaced by a fresh dictionary holding only the
                        // defaults set below.
                        if (settingsDict.TryGetValue("voucherTemplates", out object? vtValue))
                        {
                            if (vtValue is JsonElement elem && elem.ValueKind == JsonValueKind.Object)
                                vtDict = JsonSerializer.Deserialize<Dictionary<string, object>>(elem.GetRawText());
                            else
                                vtDict = vtValue as Dictionary<string, object>;
                        }
                        if (vtDict == null) vtDict = new Dictionary<string, object>();

                        foreach (var k in voucherTypes)
                        {
                            // A key counts as unset when it is absent or blank after ToString. A
                            // JsonElement holding JSON null gives an empty string, so a stored
                            // null is also filled in, while any existing non-blank value is kept.
                            if (!vtDict.TryGetValue(k, out var val) || val == null || string.IsNullOrWhiteSpace(val.ToString()))
                            {
                                vtDict[k] = "tpl:sec-zatca-thermal-80-default";
                                changed = true;
                            }
                        }

                        // The kitchen ticket type is filled separately because it points at the
                        // other layout id.
                        if (!vtDict.TryGetValue("KOT", out var kotVal) || kotVal == null || string.IsNullOrWhiteSpace(kotVal.ToString()))
                        {
                            vtDict["KOT"] = "tpl:sec-kot-thermal-80-default";
                            changed = true;
                        }
                        // Assigned back even when nothing changed; this only matters if changed is
                        // set true by a later step, because the dictionary is written only then.
                        settingsDict["voucherTemplates"] = vtDict;

                        // posBillPrintFormat follows the same blank test as the voucher entries
                        // and receives the receipt layout id.
                        if (!settingsDict.TryGetValue("posBillPrintFormat", out var pbpVal) || pbpVal == null || string.IsNullOrWhiteSpace(pbpVal.ToString()))
                        {
                            settingsDict["posBillPrintFormat"] = "tpl:sec-zatca-thermal-80-default";
                            changed = true;
                        }

                        // Unlike the checks above there is no blank test here. A stored JSON null
                        // arrives as a JsonElement rather than a C# null, so only a missing key
                        // gets the true default.
                        if (!settingsDict.TryGetValue("resetTokenOnCloseCounter", out var rtVal) || rtVal == null)
                        {
                            settingsDict["resetTokenOnCloseCounter"] = true;
                            changed = true;
                        }

                        // Read before the company check; a blank result means the company name is
                        // never overwritten below.
                        string activatedCustomer = KsaRestaurantPos.Wpf.Services.License.LicenseService.GetActivatedCustomerName();
                        if (settingsDict.TryGetValue("company", out var companyObj) && companyObj != null)
                        {
                            // Re-serializing the JsonElement gives JSON text to search for the
                            // marker strings, so a match anywhere in the company object, not only
                            // in name, triggers the cleanup. The relaxed encoder keeps Arabic
                            // text unescaped, so the Arabic marker can match.
                            string companyJson = JsonSerializer.Serialize(companyObj, RelaxedJson);
                            if (companyJson.Contains("Al-Bustan Restaurant", StringComparison.OrdinalIgnoreCase) ||
                                companyJson.Contains("مطعم البستان", StringComparison.OrdinalIgnoreCase) ||
                                companyJson.Contains("King Fahd Road", StringComparison.OrdinalIgnoreCase) ||
                                companyJson.Contains("310123456700003", StringComparison.OrdinalIgnoreCase))
                            {
                                var co = JsonSerializer.Deserialize<Dictionary<string, object>>(companyJson) ?? new Dictionary<string, object>();
                                // A missing name or a JSON null name both become an empty string
                                // here, which the next test treats as replaceable.
                                string cname = co.TryGetValue("name", out var n) ? (n?.ToString() ?? "") : "";
                                // The name is replaced when it contains one of the markers or is
                                // blank, and only if a non-blank activated customer name is
                                // available; otherwise it stays as it was.
                                if (cname.Contains("Al-Bustan", StringComparison.OrdinalIgnoreCase) || cname.Contains("مطعم البستان", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(cname))
                                {
                                    if (!string.IsNullOrWhiteSpace(activatedCustomer))
                                    {
                                        co["name"] = activatedCustomer;
                                    }
                                }
                                // Each of the four fields is cleared independently and only when
                                // its own marker matches, so fields the user already changed are
                                // kept.
                                if (co.TryGetValue("nameAr", out var nameAr) && nameAr?.ToString()?.Contains("البستان") == true) co["nameAr"] = "";
                                if (co.TryGetValue("phone", out var phone) && phone?.ToString()?.Contains("123 4567") == true) co["phone"] = "";
                                // vatNumber needs an exact match with the literal, while the other
                                // fields use a substring test.
                                if (co.TryGetValue("vatNumber", out var vat) && vat?.ToString() == "310123456700003") co["vatNumber"] = "";
                                if (co.TryGetValue("address", out var addr) && addr?.ToString()?.Contains("King Fahd Road") == true) co["address"] = "";
                                // The cleaned dictionary replaces the company value even when no
                                // field actually matched, because the marker hit in the serialized
                                // text is what sets changed.
                                settingsDict["company"] = co;
                                changed = true;
                            }
                        }

                        // One write covers every settings change above, and the SQLite copy is
                        // refreshed only after that write.
                        if (changed)
                        {
                            long stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                            PutDoc("settings", "app", JsonSerializer.Serialize(settingsDict), stamp, true);
                            // The copy step reads the settings back through GetDoc instead of
                            // reusing settingsDict, so it stores whatever the primary store
                            // returns.
                            MirrorPrimarySettingsToSqliteFallback();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies the settings "app" document from the active server database into the local SQLite
        /// docs table. It keeps the primary's updatedAt stamp so both stores carry the same
        /// timestamp.
        /// </summary>
        public void MirrorPrimarySettingsToSqliteFallback()
        {
            try
            {
                // With neither server flag set there is nothing to copy; this also makes the call
                // a no-op when SQLite is already the primary store.
                if (!_isPostgresActive && !_isSqlServerActive) return;

                var snap = GetDoc("settings", "app");
                if (snap.HasValue && snap.Value.TryGetProperty("exists", out var exists) && exists.GetBoolean())
                {
                    // GetProperty throws when "data" or "updatedAt" is missing, and that exception
                    // is swallowed by the catch, so the copy is simply skipped.
                    var data = snap.Value.GetProperty("data").GetRawText();
                    long stamp = snap.Value.GetProperty("updatedAt").GetInt64();

                    // A fresh connection is opened and disposed per call, independent of any
                    // connection the primary store uses.
                    using (var conn = new SqliteConnection(_sqliteConnectionString))
                    {
                        conn.Open();
                        // This is an SQLite upsert: a new row is inserted, or an existing
                        // ('settings', 'app') row has its data and updated_at replaced. It relies
                        // on docs having a unique key over (collection, id), without which ON
                        // CONFLICT has no target.
                        using (var cmd = new SqliteCommand("INSERT INTO docs (collection, id, data, updated_at) VALUES ('settings', 'app', @data, @stamp) ON CONFLICT(collection, id) DO UPDATE SET data = excluded.data, updated_at = excluded.updated_at;", conn))
                        {
                            // Values go in as parameters, so the settings JSON is never spliced
                            // into the SQL text.
                            cmd.Parameters.AddWithValue("@data", data);
                            cmd.Parameters.AddWithValue("@stamp", stamp);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Standalone version of the company cleanup in EnsureApprovedSectionTemplatesSeeded,
        /// without the template steps. It also creates a company object when none exists.
        /// </summary>
        public void SanitizeCompanySettings()
        {
            try
            {
                var snap = GetDoc("settings", "app");
                // Returns without writing when the settings document is absent, does not exist or
                // has no data property.
                if (!snap.HasValue || !snap.Value.TryGetProperty("exists", out var exists) || !exists.GetBoolean() || !snap.Value.TryGetProperty("data", out var dataProp))
                    return;

                // Written with the relaxed encoder, since the raw text GetDoc returns has Arabic
                // escaped and the Arabic marker would never match it.
                string rawJson = JsonSerializer.Serialize(dataProp, RelaxedJson);
                // A quick scan of the whole settings text, not only the company part; if none of
                // the markers appears anywhere, nothing is parsed or written.
                if (!rawJson.Contains("Al-Bustan Restaurant", StringComparison.OrdinalIgnoreCase) &&
                    !rawJson.Contains("مطعم البستان", StringComparison.OrdinalIgnoreCase) &&
                    !rawJson.Contains("King Fahd Road", StringComparison.OrdinalIgnoreCase) &&
                    !rawJson.Contains("310123456700003", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var settingsDict = JsonSerializer.Deserialize<Dictionary<string, object>>(rawJson) ?? new Dictionary<string, object>();
                string activatedCustomer = KsaRestaurantPos.Wpf.Services.License.LicenseService.GetActivatedCustomerName();

                if (settingsDict.TryGetValue("company", out var companyObj) && companyObj != null)
                {
                    // The company value is a JsonElement, so it goes through serialize then
                    // deserialize to become an editable dictionary.
                    var co = JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(companyObj)) ?? new Dictionary<string, object>();
                    string cname = co.TryGetValue("name", out var n) ? (n?.ToString() ?? "") : "";
                    // Unlike the seeding method, only the Latin marker and a blank name trigger
                    // the rename here; an Arabic-only marker in name is kept.
                    if (cname.Contains("Al-Bustan", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(cname))
                    {
                        if (!string.IsNullOrWhiteSpace(activatedCustomer))
                        {
                            co["name"] = activatedCustomer;
                        }
                    }
                    // Same per-field clearing rules as in the seeding method: substring tests for
                    // nameAr, phone and address, and an exact match for vatNumber.
                    if (co.TryGetValue("nameAr", out var nameAr) && nameAr?.ToString()?.Contains("البستان") == true) co["nameAr"] = "";
                    if (co.TryGetValue("phone", out var phone) && phone?.ToString()?.Contains("123 4567") == true) co["phone"] = "";
                    if (co.TryGetValue("vatNumber", out var vat) && vat?.ToString() == "310123456700003") co["vatNumber"] = "";
                    if (co.TryGetValue("address", out var addr) && addr?.ToString()?.Contains("King Fahd Road") == true) co["address"] = "";

                    // The company object is always replaced on this path, even when no field
                    // matched, because the earlier scan may have matched text outside company.
                    settingsDict["company"] = co;
                }
                else
                {
                    // When there is no company object and no activated customer name, the settings
                    // are still rewritten below unchanged, with a new stamp.
                    if (!string.IsNullOrWhiteSpace(activatedCustomer))
                    {
                        // A new company object gets the activated name, fixed "SAR" and "SA"
                        // values and empty strings for the other keys read elsewhere in this file.
                        settingsDict["company"] = new Dictionary<string, object>
                        {
                            { "name", activatedCustomer },
                            { "nameAr", "" },
                            { "phone", "" },
                            { "vatNumber", "" },
                            { "currency", "SAR" },
                            { "country", "SA" },
                            { "city", "" },
                            { "address", "" }
                        };
                    }
                }

                // Reached only after a marker was found, so the write and the SQLite copy happen
                // on every such call, whether or not a field actually changed.
                long stamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                PutDoc("settings", "app", JsonSerializer.Serialize(settingsDict), stamp, true);
                MirrorPrimarySettingsToSqliteFallback();
            }
            catch (Exception)
            {
            }
        }
    }
}
