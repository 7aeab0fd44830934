/*
 * Turns scan output into two linked grids. LoadAssetIndexV22 copies a marked block of the report
 * text into the asset index grid. LoadReferenceMatrixV25 then reads every row of that grid, hidden
 * rows included, and marks each referenced storage as present, missing or dynamic in the reference
 * matrix grid, so the index must be loaded first. Each grid has a filter method that sets row
 * visibility and rewrites a stats label, plus handlers that copy rows, export the visible rows to
 * CSV or open the source scenario. Two more methods build a per-project baseline file path from
 * the root folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds the reference matrix from scratch. It reads the asset index grid rather than
        /// the report text, so it only reflects what LoadAssetIndexV22 last put there. Each row is
        /// tallied into exactly one of three counters, so the counters always sum to the number of
        /// rows added.
        /// </summary>
        private void LoadReferenceMatrixV25()
        {
            try
            {
                // With either grid absent, nothing is cleared and the stats label keeps its old
                // text.
                if (gridRefMatrixV25 == null || gridAssetIndexV22 == null) return;
                gridRefMatrixV25.Rows.Clear();
                int existsCount = 0;
                int missingCount = 0;
                int dynamicCount = 0;
                // This loop ignores row visibility, so the matrix covers every indexed reference
                // whatever the asset filter currently hides.
                foreach (DataGridViewRow indexRow in gridAssetIndexV22.Rows)
                {
                    if (indexRow.IsNewRow) continue;
                    // Convert.ToString of a null cell value yields an empty string, so the
                    // Contains checks below never see null.
                    string useKind = Convert.ToString(indexRow.Cells[0].Value);
                    string refFile = Convert.ToString(indexRow.Cells[1].Value);
                    string refLine = Convert.ToString(indexRow.Cells[2].Value);
                    string refBody = Convert.ToString(indexRow.Cells[3].Value);
                    string storage = ExtractStorageV25(refBody);
                    // A body holding any of these ampersand variable prefixes cannot be resolved
                    // statically, so it is classified as dynamic even when a storage name was
                    // extracted.
                    bool dynamic = refBody.Contains("&mp.") || refBody.Contains("&f.") || refBody.Contains("&sf.") || refBody.Contains("&tf.");
                    // This default label covers two cases: a dynamic body, and a body with no
                    // extractable storage. Both count toward dynamicCount.
                    string matchState = "動的/保留";
                    if (dynamic)
                    {
                        dynamicCount++;
                    }
                    else if (!string.IsNullOrEmpty(storage))
                    {
                        if (CatalogContainsResourceV25(storage))
                        {
                            matchState = "存在";
                            existsCount++;
                        }
                        else
                        {
                            matchState = "不足";
                            missingCount++;
                        }
                    }
                    else
                    {
                        // No storage value and no variable prefix still lands in the
                        // dynamic/pending bucket instead of being treated as missing.
                        dynamicCount++;
                    }
                    // The column order here (state, kind, storage, file, line, body) is relied on
                    // by the filter, copy, double-click and CSV code, which all index cells by
                    // position.
                    gridRefMatrixV25.Rows.Add(matchState, useKind, storage, refFile, refLine, refBody);
                }
                // The filter writes its own visible/total text into the stats label, and the next
                // statement overwrites it. After a load the label shows the three counts; after
                // any later filter change it shows visible/total.
                ApplyRefMatrixFilterV25();
                if (lblRefMatrixStatsV25 != null)
                    lblRefMatrixStatsV25.Text = string.Format("参照照合: 存在 {0} / 不足 {1} / 動的・保留 {2}", existsCount, missingCount, dynamicCount);
            }
            catch (Exception ex)
            {
                // Any exception leaves whatever rows were added before the failure in the grid.
                lblStatus.Text = "参照照合の生成に失敗しました: " + ex.Message;
                WriteCrashLog("LoadReferenceMatrixV25", ex);
            }
        }
        /// <summary>
        /// A row stays visible only if it matches both the state dropdown and the search term. For
        /// example, state "不足" with term "BGM" shows only missing rows whose kind, storage, file,
        /// line or body contains "bgm" in any letter case.
        /// </summary>
        private void ApplyRefMatrixFilterV25()
        {
            if (gridRefMatrixV25 == null) return;
            // A missing combo box or no selection behaves like the "すべて" (all) choice, which
            // disables the state check.
            string state = cmbRefMatrixStateV25 == null || cmbRefMatrixStateV25.SelectedItem == null ? "すべて" : cmbRefMatrixStateV25.SelectedItem.ToString();
            string term = txtRefMatrixSearchV25 == null ? "" : txtRefMatrixSearchV25.Text.Trim();
            int visible = 0, total = 0;
            foreach (DataGridViewRow row in gridRefMatrixV25.Rows)
            {
                if (row.IsNewRow) continue;
                total++;
                string rowState = Convert.ToString(row.Cells[0].Value);
                // Cells 1 to 5 are joined with spaces so one term can hit any column. A term
                // containing a space may then also match across two adjacent columns.
                string haystack = Convert.ToString(row.Cells[1].Value) + " " + Convert.ToString(row.Cells[2].Value) + " " + Convert.ToString(row.Cells[3].Value) + " " + Convert.ToString(row.Cells[4].Value) + " " + Convert.ToString(row.Cells[5].Value);
                bool matchesState = state == "すべて" || rowState == state;
                bool matchesText = term.Length == 0 || haystack.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                row.Visible = matchesState && matchesText;
                if (row.Visible) visible++;
            }
            if (lblRefMatrixStatsV25 != null)
                lblRefMatrixStatsV25.Text = string.Format("参照照合: 表示 {0}/{1}件", visible, total);
        }
        private void RefMatrixFilterV25_Changed(object sender, EventArgs e) { ApplyRefMatrixFilterV25(); }
        /// <summary>
        /// Copies only the first entry of SelectedRows, as all six cells joined by tabs, so it
        /// pastes into one spreadsheet row.
        /// </summary>
        private void RefMatrixCopyV25_Click(object sender, EventArgs e)
        {
            if (gridRefMatrixV25 == null || gridRefMatrixV25.SelectedRows.Count == 0) return;
            DataGridViewRow row = gridRefMatrixV25.SelectedRows[0];
            string text = Convert.ToString(row.Cells[0].Value) + "\t" + Convert.ToString(row.Cells[1].Value) + "\t" + Convert.ToString(row.Cells[2].Value) + "\t" + Convert.ToString(row.Cells[3].Value) + "\t" + Convert.ToString(row.Cells[4].Value) + "\t" + Convert.ToString(row.Cells[5].Value);
            try { Clipboard.SetText(text); lblStatus.Text = "参照照合の選択行をコピーしました。"; }
            catch (Exception ex) { lblStatus.Text = "コピー失敗: " + ex.Message; }
        }
        /// <summary>
        /// Opens the referencing scenario with the shell's associated application. Cell 3 holds a
        /// path relative to the project's scenario folder.
        /// </summary>
        private void RefMatrixDoubleClickV25(object sender, DataGridViewCellEventArgs e)
        {
            // A negative row index means the header row was double-clicked.
            if (e.RowIndex < 0) return;
            string refFile = Convert.ToString(gridRefMatrixV25.Rows[e.RowIndex].Cells[3].Value);
            if (string.IsNullOrWhiteSpace(refFile)) return;
            string path = Path.Combine(txtRoot.Text, Path.Combine("scenario", refFile));
            // A file that doesn't exist is skipped silently; unlike the asset index double-click,
            // no status is shown.
            if (!File.Exists(path)) return;
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(path);
                psi.UseShellExecute = true;
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex) { lblStatus.Text = "参照元を開けませんでした: " + ex.Message; }
        }
        /// <summary>
        /// Exports only rows currently visible, so the CSV mirrors the active filter. Cells go
        /// through CsvEscapeV24 in grid column order under a fixed Japanese header.
        /// </summary>
        private void RefMatrixCsvV25_Click(object sender, EventArgs e)
        {
            if (gridRefMatrixV25 == null) return;
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV (*.csv)|*.csv";
                dialog.FileName = "TyranoTag_reference_matrix.csv";
                if (dialog.ShowDialog() != DialogResult.OK) return;
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("状態,種類,参照素材,参照元,行,内容");
                    foreach (DataGridViewRow row in gridRefMatrixV25.Rows)
                    {
                        if (row.IsNewRow || !row.Visible) continue;
                        for (int i = 0; i < 6; i++)
                        {
                            if (i > 0) sb.Append(",");
                            sb.Append(CsvEscapeV24(Convert.ToString(row.Cells[i].Value)));
                        }
                        sb.AppendLine();
                    }
                    // UTF8Encoding(true) makes WriteAllText emit a UTF-8 byte order mark at the
                    // start of the file.
                    File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
                    lblStatus.Text = "参照照合CSVを出力しました。";
                }
                catch (Exception ex)
                {
                    MessageBox.Show("参照照合CSVを保存できませんでした。\r\n" + ex.Message, "CSV出力", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Parses the block between the begin and end markers of the report text. Each line has the
        /// form mark, tab, file, tab, line, tab, body.
        /// </summary>
        private void LoadAssetIndexV22(string all)
        {
            try
            {
                if (gridAssetIndexV22 == null) return;
                gridAssetIndexV22.Rows.Clear();
                int start = all.IndexOf("=== V22_ASSET_INDEX_BEGIN ===");
                int end = all.IndexOf("=== V22_ASSET_INDEX_END ===");
                // If either marker is missing, or the end marker comes first, the grid stays empty
                // and the count shows zero.
                if (start < 0 || end <= start)
                {
                    if (lblAssetIndexCountV22 != null) lblAssetIndexCountV22.Text = "0件";
                    return;
                }
                // Skips the rest of the begin-marker line, so the block starts on the first data
                // line.
                start = all.IndexOf("\n", start);
                if (start < 0) return;
                start = start + 1;
                string block = all.Substring(start, end - start);
                // Splitting on '\n' alone and trimming a trailing '\r' per line handles both LF
                // and CRLF text. Blank lines are dropped by RemoveEmptyEntries.
                string[] lines = block.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string raw in lines)
                {
                    string line = raw;
                    if (line.EndsWith("\r")) line = line.Substring(0, line.Length - 1);
                    string[] cols = line.Split('	');
                    // Lines with fewer than four tab-separated fields are skipped rather than
                    // added with empty cells.
                    if (cols.Length < 4) continue;
                    // The first field only picks between two labels: "□" gives the missing SE/BGM
                    // label, and any other mark gives the static asset/transition label.
                    string state = cols[0] == "□" ? "不足SE/BGM" : "静的素材/遷移";
                    StringBuilder rest = new StringBuilder();
                    // Fields from index 3 on are re-joined with tabs, so a body containing tabs
                    // survives intact. For example, fields file, 12, p, q yield the body
                    // "p<tab>q".
                    for (int i = 3; i < cols.Length; i++)
                    {
                        if (i > 3) rest.Append("	");
                        rest.Append(cols[i]);
                    }
                    gridAssetIndexV22.Rows.Add(state, cols[1], cols[2], rest.ToString());
                }
                // Reapplies the current filter right away, so new rows respect the dropdown,
                // search box and problems checkbox.
                ApplyAssetIndexFilterV22();
            }
            catch (Exception ex)
            {
                lblStatus.Text = "素材参照DBの生成に失敗しました: " + ex.Message;
                WriteCrashLog("LoadAssetIndexV22", ex);
            }
        }

        /// <summary>
        /// Three conditions must all hold for a row to be shown: the state dropdown, a
        /// case-insensitive search over file, line and body, and the problems-only checkbox. Both
        /// labels are recounted from the visible rows on every call.
        /// </summary>
        private void ApplyAssetIndexFilterV22()
        {
            if (gridAssetIndexV22 == null) return;
            string selected = cmbAssetIndexFilterV22 != null && cmbAssetIndexFilterV22.SelectedItem != null ? cmbAssetIndexFilterV22.SelectedItem.ToString() : "すべて";
            string term = txtAssetIndexSearchV22 != null ? txtAssetIndexSearchV22.Text.Trim() : "";
            bool onlyProblems = chkAssetOnlyProblemsV23 != null && chkAssetOnlyProblemsV23.Checked;
            int visible = 0;
            int visibleSound = 0;
            int visibleOther = 0;
            foreach (DataGridViewRow row in gridAssetIndexV22.Rows)
            {
                if (row.IsNewRow) continue;
                string state = Convert.ToString(row.Cells[0].Value);
                string haystack = Convert.ToString(row.Cells[1].Value) + " " + Convert.ToString(row.Cells[2].Value) + " " + Convert.ToString(row.Cells[3].Value);
                bool matchesState = selected == "すべて" || state == selected;
                bool matchesText = term.Length == 0 || haystack.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                // A row counts as a problem if its state text contains any of these four
                // fragments.
                bool isProblem = (state.Contains("不足") || state.Contains("静的素材") || state.Contains("遷移") || state.Contains("必須"));
                bool matchesProblem = !onlyProblems || isProblem;
                row.Visible = matchesState && matchesText && matchesProblem;
                if (row.Visible)
                {
                    visible++;
                    // Visible rows split into sound rows (state contains "SE/BGM") and all others,
                    // so visible always equals visibleSound plus visibleOther.
                    if (state.Contains("SE/BGM")) visibleSound++; else visibleOther++;
                }
            }
            if (lblAssetIndexCountV22 != null) lblAssetIndexCountV22.Text = string.Format("{0}件", visible);
            if (lblAssetDbStatsV23 != null) lblAssetDbStatsV23.Text = string.Format("参照DB: 表示 {0} / 音声 {1} / その他 {2}", visible, visibleSound, visibleOther);
        }
        /// <summary>
        /// Copies the location as "file (行 N)", for example "a.ks (行 12)". The line suffix is
        /// dropped when the line cell is blank.
        /// </summary>
        private void CopyAssetLocationV23_Click(object sender, EventArgs e)
        {
            if (gridAssetIndexV22 == null || gridAssetIndexV22.SelectedRows.Count == 0) return;
            DataGridViewRow row = gridAssetIndexV22.SelectedRows[0];
            string refFile = Convert.ToString(row.Cells[1].Value);
            string refLine = Convert.ToString(row.Cells[2].Value);
            if (string.IsNullOrWhiteSpace(refFile)) return;
            string text = refFile + (string.IsNullOrWhiteSpace(refLine) ? "" : " (行 " + refLine + ")");
            try { Clipboard.SetText(text); lblStatus.Text = "参照場所をコピーしました。"; }
            catch (Exception ex) { lblStatus.Text = "コピー失敗: " + ex.Message; }
        }
        /// <summary>
        /// Copies every visible row as four tab-separated cells, one row per line. When no row is
        /// visible, nothing is copied.
        /// </summary>
        private void CopyAllAssetRefsV23_Click(object sender, EventArgs e)
        {
            if (gridAssetIndexV22 == null) return;
            var sb = new StringBuilder();
            foreach (DataGridViewRow row in gridAssetIndexV22.Rows)
            {
                if (row.IsNewRow || !row.Visible) continue;
                sb.Append(Convert.ToString(row.Cells[0].Value)).Append("\t").Append(Convert.ToString(row.Cells[1].Value)).Append("\t").Append(Convert.ToString(row.Cells[2].Value)).Append("\t").Append(Convert.ToString(row.Cells[3].Value)).AppendLine();
            }
            if (sb.Length == 0) return;
            try { Clipboard.SetText(sb.ToString()); lblStatus.Text = "表示中の素材参照をコピーしました。"; }
            catch (Exception ex) { lblStatus.Text = "コピー失敗: " + ex.Message; }
        }

        /// <summary>
        /// Runs for each cell as it is formatted: every cell's tooltip shows the full body from
        /// column 3, and rows whose state contains "不足" get bold text.
        /// </summary>
        private void AssetGridV23_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            DataGridViewRow row = gridAssetIndexV22.Rows[e.RowIndex];
            string state = Convert.ToString(row.Cells[0].Value);
            row.Cells[e.ColumnIndex].ToolTipText = Convert.ToString(row.Cells[3].Value);
            // The null check means a bold font is created only once per row instead of on every
            // formatting pass.
            if (state.Contains("不足") && row.DefaultCellStyle.Font == null) row.DefaultCellStyle.Font = new Font(gridAssetIndexV22.Font, FontStyle.Bold);
        }

        private void AssetIndexFilterV22_Changed(object sender, EventArgs e) { ApplyAssetIndexFilterV22(); }
        /// <summary>
        /// The pasted text has three tab-separated parts: state, "file (行 N)", and body.
        /// </summary>
        private void AssetIndexCopyV22_Click(object sender, EventArgs e)
        {
            if (gridAssetIndexV22 == null || gridAssetIndexV22.SelectedRows.Count == 0) return;
            DataGridViewRow row = gridAssetIndexV22.SelectedRows[0];
            string text = Convert.ToString(row.Cells[0].Value) + "	" + Convert.ToString(row.Cells[1].Value) + " (行 " + Convert.ToString(row.Cells[2].Value) + ")	" + Convert.ToString(row.Cells[3].Value);
            try { Clipboard.SetText(text); lblStatus.Text = "素材参照をコピーしました。"; }
            catch (Exception ex) { lblStatus.Text = "コピー失敗: " + ex.Message; }
        }
        /// <summary>
        /// Writes the visible rows as CSV. Every field is wrapped in quotes and embedded quotes are
        /// doubled, so a"b becomes "a""b". Because of that, commas, tabs and line breaks inside a
        /// body stay in one field.
        /// </summary>
        private void AssetIndexCsvV22_Click(object sender, EventArgs e)
        {
            if (gridAssetIndexV22 == null) return;
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSVファイル (*.csv)|*.csv";
                dialog.FileName = "tyrano_asset_index.csv";
                if (dialog.ShowDialog() != DialogResult.OK) return;
                try
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("\"種類\",\"ファイル\",\"行\",\"参照内容\"");
                    foreach (DataGridViewRow row in gridAssetIndexV22.Rows)
                    {
                        if (!row.Visible) continue;
                        string[] values = new string[4];
                        for (int i = 0; i < 4; i++)
                        {
                            string value = Convert.ToString(row.Cells[i].Value);
                            values[i] = "\"" + value.Replace("\"", "\"\"") + "\"";
                        }
                        sb.AppendLine(string.Join(",", values));
                    }
                    File.WriteAllText(dialog.FileName, sb.ToString(), new UTF8Encoding(true));
                    lblStatus.Text = "素材参照CSVを出力しました。";
                }
                catch (Exception ex)
                {
                    MessageBox.Show("CSVを保存できませんでした。\r\n" + ex.Message, "CSV出力", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lblStatus.Text = "素材参照CSVの出力に失敗しました。";
                }
            }
        }
        private void AssetIndexDoubleClickV22(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            string refFile = Convert.ToString(gridAssetIndexV22.Rows[e.RowIndex].Cells[1].Value);
            // An empty root makes the scenario path meaningless, so the handler stops before
            // building it.
            if (string.IsNullOrEmpty(refFile) || string.IsNullOrEmpty(txtRoot.Text)) return;
            string path = System.IO.Path.Combine(txtRoot.Text, "scenario");
            path = System.IO.Path.Combine(path, refFile);
            if (System.IO.File.Exists(path))
            {
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo(path);
                    psi.UseShellExecute = true;
                    System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("シナリオファイルを開けませんでした。\r\n" + ex.Message, "素材参照", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else lblStatus.Text = "参照元シナリオが見つかりません: " + refFile;
        }

        /// <summary>
        /// Maps the project root to a stable key using 32-bit FNV-1a over the trimmed, lower-cased
        /// path, one UTF-16 char at a time. Paths differing only in case or surrounding spaces
        /// therefore share one key.
        /// </summary>
        private string ProjectKeyV43()
        {
            string root = txtRoot == null ? "" : txtRoot.Text.Trim().ToLowerInvariant();
            // With no root entered, every such session shares the fixed key "default".
            if (string.IsNullOrWhiteSpace(root)) return "default";
            uint hash = 2166136261u;
            // The uint multiply wraps modulo 2^32 in the default unchecked context, keeping the
            // hash within 32 bits.
            foreach (char c in root) { hash ^= c; hash *= 16777619u; }
            // "X8" pads to eight uppercase hex digits; for example, 0x1A2B becomes "00001A2B".
            return hash.ToString("X8");
        }
        /// <summary>
        /// Returns the per-project baseline CSV under the user's local application data. It creates
        /// the baselines folder first, so callers can write to the path directly.
        /// </summary>
        private string BaselinePathV43()
        {
            string root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
            root = System.IO.Path.Combine(root, "baselines");
            if (!System.IO.Directory.Exists(root)) System.IO.Directory.CreateDirectory(root);
            return System.IO.Path.Combine(root, "baseline_" + ProjectKeyV43() + ".csv");
        }
    }
}
