/*
 * Restarts the current executable as a separate process that leaves the parent's job, starts its
 * own process group and shows no window, with a marker flag added to its command line. A caller
 * first checks its arguments with AlreadyDetached. If that returns false, it calls
 * TrySpawnDetachedCopy, which finds the executable path, rebuilds the command line with the flag
 * first and every other argument quoted, and passes it to NativeCreateDetached.
 * NativeCreateDetached calls CreateProcess through P/Invoke and closes the handles it gets back.
 * Because of the flag, AlreadyDetached returns true inside the copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SelraRen
{
    /// <summary>
    /// Updater, ana masaüstü uygulaması tarafından başlatılmış olabilir.
    /// Kendimizi çocuk süreç olarak mainin Job Object'ine bırakırsak KillOnJobClose
    /// uygulama ölünce onu da öldürür; update sonsuza dek yarım kalır.
    /// Bu sınıf, süreci mümkünse Job'tan kopan <c>CreateBreakawayFromJob</c> ile yeniden başlatır.
    /// </summary>
    internal static class DetachedLaunch
    {
        /// <summary>
        /// Always written first in the child's command line and dropped from the forwarded
        /// arguments, so the child gets it exactly once whether or not the parent already had it.
        /// </summary>
        public const string Arg = "--detached";

        /// <summary>
        /// Breakaway only succeeds when the parent job allows it. Otherwise CreateProcess fails and
        /// TrySpawnDetachedCopy returns false.
        /// </summary>
        private const uint CreateBreakawayFromJob = 0x01000000;
        /// <summary>
        /// DETACHED_PROCESS keeps the child off the parent's console, CREATE_NEW_PROCESS_GROUP
        /// keeps console control events sent to the parent's group from reaching it, and
        /// CREATE_NO_WINDOW stops a new console window from opening.
        /// </summary>
        private const uint DetachedProcess = 0x00000008;
        private const uint CreateNewProcessGroup = 0x00000200;
        private const uint CreateNoWindow = 0x08000000;

        /// <summary>
        /// CharSet.Unicode binds this to the wide-character CreateProcessW, matching the Unicode
        /// layout declared for StartupInfo.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcess(
            string? lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string? lpCurrentDirectory,
            ref StartupInfo lpStartupInfo,
            out ProcessInformation lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// A null array counts as not detached. The flag may appear at any position and in any
        /// letter case, so "--DETACHED" also matches.
        /// </summary>
        public static bool AlreadyDetached(string[] args)
        {
            if (args == null)
                return false;
            foreach (var a in args)
            {
                if (string.Equals(a, Arg, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the detached copy was started, and the caller is expected to exit
        /// then. When it returns false the caller stays in the current process. This method never
        /// exits itself.
        /// </summary>
        public static bool TrySpawnDetachedCopy(string[] args)
        {
            // Any exception from the path lookup, the argument building or the native call becomes
            // false, so the caller keeps running in the current process.
            try
            {
                string? exe = null;
                try
                {
                    // MainModule can throw when the process's own module cannot be read. That
                    // case, and an empty result, fall back to the assembly's location below.
                    exe = Process.GetCurrentProcess().MainModule!.FileName;
                }
                catch
                {
                    exe = null;
                }
                if (string.IsNullOrWhiteSpace(exe))
                    exe = Assembly.GetExecutingAssembly().Location;
                // An empty or missing path ends here with false, before any command line is built.
                if (!File.Exists(exe))
                    return false;

                var sb = new System.Text.StringBuilder();
                sb.Append(Arg);
                if (args != null)
                {
                    foreach (var a in args)
                    {
                        if (string.Equals(a, Arg, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // Each argument is wrapped in quotes, inner quotes become \" and a null
                        // becomes an empty string. For example, args {"a b", "x\"y"} become:
                        // --detached "a b" "x\"y".
                        sb.Append(' ').Append('"').Append((a ?? "").Replace("\"", "\\\"")).Append('"');
                    }
                }

                // The child's working directory is the folder that holds the executable.
                return NativeCreateDetached(exe, sb.ToString(), Path.GetDirectoryName(exe) ?? "");
            }
            catch
            {
                return false;
            }
        }

        private static bool NativeCreateDetached(string exe, string arguments, string workDir)
        {
            // The executable is quoted so that a path containing spaces stays one token; with
            // lpApplicationName set to null, Windows takes the program from this first token.
            var cmd = "\"" + exe + "\" " + arguments;

            var si = new StartupInfo();
            // The API requires cb to hold the structure's byte size.
            si.cb = Marshal.SizeOf(typeof(StartupInfo));
            // Together with wShowWindow these ask for the child's first window to be hidden.
            si.dwFlags = 1; // STARTF_USESHOWWINDOW
            si.wShowWindow = 0; // SW_HIDE

            uint flags = CreateBreakawayFromJob | DetachedProcess | CreateNewProcessGroup | CreateNoWindow;

            // bInheritHandles is false, so no handles of this process pass to the child. A failed
            // call, including a refused breakaway, returns false instead of throwing.
            if (!CreateProcess(null, cmd, IntPtr.Zero, IntPtr.Zero, false, flags, IntPtr.Zero, workDir, ref si, out var pi))
                return false;

            // Only this process's handles to the child are released. The child keeps running, and
            // nothing here waits on it.
            if (pi.hProcess != IntPtr.Zero)
                CloseHandle(pi.hProcess);
            if (pi.hThread != IntPtr.Zero)
                CloseHandle(pi.hThread);

            return true;
        }

        /// <summary>
        /// The field order and types match STARTUPINFOW, and the string fields are marshalled as
        /// wide-character pointers, so no field may be reordered or removed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string? lpReserved;
            public string? lpDesktop;
            public string? lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Filled in by CreateProcess with handles and ids for the new process and its primary
        /// thread.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }
    }
}
