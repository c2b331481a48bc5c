/*
 * Keeps a tab-separated journal file in the data folder, one line per posting, keyed by a hash
 * signature. GstSignature derives the key from a GST request, Contains looks it up before posting
 * and Append records it afterwards. All file access goes through one lock, which serialises
 * callers within this process only.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using OfflineTallyConnector.Properties;

namespace OfflineTallyConnector
{
    // An append-only record, in the data folder, of what was posted to which company, so that a
    // repeated posting is checked against Tally before anything is posted twice.
    internal static class PostingJournal
    {
        private static readonly object JournalLock = new object();

        /// <summary>
        /// Creates the data folder on every call, which does nothing when it already exists, so
        /// reads and appends still work after the folder is removed.
        /// </summary>
        private static string JournalFile()
        {
            Directory.CreateDirectory(Settings.Default.DataFolder);
            return Path.Combine(Settings.Default.DataFolder, "posting-journal.txt");
        }

        public static bool Contains(string signature)
        {
            lock (JournalLock)
            {
                string file = JournalFile();
                if (!File.Exists(file)) return false;
                foreach (string line in File.ReadAllLines(file, Encoding.UTF8))
                    if (line.StartsWith(signature + "\t", StringComparison.Ordinal)) return true;
                return false;
            }
        }

        public static void Append(string signature, string company, int count, int created)
        {
            // Writes the signature, company, count, created and a round-trip UTC timestamp,
            // separated by tabs. Tabs in the company become spaces so the columns stay in place.
            lock (JournalLock)
                File.AppendAllText(JournalFile(), signature + "\t" + (company ?? string.Empty).Replace("\t", " ") + "\t" + count.ToString(CultureInfo.InvariantCulture) + "\t"
                    + created.ToString(CultureInfo.InvariantCulture) + "\t" + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) + Environment.NewLine, Encoding.UTF8);
        }

        public static string GstSignature(GstPostRequest request)
        {
            // The same company and the same documents in the same order give the same 64-character
            // uppercase hex key. Reordering the documents changes the JSON, and so the key.
            // MaxJsonLength is raised so a large document list does not exceed the serializer's
            // default limit.
            string text = "gst|" + request.company + "|" + new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(request.documents);
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", string.Empty);
        }
    }
}
