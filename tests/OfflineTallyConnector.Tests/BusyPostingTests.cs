/*
 * Drives the BUSY posting job through the HTTP endpoints of a Harness that has a Tally port. It
 * also calls private LocalServer helpers by reflection to pin down batching, unit renaming and
 * bad-unit detection. The job test follows a full cycle: the job pauses on an unknown unit,
 * rejects a replacement Tally lacks, and resumes with a valid one. Posted a second time, it finds
 * every voucher already posted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace OfflineTallyConnector.Tests
{
    // The BUSY posting job through /busy, and the batching, splitting and unit rules it rests on.
    public class BusyPostingTests
    {
        const string Company = "BUSY Company";
        /// <summary>
        /// Sample BUSY export files copied beside the test assembly.
        /// </summary>
        static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Busy");

        static T Invoke<T>(string name, params object[] args)
        {
            // A misspelt method name makes GetMethod return null. An exception inside the method
            // arrives wrapped in TargetInvocationException. Out parameters are written back into
            // the args array.
            return (T)typeof(LocalServer).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        static string Post(Harness h, string folder)
        {
            dynamic job = h.Call("/busy/post", new { company = Company, tallyPort = h.TallyPort, year = 2025, kind = "vouchers", outputFolder = folder });
            Assert.Equal(200, h.LastStatus);
            return (string)job["id"];
        }

        [Fact]
        public void VouchersArePostedOnceAndAnUnknownUnitWaitsForTheUsersAnswer()
        {
            using (var h = new Harness(Company))
            {
                string id = Post(h, Folder);
                dynamic job = h.WaitFor("/busy/job?id=" + id, j => j["state"] != "processing");
                Assert.Equal("waiting_for_unit", job["state"]);
                Assert.Equal("Box", job["pendingUnit"]);
                Assert.Contains("Pcs", (object[])job["availableUnits"]);
                // Masters are already in Tally while the job waits, so they are posted before the
                // vouchers stop on the unit.
                Assert.Contains("Ravi Traders", h.Export(Company, "Ledger"));
                Assert.Contains("Blue Pen", h.Export(Company, "StockItem"));

                // A replacement must be a unit Tally already has, so Kg is refused with status
                // 400.
                dynamic error = h.Call("/busy/unit", new { id, unit = "Box", replacement = "Kg" });
                Assert.Equal(400, h.LastStatus);
                Assert.StartsWith("Unit 'Kg' is not in Tally.", (string)error["error"]);
                h.Call("/busy/unit", new { id, unit = "Box", replacement = "Pcs" });
                Assert.Equal(200, h.LastStatus);
                job = h.WaitFor("/busy/job?id=" + id, j => j["state"] == "completed" || j["state"] == "failed");
                Assert.Equal("completed", job["state"]);
                Assert.Equal(3, job["postedVouchers"]);
                string vouchers = h.Export(Company, "Voucher");
                Assert.All(new[] { "BUSY-2025-S-1", "BUSY-2025-S-2", "BUSY-2025-S-3" }, reference => Assert.Contains(reference, vouchers));
                // The replacement reaches the vouchers, and no quantity or rate still names Box.
                Assert.DoesNotContain("Box", vouchers);

                // Posting the same folder again finds all three vouchers already posted and posts
                // none.
                id = Post(h, Folder);
                job = h.WaitFor("/busy/job?id=" + id, j => j["state"] != "processing");
                Assert.Equal("completed", job["state"]);
                Assert.Equal(3, job["alreadyPostedVouchers"]);
                Assert.Equal(0, job["postedVouchers"]);
            }
        }

        [Fact]
        public void AFolderWithoutTheMastersFileFails()
        {
            string folder = Path.Combine(Path.GetTempPath(), "otc-busy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Only the vouchers file is copied, so the masters file is missing.
            File.Copy(Path.Combine(Folder, "02_Vouchers.xml"), Path.Combine(folder, "02_Vouchers.xml"));
            // The finally block deletes the temporary folder even when an assertion fails.
            try
            {
                using (var h = new Harness(Company))
                {
                    dynamic job = h.WaitFor("/busy/job?id=" + Post(h, folder), j => j["state"] != "processing");
                    Assert.Equal("failed", job["state"]);
                    Assert.Equal("Converted BUSY masters file was not found.", job["message"]);
                }
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void BatchesKeepToTheRecordAndCharacterLimits()
        {
            // Maps record lengths to batch sizes, where each record's XML is that many 'x'
            // characters.
            Func<int[], int, int, int[]> sizes = (lengths, maxRecords, maxCharacters) =>
                Invoke<List<List<BusyPostingRecord>>>("BuildBusyPostingBatches", lengths.Select(n => new BusyPostingRecord { xml = new string('x', n) }).ToList(), maxRecords, maxCharacters)
                    .Select(batch => batch.Count).ToArray();
            Assert.Equal(new[] { 2, 2, 1 }, sizes(new[] { 1, 1, 1, 1, 1 }, 2, 1000));
            // With a 12-character limit, the 20-character record still gets a batch of its own.
            // Then 5+5 fits, but a third 5 would make 15.
            Assert.Equal(new[] { 1, 2, 2 }, sizes(new[] { 20, 5, 5, 5, 5 }, 100, 12));
            // No records give no batches, not one empty batch.
            Assert.Empty(sizes(new int[0], 2, 1000));
        }

        [Fact]
        public void UnitMappingsRenameTheUnitAndEveryQuantityAndRateThatUsesIt()
        {
            var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "Box", "Pcs" } };
            // Box is renamed in the unit's attribute and name, in BASEUNITS, in quantities such as
            // '2 Box' and after the slash in rates. '2 Nos' is left untouched.
            string mapped = Invoke<string>("ApplyBusyUnitMappings", "<R><UNIT NAME=\"Box\"><NAME>Box</NAME></UNIT><STOCKITEM><BASEUNITS>Box</BASEUNITS></STOCKITEM>"
                + "<BILLEDQTY>2 Box</BILLEDQTY><RATE>50/Box</RATE><ACTUALQTY>2 Nos</ACTUALQTY></R>", mappings);
            Assert.Equal("<R><UNIT NAME=\"Pcs\"><NAME>Pcs</NAME></UNIT><STOCKITEM><BASEUNITS>Pcs</BASEUNITS></STOCKITEM>"
                + "<BILLEDQTY>2 Pcs</BILLEDQTY><RATE>50/Pcs</RATE><ACTUALQTY>2 Nos</ACTUALQTY></R>", mapped);

            // The third element is the out parameter, and reflection writes the unit it finds back
            // into it.
            var args = new object[] { "Unit 'Box' does not exist!", "<R/>", null };
            Assert.True(Invoke<bool>("TryBusyBadUnit", args));
            Assert.Equal("Box", args[2]);
            // When the message names no unit, the unit is taken from BASEUNITS in the XML.
            args = new object[] { "Bad unit of measure", "<R><BASEUNITS>Kg</BASEUNITS></R>", null };
            Assert.True(Invoke<bool>("TryBusyBadUnit", args));
            Assert.Equal("Kg", args[2]);
            // An error about a ledger is not a unit error, even when the XML has a unit.
            Assert.False(Invoke<bool>("TryBusyBadUnit", "Ledger 'X' does not exist.", "<R><BASEUNITS>Kg</BASEUNITS></R>", null));
        }
    }
}
