/*
 * This part of MainForm runs the scan screen and the asset catalog: it tidies button, flow-panel
 * and grid layout, keeps the last root folder and two checkbox options in a tab-separated settings
 * file, checks the chosen root before starting a scan, filters the problem grid, reads metrics
 * from report text and lists project files with their sizes. Scan_Click records scanStarted, which
 * Timer_Tick later reads to show elapsed time and FindReportCreatedAfter uses to tell new reports
 * from old ones. SetBusy starts uiTimer when a scan begins and stops it when passed false.
 * LoadAppSettings and SaveAppSettings share appSettingsPath and the same three keys.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Drawing;
using System.IO.Compression;
using System.Diagnostics;

namespace TyranoTagScanner
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Walks the whole control tree depth-first. Docked buttons get only a minimum height of at
        /// least 30, because the dock sets their width. Other buttons auto-size with a floor of
        /// 88x32, so a preferred size of 70x25 becomes a minimum of 88x32. The Button,
        /// FlowLayoutPanel and DataGridView checks are independent, and every child is visited
        /// whatever its type.
        /// </summary>
        private void NormalizeUiV62(Control root)
        {
            if (root == null) return;
            foreach (Control child in root.Controls)
            {
                Button button = child as Button;
                if (button != null)
                {
                    button.AutoEllipsis = false;
                    button.Padding = new Padding(10, 3, 10, 3);
                    if (button.Dock != DockStyle.None)
                    {
                        button.MinimumSize = new Size(0, Math.Max(30, button.GetPreferredSize(Size.Empty).Height));
                    }
                    else
                    {
                        button.AutoSize = true;
                        button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                        Size preferred = button.GetPreferredSize(Size.Empty);
                        int width = Math.Max(88, preferred.Width);
                        int height = Math.Max(32, preferred.Height);
                        button.MinimumSize = new Size(width, height);
                    }
                }

                FlowLayoutPanel flow = child as FlowLayoutPanel;
                if (flow != null)
                {
                    flow.WrapContents = true;
                    flow.AutoScroll = true;
                }

                DataGridView grid = child as DataGridView;
                if (grid != null)
                {
                    grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
                    grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders;
                }

                // Recursing after the type checks means buttons and grids nested inside panels or
                // tab pages get the same treatment.
                NormalizeUiV62(child);
            }
        }

        // 作業登録（最近のルートフォルダと最終オプション）
        private void LoadAppSettings()
        {
            // Every failure, including an unreadable file, is swallowed, and the controls keep
            // whatever values they already had.
            try
            {
                string dir = Path.GetDirectoryName(appSettingsPath);
                // The folder is created before the file check, so a first run with no settings
                // file still leaves the directory in place.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                if (!File.Exists(appSettingsPath)) return;
                string[] lines = File.ReadAllLines(appSettingsPath);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    int p = line.IndexOf('\t');
                    // A result of p <= 0 skips lines with no tab and lines that start with a tab,
                    // which would give an empty key. Only the first tab splits the line, so the
                    // value may contain further tabs.
                    if (p <= 0) continue;
                    string key = line.Substring(0, p);
                    string val = line.Substring(p + 1);
                    // The saved root is used only if that folder still exists. For the flags, "1"
                    // means checked and any other value means unchecked. Unknown keys are ignored,
                    // and a key that appears twice takes its later value.
                    if (key == "ProjectRoot" && Directory.Exists(val)) txtRoot.Text = val;
                    else if (key == "ScanAll") chkScanAll.Checked = (val == "1");
                    else if (key == "DeleteUnused") chkDeleteUnused.Checked = (val == "1");
                }
            }
            catch (Exception) { }
        }

        private void SaveAppSettings()
        {
            try
            {
                string dir = Path.GetDirectoryName(appSettingsPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // Writes the same three keys that LoadAppSettings reads and replaces the whole
                // file each time. The root is trimmed so a value with surrounding spaces still
                // passes the Directory.Exists check on load.
                string[] lines = new string[] {
                    "ProjectRoot\t" + txtRoot.Text.Trim(),
                    "ScanAll\t" + (chkScanAll.Checked ? "1" : "0"),
                    "DeleteUnused\t" + (chkDeleteUnused.Checked ? "1" : "0")
                };
                File.WriteAllLines(appSettingsPath, lines, Encoding.UTF8);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Saving is skipped while appSettingsPath is null.
        /// </summary>
        private void Settings_Changed(object sender, EventArgs e) { if (appSettingsPath != null) SaveAppSettings(); }
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e) { SaveAppSettings(); }
        private void Browse_Click(object sender, EventArgs e) { if (folderDialog.ShowDialog(this) == DialogResult.OK) { txtRoot.Text = folderDialog.SelectedPath; SaveAppSettings(); } }

        /// <summary>
        /// Locks the inputs that could start a second scan or change the root while one is running.
        /// </summary>
        private void SetBusy(bool busy)
        {
            btnScan.Enabled = !busy;
            btnBrowse.Enabled = !busy;
            txtRoot.Enabled = !busy;
            // 処理中は連続ブロックの小さい進捗バーではなく、動いていることが分かりやすい Marquee へ切替
            progress.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks;
            progress.MarqueeAnimationSpeed = busy ? 24 : 0;
            if (!busy) progress.Value = 0;
            // uiTimer drives Timer_Tick, so the elapsed-time label updates only while busy.
            if (busy) uiTimer.Start(); else uiTimer.Stop();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            TimeSpan ts = DateTime.Now - scanStarted;
            // Minutes come from the truncated TotalMinutes and are not wrapped into hours. For
            // example, 125 seconds shows "02:05" and 3,905 seconds shows "65:05".
            lblElapsed.Text = "経過時間 " + string.Format("{0:00}:{1:00}", (int)ts.TotalMinutes, ts.Seconds);
        }

        /// <summary>
        /// Checks happen in order: the root must exist, then root\scenario must exist, then
        /// deletion must be confirmed when it is enabled. Settings are saved before the delete
        /// prompt, so the chosen options are kept even if the user answers No.
        /// </summary>
        private void Scan_Click(object sender, EventArgs e)
        {
            string root = txtRoot.Text.Trim();
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                MessageBox.Show(this, "有効なプロジェクトルートを選択してください。", "フォルダ確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!Directory.Exists(Path.Combine(root, "scenario")))
            {
                MessageBox.Show(this, "scenario フォルダが見つかりません。\nscenario / sound / bgm の親フォルダを指定してください。", "フォルダ確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SaveAppSettings();
            if (chkDeleteUnused.Checked && MessageBox.Show(this,
                "「未使用SE/BGMを削除する」が有効です。\n未使用と判定されたファイルが削除されます。\n\n続行しますか？",
                "削除設定の確認", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            // scanStarted is set before any other work, because FindReportCreatedAfter compares
            // report write times against it.
            scanStarted = DateTime.Now;
            lblElapsed.Text = "経過時間 00:00";
            lastReport = null;
            CapturePreScanV70();
            gridProblems.Rows.Clear();
            txtReport.Clear();
            txtError.Clear();
            btnOpenReport.Enabled = false;
            cardInvalid.Text = "■ 不正タグ候補\r\n解析中";
            cardMissing.Text = "□ 不足SE/BGM（素材数）\r\n解析中";
            cardReview.Text = "◆ 静的素材/遷移\r\n解析中";
            lblSummary.Text = "バックグラウンドで解析しています。画面はフリーズしていません。";
            lblStatus.Text = "解析中… .ks と参照ファイルを確認しています。";
            tabs.SelectedTab = summaryPage;
            SetBusy(true);
            // The worker receives the arguments as an object array in a fixed order: root, the
            // delete flag, then the scan-all flag. Whatever unpacks the array must use the same
            // positions.
            worker.RunWorkerAsync(new object[] { root, chkDeleteUnused.Checked, chkScanAll.Checked });
        }

        /// <summary>
        /// Looks only at the top level of root and returns the newest tag_report_*.txt written no
        /// earlier than two seconds before scanStarted, or null if there is none. If the scan
        /// started at 10:00:05, a file written at 10:00:04 counts but one written at 10:00:02 does
        /// not.
        /// </summary>
        private string FindReportCreatedAfter(string root)
        {
            string[] files = Directory.GetFiles(root, "tag_report_*.txt");
            string latest = null; DateTime latestTime = DateTime.MinValue;
            foreach (string f in files)
            {
                DateTime t = File.GetLastWriteTime(f);
                if (t >= scanStarted.AddSeconds(-2) && t > latestTime) { latest = f; latestTime = t; }
            }
            return latest;
        }

        // 問題一覧のセル上にマウスを置くと、詳細情報（パス・生データ等）を
        // ポップアップで表示（列幅はそのままに内容だけ確認できるようにする）
        private void Problem_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // The checks skip header cells, whose row or column index is -1, and empty cells. The
            // tooltip is refreshed every time the cell is formatted.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && e.Value != null)
                gridProblems.Rows[e.RowIndex].Cells[e.ColumnIndex].ToolTipText = Convert.ToString(e.Value);
        }

        private void ClearSearch_Click(object sender, EventArgs e)
        {
            // Both controls are null-checked, so this handler can run before either control has
            // been created.
            if (txtProblemSearch != null) txtProblemSearch.Clear();
            if (cmbProblemFilter != null) cmbProblemFilter.SelectedIndex = 0;
        }

        /// <summary>
        /// Column 0 holds the category text, which is matched by substring (不正, SE/BGM, ◆, □).
        /// Column 3 holds the handling status and column 5 the new, continuing or recurring mark. A
        /// filter value that matches none of these cases hides every row.
        /// </summary>
        private void ProblemFilter_Changed(object sender, EventArgs e)
        {
            if (cmbProblemFilter == null) return;
            string filter = (string)cmbProblemFilter.SelectedItem;
            string keyword = txtProblemSearch == null ? "" : txtProblemSearch.Text.Trim();
            foreach (DataGridViewRow row in gridProblems.Rows)
            {
                if (row.IsNewRow) continue;
                string file = Convert.ToString(row.Cells[0].Value);
                // Rows with fewer than four cells count as 未対応. The 未対応のみ filter matches any
                // status other than 修正済み or 保留, including an empty one.
                string kind = row.Cells.Count > 3 ? Convert.ToString(row.Cells[3].Value) : "未対応";
                bool statusMatch =
                    (filter == "すべて") ||
                    (filter == "不正タグ" && file.Contains("不正")) ||
                    (filter == "不足SE/BGM" && file.Contains("SE/BGM")) ||
                    (filter == "静的素材/遷移" && file.Contains("◆")) ||
                    (filter == "不足素材すべて" && (file.Contains("□") || file.Contains("◆"))) ||
                    (filter == "未対応のみ" && kind != "修正済み" && kind != "保留") ||
                    (filter == "修正済み" && kind == "修正済み") ||
                    (filter == "保留" && kind == "保留") ||
                    (filter == "新規のみ" && Convert.ToString(row.Cells[5].Value) == "新規") ||
                    (filter == "継続のみ" && Convert.ToString(row.Cells[5].Value) == "継続") ||
                    (filter == "再発のみ" && Convert.ToString(row.Cells[5].Value) == "再発");
                // Columns are joined with spaces, so a keyword that contains a space can match
                // across the end of one column and the start of the next.
                string searchable = Convert.ToString(row.Cells[0].Value) + " " + Convert.ToString(row.Cells[1].Value) + " " + Convert.ToString(row.Cells[2].Value) + " " + kind + " " + Convert.ToString(row.Cells[4].Value) + " " + Convert.ToString(row.Cells[5].Value) + " " + Convert.ToString(row.Cells[6].Value);
                bool keywordMatch = string.IsNullOrEmpty(keyword) || searchable.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
                row.Visible = statusMatch && keywordMatch;
            }
            int shown = 0; foreach (DataGridViewRow row in gridProblems.Rows) if (!row.IsNewRow && row.Visible) shown++;
            // The total is gridProblems.Rows.Count, not the count of data rows used for the shown
            // figure.
            if (lblStatus != null) lblStatus.Text = "表示中: " + shown + " 件 / 全 " + gridProblems.Rows.Count + " 件";
            UpdateAuditBarV19();
        }

        /// <summary>
        /// Column 1 holds a scenario file name that may be followed by " (行 N)". Only the part
        /// before that marker is used, so "first.ks (行 12)" opens root\scenario\first.ks. Because
        /// the check is line &gt; 0, a value that starts with the marker is used whole.
        /// </summary>
        private void Problem_DoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            string file = Convert.ToString(gridProblems.Rows[e.RowIndex].Cells[1].Value) ?? "";
            int line = file.IndexOf(" (行 ");
            string name = line > 0 ? file.Substring(0, line) : file;
            string path = Path.Combine(Path.Combine(txtRoot.Text.Trim(), "scenario"), name);
            if (!File.Exists(path))
            {
                MessageBox.Show(this, "ファイルが見つかりません:\r\n" + path, "TyranoTagScanner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                var psi = new ProcessStartInfo();
                psi.FileName = path;
                // UseShellExecute opens the .ks file in whatever program Windows has set for that
                // file type, instead of running it.
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "ファイルを開けませんでした。\r\n" + ex.Message, "TyranoTagScanner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Finds the first "key=" anywhere in the text, not only at the start of a line, and
        /// returns the rest of that line trimmed. Trimming also removes a trailing \r. For example,
        /// "tags_scanned=1200\r\n" gives "1200". If the text is empty or the key is missing, it
        /// returns "-".
        /// </summary>
        private string ReadMetricV20(string all, string key)
        {
            if (string.IsNullOrEmpty(all)) return "-";
            string needle = key + "=";
            int pos = all.IndexOf(needle, StringComparison.Ordinal);
            if (pos < 0) return "-";
            pos += needle.Length;
            int end = all.IndexOf("\n", pos);
            if (end < 0) end = all.Length;
            return all.Substring(pos, end - pos).Trim();
        }

        private void UpdateMetricsV20(string all)
        {
            if (lblScenarioFilesV20 != null) lblScenarioFilesV20.Text = "解析ファイル: " + ReadMetricV20(all, "scenario_files");
            if (lblTagsScannedV20 != null) lblTagsScannedV20.Text = "解析タグ: " + ReadMetricV20(all, "tags_scanned");
            if (lblDynamicSkippedV20 != null) lblDynamicSkippedV20.Text = "動的SKIP: " + ReadMetricV20(all, "dynamic_skipped");
            if (lblScenarioIndexV21 != null) lblScenarioIndexV21.Text = "索引: " + ReadMetricV20(all, "scenario_index");
            if (lblAuditDensityV21 != null)
            {
                // A failed parse, including of the "-" placeholder, leaves 0. A zero tag count
                // then shows "-" instead of dividing by zero.
                int tags = 0; int.TryParse(ReadMetricV20(all, "tags_scanned"), out tags);
                int actionable = 0; int.TryParse(ReadMetricV20(all, "actionable_raw"), out actionable);
                // Shows actionable_raw as a percentage of tags_scanned with three decimals, so 15
                // of 1200 gives 1.250%.
                lblAuditDensityV21.Text = tags > 0 ? string.Format("要対応率: {0:F3}%", 100.0 * actionable / tags) : "要対応率: -";
            }
        }


        /// <summary>
        /// Forward slashes are turned into backslashes and the path is lower-cased before matching
        /// the top folder, so "BGM/title.ogg" becomes "bgm\title.ogg" and is typed as SE/BGM.
        /// </summary>
        private string AssetTypeV24(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath)) return "その他";
            string p = relativePath.Replace("/", "\\").ToLowerInvariant();
            if (p.StartsWith("sound\\") || p.StartsWith("bgm\\")) return "SE/BGM";
            if (p.StartsWith("bgimage\\")) return "背景";
            if (p.StartsWith("fgimage\\")) return "前景/立ち絵";
            if (p.StartsWith("image\\")) return "画像";
            if (p.StartsWith("video\\")) return "動画";
            if (p.StartsWith("scenario\\") || p.StartsWith("others\\plugin\\")) return "スクリプト";
            return "その他";
        }

        /// <summary>
        /// Uses 1024-based steps. For example, 1536 gives "1.5 KB", 1048576 gives "1.00 MB", and
        /// anything under 1024 is shown as plain bytes.
        /// </summary>
        private string FormatBytesV24(long bytes)
        {
            if (bytes >= 1024L * 1024L * 1024L) return string.Format("{0:F2} GB", bytes / 1024.0 / 1024.0 / 1024.0);
            if (bytes >= 1024L * 1024L) return string.Format("{0:F2} MB", bytes / 1024.0 / 1024.0);
            if (bytes >= 1024L) return string.Format("{0:F1} KB", bytes / 1024.0);
            return bytes.ToString() + " B";
        }

        private bool IsCatalogExtensionV24(string ext)
        {
            // Extensions are compared without regard to case. A null or empty extension, meaning a
            // file with no extension, is never listed.
            if (string.IsNullOrEmpty(ext)) return false;
            string e = ext.ToLowerInvariant();
            return e == ".mp3" || e == ".ogg" || e == ".wav" || e == ".m4a"
                || e == ".png" || e == ".jpg" || e == ".jpeg" || e == ".gif" || e == ".webp"
                || e == ".mp4" || e == ".webm" || e == ".ogv"
                || e == ".js" || e == ".css" || e == ".json" || e == ".ks";
        }

        /// <summary>
        /// Rebuilds the grid from scratch on every call. GetFiles lists every file before any row
        /// is added, so if it fails the grid stays empty. If a later FileInfo read fails, the rows
        /// added so far are kept and the status line shows the error.
        /// </summary>
        private void LoadAssetCatalogV24(string root)
        {
            if (gridAssetCatalogV24 == null) return;
            gridAssetCatalogV24.Rows.Clear();
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                if (lblAssetCatalogStatsV24 != null) lblAssetCatalogStatsV24.Text = "素材台帳: ルート未選択";
                return;
            }
            int count = 0;
            long totalBytes = 0;
            try
            {
                string rootPrefix = root;
                // The trailing separator makes the stripped relative path start at the first
                // folder name with no leading separator, which is what AssetTypeV24 expects.
                if (!rootPrefix.EndsWith("\\") && !rootPrefix.EndsWith("/")) rootPrefix += Path.DirectorySeparatorChar;
                string[] files = Directory.GetFiles(root, "*", SearchOption.AllDirectories);
                foreach (string path in files)
                {
                    string ext = Path.GetExtension(path);
                    if (!IsCatalogExtensionV24(ext)) continue;
                    FileInfo fi = new FileInfo(path);
                    string relative = path;
                    // If a path does not start with the prefix, the full path is kept, and
                    // AssetTypeV24 then types it as その他.
                    if (path.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) relative = path.Substring(rootPrefix.Length);
                    string type = AssetTypeV24(relative);
                    // Column order matters: the type goes in column 0, the name in 1 and the
                    // relative path in 2, and ApplyAssetCatalogFilterV24 and
                    // AssetCatalogCopyV24_Click read those positions.
                    gridAssetCatalogV24.Rows.Add(type, Path.GetFileName(path), relative, FormatBytesV24(fi.Length), fi.LastWriteTime.ToString("yyyy/MM/dd HH:mm"));
                    count++;
                    totalBytes += fi.Length;
                }
            }
            catch (Exception ex)
            {
                lblStatus.Text = "素材台帳の作成中に一部を読み取れませんでした: " + ex.Message;
            }
            if (lblAssetCatalogStatsV24 != null) lblAssetCatalogStatsV24.Text = string.Format("素材台帳: {0}ファイル / {1}", count, FormatBytesV24(totalBytes));
            // ApplyAssetCatalogFilterV24 rewrites the same label with shown/total counts,
            // replacing the size summary written just above.
            ApplyAssetCatalogFilterV24();
        }

        private void ApplyAssetCatalogFilterV24()
        {
            if (gridAssetCatalogV24 == null) return;
            // When the combo box is missing or has nothing selected, this falls back to すべて, so
            // every type passes.
            string type = (cmbAssetCatalogTypeV24 != null && cmbAssetCatalogTypeV24.SelectedItem != null) ? cmbAssetCatalogTypeV24.SelectedItem.ToString() : "すべて";
            string keyword = txtAssetCatalogSearchV24 != null ? txtAssetCatalogSearchV24.Text.Trim() : "";
            int shown = 0;
            long all = 0;
            foreach (DataGridViewRow row in gridAssetCatalogV24.Rows)
            {
                if (row.IsNewRow) continue;
                all++;
                string rowType = Convert.ToString(row.Cells[0].Value);
                string searchable = Convert.ToString(row.Cells[1].Value) + " " + Convert.ToString(row.Cells[2].Value);
                bool typeOk = (type == "すべて" || rowType == type);
                // The type must match exactly, while the keyword is searched case-insensitively
                // across the file name and relative path only.
                bool keyOk = (keyword.Length == 0 || searchable.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
                row.Visible = typeOk && keyOk;
                if (row.Visible) shown++;
            }
            if (lblAssetCatalogStatsV24 != null) lblAssetCatalogStatsV24.Text = string.Format("素材台帳: 表示 {0}/{1}ファイル", shown, all);
        }

        private void AssetCatalogFilterV24_Changed(object sender, EventArgs e)
        {
            ApplyAssetCatalogFilterV24();
        }

        private void AssetCatalogCopyV24_Click(object sender, EventArgs e)
        {
            if (gridAssetCatalogV24 == null || gridAssetCatalogV24.SelectedRows.Count == 0) return;
            // Copies the relative path of the first selected row. Clipboard errors, such as the
            // clipboard being held by another process, are shown in the status line instead of
            // being thrown.
            string p = Convert.ToString(gridAssetCatalogV24.SelectedRows[0].Cells[2].Value);
            try
            {
                Clipboard.SetText(p);
                lblStatus.Text = "素材の相対パスをコピーしました。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "コピー失敗: " + ex.Message;
            }
        }
    }
}
