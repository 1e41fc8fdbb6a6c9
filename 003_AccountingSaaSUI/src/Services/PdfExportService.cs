/*
 * Renders accounting reports to PDF byte arrays with QuestPDF: a profit and loss statement, a
 * balance sheet, a monthly summary, a four-page blue return set, and edit and batch history
 * listings. Each public method builds a fresh document from the model it is handed and lays out
 * tables through the shared cell-style helpers. It then returns the bytes from GeneratePdf, so
 * nothing carries over between calls except the static library license set in the constructor. The
 * single-page reports share ConfigurePage for size, margins, font, header and footer, while the
 * blue return pages use ConfigureBlueReturnPage. The history reports set up their pages inline and
 * add a background watermark. Amounts use standard .NET format strings, so currency symbols and
 * separators follow the current culture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AccountingSaaS.UI.Data;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace AccountingSaaS.UI.Services
{
    /// <summary>
    /// Holds no instance fields; every public method takes a report model, builds a QuestPDF
    /// document from scratch and returns the finished PDF, so one instance can serve any number of
    /// exports.
    /// </summary>
    public class PdfExportService
    {
        /// <summary>
        /// Constructing the service is what configures the library, so an instance must exist
        /// before any QuestPDF document in the process is generated.
        /// </summary>
        public PdfExportService()
        {
            // QuestPDF.Settings is static, so this assignment applies to the whole process rather
            // than to this instance; QuestPDF will not generate documents until a license type is
            // chosen, and repeated construction only writes the same value again.
            QuestPDF.Settings.License = LicenseType.Community;
        }

        /// <summary>
        /// Builds one page definition whose table flows onto further physical pages if the rows
        /// overflow: revenues, their total, expenses, their total, then net income. The totals come
        /// from the report as supplied and are not recomputed from the rows.
        /// </summary>
        public byte[] GenerateProfitAndLossPdf(ProfitAndLossReport report)
        {
            // Document.Create only records the layout callbacks; GeneratePdf runs them and renders
            // the result synchronously into the returned byte array.
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    ConfigurePage(page);

                    page.Content().Column(column =>
                    {
                        column.Item().Text("損益計算書 (Profit & Loss Statement)").FontSize(20).SemiBold();
                        // An empty item with bottom padding adds no content and serves only as a
                        // 20-point vertical gap between the title and the table.
                        column.Item().PaddingBottom(20);

                        // QuestPDF places table cells left to right in call order and wraps to a
                        // new row after the last column, so every row below must add exactly two
                        // cells, or each later row shifts by one column.
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // The label column takes whatever width is left after the fixed
                                // 100-point amount column.
                                columns.RelativeColumn();
                                columns.ConstantColumn(100);
                            });

                            // Cells added inside Header are repeated at the top of every page the
                            // table spans.
                            table.Header(header =>
                            {
                                header.Cell().Element(CellStyle).Text("項目");
                                header.Cell().Element(CellStyle).AlignRight().Text("金額");
                            });

                            table.Cell().Element(SectionHeaderStyle).Text("収益");
                            // The empty second cell completes the section-header row, so the
                            // shaded band spans both columns and the first account starts again in
                            // the left column.
                            table.Cell().Element(SectionHeaderStyle);
                            foreach (var item in report.Revenues)
                            {
                                // Account rows are indented by 10 points to set them apart from
                                // the unindented section and total rows.
                                table.Cell().Element(CellStyle).PaddingLeft(10).Text(item.AccountName);
                                // The C format takes the currency symbol, grouping and decimal
                                // count from the current thread culture. Under a culture whose
                                // currency has no minor unit, 120000 prints with separators and no
                                // decimals.
                                table.Cell().Element(CellStyle).AlignRight().Text(item.Amount.ToString("C"));
                            }
                            table.Cell().Element(TotalStyle).Text("収益合計");
                            table.Cell().Element(TotalStyle).AlignRight().Text(report.TotalRevenue.ToString("C"));

                            table.Cell().Element(SectionHeaderStyle).Text("費用");
                            table.Cell().Element(SectionHeaderStyle);
                            foreach (var item in report.Expenses)
                            {
                                table.Cell().Element(CellStyle).PaddingLeft(10).Text(item.AccountName);
                                table.Cell().Element(CellStyle).AlignRight().Text(item.Amount.ToString("C"));
                            }
                            table.Cell().Element(TotalStyle).Text("費用合計");
                            table.Cell().Element(TotalStyle).AlignRight().Text(report.TotalExpense.ToString("C"));

                            // GrandTotalStyle draws a 2-point rule and bold text, one step heavier
                            // than TotalStyle, marking net income as the closing figure.
                            table.Cell().Element(GrandTotalStyle).Text("当期純利益");
                            table.Cell().Element(GrandTotalStyle).AlignRight().Text(report.NetIncome.ToString("C"));
                        });
                    });
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Lays out assets, liabilities and equity sections in one two-column table. Net income is
        /// not taken from report.Equity; it gets its own equity row and is added into both the
        /// equity total and the closing total. With TotalEquity 500, NetIncome 200 and
        /// TotalLiabilities 300, the page shows 700 for equity and 1,000 for liabilities plus
        /// equity.
        /// </summary>
        public byte[] GenerateBalanceSheetPdf(BalanceSheetReport report)
        {
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    ConfigurePage(page);

                    page.Content().Column(column =>
                    {
                        column.Item().Text("貸借対照表 (Balance Sheet)").FontSize(20).SemiBold();
                        column.Item().PaddingBottom(20);

                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn();
                                columns.ConstantColumn(100);
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(CellStyle).Text("項目");
                                header.Cell().Element(CellStyle).AlignRight().Text("金額");
                            });

                            // 資産
                            table.Cell().Element(SectionHeaderStyle).Text("資産");
                            table.Cell().Element(SectionHeaderStyle);
                            foreach (var item in report.Assets)
                            {
                                table.Cell().Element(CellStyle).PaddingLeft(10).Text(item.AccountName);
                                table.Cell().Element(CellStyle).AlignRight().Text(item.Amount.ToString("C"));
                            }
                            table.Cell().Element(TotalStyle).Text("資産合計");
                            table.Cell().Element(TotalStyle).AlignRight().Text(report.TotalAssets.ToString("C"));

                            // 負債
                            table.Cell().Element(SectionHeaderStyle).Text("負債");
                            table.Cell().Element(SectionHeaderStyle);
                            foreach (var item in report.Liabilities)
                            {
                                table.Cell().Element(CellStyle).PaddingLeft(10).Text(item.AccountName);
                                table.Cell().Element(CellStyle).AlignRight().Text(item.Amount.ToString("C"));
                            }
                            table.Cell().Element(TotalStyle).Text("負債合計");
                            table.Cell().Element(TotalStyle).AlignRight().Text(report.TotalLiabilities.ToString("C"));

                            // 純資産
                            table.Cell().Element(SectionHeaderStyle).Text("純資産");
                            table.Cell().Element(SectionHeaderStyle);
                            foreach (var item in report.Equity)
                            {
                                table.Cell().Element(CellStyle).PaddingLeft(10).Text(item.AccountName);
                                table.Cell().Element(CellStyle).AlignRight().Text(item.Amount.ToString("C"));
                            }
                            // Printed inside the equity section, after the equity accounts and at
                            // the same indent as them.
                            table.Cell().Element(CellStyle).PaddingLeft(10).Text("当期純利益");
                            table.Cell().Element(CellStyle).AlignRight().Text(report.NetIncome.ToString("C"));
                            
                            table.Cell().Element(TotalStyle).Text("純資産合計");
                            table.Cell().Element(TotalStyle).AlignRight().Text((report.TotalEquity + report.NetIncome).ToString("C"));

                            // 負債・純資産合計
                            table.Cell().Element(GrandTotalStyle).Text("負債・純資産合計");
                            table.Cell().Element(GrandTotalStyle).AlignRight().Text((report.TotalLiabilities + report.TotalEquity + report.NetIncome).ToString("C"));
                        });
                    });
                });
            }).GeneratePdf();
        }

        /// <summary>月次サマリー（PL・CF・経費上位）。</summary>
        public byte[] GenerateMonthlySummaryPdf(MonthlySummaryModel summary)
        {
            // Stacks four blocks in one column: a three-card profit strip, a two-card cash strip,
            // a top-expense table and, only when goals exist, a goal table, followed by a
            // footnote. Amounts use C0, currency with zero decimals, so 1234567.89 prints as
            // 1,234,568 with the culture's currency symbol.
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    ConfigurePage(page);
                    page.Content().Column(column =>
                    {
                        column.Item().Text($"月次サマリー {summary.Year}年{summary.Month}月").FontSize(18).SemiBold();
                        // In the yyyy/MM/dd pattern the slash is the custom date-separator
                        // specifier, so the separator that actually prints comes from the current
                        // culture.
                        column.Item().Text($"対象期間: {summary.PeriodStart:yyyy/MM/dd} – {summary.PeriodEnd:yyyy/MM/dd}")
                            .FontSize(10).FontColor(Colors.Grey.Darken1);
                        column.Item().PaddingBottom(12);

                        // Three equal relative columns hold exactly the three PlBox cards below,
                        // so this table has a single row.
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn();
                                c.RelativeColumn();
                                c.RelativeColumn();
                            });

                            var pl = summary.ProfitAndLoss;
                            // Each PlBox call adds one bordered card cell, and the order of these
                            // three calls is the left-to-right order of the cards.
                            PlBox("売上（収益）", pl.TotalRevenue.ToString("C0"), ref table);
                            PlBox("費用", pl.TotalExpense.ToString("C0"), ref table);
                            PlBox("利益", pl.NetIncome.ToString("C0"), ref table);
                        });

                        column.Item().PaddingBottom(8);
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn();
                                c.RelativeColumn();
                            });

                            // Written inline with the same border, padding and text sizes that
                            // PlBox uses, so the cash cards match the profit cards.
                            table.Cell().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(8).Column(col =>
                            {
                                col.Item().Text("現金・預金残高").FontSize(9).FontColor(Colors.Grey.Darken1);
                                col.Item().Text(summary.CashBalance.ToString("C0")).FontSize(14).SemiBold();
                            });

                            table.Cell().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(8).Column(col =>
                            {
                                col.Item().Text("キャッシュ・ランウェイ").FontSize(9).FontColor(Colors.Grey.Darken1);
                                // A null RunwayMonths prints a dash. Otherwise F1 keeps one
                                // decimal, so 4.56 months prints as 4.6 ヶ月.
                                var runway = summary.RunwayMonths.HasValue ? $"{summary.RunwayMonths.Value:F1} ヶ月" : "—";
                                col.Item().Text(runway).FontSize(14).SemiBold();
                            });
                        });

                        column.Item().PaddingBottom(14);
                        column.Item().Text("主な費用（上位）").FontSize(12).SemiBold();
                        column.Item().PaddingBottom(4);

                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn();
                                c.ConstantColumn(100);
                            });

                            table.Header(h =>
                            {
                                h.Cell().Element(CellStyle).Text("科目");
                                h.Cell().Element(CellStyle).AlignRight().Text("金額");
                            });

                            // Rows appear in the order TopExpenses supplies them; nothing here
                            // sorts or limits them.
                            foreach (var item in summary.TopExpenses)
                            {
                                table.Cell().Element(CellStyle).Text(item.AccountName);
                                table.Cell().Element(CellStyle).AlignRight().Text(item.Amount.ToString("C0"));
                            }

                            // An empty list still gets one placeholder row, with a blank second
                            // cell to complete it, so the header row never stands alone.
                            if (summary.TopExpenses.Count == 0)
                            {
                                table.Cell().Element(CellStyle).Text("（データなし）");
                                table.Cell().Element(CellStyle);
                            }
                        });

                        column.Item().PaddingBottom(14);

                        // The property pattern matches only when GoalProgress is non-null and its
                        // Items has at least one element, binding it to goals; otherwise the whole
                        // goal section, heading included, is left out.
                        if (summary.GoalProgress is { Items.Count: > 0 } goals)
                        {
                            // F0 rounds the overall percentage to a whole number, so 66.7 prints
                            // as 67%.
                            column.Item().Text($"目標進捗（全体 {goals.OverallProgressPercent:F0}%）")
                                .FontSize(12).SemiBold();
                            column.Item().PaddingBottom(4);

                            column.Item().Table(table =>
                            {
                                table.ColumnsDefinition(c =>
                                {
                                    // After the fixed 60-point rate column, the remaining width
                                    // splits 2:1:1, giving goal labels twice the room of each
                                    // value column.
                                    c.RelativeColumn(2);
                                    c.RelativeColumn();
                                    c.RelativeColumn();
                                    c.ConstantColumn(60);
                                });

                                table.Header(h =>
                                {
                                    h.Cell().Element(CellStyle).Text("目標");
                                    h.Cell().Element(CellStyle).AlignRight().Text("目標値");
                                    h.Cell().Element(CellStyle).AlignRight().Text("実績");
                                    h.Cell().Element(CellStyle).AlignRight().Text("達成率");
                                });

                                // Take(12) limits the table to the first 12 goals in list order
                                // and drops the rest without notice. The overall percentage in the
                                // heading still comes from goals as a whole.
                                foreach (var item in goals.Items.Take(12))
                                {
                                    table.Cell().Element(CellStyle).Text(item.Label);
                                    table.Cell().Element(CellStyle).AlignRight()
                                        .Text(FormatMonthlyGoalAmount(item.Target, item.Unit));
                                    table.Cell().Element(CellStyle).AlignRight()
                                        .Text(FormatMonthlyGoalAmount(item.Actual, item.Unit));
                                    table.Cell().Element(CellStyle).AlignRight()
                                        .Text($"{item.ProgressPercent:F0}%");
                                }
                            });
                        }

                        column.Item().PaddingTop(16)
                            .Text("※ 数値は仕訳データから自動集計。詳細分析は AI 連携（MCP/API）でご利用ください。")
                            .FontSize(8).FontColor(Colors.Grey.Medium);
                    });
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// JPY in any letter case, or a null or empty unit, prints as currency with no decimals.
        /// Any other unit prints as a grouped whole number followed by the unit, so 1500 with unit
        /// 件 becomes 1,500 件 under a culture that groups with commas.
        /// </summary>
        private static string FormatMonthlyGoalAmount(decimal value, string unit) =>
            string.Equals(unit, "JPY", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(unit)
                ? value.ToString("C0")
                : $"{value:N0} {unit}";

        /// <summary>
        /// Shared setup for the three single-page reports: A4, 2 cm margins, 10-point default text
        /// in a fixed font family, a product-name header and a footer. It is called inside each
        /// page callback, so these settings apply to every physical page that definition produces.
        /// </summary>
        private void ConfigurePage(PageDescriptor page)
        {
            page.Size(PageSizes.A4);
            page.Margin(2, Unit.Centimetre);
            page.PageColor(Colors.White);
            // DefaultTextStyle sets the base style for all text on the page; calls such as
            // FontSize(20) on a single text override only the property they name.
            page.DefaultTextStyle(x => x.FontFamily("Yu Gothic").FontSize(10));

            page.Header().Text(text =>
            {
                text.Span("Telvoto 経理＆経営支援ソフトウェア").FontSize(10).SemiBold().FontColor(Colors.Grey.Medium);
            });

            // Unlike the history reports, this footer shows only the current page number and no
            // total page count.
            page.Footer().AlignCenter().Text(x =>
            {
                x.Span("Page ");
                x.CurrentPageNumber();
            });
        }

        /// <summary>
        /// Thin light-grey bottom rule with 5 points of vertical padding, used for header cells and
        /// ordinary rows. Element passes in the cell's container, and the chain continues from the
        /// returned one.
        /// </summary>
        private static IContainer CellStyle(IContainer container)
        {
            return container.BorderBottom(1).BorderColor(Colors.Grey.Lighten2).PaddingVertical(5);
        }

        /// <summary>
        /// Shaded band with a medium-grey rule, 5 points of left padding and semi-bold default
        /// text, used for section titles. Callers apply it to both cells of the row so the band
        /// covers the full width.
        /// </summary>
        private static IContainer SectionHeaderStyle(IContainer container)
        {
            return container.BorderBottom(1).BorderColor(Colors.Grey.Medium).Background(Colors.Grey.Lighten3).PaddingVertical(5).PaddingLeft(5).DefaultTextStyle(x => x.SemiBold());
        }

        /// <summary>
        /// A 1-point black rule above the cell with semi-bold text marks subtotal rows.
        /// </summary>
        private static IContainer TotalStyle(IContainer container)
        {
            return container.BorderTop(1).BorderColor(Colors.Black).PaddingVertical(5).DefaultTextStyle(x => x.SemiBold());
        }

        private static IContainer GrandTotalStyle(IContainer container)
        {
            return container.BorderTop(2).BorderColor(Colors.Black).PaddingVertical(5).DefaultTextStyle(x => x.Bold());
        }

        // --- 所得税青色申告決算書（一式）生成 ---

        public byte[] GenerateBlueReturnPdf(BlueReturnReport report)
        {
            // Declares four page definitions in a fixed order: profit and loss, monthly sales and
            // purchases, depreciation schedule, balance sheet. Each page number and the total of 4
            // are literal arguments, so adding, removing or reordering a page means updating all
            // of them. A definition whose content overflows repeats its own label on the extra
            // physical page.
            return Document.Create(container =>
            {
                // 1ページ目: 損益計算書
                container.Page(page =>
                {
                    ConfigureBlueReturnPage(page, report, 1, 4);
                    page.Content().Element(c => ComposePLPage(c, report));
                });

                // 2ページ目: 月別売上・仕入
                container.Page(page =>
                {
                    ConfigureBlueReturnPage(page, report, 2, 4);
                    page.Content().Element(c => ComposeMonthlyPage(c, report));
                });

                // 3ページ目: 減価償却費調書
                container.Page(page =>
                {
                    ConfigureBlueReturnPage(page, report, 3, 4);
                    page.Content().Element(c => ComposeDepreciationPage(c, report));
                });

                // 4ページ目: 貸借対照表
                container.Page(page =>
                {
                    ConfigureBlueReturnPage(page, report, 4, 4);
                    page.Content().Element(c => ComposeBSPage(c, report));
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Uses a 1.5 cm margin and 9-point default text, tighter than ConfigurePage, to fit the
        /// denser tables. The header shows the return year and the label built from currentPage and
        /// totalPages, then a row with the trade name, owner name and address; a null or empty
        /// Address prints 未設定.
        /// </summary>
        private void ConfigureBlueReturnPage(PageDescriptor page, BlueReturnReport report, int currentPage, int totalPages)
        {
            page.Size(PageSizes.A4);
            page.Margin(1.5f, Unit.Centimetre);
            page.PageColor(Colors.White);
            page.DefaultTextStyle(x => x.FontFamily("Yu Gothic").FontSize(9));

            page.Header().Column(column =>
            {
                column.Item().Row(row =>
                {
                    row.RelativeItem().Text(text =>
                    {
                        text.Span($"所得税青色申告決算書（{report.Year}年分）").FontSize(12).SemiBold();
                    });
                    // The page label comes from the arguments, not from QuestPDF's page counter,
                    // so it does not change when content breaks onto another physical page.
                    row.ConstantItem(80).AlignRight().Text($"Page {currentPage} / {totalPages}")
                        .FontSize(8).FontColor(Colors.Grey.Medium);
                });
                column.Item().PaddingTop(5).BorderBottom(1).BorderColor(Colors.Grey.Lighten2).PaddingBottom(5)
                    .Row(row =>
                    {
                        row.RelativeItem().Text(text =>
                        {
                            text.Span("屋号: ").SemiBold();
                            text.Span(report.CompanyName);
                            text.Span("　　氏名: ").SemiBold();
                            text.Span(report.OwnerName);
                        });
                        row.ConstantItem(200).AlignRight().Text(text =>
                        {
                            text.Span("住所: ").SemiBold().FontSize(8);
                            text.Span(string.IsNullOrEmpty(report.Address) ? "未設定" : report.Address).FontSize(8);
                        });
                    });
                column.Item().PaddingBottom(10);
            });

            page.Footer().AlignCenter().Text(x =>
            {
                x.Span("出力日: ").FontSize(7).FontColor(Colors.Grey.Medium);
                // DateTime.Now is read while the page is composed, so the printed output date is
                // the local date of the machine at export time, not a date taken from the report.
                x.Span(DateTime.Now.ToString("yyyy/MM/dd")).FontSize(7).FontColor(Colors.Grey.Medium);
            });
        }

        /// <summary>
        /// The blue return pages use N0, which adds group separators and drops decimals but prints
        /// no currency symbol, unlike the C formats in the other reports; 98765.4 prints as 98,765.
        /// </summary>
        private void ComposePLPage(IContainer container, BlueReturnReport report)
        {
            container.Column(column =>
            {
                column.Item().Text("損益計算書").FontSize(14).SemiBold();
                column.Item().PaddingBottom(10);

                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn();
                        columns.ConstantColumn(100);
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(CellStyle).Text("科目");
                        header.Cell().Element(CellStyle).AlignRight().Text("金額");
                    });

                    // 売上
                    table.Cell().Element(SectionHeaderStyle).Text("売上 (収入) 金額");
                    table.Cell().Element(SectionHeaderStyle);
                    foreach (var item in report.PL.Revenues)
                    {
                        table.Cell().Element(CellStyle).PaddingLeft(10).Text(item.AccountName);
                        table.Cell().Element(CellStyle).AlignRight().Text(item.Amount.ToString("N0"));
                    }
                    table.Cell().Element(TotalStyle).Text("売上合計");
                    table.Cell().Element(TotalStyle).AlignRight().Text(report.PL.TotalRevenue.ToString("N0"));

                    // 経費
                    table.Cell().Element(SectionHeaderStyle).Text("経費");
                    table.Cell().Element(SectionHeaderStyle);
                    foreach (var item in report.PL.Expenses)
                    {
                        table.Cell().Element(CellStyle).PaddingLeft(10).Text(item.AccountName);
                        table.Cell().Element(CellStyle).AlignRight().Text(item.Amount.ToString("N0"));
                    }
                    table.Cell().Element(TotalStyle).Text("経費合計");
                    table.Cell().Element(TotalStyle).AlignRight().Text(report.PL.TotalExpense.ToString("N0"));

                    // 所得金額
                    table.Cell().Element(GrandTotalStyle).Text("青色申告特別控除前の所得金額");
                    // The closing figure is report.PL.NetIncome as supplied, labelled as income
                    // before the blue-return special deduction; no deduction is computed or
                    // subtracted here.
                    table.Cell().Element(GrandTotalStyle).AlignRight().Text(report.PL.NetIncome.ToString("N0"));
                });
            });
        }

        /// <summary>
        /// Three-column table of month, sales and purchases, with one row per MonthlyData entry in
        /// list order, closed by a totals row.
        /// </summary>
        private void ComposeMonthlyPage(IContainer container, BlueReturnReport report)
        {
            container.Column(column =>
            {
                column.Item().Text("月別売上・仕入").FontSize(14).SemiBold();
                column.Item().PaddingBottom(10);

                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(40);
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(CellStyle).Text("月");
                        header.Cell().Element(CellStyle).AlignRight().Text("売上 (収入) 金額");
                        header.Cell().Element(CellStyle).AlignRight().Text("仕入金額");
                    });

                    foreach (var m in report.MonthlyData)
                    {
                        // The month is printed as given and followed by 月; a month missing from
                        // MonthlyData simply gets no row.
                        table.Cell().Element(CellStyle).Text($"{m.Month}月");
                        table.Cell().Element(CellStyle).AlignRight().Text(m.Sales.ToString("N0"));
                        table.Cell().Element(CellStyle).AlignRight().Text(m.Purchases.ToString("N0"));
                    }
                    table.Cell().Element(TotalStyle).Text("計");
                    // Both totals are recomputed here with Sum instead of read from the report, so
                    // they always match the rows above; an empty MonthlyData gives 0 for both.
                    table.Cell().Element(TotalStyle).AlignRight().Text(report.MonthlyData.Sum(m => m.Sales).ToString("N0"));
                    table.Cell().Element(TotalStyle).AlignRight().Text(report.MonthlyData.Sum(m => m.Purchases).ToString("N0"));
                });
            });
        }

        /// <summary>
        /// Nine-column schedule of depreciable assets with a totals row and a footnote, or a plain
        /// message when the report has no assets.
        /// </summary>
        private void ComposeDepreciationPage(IContainer container, BlueReturnReport report)
        {
            container.Column(column =>
            {
                column.Item().Text("減価償却費の計算").FontSize(14).SemiBold();
                column.Item().PaddingBottom(10);

                // The return leaves only this Column lambda: the title stays, but the table and
                // the footnote below are both skipped for an empty list.
                if (report.DepreciationItems.Count == 0)
                {
                    column.Item().Text("該当する減価償却資産はありません。").FontColor(Colors.Grey.Medium);
                    return;
                }

                column.Item().Table(table =>
                {
                    // The eight fixed widths add up to 440 points. A4 width inside 1.5 cm margins
                    // is about 510 points, so the asset name column gets roughly 70 points, and
                    // any change to these widths or the margins comes out of that column.
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(2);   // 資産名
                        columns.ConstantColumn(55);  // 取得日
                        columns.ConstantColumn(70);  // 取得価額
                        columns.ConstantColumn(35);  // 耐用年数
                        columns.ConstantColumn(35);  // 償却方法
                        columns.ConstantColumn(35);  // 事業割合
                        columns.ConstantColumn(70);  // 当期償却額
                        columns.ConstantColumn(70);  // 累計額
                        columns.ConstantColumn(70);  // 期末簿價額
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(CellStyle).Text("資産名").FontSize(8);
                        header.Cell().Element(CellStyle).Text("取得日").FontSize(8);
                        header.Cell().Element(CellStyle).AlignRight().Text("取得価額").FontSize(8);
                        // The embedded line break splits these headers over two lines at 7 points
                        // so they fit the 35-point columns.
                        header.Cell().Element(CellStyle).AlignCenter().Text("耐用\n年数").FontSize(7);
                        header.Cell().Element(CellStyle).AlignCenter().Text("償却\n方法").FontSize(7);
                        header.Cell().Element(CellStyle).AlignCenter().Text("事業\n割合").FontSize(7);
                        header.Cell().Element(CellStyle).AlignRight().Text("当期償却額").Bold().FontSize(8);
                        header.Cell().Element(CellStyle).AlignRight().Text("累計額").FontSize(8);
                        header.Cell().Element(CellStyle).AlignRight().Text("期末帳簿価額").FontSize(8);
                    });

                    foreach (var item in report.DepreciationItems)
                    {
                        table.Cell().Element(CellStyle).Text(item.AssetName).FontSize(8);
                        // A two-digit year keeps the date inside the 55-point column.
                        table.Cell().Element(CellStyle).Text(item.AcquisitionDate.ToString("yy/MM/dd")).FontSize(7);
                        table.Cell().Element(CellStyle).AlignRight().Text(item.AcquisitionCost.ToString("N0")).FontSize(8);
                        table.Cell().Element(CellStyle).AlignCenter().Text($"{item.UsefulLife}年").FontSize(7);
                        table.Cell().Element(CellStyle).AlignCenter().Text(item.DepreciationMethod).FontSize(7);
                        table.Cell().Element(CellStyle).AlignCenter()
                            .Text($"{item.BusinessRatio * 100:F0}%").FontSize(7);
                        table.Cell().Element(CellStyle).AlignRight()
                            .Text(item.CurrentYearDepreciation.ToString("N0")).Bold().FontSize(8);
                        table.Cell().Element(CellStyle).AlignRight().Text(item.TotalAccumulated.ToString("N0")).FontSize(8);
                        table.Cell().Element(CellStyle).AlignRight().Text(item.BookValueEnd.ToString("N0")).FontSize(8);
                    }

                    // The column totals are summed from the items here rather than read from the
                    // report, so they always agree with the rows.
                    var totalDep = report.DepreciationItems.Sum(x => x.CurrentYearDepreciation);
                    var totalAccum = report.DepreciationItems.Sum(x => x.TotalAccumulated);
                    var totalBook = report.DepreciationItems.Sum(x => x.BookValueEnd);

                    // One label cell, five blank cells under date, cost, life, method and ratio,
                    // then three sums: nine cells in all, matching the nine columns so the table
                    // ends on a complete row.
                    table.Cell().Element(TotalStyle).Text("合計").FontSize(8);
                    table.Cell().Element(TotalStyle);
                    table.Cell().Element(TotalStyle);
                    table.Cell().Element(TotalStyle);
                    table.Cell().Element(TotalStyle);
                    table.Cell().Element(TotalStyle);
                    table.Cell().Element(TotalStyle).AlignRight().Text(totalDep.ToString("N0")).Bold().FontSize(8);
                    table.Cell().Element(TotalStyle).AlignRight().Text(totalAccum.ToString("N0")).FontSize(8);
                    table.Cell().Element(TotalStyle).AlignRight().Text(totalBook.ToString("N0")).FontSize(8);
                });

                column.Item().PaddingTop(15).Text(text =>
                {
                    text.Span("※ 当期償却額は損益計算書の「減価償却費」として計上されます。").FontSize(7).FontColor(Colors.Grey.Medium);
                });
            });
        }

        /// <summary>
        /// Assets get their own section and a total from report.BS.TotalAssets. Liabilities and
        /// equity share one section with no subtotals: liability rows, then equity rows, then a row
        /// for report.BS.NetIncome, closed by the sum of the liability total, the equity total and
        /// net income. Nothing on this page compares that sum with the asset total.
        /// </summary>
        private void ComposeBSPage(IContainer container, BlueReturnReport report)
        {
            container.Column(column =>
            {
                column.Item().Text("貸借対照表").FontSize(14).SemiBold();
                column.Item().PaddingBottom(10);

                column.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn();
                        columns.ConstantColumn(100);
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(CellStyle).Text("科目");
                        header.Cell().Element(CellStyle).AlignRight().Text("金額");
                    });

                    // 資産
                    table.Cell().Element(SectionHeaderStyle).Text("資産の部");
                    table.Cell().Element(SectionHeaderStyle);
                    foreach (var item in report.BS.Assets)
                    {
                        table.Cell().Element(CellStyle).PaddingLeft(10).Text(item.AccountName);
                        table.Cell().Element(CellStyle).AlignRight().Text(item.Amount.ToString("N0"));
                    }
                    table.Cell().Element(TotalStyle).Text("資産合計");
                    table.Cell().Element(TotalStyle).AlignRight().Text(report.BS.TotalAssets.ToString("N0"));

                    // 負債・資本
                    table.Cell().Element(SectionHeaderStyle).Text("負債・資本の部");
                    table.Cell().Element(SectionHeaderStyle);
                    foreach (var item in report.BS.Liabilities)
                    {
                        table.Cell().Element(CellStyle).PaddingLeft(10).Text(item.AccountName);
                        table.Cell().Element(CellStyle).AlignRight().Text(item.Amount.ToString("N0"));
                    }
                    foreach (var item in report.BS.Equity)
                    {
                        table.Cell().Element(CellStyle).PaddingLeft(10).Text(item.AccountName);
                        table.Cell().Element(CellStyle).AlignRight().Text(item.Amount.ToString("N0"));
                    }

                    // 青色申告控除前の所得金額
                    table.Cell().Element(CellStyle).PaddingLeft(10).Text("青色申告特別控除前の所得金額");
                    table.Cell().Element(CellStyle).AlignRight().Text(report.BS.NetIncome.ToString("N0"));

                    table.Cell().Element(GrandTotalStyle).Text("負債・資本合計");
                    table.Cell().Element(GrandTotalStyle).AlignRight().Text((report.BS.TotalLiabilities + report.BS.TotalEquity + report.BS.NetIncome).ToString("N0"));
                });
            });
        }
        /// <summary>
        /// One page definition with a repeating table header, a background watermark and a
        /// page-x-of-y footer. The table breaks across as many physical pages as the history needs,
        /// and rows keep list order.
        /// </summary>
        public byte[] GenerateEditHistoryPdf(List<TransactionHistory> history)
        {
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontFamily("Yu Gothic").FontSize(9));

                    // Background content is drawn behind the main content on every physical page
                    // this definition produces.
                    page.Background().Element(DrawWatermark);

                    page.Header().Column(column =>
                    {
                        column.Item().Row(row =>
                        {
                            row.RelativeItem().Text(text =>
                            {
                                text.Span("取引編集履歴").FontSize(16).SemiBold();
                            });
                            // The output date is read from the local clock when the document is
                            // composed.
                            row.ConstantItem(250).AlignRight().Text($"Telvoto 経理＆経営支援ソフトウェア | 出力日: {DateTime.Now:yyyy/MM/dd}")
                                .FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                        // An empty item carrying only a bottom border draws the rule under the
                        // title row.
                        column.Item().PaddingBottom(10).BorderBottom(1).BorderColor(Colors.Grey.Lighten2);
                    });

                    page.Content().PaddingTop(10).Column(column =>
                    {
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(90); // 日時
                                columns.ConstantColumn(50); // 種別
                                columns.RelativeColumn();   // 変更内容
                                columns.ConstantColumn(60); // ID
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(CellStyle).Text("日時");
                                header.Cell().Element(CellStyle).Text("種別");
                                header.Cell().Element(CellStyle).Text("変更内容");
                                header.Cell().Element(CellStyle).Text("取引ID");
                            });

                            foreach (var item in history)
                            {
                                table.Cell().Element(CellStyle).Text(item.EditedAt.ToString("yyyy/MM/dd HH:mm"));
                                table.Cell().Element(CellStyle).Text(GetChangeTypeLabel(item.ChangeType));
                                // GetHistorySummary decides the text per change type, so one
                                // column can hold field diffs, agent summaries or free text.
                                table.Cell().Element(CellStyle).Text(GetHistorySummary(item));
                                table.Cell().Element(CellStyle).Text($"#{item.TransactionId}");
                            }
                        });

                        column.Item().PaddingTop(20).Text(text =>
                        {
                            // The count is history.Count, which is also the number of rows printed
                            // above.
                            text.Span($"全{history.Count}件").FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                    });

                    // QuestPDF fills in CurrentPageNumber and TotalPages during layout, so the
                    // footer can show page x of y even though the page count depends on how many
                    // rows there are.
                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Page ");
                        x.CurrentPageNumber();
                        x.Span(" / ");
                        x.TotalPages();
                    });
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Same page layout as the edit history export, with one row per batch showing creation
        /// time, type label, description and transaction count.
        /// </summary>
        public byte[] GenerateBatchHistoryPdf(List<TransactionBatch> batches)
        {
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontFamily("Yu Gothic").FontSize(9));

                    page.Background().Element(DrawWatermark);

                    page.Header().Column(column =>
                    {
                        column.Item().Row(row =>
                        {
                            row.RelativeItem().Text(text =>
                            {
                                text.Span("自動生成履歴").FontSize(16).SemiBold();
                            });
                            row.ConstantItem(250).AlignRight().Text($"Telvoto 経理＆経営支援ソフトウェア | 出力日: {DateTime.Now:yyyy/MM/dd}")
                                .FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                        column.Item().PaddingBottom(10).BorderBottom(1).BorderColor(Colors.Grey.Lighten2);
                    });

                    page.Content().PaddingTop(10).Column(column =>
                    {
                        column.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(90); // 日時
                                columns.ConstantColumn(70); // 種別
                                columns.RelativeColumn();   // 説明
                                columns.ConstantColumn(50); // 件数
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(CellStyle).Text("生成日時");
                                header.Cell().Element(CellStyle).Text("種類");
                                header.Cell().Element(CellStyle).Text("説明");
                                header.Cell().Element(CellStyle).Text("件数");
                            });

                            foreach (var item in batches)
                            {
                                table.Cell().Element(CellStyle).Text(item.CreatedAt.ToString("yyyy/MM/dd HH:mm"));
                                table.Cell().Element(CellStyle).Text(GetBatchTypeLabel(item.Type));
                                // A null Description prints a dash, and a null Transactions
                                // collection counts as 0件 instead of throwing.
                                table.Cell().Element(CellStyle).Text(item.Description ?? "-");
                                table.Cell().Element(CellStyle).Text($"{item.Transactions?.Count ?? 0}件");
                            }
                        });

                        column.Item().PaddingTop(20).Text(text =>
                        {
                            text.Span($"全{batches.Count}件").FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                    });

                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Page ");
                        x.CurrentPageNumber();
                        x.Span(" / ");
                        x.TotalPages();
                    });
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Centres light-grey text on the page. The history exports attach it as the Background
        /// element, so it sits behind the table on every page.
        /// </summary>
        private void DrawWatermark(IContainer container)
        {
            container.AlignMiddle().AlignCenter().Text(text =>
            {
                text.Span("Telvoto - 偽造防止透かし").FontSize(20).FontColor(Colors.Grey.Lighten3);
            });
        }

        /// <summary>
        /// Hands the label mapping to TransactionHistoryDisplay, so the code for change-type labels
        /// lives in one shared helper.
        /// </summary>
        private string GetChangeTypeLabel(string changeType)
        {
            return TransactionHistoryDisplay.GetChangeTypeLabel(changeType);
        }

        /// <summary>
        /// Agent entries are formatted by TransactionHistoryDisplay.FormatSummary. Updated entries
        /// with a field name become field: old → new, preferring display values over raw ones, and
        /// everything else uses Summary or a dash. The comparisons are exact and case-sensitive, so
        /// a lowercase updated falls through to Summary.
        /// </summary>
        private string GetHistorySummary(TransactionHistory item)
        {
            if (item.ChangeType == "Agent")
                return TransactionHistoryDisplay.FormatSummary(item);
            if (item.ChangeType == "Updated" && !string.IsNullOrEmpty(item.FieldDisplayName))
                return $"{item.FieldDisplayName}: {item.OldDisplayValue ?? item.OldValue} → {item.NewDisplayValue ?? item.NewValue}";
            return item.Summary ?? "-";
        }

        /// <summary>
        /// Maps the four known batch type codes to Japanese labels; any other code prints
        /// unchanged.
        /// </summary>
        private string GetBatchTypeLabel(string type)
        {
            return type switch
            {
                "Recurring" => "定期取引",
                "Depreciation" => "減価償却",
                "Apportionment" => "家事按分",
                "CsvImport" => "CSVインポート",
                _ => type
            };
        }

        /// <summary>
        /// Adds one bordered card cell with a small grey caption above a larger semi-bold value.
        /// Although the table is passed by ref, only its Cell method is used, so each call fills
        /// the next free column of the current row.
        /// </summary>
        private static void PlBox(string label, string value, ref TableDescriptor table) =>
            table.Cell().Border(1).BorderColor(Colors.Grey.Lighten2).Padding(8).Column(col =>
            {
                col.Item().Text(label).FontSize(9).FontColor(Colors.Grey.Darken1);
                col.Item().Text(value).FontSize(14).SemiBold();
            });
    }
}
