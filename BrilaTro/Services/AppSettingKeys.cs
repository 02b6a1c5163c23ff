/*
 * String constants used as setting keys, so every reader and writer uses the same spelling. Each
 * key's value equals its constant name, except for the three InfoReceiptOutput values "Print",
 * "Preview" and "Design". Because these are const fields, callers compile the string itself into
 * their code. Changing a value therefore changes the key used for lookup, and data stored under
 * the old string is no longer found. Two constants with the same value would refer to the same
 * stored entry.
 */
namespace BrilaTro.Services;

public static class AppSettingKeys
{
    /// <summary>
    /// CloudBaseUrl, PanelBaseUrl and ApiBaseUrl are three separate keys; a value stored under one
    /// is not seen through another.
    /// </summary>
    public const string CloudBaseUrl = "CloudBaseUrl";
    public const string PanelBaseUrl = "PanelBaseUrl";
    public const string ApiKey = "ApiKey";
    public const string FirmaId = "FirmaId";
    public const string FirmaAdi = "FirmaAdi";
    /// <summary>
    /// These Pos-prefixed keys (device code, API key, tenant, firm, sync flag) are distinct strings
    /// from the unprefixed ApiKey, FirmaId and TenantId keys.
    /// </summary>
    public const string PosDeviceCode = "PosDeviceCode";
    public const string PosApiKey = "PosApiKey";
    public const string PosTenantId = "PosTenantId";
    public const string PosFirmaId = "PosFirmaId";
    public const string PosSyncEnabled = "PosSyncEnabled";
    public const string ApiBaseUrl = "ApiBaseUrl";
    public const string SignalRHubUrl = "SignalRHubUrl";
    public const string TenantId = "TenantId";
    public const string BranchId = "BranchId";
    public const string BranchName = "BranchName";
    public const string UseBranches = "UseBranches";
    public const string FirmaDisplayName = "FirmaDisplayName";
    public const string DeviceBranchBound = "DeviceBranchBound";
    public const string ActiveEmployeeId = "ActiveEmployeeId";
    public const string CashRegisterId = "CashRegisterId";
    public const string AutoSyncEnabled = "AutoSyncEnabled";
    public const string SyncIntervalSeconds = "SyncIntervalSeconds";
    public const string LocalSalesRetentionDays = "LocalSalesRetentionDays";
    public const string LastOnlineState = "LastOnlineState";
    public const string FiscalOnlineMode = "FiscalOnlineMode";
    public const string CloudAuthState = "CloudAuthState";
    /// <summary>
    /// The three CloudAuthLastFailure keys are stored separately, so updating one leaves the other
    /// two holding whatever was last written to them.
    /// </summary>
    public const string CloudAuthLastFailureUtc = "CloudAuthLastFailureUtc";
    public const string CloudAuthLastFailureSource = "CloudAuthLastFailureSource";
    public const string CloudAuthLastFailureStatus = "CloudAuthLastFailureStatus";
    public const string FiscalBrand = "FiscalBrand";
    public const string BootstrapCompleted = "BootstrapCompleted";
    public const string AllowDemoCatalog = "AllowDemoCatalog";
    public const string CatalogLastBootstrapUtc = "CatalogLastBootstrapUtc";
    public const string CatalogLastBootstrapStatus = "CatalogLastBootstrapStatus";
    public const string PosAccountsLastSyncUtc = "PosAccountsLastSyncUtc";
    public const string MealVouchersLastSyncUtc = "MealVouchersLastSyncUtc";
    public const string PersonnelLastSyncUtc = "PersonnelLastSyncUtc";
    public const string CustomersLastSyncUtc = "CustomersLastSyncUtc";
    public const string ProductsLastSyncUtc = "ProductsLastSyncUtc";
    public const string ProductsLastChangeVersion = "ProductsLastChangeVersion";
    /// <summary>
    /// The cursor and start-time keys are separate entries and are not updated together by anything
    /// in this class.
    /// </summary>
    public const string ProductsFullSyncPageCursor = "ProductsFullSyncPageCursor";
    public const string ProductsFullSyncStartUtc = "ProductsFullSyncStartUtc";
    public const string LastSuccessfulProductSyncUtc = "LastSuccessfulProductSyncUtc";
    public const string LastSuccessfulSaleSyncUtc = "LastSuccessfulSaleSyncUtc";
    public const string ProductsSyncDeferPasses = "ProductsSyncDeferPasses";
    public const string SalesStatusLastSyncUtc = "SalesStatusLastSyncUtc";
    /// <summary>
    /// The V2, V3 and V4 prune keys are different strings, so each holds its own independent value.
    /// </summary>
    public const string CatalogProductPruneV2 = "CatalogProductPruneV2";
    public const string CatalogProductPruneV3 = "CatalogProductPruneV3";
    public const string CatalogProductPruneV4 = "CatalogProductPruneV4";
    public const string CatalogUnitPullV1 = "CatalogUnitPullV1";
    public const string LastKnownGoLiveUtc = "LastKnownGoLiveUtc";
    public const string BoundCloudIdentity = "BoundCloudIdentity";
    public const string CategoriesLastSyncUtc = "CategoriesLastSyncUtc";
    /// <summary>
    /// Twelve keys, from here through QuickMenuAwaitingProductIds, share the QuickMenu prefix;
    /// three of them end in Json and two in Utc.
    /// </summary>
    public const string QuickMenuLastRevision = "QuickMenuLastRevision";
    public const string QuickMenuLocalDirty = "QuickMenuLocalDirty";
    public const string QuickMenuLocalEditUtc = "QuickMenuLocalEditUtc";
    public const string QuickMenuFirstSyncCompleted = "QuickMenuFirstSyncCompleted";
    public const string QuickMenuSyncScope = "QuickMenuSyncScope";
    public const string QuickMenuUnmatchedJson = "QuickMenuUnmatchedJson";
    public const string QuickMenuLastConflict = "QuickMenuLastConflict";
    public const string QuickMenuConflictPending = "QuickMenuConflictPending";
    public const string QuickMenuConflictRevision = "QuickMenuConflictRevision";
    public const string QuickMenuConflictCloudJson = "QuickMenuConflictCloudJson";
    public const string QuickMenuHoldLocalPush = "QuickMenuHoldLocalPush";
    public const string QuickMenuAwaitingProductIds = "QuickMenuAwaitingProductIds";
    public const string CatalogPollIntervalSeconds = "CatalogPollIntervalSeconds";
    /// <summary>
    /// The fiscal connection keys, including the Gmp3 and Inpos groups, are plain names; nothing
    /// here ties a key to a particular device type.
    /// </summary>
    public const string FiscalComPort = "FiscalComPort";
    public const string FiscalConnectionType = "FiscalConnectionType";
    public const string FiscalModel = "FiscalModel";
    public const string Gmp3DeviceIp = "Gmp3DeviceIp";
    public const string Gmp3PosIp = "Gmp3PosIp";
    public const string Gmp3DeviceId = "Gmp3DeviceId";
    public const string Gmp3UseZra = "Gmp3UseZra";
    public const string InposDeviceIp = "InposDeviceIp";
    public const string InposPort = "InposPort";
    public const string InposSerialNo = "InposSerialNo";
    public const string InposAppNo = "InposAppNo";
    public const string ScaleBrand = "ScaleBrand";
    public const string ScaleSerialPort = "ScaleSerialPort";
    public const string ScaleBaudRate = "ScaleBaudRate";
    public const string ScaleTimeoutMs = "ScaleTimeoutMs";
    public const string ScaleEnabled = "ScaleEnabled";
    public const string PrinterReceipt = "PrinterReceipt";
    public const string PrinterInfoSlip = "PrinterInfoSlip";
    public const string PrinterReport = "PrinterReport";
    public const string InvoicePrinterName = "InvoicePrinterName";
    public const string InvoiceTemplate = "InvoiceTemplate";
    public const string InfoReceiptDesignMode = "InfoReceiptDesignMode";
    public const string BarcodePrinterName = "BarcodePrinterName";
    public const string ShelfLabelPrinterName = "ShelfLabelPrinterName";
    public const string ShelfLabelTemplateFileName = "ShelfLabelTemplateFileName";
    public const string ShelfLabelOrientation = "ShelfLabelOrientation";
    public const string PosProductShortcutIds = "PosProductShortcutIds";
    public const string PosOperatorsJson = "PosOperatorsJson";
    public const string PosShiftModeEnabled = "PosShiftModeEnabled";
    public const string CustomerDisplayEnabled = "CustomerDisplayEnabled";
    public const string CustomerDisplayCompanyName = "CustomerDisplayCompanyName";
    public const string CustomerDisplayFooterMessage = "CustomerDisplayFooterMessage";
    public const string PrintInfoReceiptEnabled = "PrintInfoReceiptEnabled";
    public const string PrintCreditInfoReceiptEnabled = "PrintCreditInfoReceiptEnabled";
    public const string AskBeforePrintReceipt = "AskBeforePrintReceipt";
    public const string InfoReceiptOutputMode = "InfoReceiptOutputMode";
    /// <summary>
    /// These three are values of the InfoReceiptOutputMode setting, not keys; they are the only
    /// constants here whose strings differ from their names.
    /// </summary>
    public const string InfoReceiptOutputPrint = "Print";
    public const string InfoReceiptOutputPreview = "Preview";
    public const string InfoReceiptOutputDesign = "Design";
    /// <summary>
    /// Inside this class the simple name RetailSectorType refers to this constant and not to the
    /// BrilaTro.Models enum, so code placed here that needs the enum must qualify it.
    /// </summary>
    public const string RetailSectorType = "RetailSectorType";
    public const string LoginDecorImagePath = "LoginDecorImagePath";
    public const string ChangeAmountEnabled = "ChangeAmountEnabled";
    public const string SaleListGroupEnabled = "SaleListGroupEnabled";
    /// <summary>
    /// The type, value and scope of the service fee are kept under three separate keys.
    /// </summary>
    public const string ServiceFeeType = "ServiceFeeType";
    public const string ServiceFeeValue = "ServiceFeeValue";
    public const string ServiceFeeScope = "ServiceFeeScope";
    /// <summary>
    /// FirmSuspended and its last-checked time are separate entries, so the flag can be read
    /// without the time.
    /// </summary>
    public const string FirmSuspended = "FirmSuspended";
    public const string FirmSuspendedLastCheckedUtc = "FirmSuspendedLastCheckedUtc";
}
