/*
 * Declares data-only classes with public fields and no methods, each holding one request,
 * document, row or working record. Amounts are decimal throughout. Dates are mostly strings, but
 * FifoWorkingItem and TdsVoucher use DateTime. Nested lists link a parent to its lines, such as a
 * GST document to its tax, inventory and account lines.
 */
using System;
using System.Collections.Generic;

namespace OfflineTallyConnector
{
    // Requests and rows that the web page exchanges with LocalServer as JSON, and the
    // working records of the TallyXml parsers and builders.

    internal sealed class ImportResult
    {
        public bool Success;
        public int Created, Altered, Errors;
        public string Message;
    }

    /// <summary>
    /// GstPostingJob stores the whole request, so these fields are written into each saved job
    /// file. GstSingleDocumentRequest copies every field except documents through a JSON round
    /// trip. documents.Count becomes the job's total, so the list must not be null.
    /// </summary>
    internal sealed class GstPostRequest
    {
        public string company;
        public int tallyPort;
        public List<GstDocument> documents;
        public string oldEntryPostingDate;
        public string defaultSupplierLedger;
        public string purchaseVoucherType, debitNoteVoucherType, creditNoteVoucherType;
        public Dictionary<string, string> purchaseLedgers, igstPurchaseLedgers;
        public string exemptLedger, igstExemptLedger;
        public bool percentWise;
        public string igstLedger, cgstLedger, sgstLedger, cessLedger;
        /// <summary>
        /// IGST, CGST and SGST each have a single ledger name and a dictionary of ledgers; both
        /// forms are carried exactly as sent.
        /// </summary>
        public Dictionary<string, string> igstLedgers, cgstLedgers, sgstLedgers;
        public bool useRoundOff;
        public string roundOffLedger;
    }

    /// <summary>
    /// One invoice or note to post. It holds the header values, the document-level totals in
    /// taxable, igst, cgst, sgst, cess and invoiceValue, and optional lines in taxLines,
    /// inventoryItems and accountLines.
    /// </summary>
    internal sealed class GstDocument
    {
        public string date, number, reference, section, noteType, voucherType, transactionNature;
        public string gstin, tradeName, partyLedgerName, partyGroup, partyState, placeOfSupply, country, gstRegistrationType;
        public decimal taxable, igst, cgst, sgst, cess, invoiceValue;
        public List<GstTaxLine> taxLines;
        public List<GstInventoryLine> inventoryItems;
        public List<GstAccountLine> accountLines;
        public string purchaseLedger, billType, narration;
        public string orderNo, deliveryNoteNo, transport, destination, vehicleNo, lrNo, lrDate;
        public string partyAddress1, partyAddress2, partyAddress3;
        public string shippedName, shippedAddress1, shippedAddress2, shippedAddress3;
    }

    /// <summary>
    /// A split of a document's tax at one rate, with ledger names for that split.
    /// </summary>
    internal sealed class GstTaxLine
    {
        public decimal rate, taxable, igst, cgst, sgst, cess;
        public string primaryLedger, igstLedger, cgstLedger, sgstLedger, cessLedger;
    }

    internal sealed class GstInventoryLine
    {
        public string stockItemName, description, unit, purchaseLedger, godown, batchName;
        public decimal quantity, actualQuantity, rate, discount, amount, gstRate;
    }

    /// <summary>
    /// Carries debit, credit and amount side by side, with an optional list of bill allocations.
    /// </summary>
    internal sealed class GstAccountLine
    {
        public string ledgerName;
        public decimal debit, credit, amount;
        public List<GstBillAllocation> billAllocations;
    }

    internal sealed class GstBillAllocation
    {
        public string name, billType;
        public decimal amount;
    }

    internal sealed class SupplierLedger
    {
        public string name, gstin, group, state, country, gstRegistrationType, description;
        public bool isTdsDeductable;
    }

    /// <summary>
    /// A voucher read back from Tally. LoadExistingGstPostingVouchers returns a list of these for
    /// the posting period, and the net fields sit beside the plain ones.
    /// </summary>
    internal sealed class TallyGstVoucherRow
    {
        public string transactionType, gstin, partyName, invoiceNumber, invoiceDate, masterId;
        public string voucherNumber, reference, referenceDate, date, voucherType;
        public decimal invoiceValue, taxableValue, totalTax, cgst, sgst, igst, cess;
        public decimal netInvoiceValue, netTaxableValue, netTotalTax;
    }

    internal sealed class TallyPurchaseRow
    {
        public string gstin, invoiceNumber, invoiceDate, partyName, masterId;
        public string voucherNumber, reference, referenceDate, date, voucherType;
        public decimal cgst, sgst, igst, cess, totalTax, invoiceValue;
    }

    internal sealed class Gstr2BLedgerInfo
    {
        public string name, parent, gstin, taxType, gstDutyHead;
    }

    internal sealed class Gstr2BVoucherUpdate
    {
        public string voucherNumber, voucherType, oldDate, newDate, newReference;
    }

    internal sealed class Itc01StockMaster
    {
        public string name, unit, goodsType;
        public decimal closingQuantity;
    }

    internal sealed class Itc01LedgerMaster
    {
        public string gstin, registrationType;
    }

    internal sealed class Itc01PurchaseLot
    {
        public string item, unit, goodsType, party, gstin, invoice, date;
        public decimal masterId, quantity, amount, taxable, cgst, sgst, igst, cess;
    }

    internal sealed class Itc01StockRow
    {
        public string gstin, invoice, date, partyName, goodsType, description, uqc;
        public decimal quantity, taxableValue, cgst, sgst, igst, cess;
    }

