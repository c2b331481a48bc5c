using Xunit;

namespace OfflineTallyConnector.Tests
{
    // The direct postings: 26AS TDS entries, their comparison, ledger TANs and bank statements.
    public class PostingTests
    {
        const string Company = "Demo Traders";

        [Fact]
        public void Form26AsEntriesArePostedMatchedAndTheirTanKept()
        {
            using (var h = new Harness(Company))
            {
                // &amp; is the escaped form of & that the XML body needs.
                h.Import(Company, Harness.Ledger("TDS Receivable", "Loans &amp; Advances (Asset)") + Harness.Ledger("Alpha Traders", "Sundry Debtors"));
                // The 26AS dates here are day-month-year with dashes.
                var transactions = new[]
                {
                    new { date = "30-06-2025", tan = "ABCD12345E", partyName = "Gamma Ltd", amount = 100m, section = "194C" },
                    new { date = "15-07-2025", tan = "ABCD12345E", partyName = "Gamma Ltd", amount = 50m, section = "194C" }
                };
                dynamic posted = h.Call("/26as/post", new { company = Company, tdsLedger = "TDS Receivable", tallyPort = h.TallyPort, transactions });
                Assert.True(posted["Success"]);
                Assert.Equal(2, posted["Created"]);
                // After posting, the TAN is expected in a ledger's DESCRIPTION.
                Assert.Contains("<DESCRIPTION>ABCD12345E</DESCRIPTION>", h.Export(Company, "Ledger"));

                // Rows come back in request order. Row a matches the 15-07 entry of 50. Row b has
                // the right TAN and date but 120 against the 100 posted. Row c uses a TAN that
                // nothing was posted for.
                dynamic[] rows = h.Call("/26as/compare", new
                {
                    company = Company, tdsLedger = "TDS Receivable", tallyPort = h.TallyPort,
                    transactions = new[]
                    {
                        new { key = "a", tan = "ABCD12345E", date = "15-07-2025", amount = 50m, depositedAmount = 50m },
                        new { key = "b", tan = "ABCD12345E", date = "30-06-2025", amount = 120m, depositedAmount = 120m },
                        new { key = "c", tan = "WXYZ98765Q", date = "30-06-2025", amount = 100m, depositedAmount = 100m }
                    }
                });
                Assert.Equal(new[] { true, false, false }, new[] { (bool)rows[0]["matched"], (bool)rows[1]["matched"], (bool)rows[2]["matched"] });
                // A matched row names the party ledger that the TDS was posted against.
                Assert.Equal("Gamma Ltd", rows[0]["partyLedger"]);
                Assert.Equal("Not available in Tally", rows[2]["status"]);

                // The TAN is sent in lower case with spaces and must come back as PQRS54321K,
                // upper-cased with the spaces removed.
                dynamic tan = h.Call("/26as/ledger-tan", new { company = Company, ledgerName = "Alpha Traders", tan = "pqrs 54321 k", tallyPort = h.TallyPort });
                Assert.Equal(1, tan["Altered"]);
                Assert.Contains("<DESCRIPTION>PQRS54321K</DESCRIPTION>", h.Export(Company, "Ledger"));

                // This is the earlier post request without tdsLedger.
                dynamic error = h.Call("/26as/post", new { company = Company, tallyPort = h.TallyPort, transactions });
                Assert.Equal(400, h.LastStatus);
                Assert.Equal("Select at least one TDS ledger from Tally.", error["error"]);
            }
        }

        [Fact]
        public void BankStatementRowsBecomePaymentReceiptAndContraVouchers()
        {
            using (var h = new Harness(Company))
            {
                h.Import(Company, Harness.Ledger("HDFC Bank", "Bank Accounts") + Harness.Ledger("Suspense", "Suspense A/c"));
                // Between them the three rows must yield a Payment, a Receipt and a Contra
                // voucher, and that is all the assertions below check.
                dynamic result = h.Call("/bank/post", new
                {
                    company = Company, bankLedger = "HDFC Bank", counterLedger = "Suspense", tallyPort = h.TallyPort,
                    transactions = new[]
                    {
                        new { date = "01-04-2025", debit = 500m, credit = 0m, narration = "Rent April" },
                        new { date = "02-04-2025", debit = 0m, credit = 700m, narration = "NEFT from Alpha" },
                        new { date = "03-04-2025", debit = 0m, credit = 300m, narration = "CASH DEPOSIT BY SELF" }
                    }
                });
                Assert.Equal(3, result["Created"]);
                string vouchers = h.Export(Company, "Voucher");
                foreach (string type in new[] { "Payment", "Receipt", "Contra" })
                    Assert.Contains("<VOUCHERTYPENAME>" + type + "</VOUCHERTYPENAME>", vouchers);

                // Rows are counted from 1, so the only row is reported as Row 1.
                dynamic error = h.Call("/bank/post", new { company = Company, bankLedger = "HDFC Bank", counterLedger = "Suspense", tallyPort = h.TallyPort, transactions = new[] { new { date = "01-04-2025", debit = 5m, credit = 5m } } });
                Assert.Equal(400, h.LastStatus);
                Assert.Equal("Row 1 contains both debit and credit.", error["error"]);
            }
        }
    }
}
