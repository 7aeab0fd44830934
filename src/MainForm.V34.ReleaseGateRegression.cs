/*
 * Compares the current problem grid with a saved tab-separated baseline and sorts each issue into
 * new, continuing or resolved. It also builds a release-gate table that turns problems, large
 * unreferenced assets and duplicate groups into BLOCKER, CHECK and INFO rows, with an overall
 * verdict. Saving a baseline writes the problem rows and at once reruns the comparison. The
 * comparison and the gate both rebuild their grids from scratch, put an open path in each row's
 * Tag, and then reapply their grid's filter so status and search choices stay in effect.
 * Action-plan helpers add prioritized rows and reorder them as A, then B, then the rest.
 */
namespace TyranoTagScanner
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Snapshots every problem row to the baseline file and then refreshes the regression view,
        /// so right after a save all current problems show as continuing. If the problem grid does
        /// not exist, nothing is written.
        /// </summary>
        private void SaveBaselineV35_Click(object sender, System.EventArgs e)
        {
            if (gridProblems == null)
            {
                return;
            }
            string path = BaselinePathV35();
            try
            {
                // The file is overwritten, not appended to, and is written as UTF-8 with a
                // byte-order mark, the same encoding CompareBaselineV35 reads with.
                System.IO.StreamWriter writer = new System.IO.StreamWriter(path, false, new System.Text.UTF8Encoding(true));
                // Both header lines start with '#', which is how the reader tells them apart from
                // issue lines and skips them.
                writer.WriteLine("#TyranoTagScanner V35 Regression Baseline");
                writer.WriteLine(string.Format("#saved={0}", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                foreach (System.Windows.Forms.DataGridViewRow row in gridProblems.Rows)
                {
                    if (row.IsNewRow)
                    {
                        continue;
                    }
                    // Each field is escaped before writing so that a tab inside a value cannot
                    // break the three-field split on read; the reader undoes this with
                    // UnescapeSnapshotV35.
                    string kind = EscapeSnapshotV35(System.Convert.ToString(row.Cells[0].Value));
                    string location = EscapeSnapshotV35(System.Convert.ToString(row.Cells[1].Value));
                    string detail = EscapeSnapshotV35(System.Convert.ToString(row.Cells[2].Value));
                    writer.WriteLine(kind + "\t" + location + "\t" + detail);
                }
                writer.Close();
                // The count shown in the label is the grid's row count as reported by Rows.Count.
                lblRegressionStateV35.Text = string.Format(
                    "差分監査: 基準保存完了 ({0}件)", gridProblems.Rows.Count);
                // Running the comparison here keeps the regression grid and its labels in step
                // with the file just written.
                CompareBaselineV35();
            }
            catch (System.Exception ex)
            {
                // Any failure while creating or writing the file lands here and is reported in a
                // dialog; the comparison is not run in that case.
                System.Windows.Forms.MessageBox.Show(
                    "基準保存に失敗しました。\n" + ex.Message, "差分監査",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Loads the baseline into a dictionary keyed by IssueKeyV35, walks the current problems to
        /// mark each one new or continuing, then adds every baseline issue that no longer appears
        /// as resolved. Counts and a verdict go to the two labels.
        /// </summary>
        private void CompareBaselineV35()
        {
            if (gridRegressionV35 == null)
            {
                return;
            }
            // Old rows are cleared first, so on every return path below the grid never mixes rows
            // from an earlier comparison.
            gridRegressionV35.Rows.Clear();
            string path = BaselinePathV35();
            // With no baseline file, both labels show zero counts and the method returns before
            // any filtering, leaving the grid empty.
            if (!System.IO.File.Exists(path))
            {
                lblRegressionStateV35.Text =
                    "差分監査: 基準未保存 — 「現在を基準保存」で開始";
                lblRegressionCountsV35.Text = "新規 0 / 継続 0 / 解消 0";
                return;
            }

            System.Collections.Generic.Dictionary<string, string[]> baseline = new System.Collections.Generic.Dictionary<string, string[]>();
            try
            {
                string[] lines = System.IO.File.ReadAllLines(path, new System.Text.UTF8Encoding(true));
                foreach (string line in lines)
                {
                    // Blank lines and the '#' header lines written by SaveBaselineV35 are skipped.
                    if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                    {
                        continue;
                    }
                    // A limit of three pieces keeps any further tabs inside the detail field;
                    // lines with fewer than three pieces are malformed and are ignored.
                    string[] parts = line.Split(new char[] { '\t' }, 3);
                    if (parts.Length < 3)
                    {
                        continue;
                    }
                    string kind = UnescapeSnapshotV35(parts[0]);
                    string location = UnescapeSnapshotV35(parts[1]);
                    string detail = UnescapeSnapshotV35(parts[2]);
                    // The key is built from the unescaped values, so it matches keys built from
                    // the raw grid cells further down.
                    string key = IssueKeyV35(kind, location, detail);
                    // When the file holds the same issue more than once, only the first copy is
                    // kept, so it can be reported as resolved at most once.
                    if (!baseline.ContainsKey(key))
                    {
                        baseline.Add(key, new string[] { kind, location, detail });
                    }
                }
            }
            catch (System.Exception ex)
            {
                // On a read error the grid stays cleared and the labels keep their earlier text,
                // because the method returns before updating them.
                System.Windows.Forms.MessageBox.Show(
                    "基準読込に失敗しました。\n" + ex.Message, "差分監査");
                return;
            }

            // currentKeys collects every key seen now, so that the baseline pass afterwards can
            // pick out the issues that disappeared.
            System.Collections.Generic.HashSet<string> currentKeys = new System.Collections.Generic.HashSet<string>();
            int newCount = 0;
            int continuingCount = 0;
            int resolvedCount = 0;
            if (gridProblems != null)
            {
                foreach (System.Windows.Forms.DataGridViewRow row in gridProblems.Rows)
                {
                    if (row.IsNewRow)
                    {
                        continue;
                    }
                    string kind = System.Convert.ToString(row.Cells[0].Value);
                    string location = System.Convert.ToString(row.Cells[1].Value);
                    string detail = System.Convert.ToString(row.Cells[2].Value);
                    string key = IssueKeyV35(kind, location, detail);
                    currentKeys.Add(key);
                    // Example: with a baseline holding keys K1 and K2 and a current grid holding
                    // K2 and K3, K2 counts as continuing, K3 as new, and K1 is added later as
                    // resolved.
                    bool known = baseline.ContainsKey(key);
                    int index = gridRegressionV35.Rows.Add(new object[]
                    {
                        known ? "継続" : "新規",
                        kind,
                        location,
                        detail,
                        known ? "基準時点から継続" : "基準保存後に発生"
                    });
                    // The Tag keeps the raw location text, including any line suffix, for
                    // Regression_DoubleClickV35 to open.
                    gridRegressionV35.Rows[index].Tag = location;
                    if (known)
                    {
                        continuingCount++;
                    }
                    else
                    {
                        newCount++;
                    }
                }
            }

            // Only baseline entries missing from currentKeys become rows here; each one adds to
            // resolvedCount.
            foreach (System.Collections.Generic.KeyValuePair<string, string[]> entry in baseline)
            {
                if (currentKeys.Contains(entry.Key))
                {
                    continue;
                }
                string[] issue = entry.Value;
                int index = gridRegressionV35.Rows.Add(new object[]
                {
                    "解消",
                    issue[0],
                    issue[1],
                    issue[2],
                    "基準時点には存在したが現在は検出されない"
                });
                gridRegressionV35.Rows[index].Tag = issue[1];
                resolvedCount++;
            }

            lblRegressionCountsV35.Text = string.Format("新規 {0} / 継続 {1} / 解消 {2}", newCount, continuingCount, resolvedCount);
            // The verdict checks new issues first: any new issue gives REGRESSION even when others
            // continue. Continuing issues with no new ones give STABLE. Otherwise the result is
            // CLEAN, which also covers an empty grid compared with an empty baseline.
            if (newCount > 0)
            {
                lblRegressionStateV35.Text = string.Format("差分監査: REGRESSION — 新規問題 {0}件", newCount);
            }
            else if (continuingCount > 0)
            {
                lblRegressionStateV35.Text = string.Format("差分監査: STABLE — 新規0件 / 継続 {0}件", continuingCount);
            }
            else
            {
                lblRegressionStateV35.Text = "差分監査: CLEAN — 基準問題はすべて解消";
            }
            // The filter is reapplied because rebuilding the grid creates every row visible, which
            // would drop the user's current status and search selection.
            ApplyRegressionFilterV35();
        }

        private void CompareBaselineV35_Click(object sender, System.EventArgs e)
        {
            CompareBaselineV35();
        }

        /// <summary>
        /// Hides rows whose status (column 0) differs from the chosen combo item, unless that item
        /// is "すべて", which is also the value used when the combo is missing. It then hides rows
        /// whose joined cell text does not contain the search box text.
        /// </summary>
        private void ApplyRegressionFilterV35()
        {
            if (gridRegressionV35 == null)
            {
                return;
            }
            string filter = cmbRegressionFilterV35 == null
                ? "すべて"
                : System.Convert.ToString(cmbRegressionFilterV35.SelectedItem);
            string search = txtRegressionSearchV35 == null
                ? ""
                : txtRegressionSearchV35.Text.Trim().ToLowerInvariant();
            foreach (System.Windows.Forms.DataGridViewRow row in gridRegressionV35.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                string status = System.Convert.ToString(row.Cells[0].Value);
                bool visible = filter == "すべて" || status == filter;
                if (visible && !string.IsNullOrWhiteSpace(search))
                {
                    string text = "";
                    // All cells are joined with spaces into one string, so a search term can match
                    // in any column. For example, "scene1" matches a row whose location is
                    // "Scene1.ks (行 4)".
                    for (int col = 0; col < gridRegressionV35.Columns.Count; col++)
                    {
                        text += " " + System.Convert.ToString(row.Cells[col].Value);
                    }
                    visible = text.ToLowerInvariant().Contains(search);
                }
                row.Visible = visible;
            }
        }

        private void RegressionFilterV35_Changed(object sender, System.EventArgs e)
        {
            ApplyRegressionFilterV35();
        }

        /// <summary>
        /// Exports the whole regression grid through the shared ExportGridV30 helper under a fixed
        /// default file name.
        /// </summary>
        private void RegressionCsvV35_Click(object sender, System.EventArgs e)
        {
            ExportGridV30(gridRegressionV35, "TyranoTagScanner_regression.csv");
        }

        /// <summary>
        /// Copies a tab-separated table to the clipboard: the column headers, then only the rows
        /// the filter left visible, so the copy matches what is on screen.
        /// </summary>
        private void RegressionCopyV35_Click(object sender, System.EventArgs e)
        {
            if (gridRegressionV35 == null)
            {
                return;
            }
            string text = "";
            foreach (System.Windows.Forms.DataGridViewColumn column in gridRegressionV35.Columns)
            {
                if (text.Length != 0)
                {
                    text += "\t";
                }
                text += column.HeaderText;
            }
            text += System.Environment.NewLine;
            foreach (System.Windows.Forms.DataGridViewRow row in gridRegressionV35.Rows)
            {
                if (row.IsNewRow || !row.Visible)
                {
                    continue;
                }
                for (int col = 0; col < gridRegressionV35.Columns.Count; col++)
                {
                    if (col != 0)
                    {
                        text += "\t";
                    }
                    text += System.Convert.ToString(row.Cells[col].Value);
                }
                text += System.Environment.NewLine;
            }
            // With no columns the text is just the line break, and the length check then leaves
            // the clipboard unchanged. With headers but no visible rows, only the header line is
            // copied.
            if (text.Length > 2)
            {
                System.Windows.Forms.Clipboard.SetText(text);
            }
        }

        /// <summary>
        /// Opens the file behind a regression row. Clicks on the header row give a RowIndex below
        /// zero and are ignored.
        /// </summary>
        private void Regression_DoubleClickV35(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }
            string path = gridRegressionV35.Rows[e.RowIndex].Tag as string;
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Locations can end with a line marker starting with " (行". Everything from the
                // marker on is cut off; requiring an index above zero means a location that starts
                // with the marker is not cut down to nothing.
                int lineIndex = path.IndexOf(" (行");
                if (lineIndex > 0)
                {
                    path = path.Substring(0, lineIndex);
                }
                // Regression locations are relative to the scenario folder, so that folder is
                // prefixed here, unlike the release-gate handler, whose Tags already carry it.
                OpenRelativeV31(System.IO.Path.Combine("scenario", path));
            }
        }

        /// <summary>
        /// Adds one gate row with five visible columns and keeps the path to open on double-click
        /// in the row's Tag rather than in a cell.
        /// </summary>
        private void AddReleaseGateV34(string level, string check, string target, string evidence, string next, string openPath)
        {
            int index = gridReleaseGateV34.Rows.Add(new object[] { level, check, target, evidence, next });
            gridReleaseGateV34.Rows[index].Tag = openPath;
        }

        /// <summary>
        /// Rebuilds the release gate. Known issue IDs come from the BaselinePathV43 file; every
        /// problem row becomes a BLOCKER, every priority row a CHECK and every duplicate group an
        /// INFO, and the verdict depends only on BLOCKER and CHECK counts.
        /// </summary>
        private void LoadReleaseGateV34()
        {
            if (gridReleaseGateV34 == null)
            {
                return;
            }
            gridReleaseGateV34.Rows.Clear();
            int blockerCount = 0;
            int checkCount = 0;
            int infoCount = 0;
            int newCount = 0;
            int knownCount = 0;
            System.Collections.Generic.HashSet<string> knownIds = new System.Collections.Generic.HashSet<string>();
            string baselinePath = BaselinePathV43();
            if (System.IO.File.Exists(baselinePath))
            {
                try
                {
                    string[] lines = System.IO.File.ReadAllLines(baselinePath, new System.Text.UTF8Encoding(false));
                    foreach (string line in lines)
                    {
                        // The reader skips blank lines and lines that begin with "# ", then takes
                        // the first comma-separated field of every other line as a known issue ID.
                        if (string.IsNullOrWhiteSpace(line) || line.StartsWith("# "))
                        {
                            continue;
                        }
                        string[] parts = line.Split(new char[] { ',' }, 4);
                        if (parts.Length >= 1 && !string.IsNullOrWhiteSpace(parts[0]))
                        {
                            knownIds.Add(parts[0]);
                        }
                    }
                }
                catch (System.Exception)
                {
                }
            }

            if (gridProblems != null)
            {
                foreach (System.Windows.Forms.DataGridViewRow row in gridProblems.Rows)
                {
                    if (row.IsNewRow)
                    {
                        continue;
                    }
                    string kind = System.Convert.ToString(row.Cells[0].Value);
                    string location = System.Convert.ToString(row.Cells[1].Value);
                    string detail = System.Convert.ToString(row.Cells[2].Value);
                    // The ID is read from column 7 only when the row has more than six cells. A
                    // row with no ID can never count as known.
                    string id = row.Cells.Count > 6 ? System.Convert.ToString(row.Cells[6].Value) : "";
                    bool known = !string.IsNullOrWhiteSpace(id) && knownIds.Contains(id);
                    string state;
                    // With no known IDs at all, each row is labeled as having no fixed baseline,
                    // yet it still adds to newCount below.
                    if (knownIds.Count == 0)
                    {
                        state = "固定基準なし";
                    }
                    else
                    {
                        state = known ? "固定基準から継続" : "固定基準以後の新規";
                    }
                    if (known)
                    {
                        knownCount++;
                    }
                    else
                    {
                        newCount++;
                    }
                    string next = known ? "既知問題。修正後に再解析" : "新規問題。リリース前に優先確認・修正";
                    // Every problem is a BLOCKER whether it is known or not; being known changes
                    // only the evidence text and the suggested next step. The open path joins the
                    // scenario folder with the location, and any line suffix is removed on
                    // double-click.
                    AddReleaseGateV34("BLOCKER", kind, location, state + " / " + detail, next, System.IO.Path.Combine("scenario", location));
                    blockerCount++;
                }
            }

            if (gridPriorityV32 != null)
            {
                foreach (System.Windows.Forms.DataGridViewRow row in gridPriorityV32.Rows)
                {
                    if (row.IsNewRow)
                    {
                        continue;
                    }
                    // Priority rows take the target from column 1, the path from column 2 and the
                    // info from column 3. The path is both shown and used to open the file.
                    string path = System.Convert.ToString(row.Cells[2].Value);
                    string info = System.Convert.ToString(row.Cells[3].Value);
                    AddReleaseGateV34(
                        "CHECK",
                        "大容量・静的参照0",
                        System.Convert.ToString(row.Cells[1].Value),
                        string.Format("{0} / {1}", path, info),
                        "動的参照・プラグイン参照の有無を確認。削除は自動判定しない",
                        path);
                    checkCount++;
                }
            }

            if (gridDupGroupsV32 != null)
            {
                foreach (System.Windows.Forms.DataGridViewRow row in gridDupGroupsV32.Rows)
                {
                    if (row.IsNewRow)
                    {
                        continue;
                    }
                    // A duplicate group lists its files joined by " | ", and only the first file
                    // is opened. For example, "bg/a.png | bg/b.png" opens "bg/a.png"; with no
                    // separator the whole text is used.
                    string files = System.Convert.ToString(row.Cells[3].Value);
                    string saving = System.Convert.ToString(row.Cells[2].Value);
                    string firstFile = files;
                    int separator = firstFile == null ? -1 : firstFile.IndexOf(" | ");
                    if (separator > 0)
                    {
                        firstFile = firstFile.Substring(0, separator);
                    }
                    AddReleaseGateV34(
                        "INFO",
                        "完全一致重複",
                        string.Format("{0}ファイル", System.Convert.ToString(row.Cells[0].Value)),
                        string.Format("理論削減 {0} / {1}", saving, files),
                        "必要なら参照を統一後、手動で整理",
                        firstFile);
                    infoCount++;
                }
            }

            // Any BLOCKER gives BLOCKED, and the new and known split is shown only when a fixed
            // baseline has IDs. Otherwise any CHECK gives REVIEW, and only with neither is the
            // result CLEAR, so INFO rows never change the verdict.
            if (blockerCount > 0)
            {
                if (knownIds.Count > 0)
                {
                    lblReleaseStateV34.Text = string.Format("リリース判定: BLOCKED — 確定問題 {0}件（新規 {1} / 既知 {2}）", blockerCount, newCount, knownCount);
                }
                else
                {
                    lblReleaseStateV34.Text = string.Format("リリース判定: BLOCKED — 確定問題 {0}件（固定基準未設定）", blockerCount);
                }
            }
            else if (checkCount > 0)
            {
                lblReleaseStateV34.Text = string.Format("リリース判定: REVIEW — 確定問題0件 / 要確認 {0}件", checkCount);
            }
            else
            {
                lblReleaseStateV34.Text = "リリース判定: CLEAR — Scanner上の確定問題なし";
            }
            lblReleaseCountsV34.Text = string.Format(
                "BLOCKER {0} / CHECK {1} / INFO {2}\u3000固定基準: {3}\u3000※CHECK/INFOはリリース阻害と断定しません",
                blockerCount,
                checkCount,
                infoCount,
                knownIds.Count > 0 ? "設定済み" : "未設定");
            // The filter is reapplied so the rebuilt rows follow the current level and search
            // choices.
            ApplyReleaseFilterV34();
        }

        /// <summary>
        /// Works like ApplyRegressionFilterV35 but matches the level in column 0 (BLOCKER, CHECK or
        /// INFO) against the combo selection.
        /// </summary>
        private void ApplyReleaseFilterV34()
        {
            if (gridReleaseGateV34 == null)
            {
                return;
            }
            string filter = cmbReleaseFilterV34 == null
                ? "すべて"
                : System.Convert.ToString(cmbReleaseFilterV34.SelectedItem);
            string search = txtReleaseSearchV34 == null
                ? ""
                : txtReleaseSearchV34.Text.Trim().ToLowerInvariant();
            foreach (System.Windows.Forms.DataGridViewRow row in gridReleaseGateV34.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }
                string level = System.Convert.ToString(row.Cells[0].Value);
                bool visible = filter == "すべて" || level == filter;
                if (visible && !string.IsNullOrWhiteSpace(search))
                {
                    string text = "";
                    for (int col = 0; col < gridReleaseGateV34.Columns.Count; col++)
                    {
                        text += " " + System.Convert.ToString(row.Cells[col].Value);
                    }
                    visible = text.ToLowerInvariant().Contains(search);
                }
                row.Visible = visible;
            }
        }

        private void ReleaseFilterV34_Changed(object sender, System.EventArgs e)
        {
            ApplyReleaseFilterV34();
        }

        private void ReleaseRefreshV34_Click(object sender, System.EventArgs e)
        {
            LoadReleaseGateV34();
        }

        /// <summary>
        /// Exports the whole gate grid, including rows the filter hides, through ExportGridV30.
        /// </summary>
        private void ReleaseCsvV34_Click(object sender, System.EventArgs e)
        {
            ExportGridV30(gridReleaseGateV34, "TyranoTagScanner_release_gate.csv");
        }

        /// <summary>
        /// Builds the same tab-separated header and visible-row text as RegressionCopyV35_Click,
        /// with the same rule that a text holding only the line break is not copied.
        /// </summary>
        private void ReleaseCopyV34_Click(object sender, System.EventArgs e)
        {
            if (gridReleaseGateV34 == null)
            {
                return;
            }
            string text = "";
            foreach (System.Windows.Forms.DataGridViewColumn column in gridReleaseGateV34.Columns)
            {
                if (text.Length != 0)
                {
                    text += "\t";
                }
                text += column.HeaderText;
            }
            text += System.Environment.NewLine;
            foreach (System.Windows.Forms.DataGridViewRow row in gridReleaseGateV34.Rows)
            {
                if (row.IsNewRow || !row.Visible)
                {
                    continue;
                }
                for (int col = 0; col < gridReleaseGateV34.Columns.Count; col++)
                {
                    if (col != 0)
                    {
                        text += "\t";
                    }
                    text += System.Convert.ToString(row.Cells[col].Value);
                }
                text += System.Environment.NewLine;
            }
            if (text.Length > 2)
            {
                System.Windows.Forms.Clipboard.SetText(text);
            }
        }

        /// <summary>
        /// Opens a gate row's Tag path after cutting off any " (行" line marker. No scenario prefix
        /// is added because BLOCKER Tags already contain it and CHECK and INFO paths are used as
        /// they are stored.
        /// </summary>
        private void ReleaseGate_DoubleClickV34(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
            {
                return;
            }
            string path = gridReleaseGateV34.Rows[e.RowIndex].Tag as string;
            if (!string.IsNullOrWhiteSpace(path))
            {
                int lineIndex = path.IndexOf(" (行");
                if (lineIndex > 0)
                {
                    path = path.Substring(0, lineIndex);
                }
                OpenRelativeV31(path);
            }
        }

        /// <summary>
        /// Adds one action-plan row with six visible columns and keeps the path to open in its Tag.
        /// </summary>
        private void AddActionV33(string priority, string cls, string target, string source, string impact, string action, string openPath)
        {
            int index = gridActionPlanV33.Rows.Add(new object[] { priority, cls, target, source, impact, action });
            gridActionPlanV33.Rows[index].Tag = openPath;
        }

        /// <summary>
        /// Maps "A" to 0 and "B" to 1; any other value, null included, maps to 2, so unknown
        /// priorities sort last.
        /// </summary>
        private int PriorityRankV33(string p)
        {
            if (p == "A")
            {
                return 0;
            }
            if (p == "B")
            {
                return 1;
            }
            return 2;
        }

        /// <summary>
        /// Reorders the action plan in place so that lower ranks come first. For each position i,
        /// any later row with a lower rank is copied, removed and inserted at i, and the
        /// comparisons then continue against that new row. Example with ranks C, A, B: A moves to
        /// the front, giving A, C, B; then B moves ahead of C, giving A, B, C.
        /// </summary>
        private void SortActionPlanV33()
        {
            if (gridActionPlanV33 == null)
            {
                return;
            }
            for (int i = 0; i < gridActionPlanV33.Rows.Count - 1; i++)
            {
                for (int j = i + 1; j < gridActionPlanV33.Rows.Count; j++)
                {
                    int rankI = PriorityRankV33(System.Convert.ToString(gridActionPlanV33.Rows[i].Cells[0].Value));
                    int rankJ = PriorityRankV33(System.Convert.ToString(gridActionPlanV33.Rows[j].Cells[0].Value));
                    if (rankJ < rankI)
                    {
                        // The clone serves as the new row; the loop below copies each cell value
                        // into it and the Tag is carried over, so the row keeps its content and
                        // its open path after the move.
                        System.Windows.Forms.DataGridViewRow moved = (System.Windows.Forms.DataGridViewRow)gridActionPlanV33.Rows[j].Clone();
                        for (int col = 0; col < gridActionPlanV33.Columns.Count; col++)
                        {
                            moved.Cells[col].Value = gridActionPlanV33.Rows[j].Cells[col].Value;
                        }
                        moved.Tag = gridActionPlanV33.Rows[j].Tag;
                        gridActionPlanV33.Rows.RemoveAt(j);
                        gridActionPlanV33.Rows.Insert(i, moved);
                    }
                }
            }
        }
    }
}
