/*
 * Runs a posting of converted BUSY files into an open Tally company as a background job that can
 * be looked up by id. StartBusyPosting validates the request, registers a job record in a shared
 * dictionary and starts RunBusyPosting on its own thread. The update, error, completion and unit
 * helpers change that record only while holding BusyPostingJobLock. When a unit is unknown to
 * Tally, the worker blocks in WaitForBusyUnitReplacement until AnswerBusyUnit supplies an existing
 * unit. The other helpers read Tally's existing masters and voucher references, plan the missing
 * masters in dependency order and rewrite the XML envelopes for the chosen company.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace OfflineTallyConnector
{
    internal sealed partial class LocalServer
    {
        /// <summary>
        /// Guards BusyPostingJobs and every field of every job record. It is also the monitor that
        /// WaitForBusyUnitReplacement waits on and AnswerBusyUnit pulses, so all jobs share one
        /// wait queue.
        /// </summary>
        static readonly object BusyPostingJobLock = new object();
        /// <summary>
        /// Keyed by the 32 hex digits of Guid.ToString("N"). Lookups are case-sensitive, so an id
        /// must be passed back exactly as it was returned.
        /// </summary>
        static readonly Dictionary<string, BusyPostingJob> BusyPostingJobs = new Dictionary<string, BusyPostingJob>(StringComparer.Ordinal);

        /// <summary>
        /// All checks run before the job is registered, so a bad request throws to the caller and
        /// leaves no job behind. The returned object is the same instance the worker thread
        /// mutates, so its fields keep changing after this returns.
        /// </summary>
        internal static BusyPostingJob StartBusyPosting(BusyPostRequest input)
        {
            if (input == null) throw new InvalidDataException("Invalid BUSY posting request.");
            if (string.IsNullOrWhiteSpace(input.company)) throw new InvalidDataException("Select a Tally company.");
            TallyXml.BusyVoucherReferenceRequest(input.company, input.year); // rejects a financial year outside the supported range
            // Kind is trimmed and lower-cased, so " Masters " becomes "masters". Anything else is
            // rejected, including null, which turns into an empty string.
            var kind = (input.kind ?? string.Empty).Trim().ToLowerInvariant();
            if (kind != "masters" && kind != "vouchers") throw new InvalidDataException("Choose what to post: masters or vouchers.");
            var outputFolder = (input.outputFolder ?? string.Empty).Trim();
            if (outputFolder.Length == 0 || !Directory.Exists(outputFolder))
                throw new InvalidDataException("The BUSY output folder was not found. Choose the folder that holds 01_Masters.xml and 02_Vouchers.xml.");
            var port = ValidateTallyPort(input.tallyPort);
            var conversion = new BusyConversionJob { outputFolder = outputFolder };
            // The file is picked by kind alone: masters posts 01_Masters.xml and vouchers posts
            // 02_Vouchers.xml from the chosen folder. Only the folder's existence is checked here,
            // not the file's.
            var outputFile = Path.Combine(outputFolder, kind == "masters" ? "01_Masters.xml" : "02_Vouchers.xml");
            var posting = new BusyPostingJob
            {
                id = Guid.NewGuid().ToString("N"),
                state = "processing",
                stage = "queued",
                message = "BUSY posting has started.",
                company = input.company.Trim(),
                year = input.year,
                kind = kind,
                createdUtc = DateTime.UtcNow
            };
            // Registered before the thread starts, so the worker always updates a record that
            // GetBusyPostingJob can already find.
            lock (BusyPostingJobLock) BusyPostingJobs[posting.id] = posting;
            // A background thread does not keep the process alive, so a posting in progress ends
            // with the process. The record is held only in the in-memory dictionary.
            new Thread(() => RunBusyPosting(posting, conversion, input, port, outputFile)) { IsBackground = true }.Start();
            return posting;
        }

        /// <summary>
        /// Returns the live shared record, not a copy. A null or unknown id throws
        /// InvalidDataException rather than returning null.
        /// </summary>
        internal static BusyPostingJob GetBusyPostingJob(string id)
        {
            BusyPostingJob posting;
            lock (BusyPostingJobLock)
                if (id != null && BusyPostingJobs.TryGetValue(id, out posting)) return posting;
            throw new InvalidDataException("BUSY posting job was not found.");
        }

        internal static BusyPostingJob AnswerBusyUnit(string id, string unit, string replacement)
        {
            lock (BusyPostingJobLock)
            {
                // Calling GetBusyPostingJob here re-enters BusyPostingJobLock, which Monitor
                // allows for the thread that already holds it.
                var posting = GetBusyPostingJob(id);
                // The answer must name the unit the job is waiting on, compared trimmed and
                // ignoring case. A stale answer that arrives after the job has moved on is refused
                // rather than applied to a later question.
                if (posting.state != "waiting_for_unit" || !string.Equals(posting.pendingUnit, (unit ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("This BUSY posting job is not waiting for unit '" + unit + "'. Refresh the job and answer the unit it asks for.");
                // The replacement is matched against availableUnits ignoring case, and the list's
                // own spelling is stored. For example, with availableUnits of Kgs and Nos, the
                // answer " nos " stores Nos.
                var answer = posting.availableUnits.FirstOrDefault(name => string.Equals(name, (replacement ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
                if (answer == null) throw new InvalidDataException("Unit '" + replacement + "' is not in Tally. Choose one of the available units.");
                posting.unitReplacement = answer;
                // PulseAll wakes every thread waiting on the shared lock. Each waiter re-checks
                // its own unitReplacement, so only the job answered here goes on.
                Monitor.PulseAll(BusyPostingJobLock);
                return posting;
            }
        }

        /// <summary>
        /// Blocks the calling worker, with no timeout, until AnswerBusyUnit supplies a unit for
        /// this job, then returns Tally's spelling of that unit. The pending fields tell the page
        /// which unit, master type and name the question is about.
        /// </summary>
        static string WaitForBusyUnitReplacement(BusyPostingJob posting, string badUnit, string type, string name, string message)
        {
            lock (BusyPostingJobLock)
            {
                posting.state = "waiting_for_unit";
                posting.pendingUnit = badUnit;
                posting.pendingType = type;
                posting.pendingName = name;
                posting.pendingMessage = message;
                // Cleared before waiting so that an answer left over from an earlier question is
                // not taken as the answer to this one.
                posting.unitReplacement = null;
                posting.message = "Unit '" + badUnit + "' does not exist in Tally. Choose an existing unit to use for " + type + " " + name + ".";
                while (posting.unitReplacement == null) Monitor.Wait(BusyPostingJobLock);
                var answer = posting.unitReplacement;
                posting.state = "processing";
                // Every question field is cleared, so a processing job never shows a pending unit
                // and a repeated answer for the same unit is refused.
                posting.pendingUnit = posting.pendingType = posting.pendingName = posting.pendingMessage = posting.unitReplacement = null;
                posting.message = "Using unit '" + answer + "' in place of '" + badUnit + "'.";
                return answer;
            }
        }

        /// <summary>
        /// Percent is stored as given, with no clamping. ReadBusyExistingMasters reports values
        /// between 12 and 41.
        /// </summary>
        static void UpdateBusyPosting(BusyPostingJob posting, string stage, int percent, string message)
        {
            lock (BusyPostingJobLock)
            {
                posting.stage = stage;
                posting.percent = percent;
                posting.message = message;
            }
        }

        /// <summary>
        /// Sets state and stage to completed together, with percent at 100. The counts replace
        /// earlier values rather than adding to them.
        /// </summary>
        static void CompleteBusyPosting(BusyPostingJob posting, int created, int altered, int posted, string message)
        {
            lock (BusyPostingJobLock)
            {
                posting.created = created;
                posting.altered = altered;
                posting.postedVouchers = posted;
                posting.state = "completed";
                posting.stage = "completed";
                posting.percent = 100;
                posting.message = message;
                posting.completedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// errors is kept equal to errorLog.Count, so a reader gets the count without walking the
        /// list.
        /// </summary>
        static void AddBusyPostingError(BusyPostingJob posting, string stage, string type, string name, string message, string action)
        {
            lock (BusyPostingJobLock)
            {
                posting.errorLog.Add(new BusyPostingError { stage = stage, type = type, name = name, message = message, action = action });
                posting.errors = posting.errorLog.Count;
            }
        }

        static bool BusyPostingErrorExists(BusyPostingJob posting, string type, string name)
        {
            lock (BusyPostingJobLock)
                return posting.errorLog.Exists(error => string.Equals(error.type, type, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(error.name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Keeps availableUnits free of blanks and of duplicates that differ only in case,
        /// retaining the first spelling added. The list stays sorted ignoring case. These are the
        /// only units AnswerBusyUnit accepts.
        /// </summary>
        static void AddBusyAvailableUnit(BusyPostingJob posting, string unit)
        {
            lock (BusyPostingJobLock)
            {
                if (string.IsNullOrWhiteSpace(unit) || posting.availableUnits.Contains(unit, StringComparer.OrdinalIgnoreCase)) return;
                posting.availableUnits.Add(unit);
                posting.availableUnits.Sort(StringComparer.OrdinalIgnoreCase);
            }
        }

        // The master kinds of TallyXml.BusyMasterListRequest in dependency order: element name, Tally type, plural label.
        static string[][] BusyMasterSpecs()
        {
            // A new table is built on each call, so no caller can change the shared order.
            // ReadBusyExistingMasters, BuildBusyMissingMasterPlan and BusyMissingMasterSummary all
            // walk it from top to bottom.
            return new[]
            {
                new[] { "CURRENCY", "Currency", "Currencies" },
                new[] { "UNIT", "Unit", "Units" },
                new[] { "STOCKCATEGORY", "StockCategory", "Stock Categories" },
                new[] { "COSTCATEGORY", "CostCategory", "Cost Categories" },
                new[] { "GROUP", "Group", "Groups" },
                new[] { "STOCKGROUP", "StockGroup", "Stock Groups" },
                new[] { "COSTCENTRE", "CostCentre", "Cost Centres" },
                new[] { "GODOWN", "Godown", "Godowns" },
                new[] { "VOUCHERTYPE", "VoucherType", "Voucher Types" },
                new[] { "LEDGER", "Ledger", "Ledgers" },
                new[] { "STOCKITEM", "StockItem", "Stock Items" }
            };
        }

        static string BusyMasterDisplayType(string type)
        {
            var spec = Array.Find(BusyMasterSpecs(), item => string.Equals(item[0], type, StringComparison.OrdinalIgnoreCase));
            // Splits the Tally type at each lower-to-upper case boundary, so STOCKITEM gives Stock
            // Item and COSTCENTRE gives Cost Centre. An element name not in the table comes back
            // unchanged.
            return spec == null ? type : Regex.Replace(spec[1], "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>
        /// Prefers a NAME attribute and falls back to a NAME child element in any namespace. A null
        /// node, or one with neither, gives an empty string.
        /// </summary>
        static string BusyMasterName(XmlNode node)
        {
            if (node == null) return string.Empty;
            if (node.Attributes != null && node.Attributes["NAME"] != null) return node.Attributes["NAME"].Value.Trim();
            var child = node.SelectSingleNode("./*[local-name()='NAME']");
            return child == null ? string.Empty : child.InnerText.Trim();
        }

        /// <summary>
        /// Looks only at the direct element children of the message and returns the first whose
        /// local name is a master element name, ignoring case. Returns null when there is none.
        /// </summary>
        static XmlNode BusyDirectMasterNode(XmlNode message)
        {
            foreach (XmlNode child in message.ChildNodes)
                if (child.NodeType == XmlNodeType.Element && Array.Exists(BusyMasterSpecs(), spec => string.Equals(spec[0], child.LocalName, StringComparison.OrdinalIgnoreCase)))
                    return child;
            return null;
        }

        /// <summary>
        /// Compares trimmed names ignoring case but returns the name as Tally lists it, so " demo "
        /// can resolve to Demo. If no open company matches, it throws.
        /// </summary>
        static string ResolveOpenCompany(string company, int port)
        {
            var wanted = (company ?? string.Empty).Trim();
            foreach (var name in TallyOdbcClient.QueryNames(port, "Company"))
                if (string.Equals((name ?? string.Empty).Trim(), wanted, StringComparison.OrdinalIgnoreCase)) return name;
            throw new InvalidDataException("Company '" + wanted + "' is not open in Tally. Open it in Tally and post again.");
        }

        /// <summary>
        /// Joins the company to the SHA-256 of the file's bytes, written as 64 upper-case hex
        /// digits with BitConverter's dashes removed. The file is read whole into memory. The
        /// company is not normalised, so a difference in case or spacing gives a different
        /// signature.
        /// </summary>
        static string BusyPostingSignature(string company, string file)
        {
            using (var sha = SHA256.Create())
                return company + "|" + BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", string.Empty);
        }

        /// <summary>
        /// Five kinds are always read, plus any other kind found in the masters file, but only
        /// kinds in BusyMasterSpecs are queried, and in that table's order. specs therefore has at
        /// least five entries, so the progress division never divides by zero. With six kinds, the
        /// progress steps are 12, 17, 22, 27, 32 and 37. RefreshBusyMasterType receives the one
        /// dictionary that this method returns.
        /// </summary>
        static Dictionary<string, HashSet<string>> ReadBusyExistingMasters(string company, int port, BusyPostingJob posting, string mastersXml)
        {
            var kinds = new HashSet<string>(new[] { "UNIT", "LEDGER", "STOCKITEM", "GODOWN", "VOUCHERTYPE" }, StringComparer.OrdinalIgnoreCase);
            foreach (var record in SplitBusyMasterRecords(mastersXml, company)) kinds.Add(record.type);
            var specs = new List<string[]>();
            foreach (var spec in BusyMasterSpecs())
                if (kinds.Contains(spec[0])) specs.Add(spec);
            var existing = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < specs.Count; index++)
            {
                var spec = specs[index];
                UpdateBusyPosting(posting, "checking_masters", 12 + index * 30 / specs.Count, "Reading existing " + spec[2].ToLowerInvariant() + " from " + company + ".");
                RefreshBusyMasterType(company, port, spec[0], spec[1], existing);
            }
            return existing;
        }

        /// <summary>
        /// The company is written into the envelope first, so the XML handed to
        /// SplitBusyImportRecords names the chosen company.
        /// </summary>
        static List<BusyPostingRecord> SplitBusyMasterRecords(string mastersXml, string company)
        {
            var document = LoadBusyXml(mastersXml);
            SetBusyCompany(document, company);
            return SplitBusyImportRecords(document.OuterXml, false);
        }

        /// <summary>
        /// Walks the master kinds in dependency order, so batches are added with currencies and
        /// units ahead of groups, ledgers and stock items. Records with an empty name, or of a kind
        /// not in the table, are skipped and not counted. Every counted record is either existing
        /// or missing, so sourceTotal equals existingTotal plus missingTotal.
        /// </summary>
        static BusyMasterPlan BuildBusyMissingMasterPlan(string mastersXml, string company, Dictionary<string, HashSet<string>> existing)
        {
            var records = SplitBusyMasterRecords(mastersXml, company);
            var plan = new BusyMasterPlan();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var spec in BusyMasterSpecs())
            {
                HashSet<string> names;
                existing.TryGetValue(spec[0], out names);
                var missing = new List<BusyPostingRecord>();
                foreach (var record in records)
                {
                    // The seen key joins type and name with a newline and ignores case. Ledgers
                    // named Cash and CASH therefore count once, while a ledger and a stock item
                    // both named Freight stay as two entries.
                    if (record.type != spec[0] || record.name.Length == 0 || !seen.Add(spec[0] + "\n" + record.name)) continue;
                    plan.sourceTotal++;
                    if (names != null && names.Contains(record.name)) { plan.existingTotal++; continue; }
                    plan.missing.Add(new BusyMasterIdentity { type = spec[0], name = record.name });
                    missing.Add(record);
                }
                if (missing.Count > 0) plan.missingByType[spec[0]] = missing.Count;
                // The missing records of one kind are cut into batches by BuildBusyPostingBatches
                // with limits of 100 and 750000. A batch never mixes kinds.
                foreach (var batch in BuildBusyPostingBatches(missing, 100, 750000))
                    plan.batches.Add(new BusyMasterBatch { type = spec[0], tallyType = spec[1], label = spec[2], count = batch.Count, xml = CombineBusyPostingRecords(batch, null) });
            }
            plan.missingTotal = plan.missing.Count;
            return plan;
        }

        /// <summary>
        /// Lists only the kinds with missing masters, in dependency order, for example "Units: 2,
        /// Ledgers: 5". With nothing missing, the result is an empty string.
        /// </summary>
        static string BusyMissingMasterSummary(BusyMasterPlan plan)
        {
            var parts = new List<string>();
            int count;
            foreach (var spec in BusyMasterSpecs())
                if (plan.missingByType.TryGetValue(spec[0], out count)) parts.Add(spec[2] + ": " + count);
            return string.Join(", ", parts);
        }

        static int CountBusyMessages(string xml, string kind)
        {
            // Counts elements named by kind in upper case that sit directly under any
            // TALLYMESSAGE, matched by local name so namespaces do not matter. Passing "voucher"
            // counts VOUCHER children.
            return LoadBusyXml(xml).SelectNodes("//*[local-name()='TALLYMESSAGE']/*[local-name()='" + kind.ToUpperInvariant() + "']").Count;
        }

        static HashSet<string> ReadBusyExistingVoucherReferences(string company, int port, int year)
        {
            return TallyXml.ParseBusyVoucherReferences(TallyClient.Send(TallyXml.BusyVoucherReferenceRequest(company, year), port, 600000));
        }

        /// <summary>
        /// A voucher with a non-empty REFERENCE already known to Tally counts as already present,
        /// even if it has no entries. Otherwise, one with no ledger or inventory entry list counts
        /// as empty. Both kinds are removed and all others stay. A voucher without a reference is
        /// never treated as already present.
        /// </summary>
        static string PrepareBusyVoucherXmlForTally(string xml, string company, HashSet<string> existingReferences, out int alreadyPresent, out int emptySkipped)
        {
            alreadyPresent = 0;
            emptySkipped = 0;
            var document = LoadBusyXml(xml);
            SetBusyCompany(document, company);
            // The node list is copied with ToList first, because the loop removes nodes from the
            // document it is walking.
            foreach (var voucher in document.SelectNodes("//*[local-name()='TALLYMESSAGE']/*[local-name()='VOUCHER']").Cast<XmlNode>().ToList())
            {
                var referenceNode = voucher.SelectSingleNode("./*[local-name()='REFERENCE']");
                var reference = referenceNode == null ? string.Empty : referenceNode.InnerText.Trim();
                var legacyReference = BusyLegacyVoucherReference(reference);
                if (reference.Length > 0 && (existingReferences.Contains(reference) || (legacyReference.Length > 0 && existingReferences.Contains(legacyReference)))) alreadyPresent++;
                else if (voucher.SelectSingleNode("./*[contains(local-name(),'LEDGERENTRIES.LIST') or contains(local-name(),'INVENTORYENTRIES')]") == null) emptySkipped++;
                else continue;
                var message = voucher.ParentNode;
                // The whole TALLYMESSAGE holding the voucher is removed, not just the VOUCHER
                // element, so no empty message is left in the envelope.
                if (message.ParentNode != null) message.ParentNode.RemoveChild(message);
            }
            return document.OuterXml;
        }

        // Nothing in the converted files or their callers implies an older reference format, so the legacy form is the reference itself.
        static string BusyLegacyVoucherReference(string reference)
        {
            return (reference ?? string.Empty).Trim();
        }

        /// <summary>
        /// Checks every descendant of every VOUCHER whose element names a ledger, party ledger,
        /// stock item, godown or voucher type. It throws on the first name that is not in existing
        /// for its kind. A kind absent from existing also fails; ReadBusyExistingMasters always
        /// reads all four kinds. Empty names are ignored.
        /// </summary>
        static void ValidateBusyVoucherMasterReferences(string xml, Dictionary<string, HashSet<string>> existing)
        {
            foreach (XmlNode node in LoadBusyXml(xml).SelectNodes("//*[local-name()='VOUCHER']//*"))
            {
                var element = node.LocalName.ToUpperInvariant();
                var type = element == "LEDGERNAME" || element == "PARTYLEDGERNAME" ? "LEDGER" : element == "STOCKITEMNAME" ? "STOCKITEM"
                    : element == "GODOWNNAME" ? "GODOWN" : element == "VOUCHERTYPENAME" ? "VOUCHERTYPE" : null;
                var name = node.InnerText.Trim();
                HashSet<string> names;
                if (type == null || name.Length == 0 || (existing.TryGetValue(type, out names) && names.Contains(name))) continue;
                // For a missing ledger named Sales, the message begins "Ledger 'Sales' does not
                // exist in Tally"; a stock item shows its type as Stock Item.
                throw new InvalidDataException(BusyMasterDisplayType(type) + " '" + name + "' does not exist in Tally. Create it in Tally or add it to the BUSY masters file, then post this voucher again.");
            }
        }

        /// <summary>
        /// With XmlResolver set to null, no external DTD or entity is fetched while loading.
        /// Malformed XML throws from LoadXml.
        /// </summary>
        static XmlDocument LoadBusyXml(string xml)
        {
            var document = new XmlDocument();
            document.XmlResolver = null;
            document.LoadXml(xml);
            return document;
        }

        /// <summary>
        /// Writes the company into the first SVCURRENTCOMPANY found anywhere in the document. If
        /// there is none, it creates one under REQUESTDESC's STATICVARIABLES, adding
        /// STATICVARIABLES first when that is absent too. The new elements carry no namespace.
        /// </summary>
        static void SetBusyCompany(XmlDocument document, string company)
        {
            var current = document.SelectSingleNode("//*[local-name()='SVCURRENTCOMPANY']");
            if (current == null)
            {
                var description = document.SelectSingleNode("//*[local-name()='REQUESTDESC']");
                if (description == null) throw new InvalidDataException("The converted BUSY file is not a Tally import envelope (REQUESTDESC is missing). Convert the BUSY data again.");
                var variables = description.SelectSingleNode("./*[local-name()='STATICVARIABLES']") ?? description.AppendChild(document.CreateElement("STATICVARIABLES"));
                current = variables.AppendChild(document.CreateElement("SVCURRENTCOMPANY"));
            }
            current.InnerText = company;
        }
    }

    /// <summary>
    /// StartBusyPosting requires a non-blank company, a kind of masters or vouchers in any case and
    /// an existing outputFolder. year and tallyPort must pass the TallyXml and port checks.
    /// </summary>
    internal sealed class BusyPostRequest
    {
        public string company;
        public int year;
        public string kind;
        public string outputFolder;
        public int tallyPort;
    }

    internal sealed class BusyConversionJob
    {
        public string outputFolder;
    }

    /// <summary>
    /// The record polled by the page and updated by the worker. Every change to it here happens
    /// under BusyPostingJobLock. state is processing, waiting_for_unit or completed, while stage
    /// and percent track the current step.
    /// </summary>
    internal sealed class BusyPostingJob
    {
        public string id;
        public string state;
        public string stage;
        public string failedStage;
        public int percent;
        public string message;
        public string company;
        public int year;
        public string kind;
        public DateTime createdUtc;
        public DateTime? completedUtc;
        public int totalMasters;
        public int existingMasters;
        public int missingMasters;
        public string missingMasterDetails;
        public int createdMasters;
        public int totalVouchers;
        public int alreadyPostedVouchers;
        public int skippedEmptyVouchers;
        public int postedVouchers;
        public int created;
        public int altered;
        public int errors;
        public List<BusyPostingError> errorLog = new List<BusyPostingError>();
        public List<string> availableUnits = new List<string>();
        /// <summary>
        /// The pending fields are set only while state is waiting_for_unit. unitReplacement holds
        /// AnswerBusyUnit's answer until the waiting worker takes it and clears it.
        /// </summary>
        public string pendingUnit;
        public string pendingType;
        public string pendingName;
        public string pendingMessage;
        public string unitReplacement;
    }

    internal sealed class BusyPostingError
    {
        public string stage;
        public string type;
        public string name;
        public string message;
        public string action;
    }

    internal sealed class BusyPostingRecord
    {
        public string type;
        public string name;
        public string reference;
        public string xml;
    }

    /// <summary>
    /// Built by BuildBusyMissingMasterPlan. missing and batches follow dependency order,
    /// missingByType has entries only for kinds with at least one missing master, and missingTotal
    /// equals missing.Count.
    /// </summary>
    internal sealed class BusyMasterPlan
    {
        public List<BusyMasterIdentity> missing = new List<BusyMasterIdentity>();
        public int sourceTotal;
        public int existingTotal;
        public int missingTotal;
        public Dictionary<string, int> missingByType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public List<BusyMasterBatch> batches = new List<BusyMasterBatch>();
    }

    internal sealed class BusyMasterIdentity
    {
        public string type;
        public string name;
    }

    /// <summary>
    /// One batch of missing masters of a single kind. count is the number of records in it and xml
    /// is their combined posting XML.
    /// </summary>
    internal sealed class BusyMasterBatch
    {
        public string type;
        public string tallyType;
        public string label;
        public int count;
        public string xml;
    }
}
