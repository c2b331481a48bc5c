using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    // The rules the reports and postings rest on, through the TallyXml parsers and builders.
    public class RuleTests
    {
        static string Collection(string objects)
        {
            return "<ENVELOPE><BODY><DATA><COLLECTION>" + objects + "</COLLECTION></DATA></BODY></ENVELOPE>";
        }

        static string Entry(string ledger, decimal amount, string extra = "")
        {
            return "<ALLLEDGERENTRIES.LIST><LEDGERNAME>" + ledger + "</LEDGERNAME><AMOUNT>" + amount + "</AMOUNT>" + extra + "</ALLLEDGERENTRIES.LIST>";
        }

        static string Voucher(string type, string date, string number, string party, string entries, string extra = "")
        {
            return "<VOUCHER><DATE>" + date + "</DATE><VOUCHERTYPENAME>" + type + "</VOUCHERTYPENAME><VOUCHERNUMBER>" + number + "</VOUCHERNUMBER><PARTYLEDGERNAME>" + party
                + "</PARTYLEDGERNAME>" + extra + entries + "</VOUCHER>";
        }

        [Fact]
        public void FifoSettlesOpeningBalancesFirstAndKeepsOnlyTheRequestedVoucherTypes()
        {
            // Retail sits under Sundry Debtors, so ledgers in Retail must report Sundry Debtors as
            // their party type.
            string groups = Collection("<GROUP NAME=\"Sundry Debtors\"><PARENT>Current Assets</PARENT></GROUP><GROUP NAME=\"Retail\"><PARENT>Sundry Debtors</PARENT></GROUP>");
            // Alpha opens with a 400 debit, written as a negative amount.
            string ledgers = Collection("<LEDGER NAME=\"Alpha\"><PARENT>Retail</PARENT><OPENINGBALANCE>-400</OPENINGBALANCE></LEDGER><LEDGER NAME=\"Beta\"><PARENT>Retail</PARENT></LEDGER><LEDGER NAME=\"Cash\"><PARENT>Cash-in-Hand</PARENT></LEDGER>");
            // The journal J-1 would clear Alpha's remaining 1000 if it counted, but only Sales and
            // Receipt are requested, so it is dropped.
            string vouchers = Collection(Voucher("Sales", "20250405", "S-1", "Alpha", Entry("Alpha", -1000m)) + Voucher("Receipt", "20250410", "R-1", "Alpha", Entry("Alpha", 600m))
                + Voucher("Journal", "20250411", "J-1", "Alpha", Entry("Alpha", 1000m)) + Voucher("Sales", "20250412", "S-2", "Beta", Entry("Beta", -50m))
                + Voucher("Receipt", "20250413", "R-2", "Beta", Entry("Beta", 50m)));
            List<FifoOutstandingRow> rows = TallyXml.BuildFifoOutstandingRows(ledgers, groups, vouchers, "20250401", "All", new List<string> { "Sales", "Receipt" });
            FifoOutstandingRow alpha = Assert.Single(rows, r => r.partyName == "Alpha");
            Assert.Equal("S-1", alpha.billNumber);
            // The 600 receipt first clears the 400 opening balance, then 200 of S-1, leaving 800
            // outstanding on S-1.
            Assert.Equal(800m, alpha.amount);
            Assert.Equal("Sundry Debtors", alpha.partyType);
            // Beta's 50 sale is fully received, so its row is flagged as zero rather than left
            // out.
            Assert.True(Assert.Single(rows, r => r.partyName == "Beta").isZero);

            // The start date in slash form is accepted and gives the same result.
            rows = TallyXml.BuildFifoOutstandingRows(ledgers, groups, vouchers, "2025/04/01", "All", new List<string> { "Sales", "Receipt" });
            Assert.Equal("S-1", Assert.Single(rows, r => r.partyName == "Alpha").billNumber);
        }

        [Fact]
        public void Clause44HonoursOverridesCompositionPartiesAndGstApplicability()
        {
            string ledgers = Collection("<LEDGER NAME=\"Rent\"><PARENT>Indirect Expenses</PARENT><GSTAPPLICABLE>Applicable</GSTAPPLICABLE></LEDGER>"
                + "<LEDGER NAME=\"Salary\"><PARENT>Indirect Expenses</PARENT><GSTAPPLICABLE>Not Applicable</GSTAPPLICABLE></LEDGER>"
                + "<LEDGER NAME=\"Audit\"><PARENT>Professional</PARENT><GSTAPPLICABLE>Applicable</GSTAPPLICABLE><KJH_ISLEDCLAUSESLAB>Yes</KJH_ISLEDCLAUSESLAB><KJH_LEDCLAUSESLABNAME>Exclude</KJH_LEDCLAUSESLABNAME></LEDGER>"
                + "<LEDGER NAME=\"Small Shop\"><PARENT>Sundry Creditors</PARENT><GSTREGISTRATIONTYPE>Composition</GSTREGISTRATIONTYPE></LEDGER>");
            string groups = Collection("<GROUP NAME=\"Professional\"><PARENT>Overheads</PARENT></GROUP><GROUP NAME=\"Overheads\"><ISREVENUE>Yes</ISREVENUE><ISDEEMEDPOSITIVE>Yes</ISDEEMEDPOSITIVE></GROUP>");
            // A single purchase from Small Shop, a composition party, is booked to Rent, Salary
            // and Audit.
            string vouchers = Collection(Voucher("Purchase", "20250410", "P-1", "Small Shop", Entry("Small Shop", 700m) + Entry("Rent", -300m) + Entry("Salary", -200m) + Entry("Audit", -200m)));
            Dictionary<string, Clause44Row> rows = TallyXml.BuildClause44Rows(ledgers, groups, vouchers).ToDictionary(r => r.ledgerName);
            // Rent is GST applicable and bought from a composition party, so it lands in the
            // composition column.
            Assert.Equal(-300m, rows["Rent"].composition);
            // Salary is marked Not Applicable for GST, so it is excluded.
            Assert.Equal(-200m, rows["Salary"].excluded);
            // Audit is GST applicable, but its KJH_ ledger flags name the Exclude slab, and that
            // takes precedence.
            Assert.Equal(-200m, rows["Audit"].excluded);
            // The row reports Audit's immediate group, Professional, not Overheads above it, where
            // the revenue and deemed-positive flags are set.
            Assert.Equal("Professional", rows["Audit"].groupName);
        }

        [Fact]
        public void Itc01IgnoresCancelledPurchasesAndItemsWithoutStock()
        {
            string stock = Collection("<STOCKITEM NAME=\"Bolt\"><BASEUNITS>Nos</BASEUNITS><CLOSINGBALANCE>4 Nos</CLOSINGBALANCE></STOCKITEM><STOCKITEM NAME=\"Nut\"><CLOSINGBALANCE>0 Nos</CLOSINGBALANCE></STOCKITEM>");
            string item = "<ALLINVENTORYENTRIES.LIST><STOCKITEMNAME>{0}</STOCKITEMNAME><BILLEDQTY>10 Nos</BILLEDQTY><AMOUNT>-1000</AMOUNT><APPRCGST>90</APPRCGST></ALLINVENTORYENTRIES.LIST>";
            // P-2 is cancelled and P-3 buys Nut, whose closing stock is 0, so only P-1 may produce
            // a row.
            string purchases = Collection(Voucher("Purchase", "20250401", "P-1", "Vendor", string.Format(item, "Bolt"))
                + Voucher("Purchase", "20250402", "P-2", "Vendor", string.Format(item, "Bolt"), "<ISCANCELLED>Yes</ISCANCELLED>")
                + Voucher("Purchase", "20250403", "P-3", "Vendor", string.Format(item, "Nut")));
            string ledgers = Collection("<LEDGER NAME=\"Vendor\"><PARTYGSTIN>27DDDDD3333D1Z5</PARTYGSTIN></LEDGER>");
            Itc01StockRow row = Assert.Single(TallyXml.BuildItc01StockRows(stock, ledgers, purchases));
            Assert.Equal("P-1", row.invoice);
            Assert.Equal("27DDDDD3333D1Z5", row.gstin);
            // The quantity is capped at Bolt's closing stock of 4, not the 10 purchased.
            Assert.Equal(4m, row.quantity);
            // Only APPRCGST is given, yet SGST is expected at 36: 90 over 10 units is 9 a unit,
            // times the 4 in stock.
            Assert.Equal(36m, row.sgst);
        }

        [Fact]
        public void GstVoucherSignsFollowTheDirectionOfTheVoucher()
        {
            string ledgers = Collection("<LEDGER NAME=\"Alpha\"><PARENT>Sundry Debtors</PARENT><PARTYGSTIN>27AAAAA0000A1Z5</PARTYGSTIN></LEDGER>"
                + "<LEDGER NAME=\"Tax Out\"><PARENT>Duties &amp; Taxes</PARENT><GSTDUTYHEAD>Integrated Tax</GSTDUTYHEAD></LEDGER>");
            // In the credit note, the customer is credited 1180 against sales of 1000 and 180 on
            // Tax Out, whose duty head is Integrated Tax.
            string vouchers = Collection(Voucher("Credit Note", "20250420", "CN-1", "Alpha", Entry("Alpha", 1180m) + Entry("Sales", -1000m) + Entry("Tax Out", -180m))
                + Voucher("Purchase", "20250421", "P-1", "Alpha", Entry("Alpha", 1000m) + Entry("Goods", -1000m), "<ALLINVENTORYENTRIES.LIST><APPRIGST>50</APPRIGST></ALLINVENTORYENTRIES.LIST>"));
            List<TallyGstVoucherRow> rows = TallyXml.ParseEmbeddedGstVouchers(ledgers, vouchers);
            Assert.Equal("sales", rows[0].transactionType);
            // A credit note reduces sales, so its net values come out negative while the igst
            // column stays positive.
            Assert.Equal(-1180m, rows[0].netInvoiceValue);
            Assert.Equal(-180m, rows[0].netTotalTax);
            Assert.Equal(180m, rows[0].igst);
            Assert.Equal("purchase", rows[1].transactionType);
            // The purchase's tax comes from the inventory line's apportioned IGST of 50, and its
            // taxable value is the 1000 entry less that 50.
            Assert.Equal(50m, rows[1].netTotalTax);
            Assert.Equal(950m, rows[1].netTaxableValue);
        }

        [Fact]
        public void BankRowsChooseTheirVoucherTypeAndRejectBadDates()
        {
            // isContra forces the first row to a contra. The ATM withdrawal narration must give
            // the second one. The third row has neither a debit nor a credit.
            var input = new PostRequest
            {
                company = "Demo", bankLedger = "Bank", counterLedger = "Suspense",
                transactions = new List<TransactionRow>
                {
                    new TransactionRow { date = "05-04-2025", debit = 100m, narration = "Transfer to petty cash", isContra = true },
                    new TransactionRow { date = "06-04-2025", debit = 40m, narration = "ATM WDL 1234" },
                    new TransactionRow { date = "07-04-2025" }
                }
            };
            string xml = TallyXml.BuildVoucherImport(input);
            // Splitting on the marker gives one more piece than there are occurrences, so this
            // counts exactly two contra vouchers.
            Assert.Equal(2, xml.Split(new[] { "VCHTYPE=\"Contra\"" }, System.StringSplitOptions.None).Length - 1);
            // The reference is built from the row's date as yyyyMMdd plus a six-digit serial
            // starting at 1.
            Assert.Contains("<REFERENCE>PDF-20250405-000001</REFERENCE>", xml);
            // Cash must appear as a ledger in the import even though no row names it.
            Assert.Contains("<LEDGERNAME>Cash</LEDGERNAME>", xml);
            input.transactions.Add(new TransactionRow { date = "2025/04/08", credit = 5m });
            // Bank rows need dd-MM-yyyy dates, unlike the FIFO builder, which accepted the slash
            // form. Rows are counted from 1, and the empty third row raised no error.
            Assert.Equal("Invalid date on row 4.", Assert.Throws<InvalidDataException>(() => TallyXml.BuildVoucherImport(input)).Message);
        }
    }
}
