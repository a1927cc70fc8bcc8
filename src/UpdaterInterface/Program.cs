/*
 * Entry point of the WPF interface. It builds an Application that closes with its main window,
 * shows any unhandled UI-thread exception in a message box, exits with code 1, and runs a Launcher
 * built from the command-line arguments.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace UpdaterInterface {
  public static class Program {
    [STAThread]
    public static void Main(string[] args) {
      var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
      app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e) {
        MessageBox.Show("Не удалось открыть интерфейс.\n" + e.Exception.Message,
          "Updater.exe", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
        app.Shutdown(1);
      };
      var launcher = new Launcher(args);
      app.Run(launcher);
    }
  }
}
