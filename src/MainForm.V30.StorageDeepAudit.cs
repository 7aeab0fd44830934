/*
 * Builds storage audits from the asset catalog grid: per-folder size totals with the share held by
 * rows marked in the cleanup grid, groups of assets sharing a file name, files over a size
 * threshold, and byte-identical file pairs. Each audit clears its grids and rebuilds them by
 * joining the root text box with the relative path in catalog column 2. Missing or unreadable
 * files are either skipped or counted as zero bytes. Any result grid can be exported to CSV, and
 * double-clicking a row opens its file with the shell. The background worker's completion handler
 * also lives here: it loads the error log and then either refreshes every report-driven view or
 * shows failure cards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns at once if any of the three grids is null. The threshold is the spinner value in
        /// binary megabytes, so 5 gives 5 × 1024 × 1024 = 5,242,880 bytes. A file of exactly that
        /// size is listed because the test is &gt;=.
        /// </summary>
        private void LoadDeepAuditV31()
        {
            if (gridLargeFilesV31 == null || gridDuplicatesV31 == null || gridAssetCatalogV24 == null) return;
            gridLargeFilesV31.Rows.Clear();
            gridDuplicatesV31.Rows.Clear();
            string root = txtRoot.Text.Trim();
            long threshold = Convert.ToInt64(numLargeMBV31.Value) * 1024L * 1024L;
            long largeBytes = 0;
            int largeCount = 0;
            foreach (DataGridViewRow row in gridAssetCatalogV24.Rows)
            {
                if (row.IsNewRow) continue;
                string rel = Convert.ToString(row.Cells[2].Value);
                if (string.IsNullOrWhiteSpace(rel)) continue;
                // A missing file or any I/O exception skips the row silently, so unreadable assets
                // never appear as large.
                try
                {
                    string p = Path.Combine(root, rel);
                    if (!File.Exists(p)) continue;
                    FileInfo fi = new FileInfo(p);
                    if (fi.Length >= threshold)
                    {
                        int n = gridLargeFilesV31.Rows.Add(Convert.ToString(row.Cells[0].Value), Convert.ToString(row.Cells[1].Value), rel, FormatBytesV29(fi.Length), fi.LastWriteTime.ToString("yyyy/MM/dd HH:mm"));
                        // The Tag keeps the raw byte count beside the formatted size text, which
                        // cannot be compared numerically.
                        gridLargeFilesV31.Rows[n].Cells[3].Tag = fi.Length;
                        largeCount++;
                        largeBytes += fi.Length;
                    }
                }
                catch (Exception) { }
            }
            SortLargeGridV31();
            lblLargeStatsV31.Text = string.Format("{0} MB以上: {1}ファイル / 合計 {2}", numLargeMBV31.Value, largeCount, FormatBytesV29(largeBytes));
            // Compares each pair of catalog rows once (j starts after i), so the cost grows with
            // the square of the catalog size. Pairs are counted separately: three identical files
            // give three pairs, and their size is added three times. The stats label calls the
            // total a reference value for this reason.
            int duplicateCount = 0;
            long duplicateBytes = 0;
            for (int i = 0; i < gridAssetCatalogV24.Rows.Count; i++)
            {
                DataGridViewRow r1 = gridAssetCatalogV24.Rows[i];
                if (r1.IsNewRow) continue;
                string a = Convert.ToString(r1.Cells[2].Value);
                if (string.IsNullOrWhiteSpace(a)) continue;
                string pa = Path.Combine(root, a);
                if (!File.Exists(pa)) continue;
                long la = 0;
                try { la = new FileInfo(pa).Length; } catch (Exception) { continue; }
                // Zero-length files are never reported as duplicates.
                if (la <= 0) continue;
                for (int j = i + 1; j < gridAssetCatalogV24.Rows.Count; j++)
                {
                    DataGridViewRow r2 = gridAssetCatalogV24.Rows[j];
                    if (r2.IsNewRow) continue;
                    string b = Convert.ToString(r2.Cells[2].Value);
                    // A row whose path matches the outer one, ignoring case, is the same file
                    // listed twice, so it is not compared with itself.
                    if (string.IsNullOrWhiteSpace(b) || string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) continue;
                    string pb = Path.Combine(root, b);
                    if (!File.Exists(pb)) continue;
                    long lb = 0;
                    try { lb = new FileInfo(pb).Length; } catch (Exception) { continue; }
                    // Files of different lengths cannot match, so this cheap check avoids reading
                    // content for most pairs before FilesEqualV31 compares the bytes.
                    if (la != lb) continue;
                    if (FilesEqualV31(pa, pb))
                    {
                        gridDuplicatesV31.Rows.Add(FormatBytesV29(la), a, b, "全バイト一致（削除は自動実行しません）");
                        duplicateCount++;
                        duplicateBytes += la;
                    }
                }
            }
            lblDuplicateStatsV31.Text = string.Format("完全重複ペア: {0} / 重複側容量の参考合計 {1}　※ペア重複を含む参考値", duplicateCount, FormatBytesV29(duplicateBytes));
        }

        private void RefreshDeepV31_Click(object sender, EventArgs e) { LoadDeepAuditV31(); lblStatus.Text = "大容量・完全重複監査を再集計しました。"; }
        private void LargeCsvV31_Click(object sender, EventArgs e) { ExportGridV30(gridLargeFilesV31, "TyranoTagScanner_large_files.csv"); }
        private void DuplicateCsvV31_Click(object sender, EventArgs e) { ExportGridV30(gridDuplicatesV31, "TyranoTagScanner_exact_duplicates.csv"); }
        /// <summary>
        /// Does nothing when the file does not exist. An exception from building the path or from
        /// Process.Start is shown in a message box instead of propagating out of the grid event.
        /// </summary>
        private void OpenRelativeV31(string rel)
        {
            try
            {
                string p = Path.Combine(txtRoot.Text.Trim(), rel);
                if (File.Exists(p))
                {
                    ProcessStartInfo psi = new ProcessStartInfo(); psi.FileName = p; psi.UseShellExecute = true; Process.Start(psi);
                }
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "ファイルを開けません"); }
        }
        /// <summary>
        /// Header clicks arrive with RowIndex -1, hence the guard. Column 2 of the large-file grid
        /// holds the relative path. The duplicate handler below opens column 1, the first file of
        /// the pair.
        /// </summary>
        private void DeepFile_DoubleClickV31(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) OpenRelativeV31(Convert.ToString(gridLargeFilesV31.Rows[e.RowIndex].Cells[2].Value)); }
        private void Duplicate_DoubleClickV31(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) OpenRelativeV31(Convert.ToString(gridDuplicatesV31.Rows[e.RowIndex].Cells[1].Value)); }

        /// <summary>
        /// Linear, case-insensitive search of column 0. Returns -1 when the folder has no row yet.
        /// It is called once per catalog row, so the cost grows with folders times assets.
        /// </summary>
        private int FindFolderRowV30(string folder)
        {
            for (int i = 0; i < gridStorageFoldersV30.Rows.Count; i++) if (string.Equals(Convert.ToString(gridStorageFoldersV30.Rows[i].Cells[0].Value), folder, StringComparison.OrdinalIgnoreCase)) return i;
            return -1;
        }

        /// <summary>
        /// True only when a cleanup row has the marker text in column 0 and its column 3 path
        /// equals rel, ignoring case. A null cleanup grid gives false for every path.
        /// </summary>
        private bool IsCleanupCandidatePathV30(string rel)
        {
            if (gridCleanupV29 == null) return false;
            foreach (DataGridViewRow row in gridCleanupV29.Rows)
            {
                if (row.IsNewRow) continue;
                if (Convert.ToString(row.Cells[0].Value) == "要確認" && string.Equals(Convert.ToString(row.Cells[3].Value), rel, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private void LoadStorageAuditV30()
        {
            if (gridStorageFoldersV30 == null || gridNameCollisionsV30 == null || gridAssetCatalogV24 == null) return;
            gridStorageFoldersV30.Rows.Clear();
            gridNameCollisionsV30.Rows.Clear();
            string root = txtRoot.Text.Trim();
            long totalBytes = 0;
            long candidateBytes = 0;
            int totalFiles = 0;
            int candidateFiles = 0;

            foreach (DataGridViewRow row in gridAssetCatalogV24.Rows)
            {
                if (row.IsNewRow) continue;
                string rel = Convert.ToString(row.Cells[2].Value);
                if (string.IsNullOrWhiteSpace(rel)) continue;
                // The folder is the first segment before a separator, after / has been changed to
                // \. For example, "bgimage/room/a.png" goes to "bgimage". A bare file name, or a
                // path starting with a separator (slash == 0), goes to "(root)".
                string norm = rel.Replace("/", "\\");
                int slash = norm.IndexOf("\\");
                string folder = slash > 0 ? norm.Substring(0, slash) : "(root)";
                long bytes = 0;
                try
                {
                    string p = Path.Combine(root, rel);
                    // A missing or unreadable file still counts as one file, with 0 bytes, so file
                    // counts can exceed what exists on disk.
                    if (File.Exists(p)) bytes = new FileInfo(p).Length;
                }
                catch (Exception) { }
                bool cand = IsCleanupCandidatePathV30(rel);
                int idx = FindFolderRowV30(folder);
                // A new folder row starts with placeholder values. Running totals live as numbers
                // in the Tag of cells 1 to 4, and each Value is rewritten from them as display
                // text after every asset.
                if (idx < 0) idx = gridStorageFoldersV30.Rows.Add(folder, 0, "", 0, "", "");
                DataGridViewRow fr = gridStorageFoldersV30.Rows[idx];
                int fc = fr.Cells[1].Tag == null ? 0 : Convert.ToInt32(fr.Cells[1].Tag);
                long fb = fr.Cells[2].Tag == null ? 0L : Convert.ToInt64(fr.Cells[2].Tag);
                int cc = fr.Cells[3].Tag == null ? 0 : Convert.ToInt32(fr.Cells[3].Tag);
                long cb = fr.Cells[4].Tag == null ? 0L : Convert.ToInt64(fr.Cells[4].Tag);
                fc++;
                fb += bytes;
                if (cand) { cc++; cb += bytes; }
                fr.Cells[1].Tag = fc; fr.Cells[2].Tag = fb; fr.Cells[3].Tag = cc; fr.Cells[4].Tag = cb;
                fr.Cells[1].Value = fc; fr.Cells[2].Value = FormatBytesV29(fb); fr.Cells[3].Value = cc; fr.Cells[4].Value = FormatBytesV29(cb);
                // Candidate share of the folder's bytes. For example, 2 MB marked out of 8 MB
                // gives "25.0%". A folder whose files total 0 bytes shows "0.0%" rather than
                // dividing by zero.
                fr.Cells[5].Value = fb > 0 ? string.Format("{0:F1}%", 100.0 * cb / fb) : "0.0%";
                totalFiles++; totalBytes += bytes;
                if (cand) { candidateFiles++; candidateBytes += bytes; }
            }

            // For each name not yet grouped, scans from row i onward for case-insensitive matches.
            // Starting at i is enough: an earlier row with this name would already have produced
            // the group, because its own scan would have reached this row. Only names found two or
            // more times are added.
            for (int i = 0; i < gridAssetCatalogV24.Rows.Count; i++)
            {
                DataGridViewRow row = gridAssetCatalogV24.Rows[i];
                if (row.IsNewRow) continue;
                string name = Convert.ToString(row.Cells[1].Value);
                if (string.IsNullOrWhiteSpace(name)) continue;
                bool seen = false;
                // Checks the whole collision grid with no early exit.
                for (int k = 0; k < gridNameCollisionsV30.Rows.Count; k++) if (string.Equals(Convert.ToString(gridNameCollisionsV30.Rows[k].Cells[0].Value), name, StringComparison.OrdinalIgnoreCase)) seen = true;
                if (seen) continue;
                int count = 0;
                StringBuilder paths = new StringBuilder();
                for (int j = i; j < gridAssetCatalogV24.Rows.Count; j++)
                {
                    DataGridViewRow r2 = gridAssetCatalogV24.Rows[j];
                    if (r2.IsNewRow) continue;
                    if (string.Equals(Convert.ToString(r2.Cells[1].Value), name, StringComparison.OrdinalIgnoreCase))
                    {
                        count++;
                        if (paths.Length > 0) paths.Append(" | ");
                        paths.Append(Convert.ToString(r2.Cells[2].Value));
                    }
                }
                if (count > 1)
                {
                    gridNameCollisionsV30.Rows.Add(name, count, paths.ToString(), "同名でも内容が同一とは限りません。参照先フォルダを確認");
                }
            }
            lblStorageStatsV30.Text = string.Format("容量監査: {0}ファイル / {1}　整理要確認 {2}ファイル / {3}", totalFiles, FormatBytesV29(totalBytes), candidateFiles, FormatBytesV29(candidateBytes));
            lblCollisionStatsV30.Text = string.Format("同名衝突候補: {0}グループ　※自動削除・自動統合は行いません", gridNameCollisionsV30.Rows.Count);
            // Reapplies the current search text so the filter still holds after the rebuild.
            ApplyStorageSearchV30();
        }

        private void ApplyStorageSearchV30()
        {
            // A null search box counts as an empty query, which shows every row.
            string q = txtStorageSearchV30 == null ? "" : txtStorageSearchV30.Text.Trim();
            foreach (DataGridViewRow row in gridStorageFoldersV30.Rows)
            {
                if (row.IsNewRow) continue;
                string f = Convert.ToString(row.Cells[0].Value);
                // Folder rows match on the folder name alone, ignoring case.
                row.Visible = (q.Length == 0 || f.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            foreach (DataGridViewRow row in gridNameCollisionsV30.Rows)
            {
                if (row.IsNewRow) continue;
                string name = Convert.ToString(row.Cells[0].Value);
                string paths = Convert.ToString(row.Cells[2].Value);
                // Collision rows match on the name or on any of the joined paths.
                string all = name + " " + paths;
                row.Visible = (q.Length == 0 || all.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        private void StorageSearchV30_Changed(object sender, EventArgs e) { ApplyStorageSearchV30(); }

        /// <summary>
        /// Returns without writing if the grid is null or the dialog is cancelled. Headers come
        /// from HeaderText. Every field is wrapped in quotes, with embedded quotes doubled. Hidden
        /// and new rows are left out, so a filtered grid exports only what is on screen.
        /// </summary>
        private void ExportGridV30(DataGridView grid, string defaultName)
        {
            if (grid == null) return;
            using SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "CSV (*.csv)|*.csv";
            sfd.FileName = defaultName;
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            StringBuilder sb = new StringBuilder();
            for (int c = 0; c < grid.Columns.Count; c++)
            {
                if (c > 0) sb.Append(",");
                sb.Append("\"").Append(grid.Columns[c].HeaderText.Replace("\"", "\"\"")).Append("\"");
            }
            sb.AppendLine();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow) continue;
                if (!row.Visible) continue;
                for (int c = 0; c < grid.Columns.Count; c++)
                {
                    if (c > 0) sb.Append(",");
                    // Convert.ToString gives an empty string for a null cell value, so Replace
                    // always has a string to work on.
                    string v = Convert.ToString(row.Cells[c].Value);
                    sb.Append("\"").Append(v.Replace("\"", "\"\"")).Append("\"");
                }
                sb.AppendLine();
            }
            // UTF8Encoding(true) writes a byte order mark. A write failure is reported in the
            // status label, not thrown.
            try { File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); lblStatus.Text = "CSVを出力しました。"; }
            catch (Exception ex) { lblStatus.Text = "CSVの出力に失敗: " + ex.Message; }
        }

        private void StorageCsvV30_Click(object sender, EventArgs e) { ExportGridV30(gridStorageFoldersV30, "TyranoTagScanner_folder_storage.csv"); }
        private void CollisionCsvV30_Click(object sender, EventArgs e) { ExportGridV30(gridNameCollisionsV30, "TyranoTagScanner_name_collisions.csv"); }

        /// <summary>
        /// The log is read from the scanned root folder. When the file is absent, a placeholder
        /// message is shown.
        /// </summary>
        private void LoadErrorLog(string root)
        {
            string log = Path.Combine(root, "TyranoTagScanner_error_log.txt");
            if (File.Exists(log)) txtError.Text = File.ReadAllText(log, Encoding.UTF8);
            else txtError.Text = "診断ログは作成されていません。";
        }

        /// <summary>
        /// Clears the busy state and loads the log first, so the log is visible on every outcome.
        /// When the worker threw, the handler returns before touching e.Result, because reading
        /// Result on a faulted completion throws.
        /// </summary>
        private void Worker_Completed(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            SetBusy(false);
            string root = txtRoot.Text.Trim();
            LoadErrorLog(root);

            if (e.Error != null)
            {
                cardInvalid.Text = "■ 解析失敗\r\n結果なし";
                cardMissing.Text = "□ 解析失敗\r\n結果なし";
                cardReview.Text = "◆ 解析失敗\r\n診断ログを確認";
                lblStatus.Text = "解析処理で例外が発生しました。";
                lblSummary.Text = e.Error.Message;
                tabs.SelectedTab = errorPage;
                MessageBox.Show(this, e.Error.Message, "解析エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The worker's result is taken as the scan's exit code.
            int exitCode = (int)e.Result;
            lastReport = FindReportCreatedAfter(root);
            // The report is loaded, and the refresh chain runs, whenever a report file is found,
            // whatever the exit code. A nonzero code later overwrites the summary cards with
            // failure text.
            if (!string.IsNullOrEmpty(lastReport) && File.Exists(lastReport))
            {
                btnOpenReport.Enabled = true;
                txtReport.Text = File.ReadAllText(lastReport, Encoding.UTF8);
                // ParseReport reads the new report text first. The calls after it follow in the
                // order written.
                ParseReport(txtReport.Text);
                ReconcileAfterScanV70();
                RefreshRepairSessionV69();
                RcVerifyV75();
                LoadReleaseLedgerV76();
                AppendHistoryV36();
                CompareBaselineV35();
                RefreshHealthV37();
                LoadReleaseGateV34();
                BuildReleaseAuditV48();
                LoadShipStateV49();
                UpdateShipStateV49();
                UpdateHomeV45();
            }
            else
            {
                cardInvalid.Text = "■ 不正タグ候補\r\n－";
                cardMissing.Text = "□ 不足SE/BGM（素材数）\r\n－";
                cardReview.Text = "◆ 静的素材/遷移\r\n－";
            }

            if (exitCode == 0)
            {
                lblStatus.Text = "解析完了。結果を確認してください。";
                // A zero exit code with no report found is still treated as a problem and sends
                // the user to the error tab.
                if (string.IsNullOrEmpty(lastReport))
                {
                    lblSummary.Text = "解析は完了しましたが、今回のレポートを特定できませんでした。診断ログを確認してください。";
                    tabs.SelectedTab = errorPage;
                }
            }
            else
            {
                // A nonzero exit code replaces the cards so that an empty result is not read as
                // zero findings.
                cardInvalid.Text = "■ 解析失敗\r\n結果なし";
                cardMissing.Text = "□ 解析失敗\r\n結果なし";
                cardReview.Text = "◆ 解析失敗\r\n診断ログを確認";
                lblStatus.Text = "解析失敗。診断ログの [STAGE] / [ERROR] を確認してください。";
                lblSummary.Text = "解析本体がエラー終了しました。0件という意味ではありません。今回の診断ログを表示しています。";
                tabs.SelectedTab = errorPage;
            }
        }
    }
}
