/*
 * Rebuilds the quality-trend grid and its two summary labels from the run ledger that
 * AppendQaLedgerV41 appends to. That file holds one line per analysis run, oldest first, and the
 * reload button simply calls the same loader.
 */
namespace TyranoTagScanner
{
    public partial class MainForm
    {
        private void LoadTrendV42()
        {
            if (gridTrendV42 == null) return;
            gridTrendV42.Rows.Clear();
            var p = QaLedgerPathV41();
            if (!System.IO.File.Exists(p))
            {
                if (lblTrendV42 != null) lblTrendV42.Text = "品質推移: 履歴なし";
                return;
            }

            try
            {
                var lines = System.IO.File.ReadAllLines(p, new System.Text.UTF8Encoding(false));
                // The -1 values mean no valid row has been read yet, so the first row shows "-" as
                // its delta.
                int prevTotal = -1;
                int latestTotal = -1;
                int older = -1;
                int lastNew = 0, lastRecur = 0, lastResolved = 0;

                for (int i = 0; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i])) continue;
                    var c = lines[i].Split(',');
                    // Lines with fewer than nine comma fields are skipped, and numbers that fail
                    // to parse fall back to 0.
                    if (c.Length < 9) continue;
                    int total = 0;
                    int.TryParse(c[1], out total);
                    int delta = (prevTotal < 0) ? 0 : (total - prevTotal);
                    int errors = 0;
                    int.TryParse(c[5], out errors);
                    // Column 5 holds the resolved count as AppendQaLedgerV41 writes it, so the
                    // score is resolved over total plus resolved. For example, a total of 30 with
                    // 10 resolved gives 100*10/40 = 25.0%, and when both are zero the score is
                    // 100.0%.
                    double score = (total + errors > 0) ? (100.0 * errors / (total + errors)) : 100.0;
                    string deltaText = (prevTotal < 0) ? "-" : ((delta > 0 ? "+" + delta : delta.ToString()));
                    // Inserting at index 0 puts the newest run on top; columns 3 (continuing) and
                    // 8 (on hold) are not shown.
                    gridTrendV42.Rows.Insert(0, c[0], c[1], deltaText, c[2], c[4], c[5], c[6], c[7], score.ToString("F1") + "%");
                    // older trails latestTotal by one valid row, so after the loop it holds the
                    // previous run's total: totals 12 then 15 give +3.
                    older = latestTotal;
                    latestTotal = total;
                    int.TryParse(c[2], out lastNew);
                    int.TryParse(c[4], out lastRecur);
                    int.TryParse(c[5], out lastResolved);
                    prevTotal = total;
                }

                if (lblTrendV42 != null)
                    lblTrendV42.Text = "品質推移: " + gridTrendV42.Rows.Count + "回 / 現在 " + System.Math.Max(0, latestTotal) + "件";
                if (lblTrendSignalV42 != null)
                {
                    if (older < 0)
                        lblTrendSignalV42.Text = "前回比較: 履歴不足（次回解析から増減を表示）";
                    else
                    {
                        int diff = latestTotal - older;
                        lblTrendSignalV42.Text = "前回比較: " + (diff > 0 ? "+" : "") + diff + "件\u3000新規 " + lastNew + " / 再発 " + lastRecur + " / 解消 " + lastResolved;
                    }
                }
            }
            catch (System.Exception ex) { if (lblTrendV42 != null) lblTrendV42.Text = "品質推移: 読み込みに失敗: " + ex.Message; }
        }

        private void TrendReloadV42_Click(object sender, System.EventArgs e)
        {
            LoadTrendV42();
        }

    }
}
