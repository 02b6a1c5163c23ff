// Stand-in for the cloud sync API and its SignalR hub /hubs/pos-catalog (no such server can be had).
// Start: dotnet run --project stubs/CloudApi [-- --port 5299 --data DIR --key K --tenant T --firm F]
// (or env CLOUDAPI_PORT / CLOUDAPI_DATA). Listens on 127.0.0.1 only. The licence endpoint always
// refuses and billing stays unpaid. The /admin calls (firm state, staff, a concurrent quick-menu edit)
// are for tests and tries.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using CloudApi;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;
int port = int.Parse(cfg["port"] ?? cfg["CLOUDAPI_PORT"] ?? "5299", CultureInfo.InvariantCulture);
string dataDir = Path.GetFullPath(cfg["data"] ?? cfg["CLOUDAPI_DATA"] ?? Path.Combine(AppContext.BaseDirectory, "data"));
string updatesDir = Path.Combine(dataDir, "updates");
builder.WebHost.UseUrls("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSignalR();
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.IncludeFields = true;
    o.SerializerOptions.Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
});

var store = new CloudStore(dataDir, Path.Combine(AppContext.BaseDirectory, "seed.json"));
Firm firm = store.S.Firm;
if (cfg["key"] != null) firm.ApiKey = cfg["key"];
if (cfg["tenant"] != null) firm.TenantId = int.Parse(cfg["tenant"], CultureInfo.InvariantCulture);
if (cfg["firm"] != null) firm.FirmaId = int.Parse(cfg["firm"], CultureInfo.InvariantCulture);
Directory.CreateDirectory(updatesDir);

var app = builder.Build();
var hub = app.Services.GetRequiredService<IHubContext<PosCatalogHub>>();
Task Notify(string method, params object[] a) => hub.Clients.All.SendCoreAsync(method, a);

// Headers first (401), then the firm's state (403 with the passive marker the POS looks for).
app.Use(async (ctx, next) =>
{
    string path = ctx.Request.Path.Value ?? "/";
    if (path == "/" || path == "/health" || path == "/api/health" || path.StartsWith("/swagger") || path.StartsWith("/pay/"))
    {
        await next();
        return;
    }

    var h = ctx.Request.Headers;
    string key = h["X-Api-Key"].ToString();
    if (key.Length == 0) key = h["X-Pos-Key"].ToString();
    if (key != firm.ApiKey || h["X-Tenant-Id"].ToString().Trim() != firm.TenantId.ToString(CultureInfo.InvariantCulture)
        || h["X-Firma-Id"].ToString().Trim() != firm.FirmaId.ToString(CultureInfo.InvariantCulture))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { success = false, errorCode = "AUTH_INVALID", message = "API anahtarı, kiracı veya firma bilgisi geçersiz." });
        return;
    }

    if (!firm.Active && path != "/api/pos-sync/firm-status" && !path.StartsWith("/admin/"))
    {
        ctx.Response.StatusCode = 403;
        await ctx.Response.WriteAsJsonAsync(new { success = false, errorCode = "FIRMA_PASSIVE", message = "Firma pasife alınmıştır." });
        return;
    }

    await next();
});

app.MapHub<PosCatalogHub>("/hubs/pos-catalog");

foreach (string p in new[] { "/", "/health", "/api/health" })
    app.MapGet(p, () => Results.Json(new { status = "ok", serverUtc = DateTime.UtcNow }));

// ---- licence, firm, scope, billing -------------------------------------------------------------
app.MapPost("/api/pos-sync/work-permit/validate", () => Results.Json(new
{
    success = false,
    message = "Firmanızın abonelik / kullanım süresi dolmuştur.",
    data = (object)null
}));

// In this stub licenseExpired is fixed at true and never looks at the firm's licence end date, so
// every client sees an expired licence. A working licence service would report an unexpired
// licence as valid. The validate endpoint above likewise returns success false for any request
// body.
app.MapGet("/api/pos-sync/firm-status", () => Results.Json(new
{
    success = true, firmaId = firm.FirmaId, tenantId = firm.TenantId, isActive = firm.Active, licenseExpired = true,
    status = firm.Active ? "Active" : "Passive", message = firm.Active ? "Firma aktif." : "Firma pasife alınmıştır."
}));

app.MapGet("/api/pos-sync/firm-state", () =>
{
    lock (store.Sync)
        return Results.Json(new
        {
            success = true,
            data = new { goLiveUtc = firm.GoLiveUtc, cloudSaleCount = store.S.Docs.Count(d => d.Kind == "sale" && !d.IsDeleted), firmaAdi = firm.FirmaAdi }
        });
});

