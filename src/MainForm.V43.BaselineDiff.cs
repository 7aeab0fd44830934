/*
 * Freezes the current problem list as a per-project baseline file and compares later problem lists
 * against it. The set button asks for confirmation, writes the file and reloads the comparison.
 * The review loader marks each current row as new or continuing by the key in column 6, then lists
 * baseline keys that are no longer present as resolved. The copy button exports the comparison
 * grid as text.
 */
namespace TyranoTagScanner
{
    public partial class MainForm
    {
        private void SetBaselineV43_Click(object sender, System.EventArgs e)
        {
            if (gridProblems == null) return;
            int count = 0;
            foreach (System.Windows.Forms.DataGridViewRow row in gridProblems.Rows)
            {
                if (!row.IsNewRow) count++;
            }

            var msg = "現在の状態を固定ベースラインにします。" + "\n" + "\n" +
                      "現在の要対応: " + count + "件" + "\n" + "\n" +
                      "固定後は、この状態を基準に新規・継続・解消を比較します。" + "\n" +
                      "修正途中や動作未確認の状態では固定しないでください。" + "\n" + "\n" +
                      "固定しますか？";
            if (System.Windows.Forms.MessageBox.Show(msg, "固定ベースラインの確認", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Exclamation) != System.Windows.Forms.DialogResult.Yes) return;

            var sb = new System.Text.StringBuilder();
            // The title line contains "baseline" so the loader can tell it apart from the
            // timestamp line, which it shows as the baseline time.
            sb.AppendLine("# TyranoTagScanner V43 baseline");
            sb.AppendLine("# " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            foreach (System.Windows.Forms.DataGridViewRow row in gridProblems.Rows)
            {
                if (row.IsNewRow) continue;
                string key = System.Convert.ToString(row.Cells[6].Value);
                if (string.IsNullOrWhiteSpace(key)) continue;
                // Commas in the text fields become spaces so that each saved line keeps four
                // comma-separated fields for the loader.
                string kind = System.Convert.ToString(row.Cells[0].Value).Replace(",", " ");
                string location = System.Convert.ToString(row.Cells[1].Value).Replace(",", " ");
                string detail = System.Convert.ToString(row.Cells[2].Value).Replace(",", " ");
                sb.AppendFormat("{0},{1},{2},{3}\r\n", key, kind, location, detail);
            }

            try
            {
                System.IO.File.WriteAllText(BaselinePathV43(), sb.ToString(), new System.Text.UTF8Encoding(false));
                // Right after the write, every keyed current row matches the new baseline, so the
                // comparison shows them all as continuing and none as resolved.
                LoadBaselineReviewV43();
                UpdateHomeV45();
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "ベースライン保存エラー", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }

        private void LoadBaselineReviewV43()
        {
            if (gridBaselineV43 == null) return;
            gridBaselineV43.Rows.Clear();
            string p = BaselinePathV43();
            if (!System.IO.File.Exists(p))
            {
                lblBaselineV43.Text = "固定基準: 未設定";
                lblBaselineSignalV43.Text = "初回の正常状態を確認してから「現在を基準化」を押してください。以後は新規・悪化した問題を差分表示します。";
                return;
            }

            // Keyed by issue key, each value is the whole split line, so a resolved row can be
            // shown again from its stored kind, location and detail.
            var baseline = new System.Collections.Generic.Dictionary<string, string[]>();
            try
            {
                var lines = System.IO.File.ReadAllLines(p, new System.Text.UTF8Encoding(false));
                string at = "";
                foreach (var line in lines)
                {
                    if (line.StartsWith("# "))
                    {
                        // Among the "# " lines the title is skipped and any other one becomes the
                        // timestamp; the last such line wins.
                        if (!line.Contains("baseline")) at = line.Substring(2);
                        continue;
                    }
                    // A limit of four keeps any extra commas inside the detail field. Blank or
                    // short lines are ignored, and a repeated key keeps its first line.
                    string[] c = line.Split(new[] { ',' }, 4);
                    if (c.Length >= 4 && !baseline.ContainsKey(c[0])) baseline.Add(c[0], c);
                }

                var current = new System.Collections.Generic.HashSet<string>();
                int added = 0, continued = 0, resolved = 0;
                foreach (System.Windows.Forms.DataGridViewRow row in gridProblems.Rows)
                {
                    if (row.IsNewRow) continue;
                    string key = System.Convert.ToString(row.Cells[6].Value);
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    current.Add(key);
                    // Example: baseline keys A and B against current keys B and C gives C new, B
                    // continuing and A resolved, so the counts are 1 / 1 / 1.
                    string state = baseline.ContainsKey(key) ? "継続" : "新規";
                    if (state == "新規") added++; else continued++;
                    gridBaselineV43.Rows.Add(state, key, System.Convert.ToString(row.Cells[0].Value), System.Convert.ToString(row.Cells[1].Value), System.Convert.ToString(row.Cells[2].Value));
                }
                foreach (var kv in baseline)
                {
                    if (current.Contains(kv.Key)) continue;
                    resolved++;
                    var old = kv.Value;
                    gridBaselineV43.Rows.Add("解消", old[0], old[1], old[2], old[3]);
                }

                lblBaselineV43.Text = "固定基準: " + at + " / 基準 " + baseline.Count + "件";
                lblBaselineSignalV43.Text = "基準差分: 新規 " + added + " / 継続 " + continued + " / 解消 " + resolved + "\u3000（プロジェクト別に保存）";
            }
            catch (System.Exception ex)
            {
                lblBaselineSignalV43.Text = "基準読込エラー: " + ex.Message;
            }
        }

        private void ReloadBaselineV43_Click(object sender, System.EventArgs e)
        {
            LoadBaselineReviewV43();
        }

        private void CopyBaselineV43_Click(object sender, System.EventArgs e)
        {
            if (gridBaselineV43 == null || gridBaselineV43.Rows.Count == 0) return;
            var sb = new System.Text.StringBuilder();
            foreach (System.Windows.Forms.DataGridViewRow row in gridBaselineV43.Rows)
            {
                if (row.IsNewRow) continue;
                // Each row becomes five tab-separated columns with CRLF endings, so it pastes into
                // a spreadsheet as a table.
                sb.AppendFormat("{0}\t{1}\t{2}\t{3}\t{4}\r\n", row.Cells[0].Value, row.Cells[1].Value, row.Cells[2].Value, row.Cells[3].Value, row.Cells[4].Value);
            }
            try { System.Windows.Forms.Clipboard.SetText(sb.ToString()); } catch (System.Exception ex) { lblStatus.Text = "コピー失敗: " + ex.Message; }
        }

    }
}
