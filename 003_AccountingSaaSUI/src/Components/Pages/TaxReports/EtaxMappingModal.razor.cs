/*
 * Renders a Bootstrap modal where each unmapped account row is assigned either to a free slot
 * ("FREE") or merged into a standard expense name, then hands the choices to the parent for
 * export. OnParametersSet seeds MappingSelections, which is keyed by row index into
 * UnmappedAccounts; the select boxes update it, and SelectedFreeSlotsCount recounts it on every
 * render to drive the alerts, the row highlighting and the disabled export button. ApplyAndExport
 * turns the index-keyed choices into a name-keyed dictionary that leaves out free-slot rows.
 * Visibility is owned by the parent: Close only raises OnClose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using AccountingSaaS.UI.Data;

namespace AccountingSaaS.UI.Components.Pages.TaxReports
{
    public class EtaxMappingModal : ComponentBase
    {
        [Parameter] public bool IsVisible { get; set; }
        [Parameter] public EventCallback OnClose { get; set; }
        /// <summary>e-Tax マッピング付きで .xtx ファイルを出力するコールバック</summary>
        [Parameter] public EventCallback<Dictionary<string, string>> OnExport { get; set; }

        /// <summary>
        /// A null or empty list makes the body show the all-mapped message instead of the table,
        /// and export then sends an empty dictionary.
        /// </summary>
        [Parameter] public List<AccountBalance>? UnmappedAccounts { get; set; }

        // 自由設定枠の最大数
        [Parameter] public int MaxFreeSlots { get; set; } = 6;

        // 合算先として選択できる標準経費科目名のリスト
        [Parameter] public List<string> StandardExpenseNames { get; set; } = new();

        // グリッドの UI 選択状態（科目ごとの「割当先」選択値）
        private Dictionary<int, string> MappingSelections { get; set; } = new();

        /// <summary>
        /// Sequence numbers are constants tied to source position, as the render-tree diff expects;
        /// every table row reuses the same numbers 51–76.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            // The markup is always emitted, even when hidden; when IsVisible is false, the style
            // below hides it with display:none.
            builder.AddAttribute(1, "class", "modal fade " + (IsVisible ? "show d-block" : ""));
            builder.AddAttribute(2, "tabindex", "-1");
            builder.AddAttribute(3, "style", IsVisible ? "background:rgba(0,0,0,0.5)" : "display:none");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "modal-dialog modal-lg modal-dialog-scrollable");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "modal-content");

            // ヘッダー
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "modal-header");
            builder.AddAttribute(10, "style", "background: linear-gradient(135deg, #1e3a5f 0%, #2d5a87 100%); color: white;");
            builder.AddMarkupContent(11, "<h5 class=\"modal-title\"><i class=\"bi bi-diagram-3 me-2\"></i>e-Tax 科目マッピング設定\n                </h5>\n                ");
            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "btn-close btn-close-white");
            // The header close button and the footer cancel button both route through Close.
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(16, "\n            ");

            // 本文
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "modal-body");
            if (UnmappedAccounts != null && UnmappedAccounts.Any())
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "alert alert-info mb-3");
                builder.AddMarkupContent(21, "<i class=\"bi bi-info-circle me-2\"></i>\n                        以下の科目は標準マッピングに含まれていません。科目ごとに");
                builder.OpenElement(22, "strong");
                builder.AddMarkupContent(23, "自由設定枠（最大");
                builder.AddContent(24, MaxFreeSlots);
                builder.AddMarkupContent(25, "件・独立表示）");
                builder.CloseElement();
                builder.AddMarkupContent(26, "に割り当てるか、\n                        既存の標準科目（雑費など）に合算するかを自由に選択してください。\n                    ");
                builder.CloseElement();

                // With MaxFreeSlots 6, seven FREE selections show the danger alert reporting 1
                // over; six show the success alert reading "6 / 6".
                if (SelectedFreeSlotsCount > MaxFreeSlots)
                {
                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "alert alert-danger mb-3");
                    builder.AddAttribute(29, "role", "alert");
                    builder.AddMarkupContent(30, "<i class=\"bi bi-exclamation-triangle-fill me-2\"></i>\n                            自由設定枠（最大");
                    builder.AddContent(31, MaxFreeSlots);
                    builder.AddMarkupContent(32, "件）を");
                    builder.OpenElement(33, "strong");
                    builder.AddContent(34, SelectedFreeSlotsCount - MaxFreeSlots);
                    builder.AddMarkupContent(35, "件");
                    builder.CloseElement();
                    builder.AddMarkupContent(36, "超過しています。\n                            合算先（雑費など）を選択して、自由設定枠の指定を");
                    builder.AddContent(37, MaxFreeSlots);
                    builder.AddMarkupContent(38, "件以下に収めてください。\n                        ");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(39, "div");
                    builder.AddAttribute(40, "class", "alert alert-success py-2 mb-3");
                    builder.AddMarkupContent(41, "<i class=\"bi bi-check-circle me-2\"></i>\n                            自由設定枠の使用数: ");
                    builder.OpenElement(42, "strong");
                    builder.AddContent(43, SelectedFreeSlotsCount);
                    builder.AddContent(44, " / ");
                    builder.AddContent(45, MaxFreeSlots);
                    builder.AddMarkupContent(46, " 件");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(47, "table");
                builder.AddAttribute(48, "class", "table table-hover align-middle");
                builder.AddMarkupContent(49, "<thead><tr><th>ソフトウェア科目名</th>\n                                <th class=\"text-end\">金額</th>\n                                <th style=\"width: 50%;\">e-Tax 割当先</th></tr></thead>\n                        ");
                builder.OpenElement(50, "tbody");
                for (int i = 0; i < UnmappedAccounts.Count; i++)
                {
                    // The loop variable is copied so each row's onchange lambda captures its own
                    // index rather than the final value of i.
                    var index = i;
                    var account = UnmappedAccounts[index];
                    // A row with no stored choice is treated as FREE here, but it is not counted
                    // by SelectedFreeSlotsCount, since that only reads stored values.
                    var selected = MappingSelections.TryGetValue(index, out var value) ? value : "FREE";
                    var isFree = selected == "FREE";

                    builder.OpenElement(51, "tr");
                    // Only FREE rows are highlighted when over the limit, pointing the user at the
                    // rows that must be moved to a merge target.
                    builder.AddAttribute(52, "class", isFree && SelectedFreeSlotsCount > MaxFreeSlots ? "table-danger" : "");

                    builder.OpenElement(53, "td");
                    builder.OpenElement(54, "strong");
                    builder.AddContent(55, account.AccountName);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(56, "\n                                    ");

                    builder.OpenElement(57, "td");
                    builder.AddAttribute(58, "class", "text-end");
                    // The "C" format uses the current culture's currency symbol and decimals.
                    builder.AddContent(59, account.Amount.ToString("C"));
                    builder.CloseElement();
                    builder.AddMarkupContent(60, "\n                                    ");

                    builder.OpenElement(61, "td");
                    builder.OpenElement(62, "select");
                    builder.AddAttribute(63, "class", "form-select form-select-sm");
                    // The select's value comes from MappingSelections, so the displayed option
                    // always follows the stored choice.
                    builder.AddAttribute(64, "value", selected);
                    // A null event value becomes a null string, which OnSelectionChanged ignores,
                    // leaving the previous choice in place.
                    builder.AddAttribute(65, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => OnSelectionChanged(index, e.Value?.ToString())));

                    builder.OpenElement(66, "option");
                    builder.AddAttribute(67, "value", "FREE");
                    builder.AddMarkupContent(68, "★ 自由設定枠 (独立表示)");
                    builder.CloseElement();
                    builder.AddMarkupContent(69, "\n                                            ");

                    builder.OpenElement(70, "option");
                    // 雑費 is always offered, even if StandardExpenseNames lacks it; the loop below
                    // skips it to avoid listing it twice.
                    builder.AddAttribute(71, "value", "雑費");
                    builder.AddMarkupContent(72, "雑費 に合算");
                    builder.CloseElement();

                    foreach (var expenseName in StandardExpenseNames)
                    {
                        if (expenseName != "雑費")
                        {
                            builder.OpenElement(73, "option");
                            builder.AddAttribute(74, "value", expenseName);
                            builder.AddContent(75, expenseName);
                            builder.AddMarkupContent(76, " に合算");
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(77, "<div class=\"text-center py-4\"><i class=\"bi bi-check-circle text-success\" style=\"font-size: 3rem;\"></i>\n                        <p class=\"mt-3 text-muted\">すべての科目が標準マッピングに対応しています。追加設定は不要です。</p></div>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(78, "\n            ");

            // フッター
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "modal-footer");
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "type", "button");
            builder.AddAttribute(83, "class", "btn btn-outline-secondary");
            builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddMarkupContent(85, "キャンセル");
            builder.CloseElement();
            builder.AddMarkupContent(86, "\n                ");
            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "type", "button");
            builder.AddAttribute(89, "class", "btn btn-primary");
            // Blazor omits the disabled attribute when the bool is false, so the button is enabled
            // whenever FREE selections are within the limit.
            builder.AddAttribute(90, "disabled", SelectedFreeSlotsCount > MaxFreeSlots);
            builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyAndExport));
            builder.AddMarkupContent(92, "<i class=\"bi bi-file-earmark-code me-1\"></i>.xtx ファイル出力\n                ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// This runs every time the parent supplies parameters, not only on first open, so any
        /// re-render of the parent with a non-null list replaces the user's choices with the
        /// defaults.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (UnmappedAccounts != null)
            {
                // UI 上の選択状態をクリアしたのち、初期化ルールを適用する
                MappingSelections.Clear();
                
                // Example: 8 accounts with MaxFreeSlots 6 give indices 0–5 FREE and 6–7 雑費, so the
                // initial count is exactly at the limit. If MaxFreeSlots is 0 or negative, every
                // row starts as 雑費.
                for (int i = 0; i < UnmappedAccounts.Count; i++)
                {
                    if (i < MaxFreeSlots)
                    {
                        // 最初の MaxFreeSlots 件は自由設定枠（FREE）に独立表示する
                        MappingSelections[i] = "FREE";
                    }
                    else
                    {
                        // それ以降はデフォルトで「雑費」に自動合算する
                        MappingSelections[i] = "雑費";
                    }
                }
            }
        }

        // 自由設定枠（FREE）を使用中の科目数
        private int SelectedFreeSlotsCount => 
            MappingSelections.Values.Count(v => v == "FREE");

        /// <summary>
        /// The index is the row position captured at render time, so choices stay matched to
        /// accounts only while UnmappedAccounts keeps the same order.
        /// </summary>
        private void OnSelectionChanged(int index, string? selectedValue)
        {
            // 空の選択値は無視する
            if (!string.IsNullOrEmpty(selectedValue))
            {
                // Any non-empty value is stored as is, including expense names; re-render then
                // updates the counts and alerts.
                MappingSelections[index] = selectedValue;
            }
        }

        /// <summary>
        /// The modal does not hide itself; the parent must set IsVisible to false in response to
        /// OnClose.
        /// </summary>
        private async Task Close()
        {
            await OnClose.InvokeAsync();
        }

        private async Task ApplyAndExport()
        {
            // FREE が MaxFreeSlots を超えている場合は何もしない
            if (SelectedFreeSlotsCount > MaxFreeSlots)
                return;

            // 最終的な Dictionary<科目名, etax科目コード>
            var finalOverrides = new Dictionary<string, string>();

            if (UnmappedAccounts != null)
            {
                for (int i = 0; i < UnmappedAccounts.Count; i++)
                {
                    var item = UnmappedAccounts[i];
                    // Rows without a stored choice are skipped entirely here, even though the grid
                    // displays them as FREE.
                    if (MappingSelections.TryGetValue(i, out var selectedValue))
                    {
                        // FREE rows are left out of the result, so only accounts merged into an
                        // expense name appear in the dictionary.
                        if (selectedValue != "FREE")
                        {
                            // Keys are account names, so if two rows share a name, the later row's
                            // choice overwrites the earlier one.
                            finalOverrides[item.AccountName] = selectedValue;
                        }
                    }
                }
            }

            // The dictionary maps account name to the chosen expense name, for example 8 accounts
            // with defaults give two entries whose value is 雑費.
            await OnExport.InvokeAsync(finalOverrides);
        }
    }
}