app.MapGet("/api/pos-sync/scope", () => firm.UseBranches && firm.BranchId == null
    ? Results.Json(new { success = false, message = "POS cihazının çalışma şubesi tanımlanmamış." }, statusCode: 400)
    : Results.Json(new { success = true, useBranches = firm.UseBranches, firmaName = firm.FirmaAdi, branchId = firm.UseBranches ? firm.BranchId : null, branchName = firm.BranchName }));

string Price() => firm.Price.ToString("0.00", CultureInfo.InvariantCulture) + " TL";
string Root(HttpContext ctx) => ctx.Request.Scheme + "://" + ctx.Request.Host.Value;

// This stub gives the same "subscription has expired" quote whatever LicenseEndDate holds. It
// fills in only the price, package and firm name from the stored firm.
app.MapGet("/api/pos-sync/subscription-payment/quote", () => Results.Json(new
{
    success = true, message = "Abonelik süresi dolmuştur; yenileme ödemesi bekleniyor.", formattedPrice = Price(), amount = firm.Price,
    paymentReady = true, licenseEndDate = firm.LicenseEndDate, packageName = firm.PackageName, firmaAdi = firm.FirmaAdi
}));

// This stub contacts no payment provider. It only stores a Payment in the pending state and points
// iframeUrl at this server's own /pay page. A real payment session would be opened with a payment
// service.
app.MapPost("/api/pos-sync/subscription-payment/create-session", (HttpContext ctx) =>
{
    var pay = new Payment { MerchantOid = "SR" + Guid.NewGuid().ToString("N"), CreatedAt = DateTime.UtcNow };
    lock (store.Sync) { store.S.Payments.Add(pay); store.Save(); }
    return Results.Json(new
    {
        success = true, message = "Ödeme oturumu açıldı.", merchantOid = pay.MerchantOid, iframeUrl = Root(ctx) + "/pay/" + pay.MerchantOid,
        formattedPrice = Price(), packageName = firm.PackageName, isTestMode = false
    });
});

// In this stub, no code ever moves a Payment's Status away from "pending" or sets Applied. A
// client polling this endpoint therefore never sees a completed or applied payment, and
// newValidUntilUtc stays null. A working billing service would report a payment once it is paid.
app.MapGet("/api/pos-sync/subscription-payment/check-status/{oid}", (string oid) =>
{
    Payment pay;
    lock (store.Sync) pay = store.S.Payments.Find(x => x.MerchantOid == oid);
    if (pay == null) return Results.Json(new { success = false, message = "Ödeme bulunamadı." }, statusCode: 404);
    return Results.Json(new
    {
        success = true, status = pay.Status, applied = pay.Applied, testMode = false,
        failedReason = pay.Status == "failed" ? "Ödeme reddedildi." : null, formattedPrice = Price(),
        newValidUntilUtc = pay.Applied ? firm.LicenseEndDate.AddYears(1) : (DateTime?)null
    });
});

// This stub's payment page only shows an HTML-encoded notice with the order id and accepts no
// payment. In a real payment page, the user would enter and confirm the payment.
app.MapGet("/pay/{oid}", (string oid) => Results.Content(
    "<html><body><h3>Ödeme sayfası (yerel stand-in)</h3><p>Bu sunucu ödeme almaz. Sipariş: " + System.Net.WebUtility.HtmlEncode(oid) + "</p></body></html>",
    "text/html; charset=utf-8"));

// ---- desktop update: the newest BrilaTro-<version>.zip in the updates folder -------------------
static Guid FileId(string name) => new(MD5.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant())));
static Version ParseVersion(string s) =>
    Version.TryParse((s ?? "").Split('+', '-', ' ')[0].Trim(), out Version v) ? v : new Version(0, 0);

app.MapGet("/api/desktop-update/check", (HttpContext ctx, string currentVersion) =>
{
    Version current = ParseVersion(currentVersion);
    var best = Directory.GetFiles(updatesDir, "BrilaTro-*.zip")
        .Select(f => (file: f, v: ParseVersion(Path.GetFileNameWithoutExtension(f).Substring("BrilaTro-".Length))))
        .OrderByDescending(x => x.v).FirstOrDefault();
    if (best.file == null || best.v <= current)
        return Results.Json(new { success = true, updateAvailable = false, message = "Güncel sürüm kullanılıyor." });

    string name = Path.GetFileName(best.file);
    string notes = Path.ChangeExtension(best.file, ".txt");
    using FileStream fs = File.OpenRead(best.file);
    return Results.Json(new
    {
        success = true, updateAvailable = true, version = best.v.ToString(), mandatory = false,
        releaseNotes = File.Exists(notes) ? File.ReadAllText(notes) : "", packageFileName = name, packageSize = fs.Length,
        sha256 = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(),
        downloadUrl = Root(ctx) + "/api/desktop-update/download/" + FileId(name), releaseId = FileId(name).ToString(),
        preserveClientFiles = Array.Empty<string>()
    });
});

