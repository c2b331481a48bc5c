/*
 * Turns Tally XML exports into GST report rows. ParsePurchaseCollection reads a flat collection
 * export and removes duplicates. ParseEmbeddedGstr2BPurchases and ParseEmbeddedGstVouchers first
 * index ledger masters by name, then walk each voucher's ledger entries and sort each line into
 * CGST, SGST, IGST, cess or combined GST through Gstr2BLedgerKind and HasStandaloneTaxCode. When
 * no line counts as tax, they fall back to inventory-level apportioned tax. BuildItc01StockRows
 * joins stock item, ledger and purchase voucher exports and assigns each item's closing quantity
 * to its purchases in descending date order. Every field read goes through FlexibleChildValue,
 * which returns an empty string for a missing field, so callers test lengths rather than null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace OfflineTallyConnector
{
    static partial class TallyXml
    {
        /// <summary>
        /// Visits every element in the document, whatever its tag, and turns any element that has
        /// an invoice-like direct child into a candidate row. Elements with no REFERENCE,
        /// INVOICENUMBER or VOUCHERNUMBER are skipped.
        /// </summary>
        public static List<TallyPurchaseRow> ParsePurchaseCollection(string xml)
        {
            List<TallyPurchaseRow> rows = new List<TallyPurchaseRow>();
            // Null, empty or whitespace input gives an empty list without parsing.
            if (string.IsNullOrWhiteSpace(xml)) { return rows; }

            XmlDocument root = new XmlDocument();
            // With the resolver cleared, LoadXml does not fetch external DTDs or entities that the
            // input refers to.
            root.XmlResolver = null;
            root.LoadXml(xml);

            // FlexibleChildValue looks only at direct children, so a container such as the root
            // yields a row only if it has matching child fields itself. Nested elements are each
            // visited on their own.
            foreach (XmlNode node in root.SelectNodes("//*"))
            {
                string reference = FlexibleChildValue(node, "REFERENCE").Trim();
                string voucherNumber = FlexibleChildValue(node, "VOUCHERNUMBER").Trim();
                // The invoice number falls back from REFERENCE to INVOICENUMBER to VOUCHERNUMBER.
                // Reference and voucher number are still stored separately on the row.
                string invoiceNumber = reference;
                if (invoiceNumber.Length == 0) { invoiceNumber = FlexibleChildValue(node, "INVOICENUMBER").Trim(); }
                if (invoiceNumber.Length == 0) { invoiceNumber = voucherNumber; }
                if (invoiceNumber.Length == 0) { continue; }

                string date = FlexibleChildValue(node, "DATE").Trim();
                // DATE wins over INVOICEDATE. The raw DATE, possibly empty, is kept separately in
                // the row's date field. The plural MASTERIDS and VCHTYPES are likewise preferred
                // below.
                string invoiceDate = date.Length > 0 ? date : FlexibleChildValue(node, "INVOICEDATE").Trim();
                string masterId = FlexibleChildValue(node, "MASTERIDS").Trim();
                if (masterId.Length == 0) { masterId = FlexibleChildValue(node, "MASTERID").Trim(); }
                string voucherType = FlexibleChildValue(node, "VCHTYPES").Trim();
                if (voucherType.Length == 0) { voucherType = FlexibleChildValue(node, "VOUCHERTYPENAME").Trim(); }

                // Every amount is stored as a magnitude, so any sign in the export is dropped.
                TallyPurchaseRow row = new TallyPurchaseRow
                {
                    gstin = FlexibleChildValue(node, "GSTNUMBERS").Trim(),
                    invoiceNumber = invoiceNumber,
                    invoiceDate = invoiceDate,
                    partyName = FlexibleChildValue(node, "MYDEFPARTYNAME").Trim(),
                    cgst = System.Math.Abs(XmlAmount(FlexibleChildValue(node, "CGSTAMT"))),
                    sgst = System.Math.Abs(XmlAmount(FlexibleChildValue(node, "SGSTAMT"))),
                    igst = System.Math.Abs(XmlAmount(FlexibleChildValue(node, "IGSTAMT"))),
                    cess = System.Math.Abs(XmlAmount(FlexibleChildValue(node, "CESSAMT"))),
                    totalTax = System.Math.Abs(XmlAmount(FlexibleChildValue(node, "TOTALTAXAMT"))),
                    invoiceValue = System.Math.Abs(XmlAmount(FlexibleChildValue(node, "INVOICEVALUE"))),
                    masterId = masterId,
                    voucherNumber = voucherNumber,
                    reference = reference,
                    referenceDate = FlexibleChildValue(node, "REFERENCEDATE").Trim(),
                    date = date,
                    voucherType = voucherType
                };
                // When TOTALTAXAMT is missing or zero, the total is rebuilt from its parts. For
                // example, CGST 90 plus SGST 90 plus cess 0 gives 180.
                if (row.totalTax == 0) { row.totalTax = row.cgst + row.sgst + row.igst + row.cess; }

                // Rows are unique by GSTIN, invoice number and invoice date, compared
                // case-insensitively. The first occurrence wins, and later duplicates are dropped
                // even when their amounts differ.
                bool exists = rows.Exists(delegate(TallyPurchaseRow existing)
                {
                    return string.Equals(existing.gstin, row.gstin, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.invoiceNumber, row.invoiceNumber, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(existing.invoiceDate, row.invoiceDate, StringComparison.OrdinalIgnoreCase);
                });
                if (!exists) { rows.Add(row); }
            }

            return rows;
        }

        /// <summary>
        /// Builds purchase-side rows from a ledger master export and a voucher export. Ledger
        /// masters supply GSTIN, parent group, tax type and duty head for lookup by ledger name.
        /// Each voucher that is not cancelled or optional, has an invoice number and resolves a
        /// GSTIN becomes one row of positive amounts. No deduplication is done here.
        /// </summary>
        public static List<TallyPurchaseRow> ParseEmbeddedGstr2BPurchases(string ledgerXml, string voucherXml)
        {
            // Keys are case-insensitive, so ledger names in voucher entries match masters whatever
            // their case. A repeated name overwrites the earlier master.
            Dictionary<string, Gstr2BLedgerInfo> ledgers = new Dictionary<string, Gstr2BLedgerInfo>(StringComparer.OrdinalIgnoreCase);
            XmlDocument ledgerDoc = LoadTallyDocument(ledgerXml);
            foreach (XmlNode node in ledgerDoc.SelectNodes("//*[local-name()='LEDGER']"))
            {
                // The NAME attribute is used as it stands. Only the child-element fallback is
                // trimmed.
                string name = node.Attributes != null && node.Attributes["NAME"] != null ? node.Attributes["NAME"].Value : FlexibleChildValue(node, "NAME").Trim();
                if (name.Length == 0) { continue; }
                ledgers[name] = new Gstr2BLedgerInfo
                {
                    name = name,
                    parent = FlexibleChildValue(node, "PARENT").Trim(),
                    gstin = FlexibleChildValue(node, "PARTYGSTIN").Trim(),
                    taxType = FlexibleChildValue(node, "TAXTYPE").Trim(),
                    gstDutyHead = FlexibleChildValue(node, "GSTDUTYHEAD").Trim()
                };
            }

            List<TallyPurchaseRow> rows = new List<TallyPurchaseRow>();
            XmlDocument vouchers = LoadTallyDocument(voucherXml);
            foreach (XmlNode node in vouchers.SelectNodes("//*[local-name()='VOUCHER']"))
            {
                if (IsYes(FlexibleChildValue(node, "ISCANCELLED")) || IsYes(FlexibleChildValue(node, "ISOPTIONAL"))) { continue; }
                string voucherType = FlexibleChildValue(node, "VOUCHERTYPENAME").Trim();
                string voucherNumber = FlexibleChildValue(node, "VOUCHERNUMBER").Trim();
                string reference = FlexibleChildValue(node, "REFERENCE").Trim();
                // The invoice number is REFERENCE, or VOUCHERNUMBER if that is empty.
                // INVOICENUMBER is not read here.
                string invoiceNumber = reference.Length > 0 ? reference : voucherNumber;
                if (invoiceNumber.Length == 0) { continue; }

                string partyName = FlexibleChildValue(node, "GSTVCHPARTYNAME").Trim();
                if (partyName.Length == 0) { partyName = FlexibleChildValue(node, "PARTYLEDGERNAME").Trim(); }
                string gstin = FlexibleChildValue(node, "PARTYGSTIN").Trim();
                Gstr2BLedgerInfo partyLedger = null;
                // The voucher's own PARTYGSTIN takes precedence. The party ledger master fills it
                // only when it is empty.
                if (ledgers.TryGetValue(partyName, out partyLedger) && gstin.Length == 0) { gstin = partyLedger.gstin; }

                XmlNodeList ledgerEntries = node.SelectNodes("./*[local-name()='ALLLEDGERENTRIES.LIST']");
                // If GSTIN or party name is still missing, the first ledger entry whose master has
                // a GSTIN supplies whichever is missing. A value already present is kept, so GSTIN
                // and party name can come from different ledgers.
                if (gstin.Length == 0 || partyName.Length == 0)
                {
                    foreach (XmlNode entry in ledgerEntries)
                    {
                        string ledgerName = FlexibleChildValue(entry, "LEDGERNAME").Trim();
                        Gstr2BLedgerInfo ledger;
                        if (ledgers.TryGetValue(ledgerName, out ledger) && ledger.gstin.Length > 0)
                        {
                            if (gstin.Length == 0) { gstin = ledger.gstin; }
                            if (partyName.Length == 0) { partyName = ledger.name; }
                            break;
                        }
                    }
                }
                // A voucher with no GSTIN from any source produces no row.
                if (gstin.Length == 0) { continue; }

                decimal cgst = 0;
                decimal sgst = 0;
                decimal igst = 0;
                decimal cess = 0;
                decimal combinedTax = 0;
                decimal invoiceValue = 0;
                decimal largestLine = 0;
                // Lines are taken as magnitudes, so debit and credit lines both add positively to
                // their bucket. Example: entries Party 1180, Purchases 1000, Input CGST 90 and
                // Input SGST 90 give cgst 90, sgst 90 and an invoice value of 1180. The last line
                // whose ledger name equals the party name sets the invoice value.
                foreach (XmlNode entry in ledgerEntries)
                {
                    string ledgerName = FlexibleChildValue(entry, "LEDGERNAME").Trim();
                    decimal lineAmount = System.Math.Abs(XmlAmount(FlexibleChildValue(entry, "AMOUNT")));
                    if (lineAmount > largestLine) { largestLine = lineAmount; }
                    if (string.Equals(ledgerName, partyName, StringComparison.OrdinalIgnoreCase)) { invoiceValue = lineAmount; }
                    Gstr2BLedgerInfo ledger;
                    ledgers.TryGetValue(ledgerName, out ledger);
                    string kind = Gstr2BLedgerKind(ledgerName, ledger);
                    if (kind == "CGST") { cgst += lineAmount; }
                    else if (kind == "SGST") { sgst += lineAmount; }
                    else if (kind == "IGST") { igst += lineAmount; }
                    else if (kind == "CESS") { cess += lineAmount; }
                    else if (kind == "GST") { combinedTax += lineAmount; }
                }

                // Only when no ledger line counted as tax are the inventory apportioned fields
                // summed, so the two sources are never added together.
                if (cgst + sgst + igst + cess + combinedTax == 0)
                {
                    foreach (XmlNode item in node.SelectNodes("./*[local-name()='ALLINVENTORYENTRIES.LIST']"))
                    {
                        cgst += System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRCGST")));
                        sgst += System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRSGST")));
                        igst += System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRIGST")));
                        cess += System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRCESSONVALAMT")));
                        cess += System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRCESSONQTYAMT")));
                    }
                }

                decimal totalTax = cgst + sgst + igst + cess + combinedTax;
                string normalizedType = NormalizeXmlFieldName(voucherType);
                // Vouchers whose normalized type contains PURCHASE, DEBITNOTE or CREDITNOTE are
                // kept even with zero tax. Any other type is kept only if some tax was found.
                bool isPurchase = normalizedType.Contains("PURCHASE") || normalizedType.Contains("DEBITNOTE") || normalizedType.Contains("CREDITNOTE");
                if (!isPurchase && totalTax == 0) { continue; }

                string invoiceDate = FlexibleChildValue(node, "DATE").Trim();
                // decimal.Round without a mode uses banker's rounding, so 10.125 becomes 10.12 and
                // 10.135 becomes 10.14. The invoice value uses the party line, or the largest line
                // when the party line is missing or zero.
                rows.Add(new TallyPurchaseRow
                {
                    gstin = gstin,
                    invoiceNumber = invoiceNumber,
                    invoiceDate = invoiceDate,
                    partyName = partyName,
                    masterId = FlexibleChildValue(node, "MASTERID").Trim(),
                    voucherNumber = voucherNumber,
                    reference = reference,
                    referenceDate = FlexibleChildValue(node, "REFERENCEDATE").Trim(),
                    date = invoiceDate,
                    voucherType = voucherType,
                    cgst = decimal.Round(cgst, 2),
                    sgst = decimal.Round(sgst, 2),
                    igst = decimal.Round(igst, 2),
                    cess = decimal.Round(cess, 2),
                    totalTax = decimal.Round(totalTax, 2),
                    invoiceValue = decimal.Round(invoiceValue > 0 ? invoiceValue : largestLine, 2)
                });
            }
            return rows;
        }

        /// <summary>
        /// Builds signed GST rows for both sales and purchases from the same two exports. Ledger
        /// indexing, voucher filtering and GSTIN and party resolution follow
        /// ParseEmbeddedGstr2BPurchases. Here, though, amounts keep their sign so the direction can
        /// be inferred. Each row carries both absolute values and signed net values.
        /// </summary>
        public static List<TallyGstVoucherRow> ParseEmbeddedGstVouchers(string ledgerXml, string voucherXml)
        {
            Dictionary<string, Gstr2BLedgerInfo> ledgers = new Dictionary<string, Gstr2BLedgerInfo>(StringComparer.OrdinalIgnoreCase);
            XmlDocument ledgerDoc = LoadTallyDocument(ledgerXml);
            foreach (XmlNode node in ledgerDoc.SelectNodes("//*[local-name()='LEDGER']"))
            {
                string name = node.Attributes != null && node.Attributes["NAME"] != null ? node.Attributes["NAME"].Value : FlexibleChildValue(node, "NAME").Trim();
                if (name.Length == 0) { continue; }
                ledgers[name] = new Gstr2BLedgerInfo
                {
                    name = name,
                    parent = FlexibleChildValue(node, "PARENT").Trim(),
                    gstin = FlexibleChildValue(node, "PARTYGSTIN").Trim(),
                    taxType = FlexibleChildValue(node, "TAXTYPE").Trim(),
                    gstDutyHead = FlexibleChildValue(node, "GSTDUTYHEAD").Trim()
                };
            }

            List<TallyGstVoucherRow> rows = new List<TallyGstVoucherRow>();
            XmlDocument vouchers = LoadTallyDocument(voucherXml);
            foreach (XmlNode node in vouchers.SelectNodes("//*[local-name()='VOUCHER']"))
            {
                if (IsYes(FlexibleChildValue(node, "ISCANCELLED")) || IsYes(FlexibleChildValue(node, "ISOPTIONAL"))) { continue; }
                string voucherType = FlexibleChildValue(node, "VOUCHERTYPENAME").Trim();
                string voucherNumber = FlexibleChildValue(node, "VOUCHERNUMBER").Trim();
                string reference = FlexibleChildValue(node, "REFERENCE").Trim();
                string invoiceNumber = reference.Length > 0 ? reference : voucherNumber;
                if (invoiceNumber.Length == 0) { continue; }

                string partyName = FlexibleChildValue(node, "GSTVCHPARTYNAME").Trim();
                if (partyName.Length == 0) { partyName = FlexibleChildValue(node, "PARTYLEDGERNAME").Trim(); }
                string gstin = FlexibleChildValue(node, "PARTYGSTIN").Trim();
                Gstr2BLedgerInfo partyLedger = null;
                // TryGetValue leaves partyLedger null when the party name has no master, and the
                // checks below rely on that.
                if (ledgers.TryGetValue(partyName, out partyLedger) && gstin.Length == 0) { gstin = partyLedger.gstin; }

                XmlNodeList ledgerEntries = node.SelectNodes("./*[local-name()='ALLLEDGERENTRIES.LIST']");
                if (gstin.Length == 0 || partyName.Length == 0)
                {
                    foreach (XmlNode entry in ledgerEntries)
                    {
                        string ledgerName = FlexibleChildValue(entry, "LEDGERNAME").Trim();
                        Gstr2BLedgerInfo ledger;
                        if (ledgers.TryGetValue(ledgerName, out ledger) && ledger.gstin.Length > 0)
                        {
                            if (gstin.Length == 0) { gstin = ledger.gstin; }
                            if (partyName.Length == 0) { partyName = ledger.name; }
                            // Keeping the ledger found in the fallback scan lets its parent group
                            // drive the direction test below.
                            partyLedger = ledger;
                            break;
                        }
                    }
                }
                if (gstin.Length == 0) { continue; }
                if (partyLedger == null) { ledgers.TryGetValue(partyName, out partyLedger); }

                decimal largestLine = 0;
                decimal partyAmount = 0;
                decimal cgst = 0;
                decimal sgst = 0;
                decimal igst = 0;
                decimal cess = 0;
                decimal combinedTax = 0;
                foreach (XmlNode entry in ledgerEntries)
                {
                    string ledgerName = FlexibleChildValue(entry, "LEDGERNAME").Trim();
                    decimal lineAmount = XmlAmount(FlexibleChildValue(entry, "AMOUNT"));
                    // largestLine keeps the signed amount of the line with the greatest magnitude.
                    // On a tie the earlier line stays, because the comparison is strict.
                    if (System.Math.Abs(lineAmount) > System.Math.Abs(largestLine)) { largestLine = lineAmount; }
                    if (string.Equals(ledgerName, partyName, StringComparison.OrdinalIgnoreCase)) { partyAmount = lineAmount; }
                    Gstr2BLedgerInfo ledger;
                    ledgers.TryGetValue(ledgerName, out ledger);
                    string kind = Gstr2BLedgerKind(ledgerName, ledger);
                    if (kind == "CGST") { cgst += lineAmount; }
                    else if (kind == "SGST") { sgst += lineAmount; }
                    else if (kind == "IGST") { igst += lineAmount; }
                    else if (kind == "CESS") { cess += lineAmount; }
                    else if (kind == "GST") { combinedTax += lineAmount; }
                }
                // If no line belongs to the party ledger, or its amount is zero, the largest line
                // stands in as the party amount.
                if (partyAmount == 0) { partyAmount = largestLine; }

                string normalizedType = NormalizeXmlFieldName(voucherType);
                string normalizedParent = NormalizeXmlFieldName(partyLedger == null ? string.Empty : partyLedger.parent);
                string direction;
                // Direction comes from the first test that matches. The voucher type is checked
                // for PURCHASE, then SALES or SALE. Next the party ledger's parent is checked for
                // DEBTOR or CREDITOR. Last comes the sign of the party amount, where negative
                // means sales.
                if (normalizedType.Contains("PURCHASE")) { direction = "purchase"; }
                else if (normalizedType.Contains("SALES") || normalizedType.Contains("SALE")) { direction = "sales"; }
                else if (normalizedParent.Contains("DEBTOR")) { direction = "sales"; }
                else if (normalizedParent.Contains("CREDITOR")) { direction = "purchase"; }
                else { direction = partyAmount < 0 ? "sales" : "purchase"; }

                decimal ledgerTaxTotal = cgst + sgst + igst + cess + combinedTax;
                // Sales rows negate the party amount and keep the tax signs, while purchase rows
                // keep the party amount and negate the tax signs. Example: a sales voucher with
                // party -1180, CGST 90 and SGST 90 gives invoice value 1180, tax 180 and taxable
                // value 1000. A purchase voucher with party 1180 and CGST and SGST of -90 each
                // gives the same figures.
                decimal invoiceValue = direction == "sales" ? -partyAmount : partyAmount;
                decimal signedCgst = direction == "sales" ? cgst : -cgst;
                decimal signedSgst = direction == "sales" ? sgst : -sgst;
                decimal signedIgst = direction == "sales" ? igst : -igst;
                // Combined GST lines have no bucket of their own and are reported inside cess.
                decimal signedCess = direction == "sales" ? cess + combinedTax : -(cess + combinedTax);
                decimal totalTax = signedCgst + signedSgst + signedIgst + signedCess;
                // With no tax lines, inventory apportioned tax is summed as magnitudes and then
                // given the sign of the invoice value, so invoice and tax keep matching signs in
                // the net fields.
                if (ledgerTaxTotal == 0)
                {
                    decimal inventoryCgst = 0;
                    decimal inventorySgst = 0;
                    decimal inventoryIgst = 0;
                    decimal inventoryCess = 0;
                    foreach (XmlNode item in node.SelectNodes("./*[local-name()='ALLINVENTORYENTRIES.LIST']"))
                    {
                        inventoryCgst += System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRCGST")));
                        inventorySgst += System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRSGST")));
                        inventoryIgst += System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRIGST")));
                        inventoryCess += System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRCESSONVALAMT")));
                        inventoryCess += System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRCESSONQTYAMT")));
                    }
                    decimal taxSign = invoiceValue < 0 ? -1 : 1;
                    signedCgst = inventoryCgst * taxSign;
                    signedSgst = inventorySgst * taxSign;
                    signedIgst = inventoryIgst * taxSign;
                    signedCess = inventoryCess * taxSign;
                    totalTax = signedCgst + signedSgst + signedIgst + signedCess;
                }
                // A voucher is dropped when both the invoice value and the tax are below 0.005 in
                // magnitude, which would round to 0.00.
                if (System.Math.Abs(invoiceValue) < 0.005m && System.Math.Abs(totalTax) < 0.005m) { continue; }

                // The taxable value is derived rather than read: invoice 1180 minus tax 180 gives
                // 1000. The plain fields hold magnitudes, while the net fields keep the signs
                // computed above.
                decimal signedTaxableValue = invoiceValue - totalTax;
                rows.Add(new TallyGstVoucherRow
                {
                    transactionType = direction,
                    gstin = gstin,
                    partyName = partyName,
                    invoiceNumber = invoiceNumber,
                    invoiceDate = FlexibleChildValue(node, "DATE").Trim(),
                    masterId = FlexibleChildValue(node, "MASTERID").Trim(),
                    voucherNumber = voucherNumber,
                    reference = reference,
                    referenceDate = FlexibleChildValue(node, "REFERENCEDATE").Trim(),
                    date = FlexibleChildValue(node, "DATE").Trim(),
                    voucherType = voucherType,
                    invoiceValue = decimal.Round(System.Math.Abs(invoiceValue), 2),
                    taxableValue = decimal.Round(System.Math.Abs(signedTaxableValue), 2),
                    totalTax = decimal.Round(System.Math.Abs(totalTax), 2),
                    cgst = decimal.Round(System.Math.Abs(signedCgst), 2),
                    sgst = decimal.Round(System.Math.Abs(signedSgst), 2),
                    igst = decimal.Round(System.Math.Abs(signedIgst), 2),
                    cess = decimal.Round(System.Math.Abs(signedCess), 2),
                    netInvoiceValue = decimal.Round(invoiceValue, 2),
                    netTaxableValue = decimal.Round(signedTaxableValue, 2),
                    netTotalTax = decimal.Round(totalTax, 2)
                });
            }
            return rows;
        }

        /// <summary>
        /// Sorts a ledger line into IGST, CGST, SGST (which includes UTGST), CESS, combined GST, or
        /// an empty string for a line that is not tax. The master's duty head is checked first,
        /// then standalone codes in the ledger name, then the tax type and parent group, but only
        /// for known ledgers. Example: a ledger named "Input CGST 9%" with no master returns CGST.
        /// </summary>
        private static string Gstr2BLedgerKind(string ledgerName, Gstr2BLedgerInfo ledger)
        {
            string duty = ledger == null ? string.Empty : ledger.gstDutyHead;
            string normalized = NormalizeXmlFieldName(duty);
            // The first match wins, in the order IGST, CGST, SGST and cess, both here and in the
            // name checks below.
            if (normalized.Contains("IGST") || normalized.Contains("INTEGRATEDTAX")) { return "IGST"; }
            if (normalized.Contains("CGST") || normalized.Contains("CENTRALTAX")) { return "CGST"; }
            if (normalized.Contains("SGST") || normalized.Contains("UTGST") || normalized.Contains("STATETAX") || normalized.Contains("UNIONTERRITORYTAX")) { return "SGST"; }
            if (normalized.Contains("CESS")) { return "CESS"; }
            if (HasStandaloneTaxCode(ledgerName, "IGST")) { return "IGST"; }
            if (HasStandaloneTaxCode(ledgerName, "CGST")) { return "CGST"; }
            if (HasStandaloneTaxCode(ledgerName, "SGST") || HasStandaloneTaxCode(ledgerName, "UTGST")) { return "SGST"; }
            if (HasStandaloneTaxCode(ledgerName, "CESS")) { return "CESS"; }
            // An unknown ledger whose name has no standalone code is treated as not tax.
            if (ledger == null) { return string.Empty; }
            string normalizedType = NormalizeXmlFieldName(ledger.taxType);
            string normalizedParent = NormalizeXmlFieldName(ledger.parent);
            // && binds tighter than ||, so this reads as three cases. The tax type contains GST,
            // or the duty head is not empty yet matched nothing above, or the parent contains
            // DUTIES and the name has a standalone GST.
            if (normalizedType.Contains("GST") || duty.Length > 0 || normalizedParent.Contains("DUTIES") && HasStandaloneTaxCode(ledgerName, "GST")) { return "GST"; }
            return string.Empty;
        }

        /// <summary>
        /// Returns true when the code has no letter A-Z directly before or after it, so digits,
        /// spaces and punctuation count as separators. "Output IGST-18" matches, while "XIGSTY"
        /// does not. Matching ignores case, and a null value is treated as empty.
        /// </summary>
        private static bool HasStandaloneTaxCode(string value, string code)
        {
            // If matching runs past one second, a RegexMatchTimeoutException is thrown to the
            // caller.
            return Regex.IsMatch(value ?? string.Empty, "(^|[^A-Z])" + Regex.Escape(code) + "([^A-Z]|$)", RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// Builds one row per purchase lot that backs an item's closing stock. Stock items with a
        /// non-zero closing balance set the quantity to cover, and ledger masters fill missing
        /// party GSTINs. Purchase voucher inventory lines become lots, which are sorted per item
        /// newest first and used up until the closing quantity runs out. The values on each row are
        /// scaled to the quantity taken.
        /// </summary>
        public static List<Itc01StockRow> BuildItc01StockRows(string stockXml, string ledgerXml, string purchaseXml)
        {
            Dictionary<string, Itc01StockMaster> stocks = new Dictionary<string, Itc01StockMaster>(StringComparer.OrdinalIgnoreCase);
            XmlDocument stockDoc = LoadTallyDocument(stockXml);
            foreach (XmlNode node in stockDoc.SelectNodes("//*[local-name()='STOCKITEM']"))
            {
                string name = node.Attributes != null && node.Attributes["NAME"] != null ? node.Attributes["NAME"].Value : FlexibleChildValue(node, "NAME").Trim();
                decimal closingQty = System.Math.Abs(XmlAmount(FlexibleChildValue(node, "CLOSINGBALANCE")));
                // The closing balance is taken as a magnitude. Items without one are left out, and
                // so are their purchase lines later on.
                if (name.Length == 0 || closingQty <= 0) { continue; }
                stocks[name] = new Itc01StockMaster
                {
                    name = name,
                    unit = FlexibleChildValue(node, "BASEUNITS").Trim(),
                    closingQuantity = closingQty,
                    goodsType = FlexibleChildValue(node, "GSTOVRDNTYPEOFSUPPLY").Trim()
                };
                // Goods type prefers GSTOVRDNTYPEOFSUPPLY and falls back to GSTITEMSUPPLYTYPEEX.
                if (stocks[name].goodsType.Length == 0) { stocks[name].goodsType = FlexibleChildValue(node, "GSTITEMSUPPLYTYPEEX").Trim(); }
            }

            Dictionary<string, Itc01LedgerMaster> ledgers = new Dictionary<string, Itc01LedgerMaster>(StringComparer.OrdinalIgnoreCase);
            XmlDocument ledgerDoc = LoadTallyDocument(ledgerXml);
            foreach (XmlNode node in ledgerDoc.SelectNodes("//*[local-name()='LEDGER']"))
            {
                string name = node.Attributes != null && node.Attributes["NAME"] != null ? node.Attributes["NAME"].Value : FlexibleChildValue(node, "NAME").Trim();
                if (name.Length == 0) { continue; }
                ledgers[name] = new Itc01LedgerMaster
                {
                    gstin = FlexibleChildValue(node, "PARTYGSTIN").Trim(),
                    registrationType = FlexibleChildValue(node, "GSTREGISTRATIONTYPE").Trim()
                };
            }

            List<Itc01PurchaseLot> lots = new List<Itc01PurchaseLot>();
            XmlDocument vouchers = LoadTallyDocument(purchaseXml);
            foreach (XmlNode node in vouchers.SelectNodes("//*[local-name()='VOUCHER']"))
            {
                if (IsYes(FlexibleChildValue(node, "ISCANCELLED")) || IsYes(FlexibleChildValue(node, "ISOPTIONAL"))) { continue; }
                string party = FlexibleChildValue(node, "PARTYLEDGERNAME").Trim();
                string gstin = FlexibleChildValue(node, "PARTYGSTIN").Trim();
                Itc01LedgerMaster ledger;
                // Here the party comes only from PARTYLEDGERNAME, and its master fills the GSTIN
                // only when the voucher has none.
                if (ledgers.TryGetValue(party, out ledger) && gstin.Length == 0) { gstin = ledger.gstin; }
                string invoice = FlexibleChildValue(node, "REFERENCE").Trim();
                if (invoice.Length == 0) { invoice = FlexibleChildValue(node, "VOUCHERNUMBER").Trim(); }
                string date = FlexibleChildValue(node, "DATE").Trim();
                // MASTERID is parsed as a number so that it can break ties between lots with the
                // same date.
                decimal masterId = XmlAmount(FlexibleChildValue(node, "MASTERID"));
                foreach (XmlNode item in node.SelectNodes("./*[local-name()='ALLINVENTORYENTRIES.LIST']"))
                {
                    string itemName = FlexibleChildValue(item, "STOCKITEMNAME").Trim();
                    Itc01StockMaster stock;
                    // Lines for items not in the stock map, or with zero quantity or amount, add
                    // no lot. This also keeps lot quantity above zero for the later division.
                    if (itemName.Length == 0 || !stocks.TryGetValue(itemName, out stock)) { continue; }
                    decimal quantity = System.Math.Abs(XmlAmount(FlexibleChildValue(item, "BILLEDQTY")));
                    decimal amount = System.Math.Abs(XmlAmount(FlexibleChildValue(item, "AMOUNT")));
                    if (quantity <= 0 || amount <= 0) { continue; }
                    decimal taxable = System.Math.Abs(XmlAmount(FlexibleChildValue(item, "GSTRASSESABLEVALEX")));
                    // When the assessable value is missing, the line amount is used instead.
                    if (taxable <= 0) { taxable = amount; }
                    decimal cgst = System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRCGST")));
                    decimal sgst = System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRSGST")));
                    // When only CGST is present, SGST is set to the same figure: CGST 45 with no
                    // SGST gives SGST 45. IGST is left as read.
                    if (sgst == 0 && cgst > 0) { sgst = cgst; }
                    lots.Add(new Itc01PurchaseLot
                    {
                        item = itemName,
                        unit = stock.unit,
                        goodsType = stock.goodsType,
                        party = party,
                        gstin = gstin,
                        invoice = invoice,
                        date = date,
                        masterId = masterId,
                        quantity = quantity,
                        amount = amount,
                        taxable = taxable,
                        cgst = cgst,
                        sgst = sgst,
                        igst = System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRIGST"))),
                        cess = System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRCESSONVALAMT"))) + System.Math.Abs(XmlAmount(FlexibleChildValue(item, "APPRCESSONQTYAMT")))
                    });
                }
            }

            // Lots are grouped by item name, then later dates come first, then higher MASTERID
            // within a date. Dates compare as text, so the order is chronological only if the date
            // text sorts that way, as a YYYYMMDD form does.
            lots.Sort(delegate(Itc01PurchaseLot left, Itc01PurchaseLot right)
            {
                int byItem = StringComparer.OrdinalIgnoreCase.Compare(left.item, right.item);
                if (byItem != 0) { return byItem; }
                int byDate = StringComparer.OrdinalIgnoreCase.Compare(right.date, left.date);
                return byDate == 0 ? right.masterId.CompareTo(left.masterId) : byDate;
            });

            Dictionary<string, decimal> remaining = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, Itc01StockMaster> pair in stocks) { remaining[pair.Key] = pair.Value.closingQuantity; }
            List<Itc01StockRow> rows = new List<Itc01StockRow>();
            foreach (Itc01PurchaseLot lot in lots)
            {
                decimal left;
                // Once an item's closing quantity is used up, its older lots are skipped.
                if (!remaining.TryGetValue(lot.item, out left) || left <= 0) { continue; }
                decimal qty = System.Math.Min(left, lot.quantity);
                if (qty <= 0) { continue; }
                // Values are prorated by the share of the lot taken. Example: closing stock 15 and
                // a newest lot of 10 units with taxable 1000 give a full row. An older lot of 10
                // units with taxable 800 then gives factor 0.5, quantity 5 and taxable 400, and
                // any lots after that are skipped.
                decimal factor = qty / lot.quantity;
                rows.Add(new Itc01StockRow
                {
                    gstin = lot.gstin,
                    invoice = lot.invoice,
                    date = lot.date,
                    partyName = lot.party,
                    goodsType = lot.goodsType,
                    description = lot.item,
                    uqc = lot.unit,
                    quantity = qty,
                    taxableValue = decimal.Round(lot.taxable * factor, 2),
                    cgst = decimal.Round(lot.cgst * factor, 2),
                    sgst = decimal.Round(lot.sgst * factor, 2),
                    igst = decimal.Round(lot.igst * factor, 2),
                    cess = decimal.Round(lot.cess * factor, 2)
                });
                // Leftover closing quantity with no lots to cover it produces no row.
                remaining[lot.item] = left - qty;
            }
            return rows;
        }

        /// <summary>
        /// Returns the inner text of the first direct element child whose normalized local name
        /// equals the normalized target, or the target with LIST appended. It returns an empty
        /// string when nothing matches, so callers never get null. Local names are compared, so
        /// namespace prefixes do not matter.
        /// </summary>
        private static string FlexibleChildValue(XmlNode node, string name)
        {
            string normalized = NormalizeXmlFieldName(name);
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    string childName = NormalizeXmlFieldName(child.LocalName);
                    if (childName == normalized || childName == normalized + "LIST")
                    {
                        // InnerText joins all descendant text, so a matching element that has
                        // child elements returns their text run together.
                        return child.InnerText ?? string.Empty;
                    }
                }
            }
            return string.Empty;
        }
    }
}
