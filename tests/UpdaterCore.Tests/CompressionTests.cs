using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UpdaterCore.Tests {
  public class CompressionTests {
    static readonly byte[] Text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("patch line of the game client\n", 4000)));

    static string Sha256(byte[] data) {
      using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public void CompressedFileIsExtractedUnchanged() {
      using (var folder = new TempFolder()) {
        string source = folder.Write("source.txt", Text);
        string archive = Path.Combine(folder.Path, "source.7z");
        PatchCompression.Compress(source, archive, CancellationToken.None);
        Assert.True(new FileInfo(archive).Length < Text.Length);
        string output = Path.Combine(folder.Path, "output.txt");
        PatchCompression.Extract(archive, output, Text.Length, Sha256(Text), CancellationToken.None, null);
        Assert.Equal(Text, File.ReadAllBytes(output));
      }
    }

    [Theory]
    [InlineData(-1, null)]
    [InlineData(0, "0000000000000000000000000000000000000000000000000000000000000000")]
    public void ExtractOfWrongSizeOrHashThrowsAndLeavesNoFile(int sizeChange, string hash) {
      using (var folder = new TempFolder()) {
        string archive = Path.Combine(folder.Path, "source.7z");
        PatchCompression.Compress(folder.Write("source.txt", Text), archive, CancellationToken.None);
        string output = Path.Combine(folder.Path, "output.txt");
        Assert.Throws<InvalidDataException>(() => PatchCompression.Extract(archive, output, Text.Length + sizeChange, hash ?? Sha256(Text), CancellationToken.None, null));
        Assert.False(File.Exists(output));
      }
    }

    [Fact]
    public async Task PackedPatchIsPublishedReusedAndInstalled() {
      using (var folder = new TempFolder()) {
        byte[] noise = new byte[20000];
        new Random(7).NextBytes(noise);
        string patch = folder.Sub("patch");
        folder.Write("patch/Game.exe", Text);
        folder.Write("patch/data/same.txt", Text);
        folder.Write("patch/data/noise.bin", noise);
        string output = folder.Sub("output");

        PatchManifest first = PackedPatchBuilder.Build(patch, output, "fires", "1", "Game.exe", CancellationToken.None, null);
        PatchFile game = first.Files.Single(f => f.Path == "Game.exe");
        Assert.Equal(2, first.Format);
        Assert.Equal("7z", game.Encoding);
        Assert.Equal("identity", first.Files.Single(f => f.Path == "data/noise.bin").Encoding);
        Assert.Equal(game.DownloadPath, first.Files.Single(f => f.Path == "data/same.txt").DownloadPath);
        Assert.Equal(2, Directory.GetFiles(Path.Combine(output, "payload")).Length);
        using (var stream = File.OpenRead(Path.Combine(output, "manifest.json"))) Assert.Equal(2, ManifestCodec.Read(stream).Format);

        // A blob that the published manifest lists is taken over as it is: here Game.exe is
        // republished stored whole, which a new compression would not choose.
        string stored = "payload/" + game.Sha256 + ".bin";
        File.WriteAllBytes(Path.Combine(output, stored), Text);
        foreach (PatchFile file in first.Files.Where(f => f.Sha256 == game.Sha256)) {
          file.Encoding = "identity"; file.DownloadPath = stored; file.DownloadSize = file.Size; file.DownloadSha256 = file.Sha256;
        }
        ManifestCodec.Write(Path.Combine(output, "manifest.json"), first);
        PatchManifest second = PackedPatchBuilder.Build(patch, output, "fires", "2", "Game.exe", CancellationToken.None, null);
        Assert.Equal(stored, second.Files.Single(f => f.Path == "Game.exe").DownloadPath);

        File.Delete(Path.Combine(output, stored));
        PackedPatchBuilder.Build(patch, output, "fires", "3", "Game.exe", CancellationToken.None, null);
        using (var host = new PatchHost(output)) {
          string client = folder.Sub("client");
          Assert.True((await new UpdateEngine().RunAsync(host.Address, "fires", client, false, null, CancellationToken.None)).Ready);
          foreach (string name in new[] { "Game.exe", "data/same.txt", "data/noise.bin" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(patch, name)), File.ReadAllBytes(Path.Combine(client, name)));
        }
      }
    }
  }
}
