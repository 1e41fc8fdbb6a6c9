/*
 * Turns TransactionHistory rows into display text. FormatSummary branches on ChangeType. Agent
 * rows get an action title from FieldName or from an [Agent:…] prefix parsed out of Summary, and
 * updated rows with a field display name show the old and new values. All other rows show Summary.
 * GetChangeTypeLabel and FormatAgentAction map fixed keys to labels and show unknown keys as
 * given.
 */
using System.Text.RegularExpressions;
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Services;

/// <summary>変更履歴の表示整形（撤回は含めない）</summary>
public static class TransactionHistoryDisplay
{
    /// <summary>
    /// Group 1 is the action name, made of letters, digits, underscore or hyphen, and group 2 is
    /// the rest after any whitespace. Because . stops at a line break, a summary with an inner
    /// newline does not match and stays whole.
    /// </summary>
    private static readonly Regex AgentPrefix = new(
        @"^\[Agent:([a-zA-Z0-9_\-]+)\]\s*(.*)$",
        RegexOptions.Compiled);

    private static readonly Dictionary<string, string> AgentActionLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["list_accounts"] = "勘定科目一覧を取得",
        ["list_transactions"] = "取引一覧を取得",
        ["get_profit_loss"] = "損益計算書を取得",
        ["get_balance_sheet"] = "貸借対照表を取得",
        ["get_blue_return"] = "青色申告決算書を取得",
        ["create_transaction"] = "仕訳を登録",
        ["update_transaction"] = "仕訳を更新",
        ["delete_transaction"] = "仕訳を削除",
        ["upload_receipt"] = "証憑をアップロード",
        ["link_receipt"] = "証憑を紐づけ",
        ["unlink_receipt"] = "証憑の紐づけを解除",
        ["list_receipts"] = "証憑一覧を取得",
        ["get_business_goals"] = "経営目標を取得",
        ["set_business_goals"] = "経営目標を保存",
        ["run_ledger_loop"] = "Ledger Loop を実行",
        ["reconcile_ledger_loop"] = "Ledger Loop を照合",
    };

    /// <summary>
    /// Matching is case-sensitive; an unknown type is shown raw, and null or blank shows as 変更.
    /// </summary>
    public static string GetChangeTypeLabel(string? changeType) => changeType switch
    {
        "Created" => "作成",
        "Updated" => "変更",
        "Deleted" => "削除",
        "Receipt" => "証憑",
        "Agent" => "エージェント",
        _ => string.IsNullOrWhiteSpace(changeType) ? "変更" : changeType,
    };

    public static string FormatAgentAction(string? action)
    {
        if (string.IsNullOrWhiteSpace(action))
            return "エージェント操作";
        // Lookup trims and ignores case, but an unknown action is shown with its original
        // untrimmed text.
        return AgentActionLabels.TryGetValue(action.Trim(), out var label)
            ? label
            : $"エージェント操作（{action}）";
    }

    public static string FormatSummary(TransactionHistory item)
    {
        if (item.ChangeType == "Agent")
        {
            // FieldName wins when set; the prefix supplies the action only when FieldName is
            // blank, yet a matching prefix is always stripped from the detail.
            var action = item.FieldName;
            var detail = item.Summary ?? "";
            // Example: [Agent:create_transaction] 売上計上 with a blank FieldName becomes 仕訳を登録: 売上計上.
            var m = AgentPrefix.Match(detail);
            if (m.Success)
            {
                if (string.IsNullOrWhiteSpace(action))
                    action = m.Groups[1].Value;
                detail = m.Groups[2].Value;
            }

            var title = FormatAgentAction(action);
            if (string.IsNullOrWhiteSpace(detail))
                return title;
            return $"{title}: {detail}";
        }

        // Updated rows without a field display name fall through to the plain summary.
        if (item.ChangeType == "Updated" && !string.IsNullOrEmpty(item.FieldDisplayName))
            return $"{item.FieldDisplayName}: {item.OldDisplayValue} → {item.NewDisplayValue}";

        return item.Summary ?? "";
    }
}
