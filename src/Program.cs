using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

using smoothoperator;

namespace main_executable
{
  internal static class Program
  {
    private static int exceptionCounter = 0;
    [ThreadStatic]
    private static bool writingFirstChanceException;

    /// <summary>
    /// Der Haupteinstiegspunkt für die Anwendung.
    /// </summary>
    [STAThread]
    static void Main()
    {
      try
      {
        // Arbeitsverzeichnis korrekt setzen
        Directory.SetCurrentDirectory(new FileInfo(Assembly.GetEntryAssembly()!.Location).Directory!.FullName);

        // Logger initial aufrufen
        Logger.Instance.Log("Process entered");

        // The resolver must be in place before Startup, whose code may need assemblies that only
        // the resolver can find.
        InstallAssemblyRedirector();
        Logger.Instance.Log("Assembly redirector installed");
        Startup();
      }
      catch (Exception e)
      {
        // Write emergency exception file.
        WriteExceptionFile(e.ToString());
      }
    }

    /// <summary>
    /// Installiert eine Methode als Assemblyauflösungsroutine in AppDomain.CurrentDomain
    /// </summary>
    private static void InstallAssemblyRedirector()
    {
      // Cache der nutzerangeforderten Versionen für die entsprechende Assembly
      var loadedAssemblies = new Dictionary<string, Assembly>();
      // Assemblies, die rekursiv angefordert werden, dürfen gerne 1x aus unserem ExecDir angefordert werden. Danach versuchts dann der Framework-Default-AssemblyResolver.
      var recursivelyTriedAssemblies = new HashSet<string>();

      AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
      {
        Logger.Instance.Log("AssemblyResolve " + args.Name);
        // The full name is marked while this request runs and unmarked in finally, so only a
        // nested request for the same name during loading sees it as already tried.
        var alreadyTried = !recursivelyTriedAssemblies.Add(args.Name);
        try
        {
          // Versuche die Assembly über den CWD aufzufinden
          var reqAsmName = new AssemblyName(args.Name);
          var lowerAsmName = reqAsmName.Name!.ToLowerInvariant();
          // Cache keys are lower-cased requested full names, so each requested version has its own entry.
          var cacheKey = args.Name.ToLowerInvariant();

          if (loadedAssemblies.TryGetValue(cacheKey, out Assembly? asm))
            return asm;

          var execDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
          var modulePath = Path.Combine(execDir, reqAsmName.Name + ".dll");

          if (lowerAsmName == "system.collections.immutable")
          {
            string? dllName = null;

            // Only major versions 8 and 6 have a side-by-side copy; any other version, or a
            // missing copy, falls through to the plain DLL in the exe folder.
            if (reqAsmName.Version!.Major == 8)
              dllName = Path.Combine(execDir, "System.Collections.Immutable.v8.dll");
            else if (reqAsmName.Version!.Major == 6)
              dllName = Path.Combine(execDir, "System.Collections.Immutable.v6.dll");

            if (dllName != null && File.Exists(dllName))
            {
              asm = Assembly.LoadFile(dllName);
              loadedAssemblies[cacheKey] = asm;
              return asm;
            }
          }
          else if (lowerAsmName == "system.io.pipelines")
          {
            string? dllName = null;

            // Only major versions 8 and 9 have a side-by-side copy; otherwise the plain DLL in the
            // exe folder is tried.
            if (reqAsmName.Version!.Major == 8)
              dllName = Path.Combine(execDir, "System.IO.Pipelines.v8.dll");
            else if (reqAsmName.Version!.Major == 9)
              dllName = Path.Combine(execDir, "System.IO.Pipelines.v9.dll");

            if (dllName != null && File.Exists(dllName))
            {
              asm = Assembly.LoadFile(dllName);
              loadedAssemblies[cacheKey] = asm;

              return asm;
            }
          }

          if (File.Exists(modulePath))
          {
            // Falls bereits versucht wurde, die Assembly zu suchen, laden wir sie dennoch,
            // aber womöglich unter einem anderen Namen. Das ist theoretisch = DLL-Hell oder Hotplugging!
            // Wenn bereits geladen, sollte eine 2. DLL dieses Namens nicht geladen werden können.
            if (alreadyTried)
            {
              // A nested request for a name already being resolved loads the "_2" copy instead,
              // because a second copy under the same file name would not load alongside the first.
              modulePath = modulePath.Replace(".dll", "_2.dll");
            }

            asm = Assembly.LoadFile(modulePath);
            loadedAssemblies[cacheKey] = asm;
            return asm;
          }
          else
          {
            // Returning null lets the framework's default resolution continue or fail as usual.
            return null;
          }
        }
        catch (Exception ex)
        {
          Console.WriteLine("Fehler im AssemblyResolve-Handler: " + ex.Message);
          return null;
        }
        finally
        {
          if (!alreadyTried)
            recursivelyTriedAssemblies.Remove(args.Name);
        }
      };
    }

