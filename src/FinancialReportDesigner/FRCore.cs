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

namespace braneTra.FinancialReportDesigner.Core
{
    /// <summary>A financial report: header (name, description, as-of date, segment), column headers, and one label per
    /// cell (lbl_1, lbl_2, ... row by row) with the amounts from the general ledger.</summary>
    public class FRCore : XtraReport
    {
        const float RowHeight = 20;
        public const string AmountFormat = "#,##0.00;(#,##0.00)";

        public void BuildLayout(ReportSetup setup, string param)
        {
            BuildLayout(setup, Amounts(setup));
        }

        /// <summary>Lays the report out with amounts already worked out (see Amounts).</summary>
        public void BuildLayout(ReportSetup setup, Dictionary<Tuple<int, int>, decimal?> amounts)
        {
            var report = setup.IReportComponent[0];
            var columns = setup.IReportColumnComponent;
            DisplayName = report.strReportName;
            Bands.Clear();
            Pages.Clear();
            var width = Math.Max(setup.TotalColumnWidth, 300);
            Func<string, float, float, float, XRLabel> label = (text, x, y, w) => new XRLabel { Text = text, LocationFloat = new PointFloat(x, y), WidthF = w, HeightF = RowHeight };

            var header = new ReportHeaderBand { HeightF = 90 };
            header.Controls.Add(label(report.strReportName, 0, 0, width));
            header.Controls.Add(label(report.strDescription ?? "", 0, RowHeight, width));
            header.Controls.Add(label("As of " + setup.AsOfDate.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture), 0, 2 * RowHeight, width));
            if (!string.IsNullOrEmpty(setup.SegmentFilter)) header.Controls.Add(label(setup.SegmentFilter, 0, 3 * RowHeight, width));

            var pageHeader = new PageHeaderBand { HeightF = RowHeight + 5 };
            var detail = new DetailBand();
            float x0 = 0;
            var lefts = columns.Select(c => { var x = x0; x0 += (float)c.dblWidth; return x; }).ToList();
            for (var c = 0; c < columns.Count; c++)
            {
                var h = label(columns[c].strColumnHeader ?? "", lefts[c], 0, (float)columns[c].dblWidth);
                if (!IsText(columns[c])) h.TextAlignment = TextAlignment.TopRight;
                pageHeader.Controls.Add(h);
            }

            var n = 1;
            for (var r = 0; r < setup.IReportRowComponent.Count; r++)
            {
                var row = setup.IReportRowComponent[r];
                for (var c = 0; c < columns.Count; c++)
                {
                    string text;
                    if (IsText(columns[c])) text = row.strRowType == "Blank" ? "" : row.strDescription ?? "";
                    else
                    {
                        decimal? value;
                        amounts.TryGetValue(Tuple.Create(row.intRefNo, c), out value);
                        text = value.HasValue ? value.Value.ToString(AmountFormat, CultureInfo.InvariantCulture) : "";
                    }
                    var cell = label(text, lefts[c], r * RowHeight, (float)columns[c].dblWidth);
                    cell.Name = "lbl_" + n++;
                    if (!IsText(columns[c])) cell.TextAlignment = TextAlignment.TopRight;
                    detail.Controls.Add(cell);
                }
            }
            detail.HeightF = setup.IReportRowComponent.Count * RowHeight;

            var footer = new ReportFooterBand { HeightF = 2 * RowHeight };
            footer.Controls.Add(label("Printed " + DateTime.Now.ToString("g", CultureInfo.InvariantCulture), 0, RowHeight, width));
            Bands.AddRange(new Band[] { header, pageHeader, detail, footer });
        }

        static bool IsText(tblFRColumnDesign column) { return column.strColumnType == "Row Name" || column.strColumnType == "Description"; }

        /// <summary>(row intRefNo, column index) → amount: account rows sum their accounts' totals (kept to the segment's
        /// location when there is one), calculation rows add and subtract the rows they name.</summary>
        public static Dictionary<Tuple<int, int>, decimal?> Amounts(ReportSetup setup)
        {
            using (var repository = new GCERepository()) return Amounts(setup, Ledger.Balances(repository, setup.AsOfDate));
        }

        public static Dictionary<Tuple<int, int>, decimal?> Amounts(ReportSetup setup, List<AccountBalance> balances)
        {
            var location = Ledger.Location(setup.SegmentFilter);
            if (location != null) balances = balances.Where(b => string.Equals(b.strLocation, location, StringComparison.OrdinalIgnoreCase)).ToList();
            var columns = setup.IReportColumnComponent;
            var result = new Dictionary<Tuple<int, int>, decimal?>();
            foreach (var row in setup.IReportRowComponent)
                for (var c = 0; c < columns.Count; c++)
                {
                    if (IsText(columns[c])) continue;
                    decimal? value = null;
                    if (row.strRowType == "Filter Accounts")
                        value = balances.Where(b => Ledger.Matches(row.strAccountsUsed, b.strAccountId)).Sum(b => Pick(b, columns[c].strColumnType));
                    else if (row.strRowType == "Row Calculation")
                        value = Regex.Matches(row.strRelatedRows ?? "", @"([+-]?)\s*R(\d+)", RegexOptions.IgnoreCase).Cast<Match>().Sum(m =>
                        {
                            decimal? v;
                            result.TryGetValue(Tuple.Create(int.Parse(m.Groups[2].Value), c), out v);
                            return (m.Groups[1].Value == "-" ? -1 : 1) * (v ?? 0);
                        });
                    result[Tuple.Create(row.intRefNo, c)] = value;
                }
            return result;
        }

        static decimal Pick(AccountBalance b, string columnType)
        {
            switch (columnType)
            {
                case "Debit": return b.dblDebit;
                case "Credit": return b.dblCredit;
                case "Period": return b.dblPeriod;
                default: return b.dblBalance;
            }
        }
    }
}
