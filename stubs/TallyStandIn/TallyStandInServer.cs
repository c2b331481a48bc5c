// Stand-in for Tally's XML port: the HTTP listener, the request dispatch, collection export and the ODBC SQL request.
// Written from this project's own requests (the TALLYREQUEST builders under src/), not from Tally's code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace TallyStandIn
{
    /// <summary>
    /// Serves HTTP on loopback and handles each request on a thread-pool worker. Handle parses the
    /// XML and, under storeLock, sends it to the ODBC SQL reply, the collection export or the
    /// import. An InvalidDataException becomes a LINEERROR reply with STATUS 0, and any other
    /// exception gives HTTP 500. Export picks stored items of the requested type, limits vouchers
    /// to the SVFROMDATE–SVTODATE period, computes CLOSINGBALANCE on clones of stock items and
    /// applies the FILTER formulas. Import reports created, altered and error counts, and an error
    /// on one object does not stop the objects after it.
    /// </summary>
    public sealed class TallyStandInServer : IDisposable
    {
        private readonly int port;
        private readonly object storeLock = new object();
        private readonly List<StandInCompany> companyList = new List<StandInCompany>();
        private readonly Dictionary<string, StandInCompany> companies = new Dictionary<string, StandInCompany>(StringComparer.OrdinalIgnoreCase);
        private HttpListener listener;

        public TallyStandInServer(int port, params string[] companies)
        {
            if (port < 1 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port), "Invalid port.");
            this.port = port;
            foreach (string name in companies ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(name) || this.companies.ContainsKey(name.Trim())) continue;
                var company = new StandInCompany(name.Trim());
                this.companies.Add(company.name, company);
                companyList.Add(company);
            }
        }

        public void Start()
        {
            if (listener != null) throw new InvalidOperationException("The Tally stand-in is already started.");
            var started = new HttpListener();
            started.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
            started.Start();
            listener = started;
            var thread = new Thread(() => AcceptLoop(started)) { IsBackground = true, Name = "TallyStandIn " + port };
            thread.Start();
        }

        public void Dispose()
        {
            HttpListener current = listener;
            listener = null;
            if (current == null) return;
            try { current.Stop(); current.Close(); }
            catch (ObjectDisposedException) { }
        }

        private void AcceptLoop(HttpListener current)
        {
            while (current.IsListening)
            {
                HttpListenerContext context;
                try { context = current.GetContext(); }
                catch (HttpListenerException) { if (current.IsListening) continue; return; }
                catch (ObjectDisposedException) { return; }
                catch (InvalidOperationException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                string reply;
                int status = 200;
                try { reply = Handle(ReadBody(context.Request)); }
                catch (Exception exception)
                {
                    status = 500;
                    reply = ErrorReply("The Tally stand-in failed: " + exception.Message);
                }
                byte[] bytes = new UTF8Encoding(false).GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception) { /* the client went away */ }
            finally
            {
                try { context.Response.Close(); } catch (Exception) { }
            }
        }

        private static string ReadBody(HttpListenerRequest request)
        {
            var buffer = new MemoryStream();
            request.InputStream.CopyTo(buffer);
            byte[] bytes = buffer.ToArray();
            Encoding encoding = Encoding.UTF8;
            if ((request.ContentType ?? string.Empty).IndexOf("charset", StringComparison.OrdinalIgnoreCase) >= 0) encoding = request.ContentEncoding;
            else if (bytes.Length >= 2 && bytes[1] == 0) encoding = Encoding.Unicode;
            using (var reader = new StreamReader(new MemoryStream(bytes), encoding, true)) return reader.ReadToEnd();
        }

        /// <summary>The reply text for one request.</summary>
        public string Handle(string requestXml)
        {
            var request = new XmlDocument { XmlResolver = null };
            try { request.LoadXml(requestXml ?? string.Empty); }
            catch (XmlException exception) { return ErrorReply("Could not read the request XML: " + exception.Message); }
            try
            {
                lock (storeLock)
                {
                    XmlElement header = First(request, "HEADER");
                    string kind = header == null ? string.Empty : StandInCompany.ChildText(header, "TALLYREQUEST").Trim();
                    string type = header == null ? string.Empty : StandInCompany.ChildText(header, "TYPE").Trim();
                    var sql = request.SelectSingleNode("/ENVELOPE/BODY/EXPORTDATA/REQUESTDESC[normalize-space(REPORTNAME)='ODBC Report']/SQLREQUEST") as XmlElement;
                    if ((Is(kind, "Export Data") || Is(kind, "Export")) && sql != null) return SqlReply(sql.InnerText);
                    if (Is(kind, "Export") && Is(type, "Collection")) return ExportReply(request);
                    if (Is(kind, "Import Data") || Is(kind, "Import")) return ImportReply(request);
                    return "<RESPONSE>Unknown Request</RESPONSE>";
                }
            }
            catch (InvalidDataException exception) { return ErrorReply(exception.Message); }
        }

        private StandInCompany FindCompany(XmlDocument request)
        {
            string name = Text(First(request, "SVCURRENTCOMPANY")).Trim();
            StandInCompany company;
            if (!companies.TryGetValue(name, out company)) throw new InvalidDataException("Could not find company '" + name + "'.");
            return company;
        }

        private string ExportReply(XmlDocument request)
        {
            StandInCompany company = FindCompany(request);
            XmlElement collection = First(request, "COLLECTION");
            if (collection == null) throw new InvalidDataException("The export request has no COLLECTION.");
            string type = StandInCompany.ChildText(collection, "TYPE").Trim();
            string element = type.ToUpperInvariant();
            if (element != "VOUCHER" && !StandInCompany.MasterLabels.ContainsKey(element)) throw new InvalidDataException("Unknown collection type '" + type + "'.");
            var filters = new List<Func<XmlElement, bool>>();
            foreach (XmlElement filter in StandInCompany.Children(collection, "FILTER"))
            {
                foreach (string name in filter.InnerText.Split(','))
                    if (name.Trim().Length > 0) filters.Add(Formula(request, name.Trim(), company));
            }
            string from = StandInCompany.NormalizeDate(Text(First(request, "SVFROMDATE")));
            string to = StandInCompany.NormalizeDate(Text(First(request, "SVTODATE")));
            bool period = element == "VOUCHER" && from.Length == 8 && to.Length == 8;
            Dictionary<string, decimal> movements = element == "STOCKITEM" ? company.StockMovements() : null;
            var reply = new StringBuilder("<ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>1</STATUS></HEADER><BODY><DESC></DESC><DATA><COLLECTION>");
            foreach (XmlElement item in company.items)
            {
                if (!Is(item.Name, element)) continue;
                if (period)
                {
                    string date = StandInCompany.VoucherDate(item);
                    if (string.CompareOrdinal(date, from) < 0 || string.CompareOrdinal(date, to) > 0) continue;
                }
                XmlElement output = item;
                if (movements != null)
                {
                    output = (XmlElement)item.CloneNode(true);
                    StandInCompany.SetChild(output, "CLOSINGBALANCE", company.ClosingBalance(item, movements));
                }
                if (filters.TrueForAll(filter => filter(output))) reply.Append(output.OuterXml);
            }
            return reply.Append("</COLLECTION></DATA></BODY></ENVELOPE>").ToString();
        }

        // The FILTER formulas this project writes; anything else is refused rather than ignored.
        private static Func<XmlElement, bool> Formula(XmlDocument request, string name, StandInCompany company)
        {
            XmlElement system = null;
            foreach (XmlElement candidate in request.GetElementsByTagName("SYSTEM"))
                if (Is(candidate.GetAttribute("TYPE"), "Formula") && Is(candidate.GetAttribute("NAME"), name)) system = candidate;
            if (system == null) throw new InvalidDataException("Formula '" + name + "' is not defined in the request.");
            string text = Regex.Replace(system.InnerText, @"\s+", " ").Trim();
            if (Is(text, "NOT $$IsEmpty:$ClosingBalance AND NOT $$IsNegative:$ClosingBalance"))
                return item => StandInCompany.Number(StandInCompany.ChildText(item, "CLOSINGBALANCE")) > 0m;
            // Tally evaluates any TDL formula, but this stub understands only the closing-balance
            // test above and OR-joined voucher-class and MasterId clauses, and it throws on
            // anything else.
            var clauses = new List<Func<XmlElement, bool>>();
            foreach (string clause in Regex.Split(text, @"\s+OR\s+", RegexOptions.IgnoreCase))
            {
                Match match = Regex.Match(clause, @"^\$\$Is(Purchase|Sales|DebitNote|CreditNote|Payment):\$VoucherTypeName$", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string voucherClass = Regex.Replace(match.Groups[1].Value, "Note$", " Note", RegexOptions.IgnoreCase);
                    clauses.Add(item => Is(company.VoucherClass(StandInCompany.VoucherTypeName(item)), voucherClass));
                    continue;
                }
                if (Regex.IsMatch(clause, @"^\$VoucherTypeName\s*=\s*\$\$VchTypeJournal$", RegexOptions.IgnoreCase))
                {
                    clauses.Add(item => Is(company.VoucherClass(StandInCompany.VoucherTypeName(item)), "Journal"));
                    continue;
                }
                match = Regex.Match(clause, @"^\$MasterId\s*=\s*(\d+)$", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string id = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
                    clauses.Add(item => StandInCompany.ChildText(item, "MASTERID").Trim() == id);
                    continue;
                }
                throw new InvalidDataException("The Tally stand-in does not understand the formula '" + text + "'.");
            }
            return item => clauses.Exists(clause => clause(item));
        }

        private string ImportReply(XmlDocument request)
        {
            string name = Text(First(request, "SVCURRENTCOMPANY")).Trim();
            StandInCompany company;
            companies.TryGetValue(name, out company);
            int created = 0, altered = 0;
            var errors = new List<string>();
            foreach (XmlElement message in request.GetElementsByTagName("TALLYMESSAGE"))
            {
                foreach (XmlNode node in message.ChildNodes)
                {
                    var item = node as XmlElement;
                    if (item == null) continue;
                    try
                    {
                        if (company == null) throw new InvalidDataException("Could not find company '" + name + "'.");
                        if (company.Import(item)) altered++; else created++;
                    }
                    catch (InvalidDataException exception) { errors.Add(exception.Message); }
                }
            }
            var reply = new StringBuilder("<ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>1</STATUS></HEADER><BODY><DATA><IMPORTRESULT>");
            // LASTVCHID and LASTMID are always 0 here, whereas Tally reports the ID of the last
            // object it imported.
            reply.Append("<CREATED>").Append(created).Append("</CREATED><ALTERED>").Append(altered).Append("</ALTERED><DELETED>0</DELETED><LASTVCHID>0</LASTVCHID><LASTMID>0</LASTMID><COMBINED>0</COMBINED><IGNORED>0</IGNORED>");
            reply.Append("<ERRORS>").Append(errors.Count).Append("</ERRORS><CANCELLED>0</CANCELLED><EXCEPTIONS>0</EXCEPTIONS></IMPORTRESULT>");
            foreach (string error in errors) reply.Append("<LINEERROR>").Append(X(error)).Append("</LINEERROR>");
            return reply.Append("</DATA></BODY></ENVELOPE>").ToString();
        }

        // The ODBC Report: the column descriptions, then one ROW per company.
        private string SqlReply(string statement)
        {
            // Tally's ODBC port runs SELECTs over other collections too, such as ledgers; this
            // stub answers only the list of company names and throws on every other statement.
            if (!Regex.IsMatch(statement ?? string.Empty, @"^\s*SELECT\s+\$Name\s+FROM\s+Company\s*;?\s*$", RegexOptions.IgnoreCase))
                throw new InvalidDataException("The Tally stand-in only answers SELECT $Name FROM Company, not: " + (statement ?? string.Empty).Trim());
            var reply = new StringBuilder("<ENVELOPE><RESULTDESC><ROWDESC><COL><NAME>$Name</NAME><TYPE>String</TYPE></COL></ROWDESC></RESULTDESC><RESULTDATA>");
            companyList.ForEach(company => reply.Append("<ROW><COL>").Append(X(company.name)).Append("</COL></ROW>"));
            return reply.Append("</RESULTDATA></ENVELOPE>").ToString();
        }

        private static string ErrorReply(string message)
        {
            return "<ENVELOPE><HEADER><VERSION>1</VERSION><STATUS>0</STATUS></HEADER><BODY><DATA><LINEERROR>" + X(message) + "</LINEERROR></DATA></BODY></ENVELOPE>";
        }

        private static XmlElement First(XmlNode scope, string name) { return scope.SelectSingleNode("//" + name) as XmlElement; }
        private static string Text(XmlNode node) { return node == null ? string.Empty : node.InnerText; }
        private static bool Is(string left, string right) { return string.Equals((left ?? string.Empty).Trim(), right, StringComparison.OrdinalIgnoreCase); }

        internal static string X(string value)
        {
            return (value ?? string.Empty).Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
