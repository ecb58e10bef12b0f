/*
 * Starts copies of the built executable under mono and checks what each start leaves behind: a
 * running window and a log, an installer renamed to an updater, or an exception file when no
 * display exists. Every test makes its own temp folder with NewExeFolder, which the resolver tests
 * also use. It then starts the process and stops it in a finally block, so a failed assert does
 * not leave mono running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace main_executable.Tests
{
  /// <summary>
  /// Starts a copy of the built main_executable.exe with mono in a temp folder, as a user does.
  /// </summary>
  public class StartupTests
  {
    internal static string NewExeFolder()
    {
      // A random folder name keeps parallel or repeated runs from sharing files.
      var dir = Path.Combine(Path.GetTempPath(), "main_executable_" + Path.GetRandomFileName());
      Directory.CreateDirectory(dir);
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "main_executable.exe"), Path.Combine(dir, "main_executable.exe"));
      return dir;
    }

    private static Process StartExe(string dir, bool withDisplay = true)
    {
      var info = new ProcessStartInfo("mono", "main_executable.exe") { WorkingDirectory = dir, UseShellExecute = false };
      // Without DISPLAY the child process has no X display, so it cannot open the window.
      if (!withDisplay)
        info.EnvironmentVariables.Remove("DISPLAY");
      return Process.Start(info)!;
    }

    private static void WaitFor(Func<bool> condition)
    {
      // Polls up to 100 times at 100 ms, about 10 seconds, and returns quietly on timeout, so the
      // asserts after it report the failure.
      for (var i = 0; i < 100 && !condition(); i++)
        Thread.Sleep(100);
    }

    private static void Stop(Process process)
    {
      if (!process.HasExited)
        process.Kill();
      // Waiting after Kill makes sure the process is gone before the test ends.
      process.WaitForExit();
    }

    [Fact]
    public void Start_OpensMainWindowAndLogs()
    {
      var dir = NewExeFolder();
      var process = StartExe(dir);
      try
      {
        // A fixed wait gives the program time to start and write its log, and a process still
        // alive then shows the window kept it running.
        Thread.Sleep(4000);
        Assert.False(process.HasExited, "the main window should keep the process running");
        // Single requires exactly one log file.
        var log = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "log"), "log_*.txt").Single());
        Assert.Contains("Process entered", log);
        Assert.Contains("Assembly redirector installed", log);
        // With no installer in the folder, no updater may appear.
        Assert.False(File.Exists(Path.Combine(dir, "main_executable-updater.exe")));
      }
      finally
      {
        Stop(process);
      }
    }

    [Fact]
    public void Start_RenamesInstallerToUpdater()
    {
      var dir = NewExeFolder();
      var installer = Path.Combine(dir, "main_executable-installer.exe");
      var updater = Path.Combine(dir, "main_executable-updater.exe");
      File.WriteAllBytes(installer, new byte[] { 1, 2, 3 });
      File.WriteAllBytes(installer + ".config", new byte[] { 4, 5 });
      var process = StartExe(dir);
      try
      {
        WaitFor(() => File.Exists(updater + ".config") && !File.Exists(installer + ".config"));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(updater));
        Assert.Equal(new byte[] { 4, 5 }, File.ReadAllBytes(updater + ".config"));
        Assert.False(File.Exists(installer));
        Assert.False(File.Exists(installer + ".config"));
      }
      finally
      {
        Stop(process);
      }
    }

    [Fact]
    public void Start_WithoutDisplay_WritesExceptionFile()
    {
      var dir = NewExeFolder();
      var process = StartExe(dir, withDisplay: false);
      try
      {
        // Allows up to 20 seconds for the process to end on its own.
        Assert.True(process.WaitForExit(20000), "the process should end when the window cannot open");
        // Single requires exactly one file matching this pattern.
        var text = File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "log"), "exception_*_1.txt").Single());
        Assert.Contains("DISPLAY", text);
      }
      finally
      {
        Stop(process);
      }
    }
  }
}
