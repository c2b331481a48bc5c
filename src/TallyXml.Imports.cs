/*
 * Builds Tally XML import envelopes for bank, 26AS and GST postings, and rewrites copied vouchers
 * so they can be created in another company. The intercompany helpers edit a voucher node in
 * place: they reset its header attributes, remove identity and balance elements, and write a new
 * GUID, voucher number, reference and narration trace. When the source and target voucher natures
 * are opposites, they also flip signs and yes/no flags. The bank and 26AS builders check each
 * input row, wrap each accepted row in its own TALLYMESSAGE, and place them all in one ENVELOPE
 * that names the company. The GST helpers work out an effective posting date, voucher type,
 * reference, tax and invoice value for each document, and the period, matching and projection
 * methods all share those helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace OfflineTallyConnector
{
    internal static partial class TallyXml
    {
        #region Generic intercompany XML helpers
        private static void AppendIntercompanyValue(StringBuilder result, string name, string value)
        {
            string cleaned = (value ?? string.Empty)
                .Replace("\u0004", string.Empty)
                .Trim();
            if (cleaned.Length > 0)
                result.Append("<").Append(name).Append(">")
                    .Append(X(cleaned)).Append("</").Append(name).Append(">");
        }

        /// <summary>
        /// Edits the voucher node in place, in a fixed order: attributes first, then removal of
        /// technical elements, then the source number and reference are read before VOUCHERNUMBER
        /// is overwritten, then the narration, and sign inversion last. masterId goes into the GUID
        /// key, the new voucher number and the narration trace.
        /// </summary>
        private static void PrepareIntercompanyVoucher(
            XmlNode voucher,
            IntercompanyTransferRequest input,
            IntercompanyVoucherMapping mapping,
            long masterId)
        {
            if (voucher.Attributes != null)
            {
                // The attributes are copied into a list first, because removing attributes from
                // voucher.Attributes while enumerating that same collection would disturb the
                // enumeration.
                List<XmlAttribute> attributes = new List<XmlAttribute>();
                foreach (XmlAttribute attr in voucher.Attributes)
                    attributes.Add(attr);

                foreach (XmlAttribute attr in attributes)
                {
                    string local = NormalizeXmlFieldName(attr.LocalName);
                    // ACTION and VCHTYPE are overwritten. Each identity attribute is dropped, so
                    // the copy carries none of the source identifiers. New identifiers are written
                    // later as child elements.
                    if (local == "ACTION") attr.Value = "Create";
                    else if (local == "VCHTYPE") attr.Value = mapping.targetVoucherType;
                    else if (local == "REMOTEID" || local == "GUID" || local == "MASTERID"
                        || local == "ALTERID" || local == "VOUCHERKEY" || local == "VCHKEY"
                        || local == "KEY")
                        voucher.Attributes.Remove(attr);
                }

                // This re-reads both attributes by their exact names and creates any that are
                // missing, so the result always has ACTION="Create" and VCHTYPE set to the target
                // type, even when the source voucher had neither.
                XmlAttribute action = voucher.Attributes["ACTION"];
                if (action == null)
                {
                    action = voucher.OwnerDocument.CreateAttribute("ACTION");
                    voucher.Attributes.Append(action);
                }
                action.Value = "Create";

                XmlAttribute vchType = voucher.Attributes["VCHTYPE"];
                if (vchType == null)
                {
                    vchType = voucher.OwnerDocument.CreateAttribute("VCHTYPE");
                    voucher.Attributes.Append(vchType);
                }
                vchType.Value = mapping.targetVoucherType;
            }

            // A case-insensitive set of identity keys, audit lists and opening or closing balance
            // fields. It is checked against the normalized local name of every descendant element
            // at any depth, not only the direct children of the voucher.
            HashSet<string> technicalFields = new HashSet<string>(
                new string[]
                {
                    "MASTERID",
                    "ALTERID",
                    "LASTALTERID",
                    "REMOTEALTERID",
                    "VOUCHERKEY",
                    "VOUCHERRETAINKEY",
                    "REMOTEVCHKEY",
                    "GUID",
                    "REMOTEID",
                    "REMOTEALTGUID",
                    "OBJECTUPDATEACTION",
                    "STATUSBEFORECREATE",
                    "SOURCEOFCREATE",
                    "BILLID",
                    "BATCHID",
                    "OLDAUDITENTRYIDSLIST",
                    "AUDITENTRIESLIST",
                    "OPENINGBALANCE",
                    "OPENINGVALUE",
                    "OPENINGQTY",
                    "OPENINGQUANTITY",
                    "OPENINGRATE",
                    "CLOSINGBALANCE",
                    "CLOSINGVALUE",
                    "CLOSINGQTY",
                    "CLOSINGQUANTITY",
                    "CLOSINGRATE"
                },
                StringComparer.OrdinalIgnoreCase);

            // Matches are collected first and removed afterwards, because removing nodes while
            // iterating the SelectNodes result would disturb that result. Elements with the UDF
            // prefix are removed as well, whatever their name.
            List<XmlNode> removeNodes = new List<XmlNode>();
            foreach (XmlNode node in voucher.SelectNodes(".//*"))
            {
                string local = NormalizeXmlFieldName(node.LocalName);
                if (technicalFields.Contains(local)
                    || string.Equals(node.Prefix, "UDF", StringComparison.OrdinalIgnoreCase))
                    removeNodes.Add(node);
            }
            foreach (XmlNode node in removeNodes)
                if (node.ParentNode != null) node.ParentNode.RemoveChild(node);

            // These values are read before SetIntercompanyVoucherValue replaces VOUCHERNUMBER. The
            // source number is reused below as a fallback REFERENCE and inside the narration
            // trace.
            string sourceVoucherNumber = FlexibleChildValue(voucher, "VOUCHERNUMBER").Trim();
            string sourceReference = FlexibleChildValue(voucher, "REFERENCE").Trim();
            // Stable GUID per source voucher, company pair and target voucher type.
            string newGuid = StableGuid(
                "intercompany-2|" + input.sourceCompany + "|" + input.targetCompany
                + "|" + masterId.ToString(CultureInfo.InvariantCulture)
                + "|" + mapping.targetVoucherType);
            // Prefixed number so it does not clash with existing numbers in the
            // target company.
            string newVoucherNumber = "ICT-"
                + masterId.ToString(CultureInfo.InvariantCulture) + "-"
                + newGuid.Replace("-", string.Empty).Substring(0, 8).ToUpperInvariant();

            // Each call below updates only direct children of the voucher. An existing element
            // keeps its position, and a missing one is added as the first child.
            SetIntercompanyVoucherValue(voucher, "REMOTEID", newGuid);
            SetIntercompanyVoucherValue(voucher, "GUID", newGuid);
            SetIntercompanyVoucherValue(voucher, "VOUCHERTYPENAME", mapping.targetVoucherType);
            SetIntercompanyVoucherValue(voucher, "VOUCHERNUMBER", newVoucherNumber);
            // An existing source reference is kept. Only when the reference is blank is the old
            // voucher number written into it, so the link back to the source voucher survives
            // renumbering.
            if (sourceReference.Length == 0 && sourceVoucherNumber.Length > 0)
                SetIntercompanyVoucherValue(voucher, "REFERENCE", sourceVoucherNumber);

            string sourceNarration = FlexibleChildValue(voucher, "NARRATION").Trim();
            // Example: source company Alpha Ltd, no voucher number and masterId 77 give
            // "[Transferred from Alpha Ltd; source voucher #77; Master ID 77]". The trace follows
            // any existing narration after one space, so a voucher prepared twice carries two
            // traces.
            string sourceTrace = "[Transferred from " + input.sourceCompany
                + "; source voucher "
                + (sourceVoucherNumber.Length == 0
                    ? "#" + masterId.ToString(CultureInfo.InvariantCulture)
                    : sourceVoucherNumber)
                + "; Master ID " + masterId.ToString(CultureInfo.InvariantCulture) + "]";
            SetIntercompanyVoucherValue(voucher, "NARRATION",
                sourceNarration.Length == 0 ? sourceTrace : sourceNarration + " " + sourceTrace);

            // Only the ten opposite pairs checked in IsOppositeVoucherNature reach the inversion
            // below. Same-nature and unrecognised pairs return here with their amounts untouched.
            if (!IsOppositeVoucherNature(mapping.sourceNature, mapping.targetNature))
                return;

            // Every AMOUNT, ACTUALQTY and BILLEDQTY element at any depth is sign-flipped, and each
            // deemed-positive flag is toggled, so each entry's sign and its flag change together.
            foreach (XmlNode node in voucher.SelectNodes(".//*"))
            {
                string local = NormalizeXmlFieldName(node.LocalName);
                if (local == "AMOUNT" || local == "ACTUALQTY" || local == "BILLEDQTY")
                    node.InnerText = InvertIntercompanyValue(node.InnerText);
                else if (local == "ISDEEMEDPOSITIVE" || local == "ISLASTDEEMEDPOSITIVE")
                    node.InnerText = ToggleYesNo(node.InnerText);
            }
        }

        /// <summary>
        /// Prefers the VOUCHERTYPENAME child and falls back to the VCHTYPE attribute. When both are
        /// blank or absent, the result is an empty string.
        /// </summary>
        private static string IntercompanyVoucherTypeName(XmlNode voucher)
        {
            string result = FlexibleChildValue(voucher, "VOUCHERTYPENAME").Trim();
            if (result.Length == 0 && voucher.Attributes != null
                && voucher.Attributes["VCHTYPE"] != null)
                result = voucher.Attributes["VCHTYPE"].Value.Trim();
            return result;
        }

        /// <summary>
        /// Maps the known normalized voucher classes to their display names. Each test is an exact
        /// equality, so the order of the checks does not change the result. A null value gives an
        /// empty string.
        /// </summary>
        private static string IntercompanyVoucherNature(string value)
        {
            string normalized = NormalizeXmlFieldName(value);
            if (normalized == "SALESORDER") return "Sales Order";
            if (normalized == "PURCHASEORDER") return "Purchase Order";
            if (normalized == "DELIVERYNOTE") return "Delivery Note";
            if (normalized == "RECEIPTNOTE") return "Receipt Note";
            if (normalized == "CREDITNOTE") return "Credit Note";
            if (normalized == "DEBITNOTE") return "Debit Note";
            if (normalized == "SALES") return "Sales";
            if (normalized == "PURCHASE") return "Purchase";
            if (normalized == "RECEIPT") return "Receipt";
            if (normalized == "PAYMENT") return "Payment";
            if (normalized == "CONTRA") return "Contra";
            if (normalized == "JOURNAL") return "Journal";
            // Closed set. Unknown voucher classes are returned as supplied.
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Each of the five pairs is listed in both directions, so the test is symmetric. Identical
        /// natures, blank values and any other combination return false.
        /// </summary>
        private static bool IsOppositeVoucherNature(string sourceNature, string targetNature)
        {
            string source = NormalizeXmlFieldName(sourceNature);
            string target = NormalizeXmlFieldName(targetNature);
            return (source == "SALES" && target == "PURCHASE")
                || (source == "PURCHASE" && target == "SALES")
                || (source == "RECEIPT" && target == "PAYMENT")
                || (source == "PAYMENT" && target == "RECEIPT")
                || (source == "CREDITNOTE" && target == "DEBITNOTE")
                || (source == "DEBITNOTE" && target == "CREDITNOTE")
                || (source == "DELIVERYNOTE" && target == "RECEIPTNOTE")
                || (source == "RECEIPTNOTE" && target == "DELIVERYNOTE")
                || (source == "SALESORDER" && target == "PURCHASEORDER")
                || (source == "PURCHASEORDER" && target == "SALESORDER");
        }

        /// <summary>
        /// Looks only at direct element children and compares normalized names. The first match has
        /// its text replaced and the method returns, so any later duplicates are left unchanged. A
        /// null value is written as empty text.
        /// </summary>
        private static void SetIntercompanyVoucherValue(
            XmlNode voucher, string field, string value)
        {
            string normalized = NormalizeXmlFieldName(field);
            foreach (XmlNode child in voucher.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element
                    && NormalizeXmlFieldName(child.LocalName) == normalized)
                {
                    // Preserve Tally child order.
                    child.InnerText = value ?? string.Empty;
                    return;
                }
            }

            // A new element takes the field string exactly as given, not its normalized form, and
            // is inserted before the existing first child, or appended when the voucher has no
            // children.
            XmlElement element = voucher.OwnerDocument.CreateElement(field);
            element.InnerText = value ?? string.Empty;
            if (voucher.FirstChild == null)
                voucher.AppendChild(element);
            else
                voucher.InsertBefore(element, voucher.FirstChild);
        }

        /// <summary>
        /// Flips the sign at the text level and keeps the rest of the original text. For example,
        /// "-1250.00" becomes "1250.00", "+3" becomes "-3" and "500.00" becomes "-500.00".
        /// </summary>
        private static string InvertIntercompanyValue(string value)
        {
            string cleaned = (value ?? string.Empty).Trim();
            if (cleaned.Length == 0) return cleaned;
            decimal amount = XmlAmount(cleaned);
            // XmlAmount only decides whether the value is zero. Blank or zero values come back
            // unchanged, so the output never gains a "-0".
            if (amount == 0m) return cleaned;
            if (cleaned.StartsWith("-", StringComparison.Ordinal))
                return cleaned.Substring(1).TrimStart();
            if (cleaned.StartsWith("+", StringComparison.Ordinal))
                return "-" + cleaned.Substring(1).TrimStart();
            return "-" + cleaned;
        }

        /// <summary>
        /// Matches case-insensitively and always answers in Yes/No form, so "true" becomes "No" and
        /// "FALSE" becomes "Yes". Any other text is returned trimmed but otherwise unchanged.
        /// </summary>
        private static string ToggleYesNo(string value)
        {
            string cleaned = (value ?? string.Empty).Trim();
            if (string.Equals(cleaned, "Yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cleaned, "True", StringComparison.OrdinalIgnoreCase))
                return "No";
            if (string.Equals(cleaned, "No", StringComparison.OrdinalIgnoreCase)
                || string.Equals(cleaned, "False", StringComparison.OrdinalIgnoreCase))
                return "Yes";
            return cleaned;
        }
        #endregion

        #region Bank, 26AS and GST posting builders

        /// <summary>
        /// Emits one voucher for each row that has a non-zero amount. Any invalid row throws and
        /// discards the whole request, so either every row posts or nothing is returned.
        /// </summary>
        public static string BuildVoucherImport(PostRequest input)
        {
            StringBuilder messages = new StringBuilder();
            for (int i = 0; i < input.transactions.Count; i++)
            {
                TransactionRow row = input.transactions[i];
                // Only magnitudes are used, so a negative debit still counts as a debit. Which
                // side is non-zero decides the voucher type.
                decimal debit = Math.Abs(row.debit);
                decimal credit = Math.Abs(row.credit);
                // Rows with zero on both sides are skipped silently. They still advance i, so row
                // numbers in error messages and default references stay aligned with the input
                // list.
                if (debit == 0m && credit == 0m) continue;
                if (debit > 0m && credit > 0m)
                    throw new InvalidDataException("Row " + (i + 1) + " contains both debit and credit.");
                DateTime date;
                if (!TryParseDate(row.date, out date))
                    throw new InvalidDataException("Invalid date on row " + (i + 1) + ".");
                string tallyDate = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                string voucherType;
                string allocationBlock;
                decimal bankAmount = debit > 0m ? debit : credit;
                string reference = row.reference == null ? string.Empty : row.reference.Trim();
                // A blank reference defaults to PDF-<yyyyMMdd>-<1-based row number padded to six
                // digits>, so the third row gets a suffix of 000003.
                if (reference.Length == 0)
                    reference = "PDF-" + tallyDate + "-" + (i + 1).ToString("D6", CultureInfo.InvariantCulture);
                // A blank or whitespace-only cash ledger falls back to "Cash". The value is only
                // used by the two Contra branches.
                string cashLedger = string.IsNullOrWhiteSpace(input.cashLedger)
                    ? "Cash" : input.cashLedger;
                string lines;
                // The contra check comes first, so the isContra flag or a contra-looking narration
                // takes precedence over Payment and Receipt. On a debit row the bank ledger takes
                // the positive amount with the allocation block, and the cash ledger takes the
                // negative amount.
                if ((row.isContra || IsContraNarration(row.narration)) && debit > 0m)
                {
                    voucherType = "Contra";
                    allocationBlock = BankAllocation(tallyDate, bankAmount, cashLedger, reference);
                    lines = LedgerEntry(input.bankLedger, bankAmount, true, allocationBlock)
                        + LedgerEntry(cashLedger, -bankAmount, false, string.Empty);
                }
                else if (row.isContra || IsContraNarration(row.narration))
                {
                    // A credit contra reverses the signs: cash gets +credit with no allocation,
                    // and the bank gets -credit, with the allocation built from the negative
                    // amount.
                    voucherType = "Contra";
                    allocationBlock = BankAllocation(tallyDate, -credit, cashLedger, reference);
                    lines = LedgerEntry(cashLedger, credit, false, string.Empty)
                        + LedgerEntry(input.bankLedger, -credit, true, allocationBlock);
                }
                else if (debit > 0m)
                {
                    // A plain debit row becomes a Payment in which the counter ledger gets -debit
                    // and the bank ledger gets +debit, carrying the allocation.
                    voucherType = "Payment";
                    allocationBlock = BankAllocation(tallyDate, debit, input.counterLedger, reference);
                    lines = LedgerEntry(input.counterLedger, -debit, false, string.Empty)
                        + LedgerEntry(input.bankLedger, debit, true, allocationBlock);
                }
                else
                {
                    // A plain credit row becomes a Receipt, mirroring the Payment branch: the
                    // counter ledger gets +credit and the bank gets -credit.
                    voucherType = "Receipt";
                    allocationBlock = BankAllocation(tallyDate, -credit, input.counterLedger, reference);
                    lines = LedgerEntry(input.counterLedger, credit, false, string.Empty)
                        + LedgerEntry(input.bankLedger, -credit, true, allocationBlock);
                }
                // The key uses the raw row.reference rather than the defaulted one, plus the row
                // index. Two identical rows in one request therefore get different keys, but the
                // same row at another position gets a different GUID.
                string guid = StableGuid(input.company + "|" + tallyDate + "|" + row.reference
                    + "|" + row.narration + "|" + bankAmount.ToString("0.00",
                    CultureInfo.InvariantCulture) + "|" + i);

                // Each voucher is its own TALLYMESSAGE, and each one declares the UDF namespace
                // prefix.
                messages.Append("<TALLYMESSAGE xmlns:UDF=\"TallyUDF\"><VOUCHER VCHTYPE=\"")
                    .Append(voucherType)
                    .Append("\" ACTION=\"Create\" OBJVIEW=\"Accounting Voucher View\">");
                messages.Append("<OLDAUDITENTRYIDS.LIST TYPE=\"Number\"><OLDAUDITENTRYIDS>-1</OLDAUDITENTRYIDS></OLDAUDITENTRYIDS.LIST>");
                messages.Append("<REMOTEID>").Append(guid).Append("</REMOTEID>");
                messages.Append("<GUID>").Append(guid).Append("</GUID>");
                messages.Append("<DATE>").Append(tallyDate).Append("</DATE>");
                messages.Append("<EFFECTIVEDATE>").Append(tallyDate).Append("</EFFECTIVEDATE>");
                messages.Append("<VOUCHERTYPENAME>").Append(voucherType).Append("</VOUCHERTYPENAME>");
                // For all four voucher types, the bank ledger is the party ledger.
                messages.Append("<PARTYLEDGERNAME>").Append(X(input.bankLedger)).Append("</PARTYLEDGERNAME>");
                messages.Append("<PERSISTEDVIEW>Accounting Voucher View</PERSISTEDVIEW>");
                messages.Append("<ISINVOICE>No</ISINVOICE>");
                messages.Append("<NARRATION>").Append(X(row.narration)).Append("</NARRATION>");
                messages.Append("<REFERENCE>").Append(X(reference)).Append("</REFERENCE>");
                messages.Append(lines);
                messages.Append("</VOUCHER></TALLYMESSAGE>");
            }
            // All the messages go under one company. When every row is skipped, REQUESTDATA is
            // empty but the envelope is still returned.
            return "<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>Vouchers</REPORTNAME><STATICVARIABLES><SVCURRENTCOMPANY>"
                + X(input.company)
                + "</SVCURRENTCOMPANY></STATICVARIABLES></REQUESTDESC><REQUESTDATA>"
                + messages + "</REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";
        }

        /// <summary>
        /// Produces one Journal per 26AS row, crediting the TDS ledger and debiting the party
        /// ledger. Any failing check throws and the whole request produces nothing.
        /// </summary>
        public static string Build26AsImport(Form26AsPostRequest input)
        {
            StringBuilder messages = new StringBuilder();
            for (int i = 0; i < input.transactions.Count; i++)
            {
                Form26AsTransaction row = input.transactions[i];
                DateTime date;
                if (!TryParseDate(row.date, out date))
                    throw new InvalidDataException("Invalid date on 26AS transaction " + (i + 1) + ".");
                if (string.IsNullOrWhiteSpace(row.partyLedger))
                    throw new InvalidDataException("Party ledger is missing on 26AS transaction " + (i + 1) + ".");
                // A TDS ledger set on the row overrides the request-wide one. When both are blank,
                // the row is rejected.
                string tdsLedger = string.IsNullOrWhiteSpace(row.tdsLedger)
                    ? input.tdsLedger : row.tdsLedger;
                if (string.IsNullOrWhiteSpace(tdsLedger))
                    throw new InvalidDataException("TDS ledger is missing on 26AS transaction "
                        + (i + 1) + ". Select or map a section-wise TDS ledger.");
                // Only the magnitude is posted. Unlike the bank builder, which skips zero rows, a
                // zero amount here is an error.
                decimal amount = Math.Abs(row.amount);
                if (amount == 0m)
                    throw new InvalidDataException("TDS amount is zero on 26AS transaction " + (i + 1) + ".");
                string tallyDate = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                // A blank reference defaults to 26AS-<yyyyMMdd>-<1-based row number padded to six
                // digits>.
                string reference = string.IsNullOrWhiteSpace(row.reference) ? "26AS-" + tallyDate
                    + "-" + (i + 1).ToString("D6", CultureInfo.InvariantCulture) : row.reference.Trim();
                // Example: section 194C, partyName null and partyLedger "Beta Traders" give "26AS
                // TDS 194C - Beta Traders". The ?? operator only replaces null, so an empty
                // partyName leaves nothing after the dash.
                string narration = string.IsNullOrWhiteSpace(row.narration)
                    ? "26AS TDS " + (row.section ?? string.Empty) + " - " + (row.partyName ?? row.partyLedger)
                    : row.narration.Trim();
                // Unlike the bank builder, this key leaves out the row index and uses the
                // defaulted reference. Rows with the same ledgers, date, reference and amount
                // therefore share one key.
                string guid = StableGuid(input.company + "|26AS|" + tdsLedger + "|" + row.partyLedger
                    + "|" + tallyDate + "|" + reference + "|" + amount.ToString("0.00", CultureInfo.InvariantCulture));
                messages.Append("<TALLYMESSAGE xmlns:UDF=\"TallyUDF\"><VOUCHER VCHTYPE=\"Journal\" ACTION=\"Create\" OBJVIEW=\"Accounting Voucher View\">");
                messages.Append("<OLDAUDITENTRYIDS.LIST TYPE=\"Number\"><OLDAUDITENTRYIDS>-1</OLDAUDITENTRYIDS></OLDAUDITENTRYIDS.LIST>");
                messages.Append("<REMOTEID>").Append(guid).Append("</REMOTEID><GUID>").Append(guid).Append("</GUID>");
                messages.Append("<DATE>").Append(tallyDate).Append("</DATE><EFFECTIVEDATE>").Append(tallyDate).Append("</EFFECTIVEDATE>");
                messages.Append("<VOUCHERTYPENAME>Journal</VOUCHERTYPENAME><PARTYLEDGERNAME>").Append(X(row.partyLedger)).Append("</PARTYLEDGERNAME>");
                messages.Append("<PERSISTEDVIEW>Accounting Voucher View</PERSISTEDVIEW><ISINVOICE>No</ISINVOICE>");
                messages.Append("<NARRATION>").Append(X(narration)).Append("</NARRATION><REFERENCE>").Append(X(reference)).Append("</REFERENCE>");
                // The ledger names are trimmed in the entries, but PARTYLEDGERNAME above uses
                // row.partyLedger exactly as supplied.
                messages.Append(GstLedgerEntry(tdsLedger.Trim(), -amount, false, string.Empty));
                messages.Append(GstLedgerEntry(row.partyLedger.Trim(), amount, true, string.Empty));
                messages.Append("</VOUCHER></TALLYMESSAGE>");
            }
            return "<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>Vouchers</REPORTNAME><STATICVARIABLES><SVCURRENTCOMPANY>"
                + X(input.company) + "</SVCURRENTCOMPANY></STATICVARIABLES></REQUESTDESC><REQUESTDATA>" + messages + "</REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";
        }

        /// <summary>
        /// A null document or an unparsable document date throws. A null request, or an
        /// oldEntryPostingDate that is missing or unparsable, leaves the document date unchanged.
        /// </summary>
        private static DateTime EffectiveGstPostingDate(GstPostRequest input, GstDocument document)
        {
            DateTime effective;
            if (document == null || !TryParseDate(document.date, out effective))
                throw new InvalidDataException("Invalid date on GST document.");
            // Documents dated before oldEntryPostingDate are posted on that date
            // instead; the reference still carries the original document number.
            DateTime oldEntryDate;
            if (input != null && TryParseDate(input.oldEntryPostingDate, out oldEntryDate)
                && effective < oldEntryDate)
                effective = oldEntryDate;
            return effective;
        }

        /// <summary>
        /// Returns the earliest and latest effective posting dates as yyyyMMdd. Because of the
        /// clamp, fromDate is never earlier than a valid oldEntryPostingDate. The first document
        /// seeds both bounds and is checked again in the loop, which does not change the result.
        /// </summary>
        public static void GstPostingPeriod(GstPostRequest input, out string fromDate, out string toDate)
        {
            if (input == null || input.documents == null || input.documents.Count == 0)
                throw new InvalidDataException("No GST documents supplied.");
            DateTime minimum = EffectiveGstPostingDate(input, input.documents[0]);
            DateTime maximum = minimum;
            foreach (GstDocument document in input.documents)
            {
                DateTime candidate = EffectiveGstPostingDate(input, document);
                if (candidate < minimum) minimum = candidate;
                if (candidate > maximum) maximum = candidate;
            }
            fromDate = minimum.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            toDate = maximum.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// For CDN sections, the meaning of the note letter depends on the transaction nature. On a
        /// sales document D means a debit note and C a credit note. Otherwise C means a debit note
        /// and D a credit note, so a purchase note of type "C" resolves to Debit Note. Documents
        /// that are not notes use purchaseVoucherType.
        /// </summary>
        private static string GstPostingVoucherType(GstPostRequest input, GstDocument document)
        {
            bool isSales = string.Equals((document.transactionNature ?? string.Empty).Trim(), "sales", StringComparison.OrdinalIgnoreCase);
            bool isDebitNote = (document.section ?? string.Empty)
                .StartsWith("CDN", StringComparison.OrdinalIgnoreCase)
                && (document.noteType ?? string.Empty).StartsWith(isSales ? "D" : "C", StringComparison.OrdinalIgnoreCase);
            bool isCreditNote = (document.section ?? string.Empty)
                .StartsWith("CDN", StringComparison.OrdinalIgnoreCase)
                && (document.noteType ?? string.Empty).StartsWith(isSales ? "C" : "D", StringComparison.OrdinalIgnoreCase);
            string explicitType = string.IsNullOrWhiteSpace(document.voucherType)
                ? null : document.voucherType.Trim();
            string fallback = isDebitNote ? input.debitNoteVoucherType
                : isCreditNote ? input.creditNoteVoucherType : input.purchaseVoucherType;
            // The imported document type is authoritative.
            string voucherType = !string.IsNullOrWhiteSpace(explicitType)
                ? explicitType
                : fallback;
            // When neither the document nor the request names a type, fixed names are used as a
            // last resort.
            if (string.IsNullOrWhiteSpace(voucherType))
                voucherType = isDebitNote ? "Debit Note" : isCreditNote ? "Credit Note" : "Purchase";
            return voucherType;
        }

        /// <summary>
        /// When tax lines exist, the document-level tax fields are ignored. Signed components are
        /// summed before taking the magnitude, so lines of 18 and -3 give 15.
        /// </summary>
        private static decimal GstDocumentTax(GstDocument document)
        {
            if (document.taxLines == null || document.taxLines.Count == 0)
                return Math.Abs(document.igst + document.cgst + document.sgst + document.cess);
            decimal result = 0m;
            foreach (GstTaxLine line in document.taxLines)
                result += line.igst + line.cgst + line.sgst + line.cess;
            return Math.Abs(result);
        }

        /// <summary>
        /// A non-zero invoiceValue wins. Otherwise taxable plus tax is used, so taxable 1000 with
        /// CGST 90 and SGST 90 gives 1180.
        /// </summary>
        private static decimal GstDocumentInvoiceValue(GstDocument document)
        {
            if (document.invoiceValue != 0m) return Math.Abs(document.invoiceValue);
            if (document.taxLines == null || document.taxLines.Count == 0)
                return Math.Abs(document.taxable) + GstDocumentTax(document);
            decimal taxable = 0m;
            foreach (GstTaxLine line in document.taxLines) taxable += line.taxable;
            return Math.Abs(taxable) + GstDocumentTax(document);
        }

        /// <summary>
        /// The effective date is computed first, so an invalid document date throws even when a
        /// number exists. Every unnumbered document on the same effective date gets the same
        /// GST-&lt;date&gt;-00001 reference.
        /// </summary>
        private static string GstPostingReference(GstPostRequest input, GstDocument document)
        {
            string effectiveDate = EffectiveGstPostingDate(input, document)
                .ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(document.number)) return document.number.Trim();
            return "GST-" + effectiveDate + "-00001";
        }

        /// <summary>
        /// Checks an existing Tally row against a document, returning false at the first mismatch.
        /// GSTIN is compared only when both sides have one, voucher type only when the row has one,
        /// and amounts only when the expected value is positive.
        /// </summary>
        public static bool GstVoucherMatchesDocument(
            GstPostRequest input, GstDocument document, TallyGstVoucherRow row)
        {
            // Null arguments return false, but the next call can still throw when the document
            // date is invalid.
            if (input == null || document == null || row == null) return false;
            string reference = GstPostingReference(input, document);
            // The row's reference is preferred, with its invoice number as the fallback. The
            // comparison ignores case.
            string actual = string.IsNullOrWhiteSpace(row.reference) ? row.invoiceNumber : row.reference;
            if (!string.Equals(reference, (actual ?? string.Empty).Trim(),
                    StringComparison.OrdinalIgnoreCase)) return false;
            DateTime rowDate;
            // The row date is tried first and the invoice date second. The second TryParseDate
            // call overwrites rowDate when the first one fails.
            if (!TryParseDate(row.date, out rowDate) && !TryParseDate(row.invoiceDate, out rowDate)) return false;
            if (rowDate.Date != EffectiveGstPostingDate(input, document).Date) return false;
            string expectedGstin = NormalizeGstin(document.gstin);
            string actualGstin = NormalizeGstin(row.gstin);
            if (expectedGstin.Length > 0 && actualGstin.Length > 0
                && !string.Equals(expectedGstin, actualGstin, StringComparison.OrdinalIgnoreCase)) return false;
            string expectedType = GstPostingVoucherType(input, document);
            if (!string.IsNullOrWhiteSpace(row.voucherType)
                && !string.Equals(expectedType, row.voucherType.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            decimal expectedInvoice = GstDocumentInvoiceValue(document);
            // The comparison uses magnitudes with a tolerance of 0.005, so an expected 1180.00
            // matches a row value of -1180.004 (difference 0.004) but not 1180.01.
            if (expectedInvoice > 0m && Math.Abs(expectedInvoice - Math.Abs(row.invoiceValue)) > 0.005m) return false;
            decimal expectedTax = GstDocumentTax(document);
            if (expectedTax > 0m && Math.Abs(expectedTax - Math.Abs(row.totalTax)) > 0.005m) return false;
            return true;
        }

        /// <summary>
        /// Builds the row a posted document is expected to produce, using the same reference, date,
        /// type and amount helpers as GstVoucherMatchesDocument. The transaction type defaults to
        /// "purchase" and is lower-cased.
        /// </summary>
        public static TallyGstVoucherRow GstVoucherProjection(GstPostRequest input, GstDocument document)
        {
            string effectiveDate = EffectiveGstPostingDate(input, document)
                .ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string reference = GstPostingReference(input, document);
            return new TallyGstVoucherRow
            {
                transactionType = string.IsNullOrWhiteSpace(document.transactionNature) ? "purchase" : document.transactionNature.Trim().ToLowerInvariant(),
                gstin = NormalizeGstin(document.gstin),
                invoiceNumber = reference,
                invoiceDate = effectiveDate,
                reference = reference,
                date = effectiveDate,
                voucherType = GstPostingVoucherType(input, document),
                invoiceValue = GstDocumentInvoiceValue(document),
                totalTax = GstDocumentTax(document)
            };
        }
        #endregion
    }
}
