/*
 * Checks the intercompany flow end to end. Vouchers are seeded in Source Co, listed through
 * /intercompany/vouchers and copied into Target Co through /intercompany/transfer, and the target
 * is then exported to see what arrived. Companies seeds matching ledgers on both sides plus a
 * custom IC Purchase type. Request builds the body that both routes share, including the
 * voucher-type and ledger mappings. A sales-to-purchase mapping brings amounts across with
 * inverted signs, while a journal-to-journal mapping keeps them and alters rather than duplicates
 * on a repeated send.
 */
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    // The intercompany routes: vouchers read from the source company, prepared and imported into the target.
    public class IntercompanyTests
    {
        const string Source = "Source Co", Target = "Target Co";

        /// <summary>
        /// Each source ledger has a counterpart in the target: the customer Target Co Ltd becomes
        /// the supplier Source Co Ltd, and Sales Local becomes Purchase Local.
        /// </summary>
        static Harness Companies()
        {
            var h = new Harness(Source, Target);
            h.Import(Source, Harness.Ledger("Target Co Ltd", "Sundry Debtors") + Harness.Ledger("Sales Local", "Sales Accounts"));
            h.Import(Target, Harness.Ledger("Source Co Ltd", "Sundry Creditors") + Harness.Ledger("Purchase Local", "Purchase Accounts")
                + "<VOUCHERTYPE NAME=\"IC Purchase\" ACTION=\"Create\"><NAME>IC Purchase</NAME><PARENT>Purchase</PARENT></VOUCHERTYPE>");
            return h;
        }

        /// <summary>
        /// The period is fixed to April 2025 except for fromDate, which a test moves past toDate to
        /// trigger the validation error. A null voucherIds takes every voucher of the mapped type
        /// in the period. Ledger mappings carry the source voucher type, so they only apply to the
        /// type given here.
        /// </summary>
        static object Request(Harness h, string type, string target, string sourceNature, string targetNature, long[] voucherIds = null, string fromDate = "2025-04-01")
        {
            return new
            {
                sourceCompany = Source, targetCompany = Target, fromDate, toDate = "2025-04-30", tallyPort = h.TallyPort, voucherIds,
                mappings = new[] { new { sourceVoucherType = type, targetVoucherType = target, sourceNature, targetNature } },
                ledgerMappings = new[]
                {
                    new { sourceVoucherType = type, sourceLedger = "Target Co Ltd", targetLedger = "Source Co Ltd" },
                    new { sourceVoucherType = type, sourceLedger = "Sales Local", targetLedger = "Purchase Local" }
                }
            };
        }

        static XElement[] Vouchers(Harness h, string company)
        {
            return XDocument.Parse(h.Export(company, "Voucher")).Descendants("VOUCHER").ToArray();
        }

        static decimal Amount(XElement voucher, string ledger)
        {
            // Single throws unless the ledger appears in exactly one entry, so this also checks
            // that no ledger was split or repeated.
            return decimal.Parse(voucher.Elements("ALLLEDGERENTRIES.LIST").Single(e => (string)e.Element("LEDGERNAME") == ledger).Element("AMOUNT").Value, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void SalesAreTransferredAsPurchasesWithInvertedAmountsAndMappedLedgers()
        {
            using (var h = Companies())
            {
                // The party is debited (negative) and the sales ledger credited, following Tally's
                // sign convention.
                h.Import(Source, Harness.Voucher("Sales", "20250410", "S-1", "Target Co Ltd", -1000, "Sales Local", 1000)
                    + Harness.Voucher("Sales", "20250412", "S-2", "Target Co Ltd", -250, "Sales Local", 250));
                dynamic[] types = h.Call("/intercompany/voucher-types", new { company = Target, tallyPort = h.TallyPort });
                // IC Purchase is created with Purchase as its parent, and the route must report it
                // with the same Purchase nature as the built-in type.
                Assert.Equal("Purchase", types.Single(t => t["name"] == "Purchase")["nature"]);
                Assert.Equal("Purchase", types.Single(t => t["name"] == "IC Purchase")["nature"]);

                object request = Request(h, "Sales", "IC Purchase", "Sales", "Purchase");
                dynamic listed = h.Call("/intercompany/vouchers", request);
                dynamic[] rows = listed["vouchers"];
                Assert.Equal(new[] { "S-1", "S-2" }, rows.Select(r => (string)r["voucherNumber"]).ToArray());
                // The listed amounts are positive even though the party's entries are -1000 and
                // -250.
                Assert.Equal(new[] { 1000m, 250m }, rows.Select(r => (decimal)r["amount"]).ToArray());
                // Sales into Purchase is an opposite-nature pair, which is the case where amounts
                // are inverted on transfer.
                Assert.All(rows, r => Assert.True(r["opposite"]));
                // Expected in name order, not in the party-first order of the vouchers' entries.
                Assert.Equal(new[] { "Sales Local", "Target Co Ltd" }, ((dynamic[])listed["ledgers"]).Select(l => (string)l["sourceLedger"]).ToArray());

                dynamic result = h.Call("/intercompany/transfer", request);
                Assert.Equal(200, h.LastStatus);
                Assert.Equal(2, result["Created"]);
                XElement[] purchases = Vouchers(h, Target);
                Assert.Equal(2, purchases.Length);
                Assert.All(purchases, v => Assert.Equal("IC Purchase", (string)v.Element("VOUCHERTYPENAME")));
                Assert.All(purchases, v => Assert.Equal("Source Co Ltd", (string)v.Element("PARTYLEDGERNAME")));
                // Inverted against the source: the party's -1000 debit arrives as +1000 on Source
                // Co Ltd, and Sales Local's +1000 credit arrives as -1000 on Purchase Local.
                Assert.Equal(new[] { 1000m, 250m }, purchases.Select(v => Amount(v, "Source Co Ltd")).ToArray());
                Assert.Equal(new[] { -1000m, -250m }, purchases.Select(v => Amount(v, "Purchase Local")).ToArray());
                // Only the prefix is checked here; the Master ID value itself is checked in the
                // journal test.
                Assert.StartsWith("[Transferred from Source Co; source voucher S-1; Master ID ", (string)purchases[0].Element("NARRATION"));

                // A period from 2025-05-01 to 2025-04-30 must be refused with 400 and a message in
                // the error field.
                dynamic error = h.Call("/intercompany/vouchers", Request(h, "Sales", "IC Purchase", "Sales", "Purchase", null, "2025-05-01"));
                Assert.Equal(400, h.LastStatus);
                Assert.Equal("From date cannot be after To date.", error["error"]);
            }
        }

        [Fact]
        public void ASelectedJournalKeepsItsSignsLosesSourceIdsAndIsAlteredWhenSentAgain()
        {
            using (var h = Companies())
            {
                // A source GUID, an ALTERID and a narration are added so the test can see which of
                // them survive the copy.
                string journal = Harness.Voucher("Journal", "20250415", "J-1", "Target Co Ltd", -500, "Sales Local", 500)
                    .Replace("</VOUCHER>", "<GUID>source-guid-1</GUID><ALTERID>7</ALTERID><NARRATION>Cost share</NARRATION></VOUCHER>");
                // The second journal differs only in its number and GUID, giving two candidates
                // from which one is picked by id.
                h.Import(Source, journal + journal.Replace("J-1", "J-2").Replace("source-guid-1", "source-guid-2"));
                object all = Request(h, "Journal", "Journal", "Journal", "Journal");
                dynamic[] rows = h.Call("/intercompany/vouchers", all)["vouchers"];
                // Journal to journal is not an opposite pair, so amounts keep their signs on
                // transfer.
                Assert.All(rows, r => Assert.False(r["opposite"]));
                long id = (long)rows.Single(r => r["voucherNumber"] == "J-2")["id"];

                object selected = Request(h, "Journal", "Journal", "Journal", "Journal", new[] { id });
                Assert.Equal(1, h.Call("/intercompany/transfer", selected)["Created"]);
                XElement copy = Assert.Single(Vouchers(h, Target));
                Assert.Equal(-500m, Amount(copy, "Source Co Ltd"));
                Assert.Equal(500m, Amount(copy, "Purchase Local"));
                Assert.Null(copy.Element("ALTERID"));
                Assert.NotEqual("source-guid-2", (string)copy.Element("GUID"));
                // The target voucher number is built from the source id, while the source number
                // moves into REFERENCE.
                Assert.StartsWith("ICT-" + id + "-", (string)copy.Element("VOUCHERNUMBER"));
                Assert.Equal("J-2", (string)copy.Element("REFERENCE"));
                // The transfer marker follows the existing narration after a space rather than
                // replacing it.
                Assert.Equal("Cost share [Transferred from Source Co; source voucher J-2; Master ID " + id + "]", (string)copy.Element("NARRATION"));

                // Sending the same selection again updates the existing copy: nothing is created,
                // one voucher is altered, and the target still holds a single voucher.
                dynamic again = h.Call("/intercompany/transfer", selected);
                Assert.Equal(0, again["Created"]);
                Assert.Equal(1, again["Altered"]);
                Assert.Single(Vouchers(h, Target));
            }
        }
    }
}
