using System.Linq;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    // The report and list routes, each against data imported into the stand-in first.
    public class ReportTests
    {
        const string Company = "Demo Traders";

        static Harness Traders()
        {
            var h = new Harness(Company);
            // Local Vendor has no GSTIN or registration type, which makes it the unregistered
            // party; Purchase 18% and Repairs are marked GST applicable.
            h.Import(Company, "<UNIT NAME=\"Nos\"><NAME>Nos</NAME></UNIT>"
                + Harness.Ledger("Alpha Traders", "Sundry Debtors", "<PARTYGSTIN>27AAAAA0000A1Z5</PARTYGSTIN><GSTREGISTRATIONTYPE>Regular</GSTREGISTRATIONTYPE>")
                + Harness.Ledger("Beta Supplies", "Sundry Creditors", "<PARTYGSTIN>27BBBBB1111B1Z5</PARTYGSTIN><GSTREGISTRATIONTYPE>Regular</GSTREGISTRATIONTYPE>")
                + Harness.Ledger("Local Vendor", "Sundry Creditors")
                + Harness.Ledger("Sales 18%", "Sales Accounts")
                + Harness.Ledger("Purchase 18%", "Purchase Accounts", "<GSTAPPLICABLE>Applicable</GSTAPPLICABLE>")
                + Harness.Ledger("Repairs", "Indirect Expenses", "<GSTAPPLICABLE>Applicable</GSTAPPLICABLE>")
                + Harness.Ledger("Input CGST", "Duties &amp; Taxes") + Harness.Ledger("Input SGST", "Duties &amp; Taxes")
                + Harness.Ledger("Output CGST", "Duties &amp; Taxes") + Harness.Ledger("Output SGST", "Duties &amp; Taxes")
                + "<STOCKITEM NAME=\"Widget\"><NAME>Widget</NAME><BASEUNITS>Nos</BASEUNITS></STOCKITEM>");
            return h;
        }

        static string Purchase(string date, string number, int quantity, decimal amount)
        {
            // For an amount of 1000, tax is 90 and the party is credited 1180. Each input tax
            // ledger is debited -90. The stock line and its Purchase 18% allocation carry -1000,
            // and the same 90 is recorded as apportioned CGST and SGST.
            decimal tax = amount * 0.09m;
            return Harness.Voucher("Purchase", date, number, "Beta Supplies", amount + 2 * tax, "Input CGST", -tax, "Input SGST", -tax).Replace("</VOUCHER>",
                "<ALLINVENTORYENTRIES.LIST><STOCKITEMNAME>Widget</STOCKITEMNAME><ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE><BILLEDQTY>" + quantity + " Nos</BILLEDQTY><AMOUNT>" + (-amount)
                + "</AMOUNT><APPRCGST>" + tax + "</APPRCGST><APPRSGST>" + tax + "</APPRSGST><ACCOUNTINGALLOCATIONS.LIST><LEDGERNAME>Purchase 18%</LEDGERNAME><AMOUNT>" + (-amount)
                + "</AMOUNT></ACCOUNTINGALLOCATIONS.LIST></ALLINVENTORYENTRIES.LIST></VOUCHER>");
        }

        [Fact]
        public void GstVouchersAndGstr2BPurchasesComeFromTheCompanysVouchers()
        {
            using (var h = Traders())
            {
                h.Import(Company, Purchase("20250410", "P-1", 10, 1000m)
                    + Harness.Voucher("Sales", "20250412", "S-1", "Alpha Traders", -2360, "Sales 18%", 2000, "Output CGST", 180, "Output SGST", 180)
                    + Harness.Voucher("Sales", "20250512", "S-2", "Alpha Traders", -118, "Sales 18%", 100, "Output CGST", 9, "Output SGST", 9));
                var period = new { company = Company, fromDate = "2025-04-01", toDate = "2025-04-30", tallyPort = h.TallyPort };
                dynamic[] rows = h.Call("/gst/vouchers", period);
                // S-2 is dated in May, outside the April period, so only P-1 and S-1 come back.
                Assert.Equal(2, rows.Length);
                dynamic sale = rows.Single(r => r["transactionType"] == "sales");
                // 2360 = 2000 taxable + 180 CGST + 180 SGST.
                Assert.Equal(2360m, (decimal)sale["invoiceValue"]);
                Assert.Equal(360m, (decimal)sale["totalTax"]);
                Assert.Equal(2000m, (decimal)sale["netTaxableValue"]);
                dynamic purchase = rows.Single(r => r["transactionType"] == "purchase");
                // 1000 + 90 + 90; the GSTIN is the one set on the Beta Supplies ledger.
                Assert.Equal(1180m, (decimal)purchase["invoiceValue"]);
                Assert.Equal("27BBBBB1111B1Z5", purchase["gstin"]);

                dynamic[] purchases = h.Call("/gstr2b/purchases", period);
                Assert.Equal("P-1", Assert.Single(purchases)["invoiceNumber"]);
                // The 90 CGST charged on P-1's 1000.
                Assert.Equal(90m, (decimal)purchases[0]["cgst"]);

                // The voucher is located by number, type and its current yyyyMMdd date.
                // newReference must then show up as the invoice number that the purchases route
                // returns.
                dynamic[] results = h.Call("/gstr2b/update", new { company = Company, tallyPort = h.TallyPort, updates = new[] { new { voucherNumber = "P-1", voucherType = "Purchase", oldDate = "20250410", newReference = "INV/77" } } });
                Assert.True(results[0]["Success"]);
                Assert.Equal("INV/77", h.Call("/gstr2b/purchases", period)[0]["invoiceNumber"]);

                // An empty company name must be refused with 400.
                h.Call("/gst/vouchers", new { company = "", tallyPort = h.TallyPort });
                Assert.Equal(400, h.LastStatus);
            }
        }

        [Fact]
        public void Itc01TakesTheClosingStockFromTheLatestPurchases()
        {
            using (var h = Traders())
            {
                // Ten Widgets are bought on P-1 for 1000 and five on P-2 for 500, then eight are
                // sold, which leaves seven in stock.
                h.Import(Company, Purchase("20250410", "P-1", 10, 1000m) + Purchase("20250420", "P-2", 5, 500m)
                    + Harness.Voucher("Sales", "20250425", "S-1", "Alpha Traders", -800, "Sales 18%", 800).Replace("</VOUCHER>",
                        "<ALLINVENTORYENTRIES.LIST><STOCKITEMNAME>Widget</STOCKITEMNAME><ISDEEMEDPOSITIVE>No</ISDEEMEDPOSITIVE><BILLEDQTY>8 Nos</BILLEDQTY><AMOUNT>0</AMOUNT></ALLINVENTORYENTRIES.LIST></VOUCHER>"));
                dynamic[] rows = h.Call("/itc01", new { company = Company, fromDate = "20250401", toDate = "20260331", tallyPort = h.TallyPort });
                // Stock is assigned to the newest purchase first: all 5 of P-2, then 2 of P-1's
                // 10.
                Assert.Equal(new[] { "P-2", "P-1" }, rows.Select(r => (string)r["invoice"]).ToArray());
                Assert.Equal(new[] { 5m, 2m }, rows.Select(r => (decimal)r["quantity"]).ToArray());
                // P-1 cost 100 a unit, so 2 units are 200 taxable; its 90 CGST over 10 units is 9
                // a unit, giving 18.
                Assert.Equal(200m, (decimal)rows[1]["taxableValue"]);
                Assert.Equal(18m, (decimal)rows[1]["cgst"]);
            }
        }

        [Fact]
        public void Clause44SplitsExpensesByThePartysRegistration()
        {
            using (var h = Traders())
            {
                // Repairs is charged on P-1 from Beta Supplies, a regular GSTIN holder, and on P-2
                // from Local Vendor, which has no GSTIN; the sale touches no expense ledger.
                h.Import(Company, Harness.Voucher("Purchase", "20250410", "P-1", "Beta Supplies", 1180, "Repairs", -1000, "Input CGST", -90, "Input SGST", -90)
                    + Harness.Voucher("Purchase", "20250411", "P-2", "Local Vendor", 300, "Repairs", -300)
                    + Harness.Voucher("Sales", "20250412", "S-1", "Alpha Traders", -500, "Sales 18%", 500));
                dynamic[] rows = h.Call("/clause44", new { company = Company, fromDate = "20250401", toDate = "20260331", tallyPort = h.TallyPort });
                // Only Repairs is expected, so neither the tax ledgers nor Sales 18% may produce a
                // row.
                dynamic repairs = Assert.Single(rows);
                Assert.Equal("Repairs", repairs["ledgerName"]);
                // The amounts keep Tally's debit-negative sign.
                Assert.Equal(-1000m, (decimal)repairs["otherRegistered"]);
                Assert.Equal(-300m, (decimal)repairs["unregistered"]);
                Assert.Equal(2, repairs["vouchers"].Length);
            }
        }

        [Fact]
        public void FifoSettlesTheOldestBillsFirst()
        {
            using (var h = Traders())
            {
                // Alpha's bills are S-1 for 1000 and S-2 for 500, and the sales order O-1 must not
                // count as one. The 1200 receipt clears S-1 and 200 of S-2, leaving 300 Dr. Beta
                // Supplies is a creditor, so the Sundry Debtors filter drops its payment.
                h.Import(Company, Harness.Voucher("Sales", "20250401", "S-1", "Alpha Traders", -1000, "Sales 18%", 1000)
                    + Harness.Voucher("Sales", "20250405", "S-2", "Alpha Traders", -500, "Sales 18%", 500)
                    + Harness.Voucher("Sales Order", "20250402", "O-1", "Alpha Traders", -700, "Sales 18%", 700)
                    + Harness.Voucher("Receipt", "20250410", "R-1", "Alpha Traders", 1200, "Cash", -1200)
                    + Harness.Voucher("Payment", "20250411", "Y-1", "Beta Supplies", -50, "Cash", 50));
                dynamic[] rows = h.Call("/fifo", new { company = Company, fromDate = "20250401", toDate = "20260331", partyType = "Sundry Debtors", tallyPort = h.TallyPort });
                dynamic open = Assert.Single(rows);
                Assert.Equal("S-2", open["billNumber"]);
                Assert.Equal(300m, (decimal)open["amount"]);
                Assert.Equal("Dr", open["balanceType"]);

                // A four-digit fromDate is not a valid date.
                h.Call("/fifo", new { company = Company, fromDate = "2025", toDate = "20260331", tallyPort = h.TallyPort });
                Assert.Equal(400, h.LastStatus);
            }
        }

        [Fact]
        public void MastersListsEachKindThroughItsOwnRequest()
        {
            using (var h = Traders())
            {
                object[] ledgers = h.Call("/masters", new { company = Company, type = "Ledger", tallyPort = h.TallyPort });
                Assert.Contains("Alpha Traders", ledgers);
                Assert.Contains("Cash", ledgers);
                Assert.Equal(new object[] { "Widget" }, h.Call("/masters", new { company = Company, type = "StockItem", tallyPort = h.TallyPort }));
                Assert.Equal(new object[] { "Nos" }, h.Call("/masters", new { company = Company, type = "Unit", tallyPort = h.TallyPort }));
                // Main Location is likewise present without any import.
                Assert.Contains("Main Location", h.Call("/masters", new { company = Company, type = "Godown", tallyPort = h.TallyPort }));
                dynamic error = h.Call("/masters", new { company = Company, type = "Planet", tallyPort = h.TallyPort });
                Assert.Equal(400, h.LastStatus);
                Assert.Equal("Unsupported Tally master type.", error["error"]);
            }
        }
    }
}
