using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace OfflineTallyConnector
{
    // The local HTTP server that the web page calls: JSON in and out, each route joining the
    // TallyXml request builders and parsers through Tally's XML port.
    internal sealed partial class LocalServer
    {
        /// <summary>
        /// Port this server listens on, separate from the Tally port carried in each request.
        /// </summary>
        private readonly int port;
        private HttpListener listener;

        public LocalServer(int port)
        {
            this.port = port;
        }

        /// <summary>
        /// Binds only the loopback address, so only callers on this machine reach it. Saved GST
        /// jobs resume once the listener is running.
        /// </summary>
        public void Start()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            ResumeGstPostingJobs();
        }

        /// <summary>
        /// Closing the listener makes GetContext throw, which ends the Listen loop.
        /// </summary>
        public void Stop()
        {
            if (listener != null) listener.Close();
        }

        /// <summary>
        /// The loop exits on the first GetContext failure, including the one caused by Stop.
        /// </summary>
        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                // Each request runs on the thread pool, so a long Tally call does not block
                // accepting new requests.
                ThreadPool.QueueUserWorkItem(delegate { Answer(context); });
            }
        }

        /// <summary>
        /// A new serializer is created per call, with the length limit raised so large voucher
        /// lists serialize; the default limit is far smaller.
        /// </summary>
        static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        static void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            // CORS headers are added before any branch, so preflights, errors and results can all
            // be read by a page from another origin.
            response.AppendHeader("Access-Control-Allow-Origin", "*");
            response.AppendHeader("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.AppendHeader("Access-Control-Allow-Headers", "Content-Type");
            string json;
            try
            {
                // A preflight is answered with 204 and no body.
                if (context.Request.HttpMethod == "OPTIONS")
                {
                    response.StatusCode = 204;
                    response.Close();
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                // A trailing slash is trimmed from the path; the query's id serves the job routes,
                // and an empty body becomes "{}" so deserializers always get an object.
                json = Route(context.Request.Url.AbsolutePath.TrimEnd('/'), context.Request.QueryString["id"], string.IsNullOrWhiteSpace(body) ? "{}" : body);
                if (json == null)
                {
                    response.StatusCode = 404;
                    json = Json().Serialize(new { error = "Unknown path." });
                }
            }
            catch (InvalidDataException ex)
            {
                // Validation messages reach the caller unchanged with a 400.
                response.StatusCode = 400;
                json = Json().Serialize(new { error = ex.Message });
            }
            catch (Exception ex)
            {
                // Other failures return a 500 with the innermost exception message.
                response.StatusCode = 500;
                json = Json().Serialize(new { error = CleanError(ex) });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        /// <summary>
        /// Returns the JSON text, or null for an unknown path. Routes in the first switch return
        /// directly; all others share a ConnectorRequest body.
        /// </summary>
        static string Route(string path, string id, string body)
        {
            JavaScriptSerializer json = Json();
            switch (path)
            {
                case "/gst/post":
                {
                    GstPostingJob job = CreateGstPostingJob(json.Deserialize<GstPostRequest>(body));
                    // Serialized under the job lock, because the worker thread updates the same
                    // job object under that lock.
                    lock (GstPostingJobLock) return json.Serialize(job);
                }
                case "/gst/job":
                    lock (GstPostingJobLock)
                    {
                        GstPostingJob job;
                        // A missing or unknown id answers 400, not 404.
                        if (id == null || !GstPostingJobs.TryGetValue(id, out job)) throw new InvalidDataException("GST posting job was not found.");
                        return json.Serialize(job);
                    }
                case "/busy/post":
                {
                    BusyPostingJob job = StartBusyPosting(json.Deserialize<BusyPostRequest>(body));
                    lock (BusyPostingJobLock) return json.Serialize(job);
                }
                case "/busy/job":
                {
                    BusyPostingJob job = GetBusyPostingJob(id);
                    lock (BusyPostingJobLock) return json.Serialize(job);
                }
                case "/busy/unit":
                {
                    ConnectorRequest input = json.Deserialize<ConnectorRequest>(body);
                    BusyPostingJob job = AnswerBusyUnit(input.id, input.unit, input.replacement);
                    lock (BusyPostingJobLock) return json.Serialize(job);
                }
                case "/26as/post":
                {
                    Form26AsPostRequest input = json.Deserialize<Form26AsPostRequest>(body);
                    Validate26AsPostRequest(input);
                    int tallyPort = ValidateTallyPort(input.tallyPort);
                    // Ledger resolution runs before the import is built, since it sets each row's
                    // partyLedger and may create ledgers in Tally.
                    Resolve26AsPartyLedgers(input, tallyPort);
                    return json.Serialize(Import(TallyXml.Build26AsImport(input), tallyPort));
                }
                case "/26as/compare":
                {
                    Form26AsCompareRequest input = json.Deserialize<Form26AsCompareRequest>(body);
                    Validate26AsCompareRequest(input);
                    return json.Serialize(Compare26AsWithTally(input, ValidateTallyPort(input.tallyPort)));
                }
                case "/bank/post":
                {
                    PostRequest input = json.Deserialize<PostRequest>(body);
                    RequireCompany(input.company);
                    return json.Serialize(Import(TallyXml.BuildVoucherImport(input), ValidateTallyPort(input.tallyPort)));
                }
                case "/intercompany/vouchers":
                case "/intercompany/transfer":
                {
                    IntercompanyTransferRequest input = json.Deserialize<IntercompanyTransferRequest>(body);
                    RequireCompany(input.sourceCompany);
                    int tallyPort = ValidateTallyPort(input.tallyPort);
                    // Both paths share one body: the vouchers path only lists candidates, while
                    // the transfer path also requires a target company and imports.
                    if (path == "/intercompany/vouchers")
                    {
                        string rows = TallyClient.Send(TallyXml.IntercompanyVoucherCollectionRequest(input.sourceCompany, input.fromDate, input.toDate, null, false), tallyPort, 120000);
                        return json.Serialize(new { vouchers = TallyXml.ParseIntercompanyVoucherRows(rows, input.mappings), ledgers = TallyXml.ParseIntercompanyInvolvedLedgers(rows, input.mappings) });
                    }
                    RequireCompany(input.targetCompany);
                    // The transfer re-reads only the chosen voucherIds, with the final flag set
                    // and a 300000 ms timeout.
                    string vouchers = TallyClient.Send(TallyXml.IntercompanyVoucherCollectionRequest(input.sourceCompany, input.fromDate, input.toDate, input.voucherIds, true), tallyPort, 300000);
                    return json.Serialize(Import(TallyXml.BuildIntercompanyTransferImport(input, vouchers), tallyPort));
                }
            }
            // The body is deserialized once for the remaining routes. The tally delegate validates
            // the port on each call and uses a 120000 ms timeout.
            ConnectorRequest request = json.Deserialize<ConnectorRequest>(body);
            Func<string, string> tally = delegate (string xml) { return TallyClient.Send(xml, ValidateTallyPort(request.tallyPort), 120000); };
            string company = request.company;
            switch (path)
            {
                case "/gst/vouchers":
                    RequireCompany(company);
                    return json.Serialize(TallyXml.ParseEmbeddedGstVouchers(tally(TallyXml.Gstr2BLedgerCollectionRequest(company)), tally(TallyXml.GstVoucherCollectionRequest(company, request.fromDate, request.toDate))));
                case "/gstr2b/purchases":
                    RequireCompany(company);
                    return json.Serialize(TallyXml.ParseEmbeddedGstr2BPurchases(tally(TallyXml.Gstr2BLedgerCollectionRequest(company)), tally(TallyXml.Gstr2BPurchaseCollectionRequest(company, request.fromDate, request.toDate))));
                case "/gstr2b/update":
                {
                    RequireCompany(company);
                    var results = new List<ImportResult>();
                    // Updates are sent one at a time and the results returned in order; a missing
                    // list yields an empty array, and an exception stops the rest with a 500.
                    foreach (Gstr2BVoucherUpdate update in request.updates ?? new List<Gstr2BVoucherUpdate>())
                        results.Add(TallyXml.ParseImportResult(tally(TallyXml.BuildGstr2BVoucherUpdate(company, update))));
                    return json.Serialize(results);
                }
                case "/itc01":
                    RequireCompany(company);
                    return json.Serialize(TallyXml.BuildItc01StockRows(tally(TallyXml.Itc01StockCollectionRequest(company)), tally(TallyXml.Itc01LedgerCollectionRequest(company)), tally(TallyXml.Itc01PurchaseCollectionRequest(company, request.fromDate, request.toDate))));
                case "/clause44":
                    RequireCompany(company);
                    return json.Serialize(TallyXml.BuildClause44Rows(tally(TallyXml.Clause44LedgerCollectionRequest(company)), tally(TallyXml.Clause44GroupCollectionRequest(company)), tally(TallyXml.Clause44VoucherCollectionRequest(company, request.fromDate, request.toDate))));
                case "/fifo":
                    RequireCompany(company);
                    return json.Serialize(TallyXml.BuildFifoOutstandingRows(tally(TallyXml.FifoLedgerCollectionRequest(company, request.fromDate, request.toDate)), tally(TallyXml.FifoGroupCollectionRequest(company)),
                        tally(TallyXml.FifoVoucherCollectionRequest(company, request.fromDate, request.toDate)), request.fromDate, request.partyType, request.voucherTypes));
                case "/masters":
                {
                    RequireCompany(company);
                    string type = (request.type ?? string.Empty).Trim();
                    // The type selects the list request, and any unrecognised type falls through
                    // to the last request builder.
                    string xml = type == "Ledger" ? TallyXml.AutoLedgerListRequest(company)
                        : type == "StockItem" ? TallyXml.AutoStockListRequest(company)
                        : type == "StockGroup" ? TallyXml.IntercompanyStockGroupRequest(company)
                        : type == "Unit" ? TallyXml.IntercompanyUnitRequest(company)
                        : TallyXml.BusyMasterListRequest(company, type, "GalneBexMasterList");
                    return json.Serialize(TallyXml.ParseNames(tally(xml), type));
                }
                case "/26as/ledger-tan":
                    RequireCompany(company);
                    // Goes through Import, so it uses the 300000 ms timeout rather than the
                    // delegate's.
                    return json.Serialize(Import(TallyXml.BuildLedgerTanUpdate(company, request.ledgerName, request.tan), ValidateTallyPort(request.tallyPort)));
                case "/intercompany/voucher-types":
                    RequireCompany(company);
                    return json.Serialize(TallyXml.ParseIntercompanyVoucherTypes(tally(TallyXml.IntercompanyVoucherTypeRequest(company, null))));
            }
            return null;
        }

        /// <summary>
        /// Every import allows up to 300000 ms for Tally to answer.
        /// </summary>
        static ImportResult Import(string xml, int tallyPort)
        {
            return TallyXml.ParseImportResult(TallyClient.Send(xml, tallyPort, 300000));
        }

        static void RequireCompany(string company)
        {
            if (string.IsNullOrWhiteSpace(company)) throw new InvalidDataException("Select a Tally company.");
        }

        /// <summary>
        /// 0, which is also what an omitted JSON field deserializes to, selects 9000; anything
        /// outside 1 to 65535 becomes a 400.
        /// </summary>
        internal static int ValidateTallyPort(int port)
        {
            if (port == 0) return 9000;
            if (port < 1 || port > 65535) throw new InvalidDataException("Invalid Tally port.");
            return port;
        }

        /// <summary>
        /// Walks to the innermost exception and collapses whitespace runs, so "Timed out\r\n
        /// waiting" becomes "Timed out waiting".
        /// </summary>
        internal static string CleanError(Exception exception)
        {
            while (exception.InnerException != null) exception = exception.InnerException;
            return Regex.Replace(exception.Message ?? string.Empty, @"\s+", " ").Trim();
        }
    }

    // The body of the routes that only name a company and a period or a master.
    internal sealed class ConnectorRequest
    {
        /// <summary>
        /// 0 selects the default port 9000 through ValidateTallyPort.
        /// </summary>
        public int tallyPort;
        public string company, fromDate, toDate, type, partyType, ledgerName, tan, id, unit, replacement;
        public List<string> voucherTypes;
        public List<Gstr2BVoucherUpdate> updates;
    }
}
