// Stand-in for 7-Zip's 7zr.exe, which PatchCompression embeds as "Assets.7zr.exe" and runs. The
// Windows tool is served by no registry and could not run here, so this managed program hands its
// whole command line on to Debian's 7-Zip (7zz, package 7zip), passes standard output and standard
// error through as raw bytes and returns 7zz's exit code. The built 7zr.exe beside this file is
// what UpdaterCore embeds; PatchCompression.ToolSha256 pins its bytes.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace SevenZipStandIn {
  static class Program {
    static int Main(string[] args) {
      var info = new ProcessStartInfo("7zz", string.Join(" ", args.Select(Quote))) {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
      };
      using (Process process = Process.Start(info)) {
        Task output = process.StandardOutput.BaseStream.CopyToAsync(Console.OpenStandardOutput());
        Task error = process.StandardError.BaseStream.CopyToAsync(Console.OpenStandardError());
        process.WaitForExit();
        Task.WaitAll(output, error);
        return process.ExitCode;
      }
    }

    // Mono splits a command line as a POSIX shell does inside double quotes.
    static string Quote(string value) {
      return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
  }
}
