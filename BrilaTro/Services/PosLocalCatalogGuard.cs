using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using BrilaTro.Data;

namespace BrilaTro.Services
{
    /// <summary>
    /// Yerel ürün kataloğu varsa BootstrapCompleted bayrağını onarır;
    /// boş DB ile takılı kalmayı önler (hard stuck önleme).
    /// </summary>
    public static class PosLocalCatalogGuard
    {
        public static bool HasLocalProducts()
        {
            try
            {
                using (var conn = LocalDbContext.CreateOpenConnection())
                using (var cmd = conn.CreateCommand())
                {
                    // Rows with a null IsActive count as active.
                    cmd.CommandText = "SELECT COUNT(1) FROM Products WHERE COALESCE(IsActive, 1) != 0;";
                    var count = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                    return count > 0;
                }
            }
            catch
            {
                // Any failure, such as a missing table or locked file, reads as "no products", so
                // the bootstrap flag is never set on error.
                return false;
            }
        }

        /// <summary>Ürün tablosu doluysa bootstrap tamam sayılıp sales gate serbest bırakılır.</summary>
        public static void EnsureBootstrapFromLocalCatalog(AppSettingsService settings)
        {
            // Nothing happens when bootstrap is already complete; this only moves the flag from
            // unset to "1".
            if (settings == null || PosBootstrapGuard.IsBootstrapCompleted(settings))
                return;
            if (!HasLocalProducts())
                return;
            try
            {
                settings.Upsert("BootstrapCompleted", "1");
            }
            catch { }
        }
    }
}
