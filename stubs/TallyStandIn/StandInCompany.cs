// Stand-in for Tally's XML port: one company's store (Tally's predefined masters plus whatever is imported),
// master and voucher import with the checks Tally makes, and stock closing quantities.
// Written from this project's own requests, not from Tally's code. Callers hold the server's lock.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;

namespace TallyStandIn
{
    /// <summary>
    /// Keeps one company's masters and vouchers as XML elements and answers imports and stock
    /// queries against them. The constructor seeds predefined groups, voucher types, the Cash and
    /// Profit &amp; Loss ledgers and a godown through Seed and Store. Import sends masters through
    /// Create or Alter, with Alter merging incoming children into a clone of the stored element.
    /// Vouchers go to ImportVoucher, or to AlterVoucherByTag when TAGNAME is given. CheckMaster and
    /// CheckVoucher reject references to masters that Find cannot resolve, and Store gives each new
    /// object the next MASTERID while keeping an altered one in its list position. StockMovements
    /// and ClosingBalance add voucher inventory quantities to each item's opening balance.
    /// </summary>
    internal sealed class StandInCompany
    {
        public static readonly Dictionary<string, string> MasterLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "LEDGER", "Ledger" }, { "GROUP", "Group" }, { "STOCKITEM", "Stock item" }, { "STOCKGROUP", "Stock group" },
            { "UNIT", "Unit" }, { "GODOWN", "Godown" }, { "VOUCHERTYPE", "Voucher type" }, { "CURRENCY", "Currency" },
            { "STOCKCATEGORY", "Stock category" }, { "COSTCATEGORY", "Cost category" }, { "COSTCENTRE", "Cost centre" }
        };

        public readonly string name;
        public readonly List<XmlElement> items = new List<XmlElement>(); // masters and vouchers, in MASTERID order
        private readonly Dictionary<string, XmlElement> masters = new Dictionary<string, XmlElement>(StringComparer.OrdinalIgnoreCase);
        private readonly XmlDocument document = new XmlDocument();
        private long lastMasterId;

        public StandInCompany(string name)
        {
            this.name = name;
            string[] primary = { "Branch / Divisions", "Capital Account", "Current Assets", "Current Liabilities", "Direct Expenses", "Direct Incomes", "Fixed Assets", "Indirect Expenses", "Indirect Incomes", "Investments", "Loans (Liability)", "Misc. Expenses (ASSET)", "Purchase Accounts", "Sales Accounts", "Suspense A/c" };
            var revenue = new HashSet<string>(new[] { "Direct Expenses", "Direct Incomes", "Indirect Expenses", "Indirect Incomes", "Purchase Accounts", "Sales Accounts" }, StringComparer.OrdinalIgnoreCase);
            var deemedPositive = new HashSet<string>(new[] { "Current Assets", "Fixed Assets", "Investments", "Misc. Expenses (ASSET)", "Direct Expenses", "Indirect Expenses", "Purchase Accounts" }, StringComparer.OrdinalIgnoreCase);
            foreach (string group in primary) SeedGroup(group, string.Empty, revenue.Contains(group), deemedPositive.Contains(group));
            foreach (string group in new[] { "Bank Accounts", "Cash-in-Hand", "Deposits (Asset)", "Loans & Advances (Asset)", "Stock-in-Hand", "Sundry Debtors" }) SeedGroup(group, "Current Assets", false, true);
            foreach (string group in new[] { "Duties & Taxes", "Provisions", "Sundry Creditors" }) SeedGroup(group, "Current Liabilities", false, false);
            SeedGroup("Reserves & Surplus", "Capital Account", false, false);
            foreach (string group in new[] { "Bank OD A/c", "Secured Loans", "Unsecured Loans" }) SeedGroup(group, "Loans (Liability)", false, false);
            foreach (string type in new[] { "Attendance", "Contra", "Credit Note", "Debit Note", "Delivery Note", "Job Work In Order", "Job Work Out Order", "Journal", "Material In", "Material Out", "Memorandum", "Payment", "Payroll", "Physical Stock", "Purchase", "Purchase Order", "Receipt", "Receipt Note", "Rejections In", "Rejections Out", "Reversing Journal", "Sales", "Sales Order", "Stock Journal" })
                Seed("VOUCHERTYPE", type, "PARENT", type);
            Seed("LEDGER", "Cash", "PARENT", "Cash-in-Hand");
            Seed("LEDGER", "Profit & Loss A/c", "PARENT", "Primary");
            Seed("GODOWN", "Main Location");
        }

        private void SeedGroup(string group, string parent, bool isRevenue, bool isDeemedPositive)
        {
            Seed("GROUP", group, "PARENT", parent, "ISREVENUE", isRevenue ? "Yes" : "No", "ISDEEMEDPOSITIVE", isDeemedPositive ? "Yes" : "No");
        }

        private void Seed(string kind, string masterName, params string[] fields)
        {
            XmlElement master = document.CreateElement(kind);
            master.SetAttribute("NAME", masterName);
            SetChild(master, "NAME", masterName);
            for (int i = 0; i + 1 < fields.Length; i += 2) SetChild(master, fields[i], fields[i + 1]);
            Store(kind, masterName, master, null);
        }

        public XmlElement Find(string kind, string masterName)
        {
            XmlElement master;
            return masters.TryGetValue(kind + "|" + (masterName ?? string.Empty).Trim(), out master) ? master : null;
        }

        private void Store(string kind, string masterName, XmlElement stored, XmlElement existing)
        {
            if (existing != null) items[items.IndexOf(existing)] = stored;
            else
            {
                SetChild(stored, "MASTERID", (++lastMasterId).ToString(CultureInfo.InvariantCulture));
                items.Add(stored);
            }
            if (kind != "VOUCHER") masters[kind + "|" + masterName] = stored;
        }

        /// <summary>Imports one object of a TALLYMESSAGE; true when it altered a stored one, false when it created one.</summary>
        public bool Import(XmlElement incoming)
        {
            string kind = incoming.Name.ToUpperInvariant();
            if (kind == "VOUCHER") return ImportVoucher(incoming);
            string label;
            if (!MasterLabels.TryGetValue(kind, out label)) throw new InvalidDataException("The Tally stand-in cannot import '" + incoming.Name + "' objects.");
            string masterName = MasterName(incoming);
            if (masterName.Length == 0) throw new InvalidDataException(label + " without a name cannot be imported.");
            string action = incoming.GetAttribute("ACTION").Trim();
            XmlElement existing = Find(kind, masterName), stored;
            // Only Create (or no ACTION) and Alter are accepted here, so Delete throws, whereas
            // Tally's XML import also accepts ACTION Delete on masters.
            if (action.Length == 0 || Is(action, "Create"))
            {
                if (existing != null) throw new InvalidDataException(label + " '" + masterName + "' already exists.");
                stored = (XmlElement)document.ImportNode(incoming, true);
                foreach (XmlElement id in Children(stored, "MASTERID")) stored.RemoveChild(id);
            }
            else if (Is(action, "Alter"))
            {
                if (existing == null) throw new InvalidDataException(label + " '" + masterName + "' does not exist.");
                stored = (XmlElement)existing.CloneNode(true);
                Merge(stored, incoming);
            }
            else throw new InvalidDataException("ACTION '" + action + "' on " + label + " '" + masterName + "' is not supported by the Tally stand-in.");
            stored.RemoveAttribute("ACTION");
            CheckMaster(kind, label + " '" + masterName + "'", stored);
            Store(kind, existing != null ? MasterName(existing) : masterName, stored, existing);
            return existing != null;
        }

        private void CheckMaster(string kind, string what, XmlElement master)
        {
            string parent = ChildText(master, "PARENT").Trim();
            bool primary = parent.Length == 0 || Is(parent, "Primary");
            switch (kind)
            {
                case "LEDGER":
                    if (parent.Length == 0) throw new InvalidDataException(what + " has no group (PARENT).");
                    if (!primary) Need(what, "GROUP", parent);
                    break;
                case "GROUP":
                    if (!primary) Need(what, "GROUP", parent);
                    break;
                case "STOCKITEM":
                    string unit = ChildText(master, "BASEUNITS").Trim();
                    if (unit.Length > 0) Need(what, "UNIT", unit);
                    if (!primary) Need(what, "STOCKGROUP", parent);
                    break;
                case "STOCKGROUP":
                case "GODOWN":
                    if (!primary) Need(what, kind, parent);
                    break;
                case "VOUCHERTYPE":
                    if (parent.Length == 0) throw new InvalidDataException(what + " has no parent voucher type (PARENT).");
                    Need(what, "VOUCHERTYPE", parent);
                    break;
            }
        }

        private void Need(string what, string kind, string masterName)
        {
            if (Find(kind, masterName) != null) return;
            string problem = kind == "UNIT" ? "Unit '" + masterName + "' does not exist!" : MasterLabels[kind] + " '" + masterName + "' does not exist.";
            throw new InvalidDataException(what + ": " + problem);
        }

        private bool ImportVoucher(XmlElement incoming)
        {
            string action = incoming.GetAttribute("ACTION").Trim();
            if (Is(action, "Alter") && incoming.GetAttribute("TAGNAME").Trim().Length > 0) return AlterVoucherByTag(incoming);
            // As with masters, a voucher ACTION of Delete is refused here, unlike Tally, which
            // deletes the matching voucher.
            if (action.Length > 0 && !Is(action, "Create") && !Is(action, "Alter"))
                throw new InvalidDataException("ACTION '" + action + "' on " + VoucherLabel(incoming) + " is not supported by the Tally stand-in.");
            var stored = (XmlElement)document.ImportNode(incoming, true);
            stored.RemoveAttribute("ACTION");
            foreach (XmlElement id in Children(stored, "MASTERID")) stored.RemoveChild(id);
            CheckVoucher(stored);
            string guid = VoucherGuid(stored);
            XmlElement existing = guid.Length == 0 ? null : items.Find(item => Is(item.Name, "VOUCHER") && Is(VoucherGuid(item), guid));
            if (existing != null) SetChild(stored, "MASTERID", ChildText(existing, "MASTERID"));
            else if (ChildText(stored, "VOUCHERNUMBER").Trim().Length == 0) // numbered automatically, one series per voucher type
                SetChild(stored, "VOUCHERNUMBER", (items.FindAll(item => Is(item.Name, "VOUCHER") && Is(VoucherTypeName(item), VoucherTypeName(stored))).Count + 1).ToString(CultureInfo.InvariantCulture));
            Store("VOUCHER", null, stored, existing);
            return existing != null;
        }

        // <VOUCHER DATE=".." TAGNAME="Voucher Number" TAGVALUE="N" ACTION="Alter" VCHTYPE="..">: the children named replace the stored ones.
        private bool AlterVoucherByTag(XmlElement incoming)
        {
            string tag = incoming.GetAttribute("TAGNAME").Trim(), number = incoming.GetAttribute("TAGVALUE").Trim();
            string type = incoming.GetAttribute("VCHTYPE").Trim(), date = NormalizeDate(incoming.GetAttribute("DATE"));
            string what = "Voucher " + type + " '" + number + "'";
            if (!Is(tag, "Voucher Number")) throw new InvalidDataException(what + ": TAGNAME '" + tag + "' is not supported by the Tally stand-in.");
            XmlElement existing = items.Find(item => Is(item.Name, "VOUCHER") && Is(ChildText(item, "VOUCHERNUMBER"), number)
                && Is(VoucherTypeName(item), type) && (date.Length == 0 || VoucherDate(item) == date));
            if (existing == null) throw new InvalidDataException(what + " dated " + incoming.GetAttribute("DATE") + " does not exist.");
            var stored = (XmlElement)existing.CloneNode(true);
            Merge(stored, incoming);
            XmlElement newDate = Child(stored, "DATE");
            if (newDate != null) newDate.InnerText = NormalizeDate(newDate.InnerText);
            CheckVoucher(stored);
            Store("VOUCHER", null, stored, existing);
            return true;
        }

        private void CheckVoucher(XmlElement voucher)
        {
            string what = VoucherLabel(voucher), type = VoucherTypeName(voucher);
            if (type.Length == 0) throw new InvalidDataException(what + " has no voucher type.");
            Need(what, "VOUCHERTYPE", type);
            foreach (XmlElement entry in voucher.SelectNodes(".//ALLLEDGERENTRIES.LIST | .//LEDGERENTRIES.LIST | .//ACCOUNTINGALLOCATIONS.LIST"))
                NeedNamed(what, "LEDGER", ChildText(entry, "LEDGERNAME"));
            foreach (XmlElement entry in voucher.SelectNodes(".//ALLINVENTORYENTRIES.LIST | .//INVENTORYENTRIES.LIST"))
                NeedNamed(what, "STOCKITEM", ChildText(entry, "STOCKITEMNAME"));
            foreach (XmlElement entry in voucher.SelectNodes(".//BATCHALLOCATIONS.LIST"))
                NeedNamed(what, "GODOWN", ChildText(entry, "GODOWNNAME"));
            foreach (XmlElement quantity in voucher.SelectNodes(".//BILLEDQTY | .//ACTUALQTY"))
            {
                Match match = Regex.Match(quantity.InnerText.Replace(",", string.Empty), @"^\s*-?\s*\d*\.?\d+\s*(.*)$");
                if (match.Success) NeedNamed(what, "UNIT", match.Groups[1].Value);
            }
            decimal debit = 0m, credit = 0m;
            foreach (XmlElement entry in Children(voucher, "ALLLEDGERENTRIES.LIST", "LEDGERENTRIES.LIST", "ALLINVENTORYENTRIES.LIST", "INVENTORYENTRIES.LIST"))
            {
                decimal amount = Number(ChildText(entry, "AMOUNT"));
                if (amount < 0m) debit -= amount; else credit += amount;
            }
            if (Math.Abs(debit - credit) > 0.01m)
                throw new InvalidDataException(what + ": Voucher totals do not match! Dr: " + debit.ToString("0.00", CultureInfo.InvariantCulture) + " Cr: " + credit.ToString("0.00", CultureInfo.InvariantCulture));
        }

        private void NeedNamed(string what, string kind, string masterName)
        {
            if (!string.IsNullOrWhiteSpace(masterName)) Need(what, kind, masterName.Trim());
        }

        /// <summary>Inward less outward quantity of every stock item over the stored vouchers that post to stock.</summary>
        public Dictionary<string, decimal> StockMovements()
        {
            var movements = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlElement voucher in items)
            {
                if (!Is(voucher.Name, "VOUCHER") || Is(ChildText(voucher, "ISOPTIONAL"), "Yes") || Is(ChildText(voucher, "ISCANCELLED"), "Yes")) continue;
                string voucherClass = VoucherClass(VoucherTypeName(voucher));
                if (Is(voucherClass, "Purchase Order") || Is(voucherClass, "Sales Order") || Is(voucherClass, "Memorandum")) continue;
                foreach (XmlElement entry in Children(voucher, "ALLINVENTORYENTRIES.LIST", "INVENTORYENTRIES.LIST"))
                {
                    string item = ChildText(entry, "STOCKITEMNAME").Trim(), quantityText = ChildText(entry, "ACTUALQTY");
                    if (quantityText.Trim().Length == 0) quantityText = ChildText(entry, "BILLEDQTY");
                    string deemed = ChildText(entry, "ISDEEMEDPOSITIVE").Trim();
                    bool inward = deemed.Length > 0 ? Is(deemed, "Yes") : Number(ChildText(entry, "AMOUNT")) < 0m;
                    decimal quantity = Math.Abs(Number(quantityText)), current;
                    movements.TryGetValue(item, out current);
                    movements[item] = current + (inward ? quantity : -quantity);
                }
            }
            return movements;
        }

        public string ClosingBalance(XmlElement stockItem, Dictionary<string, decimal> movements)
        {
            decimal movement;
            movements.TryGetValue(MasterName(stockItem), out movement);
            decimal closing = Number(ChildText(stockItem, "OPENINGBALANCE")) + movement;
            string unit = ChildText(stockItem, "BASEUNITS").Trim();
            return closing.ToString("0.####", CultureInfo.InvariantCulture) + (unit.Length > 0 ? " " + unit : string.Empty);
        }

        /// <summary>The predefined voucher type (class) a voucher type descends from, following PARENT.</summary>
        public string VoucherClass(string typeName)
        {
            string current = (typeName ?? string.Empty).Trim();
            for (int depth = 0; depth < 32; depth++)
            {
                XmlElement type = Find("VOUCHERTYPE", current);
                if (type == null) return string.Empty;
                string parent = ChildText(type, "PARENT").Trim();
                if (parent.Length == 0 || Is(parent, current)) return MasterName(type);
                current = parent;
            }
            return string.Empty;
        }

        private static void Merge(XmlElement stored, XmlElement incoming)
        {
            var replaced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (XmlNode node in incoming.ChildNodes)
            {
                var child = node as XmlElement;
                if (child == null || Is(child.Name, "MASTERID")) continue;
                if (replaced.Add(child.Name)) foreach (XmlElement old in Children(stored, child.Name)) stored.RemoveChild(old);
                stored.AppendChild(stored.OwnerDocument.ImportNode(child, true));
            }
        }

        public static string MasterName(XmlElement master)
        {
            string value = master.GetAttribute("NAME").Trim();
            if (value.Length == 0) value = ChildText(master, "NAME").Trim();
            XmlElement list = Child(master, "NAME.LIST");
            if (value.Length == 0 && list != null) value = ChildText(list, "NAME").Trim();
            return value;
        }

        public static string VoucherTypeName(XmlElement voucher)
        {
            string value = ChildText(voucher, "VOUCHERTYPENAME").Trim();
            return value.Length > 0 ? value : voucher.GetAttribute("VCHTYPE").Trim();
        }

        public static string VoucherDate(XmlElement voucher)
        {
            string value = ChildText(voucher, "DATE").Trim();
            return NormalizeDate(value.Length > 0 ? value : voucher.GetAttribute("DATE"));
        }

        private static string VoucherGuid(XmlElement voucher)
        {
            string value = ChildText(voucher, "GUID").Trim();
            if (value.Length == 0) value = ChildText(voucher, "REMOTEID").Trim();
            return value.Length > 0 ? value : voucher.GetAttribute("REMOTEID").Trim();
        }

        private static string VoucherLabel(XmlElement voucher)
        {
            string number = ChildText(voucher, "VOUCHERNUMBER").Trim();
            if (number.Length == 0) number = ChildText(voucher, "REFERENCE").Trim();
            return "Voucher " + VoucherTypeName(voucher) + " '" + number + "'";
        }

        /// <summary>yyyyMMdd for the date forms the project writes; other text is returned trimmed.</summary>
        public static string NormalizeDate(string value)
        {
            string text = (value ?? string.Empty).Trim();
            DateTime date;
            return DateTime.TryParseExact(text, new[] { "yyyyMMdd", "yyyy-MM-dd", "dd-MM-yyyy", "dd/MM/yyyy", "d-MMM-yyyy", "d-MMM-yy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                ? date.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : text;
        }

        /// <summary>The leading number of an amount or quantity text such as "-1,234.50" or "5 Nos"; 0 when there is none.</summary>
        public static decimal Number(string text)
        {
            Match match = Regex.Match((text ?? string.Empty).Replace(",", string.Empty), @"^\s*(-?)\s*(\d*\.?\d+)");
            if (!match.Success) return 0m;
            decimal value = decimal.Parse(match.Groups[2].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
            return match.Groups[1].Value == "-" ? -value : value;
        }

        public static List<XmlElement> Children(XmlNode parent, params string[] names)
        {
            var result = new List<XmlElement>();
            foreach (XmlNode node in parent.ChildNodes)
            {
                var element = node as XmlElement;
                if (element != null && Array.Exists(names, n => Is(element.Name, n))) result.Add(element);
            }
            return result;
        }

        public static XmlElement Child(XmlNode parent, string childName)
        {
            List<XmlElement> found = Children(parent, childName);
            return found.Count > 0 ? found[0] : null;
        }

        public static string ChildText(XmlNode parent, string childName)
        {
            XmlElement child = Child(parent, childName);
            return child == null ? string.Empty : child.InnerText;
        }

        public static void SetChild(XmlElement parent, string childName, string value)
        {
            foreach (XmlElement old in Children(parent, childName)) parent.RemoveChild(old);
            XmlElement child = parent.OwnerDocument.CreateElement(childName);
            child.InnerText = value ?? string.Empty;
            parent.AppendChild(child);
        }

        private static bool Is(string left, string right) { return string.Equals((left ?? string.Empty).Trim(), right, StringComparison.OrdinalIgnoreCase); }
    }
}