    private static void Startup()
    {
      // This runs before the error handlers are attached, so its errors reach only the emergency
      // catch in Main.
      RenameInstallerToUpdater();

      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
      // Every first-chance exception is written to a file, including ones that are caught and
      // handled later.
      AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;

      StartWindowsForms();
    }

    private static void CurrentDomain_FirstChanceException(object? sender, FirstChanceExceptionEventArgs e)
    {
      // An exception thrown while the file is written raises this event again on the same thread;
      // it is neither written nor let out of the handler, so the handler does not recurse.
      if (writingFirstChanceException)
        return;
      writingFirstChanceException = true;
      try
      {
        WriteExceptionFile(e.Exception.ToString());
      }
      catch (Exception) { }
      finally
      {
        writingFirstChanceException = false;
      }
    }

    private static void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
      WriteExceptionFile(e.ExceptionObject.ToString()!);
    }

    private static void WriteExceptionFile(string exceptionText)
    {
      // The counter keeps names unique when several exceptions occur in the same second, on any thread.
      var exceptionNumber = Interlocked.Increment(ref exceptionCounter);
      var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
      if (!Directory.Exists(logDir))
        Directory.CreateDirectory(logDir);
      var targetFilePath = Path.Combine(logDir, $"exception_{DateTime.Now:yyyy-MM-dd-HH-mm-ss}_{exceptionNumber}.txt");
      File.WriteAllText(targetFilePath, exceptionText);
    }

    private static void StartWindowsForms()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.Run(new MainForm());
    }

    private static void RenameInstallerToUpdater()
    {
      var exeFile = new FileInfo(Assembly.GetEntryAssembly()!.Location);
      var exeFilename = Path.GetFileNameWithoutExtension(exeFile.FullName);

      // A file "X-installer.exe" next to "X.exe" is the trigger; without it nothing is killed or
      // renamed.
      var newExeFile = new FileInfo(exeFile.FullName.Replace(".exe", "-installer.exe"));

      if (!newExeFile.Exists)
        return;

      // Alle alten Instanzen des Updaters beenden
      Process.GetProcessesByName(exeFilename + "-updater").ToList().ForEach(p => p.Kill());
      // Both name forms are queried; processes are listed by name without the extension.
      Process.GetProcessesByName(exeFilename + "-updater.exe").ToList().ForEach(p => p.Kill());

      // Alle alten Instanzen des Installers beenden
      Process.GetProcessesByName(exeFilename + "-installer").ToList().ForEach(p => p.Kill());
      Process.GetProcessesByName(exeFilename + "-installer.exe").ToList().ForEach(p => p.Kill());

      try
      {
        string newUpdaterPath = newExeFile.FullName.Replace("-installer.exe", "-updater.exe");
        File.Copy(newExeFile.FullName, newUpdaterPath, true);

        var configFile = new FileInfo(newExeFile.FullName + ".config");
        try
        {
          // The copy has already succeeded, so a failed delete leaves the installer behind and the
          // rename runs again on the next start.
          newExeFile.Delete();
        }
        catch { }            // Wird manchmal noch von Explorer festgehalten?!

        if (configFile.Exists)
        {
          File.Copy(configFile.FullName, newUpdaterPath + ".config", true);
          configFile.Delete();
        }
      }
      catch (Exception) { }
    }
  }
}