    internal sealed class FifoLedgerInfo
    {
        public string name, groupName, partyType;
        public decimal openingBalance;
    }

    /// <summary>
    /// Holds a reference to its party's FifoLedgerInfo rather than a copy of its name, so items of
    /// one party can share one info object.
    /// </summary>
    internal sealed class FifoWorkingItem
    {
        public FifoLedgerInfo party;
        public DateTime date;
        public string billNumber, voucherType;
        public decimal remaining, order;
    }

    internal sealed class FifoOutstandingRow
    {
        public string partyName, groupName, partyType, billDate, billNumber, voucherType, balanceType;
        public decimal amount;
        public bool isZero;
    }

    internal sealed class Clause44LedgerInfo
    {
        public string name, parent, gstin, registrationType, gstApplicable, clauseOverride;
        public bool isRevenueGroup, isExpenseGroup;
    }

    internal sealed class Clause44VoucherContext
    {
        public string voucherNumber, date, voucherType, partyName;
        public bool compositionParty, registeredParty, hasParty, taxableVoucher;
    }

    /// <summary>
    /// Clause44Row and Clause44VoucherDetail carry the same seven amount columns, so each voucher
    /// in the vouchers list has the same columns as its row.
    /// </summary>
    internal sealed class Clause44Row
    {
        public string groupName, ledgerName;
        public decimal total, registeredExempt, composition, otherRegistered, totalRegistered, unregistered, excluded;
        public List<Clause44VoucherDetail> vouchers;
    }

    internal sealed class Clause44VoucherDetail
    {
        public string voucherNumber, date, voucherType, partyName, category;
        public decimal total, registeredExempt, composition, otherRegistered, totalRegistered, unregistered, excluded;
    }

    internal sealed class NceSectionTotal
    {
        public string id;
        public decimal amount;
    }

    internal sealed class NceSnapshotTotals
    {
        public decimal assets, equityAndLiabilities, income, expenses, balanceDifference, profitBeforeTax;
    }

    /// <summary>
    /// Each TransactionRow has both a debit and a credit plus an isContra flag, alongside the
    /// request's bank, cash and counter ledger names.
    /// </summary>
    internal sealed class PostRequest
    {
        public string company;
        public int tallyPort;
        public string bankLedger, cashLedger, counterLedger;
        public List<TransactionRow> transactions;
    }

    internal sealed class TransactionRow
    {
        public string date, reference, narration;
        public decimal debit, credit;
        public bool isContra;
    }

    /// <summary>
    /// Both Form 26AS requests carry a single tdsLedger and a tdsLedgers list; the compare request
    /// also carries companies beside company.
    /// </summary>
    internal sealed class Form26AsPostRequest
    {
        public string company;
        public int tallyPort;
        public string tdsLedger;
        public List<string> tdsLedgers;
        public List<Form26AsTransaction> transactions;
    }

    internal sealed class Form26AsTransaction
    {
        public string date, tan, partyName, partyLedger, tdsLedger, section, reference, narration;
        public decimal amount;
    }

    internal sealed class Form26AsCompareRequest
    {
        public string company;
        public List<string> companies;
        public int tallyPort;
        public string tdsLedger;
        public List<string> tdsLedgers;
        public List<Form26AsCompareTransaction> transactions;
    }

    internal sealed class Form26AsCompareTransaction
    {
        public string key, tan, date;
        public decimal amount, depositedAmount;
    }

    /// <summary>
    /// Puts the portal figures and the Tally figures for one key side by side, with matched and
    /// status giving the outcome.
    /// </summary>
    internal sealed class Form26AsComparisonRow
    {
        public string key, tan, status, partyLedger, tallyCompany, tdsLedger, voucherNumber, voucherDate;
        public decimal portalTax, portalDeposited, tallyTdsAmount;
        public bool matched;
    }

    internal sealed class TdsDeductorLedger
    {
        public string name, description;
        public bool hasTdsDeductableFlag, isTdsDeductable;
    }

    /// <summary>
    /// Its date is a DateTime rather than the string used by most rows here.
    /// </summary>
    internal sealed class TdsVoucher
    {
        public string company, voucherNumber;
        public DateTime date;
        public List<TdsVoucherEntry> entries;
    }

    internal sealed class TdsVoucherEntry
    {
        public string ledgerName;
        public decimal amount;
    }

    internal sealed class TdsPartyRef
    {
        public string company, ledgerName;
    }

    /// <summary>
    /// voucherIds are long, matching IntercompanyVoucherRow.id. mappings pair each source voucher
    /// type and nature with a target type and nature.
    /// </summary>
    internal sealed class IntercompanyTransferRequest
    {
        public string sourceCompany, targetCompany, fromDate, toDate;
        public int tallyPort;
        public List<IntercompanyVoucherMapping> mappings;
        public List<IntercompanyInvolvedLedger> ledgerMappings;
        public List<long> voucherIds;
    }

    internal sealed class IntercompanyVoucherMapping
    {
        public string sourceVoucherType, targetVoucherType, sourceNature, targetNature;
    }

    internal sealed class IntercompanyVoucherType
    {
        public string name, parent, nature;
    }

    internal sealed class IntercompanyVoucherRow
    {
        public long id;
        public string date, voucherNumber, reference, narration, partyLedger, sourceVoucherType, targetVoucherType;
        public decimal amount;
        public bool opposite;
    }

    // A ledger that the mapped source vouchers use; the page sends it back with targetLedger filled.
    internal sealed class IntercompanyInvolvedLedger
    {
        public string sourceVoucherType, sourceLedger, targetLedger;
    }
}
