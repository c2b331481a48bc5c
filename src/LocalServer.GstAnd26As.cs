/*
 * Posts GST purchase documents to Tally in a resumable background job, prepares party ledgers for
 * GST and Form 26AS postings, and compares 26AS TDS rows with TDS vouchers read from Tally. The
 * job loop first creates any missing party ledgers. For each document it then checks the posting
 * journal and, where needed, the vouchers already in Tally, so a voucher is not posted twice.
 * Tally sends run under GstPostingSendLock and every job update is saved under GstPostingJobLock,
 * so status readers see consistent snapshots. Failures put the job into a waiting state and retry
 * the same document with growing delays. The 26AS comparison reads ledgers and vouchers from each
 * selected company and pairs each portal row with at most one voucher not yet used.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml.Linq;
using OfflineTallyConnector.Properties;

namespace OfflineTallyConnector
{
    internal sealed partial class LocalServer
    {
        /// <summary>
        /// Walks the job from job.nextIndex to job.total, so a job restored from its saved state
        /// continues at the first unconfirmed document; nextIndex only moves forward after a
        /// voucher is confirmed, either already in Tally or newly imported.
        /// </summary>
        static void RunGstPostingJob(GstPostingJob job)
        {
            try
            {
                // When the whole batch's signature is already in the journal, every document is
                // treated as possibly posted and is checked against Tally before anything is sent.
                bool journalHasJob = PostingJournal.Contains(job.signature);
                // Loaded from Tally at most once per run, and only when some document is found in
                // the journal; vouchers posted later in the run are appended to it, so they need
                // no reload.
                List<TallyGstVoucherRow> currentVouchers = null;
                while (job.nextIndex < job.total)
                {
                    // Ledger resolution runs once per job; mastersResolved is saved with the job,
                    // so a resumed job skips straight to its documents.
                    if (!job.mastersResolved)
                    {
                        try
                        {
                            lock (GstPostingJobLock)
                            {
                                job.state = "processing";
                                job.stage = "preparing";
                                job.message = "Preparing vouchers. Posting continues automatically in the background.";
                                SaveGstPostingJob(job);
                            }
                            // Runs under the send lock because it may import new ledgers into
                            // Tally; it sets partyLedgerName on the job's documents.
                            lock (GstPostingSendLock) ResolveGstSupplierLedgers(job.request, ValidateTallyPort(job.request.tallyPort));
                            lock (GstPostingJobLock)
                            {
                                job.mastersResolved = true;
                                job.retryCount = 0;
                                job.lastError = string.Empty;
                                SaveGstPostingJob(job);
                            }
                        }
                        catch (Exception ex)
                        {
                            SetGstPostingWaiting(job, ex);
                            // The wait grows with job.retryCount and is capped at 30 s: a
                            // retryCount of 5 waits 2000 + 10000 = 12000 ms, and from 14 upward it
                            // waits the full 30000 ms.
                            Thread.Sleep(Math.Min(30000, 2000 + job.retryCount * 2000));
                            // Retries ledger resolution before any document is touched, because
                            // vouchers depend on those ledgers.
                            continue;
                        }
                    }
                    GstDocument document = job.request.documents[job.nextIndex];
                    GstPostRequest single = GstSingleDocumentRequest(job.request, document);
                    // Identifies this single document in the journal, separately from
                    // job.signature, which covers the whole batch.
                    string documentSignature = PostingJournal.GstSignature(single);
                    // A journal entry means the voucher may already be in Tally but the saved
                    // index was not advanced, because the journal is written before the job is
                    // saved. The voucher is therefore verified in Tally instead of being re-posted
                    // blindly.
                    bool journalHasVoucher = journalHasJob || PostingJournal.Contains(documentSignature);
                    if (journalHasVoucher)
                    {
                        if (currentVouchers == null)
                        {
                            lock (GstPostingJobLock)
                            {
                                job.state = "processing";
                                job.stage = "verifying";
                                job.message = "Checking previously posted vouchers in Tally.";
                                SaveGstPostingJob(job);
                            }
                            currentVouchers = LoadExistingGstPostingVouchers(job.request);
                        }
                        // A matching voucher in Tally counts as alreadyPosted and the index moves
                        // on without a send. Without a match, the code falls through and posts the
                        // document normally.
                        if (currentVouchers.Exists(row => TallyXml.GstVoucherMatchesDocument(single, document, row)))
                        {
                            lock (GstPostingJobLock)
                            {
                                job.alreadyPosted++;
                                job.nextIndex++;
                                // Progress is floor(nextIndex × 100 / total); for example, 2 of 3
                                // confirmed gives 66. The Max(1, total) guards the division.
                                job.progress = (int)Math.Floor(job.nextIndex * 100.0 / Math.Max(1, job.total));
                                job.retryCount = 0;
                                job.message = "Confirmed " + job.nextIndex + " of " + job.total + " vouchers.";
                                SaveGstPostingJob(job);
                            }
                            continue;
                        }
                    }
                    try
                    {
                        lock (GstPostingJobLock)
                        {
                            job.state = "processing";
                            job.stage = "posting";
                            job.message = "Posting voucher " + (job.nextIndex + 1) + " of " + job.total + ". You may close this page.";
                            SaveGstPostingJob(job);
                        }
                        ImportResult result;
                        lock (GstPostingSendLock)
                        {
                            // Building, sending with a 300000 ms timeout, and parsing all happen
                            // under the send lock, so sends from different jobs that use this lock
                            // never overlap.
                            string xml = TallyXml.BuildGstPurchaseImport(single);
                            string response = TallyClient.Send(xml, ValidateTallyPort(single.tallyPort), 300000);
                            result = TallyXml.ParseImportResult(response);
                        }
                        // An unsuccessful import becomes an exception, so the catch below handles
                        // it like a transport failure: the job waits and retries the same index.
                        if (!result.Success)
                            throw new InvalidOperationException(result.Message ?? "The voucher was not confirmed.");
                        // The journal entry is written before the job state is saved. If the
                        // process stops in between, the next run sees the signature and verifies
                        // the voucher in Tally rather than posting it again.
                        PostingJournal.Append(documentSignature, single.company, 1, result.Created);
                        if (currentVouchers != null)
                            currentVouchers.Add(TallyXml.GstVoucherProjection(single, document));
                        lock (GstPostingJobLock)
                        {
                            // Tally's created, altered and error counts accumulate across all
                            // documents of the job.
                            job.created += result.Created;
                            job.altered += result.Altered;
                            job.errors += result.Errors;
                            job.nextIndex++;
                            job.progress = (int)Math.Floor(job.nextIndex * 100.0 / Math.Max(1, job.total));
                            job.retryCount = 0;
                            job.lastError = string.Empty;
                            job.message = "Confirmed " + job.nextIndex + " of " + job.total + " vouchers.";
                            SaveGstPostingJob(job);
                        }
                    }
                    catch (Exception ex)
                    {
                        SetGstPostingWaiting(job, ex);
                        // No continue is needed: the loop re-evaluates with nextIndex unchanged,
                        // so the same document is attempted again.
                        Thread.Sleep(Math.Min(30000, 2000 + job.retryCount * 2000));
                    }
                }
                // Reached only after every index has been confirmed or posted.
                lock (GstPostingJobLock)
                {
                    job.state = "completed";
                    job.stage = "completed";
                    job.progress = 100;
                    job.message = "All " + job.total + " vouchers are confirmed. No documents are pending.";
                    // Records the whole batch signature once, with its total and created counts,
                    // so a rerun of the same batch starts with journalHasJob set.
                    if (!PostingJournal.Contains(job.signature))
                        PostingJournal.Append(job.signature, job.request.company, job.total, job.created);
                    SaveGstPostingJob(job);
                }
            }
            catch (Exception ex)
            {
                // Catches failures that escape the per-step handlers, such as loading existing
                // vouchers from Tally, and leaves the job waiting instead of failing it.
                SetGstPostingWaiting(job, ex);
            }
            finally
            {
                // The job is removed from GstPostingWorkers on every outcome, before any restart
                // below.
                lock (GstPostingJobLock) GstPostingWorkers.Remove(job.id);
                // A job that did not reach completed is started again on a new background thread
                // after 5 s, so failures caught by the outer handler still resume without user
                // action.
                if (!string.Equals(job.state, "completed", StringComparison.OrdinalIgnoreCase))
                {
                    new Thread(delegate ()
                    {
                        Thread.Sleep(5000);
                        StartGstPostingWorker(job);
                    }) { IsBackground = true }.Start();
                }
            }
        }

        /// <summary>
        /// A single tdsLedger or a non-empty tdsLedgers list is enough; a batch allows 1 to 500
        /// transactions. Port 0 passes, because ValidateTallyPort maps it to 9000. Each failure
        /// throws InvalidDataException, which Answer returns as a 400.
        /// </summary>
        static void Validate26AsPostRequest(Form26AsPostRequest input)
        {
            if (input == null) throw new InvalidDataException("Invalid 26AS posting request.");
            if (string.IsNullOrWhiteSpace(input.company)) throw new InvalidDataException("Select a Tally company.");
            if (string.IsNullOrWhiteSpace(input.tdsLedger))
            {
                if (input.tdsLedgers == null || input.tdsLedgers.Count == 0) throw new InvalidDataException("Select at least one TDS ledger from Tally.");
            }
            if (input.transactions == null || input.transactions.Count == 0) throw new InvalidDataException("No 26AS TDS transactions supplied.");
            if (input.transactions.Count > 500) throw new InvalidDataException("A 26AS posting batch cannot exceed 500 transactions.");
            ValidateTallyPort(input.tallyPort);
        }

        /// <summary>
        /// Mirrors the posting checks, but allows up to 10000 transactions, since a comparison only
        /// reads from Tally.
        /// </summary>
        static void Validate26AsCompareRequest(Form26AsCompareRequest input)
        {
            if (input == null) throw new InvalidDataException("Invalid 26AS comparison request.");
            if (string.IsNullOrWhiteSpace(input.company)) throw new InvalidDataException("Select a Tally company.");
            if (string.IsNullOrWhiteSpace(input.tdsLedger))
            {
                if (input.tdsLedgers == null || input.tdsLedgers.Count == 0) throw new InvalidDataException("Select at least one TDS ledger from Tally.");
            }
            if (input.transactions == null || input.transactions.Count == 0) throw new InvalidDataException("Select at least one 26AS TDS transaction.");
            if (input.transactions.Count > 10000) throw new InvalidDataException("A 26AS comparison cannot exceed 10,000 transactions.");
            ValidateTallyPort(input.tallyPort);
        }

        /// <summary>
        /// A GSTIN match overrides any party name already on the document, and ledgers that exist
        /// in Tally take precedence over ones pending creation. It returns false for a null
        /// document or a GSTIN that normalizes to empty, leaving the document unchanged.
        /// </summary>
        internal static bool UseExistingGstLedgerByGstin(GstDocument document, IDictionary<string, SupplierLedger> existingByGstin, IDictionary<string, SupplierLedger> pendingByGstin)
        {
            if (document == null) return false;
            string gstin = TallyXml.NormalizeGstin(document.gstin);
            if (gstin.Length == 0) return false;
            SupplierLedger ledger;
            if (existingByGstin != null && existingByGstin.TryGetValue(gstin, out ledger))
            {
                document.partyLedgerName = ledger.name;
                return true;
            }
            if (pendingByGstin != null && pendingByGstin.TryGetValue(gstin, out ledger))
            {
                document.partyLedgerName = ledger.name;
                return true;
            }
            return false;
        }

        /// <summary>
        /// A non-blank defaultSupplierLedger skips all lookup and creation. Otherwise the method
        /// reads the company's ledgers, gives every document a party ledger name, and creates all
        /// new ledgers in one import.
        /// </summary>
        static void ResolveGstSupplierLedgers(GstPostRequest input, int port)
        {
            if (!string.IsNullOrWhiteSpace(input.defaultSupplierLedger)) return;
            string response = TallyClient.Send(TallyXml.LedgerGstinListRequest(input.company), port, 30000);
            List<SupplierLedger> existing = TallyXml.ParseSupplierLedgers(response);
            Dictionary<string, SupplierLedger> byGstin = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, SupplierLedger> byName = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // For duplicate names or GSTINs the first ledger wins. usedNames holds every trimmed
            // existing name, so generated names cannot collide with them.
            foreach (SupplierLedger ledger in existing)
            {
                if (!string.IsNullOrWhiteSpace(ledger.name))
                {
                    string name = ledger.name.Trim();
                    usedNames.Add(name);
                    if (!byName.ContainsKey(name)) byName.Add(name, ledger);
                }
                string ledgerGstin = TallyXml.NormalizeGstin(ledger.gstin);
                if (ledgerGstin.Length > 0 && !byGstin.ContainsKey(ledgerGstin)) byGstin.Add(ledgerGstin, ledger);
            }

            Dictionary<string, SupplierLedger> pendingByGstin = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, SupplierLedger> pendingByName = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            List<SupplierLedger> toCreate = new List<SupplierLedger>();
            foreach (GstDocument document in input.documents)
            {
                string gstin = TallyXml.NormalizeGstin(document.gstin);
                string nature = (document.transactionNature ?? string.Empty).Trim().ToLowerInvariant();
                bool isDebtor = nature == "sales";
                // A GSTIN match is tried first. Then a party name already set on the document is
                // kept as it is.
                if (UseExistingGstLedgerByGstin(document, byGstin, pendingByGstin)) continue;
                if (!string.IsNullOrWhiteSpace(document.partyLedgerName)) continue;
                // For sales documents with a GSTIN, the key is the GSTIN; otherwise it is the
                // trade name. If the key is still empty, it falls back to the GSTIN or to "GST
                // Supplier". For example, a purchase with trade name "Acme" uses "Acme", while a
                // sales document with the same data uses its GSTIN.
                string key = isDebtor && gstin.Length > 0 ? gstin : (document.tradeName ?? string.Empty).Trim();
                if (key.Length == 0) key = gstin.Length > 0 ? gstin : "GST Supplier";
                SupplierLedger matchedLedger;
                // Looks the key up among existing names and among ledgers created earlier in this
                // batch, so documents that share a key share one ledger.
                if (byName.TryGetValue(key, out matchedLedger) || pendingByName.TryGetValue(key, out matchedLedger))
                {
                    document.partyLedgerName = matchedLedger.name;
                    continue;
                }
                string name = key;
                // A taken name gets " - " plus the GSTIN, or " - Sundry Creditor" without one, and
                // then a numeric suffix starting at 2. For example, a taken "Acme" with no GSTIN
                // becomes "Acme - Sundry Creditor", or "Acme - Sundry Creditor 2" if that is also
                // taken.
                if (usedNames.Contains(name))
                    name = key + (gstin.Length > 0 ? " - " + gstin : " - Sundry Creditor");
                int suffix = 2;
                string candidate = name;
                while (usedNames.Contains(candidate)) candidate = name + " " + suffix++;
                // Sales and receipt documents go under Sundry Debtors and all others under Sundry
                // Creditors, unless the document gives its own partyGroup.
                string group = nature == "sales" || nature == "receipt" ? "Sundry Debtors" : "Sundry Creditors";
                // An explicit partyState wins; otherwise the state is derived from the GSTIN.
                string state = string.IsNullOrWhiteSpace(document.partyState) ? TallyXml.StateFromGstin(gstin) : document.partyState.Trim();
                // The registration type defaults to Regular with a GSTIN and Unregistered without
                // one; country defaults to India.
                SupplierLedger created = new SupplierLedger
                {
                    name = candidate,
                    gstin = gstin,
                    group = string.IsNullOrWhiteSpace(document.partyGroup) ? group : document.partyGroup.Trim(),
                    state = state,
                    country = string.IsNullOrWhiteSpace(document.country) ? "India" : document.country.Trim(),
                    gstRegistrationType = string.IsNullOrWhiteSpace(document.gstRegistrationType) ? (gstin.Length > 0 ? "Regular" : "Unregistered") : document.gstRegistrationType.Trim()
                };
                toCreate.Add(created);
                usedNames.Add(candidate);
                // Registering the new ledger as pending by GSTIN and by key makes later documents
                // in the batch reuse it instead of creating a duplicate.
                if (gstin.Length > 0) pendingByGstin[gstin] = created;
                pendingByName[key] = created;
                document.partyLedgerName = candidate;
            }

            // All new ledgers go in a single import. A failed import throws, so the posting job
            // waits and repeats resolution.
            if (toCreate.Count == 0) return;
            string masterXml = TallyXml.BuildSupplierLedgerImport(input.company, toCreate);
            string masterResponse = TallyClient.Send(masterXml, port, 120000);
            ImportResult masterResult = TallyXml.ParseImportResult(masterResponse);
            if (!masterResult.Success)
                throw new InvalidDataException("Supplier ledger creation failed: " + masterResult.Message);
        }

        /// <summary>
        /// Reads the company's TDS deductor ledgers and gives each transaction a partyLedger.
        /// Missing parties are created as Sundry Debtors that carry the TAN and the TDS-deductable
        /// flag, all in one import.
        /// </summary>
        static void Resolve26AsPartyLedgers(Form26AsPostRequest input, int port)
        {
            string response = TallyClient.Send(TallyXml.TdsDeductorLedgerRequest(input.company), port, 30000);
            List<TdsDeductorLedger> existing = TallyXml.ParseTdsDeductorLedgers(response);
            Dictionary<string, string> existingNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<string>> existingByTan = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (TdsDeductorLedger ledger in existing)
            {
                if (!string.IsNullOrWhiteSpace(ledger.name) && !existingNames.ContainsKey(ledger.name.Trim()))
                    existingNames.Add(ledger.name.Trim(), ledger.name.Trim());
                // A ledger's TAN is read from its description; only values that normalize to 10
                // characters are indexed.
                string ledgerTan = TallyXml.NormalizeTan(ledger.description);
                if (ledgerTan.Length != 10) continue;
                List<string> names;
                if (!existingByTan.TryGetValue(ledgerTan, out names))
                {
                    names = new List<string>();
                    existingByTan.Add(ledgerTan, names);
                }
                if (!names.Exists(delegate (string name) { return string.Equals(name, ledger.name.Trim(), StringComparison.OrdinalIgnoreCase); }))
                    names.Add(ledger.name.Trim());
            }
            Dictionary<string, SupplierLedger> toCreate = new Dictionary<string, SupplierLedger>(StringComparer.OrdinalIgnoreCase);
            foreach (Form26AsTransaction row in input.transactions)
            {
                // partyLedger is preferred, then partyName. If a row has neither, the whole
                // request fails before anything is created.
                string requested = !string.IsNullOrWhiteSpace(row.partyLedger) ? row.partyLedger.Trim() : (row.partyName ?? string.Empty).Trim();
                if (requested.Length == 0) throw new InvalidDataException("26AS party name is missing.");
                string tan = TallyXml.NormalizeTan(row.tan);
                List<string> matches;
                // A known TAN takes priority over the name. The code first looks for a ledger with
                // the exact requested name among that TAN's ledgers, then accepts the TAN's only
                // ledger, and otherwise fails. For example, a TAN on "A Ltd" and "A Limited" with
                // "B" requested throws.
                if (tan.Length == 10 && existingByTan.TryGetValue(tan, out matches))
                {
                    string exact = matches.Find(delegate (string name) { return string.Equals(name, requested, StringComparison.OrdinalIgnoreCase); });
                    if (!string.IsNullOrWhiteSpace(exact))
                        row.partyLedger = exact;
                    else if (matches.Count == 1)
                        row.partyLedger = matches[0];
                    else throw new InvalidDataException("More than one Tally ledger has TAN " + tan + ". Keep the TAN on only the correct ledger before posting.");
                    continue;
                }
                string existingName;
                // Without a TAN match, an existing ledger with the same name is reused, with
                // Tally's spelling of the name.
                if (existingNames.TryGetValue(requested, out existingName))
                {
                    row.partyLedger = existingName;
                    continue;
                }
                SupplierLedger pending;
                // Keyed by the requested name, so repeated rows create one ledger, and its TAN
                // comes from the first such row.
                if (!toCreate.TryGetValue(requested, out pending))
                {
                    pending = new SupplierLedger
                    {
                        name = requested,
                        group = "Sundry Debtors",
                        country = "India",
                        gstRegistrationType = "Unregistered",
                        description = TallyXml.NormalizeTan(row.tan),
                        isTdsDeductable = true
                    };
                    toCreate.Add(requested, pending);
                }
                row.partyLedger = pending.name;
            }
            // Any failure throws before the caller builds the voucher import, so no vouchers are
            // posted against missing ledgers.
            if (toCreate.Count == 0) return;
            string masterXml = TallyXml.BuildSupplierLedgerImport(input.company, new List<SupplierLedger>(toCreate.Values));
            string masterResponse = TallyClient.Send(masterXml, port, 120000);
            ImportResult masterResult = TallyXml.ParseImportResult(masterResponse);
            if (!masterResult.Success)
                throw new InvalidDataException("26AS party ledger creation failed: " + masterResult.Message);
        }

        /// <summary>
        /// The query period spans the earliest to the latest parseable transaction date. If no date
        /// parses, it runs from 1 April of the previous calendar year through today.
        /// </summary>
        static List<Form26AsComparisonRow> Compare26AsWithTally(Form26AsCompareRequest input, int port)
        {
            DateTime from = DateTime.MaxValue;
            DateTime to = DateTime.MinValue;
            DateTime parsed;
            foreach (Form26AsCompareTransaction row in input.transactions)
            {
                if (!TryForm26AsDate(row.date, out parsed)) continue;
                if (parsed < from) from = parsed;
                if (parsed > to) to = parsed;
            }
            if (from == DateTime.MaxValue) { from = new DateTime(DateTime.Today.Year - 1, 4, 1); to = DateTime.Today; }
            // TDS ledger names are trimmed and de-duplicated case-insensitively; the single
            // tdsLedger is used only when the list gives none.
            List<string> tdsLedgers = new List<string>();
            if (input.tdsLedgers != null)
                foreach (string ledger in input.tdsLedgers)
                    if (!string.IsNullOrWhiteSpace(ledger) && !tdsLedgers.Exists(delegate (string item) { return string.Equals(item, ledger.Trim(), StringComparison.OrdinalIgnoreCase); }))
                        tdsLedgers.Add(ledger.Trim());
            if (tdsLedgers.Count == 0 && !string.IsNullOrWhiteSpace(input.tdsLedger)) tdsLedgers.Add(input.tdsLedger.Trim());
            // Companies are de-duplicated the same way; the request's own company is used when no
            // list is supplied.
            List<string> selected = new List<string>();
            if (input.companies != null)
                foreach (string company in input.companies)
                    if (!string.IsNullOrWhiteSpace(company) && !selected.Exists(delegate (string item) { return string.Equals(item, company.Trim(), StringComparison.OrdinalIgnoreCase); }))
                        selected.Add(company.Trim());
            if (selected.Count == 0) selected.Add(input.company.Trim());
            Dictionary<string, List<TdsPartyRef>> tallyByTan = new Dictionary<string, List<TdsPartyRef>>(StringComparer.OrdinalIgnoreCase);
            List<TdsVoucher> vouchers = new List<TdsVoucher>();
            int loadedCompanies = 0;
            // Each company contributes TAN references and vouchers. If the voucher fetch fails
            // after the ledgers load, that company's TAN references stay without vouchers, and the
            // company is not counted as loaded.
            foreach (string company in selected)
            {
                try
                {
                    List<TdsDeductorLedger> ledgers = TallyXml.ParseTdsDeductorLedgers(TallyClient.Send(TallyXml.TdsDeductorLedgerRequest(company), port, 30000));
                    foreach (TdsDeductorLedger master in ledgers)
                    {
                        // Ledgers explicitly flagged as not TDS-deductable are skipped; ledgers
                        // that carry no flag at all still count.
                        if (master.hasTdsDeductableFlag && !master.isTdsDeductable) continue;
                        string tan = TallyXml.NormalizeTan(master.description);
                        if (tan.Length == 0) continue;
                        List<TdsPartyRef> refs;
                        if (!tallyByTan.TryGetValue(tan, out refs)) { refs = new List<TdsPartyRef>(); tallyByTan.Add(tan, refs); }
                        if (!refs.Exists(delegate (TdsPartyRef item) { return string.Equals(item.company, company, StringComparison.OrdinalIgnoreCase) && string.Equals(item.ledgerName, master.name, StringComparison.OrdinalIgnoreCase); }))
                            refs.Add(new TdsPartyRef { company = company, ledgerName = master.name });
                    }
                    List<TdsVoucher> loaded = TallyXml.ParseTdsVouchers(TallyClient.Send(TallyXml.TdsVoucherCollectionRequest(company, from, to), port, 120000));
                    foreach (TdsVoucher voucher in loaded) { voucher.company = company; vouchers.Add(voucher); }
                    loadedCompanies++;
                }
                catch { /* One linked company may not open; other companies remain usable. */ }
            }
            if (loadedCompanies == 0) throw new InvalidOperationException("Unable to read the selected Tally company or its group members.");
            // Holds indexes of vouchers already matched, so one voucher answers at most one portal
            // row; rows earlier in the input get first choice.
            HashSet<int> used = new HashSet<int>();
            List<Form26AsComparisonRow> rows = new List<Form26AsComparisonRow>();
            foreach (Form26AsCompareTransaction transaction in input.transactions)
            {
                // Amounts are compared as absolute values. The default status remains when the TAN
                // is unknown or no voucher qualifies.
                Form26AsComparisonRow result = new Form26AsComparisonRow
                {
                    key = transaction.key,
                    tan = TallyXml.NormalizeTan(transaction.tan),
                    portalTax = Math.Abs(transaction.amount),
                    portalDeposited = Math.Abs(transaction.depositedAmount),
                    status = "Not available in Tally"
                };
                List<TdsPartyRef> partyLedgers;
                if (!tallyByTan.TryGetValue(result.tan, out partyLedgers)) { rows.Add(result); continue; }
                // The first reference supplies a provisional party and company, which a later
                // match replaces.
                result.partyLedger = partyLedgers[0].ledgerName; result.tallyCompany = partyLedgers[0].company;
                bool portalDateKnown = TryForm26AsDate(transaction.date, out DateTime portalDate);
                int bestIndex = -1;
                bool bestDateMatch = false;
                string bestLedger = string.Empty;
                for (int i = 0; i < vouchers.Count; i++)
                {
                    if (used.Contains(i)) continue;
                    TdsVoucher voucher = vouchers[i];
                    // A voucher qualifies only if it posts to one of this TAN's ledgers within the
                    // voucher's own company.
                    List<TdsPartyRef> voucherPartyRefs = partyLedgers.FindAll(delegate (TdsPartyRef item) { return string.Equals(item.company, voucher.company, StringComparison.OrdinalIgnoreCase); });
                    bool hasParty = voucher.entries.Exists(delegate (TdsVoucherEntry entry)
                    {
                        return voucherPartyRefs.Exists(delegate (TdsPartyRef item) { return string.Equals(item.ledgerName, entry.ledgerName, StringComparison.OrdinalIgnoreCase); });
                    });
                    if (!hasParty) continue;
                    // A date match requires the portal date to have parsed.
                    bool dateMatch = portalDateKnown && voucher.date.Date == portalDate.Date;
                    decimal selectedAmount = 0m;
                    string selectedLedger = string.Empty;
                    foreach (string ledger in tdsLedgers)
                    {
                        decimal amount = 0m;
                        foreach (TdsVoucherEntry entry in voucher.entries)
                            if (string.Equals(entry.ledgerName, ledger, StringComparison.OrdinalIgnoreCase)) amount += Math.Abs(entry.amount);
                        if (amount <= 0) continue;
                        // Display values are filled from the first voucher that carries a TDS
                        // amount and are overwritten by any voucher on the portal date. They are
                        // kept even when amounts differ, so an unmatched row still shows a
                        // candidate voucher.
                        if (result.tallyTdsAmount == 0 || dateMatch)
                        {
                            result.tallyTdsAmount = amount;
                            result.tdsLedger = ledger;
                            result.tallyCompany = voucher.company;
                            result.voucherNumber = voucher.voucherNumber;
                            result.voucherDate = voucher.date.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
                        }
                        // A one-paisa tolerance absorbs rounding between the portal and
                        // Tally while retaining a strict exact-match rule overall.
                        const decimal onePaisa = 0.01m;
                        // For example, a Tally amount of 1000.00 against portal tax of 1000.01 and
                        // deposit of 1000.00 matches, while a deposit of 999.98 does not.
                        if (amount > 0 && Math.Abs(amount - result.portalTax) <= onePaisa &&
                            Math.Abs(amount - result.portalDeposited) <= onePaisa)
                        {
                            selectedAmount = amount;
                            selectedLedger = ledger;
                            // The first TDS ledger in list order that matches is selected.
                            break;
                        }
                    }
                    if (selectedLedger.Length == 0) continue;
                    // The first matching voucher is kept unless a later one also matches on date;
                    // the search stops at the first date match, so later same-date vouchers are
                    // never considered.
                    if (bestIndex < 0 || (dateMatch && !bestDateMatch))
                    {
                        bestIndex = i;
                        bestDateMatch = dateMatch;
                        bestLedger = selectedLedger;
                        result.tallyTdsAmount = selectedAmount;
                        if (dateMatch) break;
                    }
                }
                // For a match, the details are recomputed from the chosen voucher. The party is
                // its first entry on one of this TAN's ledgers in that company, and the amount is
                // the total posted to the selected TDS ledger.
                if (bestIndex >= 0)
                {
                    used.Add(bestIndex);
                    TdsVoucher voucher = vouchers[bestIndex];
                    TdsVoucherEntry party = voucher.entries.Find(delegate (TdsVoucherEntry entry)
                    {
                        return partyLedgers.Exists(delegate (TdsPartyRef item) { return string.Equals(item.company, voucher.company, StringComparison.OrdinalIgnoreCase) && string.Equals(item.ledgerName, entry.ledgerName, StringComparison.OrdinalIgnoreCase); });
                    });
                    decimal amount = 0m;
                    foreach (TdsVoucherEntry entry in voucher.entries)
                        if (string.Equals(entry.ledgerName, bestLedger, StringComparison.OrdinalIgnoreCase)) amount += Math.Abs(entry.amount);
                    result.partyLedger = party == null ? string.Empty : party.ledgerName;
                    result.tallyTdsAmount = amount; result.voucherNumber = voucher.voucherNumber;
                    result.voucherDate = voucher.date.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
                    result.tdsLedger = bestLedger; result.tallyCompany = voucher.company; result.matched = true; result.status = "Matched";
                }
                rows.Add(result);
            }
            return rows;
        }

        /// <summary>
        /// Accepts only these four patterns, after trimming, under the invariant culture; null or
        /// blank input returns false.
        /// </summary>
        static bool TryForm26AsDate(string value, out DateTime date)
        {
            string[] formats = { "dd-MMM-yyyy", "dd-MM-yyyy", "dd/MM/yyyy", "yyyy-MM-dd" };
            return DateTime.TryParseExact((value ?? string.Empty).Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }
    }
}
