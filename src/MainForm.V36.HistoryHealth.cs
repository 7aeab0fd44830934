/*
 * Builds a project health summary and keeps a per-project scan history on disk. RefreshHealthV37
 * reads the problem, regression and asset-catalog grids and the dynamic-reference label, combines
 * them with issue counts from CountIssuesV36 and with history totals, then fills the summary
 * labels and the rows of gridHealthV37. AppendHistoryV36 appends one CSV line of counts to a file
 * whose name is derived from the root folder text, then calls LoadHistoryV36 to reread that file
 * into gridHistoryV36. Each history row stores its file line index in Tag, which the delete
 * handler uses to drop that line. The remaining helpers build the regression file path, escape and
 * unescape snapshot fields, and form issue keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Rebuilds every health label and row from the current grid contents, so it should run
        /// after the problem, regression and asset grids are filled; it returns early without
        /// touching any label when the health grid does not exist.
        /// </summary>
        private void RefreshHealthV37()
        {
            if (gridHealthV37 == null) return;
            gridHealthV37.Rows.Clear();

            int invalid = 0;
            int audio = 0;
            int stat = 0;
            CountIssuesV36(ref invalid, ref audio, ref stat);
            var total = invalid + audio + stat;

            // Both totals start at -1 so that "no history" can be told apart from a real total of
            // zero; the trend shows the shortage text unless both are non-negative.
            int previousTotal = -1;
            int latestTotal = -1;
            LatestHistoryTotalV37(ref previousTotal, ref latestTotal);
            string trend;
            if (previousTotal >= 0 && latestTotal >= 0)
            {
                int diff = latestTotal - previousTotal;
                // Positive differences get an explicit plus sign, while negative ones already
                // carry their minus from ToString; for example, previous 10 and latest 7 give
                // "-3", and 7 then 10 give "+3".
                trend = diff == 0 ? "±0" : (diff > 0 ? "+" + diff : diff.ToString());
            }
            else
            {
                trend = "履歴不足";
            }

            int newCount = 0;
            int resolvedCount = 0;
            if (gridRegressionV35 != null)
            {
                foreach (DataGridViewRow row in gridRegressionV35.Rows)
                {
                    if (row.IsNewRow) continue;
                    // The first column of the regression grid holds the row state; only the new
                    // and resolved states are counted, and any other value is ignored.
                    var state = Convert.ToString(row.Cells[0].Value);
                    if (state == "新規") newCount++;
                    else if (state == "解消") resolvedCount++;
                }
            }

            int assetCount = 0;
            if (gridAssetCatalogV24 != null)
            {
                foreach (DataGridViewRow row in gridAssetCatalogV24.Rows)
                {
                    if (!row.IsNewRow) assetCount++;
                }
            }

            int dynamicCount = 0;
            if (lblDynamicSkippedV20 != null)
            {
                var text = lblDynamicSkippedV20.Text;
                // Takes the first run of digits in the label, so for a label reading "skipped 3
                // items" the count is 3; a label with no digits leaves the count at 0.
                var m = Regex.Match(text, @"\d+");
                if (m.Success) int.TryParse(m.Value, out dynamicCount);
            }

            lblHealthIssuesV37.Text = "現在の要対応\n" + total + "件";
            lblHealthTrendV37.Text = "前回比\n" + trend;
            lblHealthRegressionV37.Text = "基準差分\n新規 " + newCount + " / 解消 " + resolvedCount;
            lblHealthAssetsV37.Text = "素材台帳\n" + assetCount + "ファイル";
            lblHealthDynamicV37.Text = "動的参照\n" + dynamicCount + "件";
            // A release candidate needs both zero confirmed issues and zero new regressions;
            // either one alone makes it "needs checking".
            var release = total == 0 && newCount == 0 ? "候補" : "要確認";
            lblHealthReleaseV37.Text = "リリース\n" + release;

            string health;
            // The branches are tried in priority order, so any new regression outranks an
            // improving trend, and IMPROVING is reached only when history exists and the latest
            // total fell.
            if (total == 0 && newCount == 0) health = "CLEAN";
            else if (newCount > 0) health = "REGRESSION";
            else if (previousTotal >= 0 && latestTotal < previousTotal) health = "IMPROVING";
            else health = "ATTENTION";
            var detail = health == "CLEAN" ? "確定問題・新規差分なし" :
                health == "REGRESSION" ? "基準保存後に新規差分あり" :
                health == "IMPROVING" ? "前回より要対応が減少" : "要対応項目あり";
            lblHealthTitleV37.Text = "プロジェクト健康度: " + health + "  —  " + detail;

            if (total > 0)
            {
                AddHealthRowV37("A", "確定問題",
                    total + "件（不正 " + invalid + " / 音声 " + audio + " / その他 " + stat + "）",
                    "「問題一覧」で参照元を確認し、確定問題を先に解消してください。");
            }
            else
            {
                AddHealthRowV37("-", "確定問題", "0件", "現在の確定問題はありません。");
            }

            // In the workflow column (index 3), every state other than fixed or on hold, including
            // an empty cell, counts as unresolved.
            int unresolved = 0, fixedCount = 0, hold = 0;
            if (gridProblems != null)
            {
                foreach (DataGridViewRow row in gridProblems.Rows)
                {
                    if (row.IsNewRow) continue;
                    var state = Convert.ToString(row.Cells[3].Value);
                    if (state == "修正済み") fixedCount++;
                    else if (state == "保留") hold++;
                    else unresolved++;
                }
            }
            AddHealthRowV37(unresolved > 0 ? "A" : "-", "対応ワークフロー",
                "未対応 " + unresolved + " / 修正済み " + fixedCount + " / 保留 " + hold,
                unresolved > 0 ? "「問題一覧」で対応状態とメモを更新してください。" : "未対応項目はありません。");

            int created = 0, continued = 0, regressed = 0;
            if (gridProblems != null)
            {
                foreach (DataGridViewRow row in gridProblems.Rows)
                {
                    if (row.IsNewRow) continue;
                    // Column 5 holds the diff state against earlier scans; rows whose state
                    // matches none of the three values are not counted at all.
                    var state = Convert.ToString(row.Cells[5].Value);
                    if (state == "新規") created++;
                    else if (state == "再発") regressed++;
                    else if (state == "継続") continued++;
                }
            }
            AddHealthRowV37(created + regressed > 0 ? "A" : "-", "差分監査",
                "新規 " + created + " / 継続 " + continued + " / 再発 " + regressed,
                created + regressed > 0 ? "新規・再発を優先確認してください。" : "新規・再発なし。");

            int qaCount = 0;
            // Each line of the QA ledger file is counted as one recorded analysis; a missing file
            // or any read error leaves the count at 0.
            try
            {
                var qaPath = QaLedgerPathV41();
                if (File.Exists(qaPath))
                    qaCount = File.ReadAllLines(qaPath, new UTF8Encoding(false)).Length;
            }
            catch { }
            AddHealthRowV37("-", "QA解析履歴", "記録 " + qaCount + " 回 / 安定問題ID付き",
                "「QA台帳」で解析ごとの新規・再発・解消推移を確認できます。");
            // Two or more ledger lines are needed before a previous-run comparison exists.
            AddHealthRowV37("-", "品質推移", qaCount >= 2 ? "前回比較可能" : "履歴蓄積中",
                "「品質推移」で問題総数・前回差・新規・再発・解消を時系列確認できます。");
            AddHealthRowV37("-", "固定ベースライン", File.Exists(BaselinePathV43()) ? "設定済み" : "未設定",
                "「基準差分」で任意時点を固定し、新規・継続・解消をレビューできます。");

            if (newCount > 0)
            {
                AddHealthRowV37("A", "差分監査", "基準保存後の新規問題 " + newCount + "件",
                    "「差分監査」で新規項目を確認してください。");
            }
            else
            {
                AddHealthRowV37("-", "差分監査", "新規0件 / 解消" + resolvedCount + "件",
                    "新規リグレッションは検出されていません。");
            }

            // The history row is graded B only when the total grew; with missing history, or an
            // equal total, it falls through and shows the plain trend text.
            if (previousTotal >= 0 && latestTotal > previousTotal)
            {
                AddHealthRowV37("B", "解析履歴", "前回 " + previousTotal + " → 今回 " + latestTotal,
                    "問題数が増えています。「解析履歴」と「差分監査」を確認してください。");
            }
            else if (previousTotal >= 0 && latestTotal < previousTotal)
            {
                AddHealthRowV37("-", "解析履歴", "前回 " + previousTotal + " → 今回 " + latestTotal,
                    "問題数は改善しています。");
            }
            else
            {
                AddHealthRowV37("-", "解析履歴", trend, "履歴を継続すると長期変化を追跡できます。");
            }

            // This row is added only when dynamic references were found, so the grid has no
            // dynamic-reference row at zero.
            if (dynamicCount > 0)
            {
                AddHealthRowV37("C", "動的参照", dynamicCount + "件は静的に確定できません",
                    "動的参照は誤判定防止のため自動エラー化していません。必要箇所のみ手動確認してください。");
            }

            AddHealthRowV37("-", "素材台帳", assetCount + "ファイルを索引化",
                "「素材台帳」「参照照合」「最適化」で素材状況を確認できます。");
            // Uses the same rule as the release label, so the row severity and the label always
            // agree.
            AddHealthRowV37(total == 0 && newCount == 0 ? "-" : "B", "リリース準備", release,
                total == 0 && newCount == 0 ? "確定問題と新規リグレッションはありません。最終動作確認へ進めます。" : "確定問題または新規差分を確認してからリリース判定してください。");
        }

        private void HealthRefreshV37_Click(object sender, EventArgs e) { RefreshHealthV37(); }

        /// <summary>
        /// Flattens the summary into plain text for the clipboard: each two-line label becomes one
        /// line by replacing its newline with " / ", and each grid row becomes "[severity] area:
        /// status / advice".
        /// </summary>
        private void HealthCopyV37_Click(object sender, EventArgs e)
        {
            if (gridHealthV37 == null) return;
            var sb = new StringBuilder();
            sb.AppendLine(lblHealthTitleV37.Text);
            sb.AppendLine(lblHealthIssuesV37.Text.Replace("\n", " / "));
            sb.AppendLine(lblHealthTrendV37.Text.Replace("\n", " / "));
            sb.AppendLine(lblHealthRegressionV37.Text.Replace("\n", " / "));
            sb.AppendLine(lblHealthAssetsV37.Text.Replace("\n", " / "));
            sb.AppendLine(lblHealthDynamicV37.Text.Replace("\n", " / "));
            sb.AppendLine(lblHealthReleaseV37.Text.Replace("\n", " / "));
            foreach (DataGridViewRow row in gridHealthV37.Rows)
            {
                if (row.IsNewRow) continue;
                sb.AppendLine(string.Format("[{0}] {1}: {2} / {3}",
                    Convert.ToString(row.Cells[0].Value),
                    Convert.ToString(row.Cells[1].Value),
                    Convert.ToString(row.Cells[2].Value),
                    Convert.ToString(row.Cells[3].Value)));
            }
            Clipboard.SetText(sb.ToString());
        }

        /// <summary>
        /// Gives each project root its own history file under the local application data folder,
        /// creating that folder if needed.
        /// </summary>
        private string HistoryPathV36()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
            Directory.CreateDirectory(folder);

            // The root text is trimmed and lowercased first, so paths that differ only in case or
            // surrounding spaces share one history file; a missing text box hashes the empty
            // string.
            string normalized = txtRoot == null ? "" : txtRoot.Text.Trim().ToLowerInvariant();
            // The XOR-then-multiply loop is the 32-bit FNV-1a scheme applied to UTF-16 characters;
            // uint multiplication wraps, and X8 always yields eight hex digits in the file name.
            uint hash = 2166136261;
            foreach (char ch in normalized)
            {
                hash ^= ch;
                hash *= 16777619;
            }
            return Path.Combine(folder, "history_" + hash.ToString("X8") + ".csv");
        }

        /// <summary>
        /// Sorts problem rows into three buckets by the text of the first column, resetting all
        /// three outputs first so callers may pass in any values.
        /// </summary>
        private void CountIssuesV36(ref int invalid, ref int audio, ref int stat)
        {
            invalid = 0;
            audio = 0;
            stat = 0;
            if (gridProblems == null) return;

            foreach (DataGridViewRow row in gridProblems.Rows)
            {
                if (row.IsNewRow) continue;
                var type = Convert.ToString(row.Cells[0].Value);
                // The checks run in order, so a type containing both markers counts as invalid,
                // and any type matching neither, including an empty cell, lands in the static
                // bucket.
                if (type.Contains("不正")) invalid++;
                else if (type.Contains("SE/BGM")) audio++;
                else stat++;
            }
        }

        /// <summary>
        /// Records one scan result line, then reloads the history grid whether or not the write
        /// succeeded.
        /// </summary>
        private void AppendHistoryV36()
        {
            if (gridProblems == null) return;
            int invalid = 0;
            int audio = 0;
            int stat = 0;
            CountIssuesV36(ref invalid, ref audio, ref stat);
            int total = invalid + audio + stat;

            StreamWriter sw = null;
            var span = DateTime.Now - scanStarted;
            // Minutes come from the whole span rather than the minute component, so 75 seconds
            // gives "01:15" and a two-hour scan gives "120:00" instead of wrapping.
            string elapsed = ((int)span.TotalMinutes).ToString("00") + ":" + span.Seconds.ToString("00");
            string path = HistoryPathV36();
            try
            {
                // The existence check must happen before the writer opens the file, because
                // opening in append mode creates it; the header line is written only for a new
                // file.
                bool createNew = !File.Exists(path);
                sw = new StreamWriter(path, true, new UTF8Encoding(true));
                if (createNew) sw.WriteLine("timestamp,total,invalid,audio,static,elapsed");
                sw.WriteLine(string.Format("{0},{1},{2},{3},{4},{5}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    total, invalid, audio, stat, elapsed));
                sw.Close();
            }
            catch { if (sw != null) try { sw.Dispose(); } catch { } }

            LoadHistoryV36();
        }

        /// <summary>
        /// Replays the history file in order, computing each row's trend and status against the
        /// previous valid row, then summarises the first and latest totals.
        /// </summary>
        private void LoadHistoryV36()
        {
            if (gridHistoryV36 == null) return;
            gridHistoryV36.Rows.Clear();

            var path = HistoryPathV36();
            if (!File.Exists(path))
            {
                lblHistorySummaryV36.Text = "解析履歴: このプロジェクトの履歴はまだありません。";
                return;
            }

            try
            {
                var lines = File.ReadAllLines(path, new UTF8Encoding(true));
                int previousTotal = -1;
                int firstTotal = -1;
                int latestTotal = -1;
                int count = 0;

                // Starts at index 1 to skip the header line; blank lines and lines with fewer than
                // six fields are skipped without affecting the previous total.
                for (int i = 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i])) continue;
                    var parts = lines[i].Split(',');
                    if (parts.Length < 6) continue;

                    int total = 0;
                    int invalid = 0;
                    int audio = 0;
                    int staticCount = 0;
                    // Fields that fail to parse become 0 rather than rejecting the line.
                    int.TryParse(parts[1], out total);
                    int.TryParse(parts[2], out invalid);
                    int.TryParse(parts[3], out audio);
                    int.TryParse(parts[4], out staticCount);

                    // Example: totals 5, 7, 7, 0 give trends "基準", "+2", "±0", "-7" and statuses
                    // STABLE, WORSE, STABLE, CLEAN, because a zero total is always CLEAN
                    // regardless of the trend.
                    var trend = previousTotal < 0 ? "基準" :
                        (total == previousTotal ? "±0" :
                        (total > previousTotal ? "+" + (total - previousTotal) : "" + (total - previousTotal)));
                    var status = total == 0 ? "CLEAN" :
                        (previousTotal >= 0 && total > previousTotal ? "WORSE" :
                        (previousTotal >= 0 && total < previousTotal ? "IMPROVED" : "STABLE"));

                    var rowIndex = gridHistoryV36.Rows.Add(
                        parts[0], total, invalid, audio, staticCount, trend, parts[5], status);
                    // Tag holds the raw file line index (counting the header), which the delete
                    // handler relies on to remove the matching line.
                    gridHistoryV36.Rows[rowIndex].Tag = i;

                    if (firstTotal < 0) firstTotal = total;
                    latestTotal = total;
                    previousTotal = total;
                    count++;
                }

                if (count == 0)
                {
                    lblHistorySummaryV36.Text = "解析履歴: 有効な履歴がありません。";
                    return;
                }

                // The overall trend compares only the first and latest valid rows; for example,
                // first 12 and latest 9 give "3件改善".
                int diff = latestTotal - firstTotal;
                var trendText = diff == 0 ? "変化なし" :
                    (diff < 0 ? (-diff).ToString() + "件改善" : diff.ToString() + "件増加");
                lblHistorySummaryV36.Text = "解析履歴: " + count + "回 ｜ 初回 " + firstTotal + "件 → 最新 " + latestTotal + "件 ｜ 通算 " + trendText;

                // Scrolls to the newest entry, which is the last row because lines are appended in
                // time order.
                if (gridHistoryV36.Rows.Count > 0)
                    gridHistoryV36.FirstDisplayedScrollingRowIndex = gridHistoryV36.Rows.Count - 1;
            }
            catch (Exception ex)
            {
                lblHistorySummaryV36.Text = "解析履歴の読込に失敗: " + ex.Message;
            }
        }

        private void HistoryRefreshV36_Click(object sender, EventArgs e) { LoadHistoryV36(); }

        private void HistoryCsvV36_Click(object sender, EventArgs e)
        {
            ExportGridV30(gridHistoryV36, "TyranoTagScanner_history.csv");
        }

        private void HistoryCopyV36_Click(object sender, EventArgs e)
        {
            if (gridHistoryV36 == null) return;
            var sb = new StringBuilder();
            foreach (DataGridViewColumn c in gridHistoryV36.Columns)
            {
                if (sb.Length > 0) sb.Append("\t");
                sb.Append(c.HeaderText);
            }
            sb.AppendLine();
            foreach (DataGridViewRow row in gridHistoryV36.Rows)
            {
                // Hidden rows are skipped, so the copied text matches what the grid currently
                // shows, with columns separated by tabs.
                if (row.IsNewRow || !row.Visible) continue;
                for (int i = 0; i < gridHistoryV36.Columns.Count; i++)
                {
                    if (i > 0) sb.Append("\t");
                    sb.Append(Convert.ToString(row.Cells[i].Value));
                }
                sb.AppendLine();
            }
            if (sb.Length > 0) Clipboard.SetText(sb.ToString());
        }

        private void HistoryDeleteV36_Click(object sender, EventArgs e)
        {
            if (gridHistoryV36 == null || gridHistoryV36.SelectedRows.Count == 0) return;
            var row = gridHistoryV36.SelectedRows[0];
            if (row.Tag == null) return;
            // The stored index refers to the file as it was at the last load, so the file must not
            // change between loading and deleting for the right line to be removed.
            int target = (int)row.Tag;
            if (MessageBox.Show(this, "選択した解析履歴1件を削除しますか？\n解析結果ファイル自体は削除しません。", "履歴削除",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            var path = HistoryPathV36();
            try
            {
                var lines = File.ReadAllLines(path, new UTF8Encoding(true));
                var keep = new List<string>();
                for (int i = 0; i < lines.Length; i++)
                {
                    // Every other line, including the header, is kept, and the grid is reloaded so
                    // trends are recomputed without the removed entry.
                    if (i != target) keep.Add(lines[i]);
                }
                File.WriteAllLines(path, keep.ToArray(), new UTF8Encoding(true));
                LoadHistoryV36();
            }
            catch (Exception ex)
            {
                MessageBox.Show("履歴削除に失敗しました。\n" + ex.Message, "解析履歴");
            }
        }

        /// <summary>
        /// Uses the same normalisation and hash as the history path, so one project's regression
        /// and history files share a hash suffix and differ only in prefix.
        /// </summary>
        private string BaselinePathV35()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
            Directory.CreateDirectory(folder);

            string normalized = txtRoot == null ? "" : txtRoot.Text.Trim().ToLowerInvariant();
            uint hash = 2166136261;
            foreach (char ch in normalized)
            {
                hash ^= ch;
                hash *= 16777619;
            }
            return Path.Combine(folder, "regression_" + hash.ToString("X8") + ".csv");
        }

        /// <summary>
        /// Backslashes are doubled before tab, CR and LF become backslash sequences, so the result
        /// holds no raw tabs or line breaks and literal backslashes survive the round trip.
        /// </summary>
        private string EscapeSnapshotV35(string v) { return v == null ? "" : v.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n"); }

        /// <summary>
        /// Reverses the escaping one character at a time: a backslash marks the next character,
        /// where t, r and n become control characters and anything else, such as a second
        /// backslash, is kept as is.
        /// </summary>
        private string UnescapeSnapshotV35(string v)
        {
            if (v == null) return "";
            var sb = new StringBuilder();
            bool escape = false;
            foreach (char ch in v)
            {
                if (escape)
                {
                    if (ch == 't') sb.Append('\t');
                    else if (ch == 'r') sb.Append('\r');
                    else if (ch == 'n') sb.Append('\n');
                    else sb.Append(ch);
                    escape = false;
                }
                else if (ch == '\\') escape = true;
                else sb.Append(ch);
            }
            // A lone trailing backslash has nothing after it, so it is kept as a literal backslash
            // instead of being dropped.
            if (escape) sb.Append('\\');
            return sb.ToString();
        }

        private string IssueKeyV35(string kind, string src, string detail)
        {
            // Joins the three parts with the U+001F unit separator and lowercases the result, so
            // keys compare without regard to case.
            return (kind + "\u001F" + src + "\u001F" + detail).ToLowerInvariant();
        }
    }
}
