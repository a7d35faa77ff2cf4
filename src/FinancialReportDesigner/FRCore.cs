/*
 * Renders a ReportSetup as a DevExpress XtraReport. BuildLayout lays out a header, column headers,
 * one detail grid and a footer, and Amounts computes the numbers that fill the grid. Amounts reads
 * ledger balances as of the setup's date and narrows them to the segment's location. It then sums
 * matching accounts for each amount column and works out calculation rows from results already
 * computed. Both methods address a cell by the pair (row intRefNo, column index).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using braneTra.FinancialReportDesigner.Model;
using braneTra.GCE.BusinessLayer;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;

namespace braneTra.FinancialReportDesigner.Core;

// A financial report: header (name, description, as-of date, segment), column headers, and a label per cell (lbl_1, lbl_2, ... row by row) with the ledger's amounts.
public class FRCore : XtraReport
{
    /// <summary>
    /// Every label is one row tall, and the detail band's height is the row count times this value.
    /// </summary>
    const float RowHeight = 20;
    /// <summary>
    /// Negatives show in parentheses: -1234.5 prints as (1,234.50) and 1234.5 as 1,234.50.
    /// </summary>
    public const string AmountFormat = "#,##0.00;(#,##0.00)";

    public void BuildLayout(ReportSetup setup, string param) => BuildLayout(setup, Amounts(setup));

    public void BuildLayout(ReportSetup setup, Dictionary<Tuple<int, int>, decimal?> amounts)
    {
        var report = setup.IReportComponent[0];
        var columns = setup.IReportColumnComponent;
        DisplayName = report.strReportName;
        // Clearing the bands and pages first lets the same instance be laid out again.
        Bands.Clear();
        Pages.Clear();
        var width = Math.Max(setup.TotalColumnWidth, 300);
        float x0 = 0;
        // Each column starts where the previous one ends, so widths 350 and 150 give lefts 0 and
        // 350. ToList makes the running counter run only once.
        var lefts = columns.Select(c => { var x = x0; x0 += (float)c.dblWidth; return x; }).ToList();
        XRLabel Label(string text, float x, float y, float w, bool right = false) =>
            new() { Text = text, LocationFloat = new PointFloat(x, y), WidthF = w, HeightF = RowHeight, TextAlignment = right ? TextAlignment.TopRight : TextAlignment.TopLeft };

        var header = new ReportHeaderBand { HeightF = 90 };
        header.Controls.AddRange([Label(report.strReportName, 0, 0, width), Label(report.strDescription ?? "", 0, RowHeight, width),
            Label("As of " + setup.AsOfDate.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture), 0, 2 * RowHeight, width)]);
        // The segment line sits at y 60, inside the header that is 90 high.
        if (!string.IsNullOrEmpty(setup.SegmentFilter)) header.Controls.Add(Label(setup.SegmentFilter, 0, 3 * RowHeight, width));
        var pageHeader = new PageHeaderBand { HeightF = RowHeight + 5 };
        pageHeader.Controls.AddRange(columns.Select((c, i) => Label(c.strColumnHeader ?? "", lefts[i], 0, (float)c.dblWidth, !IsText(c))));
        var detail = new DetailBand { HeightF = setup.IReportRowComponent.Count * RowHeight };
        var n = 1;
        for (var r = 0; r < setup.IReportRowComponent.Count; r++)
        {
            var row = setup.IReportRowComponent[r];
            for (var c = 0; c < columns.Count; c++)
            {
                // Text columns show the row's description, which is empty on Blank rows. Amount
                // columns show the formatted amount, or nothing when the key is missing or the
                // amount is null.
                var text = IsText(columns[c]) ? (row.strRowType == "Blank" ? "" : row.strDescription ?? "")
                    : amounts.TryGetValue(Tuple.Create(row.intRefNo, c), out var value) && value.HasValue ? value.Value.ToString(AmountFormat, CultureInfo.InvariantCulture) : "";
                var cell = Label(text, lefts[c], r * RowHeight, (float)columns[c].dblWidth, !IsText(columns[c]));
                // The names count across the grid row by row. With two columns, the first row
                // holds lbl_1 and lbl_2 and the second holds lbl_3 and lbl_4, so changing the
                // columns renumbers every later cell.
                cell.Name = "lbl_" + n++;
                detail.Controls.Add(cell);
            }
        }
        var footer = new ReportFooterBand { HeightF = 2 * RowHeight };
        footer.Controls.Add(Label("Printed " + DateTime.Now.ToString("g", CultureInfo.InvariantCulture), 0, RowHeight, width));
        Bands.AddRange([header, pageHeader, detail, footer]);
    }

    static bool IsText(tblFRColumnDesign column) => column.strColumnType is "Row Name" or "Description";

    // (row intRefNo, column index) → amount: account rows sum their accounts (at the segment's location if any), calculation rows add and subtract rows.
    public static Dictionary<Tuple<int, int>, decimal?> Amounts(ReportSetup setup)
    {
        using var repository = new GCERepository();
        return Amounts(setup, Ledger.Balances(repository, setup.AsOfDate));
    }

    public static Dictionary<Tuple<int, int>, decimal?> Amounts(ReportSetup setup, List<AccountBalance> balances)
    {
        var location = Ledger.Location(setup.SegmentFilter);
        // Only balances at the segment's location are kept, compared without regard to case. A
        // null location keeps all balances.
        if (location != null) balances = balances.Where(b => string.Equals(b.strLocation, location, StringComparison.OrdinalIgnoreCase)).ToList();
        var columns = setup.IReportColumnComponent;
        // Results are filled in row order, so a calculation row sees only rows listed before it. A
        // reference to a row not yet filled counts as 0.
        var result = new Dictionary<Tuple<int, int>, decimal?>();
        // Debit, Credit and Period columns sum that field, and any other amount type sums
        // dblBalance; no matching account gives 0. Each +Rn or -Rn term adds or subtracts that
        // row's amount in the same column, and a missing sign means plus. With R1 = 100, R2 = 50
        // and R3 = 30, "R1+R2-R3" gives 120. Other row types get null and print blank.
        foreach (var row in setup.IReportRowComponent)
            for (var c = 0; c < columns.Count; c++)
                if (!IsText(columns[c]))
                    result[Tuple.Create(row.intRefNo, c)] = row.strRowType switch
                    {
                        "Filter Accounts" => balances.Where(b => Ledger.Matches(row.strAccountsUsed, b.strAccountId)).Sum(b => columns[c].strColumnType switch
                        {
                            "Debit" => b.dblDebit, "Credit" => b.dblCredit, "Period" => b.dblPeriod, _ => b.dblBalance
                        }),
                        "Row Calculation" => Regex.Matches(row.strRelatedRows ?? "", @"([+-]?)\s*R(\d+)", RegexOptions.IgnoreCase).Cast<Match>()
                            .Sum(m => (m.Groups[1].Value == "-" ? -1 : 1) * (result.TryGetValue(Tuple.Create(int.Parse(m.Groups[2].Value), c), out var v) ? v ?? 0 : 0)),
                        _ => null
                    };
        return result;
    }
}
