/*
 * Checks how ProgramArguments.Parse reads a command line: the comma-separated process lists, the
 * tool and DLL path options, and plain folder arguments.
 */
using System;
using System.IO;
using Xunit;

namespace lockdetector.tests
{
    public class ProgramArgumentsTests
    {
        [Fact]
        public void ProcessListsAreSplitTrimmedAndAccumulated()
        {
            // Entries are trimmed and empty ones dropped, so "a, b,,c" gives a, b, c and "e,"
            // gives e; the second --ignore_process adds d to the list rather than replacing it.
            ProgramArguments arguments = ProgramArguments.Parse(new string[] {
                "--ignore_process=a, b,,c", "--force_check=e,", "--ignore_process=d" });

            Assert.Equal(new object[] { "a", "b", "c", "d" }, arguments.IgnoredProcessList.ToArray());
            Assert.Equal(new object[] { "e" }, arguments.ForceToCheckProcessList.ToArray());
        }

        [Fact]
        public void PathOptionsAreMadeFullAndARepeatOverrides()
        {
            // Relative paths are resolved against the current directory, and the later
            // --registerextensiontool replaces first.
            ProgramArguments arguments = ProgramArguments.Parse(new string[] {
                "--registerextensiontool=first", "--registerextensiontool=tool",
                "--shellextensiondll=ext.dll" });

            Assert.Equal(Path.GetFullPath("tool"), arguments.RegisterExtensionToolPath);
            Assert.Equal(Path.GetFullPath("ext.dll"), arguments.ShellExtensionDllPath);
        }

        [Fact]
        public void OnlyExistingFoldersAreKept()
        {
            string folder = TestFolder.Create();

            // The missing subfolder is dropped without any exception.
            ProgramArguments arguments = ProgramArguments.Parse(new string[] {
                folder, Path.Combine(folder, "missing") });

            Assert.Equal(new object[] { folder }, arguments.DirectoryList.ToArray());
        }

        [Fact]
        public void EmptyArgumentIsRefused()
        {
            // ThrowsAny accepts ArgumentException or any subclass of it.
            Assert.ThrowsAny<ArgumentException>(() => ProgramArguments.Parse(new string[] { "" }));
        }
    }
}
