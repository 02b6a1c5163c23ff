// Stand-in for the cloud sync API (no such server can be had): the firm's own state — catalog,
// people, quick menu and the documents the POS pushes — kept in one JSON file in a data folder and
// filled at first start from seed.json. Every catalog change takes a new change version.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudApi;

public sealed class Firm
{
    public string ApiKey = "local-sync-test-key";
    public int TenantId = 4, FirmaId = 90011;
    public string FirmaAdi = "Yerel Deneme Firması", PackageName = "Yıllık Paket";
    public bool Active = true, UseBranches;
    public Guid? BranchId;
    public string BranchName;
    public decimal Price = 1200m;
    public DateTime GoLiveUtc, LicenseEndDate;
}

public sealed class Category
{
    public Guid Id;
    public string Name, Code;
    public bool IsActive = true;
    public int? FiscalSectionNo;
    public long Version;
    public DateTime UpdatedAt;
}

public sealed class AltBarcode
{
    public string Barcode, Unit;
    public decimal Multiplier = 1;
    public bool IsActive = true;
}

public sealed class Product
{
    public Guid Id;
    public string ProductName, Barcode, Code, UnitName;
    public Guid? CategoryId;
    public decimal SalePrice, SalePrice2, SalePrice3, VatRate, StockQuantity;
    public bool IsActive = true, IsDeleted, IsScaleProduct, AutoScaleEnabled;
    public List<AltBarcode> AlternativeBarcodes = new();
    public long Version;
    public DateTime UpdatedAt;
}

public sealed class Customer
{
    public Guid Id;
    public string CariKodu, CariAdi, CariTipi = "Müşteri", Telefon, Email, Adres, VergiDairesi, VergiNo, Tckn;
    public string LocalCustomerId, DeviceCode;
    public bool Durum = true, IsDeleted;
    public decimal ToplamBorc, ToplamAlacak;
    public DateTime UpdatedAt;
}

/// <summary>A person of the firm; one with a login is also a desktop login user. Pin is read from the seed or an admin call only, then kept as its hash.</summary>
public sealed class Personnel
{
    public Guid CloudPersonelId;
    public int? KullaniciId;
    public string EmployeeCode, FullName, DisplayName, Login, Rol, YetkiGrubuAdi, PosPinHash, BranchName, Pin;
    public Guid? BranchId;
    public bool IsActive = true, IsDeleted, AllowDesktopLogin = true;
    public List<string> Permissions = new();
    public DateTime UpdatedAt;
}

public sealed class PosAccount
{
    public Guid Id;
    public string AccountName, BankName;
    public decimal CommissionRate;
    public int BlockDay;
    public bool IsActive = true;
    public DateTime UpdatedAt;
}

public sealed class MealVoucher
{
    public Guid Id;
    public string Code, OrganizationName, Description;
    public bool IsActive = true;
    public DateTime UpdatedAt;
}

public sealed class MenuGroup
{
    public Guid Id;
    public string Name;
    public int Sort;
    public List<Guid> ProductIds = new();
}

public sealed class QuickMenu
{
    public bool Exists;
    public string Name;
    public long Revision;
    public DateTime? UpdatedAt;
    public List<MenuGroup> Groups = new();
}

/// <summary>A document pushed by a POS (sale, return, customer collection, shift, Z report, day-end report), kept as sent.</summary>
public sealed class Doc
{
    public string Kind, Key, DocumentNo, DeviceCode;
    public Guid CloudId;
    public bool IsDeleted;
    public DateTime UpdatedAt;
    public JsonNode Body;
}

public sealed class ShelfAlert
{
    public Guid AlertId, ProductId;
    public string ProductName, Barcode, ProductCode;
    public int PriceField, PriceVersion;
    public decimal OldPrice, NewPrice;
    public DateTime ChangedAt;
}

public sealed class Payment
{
    public string MerchantOid, Status = "pending";
    public bool Applied;
    public DateTime CreatedAt;
}

public sealed class CloudState
{
    public Firm Firm = new();
    public long ChangeVersion;
    public int DocSeq;
    public List<Category> Categories = new();
    public List<Product> Products = new();
    public List<Customer> Customers = new();
    public List<Personnel> Personnel = new();
    public List<PosAccount> PosAccounts = new();
    public List<MealVoucher> MealVouchers = new();
    public QuickMenu QuickMenu = new();
    public List<Doc> Docs = new();
    public List<ShelfAlert> ShelfAlerts = new();
    public List<Payment> Payments = new();
}

public sealed class CloudStore
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        IncludeFields = true,
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public readonly object Sync = new();
    public CloudState S;
    private readonly string _path;

    public CloudStore(string dataDir, string seedPath)
    {
        Directory.CreateDirectory(dataDir);
        _path = Path.Combine(dataDir, "state.json");
        bool fresh = !File.Exists(_path);
        S = JsonSerializer.Deserialize<CloudState>(File.ReadAllText(fresh ? seedPath : _path), Json) ?? new CloudState();
        if (!fresh)
            return;
        // First start: every seeded row takes its change version and time, PINs become hashes.
        DateTime now = DateTime.UtcNow;
        if (S.Firm.GoLiveUtc == default) S.Firm.GoLiveUtc = now;
        S.Categories.ForEach(Touch);
        S.Products.ForEach(Touch);
        foreach (Personnel p in S.Personnel) SetPin(p, now);
        S.Customers.ForEach(c => c.UpdatedAt = now);
        S.PosAccounts.ForEach(a => a.UpdatedAt = now);
        S.MealVouchers.ForEach(m => m.UpdatedAt = now);
        Save();
    }

    /// <summary>Same rule as the POS checks: base64(SHA-256(UTF-8(pin.Trim()))).</summary>
    public static string PinHash(string pin) =>
        string.IsNullOrWhiteSpace(pin) ? null : Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(pin.Trim())));

    public static void SetPin(Personnel p, DateTime now)
    {
        if (!string.IsNullOrWhiteSpace(p.Pin)) p.PosPinHash = PinHash(p.Pin);
        p.Pin = null;
        p.UpdatedAt = now;
    }

    public void Touch(Product p) { p.Version = ++S.ChangeVersion; p.UpdatedAt = DateTime.UtcNow; }

    public void Touch(Category c) { c.Version = ++S.ChangeVersion; c.UpdatedAt = DateTime.UtcNow; }

    public Product FindProduct(string id, string barcode)
    {
        if (Guid.TryParse(id, out Guid g))
        {
            Product byId = S.Products.Find(p => p.Id == g);
            if (byId != null) return byId;
        }

        barcode = barcode?.Trim();
        return string.IsNullOrEmpty(barcode) ? null : S.Products.Find(p => !p.IsDeleted && (p.Barcode == barcode
            || p.AlternativeBarcodes.Exists(a => a.IsActive && a.Barcode == barcode)));
    }

    public Doc FindDoc(string kind, string key) => S.Docs.Find(d => d.Kind == kind && d.Key == key);

    public Doc AddDoc(string kind, string key, string device, JsonNode body, string prefix)
    {
        var d = new Doc
        {
            Kind = kind, Key = key, DeviceCode = device, CloudId = Guid.NewGuid(), Body = body,
            UpdatedAt = DateTime.UtcNow,
            DocumentNo = prefix == null ? null : prefix + DateTime.UtcNow.ToString("yyyy") + (++S.DocSeq).ToString("D6")
        };
        S.Docs.Add(d);
        return d;
    }

    public void Save()
    {
        string tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(S, Json));
        File.Move(tmp, _path, true);
    }
}
