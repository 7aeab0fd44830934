/*
 * Builds two read-only asset grids and lets the user view, filter, copy, export and open their
 * rows. LoadAssetIntelligenceV28 matches each row of the asset catalog grid against the parsed
 * reference ledger and assigns a usage state and a safety level. LoadCleanupCandidatesV29 then
 * reads that grid, so it must run after it, and adds a decision, a reason, and the file size and
 * date from disk. Each grid has a filter method that only toggles row visibility and rewrites a
 * stats label. The CSV exports write only visible rows, and no path in this code deletes a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    partial class MainForm
    {
        /// <summary>
        /// Produces one row per catalog entry, with eight columns in this order: state, kind, name,
        /// relative path, static match count, distinct source files, first use, safety. The copy,
        /// CSV and filter code index cells 0 to 7 by this order, so a column change must be made in
        /// all of them.
        /// </summary>
        private void LoadAssetIntelligenceV28(string all)
        {
            if (gridAssetIntelV28 == null) return;

            gridAssetIntelV28.Rows.Clear();
            // The ledger is parsed once and rescanned for every catalog row, so the cost grows
            // with catalog rows times ledger entries.
            List<RefUseV26> reftrail = ParseReferenceLedgerV26(all);

            foreach (DataGridViewRow row in gridAssetCatalogV24.Rows)
            {
                if (row.IsNewRow) continue;

                // Catalog cell 1 holds the file name and cell 2 the relative path. Dynamic
                // references are compared against the name key, and static ones against the path
                // key.
                string name = Convert.ToString(row.Cells[1].Value);
                string rel = Convert.ToString(row.Cells[2].Value);
                string relKey = NormalizeAssetKeyV26(rel);
                string fileKey = NormalizeAssetKeyV26(name);

                int matches = 0;
                string firstUse = "";
                List<string> scenarios = new List<string>();
                bool dynamicSimilar = false;
                bool hasDynamicReference = false;

                foreach (RefUseV26 ru in reftrail)
                {
                    if (ru == null) continue;

                    // A dynamic reference is never counted as a match. It only sets flags, and any
                    // dynamic reference in the ledger lowers the safety of every unmatched asset.
                    if (ru.Dynamic)
                    {
                        hasDynamicReference = true;
                        // Only the file-name part of a dynamic resource is compared, so any folder
                        // in it is ignored. An empty key is skipped, so a blank name cannot mark
                        // every asset as similar.
                        string dyname = NormalizeAssetKeyV26(Path.GetFileName(ru.Resource));
                        if (dyname.Length > 0 && string.Equals(dyname, fileKey, StringComparison.OrdinalIgnoreCase))
                        {
                            dynamicSimilar = true;
                        }
                        continue;
                    }

                    string exact = "";
                    // A static reference uses its resolved path when one exists, and otherwise the
                    // bare file name of the raw resource.
                    if (string.IsNullOrWhiteSpace(ru.Resolved)) exact = Path.GetFileName(ru.Resource);
                    else exact = ru.Resolved;
                    string exactKey = NormalizeAssetKeyV26(exact);

                    if (!string.Equals(exactKey, relKey, StringComparison.OrdinalIgnoreCase)) continue;

                    matches++;
                    // Only the first matching reference is recorded. The "file (行 N)" format is
                    // parsed back by AssetIntel_DoubleClickV28, so both must change together.
                    if (firstUse.Length == 0) firstUse = ru.File + " (行 " + ru.Line + ")";

                    bool found = false;
                    // Counts distinct source files case-insensitively with a linear scan. Three
                    // uses across two scenario files give matches 3 and scenarios 2.
                    foreach (string s in scenarios)
                    {
                        if (string.Equals(s, ru.File, StringComparison.OrdinalIgnoreCase))
                        {
                            found = true;
                            break;
                        }
                    }
                    if (!found) scenarios.Add(ru.File);
                }

                string state = "";
                string safety = "";

                // A static match outranks any dynamic similarity. For example, 2 or more matches
                // gives 多重参照 and 1 gives 使用中, both with safety 対象外. With 0 matches, a similar
                // dynamic name gives 判定保留 with 低. Otherwise the state is 未参照候補, with 低 if any
                // dynamic reference exists and 中 if none does.
                if (matches > 0)
                {
                    state = matches >= 2 ? "多重参照" : "使用中";
                    safety = "対象外";
                }
                else if (dynamicSimilar)
                {
                    state = "判定保留";
                    safety = "低";
                }
                else
                {
                    state = "未参照候補";
                    safety = hasDynamicReference ? "低" : "中";
                }

                gridAssetIntelV28.Rows.Add(
                    state,
                    AssetKindFromRelativeV28(rel),
                    name,
                    rel,
                    matches.ToString(),
                    scenarios.Count.ToString(),
                    firstUse,
                    safety
                );
            }

            // The filter is reapplied because Rows.Clear reset visibility and the current combo
            // and search settings must hold for the new rows.
            ApplyAssetIntelFilterV28();
        }

        /// <summary>
        /// Hides rows rather than removing them, so the CSV export, which skips hidden rows,
        /// follows the filter on screen.
        /// </summary>
        private void ApplyAssetIntelFilterV28()
        {
            if (gridAssetIntelV28 == null) return;

            // A missing combo or no selection falls back to すべて, which disables that condition.
            string state = cmbAssetIntelStateV28 != null && cmbAssetIntelStateV28.SelectedItem != null
                ? cmbAssetIntelStateV28.SelectedItem.ToString()
                : "すべて";
            string kind = cmbAssetIntelKindV28 != null && cmbAssetIntelKindV28.SelectedItem != null
                ? cmbAssetIntelKindV28.SelectedItem.ToString()
                : "すべて";
            string search = txtAssetIntelSearchV28 != null ? txtAssetIntelSearchV28.Text.Trim() : "";

            int visible = 0;
            int all = 0;

            foreach (DataGridViewRow row in gridAssetIntelV28.Rows)
            {
                if (row.IsNewRow) continue;
                all++;

                string rowState = Convert.ToString(row.Cells[0].Value);
                string rowKind = Convert.ToString(row.Cells[1].Value);
                string text = "";
                // The search text joins columns 1 to 7 with spaces, so the state column is not
                // searched and a term can match across the boundary of two adjacent cells.
                for (int i = 1; i < 8; i++) text += " " + Convert.ToString(row.Cells[i].Value);

                // Choosing 使用中 also shows 多重参照 rows, since both mean the asset has static
                // references.
                bool match =
                    (state == "すべて" || rowState == state || (state == "使用中" && rowState == "多重参照")) &&
                    (kind == "すべて" || rowKind == kind) &&
                    (search.Length == 0 || text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);

                row.Visible = match;
                if (match) visible++;
            }

            if (lblAssetIntelStatsV28 != null)
            {
                lblAssetIntelStatsV28.Text =
                    "素材分析: 表示 " + visible + "/" + all + "件  ※未参照候補は自動削除しません";
            }
        }

        private void AssetIntelFilterV28_Changed(object sender, EventArgs e)
        {
            ApplyAssetIntelFilterV28();
        }

        private void AssetIntelCopyV28_Click(object sender, EventArgs e)
        {
            // Only the first selected row is copied, as eight tab-separated cells.
            if (gridAssetIntelV28 == null || gridAssetIntelV28.SelectedRows.Count == 0) return;
            DataGridViewRow row = gridAssetIntelV28.SelectedRows[0];
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                if (i > 0) sb.Append("\t");
                sb.Append(Convert.ToString(row.Cells[i].Value));
            }
            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard. The error goes to the status label instead of being raised.
                Clipboard.SetText(sb.ToString());
                lblStatus.Text = "素材分析の選択行をコピーしました。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "コピー失敗: " + ex.Message;
            }
        }

        private void AssetIntelCsvV28_Click(object sender, EventArgs e)
        {
            if (gridAssetIntelV28 == null) return;
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "CSV (*.csv)|*.csv";
            sfd.FileName = "TyranoTagScanner_asset_intelligence.csv";
            if (sfd.ShowDialog() != DialogResult.OK) return;

            StringBuilder sb = new StringBuilder();
            // The header text must stay in the same order as the eight grid columns written below.
            sb.AppendLine("状態,種類,素材,相対パス,静的参照,参照元数,最初の参照,整理安全度");
            foreach (DataGridViewRow row in gridAssetIntelV28.Rows)
            {
                if (row.IsNewRow || !row.Visible) continue;
                for (int i = 0; i < 8; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(CsvEscapeV24(Convert.ToString(row.Cells[i].Value)));
                }
                sb.AppendLine();
            }

            try
            {
                // UTF8Encoding(true) writes a byte order mark so the Japanese text is read as
                // UTF-8.
                File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true));
                lblStatus.Text = "素材分析CSVを出力しました。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("素材分析CSVを保存できませんでした。\r\n" + ex.Message, "CSV出力",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Opens the scenario file of the first use if one can be found, and otherwise opens the
        /// asset file itself.
        /// </summary>
        private void AssetIntel_DoubleClickV28(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || gridAssetIntelV28 == null) return;
            string firstUse = Convert.ToString(gridAssetIntelV28.Rows[e.RowIndex].Cells[6].Value);

            if (!string.IsNullOrWhiteSpace(firstUse))
            {
                // Strips the " (行 N)" suffix added by LoadAssetIntelligenceV28. With pos > 0, a
                // suffix at position 0 or a missing suffix leaves the whole text as the file name.
                int pos = firstUse.LastIndexOf(" (行 ");
                string fname = pos > 0 ? firstUse.Substring(0, pos) : firstUse;
                // The first-use file name is resolved under the project root's scenario folder.
                string spath = Path.Combine(Path.Combine(txtRoot.Text.Trim(), "scenario"), fname);
                if (File.Exists(spath))
                {
                    try
                    {
                        ProcessStartInfo spsi = new ProcessStartInfo();
                        spsi.FileName = spath;
                        spsi.UseShellExecute = true;
                        Process.Start(spsi);
                        // The method returns only after a successful launch. A failed launch drops
                        // through to opening the asset instead.
                        return;
                    }
                    catch
                    {
                    }
                }
            }

            string rel = Convert.ToString(gridAssetIntelV28.Rows[e.RowIndex].Cells[3].Value);
            string path = Path.Combine(txtRoot.Text.Trim(), rel);
            // A missing asset or a failed launch does nothing and shows no message.
            if (!File.Exists(path)) return;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = path;
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses binary units and picks the largest unit the value reaches. For example, 1536 gives
        /// "1.5 KB", 1048576 gives "1.00 MB", and 1023 gives "1023 B".
        /// </summary>
        private string FormatBytesV29(long bytes)
        {
            if (bytes >= 1024L * 1024 * 1024) return string.Format("{0:F2} GB", bytes / (1024.0 * 1024 * 1024));
            if (bytes >= 1024L * 1024) return string.Format("{0:F2} MB", bytes / (1024.0 * 1024));
            if (bytes >= 1024L) return string.Format("{0:F1} KB", bytes / 1024.0);
            return bytes + " B";
        }

        /// <summary>
        /// Reads every row of the asset analysis grid, including rows its filter hides, so the
        /// cleanup list does not depend on that filter.
        /// </summary>
        private void LoadCleanupCandidatesV29()
        {
            if (gridCleanupV29 == null || gridAssetIntelV28 == null) return;

            gridCleanupV29.Rows.Clear();
            int candidate = 0, hold = 0, used = 0;
            long bytes = 0;
            string root = txtRoot.Text.Trim();

            foreach (DataGridViewRow row in gridAssetIntelV28.Rows)
            {
                if (row.IsNewRow) continue;

                string state = Convert.ToString(row.Cells[0].Value);
                string kind = Convert.ToString(row.Cells[1].Value);
                string asset = Convert.ToString(row.Cells[2].Value);
                string rel = Convert.ToString(row.Cells[3].Value);
                string safety = Convert.ToString(row.Cells[7].Value);

                // Any state other than 未参照候補 or 判定保留, including 多重参照, falls to this default and is
                // counted as used.
                string decision = "使用中";
                string reason = "静的参照あり。整理対象外";

                if (state == "未参照候補")
                {
                    decision = "要確認";
                    candidate++;
                    // The reason depends on the safety cell. 低 means some dynamic reference
                    // exists, so the text forbids deletion.
                    reason = safety == "低"
                        ? "静的参照0件。ただし動的参照が存在するため削除禁止・手動確認"
                        : "静的参照0件。プラグイン・JavaScript・ゲーム内生成参照を確認してから判断";
                }
                else if (state == "判定保留")
                {
                    decision = "保留";
                    hold++;
                    reason = "動的参照と一致する可能性あり。削除候補にはしない";
                }
                else
                {
                    used++;
                }

                long size = 0;
                string modified = "";
                string path = Path.Combine(root, rel);
                // A missing file or an I/O error leaves size 0 and an empty date, and the row is
                // still added.
                try
                {
                    if (File.Exists(path))
                    {
                        FileInfo fi = new FileInfo(path);
                        size = fi.Length;
                        modified = fi.LastWriteTime.ToString("yyyy/MM/dd HH:mm");
                    }
                }
                catch
                {
                }
                // Only 要確認 rows add to the candidate total, so held and used assets never count
                // toward the reclaimable size.
                if (decision == "要確認") bytes += size;

                gridCleanupV29.Rows.Add(decision, kind, asset, rel, FormatBytesV29(size), modified, reason);
            }

            ApplyCleanupFilterV29();

            // This label is written after the filter runs, so the load summary replaces the
            // filter's own summary until the next filter change.
            if (lblCleanupStatsV29 != null)
            {
                lblCleanupStatsV29.Text =
                    "整理候補: 要確認 " + candidate + " / 保留 " + hold +
                    " / 使用中 " + used + "　候補容量 " + FormatBytesV29(bytes);
            }
        }

        private void ApplyCleanupFilterV29()
        {
            if (gridCleanupV29 == null) return;
            // A missing combo or no selection falls back to 候補のみ, which shows only 要確認 rows.
            string filter = cmbCleanupFilterV29 != null && cmbCleanupFilterV29.SelectedItem != null
                ? cmbCleanupFilterV29.SelectedItem.ToString()
                : "候補のみ";
            string search = txtCleanupSearchV29 != null ? txtCleanupSearchV29.Text.Trim() : "";
            int visible = 0, all = 0, candidate = 0;

            foreach (DataGridViewRow row in gridCleanupV29.Rows)
            {
                if (row.IsNewRow) continue;
                all++;
                string state = Convert.ToString(row.Cells[0].Value);
                string text = "";
                // Searches columns 1 to 7. The decision column is left out and handled by the
                // filter instead.
                for (int i = 1; i < 7; i++) text += " " + Convert.ToString(row.Cells[i].Value);

                bool filterMatch;
                if (filter == "すべて") filterMatch = true;
                else if (filter == "候補のみ") filterMatch = state == "要確認";
                else filterMatch = filter == "候補＋保留" && (state == "要確認" || state == "保留");

                bool searchMatch = search.Length == 0 ||
                    text.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;

                row.Visible = filterMatch && searchMatch;
                if (row.Visible)
                {
                    visible++;
                    // The candidate count includes only visible 要確認 rows, so it drops when the
                    // search hides some of them.
                    if (state == "要確認") candidate++;
                }
            }

            if (lblCleanupStatsV29 != null)
            {
                lblCleanupStatsV29.Text =
                    "整理候補: 表示 " + visible + "/" + all + "件（要確認 " + candidate + "件） ※この画面から削除は行いません";
            }
        }

        private void CleanupFilterV29_Changed(object sender, EventArgs e)
        {
            ApplyCleanupFilterV29();
        }

        /// <summary>
        /// Returns "" when nothing is selected or the path cell is blank, and callers treat that as
        /// "do nothing". The path is not checked for existence here.
        /// </summary>
        private string SelectedCleanupPathV29()
        {
            if (gridCleanupV29 == null || gridCleanupV29.SelectedRows.Count == 0) return "";
            string rel = Convert.ToString(gridCleanupV29.SelectedRows[0].Cells[3].Value);
            if (string.IsNullOrWhiteSpace(rel)) return "";
            return Path.Combine(txtRoot.Text.Trim(), rel);
        }

        private void CleanupCopyV29_Click(object sender, EventArgs e)
        {
            if (gridCleanupV29 == null || gridCleanupV29.SelectedRows.Count == 0) return;
            DataGridViewRow row = gridCleanupV29.SelectedRows[0];
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 7; i++)
            {
                if (i > 0) sb.Append("\t");
                sb.Append(Convert.ToString(row.Cells[i].Value));
            }
            try
            {
                Clipboard.SetText(sb.ToString());
                lblStatus.Text = "整理候補の選択行をコピーしました。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "コピー失敗: " + ex.Message;
            }
        }

        private void CleanupOpenV29_Click(object sender, EventArgs e)
        {
            string path = SelectedCleanupPathV29();
            // Opening goes through the shell, so the file's associated program is used.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = path;
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "素材を開けませんでした: " + ex.Message;
            }
        }

        private void CleanupFolderV29_Click(object sender, EventArgs e)
        {
            string path = SelectedCleanupPathV29();
            if (string.IsNullOrWhiteSpace(path)) return;
            // Opens the folder that contains the asset, not the asset itself, and does nothing if
            // that folder is missing.
            string folder = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = folder;
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "フォルダを開けませんでした: " + ex.Message;
            }
        }

        private void CleanupCsvV29_Click(object sender, EventArgs e)
        {
            if (gridCleanupV29 == null) return;
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "CSV (*.csv)|*.csv";
            sfd.FileName = "TyranoTagScanner_cleanup_candidates.csv";
            if (sfd.ShowDialog() != DialogResult.OK) return;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("判定,種類,素材,相対パス,サイズ,更新日時,根拠・注意");
            foreach (DataGridViewRow row in gridCleanupV29.Rows)
            {
                // As with the asset CSV, rows hidden by the current filter or search are left out
                // of the file.
                if (row.IsNewRow || !row.Visible) continue;
                for (int i = 0; i < 7; i++)
                {
                    if (i > 0) sb.Append(",");
                    sb.Append(CsvEscapeV24(Convert.ToString(row.Cells[i].Value)));
                }
                sb.AppendLine();
            }

            try
            {
                File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true));
                lblStatus.Text = "整理候補CSVを出力しました。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("整理候補CSVを保存できませんでした。\r\n" + ex.Message, "CSV出力",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void Cleanup_DoubleClickV29(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || gridCleanupV29 == null) return;
            // Selects the clicked row alone so that SelectedCleanupPathV29 returns its path. The
            // open handler then runs with null arguments, which it never reads.
            gridCleanupV29.ClearSelection();
            gridCleanupV29.Rows[e.RowIndex].Selected = true;
            CleanupOpenV29_Click(null, null);
        }

        /// <summary>
        /// Returns the text between storage=" and the next quote. For example, [bg
        /// storage="room.jpg"] gives room.jpg.
        /// </summary>
        private string ExtractStorageV25(string detail)
        {
            if (string.IsNullOrEmpty(detail)) return "";
            int i = detail.IndexOf("storage=\"", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            // Nine is the length of storage=" and moves the index to the first character of the
            // value.
            i += 9;
            int j = detail.IndexOf("\"", i);
            // A missing closing quote gives -1 and an empty value gives j == i, and both return
            // "".
            if (j <= i) return "";
            return detail.Substring(i, j - i);
        }

        private bool CatalogContainsResourceV25(string resource)
        {
            if (string.IsNullOrWhiteSpace(resource) || gridAssetCatalogV24 == null) return false;
            // Slashes are turned into backslashes and the text is lowercased so the comparison
            // ignores separator style and case.
            string rn = resource.Replace("/", "\\").Trim().ToLowerInvariant();
            string rf = Path.GetFileName(rn);
            foreach (DataGridViewRow row in gridAssetCatalogV24.Rows)
            {
                if (row.IsNewRow) continue;
                string rel = Convert.ToString(row.Cells[2].Value).Replace("/", "\\").ToLowerInvariant();
                string file = Convert.ToString(row.Cells[1].Value).ToLowerInvariant();
                // A resource containing a folder must match the end of a catalog path, so
                // bg/room.jpg matches any path ending in bg\room.jpg. A bare name must equal the
                // catalog file name exactly.
                bool match = rn.Contains("\\") ? rel.EndsWith(rn) : file == rf;
                if (match) return true;
            }
            return false;
        }
    }
}
