/*
 * Builds two grid views from a tab-separated reference ledger that sits between begin and end
 * marker lines inside a larger text. The usage view joins the parsed references against rows
 * already loaded into the asset catalog grid, so that grid must be filled before
 * LoadUsageLedgerV26 runs. The trace view lists every parsed entry. Each loader fills its grid and
 * then runs its filter, which hides rows by state, kind and a case-insensitive search. The copy,
 * CSV and double-click handlers read cells by fixed column index, so they depend on the column
 * order the loaders add.
 */
using System;
using System.Collections.Generic;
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
        /// Opens the catalog row's file with its shell-associated program, joining column 2 (the
        /// relative path) onto the root text box. A header double-click (RowIndex -1) is ignored,
        /// and a path missing on disk is skipped without any message.
        /// </summary>
        private void AssetCatalogDoubleClickV24(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0) return;
            string rel = Convert.ToString(gridAssetCatalogV24.Rows[e.RowIndex].Cells[2].Value); string? path = Path.Combine(txtRoot.Text, rel);
            if (!File.Exists(path)) return;
            try { var psi = new ProcessStartInfo(path); psi.UseShellExecute = true; Process.Start(psi); }
            catch (Exception ex) { lblStatus.Text = "素材を開けませんでした: " + ex.Message; }
        }

        /// <summary>
        /// Always wraps the field in quotes and doubles any embedded quote, so commas and line
        /// breaks stay inside the field; for example a"b becomes "a""b". A null value becomes an
        /// empty quoted field.
        /// </summary>
        private string CsvEscapeV24(string? value)
        {
            if (value == null) return "\"\"";
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        private void AssetCatalogCsvV24_Click(object? sender, EventArgs e)
        {
            if (gridAssetCatalogV24 == null) return;
            var sfd = new SaveFileDialog(); sfd.Filter = "CSV (*.csv)|*.csv"; sfd.FileName = "TyranoTagScanner_asset_catalog.csv"; if (sfd.ShowDialog() != DialogResult.OK) return;
            var sb = new StringBuilder(); sb.AppendLine("種類,ファイル名,相対パス,サイズ,更新日時");
            foreach (DataGridViewRow r in gridAssetCatalogV24.Rows)
            {
                // Rows hidden by a filter are skipped, so the exported file matches what the grid
                // currently shows.
                if (r.IsNewRow || !r.Visible) continue;
                sb.Append(CsvEscapeV24(Convert.ToString(r.Cells[0].Value))).Append(","); sb.Append(CsvEscapeV24(Convert.ToString(r.Cells[1].Value))).Append(","); sb.Append(CsvEscapeV24(Convert.ToString(r.Cells[2].Value))).Append(","); sb.Append(CsvEscapeV24(Convert.ToString(r.Cells[3].Value))).Append(",");
                sb.Append(CsvEscapeV24(Convert.ToString(r.Cells[4].Value))).AppendLine();
            }
            // UTF8Encoding(true) writes a byte order mark ahead of the Japanese header row.
            try { File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); lblStatus.Text = "素材台帳CSVを出力しました。"; }
            catch (Exception ex) { MessageBox.Show("素材台帳CSVを保存できませんでした。\r\n" + ex.Message, "CSV出力", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Returns an empty list for null or empty input, or when either marker is missing.
        /// Otherwise each line between the markers is split on tabs into kind, resource, source
        /// file, line, dynamic flag, and optionally a tag and a resolved path. For example, the
        /// fields bg, room.jpg, first.ks, 12, - give Dynamic false with an empty Tag and Resolved,
        /// because only the exact text DYNAMIC sets the flag.
        /// </summary>
        private List<RefUseV26> ParseReferenceLedgerV26(string? all)
        {
            var refs = new List<RefUseV26>();
            if (string.IsNullOrEmpty(all)) return refs;
            string begin = "=== V26_REFERENCE_LEDGER_BEGIN ===";
            string end = "=== V26_REFERENCE_LEDGER_END ===";
            int beginAt = all.IndexOf(begin, StringComparison.Ordinal);
            if (beginAt < 0) return refs;
            // The search starts at the begin marker, so an end marker that appears earlier in the
            // text is not used.
            int endAt = all.IndexOf(end, beginAt, StringComparison.Ordinal);
            if (endAt < 0) return refs;
            string body = all.Substring(beginAt + begin.Length, endAt - (beginAt + begin.Length));
            // Blank lines are dropped here, and the trailing \r left by CRLF text is trimmed next.
            // A line holding only \r then has a single field and fails the five-field check.
            foreach (var line0 in body.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = line0.TrimEnd(new char[] { '\r' });
                string[] p = line.Split(new char[] { '\t' });
                // Lines with fewer than five fields are skipped without any message.
                if (p.Length < 5) continue;
                var r = new RefUseV26(); r.Kind = p[0]; r.Resource = p[1]; r.File = p[2]; r.Line = p[3]; r.Dynamic = (p[4] == "DYNAMIC");
                r.Tag = (p.Length >= 6 ? p[5] : ""); r.Resolved = (p.Length >= 7 ? p[6] : "");
                refs.Add(r);
            }
            return refs;
        }
        /// <summary>
        /// Turns forward slashes into backslashes, trims, and lowercases, so " BgImage/Room.JPG "
        /// becomes "bgimage\room.jpg". Null or blank input yields "", which callers treat as no
        /// key.
        /// </summary>
        private string NormalizeAssetKeyV26(string? s)
        { if (string.IsNullOrWhiteSpace(s)) return ""; return s.Replace('/', '\\').Trim().ToLowerInvariant(); }

        private void LoadUsageLedgerV26(string? all)
        {
            // Returns without clearing anything if either grid is null.
            if (gridUsageLedgerV26 == null || gridAssetCatalogV24 == null) return;
            gridUsageLedgerV26.Rows.Clear();
            var refs = ParseReferenceLedgerV26(all);

            // 静的参照: 素材ごとの参照件数と最初の参照元
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var firstRef = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var dynTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool hasDynamic = false;
            foreach (var r in refs)
            {
                // The resolved path is preferred. Without one, only the bare file name is used,
                // and since catalog rows are matched by relative path, that key only matches a
                // catalog row whose relative path is the bare name.
                string key = string.IsNullOrWhiteSpace(r.Resolved) ? Path.GetFileName(r.Resource) : r.Resolved;
                string nk = NormalizeAssetKeyV26(key);
                if (r.Dynamic)
                {
                    // 動的参照は内容が文脈依存のため「使用中」と断定しない。判定保留へ留める。
                    hasDynamic = true;
                    // Dynamic references are keyed by the resource's file name. Later they are
                    // compared with the catalog's file-name column, not its relative path.
                    string tok = NormalizeAssetKeyV26(Path.GetFileName(r.Resource));
                    if (tok.Length > 0) dynTokens.Add(tok);
                    continue;
                }
                if (nk.Length == 0) continue;
                // TryGetValue leaves cnt at 0 for a new key, so the first hit stores 1.
                int cnt = 0; counts.TryGetValue(nk, out cnt); counts[nk] = cnt + 1;
                // The first reference in ledger order wins and is stored as the source file plus
                // its line number.
                if (!firstRef.ContainsKey(nk)) firstRef[nk] = r.File + " (行 " + r.Line + ")";
            }

            int inUse = 0, unreferenced = 0, kept = 0;
            foreach (DataGridViewRow cr in gridAssetCatalogV24.Rows)
            {
                if (cr.IsNewRow) continue;
                string kind = Convert.ToString(cr.Cells[0].Value); string file = Convert.ToString(cr.Cells[1].Value);
                string rel = Convert.ToString(cr.Cells[2].Value); string nrel = NormalizeAssetKeyV26(rel);
                int cnt = 0; counts.TryGetValue(nrel, out cnt);
                string state; string where = "";
                // A static count decides first, so an asset that is referenced both statically and
                // dynamically is in use. Only without static hits does a dynamic file-name match
                // make it pending. For example, two static references resolving to
                // bgimage\room.jpg give state in use, count 2, and the first reference's location.
                if (cnt > 0) { state = "使用中"; inUse++; if (firstRef.ContainsKey(nrel)) where = firstRef[nrel]; }
                else if (dynTokens.Contains(NormalizeAssetKeyV26(file))) { state = "判定保留"; kept++; }
                else { state = "未参照候補"; unreferenced++; }
                // Column order is state, kind, file, relative path, static count, first reference.
                // The filter, copy and CSV code index cells by this order.
                gridUsageLedgerV26.Rows.Add(state, kind, file, rel, cnt.ToString(), where);
            }
            ApplyUsageFilterV26();
            // This runs after the filter and overwrites the shown/total text that the filter just
            // wrote. The label keeps these summary counts until the filter runs again.
            if (lblUsageStatsV26 != null) lblUsageStatsV26.Text = string.Format("使用状況: 使用中 {0} / 未参照候補 {1} / 保留 {2}  （動的参照あり:{3}）", inUse, unreferenced, kept, hasDynamic ? "はい" : "いいえ");
        }

        /// <summary>
        /// A row is shown when its state equals the selected item, or when the selection is すべて,
        /// and when the trimmed search text, if any, appears case-insensitively in kind, file,
        /// relative path or first reference. State and count are not searched.
        /// </summary>
        private void ApplyUsageFilterV26()
        {
            if (gridUsageLedgerV26 == null) return;
            // A null combo box or no selection counts as すべて, so every state passes.
            string want = (cmbUsageStateV26 != null && cmbUsageStateV26.SelectedItem != null) ? cmbUsageStateV26.SelectedItem.ToString() : "すべて";
            string search = (txtUsageSearchV26 != null) ? txtUsageSearchV26.Text.Trim() : "";
            int shown = 0, total = 0; string? state = null;
            foreach (DataGridViewRow r in gridUsageLedgerV26.Rows)
            {
                if (r.IsNewRow) continue; total++;
                state = Convert.ToString(r.Cells[0].Value);
                // The columns are joined with spaces, so a search containing a space can match
                // across two adjacent columns.
                string hay = (Convert.ToString(r.Cells[1].Value) ?? "") + " " + (Convert.ToString(r.Cells[2].Value) ?? "") + " " + (Convert.ToString(r.Cells[3].Value) ?? "") + " " + (Convert.ToString(r.Cells[5].Value) ?? "");
                bool ok = (want == "すべて" || state == want);
                if (ok && search.Length > 0 && hay.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) ok = false;
                r.Visible = ok;
                if (ok) shown++;
            }
            if (lblUsageStatsV26 != null) lblUsageStatsV26.Text = string.Format("使用状況: 表示 {0}/{1}ファイル ※未参照候補は削除判定ではありません", shown, total);
        }
        /// <summary>
        /// Sender and arguments are ignored; any change simply reapplies the whole filter.
        /// </summary>
        private void UsageFilterV26_Changed(object? sender, EventArgs e)
        { ApplyUsageFilterV26(); }

        private void UsageCopyV26_Click(object? sender, EventArgs e)
        {
            // Does nothing when no row is selected. Only the row at SelectedRows[0] is copied.
            if (gridUsageLedgerV26 == null || gridUsageLedgerV26.SelectedRows.Count == 0) return;
            DataGridViewRow r = gridUsageLedgerV26.SelectedRows[0];
            string line = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}",
                Convert.ToString(r.Cells[0].Value), Convert.ToString(r.Cells[1].Value), Convert.ToString(r.Cells[2].Value),
                Convert.ToString(r.Cells[3].Value), Convert.ToString(r.Cells[4].Value), Convert.ToString(r.Cells[5].Value));
            // A clipboard failure is shown in the status label instead of a dialog.
            try { Clipboard.SetText(line); lblStatus.Text = "使用状況の選択素材をコピーしました。"; }
            catch (Exception ex) { lblStatus.Text = "コピー失敗: " + ex.Message; }
        }

        private void UsageCsvV26_Click(object? sender, EventArgs e)
        {
            if (gridUsageLedgerV26 == null) return;
            var sfd = new SaveFileDialog(); sfd.Filter = "CSV (*.csv)|*.csv"; sfd.FileName = "TyranoTagScanner_usage_ledger.csv"; if (sfd.ShowDialog() != DialogResult.OK) return;
            var sb = new StringBuilder(); sb.AppendLine("状態,種類,素材,相対パス,静的参照,最初の参照元");
            foreach (DataGridViewRow r in gridUsageLedgerV26.Rows)
            {
                if (r.IsNewRow || !r.Visible) continue;
                // Writes all six columns in grid order and skips hidden rows, so the file matches
                // the current filter.
                for (int c = 0; c < 6; c++) { if (c > 0) sb.Append(","); sb.Append(CsvEscapeV24(Convert.ToString(r.Cells[c].Value))); }
                sb.AppendLine();
            }
            try { File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); lblStatus.Text = "使用状況CSVを出力しました。"; }
            catch (Exception ex) { MessageBox.Show("使用状況CSVを保存できませんでした。\r\n" + ex.Message, "CSV出力", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        /// <summary>
        /// Adds one row per parsed entry with columns mode, kind, tag, resource, resolved path,
        /// source file, line, and counts static and dynamic entries. After the filter runs, the
        /// label is overwritten with these totals.
        /// </summary>
        private void LoadReferenceTraceV27(string? all)
        {
            if (gridRefTraceV27 == null) return;
            gridRefTraceV27.Rows.Clear();
            var refs = ParseReferenceLedgerV26(all);
            int stat = 0, dyn = 0; string? mode = null;
            foreach (var r in refs)
            {
                mode = r.Dynamic ? "動的" : "静的";
                if (r.Dynamic) dyn++; else stat++;
                gridRefTraceV27.Rows.Add(mode, r.Kind, r.Tag, r.Resource, r.Resolved, r.File, r.Line);
            }
            ApplyReferenceTraceFilterV27();
            if (lblRefTraceStatsV27 != null) lblRefTraceStatsV27.Text = string.Format("参照履歴: {0}件（静的 {1} / 動的 {2}）", refs.Count, stat, dyn);
        }

        private void ApplyReferenceTraceFilterV27()
        {
            if (gridRefTraceV27 == null) return;
            // Mode, kind and search are combined with AND, and a null combo box or no selection
            // passes every value.
            string want = (cmbRefTraceStateV27 != null && cmbRefTraceStateV27.SelectedItem != null) ? cmbRefTraceStateV27.SelectedItem.ToString() : "すべて";
            string wantKind = (cmbRefTraceKindV27 != null && cmbRefTraceKindV27.SelectedItem != null) ? cmbRefTraceKindV27.SelectedItem.ToString() : "すべて";
            string search = (txtRefTraceSearchV27 != null) ? txtRefTraceSearchV27.Text.Trim() : "";
            int shown = 0, total = 0; string? mode = null; string? kind = null; string? hay = null;
            foreach (DataGridViewRow r in gridRefTraceV27.Rows)
            {
                if (r.IsNewRow) continue; total++;
                mode = Convert.ToString(r.Cells[0].Value); kind = Convert.ToString(r.Cells[1].Value);
                hay = "";
                // Searches columns 1 to 6, so the static/dynamic mode text is matched only by the
                // mode filter.
                for (int c = 1; c < 7; c++) hay = hay + " " + (Convert.ToString(r.Cells[c].Value) ?? "");
                bool ok = (want == "すべて" || mode == want);
                if (ok && wantKind != "すべて" && kind != wantKind) ok = false;
                if (ok && search.Length > 0 && hay.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) ok = false;
                r.Visible = ok;
                if (ok) shown++;
            }
            if (lblRefTraceStatsV27 != null) lblRefTraceStatsV27.Text = string.Format("参照履歴: 表示 {0}/{1}件", shown, total);
        }
        private void RefTraceFilterV27_Changed(object? sender, EventArgs e)
        { ApplyReferenceTraceFilterV27(); }

        private void RefTraceCopyV27_Click(object? sender, EventArgs e)
        {
            if (gridRefTraceV27 == null || gridRefTraceV27.SelectedRows.Count == 0) return;
            DataGridViewRow r = gridRefTraceV27.SelectedRows[0];
            var sb = new StringBuilder();
            // Copies all seven cells of the first selected row, tab-separated.
            for (int c = 0; c < 7; c++) { if (c > 0) sb.Append("\t"); sb.Append(Convert.ToString(r.Cells[c].Value)); }
            try { Clipboard.SetText(sb.ToString()); lblStatus.Text = "参照履歴の選択行をコピーしました。"; } catch (Exception ex) { lblStatus.Text = "コピー失敗: " + ex.Message; }
        }

        private void RefTraceCsvV27_Click(object? sender, EventArgs e)
        {
            if (gridRefTraceV27 == null) return;
            var sfd = new SaveFileDialog(); sfd.Filter = "CSV (*.csv)|*.csv"; sfd.FileName = "TyranoTagScanner_reference_trace.csv"; if (sfd.ShowDialog() != DialogResult.OK) return;
            var sb = new StringBuilder(); sb.AppendLine("参照,種類,タグ,素材,解決パス,参照元,行");
            foreach (DataGridViewRow r in gridRefTraceV27.Rows)
            {
                if (r.IsNewRow || !r.Visible) continue;
                // Exports the seven trace columns for visible rows only, escaped the same way as
                // the other CSV exports.
                for (int c = 0; c < 7; c++) { if (c > 0) sb.Append(","); sb.Append(CsvEscapeV24(Convert.ToString(r.Cells[c].Value))); }
                sb.AppendLine();
            }
            try { File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); lblStatus.Text = "参照履歴CSVを出力しました。"; }
            catch (Exception ex) { MessageBox.Show("参照履歴CSVを保存できませんでした。\r\n" + ex.Message, "CSV出力", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void RefTrace_DoubleClickV27(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || gridRefTraceV27 == null) return;
            // Column 5 holds the source file, which is resolved under the scenario folder of the
            // trimmed root. Unlike the catalog handler, a missing file here raises a warning
            // dialog.
            string rel = Convert.ToString(gridRefTraceV27.Rows[e.RowIndex].Cells[5].Value);
            string path = Path.Combine(Path.Combine(txtRoot.Text.Trim(), "scenario"), rel);
            if (!File.Exists(path)) { MessageBox.Show(this, "参照元が見つかりません:\r\n" + path, "TyranoTagScanner", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            try { var psi = new ProcessStartInfo(); psi.FileName = path; psi.UseShellExecute = true; Process.Start(psi); }
            catch (Exception ex) { MessageBox.Show(this, "参照元を開けませんでした。\r\n" + ex.Message, "TyranoTagScanner", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// Classifies a relative path by its leading folder after switching to backslashes and
        /// lowercasing, so "BgImage/room.jpg" becomes "bgimage\room.jpg" and yields 背景. There is no
        /// trimming, so a leading space prevents every match. Null input falls through to その他.
        /// </summary>
        private string AssetKindFromRelativeV28(string rel)
        {
            string r = (rel ?? "").Replace("/", "\\").ToLowerInvariant();
            if (r.StartsWith("sound\\")) return "SE";
            if (r.StartsWith("bgm\\")) return "BGM";
            if (r.StartsWith("bgimage\\")) return "背景";
            if (r.StartsWith("fgimage\\") || r.StartsWith("image\\")) return "画像";
            return "その他";
        }
    }
}
