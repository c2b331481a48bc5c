using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using OfflineTallyConnector;
using OfflineTallyConnector.Properties;
using TallyStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OfflineTallyConnector.Tests
{
    // LocalServer on a free port against the in-process Tally stand-in, with a fresh data folder.
    internal sealed class Harness : IDisposable
    {
        public readonly int TallyPort = FreePort(), ServerPort = FreePort();
        /// <summary>
        /// A GUID in "N" form (32 hex digits, no dashes) gives each harness a folder name that no
        /// other run uses.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "otc-tests-" + Guid.NewGuid().ToString("N"));
        public TallyStandInServer Tally;
        /// <summary>
        /// Overwritten by every Call, including each poll made inside WaitFor.
        /// </summary>
        public int LastStatus;
        readonly LocalServer server;

        public Harness(params string[] companies)
        {
            if (companies.Length > 0) StartTally(companies);
            // Assigned before the server is constructed and started, so the setting already holds
            // this harness's folder when the server comes up.
            Settings.Default.DataFolder = DataFolder;
            server = new LocalServer(ServerPort);
            server.Start();
        }

        public void StartTally(params string[] companies)
        {
            Tally = new TallyStandInServer(TallyPort, companies);
            Tally.Start();
        }

        public static int FreePort()
        {
            // Port 0 makes the OS pick an unused loopback port. The listener is stopped straight
            // after reading it, so the port is only known to have been free at that moment.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Imports Tally XML messages into a company of the stand-in and checks that all were accepted.
        public void Import(string company, string messages)
        {
            string reply = TallyClient.Send("<ENVELOPE><HEADER><TALLYREQUEST>Import Data</TALLYREQUEST></HEADER><BODY><IMPORTDATA><REQUESTDESC><REPORTNAME>All Masters</REPORTNAME><STATICVARIABLES><SVCURRENTCOMPANY>"
                + company + "</SVCURRENTCOMPANY></STATICVARIABLES></REQUESTDESC><REQUESTDATA><TALLYMESSAGE>" + messages + "</TALLYMESSAGE></REQUESTDATA></IMPORTDATA></BODY></ENVELOPE>", TallyPort, 30000);
            Assert.True(reply.Contains("<ERRORS>0</ERRORS>"), reply);
        }

        public string Export(string company, string type)
        {
            return TallyClient.Send("<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export</TALLYREQUEST><TYPE>Collection</TYPE><ID>Check</ID></HEADER><BODY><DESC><STATICVARIABLES><SVCURRENTCOMPANY>"
                + company + "</SVCURRENTCOMPANY></STATICVARIABLES><TDL><TDLMESSAGE><COLLECTION NAME=\"Check\"><TYPE>" + type + "</TYPE></COLLECTION></TDLMESSAGE></TDL></DESC></BODY></ENVELOPE>", TallyPort, 30000);
        }

        /// <summary>
        /// The extra text goes inside LEDGER after PARENT, which is how tests add a GSTIN, a
        /// registration type or GST applicability. Names are inserted as given, so an &amp; must be
        /// passed already escaped as &amp;amp;.
        /// </summary>
        public static string Ledger(string name, string parent, string extra = "")
        {
            return "<LEDGER NAME=\"" + name + "\" ACTION=\"Create\"><NAME>" + name + "</NAME><PARENT>" + parent + "</PARENT>" + extra + "</LEDGER>";
        }

        // A voucher whose ledger entries are given as name/amount pairs (Tally's sign: debit negative).
        public static string Voucher(string type, string date, string number, params object[] entries)
        {
            // The first name in entries also becomes PARTYLEDGERNAME, so callers list the party's
            // entry first.
            var xml = new StringBuilder("<VOUCHER VCHTYPE=\"" + type + "\" ACTION=\"Create\"><DATE>" + date + "</DATE><VOUCHERTYPENAME>" + type + "</VOUCHERTYPENAME><VOUCHERNUMBER>" + number
                + "</VOUCHERNUMBER><REFERENCE>" + number + "</REFERENCE><PARTYLEDGERNAME>" + entries[0] + "</PARTYLEDGERNAME>");
            // Entries are read in name/amount pairs, so their count must be even. For ("Target Co
            // Ltd", -1000, "Sales Local", 1000) this writes Target Co Ltd with ISDEEMEDPOSITIVE
            // Yes and AMOUNT -1000, then Sales Local with No and 1000. Invariant culture keeps the
            // decimal point a dot on any locale.
            for (int i = 0; i < entries.Length; i += 2)
                xml.Append("<ALLLEDGERENTRIES.LIST><LEDGERNAME>" + entries[i] + "</LEDGERNAME><ISDEEMEDPOSITIVE>" + (Convert.ToDecimal(entries[i + 1]) < 0 ? "Yes" : "No")
                    + "</ISDEEMEDPOSITIVE><AMOUNT>" + Convert.ToDecimal(entries[i + 1]).ToString(System.Globalization.CultureInfo.InvariantCulture) + "</AMOUNT></ALLLEDGERENTRIES.LIST>");
            return xml.Append("</VOUCHER>").ToString();
        }

        // POSTs the body as JSON (GET when it is null) and returns the parsed JSON reply.
        public dynamic Call(string path, object body = null)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + ServerPort + path);
            // With no proxy the request goes straight to the loopback server.
            request.Proxy = null;
            request.Method = body == null ? "GET" : "POST";
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            // HttpWebRequest throws for 4xx and 5xx replies. Taking the response from the
            // exception keeps the status and error body, which the tests assert on.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) when (ex.Response != null) { response = (HttpWebResponse)ex.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                LastStatus = (int)response.StatusCode;
                // JavaScriptSerializer turns JSON objects into dictionaries and arrays into object
                // arrays, which is why tests index rows by string and cast them to dynamic[]. The
                // raised length limit lets large reports parse.
                return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(reader.ReadToEnd());
            }
        }

        // Polls a job route until the condition holds or thirty seconds pass.
        public dynamic WaitFor(string path, Func<dynamic, bool> condition)
        {
            dynamic job = Call(path);
            // 300 polls spaced 100 ms apart give roughly thirty seconds. If the condition still
            // fails, the last reply is returned anyway, so the caller must assert on it.
            for (int i = 0; i < 300 && !condition(job); i++)
            {
                Thread.Sleep(100);
                job = Call(path);
            }
            return job;
        }

        public void Dispose()
        {
            // Tally stays null when no company was ever started, hence the check.
            server.Stop();
            if (Tally != null) Tally.Dispose();
        }
    }
}
