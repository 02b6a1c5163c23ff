/*
 * Defines the data shapes for point-of-sale syncing: a per-run summary that collects per-sale
 * outcomes and errors, and DataContract request and response bodies for sales, returns, shifts,
 * customers and collections. Each DataMember Name fixes the JSON key written or read by a
 * DataContract serializer such as DataContractJsonSerializer. Renaming a property keeps the wire
 * format, but changing a Name changes it. Sale and return requests share the same line and payment
 * shapes. Members marked EmitDefaultValue = false are left out of the output when they hold their
 * type's default.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace BrilaTro.Services {
/// <summary>
/// Counts for one sync run, with Skipped and SkipReason kept apart from the counters. Responses and
/// Errors are created with the object and have no setter, so they are never null and callers fill
/// them by adding items.
/// </summary>
public sealed class PosSyncRunResult {
  public int Attempted { get; set; }
  public int Synced { get; set; }
  public int Failed { get; set; }
  public int Duplicates { get; set; }
  public bool Skipped { get; set; }
  public string? SkipReason { get; set; }
  public List<PosSyncResponseInfo> Responses { get; } = new List<PosSyncResponseInfo> ();
  public List<PosSyncErrorInfo> Errors { get; } = new List<PosSyncErrorInfo> ();
}
/// <summary>
/// Holds the same outcome fields as PosSyncSaleResponse except ErrorCode and stock warnings, plus
/// the local sale id and optional raw body text.
/// </summary>
public sealed class PosSyncResponseInfo {
  public string LocalSaleId { get; set; }
  public bool Success { get; set; }
  public bool Duplicate { get; set; }
  public string? CloudSaleId { get; set; }
  public string? CloudDocumentNo { get; set; }
  public string? Message { get; set; }
  public string? RawResponse { get; set; }
}
/// <summary>
/// Pairs a local sale id with a message; instances are gathered in PosSyncRunResult.Errors.
/// </summary>
public sealed class PosSyncErrorInfo {
  public string LocalSaleId { get; set; }
  public string Message { get; set; }
}
/// <summary>
/// Body for one sale. Dates are carried as strings, so their format is whatever the code filling
/// the object writes. The customer can be referenced in several forms at once.
/// </summary>
[DataContract]
internal sealed class PosSyncSaleRequest {
  [DataMember(Name = "localSaleId")]
  public string LocalSaleId { get; set; }
  [DataMember(Name = "localDocumentNo")]
  public string LocalDocumentNo { get; set; }
  [DataMember(Name = "saleDate")]
  public string SaleDate { get; set; }
  [DataMember(Name = "paymentType")]
  public string PaymentType { get; set; }
  [DataMember(Name = "customerId")]
  public Guid? CustomerId { get; set; }
  [DataMember(Name = "customerName")]
  public string? CustomerName { get; set; }
  [DataMember(Name = "cariKodu")]
  public string? CariKodu { get; set; }
  [DataMember(Name = "localCustomerId")]
  public string? LocalCustomerId { get; set; }
  [DataMember(Name = "grossTotal")]
  public decimal GrossTotal { get; set; }
  [DataMember(Name = "discountTotal")]
  public decimal DiscountTotal { get; set; }
  [DataMember(Name = "netTotal")]
  public decimal NetTotal { get; set; }
  [DataMember(Name = "paidTotal")]
  public decimal PaidTotal { get; set; }
  [DataMember(Name = "changeTotal")]
  public decimal ChangeTotal { get; set; }
  [DataMember(Name = "personnelCloudId")]
  public Guid? PersonnelCloudId { get; set; }
  [DataMember(Name = "claimedBranchId")]
  public Guid? ClaimedBranchId { get; set; }
  /// <summary>
  /// With EmitDefaultValue = false, null leaves the key out entirely, while 0 is still written
  /// because the default of int? is null, not 0.
  /// </summary>
  [DataMember(Name = "priceLevel", EmitDefaultValue = false)]
  public int? PriceLevel { get; set; }
  [DataMember(Name = "cashierName")]
  public string? CashierName { get; set; }
  /// <summary>
  /// The initializer makes new requests default to true. It only applies to objects built in code,
  /// because DataContract deserialization does not run property initializers.
  /// </summary>
  [DataMember(Name = "allowNegativeStock")]
  public bool AllowNegativeStock { get; set; } = true;
  [DataMember(Name = "lines")]
  public List<PosSyncSaleLineRequest> Lines { get; set; }
  [DataMember(Name = "payments")]
  public List<PosSyncPaymentRequest> Payments { get; set; }
  /// <summary>
  /// ShiftId and ServiceFeeTotal are omitted when null, so a sale without them sends neither key.
  /// </summary>
  [DataMember(Name = "shiftId", EmitDefaultValue = false)]
  public long? ShiftId { get; set; }
  [DataMember(Name = "serviceFeeTotal", EmitDefaultValue = false)]
  public decimal? ServiceFeeTotal { get; set; }
}
/// <summary>
/// Shift body. ClosedAt, ClosedBy and the branch and register names drop out when null, so a shift
/// without a close time carries only the opening fields and status.
/// </summary>
[DataContract]
internal sealed class PosSyncShiftRequest {
  [DataMember(Name = "localShiftId")]
  public long LocalShiftId { get; set; }
  [DataMember(Name = "shiftCode")]
  public string ShiftCode { get; set; }
  [DataMember(Name = "openedAt")]
  public string OpenedAt { get; set; }
  [DataMember(Name = "closedAt", EmitDefaultValue = false)]
  public string? ClosedAt { get; set; }
  [DataMember(Name = "openedBy")]
  public string OpenedBy { get; set; }
  [DataMember(Name = "closedBy", EmitDefaultValue = false)]
  public string? ClosedBy { get; set; }
  [DataMember(Name = "status")]
  public string Status { get; set; }
  [DataMember(Name = "branchName", EmitDefaultValue = false)]
  public string? BranchName { get; set; }
  [DataMember(Name = "cashRegisterName", EmitDefaultValue = false)]
  public string? CashRegisterName { get; set; }
}
/// <summary>
/// Return body linked to its sale twice: OriginalLocalSaleId gives the local id, and the nullable
/// CloudSaleId gives the cloud id.
/// </summary>
[DataContract]
internal sealed class PosSyncReturnRequest {
  [DataMember(Name = "localReturnId")]
  public string LocalReturnId { get; set; }
  [DataMember(Name = "localReturnDocumentNo")]
  public string LocalReturnDocumentNo { get; set; }
  [DataMember(Name = "originalLocalSaleId")]
  public string OriginalLocalSaleId { get; set; }
  [DataMember(Name = "cloudSaleId")]
  public Guid? CloudSaleId { get; set; }
  [DataMember(Name = "returnDate")]
  public string ReturnDate { get; set; }
  [DataMember(Name = "reason")]
  public string? Reason { get; set; }
  [DataMember(Name = "grossTotal")]
  public decimal GrossTotal { get; set; }
  [DataMember(Name = "discountTotal")]
  public decimal DiscountTotal { get; set; }
  [DataMember(Name = "netTotal")]
  public decimal NetTotal { get; set; }
  [DataMember(Name = "cashierName")]
  public string? CashierName { get; set; }
  [DataMember(Name = "personnelCloudId")]
  public Guid? PersonnelCloudId { get; set; }
  [DataMember(Name = "lines")]
  public List<PosSyncSaleLineRequest> Lines { get; set; }
  [DataMember(Name = "payments")]
  public List<PosSyncPaymentRequest> Payments { get; set; }
}
/// <summary>
/// Customer body with a local id and an optional cloud id. IsActive, IsDeleted and Balance are
/// always written because they are non-nullable and lack EmitDefaultValue = false.
/// </summary>
[DataContract]
internal sealed class PosSyncCustomerRequestDto {
  [DataMember(Name = "localCustomerId")]
  public string LocalCustomerId { get; set; }
  [DataMember(Name = "cloudCariId")]
  public Guid? CloudCariId { get; set; }
  [DataMember(Name = "cariKodu")]
  public string? CariKodu { get; set; }
  [DataMember(Name = "fullName")]
  public string FullName { get; set; }
  [DataMember(Name = "phone")]
  public string? Phone { get; set; }
  [DataMember(Name = "email")]
  public string? Email { get; set; }
  [DataMember(Name = "address")]
  public string? Address { get; set; }
  [DataMember(Name = "isActive")]
  public bool IsActive { get; set; }
  [DataMember(Name = "isDeleted")]
  public bool IsDeleted { get; set; }
  [DataMember(Name = "balance")]
  public decimal Balance { get; set; }
}
[DataContract]
internal sealed class PosSyncCollectionRequestDto {
  /// <summary>
  /// PersonnelCloudId is the only member here omitted when null; the other nullable members are
  /// written as JSON null.
  /// </summary>
  [DataMember(Name = "personnelCloudId", EmitDefaultValue = false)]
  public Guid? PersonnelCloudId { get; set; }
  [DataMember(Name = "localCollectionId")]
  public string LocalCollectionId { get; set; }
  [DataMember(Name = "localCustomerId")]
  public string LocalCustomerId { get; set; }
  [DataMember(Name = "cloudCariId")]
  public Guid? CloudCariId { get; set; }
  [DataMember(Name = "customerName")]
  public string? CustomerName { get; set; }
  [DataMember(Name = "amount")]
  public decimal Amount { get; set; }
  [DataMember(Name = "paymentType")]
  public string PaymentType { get; set; }
  [DataMember(Name = "collectedAt")]
  public string CollectedAt { get; set; }
  [DataMember(Name = "collectedBy")]
  public string? CollectedBy { get; set; }
}
/// <summary>
/// Line shape shared by sale and return requests; LineTotal is sent as given and is not derived
/// here.
/// </summary>
[DataContract]
internal sealed class PosSyncSaleLineRequest {
  [DataMember(Name = "localLineId")]
  public string LocalLineId { get; set; }
  [DataMember(Name = "productId")]
  public string? ProductId { get; set; }
  [DataMember(Name = "barcode")]
  public string? Barcode { get; set; }
  [DataMember(Name = "productName")]
  public string? ProductName { get; set; }
  [DataMember(Name = "quantity")]
  public decimal Quantity { get; set; }
  [DataMember(Name = "unitPrice")]
  public decimal UnitPrice { get; set; }
  [DataMember(Name = "discount")]
  public decimal Discount { get; set; }
  [DataMember(Name = "lineTotal")]
  public decimal LineTotal { get; set; }
  [DataMember(Name = "vatRate")]
  public decimal VatRate { get; set; }
  [DataMember(Name = "alternativeBarcode", EmitDefaultValue = false)]
  public string? AlternativeBarcode { get; set; }
  /// <summary>
  /// Starts at 1 for objects built in code, but EmitDefaultValue = false compares against decimal's
  /// default of 0. A multiplier of 1 is therefore written, and only 0 is left out.
  /// </summary>
  [DataMember(Name = "multiplier", EmitDefaultValue = false)]
  public decimal Multiplier { get; set; } = 1m;
  }
/// <summary>
/// Payment shape shared by sales and returns. The account references are strings rather than Guids,
/// and the meal voucher fields drop out when null.
/// </summary>
[DataContract]
internal sealed class PosSyncPaymentRequest {
  [DataMember(Name = "paymentType")]
  public string PaymentType { get; set; }
  [DataMember(Name = "amount")]
  public decimal Amount { get; set; }
  [DataMember(Name = "cashBankId")]
  public string? CashBankId { get; set; }
  [DataMember(Name = "posAccountCloudId")]
  public string? PosAccountCloudId { get; set; }
  [DataMember(Name = "accountCloudId")]
  public string? AccountCloudId { get; set; }
  [DataMember(Name = "posAccountName")]
  public string? PosAccountName { get; set; }
  [DataMember(Name = "mealVoucherOrganizationId", EmitDefaultValue = false)]
  public string? MealVoucherOrganizationId { get; set; }
  [DataMember(Name = "mealVoucherOrganizationName", EmitDefaultValue = false)]
  public string? MealVoucherOrganizationName { get; set; }
}
/// <summary>
/// Cloud reply to a sale. Members missing from the body keep their defaults on deserialization, so
/// Success and Duplicate read false and StockWarnings reads null when those keys are absent.
/// </summary>
[DataContract]
internal sealed class PosSyncSaleResponse {
  [DataMember(Name = "success")]
  public bool Success { get; set; }
  [DataMember(Name = "duplicate")]
  public bool Duplicate { get; set; }
  [DataMember(Name = "cloudSaleId")]
  public string? CloudSaleId { get; set; }
  [DataMember(Name = "cloudDocumentNo")]
  public string? CloudDocumentNo { get; set; }
  [DataMember(Name = "message")]
  public string? Message { get; set; }
  [DataMember(Name = "errorCode")]
  public string? ErrorCode { get; set; }
  [DataMember(Name = "stockWarnings")]
  public List<PosSyncStockWarningDto>? StockWarnings { get; set; }
}

/// <summary>
/// One stock warning in a sale reply: the stock level, the requested quantity and whether going
/// negative was allowed.
/// </summary>
[DataContract]
internal sealed class PosSyncStockWarningDto {
  [DataMember(Name = "productName")]
  public string? ProductName { get; set; }
  [DataMember(Name = "currentStock")]
  public decimal CurrentStock { get; set; }
  [DataMember(Name = "requestedQty")]
  public decimal RequestedQty { get; set; }
  [DataMember(Name = "negativeAllowed")]
  public bool NegativeAllowed { get; set; }
}
}
