/*
 * Shared helpers for building and reading Tally XML. They include lookup tables for GST state
 * codes and statement section ids, escaping, date parsing, deterministic GUIDs, contra detection,
 * bank allocation fragments, name lists and import-result parsing. BuildIntercompanyTransferImport
 * ties several of them together: it loads exported vouchers, keeps the mapped ones, renames their
 * ledgers and wraps them in one import envelope. Intercompany ledger names are compared
 * case-insensitively, and only after NormalizeIntercompanyMasterName.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace OfflineTallyConnector
{
    internal static partial class TallyXml
    {
        /// <summary>
        /// Keyed by two-character code. A code that is not listed finds no entry.
        /// </summary>
        private static readonly Dictionary<string, string> GstStates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "01", "Jammu & Kashmir" }, { "02", "Himachal Pradesh" }, { "03", "Punjab" }, { "04", "Chandigarh" },
            { "05", "Uttarakhand" }, { "06", "Haryana" }, { "07", "Delhi" }, { "08", "Rajasthan" },
            { "09", "Uttar Pradesh" }, { "10", "Bihar" }, { "11", "Sikkim" }, { "12", "Arunachal Pradesh" },
            { "13", "Nagaland" }, { "14", "Manipur" }, { "15", "Mizoram" }, { "16", "Tripura" },
            { "17", "Meghalaya" }, { "18", "Assam" }, { "19", "West Bengal" }, { "20", "Jharkhand" },
            { "21", "Odisha" }, { "22", "Chhattisgarh" }, { "23", "Madhya Pradesh" }, { "24", "Gujarat" },
            { "25", "Daman & Diu" }, { "26", "Dadra & Nagar Haveli and Daman & Diu" }, { "27", "Maharashtra" },
            { "28", "Andhra Pradesh (Before Division)" }, { "29", "Karnataka" }, { "30", "Goa" }, { "31", "Lakshadweep" },
            { "32", "Kerala" }, { "33", "Tamil Nadu" }, { "34", "Puducherry" }, { "35", "Andaman & Nicobar Islands" },
            { "36", "Telangana" }, { "37", "Andhra Pradesh" }, { "38", "Ladakh" }, { "97", "Other Territory" }
        };

        /// <summary>
        /// Section ids are sorted into asset, income and expense sets. The helpers below treat null
        /// as empty, so null falls in none of the sets, and an id missing from all three is none of
        /// asset, income or expense.
        /// </summary>
        private static readonly HashSet<string> NceAssetSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "property-plant-equipment", "intangible-assets", "capital-work-in-progress", "non-current-investments",
            "long-term-loans-advances", "other-non-current-assets", "current-investments", "inventories",
            "trade-receivables", "cash-and-bank", "short-term-loans-advances", "other-current-assets"
        };

        private static readonly HashSet<string> NceIncomeSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "revenue-from-operations", "other-income"
        };

        private static readonly HashSet<string> NceExpenseSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "cost-of-materials-consumed", "purchases-of-stock-in-trade", "changes-in-inventories", "employee-benefits",
            "finance-costs", "depreciation-amortisation", "other-expenses", "current-tax", "deferred-tax-charge",
            "discontinued-operations"
        };

        private static bool NceIsAsset(string id) { return NceAssetSections.Contains(id ?? string.Empty); }
        private static bool NceIsIncome(string id) { return NceIncomeSections.Contains(id ?? string.Empty); }
        private static bool NceIsExpense(string id) { return NceExpenseSections.Contains(id ?? string.Empty); }

        public static string X(string value)
        {
            // Escapes &, <, >, the double quote and the apostrophe. Null becomes an empty string
            // rather than throwing.
            return value == null ? string.Empty : System.Security.SecurityElement.Escape(value);
        }

        public static bool TryParseDate(string value, out DateTime date)
        {
            // Only these exact formats are accepted, in the invariant culture. '2025-04-10' and
            // '10-Apr-25' both parse, but '2025/04/10' or a value with a time returns false.
            string[] formats = { "yyyyMMdd", "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy", "dd-MMM-yyyy", "d-MMM-yy" };
            return DateTime.TryParseExact((value ?? string.Empty).Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        public static string StableGuid(string text)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToString();
        }

        // Cash deposited into or withdrawn from the bank is a contra entry against cash.
        private static bool IsContraNarration(string narration)
        {
            // Every run of non-letters, digits included, becomes one space, so 'Cash-Dep.123'
            // turns into 'CASH DEP '.
            string text = Regex.Replace(narration ?? string.Empty, "[^A-Za-z]+", " ").ToUpperInvariant();
            // Matches whole words only. 'Transfer to self' and 'ATM WDL' count, while 'CASHBACK'
            // does not.
            return Regex.IsMatch(text, @"\b(CASH (DEP|DEPOSIT|DEPOSITED|WDL|WITHDRAWAL|WITHDRAWN)|ATM (WDL|WITHDRAWAL|CASH)|BY CASH|TO CASH|SELF)\b");
        }

        private static string BankAllocation(string tallyDate, decimal amount, string ledger, string reference)
        {
            // The reference fills both NAME and INSTRUMENTNUMBER, and the ledger fills both
            // PAYMENTFAVOURING and BANKPARTYNAME. The date goes in as given, and an amount of
            // 1234.5 is written as 1234.50.
            return "<BANKALLOCATIONS.LIST><DATE>" + tallyDate + "</DATE><INSTRUMENTDATE>" + tallyDate + "</INSTRUMENTDATE><NAME>" + X(reference)
                + "</NAME><TRANSACTIONTYPE>Others</TRANSACTIONTYPE><PAYMENTFAVOURING>" + X(ledger) + "</PAYMENTFAVOURING><INSTRUMENTNUMBER>" + X(reference)
                + "</INSTRUMENTNUMBER><PAYMENTMODE>Transacted</PAYMENTMODE><BANKPARTYNAME>" + X(ledger) + "</BANKPARTYNAME><AMOUNT>"
                + amount.ToString("0.00", CultureInfo.InvariantCulture) + "</AMOUNT></BANKALLOCATIONS.LIST>";
        }

        public static List<string> ParseNames(string xml, string type)
        {
            var names = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Blank input returns an empty list without any parsing.
            if (string.IsNullOrWhiteSpace(xml)) return names;
            XmlDocument doc = LoadTallyDocument(xml);
            foreach (XmlNode node in doc.SelectNodes("//*[local-name()='" + NormalizeXmlFieldName(type) + "']"))
            {
                // A NAME attribute wins over a NAME child element.
                string name = node.Attributes != null && node.Attributes["NAME"] != null ? node.Attributes["NAME"].Value : FlexibleChildValue(node, "NAME");
                name = (name ?? string.Empty).Trim();
                // The first spelling of a name is kept and later ones that differ only in case are
                // dropped, so 'Cash' followed by 'CASH' yields just 'Cash'.
                if (name.Length > 0 && seen.Add(name)) names.Add(name);
            }
            return names;
        }

        public static string NormalizeIntercompanyMasterName(string value)
        {
            // Removes U+0004 characters, collapses each whitespace run to one space and trims, so
            // ' Sundry   Debtors ' becomes 'Sundry Debtors'.
            return Regex.Replace((value ?? string.Empty).Replace("\u0004", string.Empty), @"\s+", " ").Trim();
        }

        public static ImportResult ParseImportResult(string response)
        {
            var result = new ImportResult { Message = string.Empty };
            var lineErrors = new List<string>();
            bool recognised = false;
            try
            {
                XmlDocument doc = LoadTallyDocument(response);
                // Every element in the answer is visited and the counts are summed, so several
                // CREATED elements add up. A count that is not an integer counts as zero but still
                // marks the answer as recognised.
                foreach (XmlNode node in doc.SelectNodes("//*"))
                {
                    string name = node.LocalName.ToUpperInvariant();
                    int count;
                    int.TryParse(node.InnerText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out count);
                    if (name == "CREATED") { result.Created += count; recognised = true; }
                    else if (name == "ALTERED") { result.Altered += count; recognised = true; }
                    else if (name == "ERRORS") { result.Errors += count; recognised = true; }
                    else if (name == "LINEERROR" && node.InnerText.Trim().Length > 0) lineErrors.Add(node.InnerText.Trim());
                }
            }
            catch (XmlException) { }
            // Messages are chosen in this order: Tally's line errors first, then the
            // whitespace-collapsed raw answer when it was not XML or held no count element, then
            // the number of rejected records.
            if (lineErrors.Count > 0) result.Message = string.Join(" ", lineErrors.ToArray());
            else if (!recognised) result.Message = Regex.Replace(response ?? string.Empty, @"\s+", " ").Trim();
            else if (result.Errors > 0) result.Message = "Tally rejected " + result.Errors + " record(s).";
            // Success needs at least one created or altered record and no errors. CREATED 2 with
            // ERRORS 0 succeeds, while all zeros fails and gets the fallback message below.
            result.Success = recognised && result.Errors == 0 && lineErrors.Count == 0 && result.Created + result.Altered > 0;
            if (result.Success) result.Message = "Tally created " + result.Created + " and altered " + result.Altered + " record(s).";
            else if (result.Message.Length == 0) result.Message = "Tally did not create or alter any record.";
            return result;
        }

        // The mapped source vouchers, each prepared for the target company and its ledgers renamed by
        // the request's ledger mappings, in one import envelope for the target company.
        public static string BuildIntercompanyTransferImport(IntercompanyTransferRequest input, string vouchersXml)
        {
            // Keys are the trimmed source voucher types. A later mapping for the same type
            // replaces an earlier one, and mappings missing either type are ignored.
            var byType = new Dictionary<string, IntercompanyVoucherMapping>(StringComparer.OrdinalIgnoreCase);
            foreach (IntercompanyVoucherMapping mapping in input.mappings ?? new List<IntercompanyVoucherMapping>())
                if (mapping != null && !string.IsNullOrWhiteSpace(mapping.sourceVoucherType) && !string.IsNullOrWhiteSpace(mapping.targetVoucherType))
                    byType[mapping.sourceVoucherType.Trim()] = mapping;
            var messages = new StringBuilder();
            XmlDocument doc = LoadTallyDocument(vouchersXml);
            foreach (XmlNode voucher in doc.SelectNodes("//*[local-name()='VOUCHER']"))
            {
                string sourceType = IntercompanyVoucherTypeName(voucher);
                IntercompanyVoucherMapping mapping;
                long masterId;
                // Skips vouchers whose type is unmapped, vouchers marked cancelled or optional,
                // and, on the next line, vouchers without an integer MASTERID. That MASTERID is
                // what PrepareIntercompanyVoucher receives.
                if (!byType.TryGetValue(sourceType, out mapping) || IsYes(FlexibleChildValue(voucher, "ISCANCELLED")) || IsYes(FlexibleChildValue(voucher, "ISOPTIONAL"))) continue;
                if (!long.TryParse(FlexibleChildValue(voucher, "MASTERID").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out masterId)) continue;
                PrepareIntercompanyVoucher(voucher, input, mapping, masterId);
                foreach (XmlNode field in voucher.SelectNodes(".//*"))
                {
                    string fieldName = NormalizeXmlFieldName(field.LocalName);
                    // Only these four party and ledger name fields are renamed.
                    if (fieldName != "LEDGERNAME" && fieldName != "PARTYLEDGERNAME" && fieldName != "PARTYNAME" && fieldName != "BASICBASEPARTYNAME") continue;
                    string ledger = NormalizeIntercompanyMasterName(field.InnerText);
                    // The first ledger mapping for this voucher type whose normalised source
                    // ledger matches is used. Mappings without a target ledger are passed over,
                    // and a name with no match is left unchanged.
                    IntercompanyInvolvedLedger target = (input.ledgerMappings ?? new List<IntercompanyInvolvedLedger>()).Find(delegate (IntercompanyInvolvedLedger item)
                    {
                        return item != null && string.Equals((item.sourceVoucherType ?? string.Empty).Trim(), sourceType, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(NormalizeIntercompanyMasterName(item.sourceLedger), ledger, StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(item.targetLedger);
                    });
                    if (target != null) field.InnerText = target.targetLedger.Trim();
                }
                // Each voucher goes in its own TALLYMESSAGE, which declares the UDF namespace
                // prefix.
                messages.Append("<TALLYMESSAGE xmlns:UDF=\"TallyUDF\">").Append(voucher.OuterXml).Append("</TALLYMESSAGE>");
            }
            // Finding nothing to map is an error rather than an empty import. This includes a
            // request with no mappings at all.
            if (messages.Length == 0) throw new InvalidDataException("No mapped vouchers were found in the selected period.");
            var company = new StringBuilder();
            AppendIntercompanyValue(company, "SVCURRENTCOMPANY", input.targetCompany);
            return "<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>Vouchers</REPORTNAME><STATICVARIABLES>"
                + company + "</STATICVARIABLES></REQUESTDESC><REQUESTDATA>" + messages + "</REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>";
        }
    }
}
