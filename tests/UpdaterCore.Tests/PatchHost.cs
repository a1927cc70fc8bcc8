using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UpdaterCore.Tests {
  /// <summary>Serves a folder over plain HTTP on 127.0.0.1, as the patch hosting does.</summary>
  sealed class PatchHost : IDisposable {
    readonly HttpListener listener = new HttpListener();
    readonly string folder;
    public readonly Uri Address;

    public PatchHost(string folder) {
      this.folder = folder;
      var probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      Address = new Uri("http://127.0.0.1:" + port + "/");
      listener.Prefixes.Add(Address.AbsoluteUri);
      listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve() {
      while (listener.IsListening) {
        HttpListenerContext context;
        try { context = listener.GetContext(); } catch (Exception) { return; }
        string path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
        using (HttpListenerResponse response = context.Response) {
          if (!File.Exists(path)) { response.StatusCode = 404; continue; }
          byte[] body = File.ReadAllBytes(path);
          response.ContentLength64 = body.Length;
          response.OutputStream.Write(body, 0, body.Length);
        }
      }
    }

    public void Dispose() { listener.Close(); }
  }

  /// <summary>A fresh folder under the temp folder, removed with its content.</summary>
  sealed class TempFolder : IDisposable {
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "updater-tests-" + Guid.NewGuid().ToString("N"));
    public TempFolder() { Directory.CreateDirectory(Path); }
    public string Write(string relative, byte[] content) {
      string full = System.IO.Path.Combine(Path, relative);
      Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
      File.WriteAllBytes(full, content);
      return full;
    }
    public string Sub(string name) { return Directory.CreateDirectory(System.IO.Path.Combine(Path, name)).FullName; }
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
  }
}
