/*
 * Creates GST posting jobs and keeps them in a shared dictionary. Each job is saved as a JSON file
 * in the gst-jobs folder under the data folder, then handed to RunGstPostingJob on a background
 * thread. StartGstPostingWorker allows one worker thread per job id. ResumeGstPostingJobs reloads
 * every saved job and restarts those not completed. Changes to job records, and their saves,
 * happen under GstPostingJobLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using OfflineTallyConnector.Properties;

namespace OfflineTallyConnector
{
    // GST document posting runs as a background job per request; each job is saved in the data
    // folder so that a restart resumes it where it stopped.
    internal sealed partial class LocalServer
    {
        static readonly object GstPostingJobLock = new object();
        static readonly object GstPostingSendLock = new object();
        static readonly Dictionary<string, GstPostingJob> GstPostingJobs = new Dictionary<string, GstPostingJob>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids of jobs that already have a worker thread. When Add returns false, a second thread
        /// for the same job is not started.
        /// </summary>
        static readonly HashSet<string> GstPostingWorkers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static string GstPostingJobFolder()
        {
            string folder = Path.Combine(Settings.Default.DataFolder, "gst-jobs");
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Validation runs first, so a bad request throws without creating a job; the dates from
        /// GstPostingPeriod are not used here. total comes from documents.Count, so a request
        /// without a documents list throws. The job is saved before its worker starts.
        /// </summary>
        static GstPostingJob CreateGstPostingJob(GstPostRequest input)
        {
            if (input == null) throw new InvalidDataException("Invalid GST posting request.");
            RequireCompany(input.company);
            string fromDate, toDate;
            TallyXml.GstPostingPeriod(input, out fromDate, out toDate);
            ValidateTallyPort(input.tallyPort);
            var job = new GstPostingJob
            {
                id = Guid.NewGuid().ToString("N"),
                signature = PostingJournal.GstSignature(input),
                request = input,
                state = "queued",
                stage = "queued",
                message = "Posting starts shortly and continues in the background.",
                total = input.documents.Count,
                lastError = string.Empty
            };
            lock (GstPostingJobLock)
            {
                GstPostingJobs[job.id] = job;
                SaveGstPostingJob(job);
            }
            StartGstPostingWorker(job);
            return job;
        }

        // Called with GstPostingJobLock held.
        internal static void SaveGstPostingJob(GstPostingJob job)
        {
            string file = Path.Combine(GstPostingJobFolder(), job.id + ".json");
            // The whole JSON goes to a .tmp file first and replaces the old file only once
            // written. ResumeGstPostingJobs reads only *.json names, so a leftover .tmp file is
            // not loaded.
            File.WriteAllText(file + ".tmp", Json().Serialize(job), Encoding.UTF8);
            if (File.Exists(file)) File.Delete(file);
            File.Move(file + ".tmp", file);
        }

        static void ResumeGstPostingJobs()
        {
            var resumed = new List<GstPostingJob>();
            lock (GstPostingJobLock)
                foreach (string file in Directory.GetFiles(GstPostingJobFolder(), "*.json"))
                {
                    // A file that does not parse throws here and stops the loading of any file not
                    // yet read.
                    GstPostingJob job = Json().Deserialize<GstPostingJob>(File.ReadAllText(file, Encoding.UTF8));
                    GstPostingJobs[job.id] = job;
                    // Any state other than completed, compared ignoring case, is restarted,
                    // including queued and waiting jobs.
                    if (!string.Equals(job.state, "completed", StringComparison.OrdinalIgnoreCase)) resumed.Add(job);
                }
            foreach (GstPostingJob job in resumed) StartGstPostingWorker(job);
        }

        static void SetGstPostingWaiting(GstPostingJob job, Exception exception)
        {
            lock (GstPostingJobLock)
            {
                job.state = "waiting";
                // retryCount rises by one on each move into waiting. The job is saved so the count
                // and the last error survive a restart.
                job.retryCount++;
                job.lastError = CleanError(exception);
                job.message = "Waiting for Tally: " + job.lastError + " Posting retries by itself; you may close this page.";
                SaveGstPostingJob(job);
            }
        }

        static void StartGstPostingWorker(GstPostingJob job)
        {
            lock (GstPostingJobLock)
            {
                if (!GstPostingWorkers.Add(job.id)) return;
            }
            new Thread(delegate () { RunGstPostingJob(job); }) { IsBackground = true }.Start();
        }

        static GstPostRequest GstSingleDocumentRequest(GstPostRequest request, GstDocument document)
        {
            var json = Json();
            List<GstDocument> documents = request.documents;
            GstPostRequest single;
            lock (GstPostingJobLock)
            {
                // documents is set to null during the JSON round trip so the copy leaves out the
                // full list, then restored. Doing this under GstPostingJobLock keeps other code
                // holding that lock, such as the saves here, from seeing the list as null. The
                // copy shares no objects with the original except the one document added.
                request.documents = null;
                single = json.Deserialize<GstPostRequest>(json.Serialize(request));
                request.documents = documents;
            }
            single.documents = new List<GstDocument> { document };
            return single;
        }

        static List<TallyGstVoucherRow> LoadExistingGstPostingVouchers(GstPostRequest request)
        {
            string fromDate, toDate;
            TallyXml.GstPostingPeriod(request, out fromDate, out toDate);
            int tallyPort = ValidateTallyPort(request.tallyPort);
            // Ledgers and the vouchers of the posting period are fetched in two requests and
            // parsed together into rows.
            string ledgers = TallyClient.Send(TallyXml.Gstr2BLedgerCollectionRequest(request.company), tallyPort, 120000);
            string vouchers = TallyClient.Send(TallyXml.GstVoucherCollectionRequest(request.company, fromDate, toDate), tallyPort, 300000);
            return TallyXml.ParseEmbeddedGstVouchers(ledgers, vouchers);
        }
    }

    internal sealed class GstPostingJob
    {
        /// <summary>
        /// These fields are written to the job's JSON file, so they are what a restart restores.
        /// state is set to queued or waiting here and is compared with completed on resume.
        /// </summary>
        public string id, signature, state, stage, message, lastError;
        public GstPostRequest request;
        public int progress, total, nextIndex, created, altered, errors, alreadyPosted, retryCount;
        public bool mastersResolved;
    }
}
