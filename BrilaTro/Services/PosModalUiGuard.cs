/*
 * Scans Application.OpenForms to decide whether main POS work should be held back, which happens
 * while any visible, undisposed definitions form, products form or modal form is open. It also
 * pushes a local-database merge to open products forms.
 */
using System.Linq;
using System.Windows.Forms;
using BrilaTro.Forms;

namespace BrilaTro.Services
{
    /// <summary>Tanımlamalar/ürünler ekranı veya başka bir modal pencere açıkken ana POS ekranındaki işlemlerin engellenip engellenmeyeceğini belirler.</summary>
    internal static class PosModalUiGuard
    {
        /// <summary>
        /// Any visible modal form counts, not only the two named types; an exception while
        /// enumerating open forms yields false.
        /// </summary>
        public static bool IsDefinitionsSessionBlockingMainFormWork()
        {
            try
            {
                foreach (Form open in Application.OpenForms)
                {
                    if (open == null || open.IsDisposed || !open.Visible)
                        continue;
                    if (open is FrmTanimlamalar || open is FrmUrunler)
                        return true;
                    if (open.Modal)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        public static bool IsProductsFormOpen()
        {
            try
            {
                return Application.OpenForms.OfType<FrmUrunler>().Any(f => f != null && !f.IsDisposed && f.Visible);
            }
            catch
            {
                return false;
            }
        }

        public static void NotifyOpenProductsFormsInboundRefresh()
        {
            try
            {
                // The open products forms merge one after another; the try wraps the whole loop,
                // so an exception from one form skips the forms after it.
                foreach (FrmUrunler p in Application.OpenForms.OfType<FrmUrunler>())
                {
                    if (p != null && !p.IsDisposed && p.Visible)
                         p.MergeInboundProductsFromLocalDb();
                }
            }
            catch
            {
            }
        }
    }
}