app.MapGet("/api/desktop-update/download/{id:guid}", (Guid id) =>
{
    string file = Directory.GetFiles(updatesDir, "BrilaTro-*.zip").FirstOrDefault(f => FileId(Path.GetFileName(f)) == id);
    return file == null ? Results.NotFound() : Results.File(file, "application/zip", Path.GetFileName(file));
});

// ---- catalog pull ------------------------------------------------------------------------------
static DateTime Since(string s) =>
    DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime d)
        ? d : DateTime.MinValue;

object ProductRow(Product p, bool full) => full
    ? new
    {
        id = p.Id, productName = p.ProductName, barcode = p.Barcode, code = p.Code, categoryId = p.CategoryId,
        salePrice = p.SalePrice, salePrice2 = p.SalePrice2, salePrice3 = p.SalePrice3, vatRate = p.VatRate,
        stockQuantity = p.StockQuantity, isActive = p.IsActive, isScaleProduct = p.IsScaleProduct, autoScaleEnabled = p.AutoScaleEnabled,
        unitName = p.UnitName, alternativeBarcodes = p.AlternativeBarcodes, updatedAt = p.UpdatedAt
    }
    : new
    {
        productId = p.Id, productName = p.ProductName, barcode = p.Barcode, code = p.Code, categoryId = p.CategoryId,
        salePrice = p.SalePrice, salePrice2 = p.SalePrice2, salePrice3 = p.SalePrice3, vatRate = p.VatRate,
        stockQuantity = p.StockQuantity, isActive = p.IsActive && !p.IsDeleted, isScaleProduct = p.IsScaleProduct,
        autoScaleEnabled = p.AutoScaleEnabled, unitName = p.UnitName, isDeleted = p.IsDeleted,
        alternativeBarcodes = p.AlternativeBarcodes, updatedAt = p.UpdatedAt
    };

object CategoryRow(Category c) => new
{
    id = c.Id, name = c.Name, code = c.Code, isActive = c.IsActive, fiscalSectionNo = c.FiscalSectionNo,
    yazarkasaKisimNo = c.FiscalSectionNo, updatedAt = c.UpdatedAt
};

app.MapGet("/api/product-categories", () =>
{
    lock (store.Sync)
        return Results.Json(new { success = true, message = "OK", data = store.S.Categories.Select(CategoryRow).ToList() });
});

app.MapGet("/api/pos-sync/product-categories/changes", (string since) =>
{
    DateTime s = Since(since);
    lock (store.Sync)
        return Results.Json(new { success = true, data = store.S.Categories.Where(c => c.UpdatedAt > s).Select(CategoryRow).ToList() });
});

// Full list: keyset pages ordered by id, the cursor is the last id of the page.
app.MapGet("/api/products", (int? limit, string cursor) =>
{
    int take = Math.Clamp(limit ?? 500, 1, 1000);
    string after = (cursor ?? "").Trim().ToLowerInvariant();
    lock (store.Sync)
    {
        var rows = store.S.Products.Where(p => !p.IsDeleted)
            .Select(p => (id: p.Id.ToString("D"), p)).Where(x => string.CompareOrdinal(x.id, after) > 0)
            .OrderBy(x => x.id, StringComparer.Ordinal).Take(take + 1).ToList();
        bool more = rows.Count > take;
        if (more) rows.RemoveAt(take);
        return Results.Json(new
        {
            success = true, message = "OK", data = rows.Select(x => ProductRow(x.p, true)).ToList(),
            hasMore = more, nextCursor = more ? rows[^1].id : null
        });
    }
});

// Change feed: rows whose change version is past sinceVersion (and changed at or after since),
// keyset pages by afterId; nextChangeVersion is the store's version when the page was read.
app.MapGet("/api/pos-sync/products/changes", (string since, int? limit, Guid? afterId, long? sinceVersion) =>
{
    int take = Math.Clamp(limit ?? 500, 1, 1000);
    DateTime s = Since(since);
    long v = sinceVersion ?? 0;
    string after = afterId?.ToString("D") ?? "";
    lock (store.Sync)
    {
        DateTime now = DateTime.UtcNow;
        if (v > store.S.ChangeVersion)
            return Results.Json(new { success = true, data = Array.Empty<object>(), serverUtc = now, hasMore = false, changeTracking = true, requiresFullResync = true });

        var rows = store.S.Products.Where(p => p.Version > v && p.UpdatedAt >= s)
            .Select(p => (id: p.Id.ToString("D"), p)).Where(x => string.CompareOrdinal(x.id, after) > 0)
            .OrderBy(x => x.id, StringComparer.Ordinal).Take(take + 1).ToList();
        bool more = rows.Count > take;
        if (more) rows.RemoveAt(take);
        string serverUtc = now.ToString("o", CultureInfo.InvariantCulture);
        return Results.Json(new
        {
            success = true, data = rows.Select(x => ProductRow(x.p, false)).ToList(), nextCursor = serverUtc, serverUtc,
            hasMore = more, afterId = more ? rows[^1].p.Id : (Guid?)null, nextChangeVersion = store.S.ChangeVersion,
            changeTracking = true, requiresFullResync = false
        });
    }
});

