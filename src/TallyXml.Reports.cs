/*
 * Turns three XML exports (groups, ledgers and vouchers) into two report row lists. One is a
 * first-in-first-out list of outstanding bills for each debtor or creditor. The other gives
 * expense-ledger totals split into excluded, unregistered, composition and registered buckets.
 * Both builders first load the masters into case-insensitive dictionaries keyed by name, then scan
 * vouchers that are neither cancelled nor optional and route each ledger line through those
 * lookups. The outstanding-bills path climbs each ledger's group chain to find its party type,
 * then settles amounts of opposite sign oldest first. The Clause44 path counts inventory
 * allocations before ledger entries and nets them out of the matching ledger lines, so within each
 * voucher that order matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net.Sockets;

namespace OfflineTallyConnector
{
    internal static partial class TallyXml
    {
        /// <summary>
        /// Returns one row for each still-open bill of each selected party, or a single zero "Fully
        /// Adjusted" row when a party's items all net out. Parties with no opening balance and no
        /// matching voucher lines produce no row at all.
        /// </summary>
        public static List<FifoOutstandingRow> BuildFifoOutstandingRows(
            string ledgersXml,
            string groupsXml,
            string vouchersXml,
            string fromDate,
            string requestedPartyType,
            List<string> requestedVoucherTypes)
        {
            // Maps each group name to its parent's name so FifoPartyType can climb from a ledger's
            // group up to Sundry Debtors or Sundry Creditors; a later group with the same name
            // overwrites the earlier one.
            var groupParents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var groupDoc = LoadTallyDocument(groupsXml);
            foreach (XmlNode group in groupDoc.SelectNodes("//*[local-name()='GROUP']"))
            {
                // The NAME attribute is preferred, falling back to a NAME child element; ledgers
                // below are read the same way.
                var groupName = (group.Attributes != null && group.Attributes["NAME"] != null)
                    ? group.Attributes["NAME"].Value
                    : FlexibleChildValue(group, "NAME");
                groupName = (groupName ?? string.Empty).Trim();
                if (groupName.Length > 0) groupParents[groupName] = FlexibleChildValue(group, "PARENT").Trim();
            }

            // Only ledgers whose group chain reaches Sundry Debtors or Sundry Creditors are
            // stored, so every later lookup by ledger name quietly drops non-party ledgers.
            var ledgers = new Dictionary<string, FifoLedgerInfo>(StringComparer.OrdinalIgnoreCase);
            var ledgerDoc = LoadTallyDocument(ledgersXml);
            foreach (XmlNode ledger in ledgerDoc.SelectNodes("//*[local-name()='LEDGER']"))
            {
                var name = (ledger.Attributes != null && ledger.Attributes["NAME"] != null)
                    ? ledger.Attributes["NAME"].Value
                    : FlexibleChildValue(ledger, "NAME");
                name = (name ?? string.Empty).Trim();
                var parent = FlexibleChildValue(ledger, "PARENT").Trim();
                var partyType = FifoPartyType(parent, groupParents);
                if (name.Length == 0 || partyType.Length == 0) continue;
                ledgers[name] = new FifoLedgerInfo
                {
                    name = name,
                    groupName = parent,
                    partyType = partyType,
                    openingBalance = XmlAmount(FlexibleChildValue(ledger, "OPENINGBALANCE"))
                };
            }

            // The requested type is compared case-insensitively with the exact strings
            // FifoPartyType returns; empty or "All" keeps both types, while a partial name such as
            // "Debtors" matches no party.
            var requestedType = (requestedPartyType ?? string.Empty).Trim();
            var allowedVoucherTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (requestedVoucherTypes != null)
                foreach (var item in requestedVoucherTypes)
                {
                    // Requested names go through the same normalization as voucher type names, so
                    // "sales" or "GST Sales" both become "Sales" and compare equal to normalized
                    // voucher types.
                    var value = FifoVoucherType(item);
                    if (value.Length > 0) allowedVoucherTypes.Add(value);
                }
            // An empty request, or one where no name normalizes to a known type, falls back to
            // these seven types; Opening Balance is accepted only when asked for explicitly.
            if (allowedVoucherTypes.Count == 0)
                foreach (var item in new[] { "Sales", "Purchase", "Receipt", "Payment", "Journal", "Credit Note", "Debit Note" })
                    allowedVoucherTypes.Add(item);

            DateTime fallbackDate;
            // The from-date only dates the opening-balance items; if it does not parse,
            // DateTime.MinValue sorts them before every voucher and their bill date prints as
            // 0001-01-01.
            if (!TryParseDate(fromDate, out fallbackDate)) fallbackDate = DateTime.MinValue;
            // Each party's list starts with its opening balance as a pseudo bill with order -1,
            // which places it ahead of same-date voucher lines whose order is zero or more.
            var openItems = new Dictionary<string, List<FifoWorkingItem>>(StringComparer.OrdinalIgnoreCase);
            foreach (var party in ledgers.Values)
            {
                if (requestedType.Length > 0 && !requestedType.Equals("All", StringComparison.OrdinalIgnoreCase) && !party.partyType.Equals(requestedType, StringComparison.OrdinalIgnoreCase)) continue;
                var items = new List<FifoWorkingItem>();
                if (party.openingBalance != 0m)
                    items.Add(new FifoWorkingItem { party = party, date = fallbackDate, billNumber = "Opening Balance", voucherType = "Opening Balance", remaining = party.openingBalance, order = -1m });
                // A list is stored even when empty so this party's voucher lines are accepted
                // later; parties removed by the type filter get no list, and their voucher lines
                // are ignored.
                openItems[party.name] = items;
            }

            var voucherDoc = LoadTallyDocument(vouchersXml);
            foreach (XmlNode voucher in voucherDoc.SelectNodes("//*[local-name()='VOUCHER']"))
            {
                if (IsYes(FlexibleChildValue(voucher, "ISCANCELLED")) || IsYes(FlexibleChildValue(voucher, "ISOPTIONAL"))) continue;
                var voucherType = FifoVoucherType(FlexibleChildValue(voucher, "VOUCHERTYPENAME"));
                if (voucherType.Length == 0 || !allowedVoucherTypes.Contains(voucherType)) continue;
                DateTime voucherDate;
                // A voucher whose date cannot be parsed is dropped entirely, since it could not be
                // placed in the settlement order.
                if (!TryParseDate(FlexibleChildValue(voucher, "DATE"), out voucherDate)) continue;
                // The bill label falls back from REFERENCE to VOUCHERNUMBER and then to the
                // normalized voucher type, so each bill number is non-empty.
                var billNumber = FlexibleChildValue(voucher, "REFERENCE").Trim();
                if (billNumber.Length == 0) billNumber = FlexibleChildValue(voucher, "VOUCHERNUMBER").Trim();
                if (billNumber.Length == 0) billNumber = voucherType;
                // MASTERID, read as a number, breaks ties between vouchers on the same date, and
                // each party line in the voucher adds a thousandth. Example: MASTERID 57 gives
                // orders 57, 57.001 and 57.002, which stay below 58 while a voucher has fewer than
                // 1000 party lines.
                var voucherOrder = XmlAmount(FlexibleChildValue(voucher, "MASTERID"));
                var childOrder = 0;

                foreach (XmlNode entry in voucher.SelectNodes("./*[local-name()='ALLLEDGERENTRIES.LIST']"))
                {
                    var ledgerName = FlexibleChildValue(entry, "LEDGERNAME").Trim();
                    List<FifoWorkingItem> items;
                    FifoLedgerInfo party;
                    // Both lookups are needed because ledgers holds every party ledger while
                    // openItems holds only the parties that passed the type filter.
                    if (!openItems.TryGetValue(ledgerName, out items) || !ledgers.TryGetValue(ledgerName, out party)) continue;
                    var value = XmlAmount(FlexibleChildValue(entry, "AMOUNT"));
                    if (value == 0m) continue;
                    // Each nonzero line becomes its own pending item carrying its signed amount,
                    // so a party that appears twice in one voucher gets two bills with the same
                    // bill number.
                    items.Add(new FifoWorkingItem { party = party, date = voucherDate, billNumber = billNumber, voucherType = voucherType, remaining = value, order = voucherOrder + (childOrder++ / 1000m) });
                }
            }

            var output = new List<FifoOutstandingRow>();
            foreach (var pair in openItems)
            {
                var list = pair.Value;
                if (list.Count == 0) continue;
                // Sorting by date, then by order, gives the first-in-first-out sequence the
                // settlement loop relies on.
                list.Sort(delegate(FifoWorkingItem left, FifoWorkingItem right)
                {
                    var dateCompare = left.date.CompareTo(right.date);
                    return dateCompare == 0 ? left.order.CompareTo(right.order) : dateCompare;
                });
                var outstanding = new List<FifoWorkingItem>();
                // Each item in turn is offset against older open items of opposite sign, oldest
                // first. Example: an open bill of -1000 and then a receipt of +600 settle 600,
                // leaving the bill at -400 and value at 0, so nothing is added. A later +500
                // clears the -400, that bill is removed, and +100 stays open.
                foreach (var item in list)
                {
                    var value = item.remaining;
                    // Magnitudes below 0.001 count as zero throughout, so tiny decimal remainders
                    // do not keep items open.
                    for (int index = 0; index < outstanding.Count && Math.Abs(value) >= 0.001m; index++)
                    {
                        var outstandingItem = outstanding[index];
                        // Items of the same sign cannot settle each other, so they are skipped and
                        // stay open side by side.
                        if (Math.Sign(outstandingItem.remaining) == Math.Sign(value) || Math.Abs(outstandingItem.remaining) < 0.001m) continue;
                        var settled = Math.Min(Math.Abs(outstandingItem.remaining), Math.Abs(value));
                        var outstandingSign = Math.Sign(outstandingItem.remaining);
                        // Both amounts move toward zero by the same settled magnitude: the open
                        // item gains the new value's sign times settled, and the new value gains
                        // the open item's sign times settled.
                        outstandingItem.remaining += Math.Sign(value) * settled;
                        value += outstandingSign * settled;
                        if (Math.Abs(outstandingItem.remaining) < 0.001m) outstandingItem.remaining = 0m;
                    }
                    // Fully settled items are removed after each pass, so the list holds only
                    // items that still carry a balance.
                    outstanding.RemoveAll(delegate(FifoWorkingItem candidate) { return Math.Abs(candidate.remaining) < 0.001m; });
                    if (Math.Abs(value) >= 0.001m)
                    {
                        // Only the unsettled remainder is kept, overwriting the item's original
                        // amount.
                        item.remaining = value;
                        outstanding.Add(item);
                    }
                }
                // A negative remainder is labelled Dr and a positive one Cr; the amount itself is
                // shown unsigned and rounded to two decimals.
                foreach (var item in outstanding)
                    output.Add(new FifoOutstandingRow
                    {
                        partyName = item.party.name,
                        groupName = item.party.groupName,
                        partyType = item.party.partyType,
                        billDate = item.date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        billNumber = item.billNumber,
                        voucherType = item.voucherType,
                        amount = decimal.Round(Math.Abs(item.remaining), 2),
                        balanceType = item.remaining < 0 ? "Dr" : "Cr",
                        isZero = false
                    });
                // When everything nets out, the party still gets one zero row dated with the
                // fallback date; list[0] exists because empty lists were skipped above.
                if (outstanding.Count == 0)
                {
                    var party = list[0].party;
                    output.Add(new FifoOutstandingRow
                    {
                        partyName = party.name, groupName = party.groupName, partyType = party.partyType,
                        billDate = fallbackDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        billNumber = "Fully Adjusted", voucherType = "Fully Adjusted", amount = 0m,
                        balanceType = string.Empty, isZero = true
                    });
                }
            }

            // Bill dates compare correctly as yyyy-MM-dd strings because that format sorts
            // chronologically; ties fall back to the bill number.
            output.Sort(delegate(FifoOutstandingRow left, FifoOutstandingRow right)
            {
                var partyCompare = StringComparer.OrdinalIgnoreCase.Compare(left.partyName, right.partyName);
                if (partyCompare != 0) return partyCompare;
                var dateCompare = StringComparer.OrdinalIgnoreCase.Compare(left.billDate, right.billDate);
                return dateCompare == 0 ? StringComparer.OrdinalIgnoreCase.Compare(left.billNumber, right.billNumber) : dateCompare;
            });
            return output;
        }

        /// <summary>
        /// Returns "Sundry Debtors" or "Sundry Creditors" for the first such name met on the way
        /// up, or an empty string when the chain ends, reaches an unknown group or repeats.
        /// Example: a parent "North Debtors" whose own parent is "Sundry Debtors" returns on the
        /// second step.
        /// </summary>
        private static string FifoPartyType(string parent, Dictionary<string, string> groupParents)
        {
            var current = (parent ?? string.Empty).Trim();
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // visited.Add returns false for a name already seen, which ends the walk if groups
            // point at each other in a cycle.
            while (current.Length > 0 && visited.Add(current))
            {
                if (current.Equals("Sundry Debtors", StringComparison.OrdinalIgnoreCase)) return "Sundry Debtors";
                if (current.Equals("Sundry Creditors", StringComparison.OrdinalIgnoreCase)) return "Sundry Creditors";
                string next;
                // A parent that is itself Sundry Debtors or Sundry Creditors is recognized even if
                // the groups export lacks it, because the name checks run before this lookup.
                if (!groupParents.TryGetValue(current, out next)) break;
                current = (next ?? string.Empty).Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Maps a free-form voucher type name onto one of eight fixed types, or onto an empty
        /// string, which callers treat as excluded.
        /// </summary>
        private static string FifoVoucherType(string value)
        {
            // Runs of whitespace collapse to one space first, so "Credit   Note" still matches the
            // two-word checks.
            var text = System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, @"\s+", " ").Trim();
            // Order and Receipt Note types are rejected before the substring checks, which would
            // otherwise turn "Sales Order" into Sales and "Receipt Note" into Receipt.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"\b(Order|Receipt Note)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return string.Empty;
            // The first match wins, so "Sales Credit Note" becomes Credit Note, and "Purchase
            // Journal" becomes Journal because Journal is tested before Purchase.
            if (text.IndexOf("Credit Note", StringComparison.OrdinalIgnoreCase) >= 0) return "Credit Note";
            if (text.IndexOf("Debit Note", StringComparison.OrdinalIgnoreCase) >= 0) return "Debit Note";
            if (text.IndexOf("Receipt", StringComparison.OrdinalIgnoreCase) >= 0) return "Receipt";
            if (text.IndexOf("Payment", StringComparison.OrdinalIgnoreCase) >= 0) return "Payment";
            if (text.IndexOf("Journal", StringComparison.OrdinalIgnoreCase) >= 0) return "Journal";
            if (text.IndexOf("Purchase", StringComparison.OrdinalIgnoreCase) >= 0) return "Purchase";
            if (text.IndexOf("Sales", StringComparison.OrdinalIgnoreCase) >= 0) return "Sales";
            if (text.IndexOf("Opening", StringComparison.OrdinalIgnoreCase) >= 0) return "Opening Balance";
            return string.Empty;
        }

        /// <summary>
        /// Produces one row for each expense ledger, with its amounts split into five buckets and
        /// with the voucher details behind them. Empty voucher XML yields an empty list.
        /// </summary>
        public static List<Clause44Row> BuildClause44Rows(string ledgersXml, string groupsXml, string vouchersXml)
        {
            // Ledgers and groups share one dictionary, so party lookups, expense checks and
            // parent-chain walks all go through the same case-insensitive map.
            var ledgerMaster = ParseClause44Ledgers(ledgersXml, groupsXml);
            var totals = new Dictionary<string, Clause44Row>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(vouchersXml)) return new List<Clause44Row>();

            var doc = LoadTallyDocument(vouchersXml);
            foreach (XmlNode voucher in doc.SelectNodes("//*[local-name()='VOUCHER']"))
            {
                if (IsYes(FlexibleChildValue(voucher, "ISCANCELLED")) || IsYes(FlexibleChildValue(voucher, "ISOPTIONAL"))) continue;
                var voucherNumber = FlexibleChildValue(voucher, "VOUCHERNUMBER").Trim();
                var voucherDate = FlexibleChildValue(voucher, "DATE").Trim();
                var voucherType = FlexibleChildValue(voucher, "VOUCHERTYPENAME").Trim();
                var partyName = FlexibleChildValue(voucher, "GSTVCHPARTYNAME").Trim();
                if (partyName.Length == 0) partyName = FlexibleChildValue(voucher, "PARTYLEDGERNAME").Trim();
                var partyGstin = FlexibleChildValue(voucher, "PARTYGSTIN").Trim();

                Clause44LedgerInfo party;
                ledgerMaster.TryGetValue(partyName, out party);
                // A GSTIN on the voucher takes precedence over the party ledger's. The
                // registration type comes from the ledger unless it is empty or contains
                // "unknown", in which case the voucher's value is used.
                var gstin = partyGstin.Length > 0 ? partyGstin : (party == null ? string.Empty : party.gstin);
                var registration = party == null ? string.Empty : party.registrationType;
                if (registration.Length == 0 || registration.IndexOf("unknown", StringComparison.OrdinalIgnoreCase) >= 0)
                    registration = FlexibleChildValue(voucher, "GSTREGISTRATIONTYPE").Trim();
                var compositionParty = registration.IndexOf("composition", StringComparison.OrdinalIgnoreCase) >= 0;
                // A party counts as registered when its GSTIN has at least 15 characters or its
                // registration type mentions regular or SEZ; composition is checked separately and
                // wins in Clause44AddAllocation.
                var registeredParty = gstin.Length >= 15
                    || registration.IndexOf("regular", StringComparison.OrdinalIgnoreCase) >= 0
                    || registration.IndexOf("sez", StringComparison.OrdinalIgnoreCase) >= 0;
                var hasParty = partyName.Length > 0;
                // Whether the voucher has any GST ledger line becomes the fallback taxability for
                // entries without rate or taxability details of their own.
                var taxableVoucher = Clause44VoucherHasTax(voucher, ledgerMaster);
                var context = new Clause44VoucherContext
                {
                    voucherNumber = voucherNumber,
                    date = voucherDate,
                    voucherType = voucherType,
                    partyName = partyName,
                    compositionParty = compositionParty,
                    registeredParty = registeredParty,
                    hasParty = hasParty,
                    taxableVoucher = taxableVoucher
                };
                // Records, per ledger, the inventory amounts already counted, so the ledger-entry
                // pass can subtract them instead of counting the same purchase twice.
                var inventoryAmounts = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);

                foreach (XmlNode item in voucher.SelectNodes("./*[local-name()='ALLINVENTORYENTRIES.LIST']"))
                {
                    // Only the first accounting allocation under an inventory line decides which
                    // ledger that line is charged to.
                    var allocation = item.SelectSingleNode(".//*[local-name()='ACCOUNTINGALLOCATIONS.LIST']");
                    var ledgerName = allocation == null ? string.Empty : FlexibleChildValue(allocation, "LEDGERNAME").Trim();
                    if (ledgerName.Length == 0) continue;
                    Clause44LedgerInfo ledger;
                    if (!ledgerMaster.TryGetValue(ledgerName, out ledger) || !Clause44IsExpenseLedger(ledger, ledgerMaster)) continue;
                    var value = XmlAmount(FlexibleChildValue(item, "AMOUNT"));
                    if (value == 0m) continue;
                    // A KJHCLSLENTVAL on the inventory line is used first, then one on its
                    // allocation; if both are empty, the ledger's own override applies.
                    var entryOverride = FlexibleChildValue(item, "KJHCLSLENTVAL").Trim();
                    if (entryOverride.Length == 0 && allocation != null) entryOverride = FlexibleChildValue(allocation, "KJHCLSLENTVAL").Trim();
                    Clause44AddAllocation(totals, ledgerName, ledger, value, item, entryOverride, context);
                    decimal inventoryAmount;
                    inventoryAmounts.TryGetValue(ledgerName, out inventoryAmount);
                    inventoryAmounts[ledgerName] = inventoryAmount + value;
                }

                var ledgerNodes = voucher.SelectNodes("./*[local-name()='ALLLEDGERENTRIES.LIST']");
                var addedInventoryOffsets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (XmlNode item in ledgerNodes)
                {
                    var ledgerName = FlexibleChildValue(item, "LEDGERNAME").Trim();
                    if (ledgerName.Length == 0) continue;
                    Clause44LedgerInfo ledger;
                    if (!ledgerMaster.TryGetValue(ledgerName, out ledger) || !Clause44IsExpenseLedger(ledger, ledgerMaster)) continue;
                    // Lines flagged LEDGERFROMITEM are skipped because inventory entries already
                    // carry their amounts.
                    if (IsYes(FlexibleChildValue(item, "LEDGERFROMITEM"))) continue;
                    var value = XmlAmount(FlexibleChildValue(item, "AMOUNT"));
                    if (value == 0m) continue;
                    var signedValue = value;
                    decimal inventoryAmount;
                    // A ledger's inventory total is subtracted only from the first ledger entry
                    // for that ledger. Example: inventory lines totalling -10000 and a ledger
                    // entry of -10500 leave -500 to add, while a ledger entry of exactly -10000
                    // nets to zero and is skipped.
                    if (inventoryAmounts.TryGetValue(ledgerName, out inventoryAmount) && addedInventoryOffsets.Add(ledgerName))
                        signedValue = value - inventoryAmount;
                    // Differences below 0.005 in magnitude are treated as zero and add nothing.
                    if (Math.Abs(signedValue) < 0.005m) continue;
                    var entryOverride = FlexibleChildValue(item, "KJHCLSLENTVAL").Trim();
                    Clause44AddAllocation(totals, ledgerName, ledger, signedValue, item, entryOverride, context);
                }
            }

            var output = new List<Clause44Row>();
            foreach (var row in totals.Values)
            {
                // totalRegistered is computed from the three registered buckets once all vouchers
                // are in, and rows whose every bucket is below 0.005 in magnitude are dropped.
                row.totalRegistered = row.registeredExempt + row.composition + row.otherRegistered;
                if (Math.Abs(row.total) >= 0.005m || Math.Abs(row.totalRegistered) >= 0.005m || Math.Abs(row.unregistered) >= 0.005m || Math.Abs(row.excluded) >= 0.005m)
                    output.Add(row);
            }
            output.Sort(delegate(Clause44Row left, Clause44Row right)
            {
                var groupCompare = StringComparer.OrdinalIgnoreCase.Compare(left.groupName, right.groupName);
                return groupCompare == 0 ? StringComparer.OrdinalIgnoreCase.Compare(left.ledgerName, right.ledgerName) : groupCompare;
            });
            return output;
        }

        /// <summary>
        /// Adds one signed amount to the ledger's running row and records a matching detail in
        /// exactly one bucket. Checked in order: an Exclude override, or a ledger not marked GST
        /// applicable without an explicit category, goes to Excluded. Next come the explicit
        /// Unregistered, Regular Taxable and Regular Exempt overrides, then partyless vouchers as
        /// Excluded and composition parties. Registered parties split by item taxability, and all
        /// others count as unregistered.
        /// </summary>
        private static void Clause44AddAllocation(
            Dictionary<string, Clause44Row> totals,
            string ledgerName,
            Clause44LedgerInfo ledger,
            decimal value,
            XmlNode source,
            string entryOverride,
            Clause44VoucherContext context)
        {
            // An override on the entry replaces the ledger-level one entirely instead of combining
            // with it.
            var overrideValue = entryOverride.Length > 0 ? entryOverride : ledger.clauseOverride;
            var itemTaxable = Clause44EntryIsTaxable(source, context.taxableVoucher);
            // Parent and ledger name are joined with the unit-separator character, so pairs such
            // as "AB" with "C" and "A" with "BC" cannot produce the same key.
            var key = ledger.parent + "\u001F" + ledgerName;
            Clause44Row row;
            if (!totals.TryGetValue(key, out row))
            {
                row = new Clause44Row { groupName = ledger.parent, ledgerName = ledgerName, vouchers = new List<Clause44VoucherDetail>() };
                totals[key] = row;
            }
            var detail = new Clause44VoucherDetail
            {
                voucherNumber = context.voucherNumber,
                date = context.date,
                voucherType = context.voucherType,
                partyName = context.partyName,
                total = value
            };
            // Each branch below adds value to exactly one bucket, so the row total always equals
            // the sum of its five buckets.
            row.total += value;

            bool hasExplicitCategory = overrideValue.IndexOf("Regular Taxable", StringComparison.OrdinalIgnoreCase) >= 0 ||
                overrideValue.IndexOf("Regular Exempt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                overrideValue.IndexOf("Unregistered", StringComparison.OrdinalIgnoreCase) >= 0;
            // The second test is needed because "Not Applicable" also contains "Applicable"; an
            // empty value counts as not applicable.
            bool ledgerGstApplicable = ledger.gstApplicable.IndexOf("Applicable", StringComparison.OrdinalIgnoreCase) >= 0
                && ledger.gstApplicable.IndexOf("Not Applicable", StringComparison.OrdinalIgnoreCase) < 0;

            if (overrideValue.IndexOf("Exclude", StringComparison.OrdinalIgnoreCase) >= 0 || (!ledgerGstApplicable && !hasExplicitCategory))
            {
                detail.category = "Excluded";
                detail.excluded = value;
                row.excluded += value;
            }
            else if (overrideValue.IndexOf("Unregistered", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                detail.category = "B2C";
                detail.unregistered = value;
                row.unregistered += value;
            }
            else if (overrideValue.IndexOf("Regular Taxable", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                detail.category = "B2B";
                detail.otherRegistered = value;
                row.otherRegistered += value;
            }
            else if (overrideValue.IndexOf("Regular Exempt", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                detail.category = "B2B";
                detail.registeredExempt = value;
                row.registeredExempt += value;
            }
            else if (!context.hasParty)
            {
                detail.category = "Excluded";
                detail.excluded = value;
                row.excluded += value;
            }
            else if (context.compositionParty)
            {
                detail.category = "Composition";
                detail.composition = value;
                row.composition += value;
            }
            else if (context.registeredParty)
            {
                detail.category = "B2B";
                if (itemTaxable)
                {
                    detail.otherRegistered = value;
                    row.otherRegistered += value;
                }
                else
                {
                    detail.registeredExempt = value;
                    row.registeredExempt += value;
                }
            }
            else
            {
                detail.category = "B2C";
                detail.unregistered = value;
                row.unregistered += value;
            }
            // The detail's totalRegistered is set here, while the row's is computed later in
            // BuildClause44Rows.
            detail.totalRegistered = detail.registeredExempt + detail.composition + detail.otherRegistered;
            row.vouchers.Add(detail);
        }

        /// <summary>
        /// Fills the combined lookup with each ledger's GST fields and optional override, then adds
        /// groups carrying only a parent and the two flags that Clause44IsExpenseLedger reads.
        /// Empty ledger XML returns an empty dictionary without reading the groups.
        /// </summary>
        private static Dictionary<string, Clause44LedgerInfo> ParseClause44Ledgers(string xml, string groupsXml)
        {
            var output = new Dictionary<string, Clause44LedgerInfo>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(xml)) return output;
            var doc = LoadTallyDocument(xml);
            foreach (XmlNode node in doc.SelectNodes("//*[local-name()='LEDGER']"))
            {
                var name = node.Attributes == null || node.Attributes["NAME"] == null ? string.Empty : node.Attributes["NAME"].Value;
                if (string.IsNullOrWhiteSpace(name)) name = FlexibleChildValue(node, "NAME").Trim();
                if (name.Length == 0) continue;
                // A later ledger with the same name replaces the earlier one. The override name is
                // taken only when KJHISLEDCLAUSESLAB is yes or true; otherwise it stays empty and
                // vouchers fall through to party-based classification.
                output[name] = new Clause44LedgerInfo
                {
                    name = name,
                    parent = FlexibleChildValue(node, "PARENT").Trim(),
                    gstin = FlexibleChildValue(node, "PARTYGSTIN").Trim(),
                    registrationType = FlexibleChildValue(node, "GSTREGISTRATIONTYPE").Trim(),
                    gstApplicable = FlexibleChildValue(node, "GSTAPPLICABLE").Trim(),
                    clauseOverride = IsYes(FlexibleChildValue(node, "KJHISLEDCLAUSESLAB")) ? FlexibleChildValue(node, "KJHLEDCLAUSESLABNAME").Trim() : string.Empty
                };
            }
            if (!string.IsNullOrWhiteSpace(groupsXml))
            {
                var groupDoc = LoadTallyDocument(groupsXml);
                foreach (XmlNode node in groupDoc.SelectNodes("//*[local-name()='GROUP']"))
                {
                    var name = node.Attributes == null || node.Attributes["NAME"] == null ? string.Empty : node.Attributes["NAME"].Value;
                    if (string.IsNullOrWhiteSpace(name)) name = FlexibleChildValue(node, "NAME").Trim();
                    // A group whose name matches a ledger is skipped, so the ledger's entry wins.
                    if (name.Length == 0 || output.ContainsKey(name)) continue;
                    output[name] = new Clause44LedgerInfo
                    {
                        name = name,
                        parent = FlexibleChildValue(node, "PARENT").Trim(),
                        isRevenueGroup = IsYes(FlexibleChildValue(node, "ISREVENUE")),
                        isExpenseGroup = IsYes(FlexibleChildValue(node, "ISDEEMEDPOSITIVE"))
                    };
                }
            }
            return output;
        }

        /// <summary>
        /// Returns true when an ancestor is Purchase Accounts, Direct Expenses, Indirect Expenses
        /// or Fixed Assets, or a group flagged both ISREVENUE and ISDEEMEDPOSITIVE. The walk stops
        /// at a blank parent, an unknown name or a repeated name.
        /// </summary>
        private static bool Clause44IsExpenseLedger(Clause44LedgerInfo ledger, Dictionary<string, Clause44LedgerInfo> ledgers)
        {
            var parent = ledger.parent;
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (!string.IsNullOrWhiteSpace(parent) && visited.Add(parent))
            {
                if (parent.Equals("Purchase Accounts", StringComparison.OrdinalIgnoreCase) || parent.Equals("Direct Expenses", StringComparison.OrdinalIgnoreCase) || parent.Equals("Indirect Expenses", StringComparison.OrdinalIgnoreCase) || parent.Equals("Fixed Assets", StringComparison.OrdinalIgnoreCase)) return true;
                Clause44LedgerInfo group;
                // The four named groups are matched by name before this lookup, so they are
                // recognized even when the groups export omits them.
                if (!ledgers.TryGetValue(parent, out group)) break;
                if (group.isRevenueGroup && group.isExpenseGroup) return true;
                parent = group.parent;
            }
            return false;
        }

        /// <summary>
        /// Returns true at the first nonzero ledger line that looks like a GST tax ledger, either
        /// by its name or by sitting under a Duties group with GST in its name.
        /// </summary>
        private static bool Clause44VoucherHasTax(XmlNode voucher, Dictionary<string, Clause44LedgerInfo> ledgers)
        {
            foreach (XmlNode node in voucher.SelectNodes("./*[local-name()='ALLLEDGERENTRIES.LIST']"))
            {
                var amount = XmlAmount(FlexibleChildValue(node, "AMOUNT"));
                if (amount == 0m) continue;
                var ledgerName = FlexibleChildValue(node, "LEDGERNAME").Trim();
                // Spaces and hyphens are removed and the case is folded before matching, so "Input
                // C-GST 9%" becomes "INPUTCGST9%" and matches CGST.
                var normalized = ledgerName.Replace(" ", string.Empty).Replace("-", string.Empty).ToUpperInvariant();
                if (normalized.Contains("CGST") || normalized.Contains("SGST") || normalized.Contains("IGST") || normalized.Contains("UTGST") || normalized.Contains("GSTCESS"))
                    return true;
                Clause44LedgerInfo ledger;
                // This second test catches GST ledgers whose names lack the specific prefixes
                // above, provided their parent's name contains Duties.
                if (ledgers.TryGetValue(ledgerName, out ledger)
                    && ledger.parent.IndexOf("Duties", StringComparison.OrdinalIgnoreCase) >= 0
                    && ledgerName.IndexOf("GST", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Decides whether one entry is taxable from its rate rows first, then from its overridden
        /// taxability text, and finally from the voucher-level fallback.
        /// </summary>
        private static bool Clause44EntryIsTaxable(XmlNode entry, bool voucherHasTax)
        {
            bool foundRate = false;
            decimal maxRate = 0m;
            // An IGST row decides on its own as soon as it is reached; otherwise the highest rate
            // across all rows decides. Example: CGST 9 and SGST 9 with no IGST row give maxRate 9
            // and return true, while rows of CGST 9 followed by IGST 0 return false at the IGST
            // row.
            foreach (XmlNode node in entry.SelectNodes("./*[local-name()='RATEDETAILS.LIST']"))
            {
                var head = FlexibleChildValue(node, "GSTRATEDUTYHEAD").Trim();
                var rate = Math.Abs(XmlAmount(FlexibleChildValue(node, "GSTRATE")));
                foundRate = true;
                if (rate > maxRate) maxRate = rate;
                if (head.IndexOf("IGST", StringComparison.OrdinalIgnoreCase) >= 0) return rate > 0m;
            }
            if (foundRate) return maxRate > 0m;
            // Non-GST, Exempt and Nil are tested before Taxable, so text containing both kinds of
            // word counts as not taxable.
            var taxability = FlexibleChildValue(entry, "GSTOVRDNTAXABILITY").Trim();
            if (taxability.IndexOf("Non-GST", StringComparison.OrdinalIgnoreCase) >= 0
                || taxability.IndexOf("Exempt", StringComparison.OrdinalIgnoreCase) >= 0
                || taxability.IndexOf("Nil", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            if (taxability.IndexOf("Taxable", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return voucherHasTax;
        }

        private static bool IsYes(string value)
        {
            // Accepts "Yes" or "True" regardless of case and surrounding spaces; null, empty or
            // any other text is false.
            return string.Equals((value ?? string.Empty).Trim(), "Yes", StringComparison.OrdinalIgnoreCase) || string.Equals((value ?? string.Empty).Trim(), "True", StringComparison.OrdinalIgnoreCase);
        }

        // Tally GST vouchers use the UDF prefix but this export does not always declare
        // xmlns:UDF on the envelope, which .NET rejects as malformed.
        // Only affected exports get the namespace declaration added to the envelope.
        private static XmlDocument LoadTallyDocument(string xml)
        {
            // Null becomes an empty string, which LoadXml rejects with an XmlException, just as it
            // rejects any other malformed input.
            string source = xml ?? string.Empty;
            // The declaration is added only when the text uses the UDF: prefix and declares
            // xmlns:UDF nowhere.
            if (source.IndexOf("UDF:", StringComparison.Ordinal) >= 0
                && source.IndexOf("xmlns:UDF", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // The lookahead requires whitespace or > after ENVELOPE, so longer tag names and
                // closing tags are left alone. Every matching start tag is rewritten, and a match
                // that runs past one second throws RegexMatchTimeoutException.
                source = System.Text.RegularExpressions.Regex.Replace(
                    source,
                    @"<ENVELOPE(?=[\s>])",
                    "<ENVELOPE xmlns:UDF=\"urn:tally:udf\"",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase,
                    TimeSpan.FromSeconds(1));
            }
            var doc = new XmlDocument();
            // With no resolver, external entities and DTDs referenced by the text are not fetched
            // while parsing.
            doc.XmlResolver = null;
            doc.LoadXml(source);
            return doc;
        }
}
}
