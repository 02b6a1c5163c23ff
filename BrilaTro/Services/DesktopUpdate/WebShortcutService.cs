/*
 * Finds a Chrome or Edge executable by trying a fixed list of Windows and Linux install paths in
 * order. Apply then either deletes the desktop launcher or writes one that runs that browser with
 * --app pointed at the configured cloud address. Apply reports each outcome as a string, where
 * null means success, and logs it through DesktopUpdateLog.
 */
using System;
using System.IO;
using System.Linq;

namespace BrilaTro.Services.DesktopUpdate
{
    /// <summary>
    /// The desktop shortcut "OblaLia POS Web": it opens the cloud address (CloudBaseUrl) in the
    /// chosen browser's app window. None removes it. A Windows shortcut (.lnk) is written through
    /// the shell; elsewhere a .desktop launcher.
    /// </summary>
    public static class WebShortcutService
    {
        public const string ShortcutName = "OblaLia POS Web";

        public static string FindChromeExe()
        {
            // Paths are tried in the listed order and the first existing file wins, so a Program
            // Files install is picked before the per-user copy under LocalApplicationData.
            return FirstExisting(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
                @"C:\Program Files\Google\Chrome\Application\chrome.exe",
                @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe"),
                "/usr/bin/google-chrome", "/usr/bin/chromium", "/usr/bin/chromium-browser");
        }

        public static string FindEdgeExe()
        {
            return FirstExisting(
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
                "/usr/bin/microsoft-edge", "/usr/bin/microsoft-edge-stable");
        }

        /// <summary>Creates (Chrome, Edge) or removes (None) the shortcut; null on success, else the reason.</summary>
        public static string Apply(WebShortcutChoice choice)
        {
            // Shell, COM and IO exceptions are all caught and turned into a message, so callers
            // only check the return value for null.
            try
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrWhiteSpace(desktop))
                    return "Masaüstü klasörü bulunamadı.";
                // Removal builds the same platform-specific name as creation, so None deletes the
                // kind of file this platform would write.
                bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
                var path = Path.Combine(desktop, ShortcutName + (windows ? ".lnk" : ".desktop"));

                // A shortcut that is already absent is not an error: None still logs and returns
                // null.
                if (choice == WebShortcutChoice.None)
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    DesktopUpdateLog.Write("WEB_SHORTCUT", "removed");
                    return null;
                }

                // Every choice other than Edge uses the Chrome lookup.
                var browser = choice == WebShortcutChoice.Edge ? FindEdgeExe() : FindChromeExe();
                if (string.IsNullOrEmpty(browser))
                    return (choice == WebShortcutChoice.Edge ? "Microsoft Edge" : "Google Chrome") + " bulunamadı.";
                var url = CloudApiSettings.GetCloudBaseUrl(new AppSettingsService());
                if (!CloudApiSettings.HasValidCloudBaseUrl(new AppSettingsService()))
                    return "Bulut adresi (CloudBaseUrl) tanımlı değil.";
                // The address is quoted so it reaches the browser as one argument after --app.
                var arguments = "--app=\"" + url + "\"";

                Directory.CreateDirectory(desktop);
                if (windows)
                {
                    // WScript.Shell is created late-bound from its ProgID, so dynamic dispatch
                    // drives CreateShortcut and Save without a compiled interop reference.
                    dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                    dynamic link = shell.CreateShortcut(path);
                    link.TargetPath = browser;
                    link.Arguments = arguments;
                    link.Description = ShortcutName;
                    link.Save();
                }
                else
                {
                    // The browser path is quoted in Exec so a path with spaces stays one token,
                    // and Terminal=false keeps a console from opening.
                    File.WriteAllText(path, "[Desktop Entry]\nType=Application\nName=" + ShortcutName + "\nExec=\"" + browser + "\" " + arguments + "\nTerminal=false\n");
                }

                DesktopUpdateLog.Write("WEB_SHORTCUT", "created " + choice);
                return null;
            }
            catch (Exception ex)
            {
                DesktopUpdateLog.Write("WEB_SHORTCUT", "apply-fail " + ex.GetType().Name);
                return "Web kısayolu oluşturulamadı: " + ex.Message;
            }
        }

        /// <summary>
        /// Null or empty candidates are skipped. Null comes back when no file exists, and Apply
        /// turns that into a "not found" message.
        /// </summary>
        private static string FirstExisting(params string[] paths)
        {
            return paths.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));
        }
    }
}