app.MapGet("/api/customers", () =>
{
    lock (store.Sync)
        return Results.Json(new
        {
            success = true, message = "OK",
            data = store.S.Customers.Where(c => !c.IsDeleted).Select(c => new
            {
                id = c.Id, cariKodu = c.CariKodu, cariAdi = c.CariAdi, cariTipi = c.CariTipi, customerGroupId = (string)null,
                telefon = c.Telefon, email = c.Email, vergiDairesi = c.VergiDairesi, vergiNo = c.VergiNo, tckn = c.Tckn, adres = c.Adres,
                durum = c.Durum, toplamBorc = c.ToplamBorc, toplamAlacak = c.ToplamAlacak, bakiye = c.ToplamBorc - c.ToplamAlacak
            }).ToList()
        });
});

app.MapGet("/api/pos-sync/pos-accounts/changes", (string since) =>
{
    DateTime s = Since(since);
    lock (store.Sync)
        return Results.Json(new { success = true, data = store.S.PosAccounts.Where(a => a.UpdatedAt > s).ToList() });
});

app.MapGet("/api/pos-sync/meal-vouchers/changes", (string since) =>
{
    DateTime s = Since(since);
    lock (store.Sync)
        return Results.Json(new { success = true, data = store.S.MealVouchers.Where(m => m.UpdatedAt > s).ToList() });
});

app.MapGet("/api/pos-sync/personnel/changes", (string since) =>
{
    DateTime s = Since(since);
    lock (store.Sync)
        return Results.Json(new
        {
            success = true,
            data = store.S.Personnel.Where(p => p.UpdatedAt > s).Select(p => new
            {
                cloudPersonelId = p.CloudPersonelId.ToString("D"), employeeCode = p.EmployeeCode, fullName = p.FullName,
                displayName = p.DisplayName ?? p.FullName, login = p.Login, isActive = p.IsActive, isDeleted = p.IsDeleted,
                allowDesktopLogin = p.AllowDesktopLogin, posPinHash = p.PosPinHash, branchId = p.BranchId?.ToString("D"),
                branchName = p.BranchName, useBranches = firm.UseBranches, updatedAt = p.UpdatedAt, permissions = p.Permissions
            }).ToList()
        });
});

app.MapGet("/api/pos-sync/login-users", () =>
{
    lock (store.Sync)
        return Results.Json(new
        {
            success = true,
            data = store.S.Personnel.Where(p => p.IsActive && !p.IsDeleted && !string.IsNullOrWhiteSpace(p.Login)).Select(p => new
            {
                kullaniciId = p.KullaniciId, kullaniciAdi = p.Login, adSoyad = p.FullName, rol = p.Rol, yetkiGrubuAdi = p.YetkiGrubuAdi,
                employeeId = p.CloudPersonelId, allowDesktopLogin = p.AllowDesktopLogin, posPinHash = p.PosPinHash, permissions = p.Permissions
            }).ToList()
        });
});

app.MapGet("/api/pos-sync/sales/changes", (string since) =>
{
    DateTime s = Since(since);
    lock (store.Sync)
        return Results.Json(new
        {
            success = true,
            data = store.S.Docs.Where(d => d.Kind == "sale" && d.UpdatedAt > s).Select(d => new
            {
                cloudSaleId = d.CloudId, localSaleId = d.Key, cloudDocumentNo = d.DocumentNo, isDeleted = d.IsDeleted, updatedAt = d.UpdatedAt
            }).ToList()
        });
});

// ---- catalog push ------------------------------------------------------------------------------
static async Task<JsonNode> Body(HttpContext ctx)
{
    using var r = new StreamReader(ctx.Request.Body, Encoding.UTF8);
    string text = await r.ReadToEndAsync();
    try { return JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = true }) ?? new JsonObject(); }
    catch (System.Text.Json.JsonException) { return new JsonObject(); }
}

