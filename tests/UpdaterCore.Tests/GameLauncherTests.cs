using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UpdaterCore.Tests {
  public class GameLauncherTests {
    static readonly string Game = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "client", "Game.exe"));

    /// <summary>Records each start and throws the given Win32 errors in turn.</summary>
    static Action<ProcessStartInfo> Starter(List<ProcessStartInfo> started, params int[] errors) {
      return delegate(ProcessStartInfo info) {
        started.Add(info);
        if (started.Count <= errors.Length) throw new Win32Exception(errors[started.Count - 1]);
      };
    }

    [Fact]
    public void StartsTheGameInItsFolder() {
      var started = new List<ProcessStartInfo>();
      Assert.True(GameLauncher.Start(Game, Starter(started)));
      Assert.Single(started);
      Assert.Equal(Game, started[0].FileName);
      Assert.Equal(Path.GetDirectoryName(Game), started[0].WorkingDirectory);
      Assert.False(started[0].UseShellExecute);
    }

    [Fact]
    public void ElevationIsAskedForWhenTheGameNeedsIt() {
      var started = new List<ProcessStartInfo>();
      Assert.True(GameLauncher.Start(Game, Starter(started, 740)));
      Assert.Equal(2, started.Count);
      Assert.True(started[1].UseShellExecute);
      Assert.Equal("runas", started[1].Verb);
    }

    [Fact]
    public void DeclinedElevationReturnsFalseAndOtherErrorsThrow() {
      Assert.False(GameLauncher.Start(Game, Starter(new List<ProcessStartInfo>(), 740, 1223)));
      Assert.Equal(2, Assert.Throws<Win32Exception>(() => GameLauncher.Start(Game, Starter(new List<ProcessStartInfo>(), 2))).NativeErrorCode);
    }

    [Fact]
    public void OnlyAnExeIsStarted() {
      var started = new List<ProcessStartInfo>();
      Assert.Throws<ArgumentException>(() => GameLauncher.Start(Path.ChangeExtension(Game, ".bat"), Starter(started)));
      Assert.Empty(started);
    }
  }
}
