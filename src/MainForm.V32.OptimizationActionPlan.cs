/*
 * Builds the optimization and action-plan views from grids that other scans have already filled.
 * LoadOptimizationV32 reads the asset catalog grid and lists large files that have no static
 * references, using counts from the asset-intel grid. It also groups byte-identical files with a
 * union-find over file lengths and FilesEqualV31. LoadActionPlanV33 reads the problems, priority
 * and duplicate-group grids and merges their rows into one A/B/C action grid, so it only shows B
 * and C rows after LoadOptimizationV32 has run. Sorting moves rows in place by a byte count stored
 * in a cell Tag.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the action grid from scratch, so rows from a previous run never remain. Each
        /// source grid is optional, and a missing one just contributes zero rows to its category.
        /// </summary>
        private void LoadActionPlanV33()
        {
            if (gridActionPlanV33 == null) return;
            gridActionPlanV33.Rows.Clear();
            // a, b and c count rows of categories A, B and C. dup sums the byte totals parsed from
            // the duplicate grid.
            int a = 0, b = 0, c = 0;
            long dup = 0;

            // 問題
            if (gridProblems != null)
            {
                foreach (DataGridViewRow r in gridProblems.Rows)
                {
                    if (r.IsNewRow) continue;
                    string level = Convert.ToString(r.Cells[0].Value);
                    string file = Convert.ToString(r.Cells[1].Value);
                    string msg = Convert.ToString(r.Cells[2].Value);
                    string show = msg;
                    // Long messages are cut to 90 characters plus "...", so a 120-character
                    // message shows only its first 90. A null message passes through unchanged.
                    if (show != null && show.Length > 90) show = show.Substring(0, 90) + "...";
                    // The open path is built by joining "scenario" with the file cell, while B and
                    // C rows pass their path unchanged.
                    AddActionV33("A", "要修正", show, file, "実行時影響の可能性", "参照先・タグ記述を確認し、欠落素材または記述を修正", Path.Combine("scenario", file));
                    a++;
                }
            }

            // 未参照
            if (gridPriorityV32 != null)
            {
                foreach (DataGridViewRow r in gridPriorityV32.Rows)
                {
                    if (r.IsNewRow) continue;
                    // Cell 2 is the relative path. Cell 3 is the column that LoadOptimizationV32
                    // fills with the formatted file size.
                    string path = Convert.ToString(r.Cells[2].Value);
                    string reason = Convert.ToString(r.Cells[3].Value);
                    AddActionV33("B", "要確認", Convert.ToString(r.Cells[1].Value), path, reason, "動的参照・プラグイン参照を検索。未参照と確認できた場合のみ整理候補へ", path);
                    b++;
                }
            }

            // 重複
            if (gridDupGroupsV32 != null)
            {
                foreach (DataGridViewRow r in gridDupGroupsV32.Rows)
                {
                    if (r.IsNewRow) continue;
                    // Cell 3 holds every member path joined by " | ". Cell 2 is the column
                    // LoadOptimizationV32 fills with the formatted wasted bytes for the group.
                    string all = Convert.ToString(r.Cells[3].Value);
                    string size = Convert.ToString(r.Cells[2].Value);
                    string first = all;
                    // Only the text before the first " | " becomes the open target. A separator at
                    // index 0 is ignored, because sep must be positive.
                    int sep = first == null ? -1 : first.IndexOf(" | ");
                    if (sep > 0) first = first.Substring(0, sep);
                    AddActionV33("C", "整理候補", "完全一致 " + Convert.ToString(r.Cells[0].Value) + "個", all, size, "参照関係を確認して代表1ファイルへ統合。自動削除はしない", first);
                    c++;
                    try
                    {
                        // Turns the formatted size text back into bytes. For example, "1.5 MB" is
                        // stripped to "1.5" and adds 1.5*1024*1024 = 1572864. Text that does not
                        // parse adds 0. A null size throws here, and the empty catch swallows it.
                        var sizeText = size.ToUpperInvariant();
                        double n = 0;
                        string numberText = sizeText.Replace("GB", "").Replace("MB", "").Replace("KB", "").Replace("B", "").Trim();
                        double.TryParse(numberText, out n);
                        // GB is tested before MB and KB, and a plain "B" is handled last, because
                        // the unit letters were all stripped from numberText above.
                        if (sizeText.Contains("GB")) dup += (long)(n * 1024 * 1024 * 1024);
                        else if (sizeText.Contains("MB")) dup += (long)(n * 1024 * 1024);
                        else if (sizeText.Contains("KB")) dup += (long)(n * 1024);
                        else dup += (long)n;
                    }
                    catch { }
                }
            }

            // The filter runs after sorting so that visibility is applied to the rebuilt rows.
            SortActionPlanV33();
            lblActionSummaryV33.Text =
                "対応プラン: A 要修正 " + a + "件 ｜ B 要確認 " + b + "件 ｜ C 整理候補 " + c +
                "件 ｜ 重複の理論削減 " + FormatBytesV29(dup) + "　※B/Cは削除確定ではありません";
            ApplyActionFilterV33();
        }

        /// <summary>
        /// Shows or hides each action row and never removes any. Cell 1, the category label, must
        /// equal the combo selection unless "すべて" is selected or the combo is absent. If nothing is
        /// selected, the selection becomes an empty string.
        /// </summary>
        private void ApplyActionFilterV33()
        {
            if (gridActionPlanV33 == null) return;
            string f = cmbActionFilterV33 == null ? "すべて" : Convert.ToString(cmbActionFilterV33.SelectedItem);
            string q = txtActionSearchV33 == null ? "" : txtActionSearchV33.Text.Trim().ToLowerInvariant();
            foreach (DataGridViewRow r in gridActionPlanV33.Rows)
            {
                if (r.IsNewRow) continue;
                string p = Convert.ToString(r.Cells[1].Value);
                bool show = (f == "すべて" || p == f);
                if (show && !string.IsNullOrWhiteSpace(q))
                {
                    string all = "";
                    // Every cell is joined with a leading space and matched case-insensitively. A
                    // query that contains a space can therefore match across two adjacent cells.
                    for (int i = 0; i < gridActionPlanV33.Columns.Count; i++) all += " " + Convert.ToString(r.Cells[i].Value);
                    show = all.ToLowerInvariant().Contains(q);
                }
                r.Visible = show;
            }
        }

        private void ActionFilterV33_Changed(object sender, EventArgs e) { ApplyActionFilterV33(); }
        private void ActionCsvV33_Click(object sender, EventArgs e)
        {
            // Writes every row of the action grid through the shared CSV exporter, using this
            // default file name.
            ExportGridV30(gridActionPlanV33, "TyranoTagScanner_action_plan.csv");
        }
        /// <summary>
        /// Copies tab-separated text to the clipboard: the header line, then only rows that are
        /// visible under the current filter.
        /// </summary>
        private void ActionCopyV33_Click(object sender, EventArgs e)
        {
            if (gridActionPlanV33 == null) return;
            string text = "";
            foreach (DataGridViewColumn c in gridActionPlanV33.Columns)
            {
                if (text.Length > 0) text += "\t";
                text += c.HeaderText;
            }
            text += Environment.NewLine;
            foreach (DataGridViewRow r in gridActionPlanV33.Rows)
            {
                if (r.IsNewRow || !r.Visible) continue;
                for (int i = 0; i < gridActionPlanV33.Columns.Count; i++)
                {
                    if (i > 0) text += "\t";
                    text += Convert.ToString(r.Cells[i].Value);
                }
                text += Environment.NewLine;
            }
            // With no columns, the text is only the newline, so nothing is copied.
            if (text.Length > 2) Clipboard.SetText(text);
        }

        private void ActionPlan_DoubleClickV33(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            // The open target comes from the row Tag, not from a cell. A Tag that is not a string
            // yields null and nothing opens.
            string p = gridActionPlanV33.Rows[e.RowIndex].Tag as string;
            if (!string.IsNullOrWhiteSpace(p))
            {
                // Cuts a trailing " (行" suffix, so "a.ks (行 12)" opens "a.ks".
                int i = p.IndexOf(" (行");
                if (i > 0) p = p.Substring(0, i);
                OpenRelativeV31(p);
            }
        }


        /// <summary>
        /// Returns the highest count in cell 4 among asset-intel rows whose path in cell 3 matches
        /// rel. Paths are compared with backslashes and in lowercase. A row also matches on file
        /// name alone, so "bg/room.jpg" matches "fg\room.jpg". An unparsable count reads as 0.
        /// </summary>
        private int StaticRefCountForPathV32(string rel)
        {
            if (gridAssetIntelV28 == null || string.IsNullOrWhiteSpace(rel)) return 0;
            string key = rel.Replace("/", "\\").ToLowerInvariant();
            string name = Path.GetFileName(rel).ToLowerInvariant();
            int best = 0;
            foreach (DataGridViewRow r in gridAssetIntelV28.Rows)
            {
                if (r.IsNewRow) continue;
                string p = Convert.ToString(r.Cells[3].Value);
                if (string.IsNullOrWhiteSpace(p)) continue;
                string k = p.Replace("/", "\\").ToLowerInvariant();
                if (k == key || (Path.GetFileName(k) == name))
                {
                    int c = 0;
                    int.TryParse(Convert.ToString(r.Cells[4].Value), out c);
                    if (c > best) best = c;
                }
            }
            return best;
        }

        /// <summary>
        /// Sorts in place in descending order by the byte length kept in cell 3's Tag. A missing
        /// Tag counts as 0.
        /// </summary>
        private void SortPriorityV32()
        {
            if (gridPriorityV32 == null) return;
            for (int i = 0; i < gridPriorityV32.Rows.Count - 1; i++)
                for (int j = i + 1; j < gridPriorityV32.Rows.Count; j++)
                {
                    long a = gridPriorityV32.Rows[i].Cells[3].Tag == null ? 0 : Convert.ToInt64(gridPriorityV32.Rows[i].Cells[3].Tag);
                    long b = gridPriorityV32.Rows[j].Cells[3].Tag == null ? 0 : Convert.ToInt64(gridPriorityV32.Rows[j].Cells[3].Tag);
                    if (b > a)
                    {
                        // A cloned row carries no cell values, so both Value and Tag are copied
                        // before the original is removed. Removing at j and inserting at i leaves
                        // the former j+1 at j+1, so no row is skipped.
                        var c = (DataGridViewRow)gridPriorityV32.Rows[j].Clone();
                        for (int k = 0; k < gridPriorityV32.Columns.Count; k++) { c.Cells[k].Value = gridPriorityV32.Rows[j].Cells[k].Value; c.Cells[k].Tag = gridPriorityV32.Rows[j].Cells[k].Tag; }
                        gridPriorityV32.Rows.RemoveAt(j);
                        gridPriorityV32.Rows.Insert(i, c);
                    }
                }
        }

        private void LoadOptimizationV32()
        {
            if (gridPriorityV32 == null || gridDupGroupsV32 == null || gridAssetCatalogV24 == null) return;
            gridPriorityV32.Rows.Clear(); gridDupGroupsV32.Rows.Clear();
            string root = txtRoot.Text.Trim();
            // The MB setting becomes bytes, so 5 gives 5242880.
            long minBytes = Convert.ToInt64(numPriorityMBV32.Value) * 1024L * 1024L;
            long priMB = 0; int priCount = 0;
            foreach (DataGridViewRow r in gridAssetCatalogV24.Rows)
            {
                if (r.IsNewRow) continue;
                string rel = Convert.ToString(r.Cells[2].Value);
                if (string.IsNullOrWhiteSpace(rel)) continue;
                try
                {
                    string path = Path.Combine(root, rel);
                    if (!File.Exists(path)) continue;
                    var fi = new FileInfo(path);
                    int refs = StaticRefCountForPathV32(rel);
                    // refs is also 0 when the asset-intel grid is missing, so every large file
                    // qualifies in that case.
                    if (fi.Length >= minBytes && refs == 0)
                    {
                        int idx = gridPriorityV32.Rows.Add(Convert.ToString(r.Cells[0].Value), Convert.ToString(r.Cells[1].Value), rel, FormatBytesV29(fi.Length), refs, "大容量かつ静的参照0。動的参照・プラグイン参照を確認してください");
                        // The raw length goes into the Tag because the visible text is formatted
                        // and cannot be ordered numerically. priMB accumulates bytes.
                        gridPriorityV32.Rows[idx].Cells[3].Tag = fi.Length;
                        priMB += fi.Length; priCount++;
                    }
                }
                catch { }
            }
            SortPriorityV32();
            lblPriorityV32.Text = numPriorityMBV32.Value + " MB以上・静的参照0: " + priCount + "ファイル / " + FormatBytesV29(priMB);

            int n = gridAssetCatalogV24.Rows.Count;
            // Every index becomes its own root before the new-row check. A skipped slot keeps a
            // null path and length 0, and is never grouped.
            int[] parent = new int[n]; long[] lengths = new long[n]; string[] rels = new string[n];
            for (int i = 0; i < n; i++)
            {
                parent[i] = i;
                var ar = gridAssetCatalogV24.Rows[i];
                if (ar.IsNewRow) continue;
                rels[i] = Convert.ToString(ar.Cells[2].Value);
                try
                {
                    string p = Path.Combine(root, rels[i]);
                    // A missing or unreadable file keeps length 0, so the loop below excludes it.
                    if (File.Exists(p)) lengths[i] = new FileInfo(p).Length;
                }
                catch { }
            }
            for (int i = 0; i < n; i++)
            {
                if (string.IsNullOrWhiteSpace(rels[i]) || lengths[i] <= 0) continue;
                for (int j = i + 1; j < n; j++)
                {
                    // Contents are compared only for files of equal, positive length, which keeps
                    // the byte-level reads few.
                    if (string.IsNullOrWhiteSpace(rels[j]) || lengths[i] != lengths[j]) continue;
                    // Roots are found by walking parent links without compression. Files that
                    // already share a root are not read again. If A, B and C are identical, B and
                    // C join A, and the later B–C pair is skipped.
                    int ri = i; while (parent[ri] != ri) ri = parent[ri];
                    int rj = j; while (parent[rj] != rj) rj = parent[rj];
                    if (ri == rj) continue;
                    string ai = Path.Combine(root, rels[i]), aj = Path.Combine(root, rels[j]);
                    if (FilesEqualV31(ai, aj)) parent[rj] = ri;
                }
            }
            int dupGroups = 0; long dupMB = 0;
            // Each root collects its members by walking every index back to its root. All members
            // have the same length, so size is any one of them.
            for (int i = 0; i < n; i++)
            {
                int root2 = i; while (parent[root2] != root2) root2 = parent[root2];
                if (root2 != i) continue;
                int count = 0; string all = ""; long size = 0;
                for (int j = 0; j < n; j++)
                {
                    int rr = j; while (parent[rr] != rr) rr = parent[rr];
                    if (rr == i && !string.IsNullOrWhiteSpace(rels[j]))
                    {
                        count++; size = lengths[j];
                        if (all.Length > 0) all += " | ";
                        all += rels[j];
                    }
                }
                if (count > 1)
                {
                    // All copies but one are counted as reclaimable, so three copies of a 2 MB
                    // file give 4 MB.
                    long wasted = size * (count - 1);
                    gridDupGroupsV32.Rows.Add(count, FormatBytesV29(size), FormatBytesV29(wasted), all, "内容は完全一致。参照関係を確認してから手動整理");
                    dupGroups++; dupMB += wasted;
                }
            }
            lblDupGroupsV32.Text = "完全重複: " + dupGroups + "グループ / 理論上の削減可能容量 " + FormatBytesV29(dupMB);
            lblOptimizeStatsV32.Text = "最適化サマリー　優先確認 " + priCount + "件 (" + FormatBytesV29(priMB) + ")　｜　完全重複 " + dupGroups + "グループ　｜　理論削減可能 " + FormatBytesV29(dupMB) + "　※自動削除なし";
        }
        private void RefreshOptimizeV32_Click(object sender, EventArgs e) { LoadOptimizationV32(); lblStatus.Text = "最適化センターを再集計しました。"; }
        private void PriorityCsvV32_Click(object sender, EventArgs e) { ExportGridV30(gridPriorityV32, "TyranoTagScanner_priority_candidates.csv"); }
        private void DupGroupsCsvV32_Click(object sender, EventArgs e) { ExportGridV30(gridDupGroupsV32, "TyranoTagScanner_duplicate_groups.csv"); }
        /// <summary>
        /// Opens the relative path from cell 2 of the double-clicked priority row. Header clicks
        /// (row -1) are ignored.
        /// </summary>
        private void Priority_DoubleClickV32(object sender, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) { var c = gridPriorityV32.Rows[e.RowIndex].Cells; OpenRelativeV31(Convert.ToString(c[2].Value)); } }

        // v31.0 重複グループ
        private bool FilesEqualV31(string a, string b)
        {
            // Any exception, such as a locked or vanished file, yields false, so an unreadable
            // file is never reported as a duplicate. FileShare.ReadWrite lets files that are open
            // elsewhere still be read.
            try
            {
                var ia = new FileInfo(a); var ib = new FileInfo(b);
                if (ia.Length != ib.Length) return false;
                using (var fs1 = File.Open(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var fs2 = File.Open(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Compares the files in 64 KiB chunks. A read count that differs between the
                    // two files is reported as unequal, and two zero-length reads mean both ended
                    // together with equal content.
                    byte[] b1 = new byte[65536], b2 = new byte[65536];
                    while (true)
                    {
                        int c1 = fs1.Read(b1, 0, b1.Length), c2 = fs2.Read(b2, 0, b2.Length);
                        if (c1 != c2) return false;
                        if (c1 == 0) return true;
                        for (int i = 0; i < c1; i++) if (b1[i] != b2[i]) return false;
                    }
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// Uses the same clone-remove-insert descending sort as SortPriorityV32, here on the
        /// large-files grid's cell 3 Tag. Grids with fewer than two rows return at once.
        /// </summary>
        private void SortLargeGridV31()
        {
            if (gridLargeFilesV31.Rows.Count < 2) return;
            for (int i = 0; i < gridLargeFilesV31.Rows.Count - 1; i++)
            {
                for (int j = i + 1; j < gridLargeFilesV31.Rows.Count; j++)
                {
                    long a = gridLargeFilesV31.Rows[i].Cells[3].Tag == null ? 0 : Convert.ToInt64(gridLargeFilesV31.Rows[i].Cells[3].Tag);
                    long b = gridLargeFilesV31.Rows[j].Cells[3].Tag == null ? 0 : Convert.ToInt64(gridLargeFilesV31.Rows[j].Cells[3].Tag);
                    if (b > a)
                    {
                        var row = (DataGridViewRow)gridLargeFilesV31.Rows[j].Clone();
                        for (int k = 0; k < gridLargeFilesV31.Columns.Count; k++)
                        {
                            row.Cells[k].Value = gridLargeFilesV31.Rows[j].Cells[k].Value;
                            row.Cells[k].Tag = gridLargeFilesV31.Rows[j].Cells[k].Tag;
                        }
                        gridLargeFilesV31.Rows.RemoveAt(j);
                        gridLargeFilesV31.Rows.Insert(i, row);
                    }
                }
            }
        }
    }
}
