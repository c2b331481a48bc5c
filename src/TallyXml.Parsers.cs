/*
 * Builds XML request envelopes for a Tally server and turns its XML responses into lists of TDS
 * ledgers, TDS vouchers, supplier ledgers, voucher types and intercompany rows. Element lookups
 * use XPath translate() on local-name(), so tags match whatever their casing. ChildValue reads a
 * direct child and yields an empty string when the child is absent. Company and ledger names go
 * through X before they are spliced into markup. The GSTIN helpers normalize a GSTIN and derive a
 * PAN and a state from it, and BuildSupplierLedgerImport relies on them to fill each ledger's tax
 * fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace OfflineTallyConnector
{
    internal static partial class TallyXml
    {
        /// <summary>
        /// Removes every character that is not an ASCII letter or digit, then uppercases the
        /// result. For example, "Party.Ledger-Name" and "ledger_name" become "PARTYLEDGERNAME" and
        /// "LEDGERNAME", so field names compare equal regardless of punctuation or case.
        /// </summary>
        private static string NormalizeXmlFieldName(string name)
        {
            return Regex.Replace(name ?? string.Empty, "[^A-Za-z0-9]", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Reads a signed amount from response text. Commas are dropped first. The sign is negative
        /// for a leading '-' or an embedded " Dr", which needs the space before it. Every character
        /// other than a digit or a dot is then stripped before parsing. Trace: "1,234.50 Dr"
        /// becomes "1234.50", flagged negative, giving -1234.50. Empty or unparsable text such as
        /// "1.2.3" gives 0.
        /// </summary>
        private static decimal XmlAmount(string value)
        {
            string text = (value ?? string.Empty).Replace(",", string.Empty).Trim();
            bool negative = text.StartsWith("-") || text.IndexOf(" Dr", StringComparison.OrdinalIgnoreCase) >= 0;
            text = Regex.Replace(text, "[^0-9.]", string.Empty);
            decimal amount;
            if (!decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount)) return 0;
            return negative ? -amount : amount;
        }

        public static string LedgerGstinListRequest(string company)
        {
            // Asks for a Ledger collection under the given company, fetching names, parents and
            // the GSTIN fields that ParseSupplierLedgers later reads.
            return "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>BeyondTallyLedgerGstinCollection</ID></HEADER><BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT><SVCURRENTCOMPANY>" + X(company) + "</SVCURRENTCOMPANY></STATICVARIABLES><TDL><TDLMESSAGE><COLLECTION NAME=\"BeyondTallyLedgerGstinCollection\"><TYPE>Ledger</TYPE><FETCH>Name,Parent,PartyGSTIN,GSTIN,LedGSTRegDetails.*</FETCH></COLLECTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";
        }

        public static string TdsDeductorLedgerRequest(string company)
        {
            // The fetch list names both spellings of the TDS flag, because ParseTdsDeductorLedgers
            // accepts either one.
            return "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>BeyondTallyTdsDeductorLedgers</ID></HEADER><BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT><SVCURRENTCOMPANY>" + X(company) + "</SVCURRENTCOMPANY></STATICVARIABLES><TDL><TDLMESSAGE><COLLECTION NAME=\"BeyondTallyTdsDeductorLedgers\"><TYPE>Ledger</TYPE><FETCH>Name,Description,BasicUserDescription,IsTDSDeductable,IsTDSDeductible</FETCH></COLLECTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";
        }

        /// <summary>
        /// Returns one entry per LEDGER element with a non-blank name. Blank or whitespace XML
        /// gives an empty list without parsing.
        /// </summary>
        public static List<TdsDeductorLedger> ParseTdsDeductorLedgers(string xml)
        {
            var ledgers = new List<TdsDeductorLedger>();
            if (string.IsNullOrWhiteSpace(xml)) return ledgers;
            XmlDocument doc = LoadTallyDocument(xml);
            // The translate() call uppercases the element name before comparing it, so "ledger",
            // "Ledger" and "LEDGER" all match, at any depth in the document.
            foreach (XmlNode node in doc.SelectNodes("//*[translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='LEDGER']"))
            {
                // A NAME attribute takes precedence over a NAME child element.
                string name = node.Attributes != null && node.Attributes["NAME"] != null ? node.Attributes["NAME"].Value : ChildValue(node, "NAME");
                string description = ChildValue(node, "DESCRIPTION");
                // Falls back to the first BASICUSERDESCRIPTION found at any depth, for example
                // inside a .LIST wrapper, when the direct DESCRIPTION child is blank.
                if (string.IsNullOrWhiteSpace(description))
                {
                    XmlNode basic = node.SelectSingleNode(".//*[translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='BASICUSERDESCRIPTION']");
                    if (basic != null) description = basic.InnerText;
                }
                string flag = ChildValue(node, "ISTDSDEDUCTABLE");
                // Either spelling of the flag is accepted, and the first spelling wins when both
                // are present.
                if (string.IsNullOrWhiteSpace(flag)) flag = ChildValue(node, "ISTDSDEDUCTIBLE");
                if (string.IsNullOrWhiteSpace(name)) continue;
                // hasTdsDeductableFlag records only whether a flag was present. isTdsDeductable is
                // true only for "Yes" or "True" in any case, so "No" gives a present flag that is
                // false. flag is never null, because ChildValue returns an empty string.
                ledgers.Add(new TdsDeductorLedger { name = name.Trim(), description = (description ?? string.Empty).Trim(), hasTdsDeductableFlag = !string.IsNullOrWhiteSpace(flag), isTdsDeductable = flag.Equals("Yes", StringComparison.OrdinalIgnoreCase) || flag.Equals("True", StringComparison.OrdinalIgnoreCase) });
            }
            return ledgers;
        }

        public static string TdsVoucherCollectionRequest(string company, DateTime from, DateTime to)
        {
            // Both bounds are written as eight-digit year-month-day strings using the invariant
            // culture, so the machine's locale does not change them.
            return "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>BeyondTallyTdsVoucherCollection</ID></HEADER><BODY><DESC><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT><SVCURRENTCOMPANY>" + X(company) + "</SVCURRENTCOMPANY><SVFROMDATE TYPE=\"Date\">" + from.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "</SVFROMDATE><SVTODATE TYPE=\"Date\">" + to.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "</SVTODATE></STATICVARIABLES><TDL><TDLMESSAGE><COLLECTION NAME=\"BeyondTallyTdsVoucherCollection\"><TYPE>Voucher</TYPE><FETCH>Date,VoucherTypeName,VoucherNumber,Guid,AllLedgerEntries.LedgerName,AllLedgerEntries.Amount</FETCH></COLLECTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>";
        }

        /// <summary>
        /// Keeps only vouchers whose date parses and that have at least one named ledger entry.
        /// </summary>
        public static List<TdsVoucher> ParseTdsVouchers(string xml)
        {
            var vouchers = new List<TdsVoucher>();
            if (string.IsNullOrWhiteSpace(xml)) return vouchers;
            XmlDocument doc = LoadTallyDocument(xml);
            foreach (XmlNode node in doc.SelectNodes("//*[translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='VOUCHER']"))
            {
                DateTime date;
                string rawDate = ChildValue(node, "DATE");
                // Accepts exactly three date layouts. A voucher whose DATE matches none of them is
                // skipped entirely rather than given a default date.
                if (!DateTime.TryParseExact(rawDate.Trim(), new[] { "yyyyMMdd", "dd-MMM-yyyy", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) continue;
                var voucher = new TdsVoucher { date = date, voucherNumber = ChildValue(node, "VOUCHERNUMBER").Trim(), entries = new List<TdsVoucherEntry>() };
                // Matches both ALLLEDGERENTRIES.LIST and LEDGERENTRIES.LIST at any depth below the
                // voucher.
                foreach (XmlNode entry in node.SelectNodes(".//*[translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='ALLLEDGERENTRIES.LIST' or translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='LEDGERENTRIES.LIST']"))
                {
                    string ledger = ChildValue(entry, "LEDGERNAME").Trim();
                    // Entries with a blank ledger name are dropped. The amount carries a sign by
                    // the XmlAmount rules.
                    if (ledger.Length > 0) voucher.entries.Add(new TdsVoucherEntry { ledgerName = ledger, amount = XmlAmount(ChildValue(entry, "AMOUNT")) });
                }
                if (voucher.entries.Count > 0) vouchers.Add(voucher);
            }
            return vouchers;
        }

        public static string NormalizeTan(string value)
        {
            // Same normalization as NormalizeGstin. For example, "ab-12 cd" becomes "AB12CD".
            return Regex.Replace(value ?? string.Empty, "[^A-Za-z0-9]", string.Empty).ToUpperInvariant();
        }

        public static string NormalizeGstin(string value)
        {
            return Regex.Replace(value ?? string.Empty, "[^A-Za-z0-9]", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Takes the ten characters after the two-character prefix of the normalized GSTIN, so a
        /// 15-character value loses its first two and its last three characters. Values shorter
        /// than 12 characters give an empty string.
        /// </summary>
        public static string PanFromGstin(string value)
        {
            string gstin = NormalizeGstin(value);
            return gstin.Length < 12 ? string.Empty : gstin.Substring(2, 10);
        }

        public static string StateName(string value)
        {
            string text = (value ?? string.Empty).Trim();
            // Looks for a two-digit run that follows only non-digits at the start. "Code 07"
            // yields "07" and "123" yields "12", but "7 X" has no match. A code not found in
            // GstStates, or text with no match, is returned trimmed but otherwise unchanged.
            Match match = Regex.Match(text, "^\\D*(\\d{2})");
            string state;
            if (match.Success && GstStates.TryGetValue(match.Groups[1].Value, out state)) return state;
            return text;
        }

        public static string StateFromGstin(string value)
        {
            string gstin = NormalizeGstin(value);
            // Passes the first two characters to StateName, so an unknown prefix comes back as
            // those two characters rather than as an empty string.
            return gstin.Length < 2 ? string.Empty : StateName(gstin.Substring(0, 2));
        }

        /// <summary>
        /// Loads its own XmlDocument with XmlResolver set to null, so no external DTDs or entities
        /// are fetched during the load.
        /// </summary>
        public static List<SupplierLedger> ParseSupplierLedgers(string xml)
        {
            var ledgers = new List<SupplierLedger>();
            if (string.IsNullOrWhiteSpace(xml)) return ledgers;
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            foreach (XmlNode node in doc.SelectNodes("//*[translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='LEDGER']"))
            {
                string name = node.Attributes != null && node.Attributes["NAME"] != null ? node.Attributes["NAME"].Value : ChildValue(node, "NAME");
                name = (name ?? string.Empty).Trim();
                if (name.Length == 0) continue;
                // Picks a GSTIN in this order: a direct PARTYGSTIN of 15 characters, then a direct
                // GSTIN, then the first GSTIN or PARTYGSTIN at any depth (such as inside
                // LEDGSTREGDETAILS.LIST) that reaches 15 characters. If none qualifies, the
                // normalized direct GSTIN value is kept, whatever its length, possibly empty.
                string gstin = NormalizeGstin(ChildValue(node, "PARTYGSTIN"));
                if (gstin.Length != 15) gstin = NormalizeGstin(ChildValue(node, "GSTIN"));
                if (gstin.Length != 15)
                {
                    foreach (XmlNode field in node.SelectNodes(".//*[translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='GSTIN' or translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='PARTYGSTIN']"))
                    {
                        string candidate = NormalizeGstin(field.InnerText);
                        if (candidate.Length == 15) { gstin = candidate; break; }
                    }
                }
                ledgers.Add(new SupplierLedger { name = name, gstin = gstin });
            }
            return ledgers;
        }

        /// <summary>
        /// Matches only direct children, case-insensitively, and returns the first match's text or
        /// an empty string, never null. The name is spliced into the XPath as a quoted literal, so
        /// it must not contain an apostrophe.
        /// </summary>
        private static string ChildValue(XmlNode node, string name)
        {
            XmlNode child = node.SelectSingleNode("./*[translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='" + name.ToUpperInvariant() + "']");
            return child != null ? child.InnerText : string.Empty;
        }

        /// <summary>
        /// Emits one Create message per ledger, all inside a single Import Data envelope. An empty
        /// list gives an envelope with an empty REQUESTDATA, and a null list throws when the loop
        /// starts.
        /// </summary>
        public static string BuildSupplierLedgerImport(string company, List<SupplierLedger> ledgers)
        {
            var body = new StringBuilder();
            foreach (SupplierLedger ledger in ledgers)
            {
                string gstin = NormalizeGstin(ledger.gstin);
                string pan = PanFromGstin(gstin);
                // An explicit state is mapped through StateName, so a two-digit code turns into a
                // name. Without one, the state comes from the GSTIN prefix. With neither, it is
                // empty.
                string state = string.IsNullOrWhiteSpace(ledger.state) ? StateFromGstin(gstin) : StateName(ledger.state);
                string group = string.IsNullOrWhiteSpace(ledger.group) ? "Sundry Creditors" : ledger.group.Trim();
                string country = string.IsNullOrWhiteSpace(ledger.country) ? "India" : ledger.country.Trim();
                // Defaults the registration type to "Regular" when any GSTIN is present and to
                // "Unregistered" otherwise. For example, a ledger with a blank gstin, group and
                // country is written as Unregistered under "Sundry Creditors" in "India", with no
                // PAN or PARTYGSTIN element.
                string registrationType = string.IsNullOrWhiteSpace(ledger.gstRegistrationType) ? (gstin.Length > 0 ? "Regular" : "Unregistered") : ledger.gstRegistrationType.Trim();
                body.Append("<TALLYMESSAGE xmlns:UDF=\"TallyUDF\"><LEDGER NAME=\"").Append(X(ledger.name)).Append("\" ACTION=\"Create\">");
                body.Append("<NAME>").Append(X(ledger.name)).Append("</NAME><PARENT>").Append(X(group)).Append("</PARENT><ISBILLWISEON>Yes</ISBILLWISEON><AFFECTSSTOCK>No</AFFECTSSTOCK>");
                body.Append("<MAILINGNAME.LIST TYPE=\"String\"><MAILINGNAME>").Append(X(ledger.name)).Append("</MAILINGNAME></MAILINGNAME.LIST>");
                if (!string.IsNullOrWhiteSpace(ledger.description))
                {
                    // The trimmed description is written both as DESCRIPTION and as a
                    // BASICUSERDESCRIPTION list, the two places that ParseTdsDeductorLedgers reads
                    // back.
                    body.Append("<DESCRIPTION>").Append(X(ledger.description.Trim())).Append("</DESCRIPTION><BASICUSERDESCRIPTION.LIST TYPE=\"String\"><BASICUSERDESCRIPTION>").Append(X(ledger.description.Trim())).Append("</BASICUSERDESCRIPTION></BASICUSERDESCRIPTION.LIST>");
                }
                // Only a true flag is written. A false flag emits nothing, so the import does not
                // set the field to No.
                if (ledger.isTdsDeductable) body.Append("<ISTDSDEDUCTABLE>Yes</ISTDSDEDUCTABLE><ISTDSAPPLICABLE>Yes</ISTDSAPPLICABLE>");
                body.Append("<COUNTRYNAME>").Append(X(country)).Append("</COUNTRYNAME><LEDSTATENAME>").Append(X(state)).Append("</LEDSTATENAME>");
                // The PAN appears only when the GSTIN is at least 12 characters long, because
                // PanFromGstin returns an empty string otherwise.
                if (pan.Length > 0) body.Append("<INCOMETAXNUMBER>").Append(X(pan)).Append("</INCOMETAXNUMBER>");
                body.Append("<GSTREGISTRATIONTYPE>").Append(X(registrationType)).Append("</GSTREGISTRATIONTYPE>");
                if (gstin.Length > 0) body.Append("<PARTYGSTIN>").Append(X(gstin)).Append("</PARTYGSTIN>");
                body.Append("<LEDMAILINGDETAILS.LIST><APPLICABLEFROM>20170701</APPLICABLEFROM><MAILINGNAME>").Append(X(ledger.name)).Append("</MAILINGNAME><STATE>").Append(X(state)).Append("</STATE><COUNTRY>").Append(X(country)).Append("</COUNTRY></LEDMAILINGDETAILS.LIST>");
                if (gstin.Length > 0)
                {
                    // The GST registration block is added only when a GSTIN exists, and it reuses
                    // the state as the place of supply.
                    body.Append("<LEDGSTREGDETAILS.LIST><APPLICABLEFROM>20170701</APPLICABLEFROM><STATE>").Append(X(state)).Append("</STATE><GSTREGISTRATIONTYPE>").Append(X(registrationType)).Append("</GSTREGISTRATIONTYPE><GSTIN>").Append(X(gstin)).Append("</GSTIN><PLACEOFSUPPLY>").Append(X(state)).Append("</PLACEOFSUPPLY></LEDGSTREGDETAILS.LIST>");
                }
                body.Append("</LEDGER></TALLYMESSAGE>");
            }
            return "<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>All Masters</REPORTNAME><STATICVARIABLES><SVCURRENTCOMPANY>" + X(company) + "</SVCURRENTCOMPANY></STATICVARIABLES></REQUESTDESC><REQUESTDATA>" + body + "</REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";
        }

        public static string BuildLedgerTanUpdate(string company, string ledgerName, string tan)
        {
            // Alters an existing ledger by writing the normalized TAN into its DESCRIPTION.
            // ParseTdsDeductorLedgers reads that same field back.
            string message = "<TALLYMESSAGE xmlns:UDF=\"TallyUDF\"><LEDGER NAME=\"" + X(ledgerName) + "\" ACTION=\"Alter\"><NAME>" + X(ledgerName) + "</NAME><DESCRIPTION>" + X(NormalizeTan(tan)) + "</DESCRIPTION></LEDGER></TALLYMESSAGE>";
            return "<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>All Masters</REPORTNAME><STATICVARIABLES><SVCURRENTCOMPANY>" + X(company) + "</SVCURRENTCOMPANY></STATICVARIABLES></REQUESTDESC><REQUESTDATA>" + message + "</REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";
        }

        /// <summary>
        /// Returns each distinct voucher type name once, sorted case-insensitively by name.
        /// </summary>
        public static List<IntercompanyVoucherType> ParseIntercompanyVoucherTypes(string xml)
        {
            var types = new List<IntercompanyVoucherType>();
            if (string.IsNullOrWhiteSpace(xml)) return types;
            XmlDocument doc = LoadTallyDocument(xml);
            foreach (XmlNode node in doc.SelectNodes("//*[translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='VOUCHERTYPE']"))
            {
                string name = node.Attributes != null && node.Attributes["NAME"] != null ? node.Attributes["NAME"].Value : FlexibleChildValue(node, "NAME");
                name = (name ?? string.Empty).Trim();
                // Drops blank names and any name already collected in another casing, so the first
                // occurrence wins. Each check scans the list so far.
                if (name.Length == 0 || types.Exists(delegate(IntercompanyVoucherType item) { return string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase); })) continue;
                string parent = FlexibleChildValue(node, "PARENT").Trim();
                // The nature is derived from the parent, or from the type's own name when it has
                // no parent.
                types.Add(new IntercompanyVoucherType { name = name, parent = parent, nature = IntercompanyVoucherNature(parent.Length == 0 ? name : parent) });
            }
            types.Sort(delegate(IntercompanyVoucherType left, IntercompanyVoucherType right) { return StringComparer.OrdinalIgnoreCase.Compare(left.name, right.name); });
            return types;
        }

        /// <summary>
        /// Builds one row per voucher whose type is mapped, that is neither cancelled nor optional,
        /// and that has a positive MASTERID. Blank XML or null mappings give an empty list.
        /// </summary>
        public static List<IntercompanyVoucherRow> ParseIntercompanyVoucherRows(string xml, List<IntercompanyVoucherMapping> mappings)
        {
            var rows = new List<IntercompanyVoucherRow>();
            if (string.IsNullOrWhiteSpace(xml) || mappings == null) return rows;
            var byType = new Dictionary<string, IntercompanyVoucherMapping>(StringComparer.OrdinalIgnoreCase);
            foreach (IntercompanyVoucherMapping mapping in mappings)
            {
                // Keys are trimmed and compared case-insensitively. A later mapping for the same
                // source type replaces an earlier one.
                if (mapping != null && !string.IsNullOrWhiteSpace(mapping.sourceVoucherType)) byType[mapping.sourceVoucherType.Trim()] = mapping;
            }
            XmlDocument doc = LoadTallyDocument(xml);
            foreach (XmlNode node in doc.SelectNodes("//*[translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='VOUCHER']"))
            {
                string sourceType = IntercompanyVoucherTypeName(node);
                IntercompanyVoucherMapping mapping;
                if (!byType.TryGetValue(sourceType, out mapping) || IsYes(FlexibleChildValue(node, "ISCANCELLED")) || IsYes(FlexibleChildValue(node, "ISOPTIONAL"))) continue;
                long masterId;
                // A missing, non-numeric, zero or negative MASTERID skips the voucher, so every
                // row id is positive.
                if (!long.TryParse(FlexibleChildValue(node, "MASTERID").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out masterId) || masterId <= 0) continue;
                decimal positive = 0, negative = 0, largest = 0;
                string rawFirstLedger = string.Empty;
                string rawParty = FlexibleChildValue(node, "PARTYLEDGERNAME").Trim();
                foreach (XmlNode entry in node.SelectNodes(".//*[translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='ALLLEDGERENTRIES.LIST' or translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='LEDGERENTRIES.LIST']"))
                {
                    string ledger = FlexibleChildValue(entry, "LEDGERNAME").Trim();
                    if (rawFirstLedger.Length == 0 && ledger.Length > 0) rawFirstLedger = ledger;
                    // If the voucher has no PARTYLEDGERNAME, the first entry flagged as the party
                    // supplies it. If no entry is flagged, the first named ledger is used after
                    // the loop.
                    if (rawParty.Length == 0 && IsYes(FlexibleChildValue(entry, "ISPARTYLEDGER")) && ledger.Length > 0) rawParty = ledger;
                    decimal amount = XmlAmount(FlexibleChildValue(entry, "AMOUNT"));
                    // Zero amounts fall into the negative sum, which leaves it unchanged.
                    if (amount > 0) positive += amount; else negative += amount;
                    if (Math.Abs(amount) > largest) largest = Math.Abs(amount);
                }
                // The voucher value is the larger of the debit-side and credit-side totals.
                // Entries of +1180, -1000 and -180 give positive 1180 and negative -1180, so the
                // value is 1180.
                decimal value = Math.Max(positive, Math.Abs(negative)); if (value == 0) value = largest;
                if (rawParty.Length == 0) rawParty = rawFirstLedger;
                // The amount is rounded to two decimals with decimal.Round's default to-even
                // midpoint rule. The date is kept as the raw trimmed string.
                rows.Add(new IntercompanyVoucherRow { id = masterId, date = FlexibleChildValue(node, "DATE").Trim(), voucherNumber = FlexibleChildValue(node, "VOUCHERNUMBER").Trim(), reference = FlexibleChildValue(node, "REFERENCE").Trim(), narration = FlexibleChildValue(node, "NARRATION").Trim(), partyLedger = rawParty, sourceVoucherType = sourceType, targetVoucherType = mapping.targetVoucherType, amount = decimal.Round(Math.Abs(value), 2), opposite = IsOppositeVoucherNature(mapping.sourceNature, mapping.targetNature) });
            }
            // Sorts by the raw date text, then by id, so the order is chronological only when the
            // date strings sort like yyyyMMdd.
            rows.Sort(delegate(IntercompanyVoucherRow left, IntercompanyVoucherRow right) { int c = StringComparer.OrdinalIgnoreCase.Compare(left.date, right.date); return c == 0 ? left.id.CompareTo(right.id) : c; });
            return rows;
        }

        /// <summary>
        /// Lists each distinct pair of source voucher type and ledger name found in vouchers of
        /// mapped types. Null mappings allow no types, which gives an empty list.
        /// </summary>
        public static List<IntercompanyInvolvedLedger> ParseIntercompanyInvolvedLedgers(string xml, List<IntercompanyVoucherMapping> mappings)
        {
            var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (IntercompanyVoucherMapping mapping in mappings ?? new List<IntercompanyVoucherMapping>())
            {
                if (mapping != null && !string.IsNullOrWhiteSpace(mapping.sourceVoucherType)) allowed.Add(mapping.sourceVoucherType.Trim());
            }
            var seen = new Dictionary<string, IntercompanyInvolvedLedger>(StringComparer.OrdinalIgnoreCase);
            XmlDocument doc = LoadTallyDocument(xml);
            foreach (XmlNode voucher in doc.SelectNodes("//*[translate(local-name(), 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')='VOUCHER']"))
            {
                string sourceType = IntercompanyVoucherTypeName(voucher);
                if (!allowed.Contains(sourceType)) continue;
                // Scans every descendant element of the voucher. Names are compared after
                // NormalizeXmlFieldName, so "LedgerName", "LEDGER_NAME" and "PartyLedgerName" are
                // all accepted.
                foreach (XmlNode field in voucher.SelectNodes(".//*"))
                {
                    string fieldName = NormalizeXmlFieldName(field.LocalName);
                    if (fieldName != "LEDGERNAME" && fieldName != "PARTYLEDGERNAME") continue;
                    string ledger = NormalizeIntercompanyMasterName(field.InnerText);
                    if (ledger.Length == 0) continue;
                    string key = sourceType + "\u0001" + ledger;
                    if (!seen.ContainsKey(key)) seen[key] = new IntercompanyInvolvedLedger { sourceVoucherType = sourceType, sourceLedger = ledger };
                }
            }
            var ledgers = new List<IntercompanyInvolvedLedger>(seen.Values);
            // Orders the pairs by voucher type and then by ledger name, both case-insensitively.
            ledgers.Sort(delegate(IntercompanyInvolvedLedger left, IntercompanyInvolvedLedger right)
            {
                int c = StringComparer.OrdinalIgnoreCase.Compare(left.sourceVoucherType, right.sourceVoucherType);
                return c == 0 ? StringComparer.OrdinalIgnoreCase.Compare(left.sourceLedger, right.sourceLedger) : c;
            });
            return ledgers;
        }
    }
}
