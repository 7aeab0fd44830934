/*
 * Handlers for the report, issue-workflow and health views of the main form. ParseReport reads the
 * analyzer's text report and fills gridProblems from the marked lines in its "要対応項目" section. It
 * then updates the count cards and summary, and calls a fixed sequence of loaders. The export
 * handler reads the same grid columns back and writes a standalone HTML audit page with counts and
 * a READY/BLOCKED/CHECK decision. The remaining handlers select issue rows or tabs, or call
 * SaveIssueWorkflowV39. LatestHistoryTotalV37 reads totals from the CSV at HistoryPathV36.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Escapes text for HTML bodies and double-quoted attributes, and turns null into an empty
        /// string. The ampersand is replaced first so that entities produced by the later
        /// replacements are not escaped a second time.
        /// </summary>
        private string HtmlV54(string v)
        {
            if (v == null) { return ""; }
            return v.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        private void OpenStateFolderV54_Click(object sender, EventArgs e)
        {
            try
            {
                // The state folder sits under the per-user local application data folder. It is
                // created if absent so the shell open below has a target.
                string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
                if (!Directory.Exists(p)) { Directory.CreateDirectory(p); }
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = p;
                // UseShellExecute must be true so a directory path is opened by the shell's file
                // browser instead of being started as an executable.
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "状態フォルダを開けません: " + ex.Message;
            }
        }

        private void ExportAuditHtmlV54_Click(object sender, EventArgs e)
        {
            if (gridProblems == null)
            {
                return;
            }
            using SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "HTML (*.html)|*.html";
            // A second-resolution timestamp in the default name keeps repeated exports from
            // proposing the same file.
            sfd.FileName = "TyranoTagScanner_Audit_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html";
            if (sfd.ShowDialog() != DialogResult.OK)
            {
                return;
            }
            try
            {
                int total = 0, open = 0, done = 0, hold = 0;
                System.Text.StringBuilder rows = new System.Text.StringBuilder();
                foreach (DataGridViewRow row in gridProblems.Rows)
                {
                    // Skips the grid's placeholder row for new entries so it is not counted.
                    if (row.IsNewRow) { continue; }
                    total++;
                    // Column order 0–4 matches the first five values ParseReport adds: kind,
                    // category, detail, state, memo.
                    string kind = Convert.ToString(row.Cells[0].Value);
                    string area = Convert.ToString(row.Cells[1].Value);
                    string detail = Convert.ToString(row.Cells[2].Value);
                    string state = Convert.ToString(row.Cells[3].Value);
                    string memo = Convert.ToString(row.Cells[4].Value);
                    // Any state other than the two recognised values, including empty or null, is
                    // counted as open and written out as "未対応".
                    if (state == "修正済み") { done++; }
                    else if (state == "保留") { hold++; }
                    else { state = "未対応"; open++; }
                    rows.Append("<tr><td>" + HtmlV54(state) + "</td><td>" + HtmlV54(kind) + "</td><td>" + HtmlV54(area) + "</td><td>" + HtmlV54(detail) + "</td><td>" + HtmlV54(memo) + "</td></tr>");
                }
                bool baseExists = File.Exists(BaselinePathV43());
                // READY needs no rows at all, an existing baseline file and ShipAllCheckedV49
                // true. Any row gives BLOCKED, even if every row is 修正済み. For example, zero rows
                // with a missing baseline gives CHECK.
                string decision = (total == 0 && baseExists && ShipAllCheckedV49()) ? "READY" : (total > 0 ? "BLOCKED" : "CHECK");
                string css = "body{font-family:'Yu Gothic UI','Meiryo',sans-serif;margin:32px;color:#222}h1{margin-bottom:4px}.meta{color:#555}.cards{display:flex;gap:12px;margin:20px 0}.card{border:1px solid #bbb;padding:14px 20px;min-width:120px}.blocked{color:#b00020}.ready{color:#087f23}table{border-collapse:collapse;width:100%;font-size:13px}th,td{border:1px solid #ccc;padding:7px;vertical-align:top}th{background:#f3f3f3;text-align:left}.note{margin-top:22px;padding:12px;background:#fff8dd}";
                System.Text.StringBuilder html = new System.Text.StringBuilder();
                html.Append("<!doctype html><html lang='ja'><head><meta charset='utf-8'><title>TyranoTagScanner Audit</title><style>" + css + "</style></head><body>");
                html.Append("<h1>TyranoTagScanner 監査サマリー</h1><div class='meta'>2.00 / 出力: " + HtmlV54(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "<br>プロジェクト: " + HtmlV54(txtRoot.Text) + "</div>");
                // CHECK gets the "blocked" class too, so only READY is shown in green.
                html.Append("<h2 class='" + (decision == "READY" ? "ready" : "blocked") + "'>判定: " + decision + "</h2>");
                html.AppendFormat("<div class='cards'><div class='card'>検出<br><b>{0}</b></div><div class='card'>未対応<br><b>{1}</b></div><div class='card'>修正済み<br><b>{2}</b></div><div class='card'>保留<br><b>{3}</b></div></div>", total, open, done, hold);
                html.Append("<p>固定基準: " + (baseExists ? "あり" : "なし") + " / 実機確認: " + (ShipAllCheckedV49() ? "完了" : "未完了") + "</p>");
                html.Append("<h2>要対応一覧</h2><table><thead><tr><th>状態</th><th>種類</th><th>場所</th><th>内容</th><th>メモ</th></tr></thead><tbody>" + rows + "</tbody></table>");
                html.Append("<div class='note'>このHTMLは監査時点の静的解析・作業状態を保存する証跡です。ゲーム全体の正常動作を保証するものではありません。</div></body></html>");
                // UTF-8 is written without a BOM, and the encoding is declared by the meta charset
                // tag instead.
                File.WriteAllText(sfd.FileName, html.ToString(), new UTF8Encoding(false));
                lblStatus.Text = "監査HTMLを保存しました: " + sfd.FileName;
            }
            catch (Exception ex)
            {
                lblStatus.Text = "監査HTMLの保存に失敗: " + ex.Message;
            }
        }

        /// <summary>
        /// Sets the filter to "未対応のみ" and then selects the first visible data row. Which rows are
        /// visible depends on how that filter is applied to the grid.
        /// </summary>
        private void NextTodoV53_Click(object sender, EventArgs e)
        {
            // An empty grid short-circuits with the same message as when no visible row is found.
            if (gridProblems == null || gridProblems.Rows.Count == 0)
            {
                lblStatus.Text = "未対応項目はありません。";
                return;
            }
            cmbProblemFilter.SelectedItem = "未対応のみ";
            foreach (DataGridViewRow row in gridProblems.Rows)
            {
                if (row.IsNewRow || !row.Visible) { continue; }
                gridProblems.ClearSelection();
                row.Selected = true;
                if (row.Cells.Count > 0) { gridProblems.CurrentCell = row.Cells[0]; }
                tabs.SelectedTab = problemsPage;
                lblStatus.Text = "次の未対応項目を選択しました。ダブルクリックで参照元を開けます。";
                return;
            }
            // Reached when every row is hidden or is the new-row placeholder.
            lblStatus.Text = "未対応項目はありません。";
        }

        private void IssueTodoV39_Click(object sender, EventArgs e)
        {
            SetSelectedIssueStateV39("未対応");
        }
        private void IssueDoneV39_Click(object sender, EventArgs e)
        {
            SetSelectedIssueStateV39("修正済み");
        }
        private void IssueHoldV39_Click(object sender, EventArgs e)
        {
            SetSelectedIssueStateV39("保留");
        }
        /// <summary>
        /// Saves first so that the health and home views, refreshed next, are built after the save.
        /// </summary>
        private void IssueSaveV39_Click(object sender, EventArgs e)
        {
            SaveIssueWorkflowV39();
            RefreshHealthV37();
            UpdateHomeV45();
            lblStatus.Text = "対応状態とメモを保存しました。";
        }
        /// <summary>
        /// Only edits to the state (3) or memo (4) columns are saved. Header events, which have a
        /// negative row index, are ignored.
        /// </summary>
        private void IssueWorkflowEditedV39(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && (e.ColumnIndex == 3 || e.ColumnIndex == 4))
            {
                SaveIssueWorkflowV39();
            }
        }
        /// <summary>
        /// Rebuilds gridProblems from scratch on every call, so rows from an earlier report never
        /// persist.
        /// </summary>
        private void ParseReport(string all)
        {
            gridProblems.Rows.Clear();

            // Line endings are normalised first so CRLF and LF reports split the same way.
            string[] lines = all.Replace("\r\n", "\n").Split('\n');

            bool inSection = false;

            int tagCount = 0;
            int assetCount = 0;
            int referenceCount = 0;

            foreach (string rawLine in lines)
            {
                string line = rawLine.Trim();

                // Marks the start of the collected section. This check comes before the "==="
                // check so that the opening header does not immediately close the section.
                if (line.StartsWith("=== 要対応項目"))
                {
                    inSection = true;
                    continue;
                }

                // Any later "===" header ends the section. A second "要対応項目" header would reopen
                // it.
                if (inSection && line.StartsWith("==="))
                {
                    inSection = false;
                    continue;
                }

                if (!inSection)
                {
                    continue;
                }

                string kind = null;

                // The leading marker character picks both the kind label and the counter. Lines
                // inside the section without one of the three markers are ignored.
                if (line.StartsWith("■"))
                {
                    kind = "■ 不正タグ";
                    tagCount++;
                }
                else if (line.StartsWith("□"))
                {
                    kind = "□ 不足SE/BGM（素材数）";
                    assetCount++;
                }
                else if (line.StartsWith("◆"))
                {
                    kind = "◆ 静的素材/遷移";
                    referenceCount++;
                }
                else
                {
                    continue;
                }

                // Text between the marker and the first ": " becomes the category, and the rest
                // becomes the detail. For example, "■foo: bar" gives pos 4, category "foo" and
                // detail "bar". A line with no ": " keeps everything after the marker as the
                // category and an empty detail.
                int pos = line.IndexOf(": ");

                string category =
                    pos > 0
                    ? line.Substring(1, pos - 1)
                    : line.Substring(1);

                string detail =
                    pos > 0
                    ? line.Substring(pos + 2)
                    : "";
                // Each new row starts as "未対応" with an empty memo. The remaining values fill the
                // sixth and seventh columns.
                gridProblems.Rows.Add(kind, category, detail, "未対応", "", "新規", "");
            }

            cardInvalid.Text =
                string.Format(
                    "■ 不正タグ候補\r\n{0} 件",
                    tagCount
                );

            cardMissing.Text =
                string.Format(
                    "□ 不足SE/BGM（素材数）\r\n{0} 件",
                    assetCount
                );

            cardReview.Text =
                string.Format(
                    "◆ 静的素材/遷移\r\n{0} 件",
                    referenceCount
                );

            lblSummary.Text =
                string.Format(
                    "解析結果：要対応候補 {0} 件（■ {1} / □ {2} / ◆ {3}）\r\n「問題一覧」で確認できます。正常な行を含む全文は「詳細レポート」にあります。",
                    tagCount + assetCount + referenceCount,
                    tagCount,
                    assetCount,
                    referenceCount
                );
            // The issues tab is shown when anything was found, and the summary tab otherwise.
            if (tagCount + assetCount + referenceCount > 0) { tabs.SelectedTab = problemsPage; } else { tabs.SelectedTab = summaryPage; }
            // These calls run in this fixed order after the grid and counts are set. Several of
            // them receive the raw report text instead of the grid.
            ApplyIssueWorkflowV39();
            UpdateLifecycleV40();
            SaveIssueWorkflowV39();
            UpdateIssueHistoryV42();
            AppendQaLedgerV41();
            LoadTrendV42();
            LoadBaselineReviewV43();
            UpdateAuditBarV19();
            UpdateMetricsV20(all);
            LoadAssetIndexV22(all);
            LoadAssetCatalogV24(txtRoot.Text);
            LoadReferenceMatrixV25();
            LoadUsageLedgerV26(all);
            LoadReferenceTraceV27(all);
            LoadAssetIntelligenceV28(all);
            LoadCleanupCandidatesV29();
            LoadStorageAuditV30();
            LoadDeepAuditV31();
            LoadOptimizationV32();
            LoadActionPlanV33();
            LoadReleaseGateV34();
            CompareBaselineV35();
        }

        /// <summary>
        /// Maps the area text in column 1 of the clicked health row to a tab caption. The first
        /// matching branch wins, and unknown text leaves the current tab unchanged.
        /// </summary>
        private void HealthGridV38_DoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || gridHealthV37 == null) { return; }
            string tab = Convert.ToString(gridHealthV37.Rows[e.RowIndex].Cells[1].Value);
            if (tab == "確定問題" || tab == "対応ワークフロー" || tab == "差分監査") { SelectTabByTextV38("問題一覧"); }
            else if (tab == "QA解析履歴") { SelectTabByTextV38("QA台帳"); }
            else if (tab == "品質推移") { SelectTabByTextV38("品質推移"); }
            else if (tab == "固定ベースライン") { SelectTabByTextV38("基準差分"); }
            else if (tab == "差分監査") { SelectTabByTextV38("差分監査"); }
            else if (tab == "解析履歴") { SelectTabByTextV38("解析履歴"); }
            else if (tab == "動的参照") { SelectTabByTextV38("動的参照"); }
            else if (tab == "素材台帳") { SelectTabByTextV38("素材台帳"); }
            else if (tab == "リリース準備") { SelectTabByTextV38("リリース判定"); }
        }

/// <summary>
/// Null or non-numeric values give 0 instead of throwing.
/// </summary>
private int SafeIntV37(object v)
        {
            int n = 0;
            int.TryParse(Convert.ToString(v), out n);
            return n;
        }

        /// <summary>
        /// Skips the CSV header line and reads column 1 of each later line as an integer. latest
        /// takes the last parsed value and previous the one before it. Both stay -1 when there are
        /// too few parsable rows. For example, totals 5, "x", 8 give previous 5 and latest 8. A
        /// missing file returns 0 while leaving both at -1. A read failure is swallowed, and the
        /// current latest is returned.
        /// </summary>
        private int LatestHistoryTotalV37(ref int previous, ref int latest)
        {
            previous = -1;
            latest = -1;
            string p = HistoryPathV36();
            if (!File.Exists(p)) { return 0; }
            try
            {
                string[] lines = File.ReadAllLines(p, new UTF8Encoding(true));
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] cols = lines[i].Split(',');
                    if (cols.Length < 2) { continue; }
                    int n = 0;
                    if (int.TryParse(cols[1], out n))
                    {
                        previous = latest;
                        latest = n;
                    }
                }
            }
            catch (Exception) { }
            return latest;
        }

        /// <summary>
        /// Does nothing while the health grid does not exist.
        /// </summary>
        private void AddHealthRowV37(string level, string area, string state, string action)
        {
            if (gridHealthV37 != null) { gridHealthV37.Rows.Add(level, area, state, action); }
        }

        /// <summary>
        /// Selects the first page whose caption matches exactly. No match, a null tab control or
        /// blank text leaves the selection unchanged.
        /// </summary>
        private void SelectTabByTextV38(string text)
        {
            if (tabs == null || string.IsNullOrWhiteSpace(text)) { return; }
            foreach (TabPage page in tabs.TabPages)
            {
                if (page != null && page.Text == text)
                {
                    tabs.SelectedTab = page;
                    return;
                }
            }
        }
    }
}
