/*
 * Maps an AccountType to a localization key and resolves it for a given language, or for the
 * current UI language through ToJapanese.
 */
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Helpers;

public static class AccountTypeExtensions
{
    public static string ToJapanese(this AccountType type)
        => type.ToLocalized(AccountingSaaS.UI.Services.LocalizationResources.CurrentUiLanguage);

    public static string ToLocalized(this AccountType type, string language)
    {
        var key = type switch
        {
            AccountType.Asset => "common.account_type.asset",
            AccountType.Liability => "common.account_type.liability",
            AccountType.Equity => "common.account_type.equity",
            AccountType.Revenue => "common.account_type.revenue",
            AccountType.Expense => "common.account_type.expense",
            _ => null
        };

        // A value outside the five known cases skips the lookup and returns the enum's ToString(),
        // so (AccountType)99 returns "99".
        return key == null
            ? type.ToString()
            : AccountingSaaS.UI.Services.LocalizationResources.Resolve(key!, language);
    }
}
