/*
 * Supports the problem-list page and its shared helpers. It refreshes the audit label and the
 * visible-row count from lastReport and gridProblems, opens the report or project folder through
 * the shell, and exports the grid to CSV. It also copies the selected row, the visible rows or a
 * single cell to the clipboard as tab-separated text. Shell and clipboard failures go to lblStatus
 * as messages. WriteCrashLog appends to crash_log.txt under local application data and discards
 * any error of its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm
    {
        // V19 監査バー: 解析状態と表示件数
        private void UpdateAuditBarV19()
        {
            // Calls made before these controls exist do nothing.
            if (lblAuditStateV19 == null || lblVisibleV19 == null || gridProblems == null) return;
            int invalid = 0, audio = 0, stat = 0;
            // CountIssuesV36 fills the three counters through ref, and the label shows their sum.
            // For example, 2, 1 and 0 give 要対応 3件 (■ 2 / □ 1 / ◆ 0).
            CountIssuesV36(ref invalid, ref audio, ref stat);
            // An empty lastReport shows the not-scanned text, whatever the counters hold.
            lblAuditStateV19.Text = string.IsNullOrEmpty(lastReport)
                ? "監査: 未解析"
                : string.Format("監査: 要対応 {0}件（■ {1} / □ {2} / ◆ {3}）", invalid + audio + stat, invalid, audio, stat);
            int shown = 0, all = 0;
            // Rows with Visible false still count toward the total. The placeholder new row counts
            // toward neither number.
            foreach (DataGridViewRow row in gridProblems.Rows)
            {
                if (row.IsNewRow) continue;
                all++;
                if (row.Visible) shown++;
            }
            lblVisibleV19.Text = string.Format("表示 {0} / {1}件", shown, all);
        }

        // 障害記録: 状態フォルダーの crash_log.txt へ追記（例外は外へ出さない）
        private void WriteCrashLog(string where, Exception ex)
        {
            // Any failure while writing the log is swallowed, so calling this from a catch block
            // cannot raise a second exception.
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Each entry is one line: the local timestamp, the where tag and the exception's
                // ToString, which includes its stack trace, separated by tabs. The file is UTF-8
                // without a BOM.
                File.AppendAllText(Path.Combine(dir, "crash_log.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + where + "\t" + ex + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }

        private void OpenWithShellV20(string path)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = path;
                // With UseShellExecute, Windows opens a document with its associated program and a
                // folder in Explorer, instead of running the path as an executable.
                psi.UseShellExecute = true;
                Process.Start(psi);
                lblStatus.Text = "開きました: " + path;
            }
            catch (Exception ex)
            {
                lblStatus.Text = "開けませんでした: " + path + "（" + ex.Message + "）";
            }
        }

        private void OpenReport_Click(object sender, EventArgs e)
        {
            // Requires both a recorded report path and that file still existing on disk.
            if (string.IsNullOrEmpty(lastReport) || !File.Exists(lastReport)) { lblStatus.Text = "レポートがありません。先に解析してください。"; return; }
            OpenWithShellV20(lastReport);
        }

        private void OpenFolder_Click(object sender, EventArgs e)
        {
            // The trimmed text is both the value that is checked and the path that is opened.
            string root = txtRoot.Text.Trim();
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) { lblStatus.Text = "有効なプロジェクトルートを選択してください。"; return; }
            OpenWithShellV20(root);
        }

        /// <summary>
        /// Export is delegated to ExportGridV30 with this grid and a default file name.
        /// </summary>
        private void ExportCsv_Click(object sender, EventArgs e) { ExportGridV30(gridProblems, "TyranoTagScanner_problems.csv"); }

        private void CopyProblemTextV20(string text, string what)
        {
            // Empty text is ignored without a message, because Clipboard.SetText rejects null or
            // empty strings.
            if (string.IsNullOrEmpty(text)) return;
            // The clipboard can be held by another process, so a failure is reported in the status
            // bar instead of thrown.
            try { Clipboard.SetText(text); lblStatus.Text = what + "をコピーしました。"; }
            catch (Exception ex) { lblStatus.Text = "コピー失敗: " + ex.Message; }
        }

        private void CopyIssue_Click(object sender, EventArgs e)
        {
            // Only the first selected row is copied, even when several rows are selected.
            if (gridProblems.SelectedRows.Count == 0) return;
            DataGridViewRow row = gridProblems.SelectedRows[0];
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < gridProblems.Columns.Count; i++)
            {
                if (i > 0) sb.Append("\t");
                // Convert.ToString turns a null cell into an empty string, so every line keeps one
                // field per column.
                sb.Append(Convert.ToString(row.Cells[i].Value));
            }
            CopyProblemTextV20(sb.ToString(), "選択行");
        }

        private void CopyVisible_Click(object sender, EventArgs e)
        {
            StringBuilder sb = new StringBuilder();
            // Writes the header line first. The sb.Length check works as a separator test only
            // because the builder is empty before the first header.
            foreach (DataGridViewColumn c in gridProblems.Columns)
            {
                if (sb.Length > 0) sb.Append("\t");
                sb.Append(c.HeaderText);
            }
            sb.AppendLine();
            foreach (DataGridViewRow row in gridProblems.Rows)
            {
                // Hidden rows are skipped, so the copy matches what the grid shows.
                if (row.IsNewRow || !row.Visible) continue;
                for (int i = 0; i < gridProblems.Columns.Count; i++)
                {
                    if (i > 0) sb.Append("\t");
                    sb.Append(Convert.ToString(row.Cells[i].Value));
                }
                sb.AppendLine();
            }
            CopyProblemTextV20(sb.ToString(), "表示中の問題");
        }

        private void CopyLocationV20_Click(object sender, EventArgs e)
        {
            // Copies column 1 of the first selected row. The status message calls it 場所.
            if (gridProblems.SelectedRows.Count > 0) CopyProblemTextV20(Convert.ToString(gridProblems.SelectedRows[0].Cells[1].Value), "場所");
        }

        private void CopyContentV21_Click(object sender, EventArgs e)
        {
            // Copies column 2 of the first selected row. The status message calls it 内容.
            if (gridProblems.SelectedRows.Count > 0) CopyProblemTextV20(Convert.ToString(gridProblems.SelectedRows[0].Cells[2].Value), "内容");
        }
    }
}
