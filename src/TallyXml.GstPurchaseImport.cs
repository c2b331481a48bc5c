/*
 * Turns each document in a GST request into one voucher in a single import XML envelope for the
 * request's company. BuildGstPurchaseImport walks the documents in order and resolves date, party,
 * voucher type and sign for each. It then builds the party, inventory and ledger entries through
 * the helper builders below. Missing required data, such as a bad date, an absent party or an
 * unconfigured ledger, throws InvalidDataException from RequiredLedger or the date and party
 * checks. The whole request then fails rather than returning a partial envelope.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace OfflineTallyConnector
{
    internal static partial class TallyXml
    {
        public static string BuildGstPurchaseImport(GstPostRequest input)
        {
            // Collects every voucher's TALLYMESSAGE; it is wrapped in the envelope only after all
            // documents succeed.
            var sb = new StringBuilder();
            DateTime oldEntryDate;
            // When oldEntryPostingDate is blank or unparsable, hasOldEntryDate is false and no
            // document date is moved.
            var hasOldEntryDate = TryParseDate(input.oldEntryPostingDate, out oldEntryDate);
            for (var docIndex = 0; docIndex < input.documents.Count; docIndex++)
            {
                var d = input.documents[docIndex];
                DateTime date;
                if (!TryParseDate(d.date, out date)) throw new InvalidDataException("Invalid date on GST document " + (docIndex + 1) + ".");
                // Dates earlier than the configured old-entry posting date are moved forward to
                // it, so they post on that date. Later dates are kept as given.
                if (hasOldEntryDate && date < oldEntryDate) date = oldEntryDate;
                var tallyDate = date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                // A configured default supplier ledger overrides every per-document name.
                // Otherwise the party is the party ledger name, then the trade name, then the raw
                // GSTIN.
                var party = !string.IsNullOrWhiteSpace(input.defaultSupplierLedger) ? input.defaultSupplierLedger : !string.IsNullOrWhiteSpace(d.partyLedgerName) ? d.partyLedgerName : !string.IsNullOrWhiteSpace(d.tradeName) ? d.tradeName : d.gstin;
                if (string.IsNullOrWhiteSpace(party)) throw new InvalidDataException("Supplier ledger is missing on GST document " + (docIndex + 1) + ".");

                // A note is recognised only when the section starts with "CDN". The first letter
                // of noteType then picks credit (C) or debit (D); any other noteType leaves both
                // flags false.
                var isCreditNote = (d.section ?? string.Empty).StartsWith("CDN", StringComparison.OrdinalIgnoreCase) && (d.noteType ?? string.Empty).StartsWith("C", StringComparison.OrdinalIgnoreCase);
                var isDebitNote = (d.section ?? string.Empty).StartsWith("CDN", StringComparison.OrdinalIgnoreCase) && (d.noteType ?? string.Empty).StartsWith("D", StringComparison.OrdinalIgnoreCase);
                var natureLower = string.IsNullOrWhiteSpace(d.transactionNature) ? "purchase" : d.transactionNature.Trim().ToLowerInvariant();
                var isSalesVoucher = natureLower == "sales";
                // An explicit per-document voucher type wins. Otherwise a credit note on the sales
                // side uses the credit-note type, but on any other nature it uses the debit-note
                // type. Debit notes are mapped the opposite way, and plain documents use the
                // purchase type.
                var voucherType = !string.IsNullOrWhiteSpace(d.voucherType) ? d.voucherType : isCreditNote ? (isSalesVoucher ? input.creditNoteVoucherType : input.debitNoteVoucherType) : isDebitNote ? (isSalesVoucher ? input.debitNoteVoucherType : input.creditNoteVoucherType) : input.purchaseVoucherType;
                // Fallback when the configured type is blank: the same mapping, with the built-in
                // names "Credit Note", "Debit Note" or "Purchase".
                if (string.IsNullOrWhiteSpace(voucherType)) voucherType = isCreditNote ? (isSalesVoucher ? "Credit Note" : "Debit Note") : isDebitNote ? (isSalesVoucher ? "Debit Note" : "Credit Note") : "Purchase";
                // Receipt and payment documents post only their account lines when they have some.
                // Without account lines they fall through to the normal GST posting below.
                var postsAccountLinesOnly = (natureLower == "receipt" || natureLower == "payment") && d.accountLines != null && d.accountLines.Count > 0;
                // naturalSign is the sign of the party entry; every tax and item line gets the
                // opposite sign. For example, a purchase with taxable 1000 and IGST 180 gives
                // party +1180, purchase ledger -1000 and IGST -180, which sum to zero.
                decimal naturalSign = isSalesVoucher ? -1m : 1m;
                // Purchase-side credit notes, and purchases whose voucher type name contains
                // "Debit Note", flip to -1. A purchase debit note is +1, and a sales voucher typed
                // as a credit note flips back to +1.
                if (natureLower == "purchase" && (isCreditNote || (voucherType.IndexOf("Debit Note", StringComparison.OrdinalIgnoreCase) >= 0))) naturalSign = -1m;
                else if (natureLower == "purchase" && isDebitNote) naturalSign = 1m;
                else if (isSalesVoucher && voucherType.IndexOf("Credit Note", StringComparison.OrdinalIgnoreCase) >= 0) naturalSign = 1m;
                var taxLines = d.taxLines;
                if (taxLines == null || taxLines.Count == 0)
                {
                    // With no tax lines, one line is synthesised from the document totals and its
                    // rate is derived from them. For example, taxable 1000 with CGST 90 and SGST
                    // 90 gives 180 × 100 / 1000 = 18.000.
                    var rate = d.taxable == 0m ? 0m : Math.Round((d.igst + d.cgst + d.sgst) * 100m / d.taxable, 3);
                    taxLines = new List<GstTaxLine> { new GstTaxLine { rate = rate, taxable = d.taxable, igst = d.igst, cgst = d.cgst, sgst = d.sgst, cess = d.cess } };
                }
                // Per-document totals are summed from the tax lines; later they give the balanced
                // amount that the party total and round-off work from.
                decimal docTaxable = 0, docIgst = 0, docCgst = 0, docSgst = 0, docCess = 0;
                var ledgerEntries = new StringBuilder();
                var inventoryEntries = new StringBuilder();
                var hasInventory = d.inventoryItems != null && d.inventoryItems.Count > 0;
                foreach (var t in taxLines)
                {
                    docTaxable += t.taxable; docIgst += t.igst; docCgst += t.cgst; docSgst += t.sgst; docCess += t.cess;
                    // Totals are still accumulated for account-lines-only documents because they
                    // feed the logical key. Only the ledger posting is skipped.
                    if (postsAccountLinesOnly) continue;
                    var rate = t.rate;
                    // A zero rate on a line that has a taxable amount is recomputed from its
                    // taxes, the same way as the synthesised line above.
                    if (rate == 0 && t.taxable != 0) rate = Math.Round((t.igst + t.cgst + t.sgst) * 100m / t.taxable, 3);
                    // Because && binds tighter than ||, the line counts as IGST when it carries
                    // only IGST. It also counts as IGST when it has no IGST itself but the
                    // document as a whole is IGST-only, for example an exempt line in an
                    // inter-state bill, so it picks the IGST ledger family.
                    var igstRow = t.igst != 0 && t.cgst == 0 && t.sgst == 0 || (t.igst == 0 && d.igst != 0 && d.cgst == 0 && d.sgst == 0);
                    var purchaseMap = igstRow ? input.igstPurchaseLedgers : input.purchaseLedgers;
                    var genericPrefix = igstRow ? "IGST Purchase/Sales " : "GST Purchase/Sales ";
                    string purchaseLedger;
                    // Ledger choice order is the line's own ledger, then the document's, then a
                    // generated "Sales N%" name for sales. After that comes the exempt ledger for
                    // a zero rate, and otherwise the configured rate map, which throws when the
                    // rate has no entry.
                    if (!string.IsNullOrWhiteSpace(t.primaryLedger)) purchaseLedger = t.primaryLedger.Trim();
                    else if (!string.IsNullOrWhiteSpace(d.purchaseLedger)) purchaseLedger = d.purchaseLedger.Trim();
                    else if (isSalesVoucher) purchaseLedger = "Sales " + RateKey(rate) + "%";
                    else if (rate == 0) purchaseLedger = RequiredLedger(igstRow && !string.IsNullOrWhiteSpace(input.igstExemptLedger) ? input.igstExemptLedger : input.exemptLedger, igstRow ? "IGST exempted purchase ledger" : "Exempted purchase ledger");
                    else purchaseLedger = RequiredMappedLedger(purchaseMap, RateKey(rate), genericPrefix + RateKey(rate) + "% ledger");
                    // With inventory the taxable value is posted through each item's accounting
                    // allocation instead. The taxable line is then skipped here so it is not
                    // counted twice, and only the tax ledgers are added.
                    if (!hasInventory) ledgerEntries.Append(GstLedgerEntry(purchaseLedger, -naturalSign * t.taxable, false, string.Empty));
                    if (t.igst != 0)
                    {
                        // Sales use generated names such as "IGST 18%" without any configuration.
                        // Purchases use the per-rate map when percentWise is set, otherwise the
                        // single configured IGST ledger.
                        var ledger = !string.IsNullOrWhiteSpace(t.igstLedger) ? t.igstLedger.Trim() : isSalesVoucher ? "IGST " + RateKey(rate) + "%" : input.percentWise ? RequiredMappedLedger(input.igstLedgers, RateKey(rate), "IGST " + RateKey(rate) + "% ledger") : RequiredLedger(input.igstLedger, "IGST ledger");
                        ledgerEntries.Append(GstLedgerEntry(ledger, -naturalSign * t.igst, false, string.Empty));
                    }
                    if (t.cgst != 0)
                    {
                        // CGST and SGST are keyed at half the combined rate, so an 18 rate looks
                        // up "9" in the map or produces "CGST 9%".
                        var ledger = !string.IsNullOrWhiteSpace(t.cgstLedger) ? t.cgstLedger.Trim() : isSalesVoucher ? "CGST " + RateKey(rate / 2m) + "%" : input.percentWise ? RequiredMappedLedger(input.cgstLedgers, RateKey(rate / 2m), "CGST " + RateKey(rate / 2m) + "% ledger") : RequiredLedger(input.cgstLedger, "CGST ledger");
                        ledgerEntries.Append(GstLedgerEntry(ledger, -naturalSign * t.cgst, false, string.Empty));
                    }
                    if (t.sgst != 0)
                    {
                        var ledger = !string.IsNullOrWhiteSpace(t.sgstLedger) ? t.sgstLedger.Trim() : isSalesVoucher ? "SGST " + RateKey(rate / 2m) + "%" : input.percentWise ? RequiredMappedLedger(input.sgstLedgers, RateKey(rate / 2m), "SGST " + RateKey(rate / 2m) + "% ledger") : RequiredLedger(input.sgstLedger, "SGST ledger");
                        ledgerEntries.Append(GstLedgerEntry(ledger, -naturalSign * t.sgst, false, string.Empty));
                    }
                    if (t.cess != 0)
                    {
                        // Cess has no rate-wise mapping; it uses the line's cess ledger or the
                        // single configured one.
                        var ledger = !string.IsNullOrWhiteSpace(t.cessLedger) ? t.cessLedger.Trim() : RequiredLedger(input.cessLedger, "Cess ledger");
                        ledgerEntries.Append(GstLedgerEntry(ledger, -naturalSign * t.cess, false, string.Empty));
                    }
                }
                if (hasInventory && !postsAccountLinesOnly)
                {
                    foreach (var item in d.inventoryItems)
                    {
                        // Items without a stock item name are silently dropped.
                        if (string.IsNullOrWhiteSpace(item.stockItemName)) continue;
                        // An explicit amount wins. Otherwise the amount is quantity × rate −
                        // discount, for example 10 × 50 − 20 = 480. Either way the magnitude is
                        // taken and the voucher sign is applied separately.
                        var amount = (item.amount != 0m) ? Math.Abs(item.amount) : Math.Abs(item.quantity * item.rate - item.discount);
                        var rate = item.gstRate;
                        // Unlike tax lines, items decide IGST versus CGST/SGST only from the
                        // document totals.
                        var igstRow = d.igst != 0 && d.cgst == 0 && d.sgst == 0;
                        var purchaseMap = igstRow ? input.igstPurchaseLedgers : input.purchaseLedgers;
                        // Same ledger priority as for tax lines, but starting from the item's own
                        // purchase ledger and using the item's gstRate for the generated or mapped
                        // name.
                        var purchaseLedger = string.IsNullOrWhiteSpace(item.purchaseLedger) ? string.IsNullOrWhiteSpace(d.purchaseLedger) ? isSalesVoucher ? "Sales " + RateKey(rate) + "%" : rate == 0m ? RequiredLedger(igstRow && !string.IsNullOrWhiteSpace(input.igstExemptLedger) ? input.igstExemptLedger : input.exemptLedger, igstRow ? "IGST exempted purchase ledger" : "Exempted purchase ledger") : RequiredMappedLedger(purchaseMap, RateKey(rate), (igstRow ? "IGST Purchase/Sales " : "GST Purchase/Sales ") + RateKey(rate) + "% ledger") : d.purchaseLedger.Trim() : item.purchaseLedger.Trim();
                        inventoryEntries.Append(GstInventoryEntry(item, purchaseLedger, -naturalSign * amount));
                    }
                }
                if (postsAccountLinesOnly)
                {
                    // The voucher for these documents must hold only the account lines, so any
                    // ledger text is dropped before they are written.
                    ledgerEntries.Clear();
                    foreach (var account in d.accountLines)
                    {
                        if (string.IsNullOrWhiteSpace(account.ledgerName)) continue;
                        // Debit minus credit gives the signed amount, with debit positive. When
                        // both are zero or cancel out, the line's amount field is used as given.
                        var amount = Math.Abs(account.debit) - Math.Abs(account.credit);
                        if (amount == 0m && account.amount != 0m) amount = account.amount;
                        // A line naming the party ledger (case-insensitive) is flagged as the
                        // party entry, since no separate party entry is written for these
                        // documents.
                        ledgerEntries.Append(GstLedgerEntry(account.ledgerName.Trim(), amount, account.ledgerName.Trim().Equals(party, StringComparison.OrdinalIgnoreCase), GstBillAllocations(account.billAllocations, amount)));
                    }
                }
                decimal accountingTotal = 0m;
                if (!postsAccountLinesOnly && d.accountLines != null)
                {
                    foreach (var account in d.accountLines)
                    {
                        if (string.IsNullOrWhiteSpace(account.ledgerName)) continue;
                        // For extra account lines on GST documents the amount field takes priority
                        // over debit and credit, the reverse of the account-lines-only path.
                        // Zero-amount lines are skipped.
                        decimal amount = account.amount != 0m ? account.amount : Math.Abs(account.debit) - Math.Abs(account.credit);
                        if (amount == 0m) continue;
                        ledgerEntries.Append(GstLedgerEntry(account.ledgerName.Trim(), amount, false, GstBillAllocations(account.billAllocations, amount)));
                        // Converts the line into party terms so it can be added to the party
                        // total. For example, on a purchase, freight of -50 adds 50, and the party
                        // becomes 1230 against -1000, -180 and -50.
                        accountingTotal += -naturalSign * amount;
                    }
                }
                var balanced = docTaxable + docIgst + docCgst + docSgst + docCess;
                // With round-off on and an invoice value present, the party is posted at that
                // invoice value. Otherwise the party total is the computed sum of taxes, taxable
                // and extra lines. Both are taken as magnitudes.
                var targetTotal = input.useRoundOff && d.invoiceValue != 0 ? Math.Abs(d.invoiceValue) : Math.Abs(balanced + accountingTotal);
                // The gap between the invoice value and the computed total; it is zero whenever
                // round-off is off or no invoice value is given.
                var differenceFromBalanced = targetTotal - Math.Abs(balanced + accountingTotal);
                // Unnumbered documents get a generated number from the voucher date and the
                // 1-based position padded to five digits, for example "GST-" + yyyyMMdd + "-00003"
                // for the third document.
                var documentNumber = string.IsNullOrWhiteSpace(d.number) ? "GST-" + tallyDate + "-" + (docIndex + 1).ToString("D5", CultureInfo.InvariantCulture) : d.number.Trim();
                var reference = string.IsNullOrWhiteSpace(d.reference) ? documentNumber : d.reference.Trim();
                var billType = string.IsNullOrWhiteSpace(d.billType) ? "New Ref" : d.billType.Trim();
                // The party's own bill allocation carries the full party amount with the same sign
                // as the party entry, and defaults to a new reference named after the reference or
                // document number.
                var supplierAllocations = "<BILLALLOCATIONS.LIST><NAME>" + X(reference) + "</NAME><BILLTYPE>" + X(billType) + "</BILLTYPE><AMOUNT>" + (naturalSign * targetTotal).ToString("0.00", CultureInfo.InvariantCulture) + "</AMOUNT></BILLALLOCATIONS.LIST>";
                var supplierEntry = postsAccountLinesOnly ? string.Empty : GstLedgerEntry(party, naturalSign * targetTotal, true, supplierAllocations);
                // The round-off line closes the gap between the invoice value and the computed
                // total. For example, a computed 1180.40 against an invoice of 1180 on a purchase
                // gives a difference of -0.40, posted as +0.40 against party +1180 and lines
                // -1180.40. Gaps under 0.005 are ignored, since amounts are written with two
                // decimals.
                if (!postsAccountLinesOnly && input.useRoundOff && Math.Abs(differenceFromBalanced) >= 0.005m) ledgerEntries.Append(GstLedgerEntry(RequiredLedger(input.roundOffLedger, "Round-off ledger"), -naturalSign * differenceFromBalanced, false, string.Empty));
                // Documents that differ in company, nature, date, number, GSTIN or party total get
                // different keys. The key, not the generated guid, is what carries these fields.
                var logicalKey = "galnebex-excel-gst|" + input.company + "|" + natureLower + "|" + tallyDate + "|" + documentNumber + "|" + d.gstin + "|" + targetTotal.ToString("0.00", CultureInfo.InvariantCulture);
                // One value serves as both REMOTEID and GUID below.
                var guid = StableGuid(logicalKey);
                var gstin = NormalizeGstin(d.gstin);
                // An explicit party state wins; otherwise the state is derived from the normalised
                // GSTIN. Place of supply falls back to this state when it is missing.
                var stateName = string.IsNullOrWhiteSpace(d.partyState) ? StateFromGstin(gstin) : StateName(d.partyState);
                var placeOfSupply = StateName(d.placeOfSupply);
                if (string.IsNullOrWhiteSpace(placeOfSupply)) placeOfSupply = stateName;
                var hasInventoryForView = hasInventory && !postsAccountLinesOnly;
                // Only documents that actually post inventory use the invoice view and ISINVOICE
                // Yes; account-lines-only documents stay in the accounting view even when they
                // list items.
                var view = hasInventoryForView ? "Invoice Voucher View" : "Accounting Voucher View";
                sb.Append("<TALLYMESSAGE xmlns:UDF=\"TallyUDF\"><VOUCHER VCHTYPE=\"" + X(voucherType) + "\" ACTION=\"Create\" OBJVIEW=\"" + view + "\">");
                sb.Append("<OLDAUDITENTRYIDS.LIST TYPE=\"Number\"><OLDAUDITENTRYIDS>-1</OLDAUDITENTRYIDS></OLDAUDITENTRYIDS.LIST>");
                sb.Append("<REMOTEID>").Append(guid).Append("</REMOTEID><GUID>").Append(guid).Append("</GUID>");
                sb.Append("<DATE>").Append(tallyDate).Append("</DATE><EFFECTIVEDATE>").Append(tallyDate).Append("</EFFECTIVEDATE><VOUCHERTYPENAME>").Append(X(voucherType)).Append("</VOUCHERTYPENAME>");
                sb.Append("<REFERENCE>").Append(X(documentNumber)).Append("</REFERENCE><PARTYNAME>").Append(X(party)).Append("</PARTYNAME><BASICBASEPARTYNAME>").Append(X(party)).Append("</BASICBASEPARTYNAME><PARTYLEDGERNAME>").Append(X(party)).Append("</PARTYLEDGERNAME>");
                if (!string.IsNullOrWhiteSpace(d.orderNo)) sb.Append("<BASICORDERREF>").Append(X(d.orderNo)).Append("</BASICORDERREF>");
                if (!string.IsNullOrWhiteSpace(d.deliveryNoteNo)) sb.Append("<BASICSHIPDOCUMENTNO>").Append(X(d.deliveryNoteNo)).Append("</BASICSHIPDOCUMENTNO>");
                if (!string.IsNullOrWhiteSpace(d.transport)) sb.Append("<BASICSHIPPEDBY>").Append(X(d.transport)).Append("</BASICSHIPPEDBY>");
                if (!string.IsNullOrWhiteSpace(d.destination)) sb.Append("<BASICFINALDESTINATION>").Append(X(d.destination)).Append("</BASICFINALDESTINATION>");
                if (!string.IsNullOrWhiteSpace(d.vehicleNo)) sb.Append("<BASICSHIPVESSELNO>").Append(X(d.vehicleNo)).Append("</BASICSHIPVESSELNO>");
                if (!string.IsNullOrWhiteSpace(d.lrNo)) sb.Append("<BASICLRNO>").Append(X(d.lrNo)).Append("</BASICLRNO>");
                DateTime lrDate;
                // The LR date is written only when it parses; an unparsable one is dropped without
                // error.
                if (TryParseDate(d.lrDate, out lrDate)) sb.Append("<BASICLRDATE>").Append(lrDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture)).Append("</BASICLRDATE>");
                var country = string.IsNullOrWhiteSpace(d.country) ? "India" : d.country.Trim();
                sb.Append("<PARTYMAILINGNAME>").Append(X(party)).Append("</PARTYMAILINGNAME><COUNTRYOFRESIDENCE>").Append(X(country)).Append("</COUNTRYOFRESIDENCE>");
                // The address list is written only when at least one of its three lines has text,
                // and blank lines are left out.
                if (!string.IsNullOrWhiteSpace(d.partyAddress1) || !string.IsNullOrWhiteSpace(d.partyAddress2) || !string.IsNullOrWhiteSpace(d.partyAddress3)) sb.Append("<BASICBUYERADDRESS.LIST TYPE=\"String\">").Append(string.IsNullOrWhiteSpace(d.partyAddress1) ? string.Empty : "<BASICBUYERADDRESS>" + X(d.partyAddress1) + "</BASICBUYERADDRESS>").Append(string.IsNullOrWhiteSpace(d.partyAddress2) ? string.Empty : "<BASICBUYERADDRESS>" + X(d.partyAddress2) + "</BASICBUYERADDRESS>").Append(string.IsNullOrWhiteSpace(d.partyAddress3) ? string.Empty : "<BASICBUYERADDRESS>" + X(d.partyAddress3) + "</BASICBUYERADDRESS>").Append("</BASICBUYERADDRESS.LIST>");
                if (!string.IsNullOrWhiteSpace(d.shippedName)) sb.Append("<BASICBUYERNAME>").Append(X(d.shippedName)).Append("</BASICBUYERNAME>");
                if (!string.IsNullOrWhiteSpace(d.shippedAddress1) || !string.IsNullOrWhiteSpace(d.shippedAddress2) || !string.IsNullOrWhiteSpace(d.shippedAddress3)) sb.Append("<BASICSHIPADDRESS.LIST TYPE=\"String\">").Append(string.IsNullOrWhiteSpace(d.shippedAddress1) ? string.Empty : "<BASICSHIPADDRESS>" + X(d.shippedAddress1) + "</BASICSHIPADDRESS>").Append(string.IsNullOrWhiteSpace(d.shippedAddress2) ? string.Empty : "<BASICSHIPADDRESS>" + X(d.shippedAddress2) + "</BASICSHIPADDRESS>").Append(string.IsNullOrWhiteSpace(d.shippedAddress3) ? string.Empty : "<BASICSHIPADDRESS>" + X(d.shippedAddress3) + "</BASICSHIPADDRESS>").Append("</BASICSHIPADDRESS.LIST>");
                sb.Append("<STATENAME>").Append(X(stateName)).Append("</STATENAME><PLACEOFSUPPLY>").Append(X(placeOfSupply)).Append("</PLACEOFSUPPLY>");
                // An explicit registration type wins; otherwise a non-empty normalised GSTIN means
                // "Regular" and none means "Unregistered".
                var registrationType = string.IsNullOrWhiteSpace(d.gstRegistrationType) ? gstin.Length > 0 ? "Regular" : "Unregistered" : d.gstRegistrationType.Trim();
                sb.Append("<GSTREGISTRATIONTYPE>").Append(X(registrationType)).Append("</GSTREGISTRATIONTYPE>");
                if (gstin.Length > 0) sb.Append("<PARTYGSTIN>").Append(X(gstin)).Append("</PARTYGSTIN>");
                sb.Append("<CONSIGNEECOUNTRYNAME>").Append(X(country)).Append("</CONSIGNEECOUNTRYNAME><CONSIGNEESTATENAME>").Append(X(placeOfSupply)).Append("</CONSIGNEESTATENAME>");
                // The default narration is the nature, the document number and the raw GSTIN when
                // present, for example "purchase INV-7 - " followed by the GSTIN.
                var narration = string.IsNullOrWhiteSpace(d.narration) ? natureLower + " " + documentNumber + (string.IsNullOrWhiteSpace(d.gstin) ? string.Empty : " - " + d.gstin) : d.narration;
                sb.Append("<PERSISTEDVIEW>").Append(view).Append("</PERSISTEDVIEW><ISINVOICE>").Append(hasInventoryForView ? "Yes" : "No").Append("</ISINVOICE><NARRATION>").Append(X(narration)).Append("</NARRATION>");
                // Entries are written party first, then inventory, then ledger lines including any
                // round-off.
                sb.Append(supplierEntry).Append(inventoryEntries).Append(ledgerEntries).Append("</VOUCHER></TALLYMESSAGE>");
            }
            // All vouchers go into one Import Data request for the request's company, so the whole
            // batch is submitted together.
            return "<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>Vouchers</REPORTNAME><STATICVARIABLES><SVCURRENTCOMPANY>" + X(input.company) + "</SVCURRENTCOMPANY></STATICVARIABLES></REQUESTDESC><REQUESTDATA>" + sb + "</REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";
        }
        /// <summary>
        /// Any blank configured ledger aborts the import with a message built from the label, for
        /// example "IGST ledger is not configured.". Non-blank names are returned trimmed.
        /// </summary>
        private static string RequiredLedger(string ledger, string label)
        {
            if (string.IsNullOrWhiteSpace(ledger)) throw new InvalidDataException(label + " is not configured.");
            return ledger.Trim();
        }

        /// <summary>
        /// A null map and a missing rate key both end in the same "not configured" error. Keys are
        /// looked up as RateKey text, for example "18" or "2.5".
        /// </summary>
        private static string RequiredMappedLedger(Dictionary<string, string> mapping, string rate, string label)
        {
            string ledger = null;
            if (mapping != null) mapping.TryGetValue(rate, out ledger);
            return RequiredLedger(ledger, label);
        }

        /// <summary>
        /// Rounds to three decimals and drops trailing zeros, so 18.000 becomes "18", 2.50 becomes
        /// "2.5" and 12.3456 becomes "12.346". Every rate-keyed ledger name and map lookup depends
        /// on this exact format.
        /// </summary>
        private static string RateKey(decimal value)
        {
            return Math.Round(value, 3).ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes one stock line whose amount sign also sets ISDEEMEDPOSITIVE, so negative purchase
        /// amounts come out as Yes. Quantities and rate are written as magnitudes with the unit,
        /// defaulting to "Nos". For example, quantity 10 kg at 50 gives "10 kg" and "50/kg". The
        /// item's purchase ledger is attached as its accounting allocation with the same amount.
        /// </summary>
        private static string GstInventoryEntry(GstInventoryLine item, string purchaseLedger, decimal amount)
        {
            var unit = string.IsNullOrWhiteSpace(item.unit) ? "Nos" : item.unit.Trim();
            var billed = Math.Abs(item.quantity).ToString("0.###", CultureInfo.InvariantCulture) + " " + X(unit);
            // The actual quantity falls back to the billed quantity when it is zero.
            var actual = Math.Abs(item.actualQuantity != 0m ? item.actualQuantity : item.quantity).ToString("0.###", CultureInfo.InvariantCulture) + " " + X(unit);
            var rate = Math.Abs(item.rate).ToString("0.####", CultureInfo.InvariantCulture) + "/" + X(unit);
            var amountText = amount.ToString("0.00", CultureInfo.InvariantCulture);
            var deemed = amount < 0 ? "Yes" : "No";
            var entry = new StringBuilder();
            entry.Append("<ALLINVENTORYENTRIES.LIST><STOCKITEMNAME>").Append(X(item.stockItemName)).Append("</STOCKITEMNAME>");
            if (!string.IsNullOrWhiteSpace(item.description)) entry.Append("<BASICUSERDESCRIPTION.LIST TYPE=\"String\"><BASICUSERDESCRIPTION>").Append(X(item.description)).Append("</BASICUSERDESCRIPTION></BASICUSERDESCRIPTION.LIST>");
            entry.Append("<ISDEEMEDPOSITIVE>").Append(deemed).Append("</ISDEEMEDPOSITIVE><ISLASTDEEMEDPOSITIVE>").Append(deemed).Append("</ISLASTDEEMEDPOSITIVE>");
            entry.Append("<RATE>").Append(rate).Append("</RATE><AMOUNT>").Append(amountText).Append("</AMOUNT><ACTUALQTY>").Append(actual).Append("</ACTUALQTY><BILLEDQTY>").Append(billed).Append("</BILLEDQTY>");
            // A batch allocation is written only when a godown or batch is given. The other one is
            // then filled with "Main Location" or "Primary Batch".
            if (!string.IsNullOrWhiteSpace(item.godown) || !string.IsNullOrWhiteSpace(item.batchName)) {
                entry.Append("<BATCHALLOCATIONS.LIST><GODOWNNAME>").Append(X(string.IsNullOrWhiteSpace(item.godown) ? "Main Location" : item.godown)).Append("</GODOWNNAME><BATCHNAME>").Append(X(string.IsNullOrWhiteSpace(item.batchName) ? "Primary Batch" : item.batchName)).Append("</BATCHNAME>");
                entry.Append("<AMOUNT>").Append(amountText).Append("</AMOUNT><ACTUALQTY>").Append(actual).Append("</ACTUALQTY><BILLEDQTY>").Append(billed).Append("</BILLEDQTY></BATCHALLOCATIONS.LIST>");
            }
            entry.Append("<ACCOUNTINGALLOCATIONS.LIST><LEDGERNAME>").Append(X(purchaseLedger)).Append("</LEDGERNAME><ISDEEMEDPOSITIVE>").Append(deemed).Append("</ISDEEMEDPOSITIVE><AMOUNT>").Append(amountText).Append("</AMOUNT></ACCOUNTINGALLOCATIONS.LIST></ALLINVENTORYENTRIES.LIST>");
            return entry.ToString();
        }

        /// <summary>
        /// Every allocation takes the sign of its ledger amount whatever sign it was given. For
        /// example, a ledger amount of -500 with allocations 300 and -200 writes -300 and -200.
        /// Unnamed and zero allocations are skipped, and the bill type defaults to "Agst Ref".
        /// </summary>
        private static string GstBillAllocations(List<GstBillAllocation> allocations, decimal ledgerAmount)
        {
            if (allocations == null || allocations.Count == 0) return string.Empty;
            var sb = new StringBuilder();
            var sign = ledgerAmount < 0 ? -1m : 1m;
            foreach (var allocation in allocations) {
                if (string.IsNullOrWhiteSpace(allocation.name) || allocation.amount == 0m) continue;
                var billType = string.IsNullOrWhiteSpace(allocation.billType) ? "Agst Ref" : allocation.billType.Trim();
                sb.Append("<BILLALLOCATIONS.LIST><NAME>").Append(X(allocation.name.Trim())).Append("</NAME><BILLTYPE>").Append(X(billType)).Append("</BILLTYPE><AMOUNT>").Append((sign * Math.Abs(allocation.amount)).ToString("0.00", CultureInfo.InvariantCulture)).Append("</AMOUNT></BILLALLOCATIONS.LIST>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string for zero amounts, so zero tax, round-off or party lines vanish
        /// from the voucher. Negative amounts are marked ISDEEMEDPOSITIVE Yes, and the allocations
        /// text is inserted as given.
        /// </summary>
        private static string GstLedgerEntry(string ledger, decimal amount, bool isParty, string allocations)
        {
            if (amount == 0m) return string.Empty;
            var deemed = amount < 0 ? "Yes" : "No";
            var amountText = amount.ToString("0.00", CultureInfo.InvariantCulture);
            return "<ALLLEDGERENTRIES.LIST><OLDAUDITENTRYIDS.LIST TYPE=\"Number\"><OLDAUDITENTRYIDS>-1</OLDAUDITENTRYIDS></OLDAUDITENTRYIDS.LIST><LEDGERNAME>" + X(ledger) + "</LEDGERNAME><GSTCLASS/><ISDEEMEDPOSITIVE>" + deemed + "</ISDEEMEDPOSITIVE><LEDGERFROMITEM>No</LEDGERFROMITEM><REMOVEZEROENTRIES>No</REMOVEZEROENTRIES><ISPARTYLEDGER>" + (isParty ? "Yes" : "No") + "</ISPARTYLEDGER><ISLASTDEEMEDPOSITIVE>" + deemed + "</ISLASTDEEMEDPOSITIVE><AMOUNT>" + amountText + "</AMOUNT><VATEXPAMOUNT>0.00</VATEXPAMOUNT><BANKALLOCATIONS.LIST></BANKALLOCATIONS.LIST>" + (allocations ?? string.Empty) + "</ALLLEDGERENTRIES.LIST>";
        }

        /// <summary>
        /// Unlike GstLedgerEntry, it writes zero amounts too and repeats the amount in
        /// VATEXPAMOUNT. It uses the given bank allocation text or an empty bank list, and closes
        /// with an empty bill allocation list.
        /// </summary>
        private static string LedgerEntry(string ledger, decimal amount, bool isParty, string bankAllocation)
        {
            var deemed = amount < 0 ? "Yes" : "No";
            var amountText = amount.ToString("0.00", CultureInfo.InvariantCulture);
            return "<ALLLEDGERENTRIES.LIST><OLDAUDITENTRYIDS.LIST TYPE=\"Number\"><OLDAUDITENTRYIDS>-1</OLDAUDITENTRYIDS></OLDAUDITENTRYIDS.LIST><LEDGERNAME>" + X(ledger) + "</LEDGERNAME><GSTCLASS/><ISDEEMEDPOSITIVE>" + deemed + "</ISDEEMEDPOSITIVE><LEDGERFROMITEM>No</LEDGERFROMITEM><REMOVEZEROENTRIES>No</REMOVEZEROENTRIES><ISPARTYLEDGER>" + (isParty ? "Yes" : "No") + "</ISPARTYLEDGER><ISLASTDEEMEDPOSITIVE>" + deemed + "</ISLASTDEEMEDPOSITIVE><ISCAPVATTAXALTERED>No</ISCAPVATTAXALTERED><ISCAPVATNOTCLAIMED>No</ISCAPVATNOTCLAIMED><AMOUNT>" + amountText + "</AMOUNT><VATEXPAMOUNT>" + amountText + "</VATEXPAMOUNT>" + (string.IsNullOrEmpty(bankAllocation) ? "<BANKALLOCATIONS.LIST></BANKALLOCATIONS.LIST>" : bankAllocation) + "<BILLALLOCATIONS.LIST></BILLALLOCATIONS.LIST></ALLLEDGERENTRIES.LIST>";
        }
    }
}
