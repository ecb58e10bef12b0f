/*
 * Checks that the executable's assembly redirector finds DLLs in the executable's own folder, both
 * side-by-side copies of System.IO.Pipelines and a plain DLL. The test fills a temp folder with a
 * copy of the exe, two copies of Pipelines whose file names carry a version suffix, and an emitted
 * empty assembly. It then loads that exe and calls its private static InstallAssemblyRedirector by
 * reflection before it loads anything by name.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace main_executable.Tests
{
  public class AssemblyResolverTests
  {
    private const string Pipelines = "System.IO.Pipelines, Culture=neutral, PublicKeyToken=cc7b13ffcd2ddd51, Version=";

    /// <summary>
    /// Installs the resolver of an exe copy in a temp folder, so that default probing of the test's
    /// own folder does not find the DLLs placed beside that copy.
    /// </summary>
    [Fact]
    public void Resolver_LoadsSideBySideCopiesAndPlainDlls()
    {
      var dir = StartupTests.NewExeFolder();
      foreach (var copy in new[] { "System.IO.Pipelines.v8.dll", "System.IO.Pipelines.v9.dll" })
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, copy), Path.Combine(dir, copy));
      // A GUID in the name gives an assembly name that no earlier load or probe can already know.
      var plainName = "Plain" + Guid.NewGuid().ToString("N");
      // With Save access and a directory, Save writes the DLL into the temp folder beside the exe
      // copy.
      var builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(plainName), AssemblyBuilderAccess.Save, dir);
      builder.DefineDynamicModule(plainName, plainName + ".dll");
      builder.Save(plainName + ".dll");

      var exe = Assembly.LoadFile(Path.Combine(dir, "main_executable.exe"));
      exe.GetType("main_executable.Program")!.GetMethod("InstallAssemblyRedirector", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);

      // Each requested version must come back as exactly that version, not as whichever copy loads
      // first.
      Assert.Equal(new Version(9, 0, 0, 0), Assembly.Load(Pipelines + "9.0.0.0").GetName().Version);
      Assert.Equal(new Version(8, 0, 0, 0), Assembly.Load(Pipelines + "8.0.0.0").GetName().Version);
      Assert.Equal(Path.Combine(dir, plainName + ".dll"), Assembly.Load(plainName).Location);
      // Unknown names, and a Pipelines version with no copy, must still fail as before.
      Assert.Throws<FileNotFoundException>(() => Assembly.Load("NoSuchAssembly" + Guid.NewGuid().ToString("N")));
      Assert.Throws<FileNotFoundException>(() => Assembly.Load(Pipelines + "7.0.0.0"));
    }
  }
}
