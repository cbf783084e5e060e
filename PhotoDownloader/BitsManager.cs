/*
 * Drives a two-stage background download through the Windows BITS COM API, and keeps the current
 * stage in a registry value under the current user so the work can carry on across process runs.
 * Each call to ExecuteWhatever does one of two things. If no job is recorded, it starts a job that
 * downloads a feed from the URL source. If a job is recorded, it checks that job: a finished feed
 * job is parsed and a second job is queued for photos not yet in the data directory, and a
 * finished photo job has its staged photo list merged into the data directory. Both jobs are set
 * to run the current executable when they finish or fail, so each completion triggers the next
 * step. Abort and Uninstall cancel the recorded job and clear the registry state.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Diagnostics;
using System.Xml.XPath;
using System.Xml;
using System.Collections.Generic;
using PhotoCore;

namespace PhotoDownloader
{
    class BitsManager : IDisposable
    {
        /// <summary>
        /// The default value under this key holds the serialized Operation, so the key can exist
        /// while no job is recorded.
        /// </summary>
        private const string REG_KEY = @"Software\ZENRETIXSaver";

        /// <summary>
        /// This COM reference is released and set to null in Dispose(true), so the manager can't be
        /// used after disposal.
        /// </summary>
        private Bits.IBackgroundCopyManager mgr;
        private readonly IUrlSource src;
        private readonly string workDir;
        private readonly string dataDir;

        public BitsManager(IUrlSource src, string workDir, string dataDir)
        {
            mgr = new Bits.BackgroundCopyManager2_0Class();
            this.src = src;
            this.workDir = workDir;
            this.dataDir = dataDir;
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (Marshal.IsComObject(mgr))
                    Marshal.ReleaseComObject(mgr);
                mgr = null;
            }
        }

        public Operation CurrentOperation
        {
            get
            {
                // The key is opened read-only, and a missing key means no operation is recorded.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(REG_KEY, false))
                {
                    if (rk == null)
                        return null;
                    return Operation.FromString(rk.GetValue(null) as string);
                }
            }
            set
            {
                using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(REG_KEY))
                {
                    if (rk == null)
                        throw new IOException("Could not create registry key " + REG_KEY);
                    // A null value removes only the default value, and the key itself stays.
                    if (value != null)
                        rk.SetValue(null, value.ToString());
                    else
                        rk.DeleteValue(string.Empty);
                }
            }
        }

        /// <summary>
        /// Abort runs first because it reads the job id from the key that is deleted next. The
        /// ArgumentException thrown by DeleteSubKeyTree when the key is absent is ignored.
        /// </summary>
        public void Uninstall()
        {
            Abort();
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(REG_KEY);
            }
            catch (ArgumentException)
            {
            }
        }

        public void Abort()
        {
            Operation op = CurrentOperation;
            if (op == null)
                return;
            Bits.GUID jobId = op.jobId;
            Bits.IBackgroundCopyJob job;
            try
            {
                mgr.GetJob(ref jobId, out job);
                job.Cancel();
            }
            catch (COMException e)
            {
                // A job that no longer exists has nothing to cancel; its record is still dropped.
                if (e.ErrorCode != unchecked((int)0x80200001)) // BG_E_NOT_FOUND
                    throw;
            }
            CurrentOperation = null;
        }

        /// <summary>
        /// A null operation starts a new feed fetch. Otherwise the recorded job is finished, which
        /// may start the next stage. An operation type not handled here does nothing.
        /// </summary>
        public void ExecuteWhatever()
        {
            Operation op = CurrentOperation;
            if (op == null)
            {
                StartFetchIndex();
            }
            else
            {
                switch (op.opType)
                {
                    case OperationType.FetchIndex:
                        EndFetchIndex(op.jobId);
                        break;
                    case OperationType.FetchPhotos:
                        EndFetchPhotos(op.jobId);
                        break;
                }
            }
        }

        private void StartFetchIndex()
        {
            string url = src.Next();
            Bits.GUID jobId;
            Bits.IBackgroundCopyJob job;
            mgr.CreateJob("ZENRETIXSaverFetchIndex", Bits.BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out jobId, out job);

            // The feed goes to a new temp file, which EndFetchIndex deletes after parsing.
            job.AddFile(url, Path.GetTempFileName());
            InitializeJob(job);
            job.Resume();

            // The operation is recorded only after Resume succeeds, so a failure while setting up
            // the job leaves nothing recorded.
            CurrentOperation = new Operation(OperationType.FetchIndex, jobId);
        }

        private void EndFetchIndex(Bits.GUID jobId)
        {
            Bits.IBackgroundCopyJob job;
            // LoadJob returns true only for a transferred job, which it has already completed and
            // unrecorded. Completing the job makes the downloaded file available locally.
            if (!LoadJob(jobId, out job))
                return;

            Bits.IEnumBackgroundCopyFiles enumFiles;
            job.EnumFiles(out enumFiles);
            uint count;
            enumFiles.GetCount(out count);
            uint actualCount = 0;

            Bits.IBackgroundCopyFile file;
            // Only the first file is read, since a feed job is given a single file.
            enumFiles.Next(1, out file, out actualCount);
            if (actualCount != 1)
                return;

            string localFile;
            file.GetLocalName(out localFile);
            try
            {
                // The temp feed is deleted even if parsing throws. The operation was already
                // cleared by LoadJob, so the next run starts over from the feed.
                StartFetchPhotos(localFile);
            }
            finally
            {
                File.Delete(localFile);
            }
        }

        private void StartFetchPhotos(string atomFile)
        {
            PhotoStream stream = new PhotoStream(dataDir, PhotoStream.Order.NewestFirst);
            XmlDocument doc = new XmlDocument();
            doc.Load(atomFile);
            AtomParser parser = new AtomParser(doc);
            List<Uri> images = new List<Uri>();
            List<PhotoSpec> wantedPhotos = new List<PhotoSpec>();

            PhotoDownloadSpec ent;
            // Photos whose Id is already in the data directory are skipped. Each new photo gets a
            // random GUID file name, with the extension guessed and ".jpg" as the default.
            // wantedPhotos and images grow together and are read by the same index further down.
            while ((ent = parser.NextPhoto()) != null)
            {
                if (!stream.HasId(ent.Id))
                {
                    string file = GuidToFilename(Guid.NewGuid(), ent.GuessExtension(".jpg"));
                    wantedPhotos.Add(new PhotoSpec(ent.Id, file, ent.Title, ent.Description, ent.DateTime));
                    images.Add(ent.ImageUri);
                }
            }

            // When there is nothing new, no job is created and no operation is recorded, so the
            // next call fetches the feed again.
            if (wantedPhotos.Count == 0)
                return;

            Bits.GUID jobId;
            Bits.IBackgroundCopyJob job;
            mgr.CreateJob("ZENRETIXSaverPhotos", Bits.BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out jobId, out job);

            // The staging list is named after the job GUID plus ".xml". EndFetchPhotos rebuilds
            // the same name from the job id to find it.
            PhotoStream destStream = new PhotoStream(workDir, GuidToFilename(BitsUtil.GUIDToGuid(jobId), ".xml"), PhotoStream.Order.NewestFirst);
            destStream.AddPhoto(wantedPhotos.ToArray());

            try
            {
                for (int i = 0; i < wantedPhotos.Count; i++)
                {
                    PhotoSpec spec = wantedPhotos[i];
                    Uri src = images[i];
                    string destFile = Path.Combine(workDir, spec.file);

                    job.AddFile(src.ToString(), destFile);
                }
                InitializeJob(job);
                job.Resume();

                CurrentOperation = new Operation(OperationType.FetchPhotos, jobId);
            }
            catch
            {
                // Errors from Cancel are swallowed so that the original exception is the one
                // rethrown, and no operation is recorded.
                if (job != null)
                    try { job.Cancel(); }
                    catch { }
                throw;
            }
        }

        private void EndFetchPhotos(Bits.GUID jobId)
        {
            // This is the same job-id-based name that StartFetchPhotos gave the staging list.
            string destFile = Path.Combine(workDir, GuidToFilename(BitsUtil.GUIDToGuid(jobId), ".xml"));

            Bits.IBackgroundCopyJob job;
            if (!LoadJob(jobId, out job))
                return;

            PhotoStream stagedStream = new PhotoStream(workDir, Path.GetFileName(destFile), PhotoStream.Order.NewestFirst);
            PhotoStream finalStream = new PhotoStream(dataDir, PhotoStream.Order.NewestFirst);
            // Entries from the staging list are added to the data directory's stream, and then the
            // staging list is deleted.
            stagedStream.CopyTo(finalStream);

            File.Delete(destFile);
        }


        /// <summary>
        /// Returns true only for a transferred job, which it completes. The record is cleared for a
        /// missing, errored, acknowledged or cancelled job. For states still in progress the record
        /// stays, so a later call checks again. A COM error other than not-found returns false
        /// without clearing anything.
        /// </summary>
        private bool LoadJob(Bits.GUID jobId, out Bits.IBackgroundCopyJob job)
        {
            try
            {
                mgr.GetJob(ref jobId, out job);
            }
            catch (COMException e)
            {
                if (e.ErrorCode == unchecked((int)0x80200001)) // BG_E_NOT_FOUND
                {
                    CurrentOperation = null;
                }
                job = null;
                return false;
            }

            Bits.BG_JOB_STATE state;
            job.GetState(out state);
            switch (state)
            {
                case Bits.BG_JOB_STATE.BG_JOB_STATE_ERROR:
                    // A failed job is cancelled so BITS discards it, and the next run starts over
                    // with the feed.
                    job.Cancel();
                    CurrentOperation = null;
                    return false;

                case Bits.BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED:
                    job.Complete();
                    CurrentOperation = null;
                    return true;

                case Bits.BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED:
                case Bits.BG_JOB_STATE.BG_JOB_STATE_CANCELLED:
                    CurrentOperation = null;
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Both job kinds notify on error or on transfer. When that happens, BITS runs the current
        /// executable.
        /// </summary>
        private static void InitializeJob(Bits.IBackgroundCopyJob job)
        {
            Bits.IBackgroundCopyJob2 job2 = job as Bits.IBackgroundCopyJob2;
            job2.SetNotifyFlags((uint)(Bits._BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_ERROR | Bits._BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_TRANSFERRED));
            string processFileName;
            using (Process proc = Process.GetCurrentProcess())
                processFileName = proc.Modules[0].FileName;
            // The parameter string repeats the quoted program path as its first token, so a path
            // such as C:\App\x.exe becomes the command line "C:\App\x.exe".
            job2.SetNotifyCmdLine(processFileName, '"' + processFileName + @"""");
        }

        private static string GuidToFilename(Guid g, string extension)
        {
            // The "d" format gives 32 hex digits in 8-4-4-4-12 hyphenated groups, and the
            // extension is appended, for example "….xml".
            return g.ToString("d").Trim('{', '}') + extension;
        }


        // I Am Dispose Pattern!
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
    }
}