static string Str(JsonNode n, string name) => n?[name] is JsonValue v ? v.ToString() : null;
static decimal Dec(JsonNode n, string name) => decimal.TryParse(Str(n, name), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal d) ? d : 0m;
static bool Bool(JsonNode n, string name) => n?[name] is JsonValue v && v.TryGetValue(out bool b) && b;
static Guid? Gid(JsonNode n, string name) => Guid.TryParse(Str(n, name), out Guid g) && g != Guid.Empty ? g : null;
static List<JsonNode> Arr(JsonNode n, string name) => n?[name] is JsonArray a ? a.Where(x => x != null).ToList() : new List<JsonNode>();
static string Dev(HttpContext ctx) => ctx.Request.Headers["X-Device-Code"].ToString().Trim();

app.MapPost("/api/pos-sync/product-categories/upsert", async (HttpContext ctx) =>
{
    JsonNode b = await Body(ctx);
    List<JsonNode> items = Arr(b, "categories");
    if (items.Count > 200)
        return Results.Json(new { success = false, message = "En fazla 200 kategori gönderilebilir.", items = Array.Empty<object>() }, statusCode: 400);
    var result = new List<object>();
    lock (store.Sync)
    {
        foreach (JsonNode it in items)
        {
            string name = Str(it, "name")?.Trim();
            if (string.IsNullOrEmpty(name)) continue;
            Guid? id = Gid(it, "categoryId");
            Category c = id != null ? store.S.Categories.Find(x => x.Id == id) : null;
            c ??= store.S.Categories.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            bool created = c == null;
            if (created) store.S.Categories.Add(c = new Category { Id = id ?? Guid.NewGuid() });
            c.Name = name;
            c.Code = Str(it, "code") ?? c.Code;
            c.IsActive = Bool(it, "isActive");
            if (int.TryParse(Str(it, "fiscalSectionNo"), out int fs)) c.FiscalSectionNo = fs;
            store.Touch(c);
            result.Add(new { categoryId = c.Id, localCategoryId = Str(it, "localCategoryId"), created });
        }

        store.Save();
    }

    if (result.Count > 0) await Notify("CategoriesChanged", "pos-upsert:" + Dev(ctx));
    return Results.Json(new { success = true, message = result.Count + " kategori kaydedildi.", items = result });
});

// Also the way to change a price on the stand-in by hand (curl with the three auth headers).
app.MapPost("/api/pos-sync/products/upsert", async (HttpContext ctx) =>
{
    JsonNode b = await Body(ctx);
    var result = new List<object>();
    bool alerts = false;
    lock (store.Sync)
    {
        foreach (JsonNode it in Arr(b, "products"))
        {
            Guid? id = Gid(it, "productId");
            string barcode = Str(it, "barcode")?.Trim();
            Product p = id != null ? store.S.Products.Find(x => x.Id == id) : store.FindProduct(null, barcode);
            bool created = p == null;
            if (created) store.S.Products.Add(p = new Product { Id = id ?? Guid.NewGuid() });
            string name = Str(it, "productName")?.Trim();
            if (!string.IsNullOrEmpty(name)) p.ProductName = name;
            if (barcode != null) p.Barcode = barcode;
            decimal[] old = { p.SalePrice, p.SalePrice2, p.SalePrice3 };
            decimal[] now = { Dec(it, "salePrice"), Dec(it, "salePrice2"), Dec(it, "salePrice3") };
            (p.SalePrice, p.SalePrice2, p.SalePrice3) = (now[0], now[1], now[2]);
            p.StockQuantity = Dec(it, "stockQuantity");
            p.VatRate = Dec(it, "vatRate");
            p.IsDeleted = Bool(it, "isDeleted");
            p.IsActive = Bool(it, "isActive") && !p.IsDeleted;
            p.IsScaleProduct = Bool(it, "isScaleProduct");
            p.CategoryId = Gid(it, "categoryId") ?? p.CategoryId;
            store.Touch(p);
            for (int i = 0; i < 3 && !created && !p.IsDeleted; i++)
            {
                if (old[i] == now[i]) continue;
                alerts = true;
                store.S.ShelfAlerts.Add(new ShelfAlert
                {
                    AlertId = Guid.NewGuid(), ProductId = p.Id, ProductName = p.ProductName, Barcode = p.Barcode, ProductCode = p.Code,
                    PriceField = i + 1, OldPrice = old[i], NewPrice = now[i], PriceVersion = (int)p.Version, ChangedAt = p.UpdatedAt
                });
            }

            result.Add(new { productId = p.Id, localProductId = Str(it, "localProductId"), created });
        }

        store.Save();
    }

    if (result.Count > 0) await Notify("ProductsChanged", "pos-upsert:" + Dev(ctx));
    if (alerts) await Notify("ShelfLabelPendingChanged", "price");
    return Results.Json(new { success = true, message = result.Count + " ürün kaydedildi.", items = result });
});

object Menu(QuickMenu m) => new { exists = m.Exists, name = m.Name, revision = m.Revision, updatedAt = m.UpdatedAt, groups = m.Groups };

