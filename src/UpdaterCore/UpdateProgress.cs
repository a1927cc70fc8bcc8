/*
 * Data carried out of the engine. UpdateProgress is one throttled progress snapshot with overall
 * and per-file fractions in 0..1. UpdateResult summarizes a run, including network bytes and how
 * many pending files came from the cache.
 */
using System.IO;

namespace UpdaterCore {
  public sealed class UpdateProgress {
    public string Phase { get; set; }
    public string Path { get; set; }
    public int FilesDone { get; set; }
    public int TotalFiles { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
    public long FileBytesDone { get; set; }
    public long FileBytesTotal { get; set; }
    public double TotalFraction { get; set; }
    public double FileFraction { get; set; }
  }

  public sealed class UpdateResult {
    public PatchManifest Manifest { get; set; }
    public int TotalFiles { get; set; }
    public int NeededFiles { get; set; }
    public int DownloadedFiles { get; set; }
    public int CachedFiles { get; set; }
    public long NeededBytes { get; set; }
    public bool Ready { get; set; }
  }
}
