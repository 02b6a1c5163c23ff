/*
 * These tests drive the updater's private static Main through reflection, with --detached
 * prepended to every argument list. They run against an install folder under a new temp root that
 * holds an app.dll with known text and a shell-script BrilaTro.exe. Zips built here are judged by
 * exit code and by the files left in the folder: a digest mismatch, a package whose exe version
 * differs from --to and is rolled back and then recovered, and SafeZipExtract's handling of
 * climbing entries and of a single root folder. The extern alias keeps the updater assembly's
 * types apart from same-named types elsewhere.
 */
extern alias updater;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;
using SafeZipExtract = updater::BrilaTro.UpdateShared.SafeZipExtract;
using UpdatePaths = updater::BrilaTro.UpdateShared.UpdatePaths;

namespace BrilaTro.Tests
{
    /// <summary>The updater's Main, run in-process as the already-detached copy, on folders and packages made here.</summary>
    [Collection("Updater")]
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Every file made here lives under this root, which Dispose deletes; errors while deleting
        /// are ignored.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "selraren-" + Guid.NewGuid().ToString("N"));
        private readonly string _target;

        public UpdaterTests()
        {
            _target = Path.Combine(_root, "install");
            Directory.CreateDirectory(_target);
            File.WriteAllText(Path.Combine(_target, "app.dll"), "old library");
            // The old main exe: a script that exits at once, so the restart after a rollback is harmless.
            string exe = Path.Combine(_target, "BrilaTro.exe");
            File.WriteAllText(exe, "#!/bin/sh\nexit 0\n");
            // The script gets the execute bit where chmod is available; failures are ignored.
            TryChmodExecutable(exe);
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch { }
        }

        private static int RunUpdater(params string[] args)
        {
            // Passing true makes GetType throw, rather than return null, if SelraRen.Program is
            // absent.
            Type program = typeof(SafeZipExtract).Assembly.GetType("SelraRen.Program", true);
            MethodInfo main = program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // For example, ("--zip", "a.zip") becomes ("--detached", "--zip", "a.zip").
            string[] all = new string[args.Length + 1];
            all[0] = "--detached";
            Array.Copy(args, 0, all, 1, args.Length);
            // The int that Main returns is the exit code the tests compare.
            return (int)main.Invoke(null, new object[] { all });
        }

        private string MakeZip(string name, Action<ZipArchive> fill)
        {
            string path = Path.Combine(_root, name);
            // Disposing the archive writes its central directory, so the file is complete before
            // the path is returned.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
                fill(zip);
            return path;
        }

        private static void AddText(ZipArchive zip, string entry, string text)
        {
            // Disposing the writer flushes the text into the entry.
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(entry).Open()))
                w.Write(text);
        }

        private static string Sha256Hex(string path)
        {
            // Lower-case hex digest without dashes: BitConverter yields "AB-CD", which becomes
            // "abcd".
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        private static void TryChmodExecutable(string path)
        {
            try
            {
                // Waits at most 5 seconds for chmod to finish.
                using (var p = System.Diagnostics.Process.Start("chmod", "+x \"" + path + "\"")) p.WaitForExit(5000);
            }
            catch { }
        }

        [Fact]
        public void Hash_mismatch_leaves_the_target_untouched()
        {
            string zip = MakeZip("bad.zip", z => AddText(z, "app.dll", "new library"));
            // The --sha256 value differs from the zip's real digest; the test expects exit code 5
            // and an untouched app.dll.
            int code = RunUpdater("--zip", zip, "--sha256", new string('0', 64), "--from", "1.0.0", "--to", "2.0.0",
                "--target", _target, "--exe", "BrilaTro.exe", "--pid", "0");
            Assert.Equal(5, code);
            Assert.Equal("old library", File.ReadAllText(Path.Combine(_target, "app.dll")));
        }

        [Fact]
        public void Package_with_another_exe_version_is_rolled_back_and_the_backup_can_be_restored()
        {
            // The package's main exe is the updater's own build (version 1.0.0), not the 2.0.0 that --to names.
            string realExe = typeof(SafeZipExtract).Assembly.Location;
            string zip = MakeZip("wrong-version.zip", z =>
            {
                // Both entries sit under publish/, a single root folder.
                z.CreateEntryFromFile(realExe, "publish/BrilaTro.exe");
                AddText(z, "publish/app.dll", "new library");
            });
            // Here the digest is the real one, so only the exe version is wrong.
            int code = RunUpdater("--zip", zip, "--sha256", Sha256Hex(zip), "--from", "1.0.0", "--to", "2.0.0",
                "--target", _target, "--exe", "BrilaTro.exe", "--pid", "0");
            // Code 10, together with the old app.dll and the script exe, shows that the install
            // was put back.
            Assert.Equal(10, code);
            Assert.Equal("old library", File.ReadAllText(Path.Combine(_target, "app.dll")));
            Assert.StartsWith("#!/bin/sh", File.ReadAllText(Path.Combine(_target, "BrilaTro.exe")));

            // The rollback mode puts the backup of --from back over whatever is in the target.
            Assert.True(Directory.Exists(UpdatePaths.BackupVersionDirectory("1.0.0")));
            // Overwriting app.dll imitates an interrupted copy before --recover runs.
            File.WriteAllText(Path.Combine(_target, "app.dll"), "half-copied");
            code = RunUpdater("--recover", "--from", "1.0.0", "--to", "2.0.0", "--target", _target, "--exe", "BrilaTro.exe", "--pid", "0");
            // Recovery must return 0 and restore app.dll from the 1.0.0 backup.
            Assert.Equal(0, code);
            Assert.Equal("old library", File.ReadAllText(Path.Combine(_target, "app.dll")));
        }

        [Fact]
        public void Zip_entries_that_climb_out_are_refused_and_a_single_root_folder_is_stripped()
        {
            string dest = Path.Combine(_root, "out");
            string evil = MakeZip("evil.zip", z =>
            {
                AddText(z, "ok.txt", "x");
                // If it were written, this entry would land in _root, next to out.
                AddText(z, "../escaped.txt", "x");
            });
            // The test expects a non-null result for an archive with an entry that climbs out.
            Assert.NotNull(SafeZipExtract.ExtractToDirectory(evil, dest));
            Assert.False(File.Exists(Path.Combine(_root, "escaped.txt")));

            string wrapped = MakeZip("wrapped.zip", z =>
            {
                AddText(z, "pkg/a.txt", "a");
                AddText(z, "pkg/sub/b.txt", "b");
            });
            // A null result, with a.txt at the top of dest and b.txt under sub, shows that the
            // single pkg folder was stripped from every path.
            Assert.Null(SafeZipExtract.ExtractToDirectory(wrapped, dest));
            Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "a.txt")));
            Assert.True(File.Exists(Path.Combine(dest, "sub", "b.txt")));
        }
    }
}
