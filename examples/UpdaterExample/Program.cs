// Runs each job of UpdaterCore from the command line, on folders and files of your own; the
// README shows one whole run.
using System;
using System.IO;
using System.Threading;
using UpdaterCore;

namespace UpdaterExample {
  static class Program {
    const string Usage = "usage: UpdaterExample.exe\n" +
      "  manifest <patch folder> <project> <version> <launch>\n" +
      "  publish <patch folder> <output folder> <project> <version> <launch>\n" +
      "  check|update <patch address> <project> <client folder>\n" +
      "  clean <patch address> <updater file>\n" +
      "  play <game exe>";

    static int Main(string[] args) {
      try {
        switch (args.Length > 0 ? args[0] : "") {
          case "manifest" when args.Length == 5:
            PatchManifest manifest = ManifestBuilder.Build(args[1], args[2], args[3], args[4], CancellationToken.None, null);
            ManifestCodec.Write(Path.Combine(args[1], "manifest.json"), manifest);
            Console.WriteLine("manifest.json written: format " + manifest.Format + ", " + manifest.Files.Count + " files");
            return 0;
          case "publish" when args.Length == 6:
            PatchManifest packed = PackedPatchBuilder.Build(args[1], args[2], args[3], args[4], args[5], CancellationToken.None, null);
            foreach (PatchFile file in packed.Files) Console.WriteLine(file.Path + ": " + file.Encoding + " " + file.DownloadPath);
            Console.WriteLine("manifest.json written: format " + packed.Format + ", " + packed.Files.Count + " files");
            return 0;
          case "check" when args.Length == 4:
          case "update" when args.Length == 4:
            Print(Run(args[1], args[2], args[3], args[0] == "check", null));
            return 0;
          case "clean" when args.Length == 3:
            Print(Run(args[1], "client", Path.GetDirectoryName(Path.GetFullPath(args[2])), false, args[2]));
            return 0;
          case "play" when args.Length == 2:
            Console.WriteLine(GameLauncher.Start(args[1]) ? "game started" : "start cancelled");
            return 0;
          default:
            Console.Error.WriteLine(Usage);
            return 1;
        }
      } catch (Exception error) {
        Console.Error.WriteLine(error.Message);
        return 1;
      }
    }

    static UpdateResult Run(string address, string project, string client, bool checkOnly, string cleanUpdaterPath) {
      return new UpdateEngine().RunAsync(new Uri(address), project, client, checkOnly, new PhasePrinter(), CancellationToken.None, cleanUpdaterPath).GetAwaiter().GetResult();
    }

    static void Print(UpdateResult result) {
      Console.WriteLine("version " + result.Manifest.Version + ": ready " + result.Ready + ", files " + result.TotalFiles +
        ", needed " + result.NeededFiles + " (" + result.NeededBytes + " bytes to download), downloaded " + result.DownloadedFiles + ", cached " + result.CachedFiles);
    }

    /// <summary>Prints each new phase as the engine reports it, on the engine's own thread.</summary>
    sealed class PhasePrinter : IProgress<UpdateProgress> {
      string phase;
      public void Report(UpdateProgress value) {
        if (value.Phase == phase) return;
        phase = value.Phase;
        Console.WriteLine("[" + phase + "] " + value.Path);
      }
    }
  }
}
