using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UpdaterCore.Tests {
  public class ManifestTests {
    const string Hash = "9f86d081884c7d659a2feaa0c55ad015a3bf4f1b2b0b822cd15d6c15b0f00a08";

    [Fact]
    public void BuiltManifestIsWrittenIntoThePatchFolderAndReadBack() {
      using (var patch = new TempFolder()) {
        patch.Write("Game.exe", Encoding.ASCII.GetBytes("test"));
        patch.Write("data/a.bin", new byte[] { 1, 2, 3 });
        PatchManifest built = ManifestBuilder.Build(patch.Path, "fires", "1.0", "game.exe", CancellationToken.None, null);
        string path = Path.Combine(patch.Path, "manifest.json");
        ManifestCodec.Write(path, built);
        PatchManifest read;
        using (var stream = File.OpenRead(path)) read = ManifestCodec.Read(stream);
        Assert.Equal(1, read.Format);
        Assert.Equal("fires", read.Project);
        Assert.Equal("Game.exe", read.Launch);
        Assert.Equal(new[] { "data/a.bin", "Game.exe" }, read.Files.Select(f => f.Path));
        Assert.Equal(Hash, read.Files[1].Sha256);
        // The manifest now lying in the patch folder is not taken into the next build.
        Assert.Equal(2, ManifestBuilder.Build(patch.Path, "fires", "1.1", "Game.exe", CancellationToken.None, null).Files.Count);
      }
    }

    [Fact]
    public async Task WritingToAPathWithNoFolderAboveFailsInsteadOfHanging() {
      string root = Path.GetPathRoot(Path.GetTempPath());
      Task write = Task.Run(() => ManifestCodec.Write(root, Valid(false)));
      Assert.Same(write, await Task.WhenAny(write, Task.Delay(5000)));
      await Assert.ThrowsAsync<DirectoryNotFoundException>(() => write);
    }

    [Theory]
    [InlineData("a/../b")]
    [InlineData("a\\b")]
    [InlineData("a//b")]
    [InlineData("dir/name.")]
    [InlineData("a<b")]
    [InlineData("data/com1.txt")]
    [InlineData("updater.exe")]
    [InlineData(".updater-cache/x")]
    public void UnsafeRelativePathsAreRefused(string path) {
      Assert.Throws<InvalidDataException>(() => ManifestCodec.ValidateRelativePath(path));
    }

    static PatchManifest Valid(bool packed) {
      var manifest = new PatchManifest {
        Format = packed ? 2 : 1, Project = "fires", Version = "1", CreatedUtc = "2026-01-01T00:00:00Z", Launch = "Game.exe",
        Files = new List<PatchFile> { new PatchFile { Path = "Game.exe", Size = 4, Sha256 = Hash }, new PatchFile { Path = "data/a.bin", Size = 4, Sha256 = Hash } }
      };
      if (packed) foreach (PatchFile file in manifest.Files) { file.Encoding = "identity"; file.DownloadPath = "payload/" + Hash + ".bin"; file.DownloadSize = 4; file.DownloadSha256 = Hash; }
      return manifest;
    }

    [Theory]
    [InlineData("format 3")]
    [InlineData("unknown project")]
    [InlineData("bad date")]
    [InlineData("launch not listed")]
    [InlineData("same path in other case")]
    [InlineData("file is a folder of another")]
    [InlineData("bad hash")]
    [InlineData("transport in format 1")]
    [InlineData("packed: identity of other size")]
    [InlineData("packed: download path not named by its hash")]
    [InlineData("packed: unknown encoding")]
    public void InvalidManifestsAreRefused(string fault) {
      PatchManifest manifest = Valid(fault.StartsWith("packed", System.StringComparison.Ordinal));
      ManifestCodec.Validate(manifest);
      PatchFile data = manifest.Files[1];
      switch (fault) {
        case "format 3": manifest.Format = 3; break;
        case "unknown project": manifest.Project = "other"; break;
        case "bad date": manifest.CreatedUtc = "yesterday"; break;
        case "launch not listed": manifest.Launch = "Other.exe"; break;
        case "same path in other case": data.Path = "game.EXE"; break;
        case "file is a folder of another": data.Path = "Game.exe/a.bin"; break;
        case "bad hash": data.Sha256 = "xyz"; break;
        case "transport in format 1": data.Encoding = null; break;
        case "packed: identity of other size": data.DownloadSize = 5; break;
        case "packed: download path not named by its hash": data.DownloadPath = "payload/other.bin"; break;
        case "packed: unknown encoding": data.Encoding = "zip"; break;
      }
      Assert.Throws<InvalidDataException>(() => ManifestCodec.Validate(manifest));
    }
  }
}
