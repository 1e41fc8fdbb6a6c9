/*
 * Identity user extended with profile, business, tax, plan and permission fields. Most strings
 * start empty, and PhoneNumber hides the base property so that it returns an empty string instead
 * of null. ApplicationDbContext still maps these string columns as nullable.
 */
using Microsoft.AspNetCore.Identity;

namespace AccountingSaaS.UI.Data;

public class ApplicationUser : IdentityUser
{
    public string FullName { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public string ProfilePictureUrl { get; set; } = string.Empty;

    // ==============================
    // 事業情報（青色申告で使う）
    // ==============================

    public string TradeName { get; set; } = string.Empty;
    // 屋号

    public string Address { get; set; } = string.Empty;
    // 住所

    public new string PhoneNumber { get => base.PhoneNumber ?? string.Empty; set => base.PhoneNumber = value; }
    // 電話番号

    // ==============================
    // 税務情報（会計ソフトならではの重要項目）
    // ==============================

    public string InvoiceRegistrationNumber { get; set; } = string.Empty;
    // インボイス番号 T+13

    public string TaxpayerIdentificationNumber { get; set; } = string.Empty;
    // 納税者識別番号（個人マイナンバー等）

    public string TaxOfficeCode { get; set; } = string.Empty;
    // 税務署コード

    public string TaxOfficeName { get; set; } = string.Empty;
    // 所管税務署

    public string CustomAccountMappingsJson { get; set; } = string.Empty;
    // 独自勘定科目と標準科目のマッピング設定(JSON)

    public string? CloudPassword { get; set; }
    // ローカルDBへの移行時にローカル再認証のために保存されるクラウドパスワード

    public string PlanType { get; set; } = "FREE";
    /// <summary>
    /// With PlanType above, a user created without these set starts with role "OWNER" on plan
    /// "FREE".
    /// </summary>
    public string Role { get; set; } = "OWNER";
    public bool IsTaxablePerson { get; set; } = false;
    public bool IsSimplifiedTax { get; set; } = false;

    /// <summary>
    /// Both flags start as true unless they are assigned otherwise.
    /// </summary>
    public bool CanWrite { get; set; } = true;
    public bool CanViewReports { get; set; } = true;

    /// <summary>
    /// Both stay null until a value is assigned.
    /// </summary>
    public int? CloudUserId { get; set; }
    public DateTime? PlanExpiresAt { get; set; }
}
