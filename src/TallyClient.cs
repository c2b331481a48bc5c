/*
 * Sends XML to Tally's HTTP port on the local machine and returns the answer as text. Connection
 * failures become messages a user can act on. TallyOdbcClient builds an SQL export request on top
 * of Send and reads the first column of each returned row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace OfflineTallyConnector
{
    internal static class TallyClient
    {
        public static string Send(string xml, int port, int timeoutMs)
        {
            var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/");
            request.Method = "POST";
            // No proxy is used, so the loopback call is never routed through a system proxy.
            request.Proxy = null;
            request.ContentType = "text/xml; charset=utf-8";
            // One timeout covers both waiting for the response and each read or write on the
            // streams.
            request.Timeout = timeoutMs;
            request.ReadWriteTimeout = timeoutMs;
            try
            {
                byte[] body = Encoding.UTF8.GetBytes(xml ?? string.Empty);
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    byte[] bytes = buffer.ToArray();
                    Encoding encoding = Encoding.UTF8;
                    // && binds tighter than ||. UTF-16 is chosen for an FF FE byte-order mark, or
                    // when the second byte is zero and the first is not, as with '<' in UTF-16LE,
                    // which is 3C 00.
                    if (bytes.Length >= 2 && (bytes[0] == 0xFF && bytes[1] == 0xFE || bytes[1] == 0 && bytes[0] != 0)) encoding = Encoding.Unicode;
                    else if (!string.IsNullOrWhiteSpace(response.CharacterSet))
                    {
                        // An unknown charset name throws ArgumentException, and UTF-8 is then
                        // kept.
                        try { encoding = Encoding.GetEncoding(response.CharacterSet.Trim('"')); } catch (ArgumentException) { }
                    }
                    // Decoding keeps a leading byte-order mark as U+FEFF, so it is stripped here
                    // to let the text load as XML.
                    return encoding.GetString(bytes).TrimStart('\uFEFF');
                }
            }
            catch (WebException ex)
            {
                if (ex.Status == WebExceptionStatus.Timeout)
                    throw new TimeoutException("Tally did not answer on port " + port + " in time. Check that Tally is open and not busy, then try again.");
                // Every other failure is reported as unreachable. This includes an HTTP error
                // status, because GetResponse raises that as a WebException.
                throw new InvalidOperationException("Tally is not reachable on port " + port + ". Open Tally with its HTTP port enabled, then try again.");
            }
        }
    }

    internal static class TallyOdbcClient
    {
        // Tally answers SQL over its ODBC interface on the same port as its XML requests, as an export of the report "ODBC Report".
        public static List<string> QueryNames(int port, string table)
        {
            // Only ASCII letters and digits are kept, so 'Stock Item' becomes 'StockItem', and
            // null gives an empty table name.
            string statement = "SELECT $Name FROM " + Regex.Replace(table ?? string.Empty, "[^A-Za-z0-9]", string.Empty);
            string xml = "<ENVELOPE><HEADER><VERSION>1</VERSION><TALLYREQUEST>Export Data</TALLYREQUEST></HEADER><BODY><EXPORTDATA><REQUESTDESC><REPORTNAME>ODBC Report</REPORTNAME><SQLREQUEST TYPE=\"General\" METHOD=\"SQLExecute\">"
                + TallyXml.X(statement) + "</SQLREQUEST><STATICVARIABLES><SVEXPORTFORMAT>$$SysName:XML</SVEXPORTFORMAT></STATICVARIABLES></REQUESTDESC></EXPORTDATA></BODY></ENVELOPE>";
            var names = new List<string>();
            var doc = new XmlDocument();
            // With no resolver, no external DTD or entity is fetched while Tally's answer loads.
            doc.XmlResolver = null;
            try { doc.LoadXml(TallyClient.Send(xml, port, 30000)); }
            catch (XmlException ex) { throw new InvalidDataException("Tally's answer to " + statement + " could not be read: " + ex.Message); }
            foreach (XmlNode row in doc.SelectNodes("//*[local-name()='RESULTDATA']/*[local-name()='ROW']"))
            {
                // Only the first child element of each row is read. Empty names are skipped, but
                // repeated names are kept.
                XmlNode column = row.SelectSingleNode("./*");
                string name = column == null ? string.Empty : column.InnerText.Trim();
                if (name.Length > 0) names.Add(name);
            }
            return names;
        }
    }
}
