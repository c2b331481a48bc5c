/*
 * Posts GST documents through /gst/post and polls /gst/job until the job reaches a given state.
 * The tests cover the journal check on a second identical post, a job that waits while Tally is
 * down, and a saved job that a newly started server takes up. Requests are built as anonymous
 * objects, then serialized and read back, so the server gets the same JSON a client would send.
 */
using System;
using System.Web.Script.Serialization;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    // The background GST posting job: posting, the journal check, waiting for Tally and resuming.
    public class GstPostingTests
    {
        const string Company = "Demo Traders";

        /// <summary>
        /// Two invoices from one supplier GSTIN, each with 9% CGST and 9% SGST, for example 90 each
        /// on a taxable 1000.
        /// </summary>
        static object Request(int tallyPort)
        {
            return new
            {
                company = Company, tallyPort, cgstLedger = "Input CGST", sgstLedger = "Input SGST",
                purchaseLedgers = new { _18 = "Purchase 18%" },
                documents = new[]
                {
                    new { date = "2025-04-10", number = "INV-1", gstin = "27CCCCC2222C1Z5", tradeName = "Gamma Supplies", taxable = 1000m, cgst = 90m, sgst = 90m },
                    new { date = "2025-04-12", number = "INV-2", gstin = "27CCCCC2222C1Z5", tradeName = "Gamma Supplies", taxable = 500m, cgst = 45m, sgst = 45m }
                }
            };
        }

        static string Json(object request)
        {
            // An anonymous type cannot have a property named 18, so _18 is renamed in the JSON to
            // give purchaseLedgers the key '18'.
            return new JavaScriptSerializer().Serialize(request).Replace("\"_18\"", "\"18\"");
        }

        static void ImportLedgers(Harness h)
        {
            // The ampersand in the group name is written as &amp; for the import XML.
            h.Import(Company, Harness.Ledger("Purchase 18%", "Purchase Accounts") + Harness.Ledger("Input CGST", "Duties &amp; Taxes") + Harness.Ledger("Input SGST", "Duties &amp; Taxes"));
        }

        static dynamic Post(Harness h, object request)
        {
            // The JSON is turned back into dictionaries so the key '18' reaches the server. The
            // wait returns only once the job is completed.
            dynamic job = h.Call("/gst/post", new JavaScriptSerializer().DeserializeObject(Json(request)));
            return h.WaitFor("/gst/job?id=" + (string)job["id"], j => j["state"] == "completed");
        }

        [Fact]
        public void DocumentsArePostedForANewSupplierAndNotPostedTwice()
        {
            using (var h = new Harness(Company))
            {
                ImportLedgers(h);
                dynamic job = Post(h, Request(h.TallyPort));
                Assert.Equal("completed", job["state"]);
                Assert.Equal(2, job["created"]);
                // A ledger was created for the new supplier, carrying its GSTIN.
                Assert.Contains("<PARTYGSTIN>27CCCCC2222C1Z5</PARTYGSTIN>", h.Export(Company, "Ledger"));
                string vouchers = h.Export(Company, "Voucher");
                Assert.Contains("<REFERENCE>INV-1</REFERENCE>", vouchers);
                Assert.Contains("<REFERENCE>INV-2</REFERENCE>", vouchers);

                // The same request gives the same signature, so both documents count as already
                // posted and none is created.
                dynamic again = Post(h, Request(h.TallyPort));
                Assert.Equal("completed", again["state"]);
                Assert.Equal(2, again["alreadyPosted"]);
                Assert.Equal(0, again["created"]);

                // A request with no documents is refused outright.
                h.Call("/gst/post", new { company = Company, tallyPort = h.TallyPort, documents = new object[0] });
                Assert.Equal(400, h.LastStatus);

                // The credit note request names no ledgers, so these sales and tax ledgers are
                // imported before it is posted.
                h.Import(Company, Harness.Ledger("Sales 18%", "Sales Accounts") + Harness.Ledger("CGST 9%", "Duties &amp; Taxes") + Harness.Ledger("SGST 9%", "Duties &amp; Taxes"));
                // Section CDNR with note type C posts a Credit Note voucher.
                dynamic note = Post(h, new { company = Company, tallyPort = h.TallyPort, documents = new[] { new { date = "2025-04-20", number = "CN-1", section = "CDNR", noteType = "C", transactionNature = "sales", gstin = "27CCCCC2222C1Z5", taxable = 100m, cgst = 9m, sgst = 9m } } });
                Assert.Equal(1, note["created"]);
                Assert.Contains("<VOUCHERTYPENAME>Credit Note</VOUCHERTYPENAME>", h.Export(Company, "Voucher"));
            }
        }

        [Fact]
        public void AJobWaitsWhileTallyIsUnreachableAndThenCompletes()
        {
            // No company is given, so Tally is not running yet and the job cannot reach it.
            using (var h = new Harness())
            {
                dynamic job = h.Call("/gst/post", new JavaScriptSerializer().DeserializeObject(Json(Request(h.TallyPort))));
                dynamic waiting = h.WaitFor("/gst/job?id=" + (string)job["id"], j => j["state"] == "waiting");
                Assert.Contains("not reachable", (string)waiting["lastError"]);
                // The job has retried at least once before Tally starts.
                Assert.True(waiting["retryCount"] >= 1);

                h.StartTally(Company);
                ImportLedgers(h);
                dynamic done = h.WaitFor("/gst/job?id=" + (string)job["id"], j => j["state"] == "completed");
                Assert.Equal(2, done["created"]);
                // Completing the job resets the retry count to zero.
                Assert.Equal(0, done["retryCount"]);
            }
        }

        [Fact]
        public void ASavedJobResumesWhenTheServerStarts()
        {
            using (var h = new Harness(Company))
            {
                ImportLedgers(h);
                var request = new JavaScriptSerializer().Deserialize<GstPostRequest>(Json(Request(h.TallyPort)));
                // Saved with the signature the server would compute, in the waiting state partway
                // through posting.
                var saved = new GstPostingJob
                {
                    id = Guid.NewGuid().ToString("N"), signature = PostingJournal.GstSignature(request), request = request,
                    state = "waiting", stage = "posting", total = 2, retryCount = 3, lastError = "Tally is not reachable."
                };
                LocalServer.SaveGstPostingJob(saved);
                // A second LocalServer on a free port. Starting it runs the startup path that
                // resumes saved jobs.
                var restarted = new LocalServer(Harness.FreePort());
                restarted.Start();
                // The extra server is stopped in the finally block, so its port is released even
                // if the wait fails.
                try
                {
                    dynamic job = h.WaitFor("/gst/job?id=" + saved.id, j => j["state"] == "completed");
                    Assert.Equal(2, job["created"]);
                    Assert.Equal(100, job["progress"]);
                }
                finally { restarted.Stop(); }
            }
        }
    }
}
