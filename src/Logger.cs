/*
 * A single shared instance appends timestamped lines to one log file, named by its creation time
 * in a log folder under the application base directory, and retries writes that fail.
 */
using System;
using System.Threading;
using System.IO;

namespace main_executable
{
  public class Logger
  {
    public static readonly Logger Instance = new Logger();

    public readonly string FilePath;

    private Logger()
    {
      var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
      if (!Directory.Exists(path))
        Directory.CreateDirectory(path);

      FilePath = Path.Combine(path, $"log_{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.txt");
    }

    public void Log(string message)
    {
      int retryCount = 0;
      while (retryCount < 10)
      {
        try
        {
          File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.ff} - {message}\r\n");
        }
        catch
        {
          // The waits grow 0, 100, … 900 ms, and after ten failed attempts the message is dropped
          // without an error.
          Thread.Sleep(retryCount * 100);
          retryCount++;
          continue;
        }
        break;
      }
    }
  }
}
