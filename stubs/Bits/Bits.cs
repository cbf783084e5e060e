// Stand-in for the BITS COM interop. BITS (Background Intelligent Transfer Service) is a Windows
// service that this machine does not have, so this small replacement holds only the members that
// PhotoDownloader calls. Each job is kept in a file of its own (LocalApplicationData/BitsJobs), so
// that a later start of the program finds it by id. Resume downloads the files at once with
// WebClient (http and file URLs). The notify command line is recorded but never launched: where
// BITS would start the program for the next step, the next step runs at the program's next start.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace Bits
{
  public struct GUID
  {
    public uint Data1;
    public ushort Data2;
    public ushort Data3;
    public byte[] Data4;
  }

  public enum BG_JOB_TYPE
  {
    BG_JOB_TYPE_DOWNLOAD
  }

  /// <summary>
  /// Unlike the real BITS enum, there are only five states here and they are numbered from zero, so
  /// suspended is 0 rather than 3.
  /// </summary>
  public enum BG_JOB_STATE
  {
    BG_JOB_STATE_SUSPENDED,
    BG_JOB_STATE_ERROR,
    BG_JOB_STATE_TRANSFERRED,
    BG_JOB_STATE_ACKNOWLEDGED,
    BG_JOB_STATE_CANCELLED
  }

  [Flags]
  public enum _BG_JOB_NOTIFICATION_TYPE
  {
    BG_NOTIFY_JOB_TRANSFERRED = 1,
    BG_NOTIFY_JOB_ERROR = 2
  }

  public interface IBackgroundCopyManager
  {
    void CreateJob(string displayName, BG_JOB_TYPE type, out GUID jobId, out IBackgroundCopyJob job);
    void GetJob(ref GUID jobId, out IBackgroundCopyJob job);
  }

  public interface IBackgroundCopyJob
  {
    void AddFile(string remoteUrl, string localName);
    void Resume();
    void Cancel();
    void Complete();
    void GetState(out BG_JOB_STATE state);
    void EnumFiles(out IEnumBackgroundCopyFiles files);
  }

  public interface IBackgroundCopyJob2 : IBackgroundCopyJob
  {
    void SetNotifyFlags(uint flags);
    void SetNotifyCmdLine(string program, string parameters);
  }

  public interface IEnumBackgroundCopyFiles
  {
    void GetCount(out uint count);
    void Next(uint celt, out IBackgroundCopyFile file, out uint fetched);
  }

  public interface IBackgroundCopyFile
  {
    void GetLocalName(out string localName);
  }

  public class BackgroundCopyManager2_0Class : IBackgroundCopyManager
  {
    private static readonly string JOB_DIR = Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BitsJobs");

    /// <summary>
    /// displayName and type are ignored here, while real BITS stores the display name with the job.
    /// </summary>
    public void CreateJob(string displayName, BG_JOB_TYPE type, out GUID jobId, out IBackgroundCopyJob job)
    {
      byte[] b = Guid.NewGuid().ToByteArray();
      jobId = new GUID { Data1 = BitConverter.ToUInt32(b, 0), Data2 = BitConverter.ToUInt16(b, 4),
        Data3 = BitConverter.ToUInt16(b, 6), Data4 = new byte[8] };
      Array.Copy(b, 8, jobId.Data4, 0, 8);
      Job newJob = new Job(PathOf(jobId));
      newJob.Save();
      job = newJob;
    }

    public void GetJob(ref GUID jobId, out IBackgroundCopyJob job)
    {
      string path = PathOf(jobId);
      if (!File.Exists(path))
        throw new COMException("No such BITS job", unchecked((int)0x80200001)); // BG_E_NOT_FOUND
      job = Job.Load(path);
    }

    private static string PathOf(GUID id)
    {
      Guid g = new Guid((int)id.Data1, (short)id.Data2, (short)id.Data3, id.Data4);
      return Path.Combine(JOB_DIR, g.ToString("d") + ".job");
    }
  }

  /// <summary>
  /// Kept as lines: state, notify flags, notify program, notify parameters, then one
  /// "remote TAB local" line a file.
  /// </summary>
  class Job : IBackgroundCopyJob2
  {
    private readonly string path;
    private readonly List<CopyFile> files = new List<CopyFile>();
    private BG_JOB_STATE state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
    private uint notifyFlags;
    private string notifyProgram = "";
    private string notifyParameters = "";

    public Job(string path)
    {
      this.path = path;
    }

    public static Job Load(string path)
    {
      string[] lines = File.ReadAllLines(path);
      Job job = new Job(path);
      job.state = (BG_JOB_STATE)Enum.Parse(typeof(BG_JOB_STATE), lines[0]);
      job.notifyFlags = uint.Parse(lines[1]);
      job.notifyProgram = lines[2];
      job.notifyParameters = lines[3];
      for (int i = 4; i < lines.Length; i++) {
        string[] split = lines[i].Split('\t');
        job.files.Add(new CopyFile(split[0], split[1]));
      }
      return job;
    }

    public void Save()
    {
      List<string> lines = new List<string> { state.ToString(), notifyFlags.ToString(), notifyProgram, notifyParameters };
      foreach (CopyFile file in files)
        lines.Add(file.remoteUrl + "\t" + file.localName);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllLines(path, lines);
    }

    public void AddFile(string remoteUrl, string localName)
    {
      files.Add(new CopyFile(remoteUrl, localName));
      Save();
    }

    /// <summary>
    /// A job with no files becomes transferred here, whereas real BITS refuses to resume an empty
    /// job with BG_E_EMPTY.
    /// </summary>
    public void Resume()
    {
      try {
        using (WebClient client = new WebClient()) {
          foreach (CopyFile file in files)
            client.DownloadFile(file.remoteUrl, file.TempName);
        }
        state = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED;
      } catch (Exception) {
        state = BG_JOB_STATE.BG_JOB_STATE_ERROR;
      }
      Save();
    }

    public void Cancel()
    {
      foreach (CopyFile file in files)
        File.Delete(file.TempName);
      End(BG_JOB_STATE.BG_JOB_STATE_CANCELLED);
    }

    public void Complete()
    {
      foreach (CopyFile file in files) {
        File.Delete(file.localName);
        File.Move(file.TempName, file.localName);
      }
      End(BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED);
    }

    private void End(BG_JOB_STATE endState)
    {
      state = endState;
      File.Delete(path);
    }

    public void GetState(out BG_JOB_STATE state)
    {
      state = this.state;
    }

    public void EnumFiles(out IEnumBackgroundCopyFiles files)
    {
      files = new FileEnum(this.files);
    }

    public void SetNotifyFlags(uint flags)
    {
      notifyFlags = flags;
      Save();
    }

    public void SetNotifyCmdLine(string program, string parameters)
    {
      notifyProgram = program;
      notifyParameters = parameters;
      Save();
    }
  }

  class CopyFile : IBackgroundCopyFile
  {
    public readonly string remoteUrl;
    public readonly string localName;

    public CopyFile(string remoteUrl, string localName)
    {
      this.remoteUrl = remoteUrl;
      this.localName = localName;
    }

    /// <summary>
    /// Downloads land here, beside the local name, until Complete.
    /// </summary>
    public string TempName
    {
      get { return localName + ".bits"; }
    }

    public void GetLocalName(out string localName)
    {
      localName = this.localName;
    }
  }

  class FileEnum : IEnumBackgroundCopyFiles
  {
    private readonly List<CopyFile> files;
    private int next;

    public FileEnum(List<CopyFile> files)
    {
      this.files = files;
    }

    public void GetCount(out uint count)
    {
      count = (uint)files.Count;
    }

    /// <summary>
    /// celt is ignored in this stub, so each call returns at most one file, and fetched is 0 at the
    /// end; the real enumerator fetches up to celt files per call.
    /// </summary>
    public void Next(uint celt, out IBackgroundCopyFile file, out uint fetched)
    {
      file = next < files.Count ? files[next++] : null;
      fetched = file == null ? 0u : 1u;
    }
  }
}
