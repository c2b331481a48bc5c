/*
 * Runs a background job that posts converted master and voucher XML into an open Tally company on
 * a local port, reporting progress into a shared BusyPostingJob whose fields are written under
 * BusyPostingJobLock. RunBusyPosting confirms the company over ODBC and reads the masters it
 * already holds. PostBusyMissingMasters then creates only the missing ones, after which the code
 * refreshes and logs whatever is still unresolved. Unless the job kind is "masters", it then
 * splits the voucher file into one record per voucher, checks each against known masters and posts
 * them in size-limited batches. A batch Tally does not fully confirm is reconciled by rereading
 * voucher references and retrying each unconfirmed voucher alone. When Tally rejects a unit, the
 * job waits for a replacement through WaitForBusyUnitReplacement and stores it in one unitMappings
 * dictionary, which ApplyBusyUnitMappings applies to every later request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace OfflineTallyConnector
{
    internal sealed partial class LocalServer
    {
        /// <summary>
        /// Progress moves through fixed points: 5 for the company check, 12 for masters, 48 to 65
        /// while creating masters, 68 for verification, 74 for the voucher check and 82 to 96 for
        /// voucher batches. Any exception not handled inside a step ends the job in the catch block
        /// at the bottom.
        /// </summary>
        private static void RunBusyPosting(BusyPostingJob posting, BusyConversionJob conversion, BusyPostRequest input, int port, string outputFile)
        {
            try
            {
                UpdateBusyPosting(posting, "checking_company", 5, "Checking Tally ODBC and the selected target company.");
                var companies = TallyOdbcClient.QueryNames(port, "Company");
                // An empty company list is read as ODBC not answering, so the job stops before any
                // master or voucher is sent.
                if (companies.Count == 0) throw new InvalidDataException("Tally ODBC is not ready. Enable ODBC on this Tally port and keep the target company open.");
                var actualCompany = ResolveOpenCompany(input.company, port);
                // The resolved name replaces the requested one and is what every later request
                // uses; it is written under the lock because other threads read the job while it
                // runs.
                lock (BusyPostingJobLock) posting.company = actualCompany;
                // The signature is passed to every PostingJournal.Append call below, so journal
                // entries are tied to this company and output file.
                var signature = BusyPostingSignature(actualCompany, outputFile);
                var mastersFile = Path.Combine(conversion.outputFolder, "01_Masters.xml");
                if (!File.Exists(mastersFile)) throw new FileNotFoundException("Converted BUSY masters file was not found.");
                var mastersXml = File.ReadAllText(mastersFile, Encoding.UTF8);
                UpdateBusyPosting(posting, "checking_masters", 12, "Reading required existing masters from " + actualCompany + ".");
                var existing = ReadBusyExistingMasters(actualCompany, port, posting, mastersXml);
                var masterPlan = BuildBusyMissingMasterPlan(mastersXml, actualCompany, existing);
                // Removing the planned-missing names keeps existing limited to masters Tally
                // actually holds; names are added back only when creation is confirmed or a later
                // reread finds them.
                foreach (var identity in masterPlan.missing)
                {
                    HashSet<string> names;
                    if (existing.TryGetValue(identity.type, out names)) names.Remove(identity.name);
                }
                HashSet<string> liveUnits;
                // availableUnits is the list a rejected unit can be replaced from. If Tally
                // returned no UNIT set it is left unchanged, and the retry paths below then log
                // the rejection instead of waiting for a replacement.
                if (existing.TryGetValue("UNIT", out liveUnits))
                {
                    posting.availableUnits = new List<string>(liveUnits);
                    posting.availableUnits.Sort(StringComparer.OrdinalIgnoreCase);
                }
                lock (BusyPostingJobLock)
                {
                    posting.totalMasters = masterPlan.sourceTotal;
                    posting.existingMasters = masterPlan.existingTotal;
                    posting.missingMasters = masterPlan.missingTotal;
                    posting.missingMasterDetails = BusyMissingMasterSummary(masterPlan);
                }
                // The mapping keys are compared case-insensitively and the same dictionary is
                // shared by master creation, verification and voucher posting, so a replacement
                // chosen once applies to every later record.
                var unitMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (masterPlan.missingTotal > 0) PostBusyMissingMasters(posting, actualCompany, port, masterPlan, existing, unitMappings);
                else UpdateBusyPosting(posting, "creating_masters", 58, "All required masters already exist. No master was changed.");
                UpdateBusyPosting(posting, "verifying_masters", 68, "Verifying every required master before voucher posting.");
                // Rereading the types that had missing masters lets existing reflect what Tally
                // holds, even for master batches whose response could not be read.
                RefreshBusyMasterTypes(actualCompany, port, masterPlan, existing);
                // Unresolved masters are only logged and counted; vouchers that depend on them are
                // dropped later by ValidateBusyVoucherMasterReferences.
                var unresolvedMasters = LogBusyUnresolvedMasters(posting, masterPlan, existing, unitMappings);

                // A masters-only job ends here, and its journal entry records the source master
                // total and the number created.
                if (string.Equals(posting.kind, "masters", StringComparison.OrdinalIgnoreCase))
                {
                    PostingJournal.Append(signature, actualCompany, masterPlan.sourceTotal, posting.createdMasters);
                    CompleteBusyPosting(posting, posting.createdMasters, 0, 0, "Master check complete: " + masterPlan.existingTotal +
                        " reused, " + posting.createdMasters + " missing master(s) confirmed" + (unresolvedMasters > 0
                            ? ", and " + unresolvedMasters + " rejected master(s) logged without stopping the remaining records." : "."));
                    return;
                }
                var originalVoucherXml = File.ReadAllText(outputFile, Encoding.UTF8);
                // The total comes from the unfiltered voucher file, so it still includes vouchers
                // that are skipped below.
                var totalVouchers = CountBusyMessages(originalVoucherXml, "voucher");
                UpdateBusyPosting(posting, "checking_vouchers", 74, "Checking Tally for BUSY vouchers already posted in this financial year.");
                var existingVoucherReferences = ReadBusyExistingVoucherReferences(actualCompany, port, posting.year);
                int alreadyPresent, emptySkipped;
                // The prepared XML leaves out vouchers whose references are already in Tally and
                // empty headers, and reports how many of each were removed.
                var voucherBatchXml = PrepareBusyVoucherXmlForTally(originalVoucherXml, actualCompany, existingVoucherReferences, out alreadyPresent, out emptySkipped);
                lock (BusyPostingJobLock)
                {
                    posting.totalVouchers = totalVouchers;
                    posting.alreadyPostedVouchers = alreadyPresent;
                    posting.skippedEmptyVouchers = emptySkipped;
                }
                var voucherRecords = SplitBusyImportRecords(voucherBatchXml, true);
                var voucherCount = voucherRecords.Count;
                // When every voucher was already present or empty, nothing is sent and the job
                // completes with only skip counts.
                if (voucherCount == 0)
                {
                    PostingJournal.Append(signature, actualCompany, totalVouchers, 0);
                    CompleteBusyPosting(posting, 0, 0, 0, "Posting complete: " + alreadyPresent + " voucher(s) were already present and safely skipped" +
                        (emptySkipped > 0 ? "; " + emptySkipped + " empty BUSY header(s) were ignored." : "."));
                    return;
                }
                UpdateBusyPosting(posting, "posting_vouchers", 82, "Posting " + voucherCount + " new voucher(s) in verified batches with isolated retry for rejected records" +
                    (alreadyPresent > 0 ? " after safely skipping " + alreadyPresent + " already posted voucher(s)." : "."));
                var postedVouchers = 0;
                int createdVouchers = 0, alteredVouchers = 0;
                int processedVouchers = 0;
                var verifiedRecords = new List<BusyPostingRecord>();
                // Each voucher is checked with the current unit mappings applied. Records that
                // fail are logged as skipped and never sent, and the stored record keeps its
                // unmapped XML so that mappings chosen later still apply when it is combined.
                foreach (var record in voucherRecords)
                {
                    var mappedXml = ApplyBusyUnitMappings(record.xml, unitMappings);
                    try
                    {
                        ValidateBusyVoucherMasterReferences(mappedXml, existing);
                        verifiedRecords.Add(record);
                    }
                    catch (Exception exception)
                    {
                        AddBusyPostingError(posting, "posting_vouchers", "Voucher", record.name, CleanError(exception), "skipped");
                    }
                }
                // Each batch holds at most 100 records and at most 750000 characters of record
                // XML, with the one exception covered in BuildBusyPostingBatches.
                var batches = BuildBusyPostingBatches(verifiedRecords, 100, 750000);
                // The counter starts at the number of rejected records so progress accounts for
                // them. For example, 200 records with 20 rejected start at 20.
                processedVouchers = voucherRecords.Count - verifiedRecords.Count;
                for (var batchIndex = 0; batchIndex < batches.Count; batchIndex++)
                {
                    var batch = batches[batchIndex];
                    // The percentage is computed from this batch's end position. With 200 records,
                    // 20 rejected and a first batch of 100, it is 82 + round(120 * 14 / 200) = 82
                    // + 8 = 90, and the final batch always reaches 96.
                    var percent = 82 + (int)Math.Round((processedVouchers + batch.Count) * 14.0 / Math.Max(1, voucherRecords.Count));
                    UpdateBusyPosting(posting, "posting_vouchers", percent, "Posting verified voucher batch " + (batchIndex + 1) + " of " + batches.Count + " (" + batch.Count + " voucher(s)).");
                    ImportResult batchResult = null;
                    Exception batchError = null;
                    try
                    {
                        var combined = CombineBusyPostingRecords(batch, unitMappings);
                        var batchResponse = TallyClient.Send(combined, port, 600000);
                        batchResult = TallyXml.ParseImportResult(batchResponse);
                    }
                    catch (Exception exception)
                    {
                        batchError = exception;
                    }
                    // A failed send or parse leaves batchResult null, which gives 0 confirmed
                    // records and sends the batch to reconciliation.
                    var batchConfirmed = batchResult == null ? 0 : batchResult.Created + batchResult.Altered;
                    if (batchConfirmed >= batch.Count)
                    {
                        postedVouchers += batch.Count;
                        createdVouchers += batchResult.Created;
                        alteredVouchers += batchResult.Altered;
                        processedVouchers += batch.Count;
                        lock (BusyPostingJobLock) posting.postedVouchers = postedVouchers;
                        continue;
                    }
                    // Timeout and parser failures can happen after Tally committed part of a batch. References are the authority:
                    // never retry a confirmed voucher, and never skip an unconfirmed voucher without trying it once.
                    var referencesAfterBatch = ReadBusyExistingVoucherReferences(actualCompany, port, posting.year);
                    var unconfirmed = new List<BusyPostingRecord>();
                    foreach (var record in batch)
                    {
                        // A voucher also counts as confirmed when Tally holds its legacy reference
                        // form, provided that form is not empty.
                        var legacyReference = BusyLegacyVoucherReference(record.reference);
                        var isConfirmed = referencesAfterBatch.Contains(record.reference) ||
                            (legacyReference.Length > 0 && referencesAfterBatch.Contains(legacyReference));
                        if (isConfirmed) postedVouchers++;
                        else unconfirmed.Add(record);
                    }
                    // Counts from a partly readable batch response are still added, while
                    // postedVouchers comes only from the reference check above.
                    if (batchResult != null) { createdVouchers += batchResult.Created; alteredVouchers += batchResult.Altered; }
                    lock (BusyPostingJobLock) posting.postedVouchers = postedVouchers;
                    foreach (var single in unconfirmed)
                    {
                        var singleXml = ApplyBusyUnitMappings(single.xml, unitMappings);
                        if (batchError != null) UpdateBusyPosting(posting, "posting_vouchers", percent, "Batch response was interrupted; safely retrying unconfirmed voucher " + single.name + ".");
                        // The loop repeats only after a unit replacement has been chosen; success,
                        // a send failure or a rejection that cannot be replaced all exit it.
                        while (true)
                        {
                            ImportResult result;
                            try
                            {
                                var response = TallyClient.Send(singleXml, port, 600000);
                                result = TallyXml.ParseImportResult(response);
                            }
                            catch (Exception exception)
                            {
                                AddBusyPostingError(posting, "posting_vouchers", "Voucher", single.name, CleanError(exception), "skipped");
                                break;
                            }
                            // Either a success flag or any created or altered count is taken as
                            // posted.
                            if (result.Success || result.Created + result.Altered > 0)
                            {
                                postedVouchers++;
                                createdVouchers += result.Created;
                                alteredVouchers += result.Altered;
                                lock (BusyPostingJobLock) posting.postedVouchers = postedVouchers;
                                break;
                            }
                            string badUnit = string.Empty;
                            // A retry is offered only when a unit can be named from the message or
                            // the XML and there is at least one unit to choose from; otherwise the
                            // voucher is logged as skipped.
                            if (!TryBusyBadUnit(result.Message, singleXml, out badUnit) || posting.availableUnits == null || posting.availableUnits.Count <= 0)
                            {
                                AddBusyPostingError(posting, "posting_vouchers", "Voucher", single.name, result.Message, "skipped");
                                break;
                            }
                            // This call blocks until a replacement is chosen. The XML is rebuilt
                            // from the original record so every mapping made so far is applied
                            // together.
                            var replacementUnit = WaitForBusyUnitReplacement(posting, badUnit, "Voucher", single.name, result.Message);
                            unitMappings[badUnit] = replacementUnit;
                            singleXml = ApplyBusyUnitMappings(single.xml, unitMappings);
                        }
                    }
                    // The whole batch counts as processed whatever its outcome, which keeps the
                    // progress percentage moving forward.
                    processedVouchers += batch.Count;
                }
                UpdateBusyPosting(posting, "verifying_vouchers", 96, "Tally is confirming the posted voucher batch.");
                // The journal records the number of new vouchers attempted and the number
                // confirmed, not the original file total.
                PostingJournal.Append(signature, actualCompany, voucherCount, postedVouchers);
                CompleteBusyPosting(posting, createdVouchers, alteredVouchers, postedVouchers, "Posting complete: " + masterPlan.existingTotal + " master(s) reused, " +
                    posting.createdMasters + " missing master(s) created, " + alreadyPresent + " existing voucher(s) safely skipped, " + postedVouchers + " new voucher(s) confirmed by Tally" +
                    (posting.errors > 0 ? ", and " + posting.errors + " rejected record(s) saved in the error log." : "."));
            }
            catch (Exception exception)
            {
                // The failing stage is logged and saved as failedStage before stage is overwritten
                // with "failed".
                AddBusyPostingError(posting, posting.stage, "Posting job", posting.company, CleanError(exception), "stopped");
                lock (BusyPostingJobLock)
                {
                    posting.failedStage = posting.stage;
                    posting.state = "failed";
                    posting.stage = "failed";
                    posting.message = CleanError(exception);
                    posting.completedUtc = DateTime.UtcNow;
                }
            }
        }
        /// <summary>
        /// Creates the planned masters batch by batch, falling back to per-master creation when a
        /// batch is not fully confirmed. The created set is keyed by type and mapped name joined
        /// with a newline, so a master confirmed by several paths counts once in createdMasters.
        /// </summary>
        private static void PostBusyMissingMasters(BusyPostingJob posting, string company, int port, BusyMasterPlan plan, Dictionary<string, HashSet<string>> existing, Dictionary<string, string> unitMappings)
        {
            var created = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var batchIndex = 0; batchIndex < plan.batches.Count; batchIndex++)
            {
                var batch = plan.batches[batchIndex];
                // With 4 batches, the first shows 48 + round(4.25) = 52 and the last shows 48 + 17
                // = 65.
                var percent = 48 + (int)Math.Round((batchIndex + 1) * 17.0 / Math.Max(1, plan.batches.Count));
                UpdateBusyPosting(posting, "creating_masters", percent, "Creating " + batch.count + " missing " + batch.label.ToLowerInvariant() + " (" + (batchIndex + 1) + " of " + plan.batches.Count + ").");
                // Tally receives the mapped XML, while the records below are split from the
                // unmapped batch XML and their names are mapped separately through
                // BusyMappedMasterName.
                var mappedBatchXml = ApplyBusyUnitMappings(batch.xml, unitMappings);
                ImportResult batchResult = null;
                try
                {
                    var batchResponse = TallyClient.Send(mappedBatchXml, port, 600000);
                    batchResult = TallyXml.ParseImportResult(batchResponse);
                }
                catch { }
                var records = SplitBusyImportRecords(batch.xml, false);
                // When Tally confirms at least as many records as the batch holds, every master is
                // treated as created without reading the list back.
                if (batchResult != null && batchResult.Created + batchResult.Altered >= records.Count)
                {
                    foreach (var master in records)
                    {
                        var masterName = BusyMappedMasterName(master.type, master.name, unitMappings);
                        HashSet<string> names;
                        if (!existing.TryGetValue(master.type, out names)) { names = new HashSet<string>(StringComparer.OrdinalIgnoreCase); existing[master.type] = names; }
                        names.Add(masterName);
                        created.Add(master.type + "\n" + masterName);
                        if (string.Equals(master.type, "UNIT", StringComparison.OrdinalIgnoreCase)) AddBusyAvailableUnit(posting, masterName);
                    }
                    lock (BusyPostingJobLock) posting.createdMasters = created.Count;
                    continue;
                }
                // Rereading this type shows which masters from the failed batch Tally did commit,
                // so those are not sent a second time.
                RefreshBusyMasterType(company, port, batch.type, batch.tallyType, existing);
                foreach (var master in records)
                {
                    var originalMasterName = master.name;
                    var masterName = BusyMappedMasterName(master.type, originalMasterName, unitMappings);
                    HashSet<string> names;
                    if (!existing.TryGetValue(master.type, out names))
                    {
                        names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        existing[master.type] = names;
                    }
                    var createdKey = master.type + "\n" + masterName;
                    // A master Tally already holds counts as created without being sent again.
                    if (names.Contains(masterName))
                    {
                        created.Add(createdKey);
                        continue;
                    }
                    var singleXml = ApplyBusyUnitMappings(master.xml, unitMappings);
                    while (true)
                    {
                        ImportResult result;
                        try
                        {
                            var response = TallyClient.Send(singleXml, port, 600000);
                            result = TallyXml.ParseImportResult(response);
                        }
                        catch (Exception exception)
                        {
                            AddBusyPostingError(posting, "creating_masters", BusyMasterDisplayType(master.type), masterName, CleanError(exception), "skipped");
                            break;
                        }
                        if (result.Success || result.Created + result.Altered > 0)
                        {
                            names.Add(masterName);
                            created.Add(createdKey);
                            if (string.Equals(master.type, "UNIT", StringComparison.OrdinalIgnoreCase)) AddBusyAvailableUnit(posting, masterName);
                            break;
                        }
                        string badUnit = string.Empty;
                        // Any rejection of a UNIT master can be resolved by replacing that unit.
                        // badUnit is set to the unmapped source name so the mapping is keyed on
                        // the name used in the converted XML.
                        var canReplace = string.Equals(master.type, "UNIT", StringComparison.OrdinalIgnoreCase) || TryBusyBadUnit(result.Message, singleXml, out badUnit);
                        if (string.Equals(master.type, "UNIT", StringComparison.OrdinalIgnoreCase)) badUnit = master.name;
                        if (!canReplace || posting.availableUnits == null || posting.availableUnits.Count <= 0)
                        {
                            AddBusyPostingError(posting, "creating_masters", BusyMasterDisplayType(master.type), masterName, result.Message, "skipped");
                            break;
                        }
                        var replacementUnit = WaitForBusyUnitReplacement(posting, badUnit, BusyMasterDisplayType(master.type), masterName, result.Message);
                        unitMappings[badUnit] = replacementUnit;
                        masterName = BusyMappedMasterName(master.type, originalMasterName, unitMappings);
                        createdKey = master.type + "\n" + masterName;
                        // If the replacement unit already exists, the master is treated as
                        // resolved and no create request is sent for it.
                        if (string.Equals(master.type, "UNIT", StringComparison.OrdinalIgnoreCase) && existing["UNIT"].Contains(masterName))
                        {
                            created.Add(createdKey);
                            break;
                        }
                        singleXml = ApplyBusyUnitMappings(master.xml, unitMappings);
                    }
                }
                lock (BusyPostingJobLock) posting.createdMasters = created.Count;
            }
        }
        /// <summary>
        /// Replaces the whole name set for one type with what Tally currently reports, using a
        /// request tagged with the type name and a shorter timeout than posting uses.
        /// </summary>
        private static void RefreshBusyMasterType(string company, int port, string type, string tallyType, Dictionary<string, HashSet<string>> existing)
        {
            var response = TallyClient.Send(TallyXml.BusyMasterListRequest(company, tallyType, "BeyondTallyBusyContinue" + type), port, 120000);
            existing[type] = new HashSet<string>(TallyXml.ParseNames(response, type), StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Each spec pairs an internal type with its Tally type. Only types that had missing
        /// masters are reread, and a failed reread leaves that type's earlier set in place.
        /// </summary>
        private static void RefreshBusyMasterTypes(string company, int port, BusyMasterPlan plan, Dictionary<string, HashSet<string>> existing)
        {
            int count;
            foreach (var spec in BusyMasterSpecs())
            {
                if (!plan.missingByType.TryGetValue(spec[0], out count) || count == 0) continue;
                try { RefreshBusyMasterType(company, port, spec[0], spec[1], existing); } catch { }
            }
        }
        /// <summary>
        /// Counts every planned-missing master whose mapped name is still absent. An error entry is
        /// added only when none exists yet for that type and name, so a master rejected during
        /// creation is counted but not logged twice.
        /// </summary>
        private static int LogBusyUnresolvedMasters(BusyPostingJob posting, BusyMasterPlan plan, Dictionary<string, HashSet<string>> existing, Dictionary<string, string> unitMappings)
        {
            var unresolved = 0;
            foreach (var identity in plan.missing)
            {
                var mappedName = BusyMappedMasterName(identity.type, identity.name, unitMappings);
                HashSet<string> names;
                if (existing.TryGetValue(identity.type, out names) && names.Contains(mappedName)) continue;
                unresolved++;
                if (BusyPostingErrorExists(posting, BusyMasterDisplayType(identity.type), mappedName)) continue;
                AddBusyPostingError(posting, "verifying_masters", BusyMasterDisplayType(identity.type), mappedName,
                    "Tally did not confirm this required master. Dependent vouchers will be skipped; unrelated vouchers will continue.", "skipped");
            }
            return unresolved;
        }
        /// <summary>
        /// Groups records greedily, in order. A new batch starts only when the current one is
        /// non-empty and is full by count or would exceed the character limit, so a single
        /// oversized record still gets its own batch. With a limit of 750000, sizes 400000, 400000
        /// and 100000 give [400000] and [400000, 100000].
        /// </summary>
        private static List<List<BusyPostingRecord>> BuildBusyPostingBatches(List<BusyPostingRecord> records, int maxRecords, int maxCharacters)
        {
            var result = new List<List<BusyPostingRecord>>();
            var current = new List<BusyPostingRecord>();
            var currentSize = 0;
            foreach (var record in records)
            {
                var size = record.xml == null ? 0 : record.xml.Length;
                if (current.Count > 0 && (current.Count >= maxRecords || currentSize + size > maxCharacters))
                {
                    result.Add(current);
                    current = new List<BusyPostingRecord>();
                    currentSize = 0;
                }
                current.Add(record);
                currentSize += size;
            }
            if (current.Count > 0) result.Add(current);
            return result;
        }
        /// <summary>
        /// Uses the first record's document as the envelope. It strips that document's messages and
        /// appends the first TALLYMESSAGE of each record, with unit mappings applied, under
        /// REQUESTDATA, so the first record is not duplicated.
        /// </summary>
        private static string CombineBusyPostingRecords(List<BusyPostingRecord> records, Dictionary<string, string> unitMappings)
        {
            if (records == null || records.Count == 0) throw new InvalidDataException("No BUSY voucher records were available for this batch.");
            var combined = new System.Xml.XmlDocument();
            // A null resolver stops XmlDocument from fetching external entities or DTDs while
            // loading.
            combined.XmlResolver = null;
            combined.PreserveWhitespace = false;
            combined.LoadXml(records[0].xml);
            var existingMessages = new List<System.Xml.XmlNode>();
            foreach (System.Xml.XmlNode message in combined.SelectNodes("//*[local-name()='TALLYMESSAGE']")) existingMessages.Add(message);
            foreach (var message in existingMessages)
                if (message.ParentNode != null) message.ParentNode.RemoveChild(message);
            var requestData = combined.SelectSingleNode("//*[local-name()='REQUESTDATA']");
            if (requestData == null) throw new InvalidDataException("Tally voucher REQUESTDATA was not found.");
            foreach (var record in records)
            {
                var single = new System.Xml.XmlDocument();
                single.XmlResolver = null;
                single.PreserveWhitespace = false;
                single.LoadXml(ApplyBusyUnitMappings(record.xml, unitMappings));
                var message = single.SelectSingleNode("//*[local-name()='TALLYMESSAGE']");
                if (message == null) throw new InvalidDataException("A BUSY voucher TALLYMESSAGE was not found.");
                requestData.AppendChild(combined.ImportNode(message, true));
            }
            return combined.OuterXml;
        }
        /// <summary>
        /// Turns one import document into one standalone document per TALLYMESSAGE. Each message is
        /// placed back into a copy of the envelope with all messages removed. Messages without a
        /// VOUCHER child, or without a master node when vouchers is false, produce no record.
        /// </summary>
        private static List<BusyPostingRecord> SplitBusyImportRecords(string xml, bool vouchers)
        {
            var document = new System.Xml.XmlDocument();
            document.XmlResolver = null;
            document.PreserveWhitespace = false;
            document.LoadXml(xml);
            var messages = new List<System.Xml.XmlNode>();
            foreach (System.Xml.XmlNode message in document.SelectNodes("//*[local-name()='TALLYMESSAGE']")) messages.Add(message);
            foreach (var message in messages)
                if (message.ParentNode != null) message.ParentNode.RemoveChild(message);
            // The template is taken after removal, so each record's document holds only its own
            // message.
            var template = document.OuterXml;
            var records = new List<BusyPostingRecord>();
            foreach (var message in messages)
            {
                var item = vouchers ? message.SelectSingleNode("./*[local-name()='VOUCHER']") : BusyDirectMasterNode(message);
                if (item == null) continue;
                var single = new System.Xml.XmlDocument();
                single.XmlResolver = null;
                single.PreserveWhitespace = false;
                single.LoadXml(template);
                var singleData = single.SelectSingleNode("//*[local-name()='REQUESTDATA']");
                if (singleData == null) throw new InvalidDataException("Tally import REQUESTDATA was not found.");
                var imported = new System.Xml.XmlDocument();
                imported.XmlResolver = null;
                imported.LoadXml(message.OuterXml);
                singleData.AppendChild(single.ImportNode(imported.DocumentElement, true));
                var record = new BusyPostingRecord();
                record.xml = single.OuterXml;
                if (vouchers)
                {
                    record.type = "VOUCHER";
                    record.reference = BusyChildText(item, "REFERENCE");
                    var number = BusyChildText(item, "VOUCHERNUMBER");
                    var type = BusyChildText(item, "VOUCHERTYPENAME");
                    // The display name is the voucher type and number, for example "Sales 12". It
                    // falls back to the reference, then to a fixed label when both are empty.
                    record.name = (type + " " + number).Trim();
                    if (record.name.Length == 0) record.name = record.reference;
                    if (record.name.Length == 0) record.name = "Unnamed voucher";
                }
                else
                {
                    // Master records take their type from the element's local name in upper case,
                    // matching the keys used in existing.
                    record.type = item.LocalName.ToUpperInvariant();
                    record.name = BusyMasterName(item);
                }
                records.Add(record);
            }
            return records;
        }
        /// <summary>
        /// Reads the trimmed text of a direct child with the given local name, ignoring namespaces,
        /// and returns an empty string when the parent or child is missing.
        /// </summary>
        private static string BusyChildText(System.Xml.XmlNode parent, string localName)
        {
            var child = parent == null ? null : parent.SelectSingleNode("./*[local-name()='" + localName + "']");
            return child == null ? string.Empty : (child.InnerText ?? string.Empty).Trim();
        }
        /// <summary>
        /// Rewrites unit names in two passes and returns the XML unchanged when there are no
        /// mappings. The first pass renames UNIT masters whose name is a mapping key. The second
        /// rewrites unit references whose whole value matches a key, and quantity or rate values
        /// ending in a space or slash followed by a key.
        /// </summary>
        private static string ApplyBusyUnitMappings(string xml, Dictionary<string, string> mappings)
        {
            if (mappings == null || mappings.Count == 0) return xml;
            var document = new System.Xml.XmlDocument();
            document.XmlResolver = null;
            document.PreserveWhitespace = false;
            document.LoadXml(xml);
            foreach (System.Xml.XmlNode unit in document.SelectNodes("//*[local-name()='UNIT']"))
            {
                var name = BusyMasterName(unit);
                string replacement;
                if (!mappings.TryGetValue(name, out replacement)) continue;
                if (unit.Attributes != null && unit.Attributes["NAME"] != null) unit.Attributes["NAME"].Value = replacement;
                foreach (System.Xml.XmlNode child in unit.SelectNodes("./*[local-name()='NAME' or local-name()='ORIGINALNAME']")) child.InnerText = replacement;
            }
            foreach (System.Xml.XmlNode node in document.SelectNodes("//*"))
            {
                if (node.NodeType != System.Xml.XmlNodeType.Element) continue;
                var name = node.LocalName.ToUpperInvariant();
                var unitReference = name == "BASEUNITS" || name == "ADDITIONALUNITS" || name == "GSTREPUOM" || name == "UOM";
                var quantity = name == "ACTUALQTY" || name == "BILLEDQTY" || name == "OPENINGBALANCE" || name == "CLOSINGBALANCE" || name == "RATE";
                var value = (node.InnerText ?? string.Empty).Trim();
                // Only the first matching mapping is applied to each node. With "Pcs" mapped to
                // "Nos", ACTUALQTY "10 Pcs" becomes "10 Nos", RATE "50.00/Pcs" becomes
                // "50.00/Nos", and BASEUNITS "pcs" becomes "Nos".
                foreach (var mapping in mappings)
                {
                    if (unitReference && string.Equals(value, mapping.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        node.InnerText = mapping.Value;
                        value = mapping.Value;
                        break;
                    }
                    if (quantity && value.EndsWith(" " + mapping.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        node.InnerText = value.Substring(0, value.Length - mapping.Key.Length) + mapping.Value;
                        value = node.InnerText;
                        break;
                    }
                    if (quantity && value.EndsWith("/" + mapping.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        node.InnerText = value.Substring(0, value.Length - mapping.Key.Length) + mapping.Value;
                        value = node.InnerText;
                        break;
                    }
                }
            }
            return document.OuterXml;
        }
        /// <summary>
        /// Only UNIT names are remapped; a null name is looked up as an empty string and returned
        /// unchanged when no mapping matches.
        /// </summary>
        private static string BusyMappedMasterName(string type, string name, Dictionary<string, string> mappings)
        {
            string replacement;
            return string.Equals(type, "UNIT", StringComparison.OrdinalIgnoreCase) && mappings != null && mappings.TryGetValue(name ?? string.Empty, out replacement)
                ? replacement : name;
        }
        /// <summary>
        /// Returns true only when a non-empty unit name is found. It first looks for a quoted name
        /// after "unit" or "unit of measure" in Tally's message, for example "Pcs" in "Unit 'Pcs'
        /// does not exist", and otherwise uses the first BASEUNITS, ADDITIONALUNITS or UOM value in
        /// the XML.
        /// </summary>
        private static bool TryBusyBadUnit(string message, string xml, out string badUnit)
        {
            badUnit = string.Empty;
            var text = message ?? string.Empty;
            // A message that never mentions "unit" is rejected at once, without running the regex
            // or parsing the XML.
            if (text.IndexOf("unit", StringComparison.OrdinalIgnoreCase) < 0) return false;
            // The one-second timeout bounds the match; if it expires, the
            // RegexMatchTimeoutException propagates to the caller.
            var match = System.Text.RegularExpressions.Regex.Match(text, @"unit(?:\s+of\s+measure)?\s*['""]([^'""]+)['""]",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
            if (match.Success) badUnit = match.Groups[1].Value.Trim();
            if (badUnit.Length == 0)
            {
                var document = new System.Xml.XmlDocument();
                document.XmlResolver = null;
                document.LoadXml(xml);
                var unit = document.SelectSingleNode("//*[local-name()='BASEUNITS' or local-name()='ADDITIONALUNITS' or local-name()='UOM']");
                if (unit != null) badUnit = (unit.InnerText ?? string.Empty).Trim();
            }
            return badUnit.Length > 0;
        }
    }
}