// A test's own call: another device saves the menu right after this device's next read.
bool menuEditAfterRead = false;
app.MapPost("/admin/quick-menu/concurrent-edit", () => Results.Json(new { success = menuEditAfterRead = true }));

app.MapGet("/api/pos-sync/quick-menu", () =>
{
    lock (store.Sync)
    {
        QuickMenu m = store.S.QuickMenu;
        object data = Menu(m);
        if (menuEditAfterRead)
        {
            (menuEditAfterRead, m.Exists, m.UpdatedAt) = (false, true, DateTime.UtcNow);
            m.Revision++;
            store.Save();
        }

        return Results.Json(new { success = true, conflict = false, data });
    }
});

// Optimistic revision: a write must name the revision it was based on, else 409 with the cloud copy.
app.MapPost("/api/pos-sync/quick-menu/upsert", async (HttpContext ctx) =>
{
    JsonNode b = await Body(ctx);
    object data;
    lock (store.Sync)
    {
        QuickMenu m = store.S.QuickMenu;
        long expected = long.TryParse(Str(b, "expectedRevision"), out long e) ? e : -1;
        if (expected != m.Revision)
            return Results.Json(new
            {
                success = false, conflict = true, errorCode = "REVISION_CONFLICT",
                message = "Hızlı menü başka bir yerde değişti (bulut revizyonu " + m.Revision + ").", data = Menu(m)
            }, statusCode: 409);

        var known = store.S.Products.Where(p => !p.IsDeleted).Select(p => p.Id).ToHashSet();
        m.Groups = Arr(b, "groups").Select(g => new MenuGroup
        {
            Id = Gid(g, "id") ?? Guid.NewGuid(),
            Name = Str(g, "name"),
            Sort = int.TryParse(Str(g, "sort"), out int so) ? so : 0,
            ProductIds = Arr(g, "productIds").Select(x => Guid.TryParse(x.ToString(), out Guid pid) ? pid : Guid.Empty)
                .Where(known.Contains).Distinct().ToList()
        }).ToList();
        m.Name = Str(b, "name") ?? m.Name ?? "Hızlı Menü";
        m.Exists = true;
        m.Revision++;
        m.UpdatedAt = DateTime.UtcNow;
        store.Save();
        data = Menu(m);
    }

    await Notify("QuickMenuChanged", "pos-upsert:" + Dev(ctx));
    return Results.Json(new { success = true, conflict = false, message = "Hızlı menü kaydedildi.", data });
});

// ---- documents pushed by the POS ---------------------------------------------------------------
bool IsCredit(string t) => string.Equals(t, "Credit", StringComparison.OrdinalIgnoreCase) || string.Equals(t, "Veresiye", StringComparison.OrdinalIgnoreCase);

Customer CustomerOf(JsonNode b, string idField, string device)
{
    Guid? id = Gid(b, idField);
    string local = Str(b, "localCustomerId");
    return store.S.Customers.Find(c => id != null && c.Id == id)
        ?? store.S.Customers.Find(c => local != null && c.LocalCustomerId == local && c.DeviceCode == device);
}

// Stock moves by quantity x multiplier for lines whose product is known; returns warnings for stock below zero.
List<object> MoveStock(JsonNode b, decimal sign, bool negativeAllowed)
{
    var warnings = new List<object>();
    foreach (JsonNode line in Arr(b, "lines"))
    {
        Product p = store.FindProduct(Str(line, "productId"), Str(line, "alternativeBarcode") ?? Str(line, "barcode"));
        if (p == null) continue;
        decimal mult = Dec(line, "multiplier");
        decimal qty = Dec(line, "quantity") * (mult > 0 ? mult : 1);
        decimal before = p.StockQuantity;
        p.StockQuantity += sign * qty;
        store.Touch(p);
        if (sign < 0 && p.StockQuantity < 0)
            warnings.Add(new { productName = p.ProductName, currentStock = before, requestedQty = qty, negativeAllowed });
    }

    return warnings;
}

