/*
 * Each test builds throwaway folders of saved dynamic assemblies, writes a task descriptor beside
 * TaskLoader.exe and runs it under mono as a child process, reading what it prints. The
 * coordinator prints one line per loaded module, so the tests compare those lines in order and
 * then check whether the process stays up or fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

namespace TaskLoader.Tests
{
    // Each test starts TaskLoader.exe under mono from this folder, as the README runs it.
    public class TaskLoaderTests
    {
        private static string here = AppDomain.CurrentDomain.BaseDirectory;

        private static string MakeFolder(params string[] modules)
        {
            // A new GUID-named temp folder per call keeps the folders of one test from sharing
            // files.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            foreach (string module in modules)
            {
                AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(module), AssemblyBuilderAccess.Save, folder);
                ab.DefineDynamicModule(module + ".dll");
                ab.Save(module + ".dll");
            }
            return folder;
        }

        private static Process Start(string task, string searchPath, params string[] modules)
        {
            // The XML follows the TaskDescriptor fields, which the coordinator reads from the
            // task's .xml in the working folder; search folders are joined with ';'.
            File.WriteAllText(Path.Combine(here, task + ".xml"), "<TaskDescriptor><SearchPath>" + searchPath + "</SearchPath><Modules><string>"
                + string.Join("</string><string>", modules) + "</string></Modules></TaskDescriptor>");
            ProcessStartInfo info = new ProcessStartInfo("mono", "TaskLoader.exe " + task + " 1");
            info.WorkingDirectory = here;
            info.UseShellExecute = false;
            // Redirected so the tests can read the loader's output and errors as text.
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            return Process.Start(info);
        }

        [Fact]
        public void LoadsEachModuleFromTheFirstFolderThatHoldsItAndKeepsRunning()
        {
            string first = MakeFolder("Alpha", "Beta");
            string second = MakeFolder("Beta", "Gamma");
            // Beta lies in both folders and must come from the first; the names are given as a
            // full name, a plain name and a file name.
            using (Process loader = Start("found", first + ";" + second, "Alpha, Version=0.0.0.0", "Beta", "Gamma.dll"))
            {
                try
                {
                    Assert.Equal("found: " + Path.Combine(first, "Alpha.dll"), loader.StandardOutput.ReadLine());
                    Assert.Equal("found: " + Path.Combine(first, "Beta.dll"), loader.StandardOutput.ReadLine());
                    Assert.Equal("found: " + Path.Combine(second, "Gamma.dll"), loader.StandardOutput.ReadLine());
                    // Still running after one second counts as success; the finally kills it.
                    Assert.False(loader.WaitForExit(1000));
                }
                finally
                {
                    loader.Kill();
                }
            }
        }

        [Fact]
        public void MissingModuleEndsTheLoaderWithAnError()
        {
            using (Process loader = Start("missing", MakeFolder(), "Delta"))
            {
                // Reading stderr to its end before waiting keeps a full pipe from stalling the
                // child.
                string error = loader.StandardError.ReadToEnd();
                loader.WaitForExit();
                Assert.NotEqual(0, loader.ExitCode);
                Assert.Contains("Could not find assembly Delta", error);
            }
        }
    }
}
