/*
 * Decides the release verdict and fills the final-audit grid with six status rows: scan, static
 * problems, unhandled problems, baseline, new baseline differences and device check.
 * ReleaseAuditTextV48 turns the label and the grid into tab-separated text. BLOCKED wins as soon
 * as any problem is counted. READY needs a report, a baseline file and all ship checks, and
 * anything else is CHECK.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm
    {
        // V48 最終監査: BLOCKED（要対応あり）/ READY（解析・0件・固定基準・実機確認）/ CHECK（それ以外）
        private string ReleaseVerdictV48()
        {
            // Tested first, so any counted problem gives BLOCKED whatever the other conditions
            // are.
            if (CurrentProblemCountV47() > 0) return "BLOCKED";
            // Reloads the checkboxes from their saved file, which discards unsaved ticks before
            // they are evaluated.
            LoadShipStateV49();
            bool ready = !string.IsNullOrEmpty(lastReport) && File.Exists(BaselinePathV43()) && ShipAllCheckedV49();
            return ready ? "READY" : "CHECK";
        }

        private void BuildReleaseAuditV48()
        {
            if (gridReleaseAuditV48 == null) return;
            gridReleaseAuditV48.Rows.Clear();
            bool scan = !string.IsNullOrEmpty(lastReport);
            int problems = CurrentProblemCountV47();
            int todo = TodoProblemCountV56();
            bool baseline = File.Exists(BaselinePathV43());
            int added = 0;
            foreach (DataGridViewRow row in gridBaselineV43.Rows)
                if (!row.IsNewRow && Convert.ToString(row.Cells[0].Value) == "新規") added++;
            // The verdict call reloads the ship state, so the device flag read next reflects the
            // saved file.
            string verdict = ReleaseVerdictV48();
            bool device = ShipAllCheckedV49();

            // Each row holds the status, the item and the detail. A status other than OK marks the
            // item as unfinished for the release-record handler.
            gridReleaseAuditV48.Rows.Add(scan ? "OK" : "未完了", "解析", scan ? Path.GetFileName(lastReport) : "解析を実行してください");
            gridReleaseAuditV48.Rows.Add(problems == 0 ? "OK" : "要対応", "静的要対応", problems + "件");
            gridReleaseAuditV48.Rows.Add(todo == 0 ? "OK" : "要対応", "未対応", todo + "件");
            gridReleaseAuditV48.Rows.Add(baseline ? "OK" : "未完了", "固定基準", baseline ? "設定済み" : "未設定");
            gridReleaseAuditV48.Rows.Add(added == 0 ? "OK" : "要対応", "基準差分の新規", added + "件");
            gridReleaseAuditV48.Rows.Add(device ? "OK" : "未完了", "実機確認", device ? "出荷確認 完了" : "出荷確認 未完了");
            lblReleaseAuditV48.Text = "最終監査: " + verdict;
        }

        private string ReleaseAuditTextV48()
        {
            StringBuilder sb = new StringBuilder();
            // The verdict label is the first line, followed by one tab-separated line per audit
            // row.
            sb.AppendLine(lblReleaseAuditV48.Text);
            foreach (DataGridViewRow row in gridReleaseAuditV48.Rows)
            {
                if (row.IsNewRow) continue;
                sb.AppendLine(Convert.ToString(row.Cells[0].Value) + "\t" + Convert.ToString(row.Cells[1].Value) + "\t" + Convert.ToString(row.Cells[2].Value));
            }
            return sb.ToString();
        }
    }
}