app.MapPost("/api/pos-sync/sales", async (HttpContext ctx) =>
{
    JsonNode b = await Body(ctx);
    string localId = Str(b, "localSaleId")?.Trim();
    if (string.IsNullOrEmpty(localId))
        return Results.Json(new { success = false, errorCode = "VALIDATION", message = "localSaleId gerekli." }, statusCode: 400);
    string dev = Dev(ctx);
    Doc doc;
    bool dup;
    List<object> warnings = new();
    lock (store.Sync)
    {
        doc = store.FindDoc("sale", localId);
        dup = doc != null;
        if (!dup)
        {
            doc = store.AddDoc("sale", localId, dev, b, "PSF");
            warnings = MoveStock(b, -1, Bool(b, "allowNegativeStock"));
            Customer c = CustomerOf(b, "customerId", dev);
            List<JsonNode> pays = Arr(b, "payments");
            decimal credit = pays.Count == 0 && IsCredit(Str(b, "paymentType")) ? Dec(b, "netTotal")
                : pays.Where(x => IsCredit(Str(x, "paymentType"))).Sum(x => Dec(x, "amount"));
            if (c != null && credit != 0) { c.ToplamBorc += credit; c.UpdatedAt = DateTime.UtcNow; }
            store.Save();
        }
    }

    if (!dup && Arr(b, "lines").Count > 0) await Notify("ProductsChanged", "pos-sale-stock:" + dev);
    await Notify("SaleAcknowledged", localId, doc.DocumentNo);
    return Results.Json(new
    {
        success = true, duplicate = dup, cloudSaleId = doc.CloudId.ToString("D"), cloudDocumentNo = doc.DocumentNo,
        message = dup ? "Satış zaten kayıtlı." : "Satış kaydedildi.", stockWarnings = warnings
    });
});

app.MapPost("/api/pos-sync/returns", async (HttpContext ctx) =>
{
    JsonNode b = await Body(ctx);
    string localId = Str(b, "localReturnId")?.Trim();
    if (string.IsNullOrEmpty(localId))
        return Results.Json(new { success = false, message = "localReturnId gerekli." }, statusCode: 400);
    Doc doc;
    bool dup;
    lock (store.Sync)
    {
        doc = store.FindDoc("return", localId);
        dup = doc != null;
        if (!dup)
        {
            doc = store.AddDoc("return", localId, Dev(ctx), b, "PIA");
            MoveStock(b, +1, true);
            store.Save();
        }
    }

    if (!dup) await Notify("ProductsChanged", "pos-return:" + Dev(ctx));
    return Results.Json(new { success = true, duplicate = dup, cloudSaleId = doc.CloudId.ToString("D"), cloudDocumentNo = doc.DocumentNo, message = "İade kaydedildi." });
});

app.MapPost("/api/pos-sync/customers", async (HttpContext ctx) =>
{
    JsonNode b = await Body(ctx);
    string name = Str(b, "fullName")?.Trim();
    if (string.IsNullOrEmpty(name))
        return Results.Json(new { success = false, message = "Cari adı gerekli." }, statusCode: 400);
    string dev = Dev(ctx);
    Customer c;
    lock (store.Sync)
    {
        c = CustomerOf(b, "cloudCariId", dev);
        if (c == null)
            store.S.Customers.Add(c = new Customer { Id = Gid(b, "cloudCariId") ?? Guid.NewGuid(), LocalCustomerId = Str(b, "localCustomerId"), DeviceCode = dev });
        c.CariAdi = name;
        c.CariKodu = Str(b, "cariKodu") ?? c.CariKodu ?? "PC" + (++store.S.DocSeq).ToString("D6");
        c.Telefon = Str(b, "phone");
        c.Email = Str(b, "email");
        c.Adres = Str(b, "address");
        c.IsDeleted = Bool(b, "isDeleted");
        c.Durum = Bool(b, "isActive") && !c.IsDeleted;
        c.UpdatedAt = DateTime.UtcNow;
        store.Save();
    }

    return Results.Json(new { success = true, duplicate = false, cloudSaleId = c.Id.ToString("D"), cloudDocumentNo = c.CariKodu, message = "Cari kaydedildi." });
});

app.MapPost("/api/pos-sync/collections", async (HttpContext ctx) =>
{
    JsonNode b = await Body(ctx);
    string localId = Str(b, "localCollectionId")?.Trim();
    if (string.IsNullOrEmpty(localId))
        return Results.Json(new { success = false, message = "localCollectionId gerekli." }, statusCode: 400);
    Doc doc;
    bool dup;
    lock (store.Sync)
    {
        Customer c = CustomerOf(b, "cloudCariId", Dev(ctx));
        if (c == null)
            return Results.Json(new { success = false, errorCode = "CUSTOMER_NOT_FOUND", message = "Cari bulunamadı." }, statusCode: 404);
        doc = store.FindDoc("collection", localId);
        dup = doc != null;
        if (!dup)
        {
            doc = store.AddDoc("collection", localId, Dev(ctx), b, "TAH");
            c.ToplamAlacak += Dec(b, "amount");
            c.UpdatedAt = DateTime.UtcNow;
            store.Save();
        }
    }

    return Results.Json(new { success = true, duplicate = dup, cloudSaleId = doc.CloudId.ToString("D"), cloudDocumentNo = doc.DocumentNo, message = "Tahsilat kaydedildi." });
});

