/*
 * Supports cashier login and the customer-facing second screen. PosLoginUserItem carries an
 * operator's identifiers for a login list, and PosPinHashHelper hashes and checks PINs as Base64
 * SHA-256 text. CustomerDisplayService keeps a single display form reference: it opens the form on
 * the first non-primary monitor when the setting is on and pushes cart and branding data into it.
 * It closes the form when the setting is off, when no second monitor is found, or on shutdown. A
 * lock guards that reference, and display events are written through CustomerDisplayLog to a UTF-8
 * log.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace BrilaTro.Services
{
    /// <summary>POS kasiyer girişi kullanıcı öğesi.</summary>
    public sealed class PosLoginUserItem
    {
        public int LocalOperatorId { get; set; }
        public string AdSoyad { get; set; }
        public string YetkiGrubuAdi { get; set; }
        public string CloudPersonelId { get; set; }
        public string CloudKullaniciId { get; set; }

        /// <summary>
        /// Returns the full name, or an empty string when it is null, so list controls that show
        /// items through ToString never fall back to the type name.
        /// </summary>
        public override string ToString()
        {
            return AdSoyad ?? string.Empty;
        }
    }

    /// <summary>PIN için SHA256-base64 özet.</summary>
    public static class PosPinHashHelper
    {
        /// <summary>
        /// Trims the PIN, encodes it as UTF-8 and returns the 44-character Base64 text of its
        /// 32-byte SHA-256 digest. Null, empty or whitespace input returns null. For example, "
        /// 1234 " and "1234" give the same hash because of the trim.
        /// </summary>
        public static string ComputeHash(string pin)
        {
            if (string.IsNullOrWhiteSpace(pin))
            {
                return null;
            }

            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(pin.Trim());
                var hash = sha.ComputeHash(bytes);
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Blank input on either side is rejected before hashing, so a missing stored hash never
        /// matches. The comparison is ordinal against the trimmed stored value, which matters
        /// because Base64 is case-sensitive.
        /// </summary>
        public static bool VerifyPin(string pin, string storedHash)
        {
            if (string.IsNullOrWhiteSpace(pin) || string.IsNullOrWhiteSpace(storedHash))
            {
                return false;
            }

            return string.Equals(ComputeHash(pin), storedHash.Trim(), StringComparison.Ordinal);
        }
    }

    /// <summary>Çift ekran kasa — notepad tanı log (UTF-8).</summary>
    internal static class CustomerDisplayLog
    {
        /// <summary>
        /// Serialises writers so lines from concurrent calls do not interleave in the shared log
        /// file.
        /// </summary>
        private static readonly object Sync = new object();

        private static string LogPath =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrilaTro",
                "logs",
                "customer-display.log");

        public static void Write(string message)
        {
            try
            {
                var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture) + " | " +
                           (message ?? string.Empty);
                lock (Sync)
                {
                    // The directory is created on every write so logging works on first use;
                    // creating a directory that already exists does nothing.
                    var dir = System.IO.Path.GetDirectoryName(LogPath);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }

                    SafeFileLogger.AppendText(LogPath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // tanılama POS'u bloke etmez
            }
        }
    }

    public static class CustomerDisplayService
    {
        /// <summary>
        /// Guards _instance. Public members copy the reference under this lock and then call the
        /// form outside it.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly AppSettingsService Settings = new AppSettingsService();
        private static Forms.FrmCustomerDisplay _instance;
        /// <summary>
        /// Last non-empty company name seen. It is used when both name settings are empty or
        /// reading them throws.
        /// </summary>
        private static string _cachedCompanyName = string.Empty;

        /// <summary>
        /// Read from settings on every access, so toggling the setting affects the next call
        /// without a restart.
        /// </summary>
        public static bool IsEnabled => Settings.GetBool("CustomerDisplayEnabled", false);

        /// <summary>Birincil olmayan ilk ekranı döndürür; ikinci ekran yoksa null.</summary>
        public static Screen TryFindSecondaryScreen()
        {
            var screens = Screen.AllScreens;
            if (screens == null || screens.Length < 2)
            {
                return null;
            }

            // Returns the first non-primary screen in the system's enumeration order. With three
            // monitors, the customer display goes to whichever non-primary one is listed first.
            foreach (var s in screens)
            {
                if (s != null && !s.Primary)
                {
                    return s;
                }
            }

            return null;
        }

        public static bool IsOpen
        {
            get
            {
                lock (Sync)
                {
                    // A form that exists but is hidden counts as not open.
                    return _instance != null && !_instance.IsDisposed && _instance.Visible;
                }
            }
        }

        /// <summary>
        /// Priority is the display-specific setting, then the general company setting, then the
        /// last cached name, then a built-in default. For example, a blank display setting and a
        /// general setting of X returns X and caches it; if a later settings read throws, X still
        /// comes from the cache.
        /// </summary>
        public static string ResolveCompanyName()
        {
            try
            {
                var fromDisplay = (Settings.GetValue("CustomerDisplayCompanyName", null) ?? string.Empty).Trim();
                if (fromDisplay.Length > 0)
                {
                    _cachedCompanyName = fromDisplay;
                    return fromDisplay;
                }

                var fromGeneral = (Settings.GetValue("FirmaAdi", null) ?? string.Empty).Trim();
                if (fromGeneral.Length > 0)
                {
                    _cachedCompanyName = fromGeneral;
                    return fromGeneral;
                }
            }
            catch
            {
                // fallback below
            }

            return string.IsNullOrWhiteSpace(_cachedCompanyName) ? "PelvaZa POS" : _cachedCompanyName.Trim();
        }

        public static string ResolveFooterMessage()
        {
            try
            {
                return (Settings.GetValue("CustomerDisplayFooterMessage", null) ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A non-blank name is saved as the general company setting, but is cached only when no
        /// display-specific override exists. Branding is refreshed either way, even when a blank
        /// name skips the save.
        /// </summary>
        public static void UpdateCompanyName(string companyName)
        {
            var name = (companyName ?? string.Empty).Trim();
            if (name.Length > 0)
            {
                try
                {
                    Settings.Upsert("FirmaAdi", name);
                }
                catch
                {
                    // ignore
                }

                // Display-specific name override takes priority; only cache the general name.
                if (string.IsNullOrWhiteSpace(Settings.GetValue("CustomerDisplayCompanyName", null)))
                {
                    _cachedCompanyName = name;
                }
            }

            RefreshBrandingFromSettings();
        }

        public static void UpdateFooterMessage(string footerMessage)
        {
            try
            {
                Settings.Upsert("CustomerDisplayFooterMessage", (footerMessage ?? string.Empty).Trim());
            }
            catch
            {
                // ignore
            }

            RefreshBrandingFromSettings();
        }

        /// <summary>
        /// Does nothing when the feature is off or the form is missing, disposed or hidden.
        /// Otherwise it recomputes the name and footer from settings and applies them.
        /// </summary>
        public static void RefreshBrandingFromSettings()
        {
            if (!IsEnabled)
            {
                return;
            }

            Forms.FrmCustomerDisplay form;
            lock (Sync)
            {
                form = _instance;
            }

            if (form == null || form.IsDisposed || !form.Visible)
            {
                return;
            }

            form.ApplyBranding(ResolveCompanyName(), ResolveFooterMessage());
        }

        /// <summary>
        /// A null view clears the cart instead. A missing company name or footer is filled in on
        /// the caller's own view object before it reaches the form.
        /// </summary>
        public static void UpdateCart(Models.CustomerDisplayCartView view)
        {
            if (!IsEnabled)
            {
                return;
            }

            Forms.FrmCustomerDisplay form;
            lock (Sync)
            {
                form = _instance;
            }

            if (form == null || form.IsDisposed || !form.Visible)
            {
                return;
            }

            if (view == null)
            {
                ClearCart();
                return;
            }

            if (string.IsNullOrWhiteSpace(view.CompanyName))
            {
                view.CompanyName = ResolveCompanyName();
            }

            if (string.IsNullOrWhiteSpace(view.FooterMessage))
            {
                view.FooterMessage = ResolveFooterMessage();
            }

            form.ApplyCart(view);
        }

        public static void ClearCart()
        {
            if (!IsEnabled)
            {
                return;
            }

            Forms.FrmCustomerDisplay form;
            lock (Sync)
            {
                form = _instance;
            }

            if (form == null || form.IsDisposed || !form.Visible)
            {
                return;
            }

            form.ClearCart(ResolveCompanyName(), ResolveFooterMessage());
        }

        /// <summary>
        /// SetActiveCart and UpdateTotals both forward unchanged to UpdateCart, so all three behave
        /// the same.
        /// </summary>
        public static void SetActiveCart(Models.CustomerDisplayCartView view)
        {
            UpdateCart(view);
        }

        public static void UpdateTotals(Models.CustomerDisplayCartView view)
        {
            UpdateCart(view);
        }

        /// <summary>
        /// Makes the open-or-close decision while holding the lock, logging the monitor layout
        /// first. Branding is refreshed after the lock is released and only takes effect if a
        /// visible form resulted.
        /// </summary>
        public static void ApplyFromSettings()
        {
            lock (Sync)
            {
                var enabled = IsEnabled;
                LogMonitorSnapshot(enabled);

                if (!enabled)
                {
                    CloseInternal("setting-disabled");
                    return;
                }

                var secondary = TryFindSecondaryScreen();
                if (secondary == null)
                {
                    CustomerDisplayLog.Write("Customer display enabled but secondary monitor was not found. screenCount=" + Screen.AllScreens.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // A missing second monitor closes any open display rather than placing it on
                    // the primary screen.
                    CloseInternal("no-secondary");
                    return;
                }

                EnsureOpenOnSecondary(secondary);
            }

            RefreshBrandingFromSettings();
        }

        /// <summary>
        /// Closes and disposes any display form under the lock, logging the reason shutdown.
        /// </summary>
        public static void Shutdown()
        {
            lock (Sync)
            {
                CloseInternal("shutdown");
            }
        }

        /// <summary>
        /// Reuses a live form by repositioning it and reapplying branding. Otherwise it creates a
        /// new form, registers a close handler, records the form and shows it with an empty cart.
        /// Its only caller, ApplyFromSettings, already holds Sync.
        /// </summary>
        private static void EnsureOpenOnSecondary(Screen secondary)
        {
            if (secondary == null || secondary.Primary)
            {
                return;
            }

            if (_instance != null && !_instance.IsDisposed)
            {
                PlaceAndShow(_instance, secondary);
                _instance.ApplyBranding(ResolveCompanyName(), ResolveFooterMessage());
                return;
            }

            var form = new Forms.FrmCustomerDisplay();
            // The handler clears _instance only if it still points at this form, so a closing
            // older form cannot wipe out a newer one. C# locks are re-entrant, so the handler can
            // also take Sync when Close runs on a thread that already holds it.
            form.FormClosed += (_, __) =>
            {
                lock (Sync)
                {
                    if (ReferenceEquals(_instance, form))
                    {
                        _instance = null;
                    }
                }
            };

            _instance = form;
            PlaceAndShow(form, secondary);
            form.ClearCart(ResolveCompanyName(), ResolveFooterMessage());
        }

        /// <summary>
        /// Positions the form with PlaceOnScreen, then either shows a hidden form or resets a
        /// visible form's bounds to the full secondary screen area.
        /// </summary>
        private static void PlaceAndShow(Forms.FrmCustomerDisplay form, Screen secondary)
        {
            form.PlaceOnScreen(secondary);
            if (!form.Visible)
            {
                form.Show();
            }
            else
            {
                form.Bounds = secondary.Bounds;
            }

            CustomerDisplayLog.Write(
                string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "CustomerDisplay opened on secondary DeviceName={0} Bounds={1},{2} {3}x{4}",
                    secondary.DeviceName ?? "?",
                    secondary.Bounds.X,
                    secondary.Bounds.Y,
                    secondary.Bounds.Width,
                    secondary.Bounds.Height));
        }

        /// <summary>
        /// _instance is cleared before Close, so the FormClosed handler sees a different reference
        /// and leaves the field alone. An exception while closing is logged and the field is
        /// cleared again.
        /// </summary>
        private static void CloseInternal(string reason)
        {
            if (_instance == null)
            {
                return;
            }

            try
            {
                var form = _instance;
                _instance = null;
                if (!form.IsDisposed)
                {
                    form.Close();
                    form.Dispose();
                }

                CustomerDisplayLog.Write("CustomerDisplay closed reason=" + reason);
            }
            catch (Exception ex)
            {
                CustomerDisplayLog.Write("CustomerDisplay close error=" + ex.Message);
                _instance = null;
            }
        }

        /// <summary>
        /// Logs whether the feature is on, the screen count, the primary screen, and each
        /// non-primary screen's device name and bounds, one line each.
        /// </summary>
        private static void LogMonitorSnapshot(bool enabled)
        {
            var screens = Screen.AllScreens ?? Array.Empty<Screen>();
            CustomerDisplayLog.Write(
                "CustomerDisplayEnabled=" + (enabled ? "true" : "false") +
                " screenCount=" + screens.Length.ToString(System.Globalization.CultureInfo.InvariantCulture));

            var primary = Screen.PrimaryScreen;
            if (primary != null)
            {
                CustomerDisplayLog.Write(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Primary DeviceName={0} Bounds={1},{2} {3}x{4}",
                        primary.DeviceName ?? "?",
                        primary.Bounds.X,
                        primary.Bounds.Y,
                        primary.Bounds.Width,
                        primary.Bounds.Height));
            }

            foreach (var s in screens)
            {
                if (s == null || s.Primary)
                {
                    continue;
                }

                CustomerDisplayLog.Write(
                    string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "Secondary DeviceName={0} Bounds={1},{2} {3}x{4}",
                        s.DeviceName ?? "?",
                        s.Bounds.X,
                        s.Bounds.Y,
                        s.Bounds.Width,
                        s.Bounds.Height));
            }
        }
    }
}