// Shifts and reports: the latest copy per local id and device is kept.
foreach ((string path, string kind, string idField) in new[]
{
    ("/api/pos-sync/shifts", "shift", "localShiftId"),
    ("/api/pos-sync/z-reports", "z-report", "LocalZId"),
    ("/api/pos-sync/day-end-reports", "day-end", "LocalDayEndId")
})
{
    app.MapPost(path, async (HttpContext ctx) =>
    {
        JsonNode b = await Body(ctx);
        string localId = Str(b, idField)?.Trim();
        if (string.IsNullOrEmpty(localId))
            return Results.Json(new { success = false, message = idField + " gerekli." }, statusCode: 400);
        string key = localId + "@" + Dev(ctx);
        Doc doc;
        lock (store.Sync)
        {
            doc = store.FindDoc(kind, key) ?? store.AddDoc(kind, key, Dev(ctx), b, null);
            doc.Body = b;
            doc.UpdatedAt = DateTime.UtcNow;
            store.Save();
        }

        return Results.Json(new { success = true, id = doc.CloudId, message = "Kaydedildi." });
    });
}

// ---- shelf labels: price changes waiting for a printed label -----------------------------------
app.MapGet("/api/pos/shelf-labels/pending", (string query, int? page, int? pageSize) =>
{
    int pg = Math.Max(page ?? 1, 1), size = Math.Clamp(pageSize ?? 50, 1, 500);
    string q = (query ?? "").Trim();
    lock (store.Sync)
    {
        var rows = store.S.ShelfAlerts.Where(a => q.Length == 0 || (a.ProductName ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
            || (a.Barcode ?? "").Contains(q)).OrderByDescending(a => a.ChangedAt).ToList();
        return Results.Json(new { success = true, data = rows.Skip((pg - 1) * size).Take(size).ToList(), total = rows.Count, page = pg, pageSize = size });
    }
});

app.MapGet("/api/pos/shelf-labels/pending-count", () =>
{
    lock (store.Sync)
        return Results.Json(new { success = true, data = new { count = store.S.ShelfAlerts.Count } });
});

app.MapPost("/api/pos/shelf-labels/confirm", async (HttpContext ctx) =>
{
    JsonNode b = await Body(ctx);
    var ids = Arr(b, "alertIds").Select(x => Guid.TryParse(x.ToString(), out Guid g) ? g : Guid.Empty).ToHashSet();
    int done, left;
    lock (store.Sync)
    {
        done = store.S.ShelfAlerts.RemoveAll(a => ids.Contains(a.AlertId));
        left = store.S.ShelfAlerts.Count;
        store.Save();
    }

    await Notify("ShelfLabelPendingChanged", "confirm");
    return Results.Json(new { success = true, message = done + " etiket onaylandı.", data = new { confirmedCount = done, remainingCount = left } });
});

// ---- admin calls, for tests and tries (same auth headers) --------------------------------------
app.MapPost("/admin/firm", async (HttpContext ctx) =>
{
    JsonNode b = await Body(ctx);
    lock (store.Sync)
    {
        if (b["active"] != null) firm.Active = Bool(b, "active");
        if (b["useBranches"] != null) firm.UseBranches = Bool(b, "useBranches");
        if (b["branchId"] != null) firm.BranchId = Gid(b, "branchId");
        if (b["branchName"] != null) firm.BranchName = Str(b, "branchName");
        if (b["firmaAdi"] != null) firm.FirmaAdi = Str(b, "firmaAdi");
        store.Save();
        return Results.Json(firm);
    }
});

app.MapPost("/admin/personnel", async (HttpContext ctx) =>
{
    string text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    var list = System.Text.Json.JsonSerializer.Deserialize<List<Personnel>>(text, CloudStore.Json) ?? new();
    lock (store.Sync)
    {
        foreach (Personnel p in list)
        {
            if (p.CloudPersonelId == Guid.Empty) p.CloudPersonelId = Guid.NewGuid();
            Personnel old = store.S.Personnel.Find(x => x.CloudPersonelId == p.CloudPersonelId);
            if (old != null && string.IsNullOrWhiteSpace(p.Pin)) p.PosPinHash ??= old.PosPinHash;
            store.S.Personnel.Remove(old);
            CloudStore.SetPin(p, DateTime.UtcNow);
            store.S.Personnel.Add(p);
        }

        store.Save();
    }

    await Notify("PersonnelChanged", "admin");
    return Results.Json(list);
});

Console.WriteLine("CloudApi stand-in on http://127.0.0.1:" + port + "/ data=" + dataDir);
app.Run();

/// <summary>The catalog hub: the server only sends (ProductsChanged, CategoriesChanged, QuickMenuChanged, PersonnelChanged, SaleAcknowledged, ...).</summary>
public sealed class PosCatalogHub : Hub
{
}
