/*
 * Keeps a per-issue triage state and note alongside the problem grid and persists them per project
 * under the local application data folder as Base64-encoded lines keyed by file, kind and message.
 * Each save rotates the previous state file into a .bak copy, which the restore handler copies
 * back and the undo handler can reverse through a .before_restore copy, each step keeping one
 * level of history. A lifecycle pass compares the current rows with a snapshot of the previous
 * run's keys to label rows and log resolved issues. The remaining handlers read the same grid
 * columns (0 to 2 identity, 3 state, 4 note) to gate the final release wizard and to write a JSON
 * audit snapshot and a diagnostic zip.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Classifies every grid row against the previous run's key snapshot, writes column 5
        /// (label) and column 6 (id), then logs keys that disappeared and replaces the snapshot
        /// with this run's keys.
        /// </summary>
        private void UpdateLifecycleV40()
        {
            HashSet<string> prev = LoadSnapshotV40();
            HashSet<string> current = new HashSet<string>(StringComparer.Ordinal);
            int added = 0, continued = 0, recurred = 0, resolved = 0;

            foreach (DataGridViewRow r in gridProblems.Rows)
            {
                if (r.IsNewRow) continue;
                string key = IssueKeyV39(r);
                current.Add(key);
                // The id is computed only from the identity key, so the same file, kind and
                // message get the same value on every run.
                r.Cells[6].Value = StableIssueIdV41(key);
                string state = Convert.ToString(r.Cells[3].Value);
                // A row still marked "修正済み" is checked before the snapshot, so it is counted as
                // recurred even if it is also in the previous snapshot, and its state is reset to
                // "未対応".
                if (state == "修正済み") { r.Cells[5].Value = "再発"; r.Cells[3].Value = "未対応"; recurred++; }
                else if (prev.Contains(key)) { r.Cells[5].Value = "継続"; continued++; }
                else { r.Cells[5].Value = "新規"; added++; }
            }

            // File errors here are swallowed; the counters and status label below are still
            // updated from the in-memory results.
            try
            {
                StringBuilder log = new StringBuilder();
                foreach (string oldKey in prev)
                {
                    // A key in the old snapshot but absent from the grid counts as resolved this
                    // run.
                    if (current.Contains(oldKey)) continue;
                    resolved++;
                    log.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    log.Append(",\"");
                    // Keys are written as one quoted CSV field: quotes are doubled, and the key
                    // "a.ks\nX\nm" becomes "a.ks / X / m", so each resolved issue stays on one
                    // line.
                    log.Append(oldKey.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " / "));
                    log.Append("\"\r\n");
                }
                // The history is appended, never rewritten, and the file is only touched when at
                // least one key was resolved.
                if (log.Length > 0) File.AppendAllText(ResolvedPathV40(), log.ToString(), new UTF8Encoding(false));
                StringBuilder snap = new StringBuilder();
                foreach (string k in current) snap.Append(B64V39(k)).Append("\r\n");
                // Overwriting the snapshot makes the next call compare against this run; if
                // nothing changed, the next run reports every row as continued.
                File.WriteAllText(SnapshotPathV40(), snap.ToString(), new UTF8Encoding(false));
            }
            catch { }
            lifeNewV41 = added;
            lifeContinueV41 = continued;
            lifeRecurV41 = recurred;
            lifeResolvedV41 = resolved;
            if (lblStatus != null) lblStatus.Text = string.Format("差分監査: 新規 {0} / 継続 {1} / 再発 {2} / 今回解消 {3}", added, continued, recurred, resolved);
        }

        /// <summary>
        /// Opens the resolved-history CSV with whatever program the shell associates with it; a
        /// missing file gives a message instead of an exception.
        /// </summary>
        private void ExportResolvedV40_Click(object sender, EventArgs e)
        {
            string path = ResolvedPathV40();
            if (!File.Exists(path)) { MessageBox.Show("解消履歴はまだありません。", "V40"); return; }
            try { var p = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }; System.Diagnostics.Process.Start(p); }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
        }

        /// <summary>
        /// The state file name includes the project key, so each project gets its own workflow
        /// file; the folder is created on first use.
        /// </summary>
        private string WorkflowPathV39()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "issue_workflow_" + ProjectStateKeyV53() + ".state");
        }
        /// <summary>
        /// Null is treated as empty, so the result is always a valid Base64 string; for example "a"
        /// becomes "YQ==".
        /// </summary>
        private string B64V39(string v) { if (v == null) v = ""; return Convert.ToBase64String(Encoding.UTF8.GetBytes(v)); }
        /// <summary>
        /// Malformed input decodes to an empty string rather than throwing, so one bad field does
        /// not abort a whole load.
        /// </summary>
        private string UnB64V39(string v) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(v)); } catch { return ""; } }
        /// <summary>
        /// Joins columns 0 to 2 with newlines; for example file "a.ks", kind "X", message "m" gives
        /// "a.ks\nX\nm", which is the identity used by every save, load and snapshot here.
        /// </summary>
        private string IssueKeyV39(DataGridViewRow r)
        {
            string file = Convert.ToString(r.Cells[0].Value);
            string kind = Convert.ToString(r.Cells[1].Value);
            string msg = Convert.ToString(r.Cells[2].Value);
            return file + "\n" + kind + "\n" + msg;
        }
        /// <summary>
        /// Writes one line per row as Base64(key)|Base64(state)|Base64(note); Base64 output never
        /// contains '|', so the fields split back cleanly.
        /// </summary>
        private void SaveIssueWorkflowV39()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (DataGridViewRow r in gridProblems.Rows)
                {
                    if (r.IsNewRow) continue;
                    string state = Convert.ToString(r.Cells[3].Value);
                    // Blank states are stored as "未対応", so a reload never brings back an empty
                    // state.
                    if (string.IsNullOrWhiteSpace(state)) state = "未対応";
                    sb.Append(B64V39(IssueKeyV39(r))).Append("|").Append(B64V39(state)).Append("|").Append(B64V39(Convert.ToString(r.Cells[4].Value))).Append("\r\n");
                }
                string path = WorkflowPathV39();
                string tmp = path + ".tmp";
                string bak = path + ".bak";
                // The new content is written completely to the .tmp file before the existing file
                // is copied to .bak and removed, then the .tmp is renamed into place.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                if (File.Exists(path))
                {
                    // A failed backup copy does not stop the save; the old file is still deleted
                    // and replaced.
                    try { File.Copy(path, bak, true); } catch { }
                    File.Delete(path);
                }
                File.Move(tmp, path);
            }
            catch (Exception ex)
            {
                lblStatus.Text = "対応状態の保存に失敗: " + ex.Message;
            }
        }
        /// <summary>
        /// Copies saved state and note back onto rows whose key matches a stored line; rows with no
        /// stored line keep their current cell values.
        /// </summary>
        private void ApplyIssueWorkflowV39()
        {
            string path = WorkflowPathV39();
            if (!File.Exists(path)) return;
            try
            {
                string[] lines = File.ReadAllLines(path, new UTF8Encoding(false));
                foreach (DataGridViewRow r in gridProblems.Rows)
                {
                    if (r.IsNewRow) continue;
                    string key = IssueKeyV39(r);
                    // Each row scans all lines and the first matching line wins, so a duplicated
                    // key uses its earliest entry; lines with fewer than three fields are skipped.
                    foreach (string line in lines)
                    {
                        string[] p = line.Split('|');
                        if (p.Length >= 3 && UnB64V39(p[0]) == key)
                        {
                            r.Cells[3].Value = UnB64V39(p[1]);
                            r.Cells[4].Value = UnB64V39(p[2]);
                            break;
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Only the first selected row is changed, and the whole grid is saved immediately so the
        /// state survives a restart.
        /// </summary>
        private void SetSelectedIssueStateV39(string state)
        {
            if (gridProblems.SelectedRows.Count == 0) return;
            gridProblems.SelectedRows[0].Cells[3].Value = state;
            SaveIssueWorkflowV39();
            RefreshHealthV37();
            UpdateHomeV45();
        }

        /// <summary>
        /// Replaces the current state file with the .bak from the previous save, first copying the
        /// current file to .before_restore so the undo handler can revert it.
        /// </summary>
        private void RestoreStateV55_Click(object sender, EventArgs e)
        {
            try
            {
                string path = WorkflowPathV39();
                string bak = path + ".bak";
                if (!File.Exists(bak))
                {
                    MessageBox.Show("復元できるバックアップがありません。", "状態を復元", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (MessageBox.Show("現在の対応状態をバックアップ時点へ戻します。\n続行しますか？", "状態を復元", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                string before = path + ".before_restore";
                if (File.Exists(path)) File.Copy(path, before, true);
                File.Copy(bak, path, true);
                // Re-reading the file pushes the restored values into the grid; rows not found in
                // the backup keep what they had.
                ApplyIssueWorkflowV39();
                RefreshHealthV37();
                UpdateHomeV45();
                lblStatus.Text = "対応状態をバックアップから復元しました。復元前状態も .before_restore に退避しました。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "状態復元に失敗: " + ex.Message;
            }
        }

        /// <summary>
        /// Any state other than "修正済み" or "保留", including blank or unknown text, counts as still to
        /// do.
        /// </summary>
        private int TodoProblemCountV56()
        {
            if (gridProblems == null) return 0;
            int count = 0;
            foreach (DataGridViewRow r in gridProblems.Rows)
            {
                if (r.IsNewRow) continue;
                string s = Convert.ToString(r.Cells[3].Value);
                if (s != "修正済み" && s != "保留") count++;
            }
            return count;
        }

        /// <summary>
        /// Walks four gates in order (root folder, scan report, zero problems, baseline file, ship
        /// checks), stops at the first that fails, switches to the matching tab and explains the
        /// next step.
        /// </summary>
        private void FinalWizardV56_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtRoot.Text) || !Directory.Exists(txtRoot.Text))
            {
                MessageBox.Show(this, "最初にプロジェクトルートを指定してください。", "V62 最終監査", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (string.IsNullOrEmpty(lastReport) || !File.Exists(lastReport))
            {
                MessageBox.Show(this,
                    "STEP 1 / 4\n\n最新の解析結果がありません。\n「解析開始」を実行してから最終監査を続けてください。",
                    "V62 最終監査", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (btnScan != null && btnScan.Enabled)
                    btnScan.Focus();
                return;
            }

            // The problem count here comes from a separate counter; the to-do count shown with it
            // comes from grid states and may differ.
            int problems = CurrentProblemCountV47();
            if (problems > 0)
            {
                tabs.SelectedTab = problemsPage;
                string msg = string.Format(
                    "STEP 2 / 4\n\n静的要対応が {0}件あります（未対応 {1}件）。\n問題一覧を上から確認し、修正後に再解析してください。",
                    problems, TodoProblemCountV56());
                MessageBox.Show(this, msg, "V62 最終監査: 問題確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                lblStatus.Text = "V62 最終監査: 静的要対応が残っています。問題一覧へ移動しました。";
                return;
            }

            string bp = BaselinePathV43();
            if (string.IsNullOrWhiteSpace(bp) || !File.Exists(bp))
            {
                tabs.SelectedTab = baselinePageV43;
                MessageBox.Show(this,
                    "STEP 3 / 4\n\n静的要対応は0件です。\n実機で安定動作を確認した状態なら、固定基準を設定してください。",
                    "V62 最終監査: 固定基準", MessageBoxButtons.OK, MessageBoxIcon.Information);
                lblStatus.Text = "V62 最終監査: 固定基準が未設定です。基準差分へ移動しました。";
                return;
            }

            // Ship state is reloaded and refreshed before the check so the gate uses saved values,
            // not stale UI state.
            LoadShipStateV49();
            UpdateShipStateV49();

            if (!ShipAllCheckedV49())
            {
                tabs.SelectedTab = shipPageV49;
                MessageBox.Show(this,
                    "STEP 4 / 4\n\n静的監査と固定基準は完了しています。\n最後に実機出荷チェックをすべて確認・保存してください。",
                    "V62 最終監査: 実機確認", MessageBoxButtons.OK, MessageBoxIcon.Information);
                lblStatus.Text = "V62 最終監査: 実機確認が未完了です。出荷確認へ移動しました。";
                return;
            }

            // Only when all gates pass is the release audit built and shown.
            BuildReleaseAuditV48();
            LoadReleaseGateV34();
            UpdateShipStateV49();
            tabs.SelectedTab = releaseAuditPageV48;

            MessageBox.Show(this,
                "最終監査 READY\n\n静的要対応 0件\n固定基準 設定済み\n実機出荷チェック 完了\n\n最終監査タブで証跡を確認し、監査HTMLまたはリリース証跡を保存してください。",
                "V62 最終監査", MessageBoxButtons.OK, MessageBoxIcon.Information);

            lblStatus.Text = "V62 最終監査: READY条件を満たしています。最終監査を表示しました。";
        }

        /// <summary>
        /// Mirrors the restore handler: copies .before_restore back over the state file, first
        /// saving the current file as .before_undo.
        /// </summary>
        private void UndoRestoreV56_Click(object sender, EventArgs e)
        {
            try
            {
                string path = WorkflowPathV39();
                string before = path + ".before_restore";
                if (!File.Exists(before))
                {
                    MessageBox.Show(this, "取り消せる復元前状態がありません。", "復元を取り消す", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (MessageBox.Show(this, "「状態を復元」を実行する直前の対応状態へ戻します。\n続行しますか？", "復元を取り消す", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

                string undoBackup = path + ".before_undo";
                if (File.Exists(path)) File.Copy(path, undoBackup, true);
                File.Copy(before, path, true);
                ApplyIssueWorkflowV39();
                RefreshHealthV37();
                UpdateHomeV45();
                lblStatus.Text = "復元操作を取り消しました。取り消し前状態は .before_undo に退避しました。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "復元の取り消しに失敗: " + ex.Message;
            }
        }

        /// <summary>
        /// Writes a small hand-built JSON status file; it can be saved whether or not the release
        /// gates are met.
        /// </summary>
        private void ReleaseSnapshotV56_Click(object sender, EventArgs e)
        {
            SaveFileDialog save = new SaveFileDialog();
            save.Filter = "JSON (*.json)|*.json";
            save.FileName = "TyranoTagScanner_AuditSnapshot_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json";
            if (save.ShowDialog() != DialogResult.OK) return;

            try
            {
                int problems = CurrentProblemCountV47();
                // Tallies grid states: "修正済み" is fixed, "保留" is hold, anything else is to do.
                int todo = 0, fixedCount = 0, hold = 0;
                foreach (DataGridViewRow row in gridProblems.Rows)
                {
                    if (row.IsNewRow) continue;
                    string state = Convert.ToString(row.Cells[3].Value);
                    if (state == "修正済み") fixedCount++;
                    else if (state == "保留") hold++;
                    else todo++;
                }

                bool hasBaseline = File.Exists(BaselinePathV43());
                bool shipChecked = ShipAllCheckedV49();
                // BLOCKED wins whenever problems exist; READY needs zero problems plus both a
                // baseline file and completed ship checks; for example zero problems with a
                // baseline but unchecked shipping stays CHECK.
                string auditState = "CHECK";
                if (problems > 0) auditState = "BLOCKED";
                else if (hasBaseline && shipChecked) auditState = "READY";

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"format\": \"TyranoTagScanner Audit Snapshot V60\",");
                // Only the string values go through the escape helper; the counts and booleans are
                // written as bare JSON literals.
                sb.AppendLine("  \"created_at\": \"" + JsonEscapeV50(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "\",");
                sb.AppendLine("  \"project\": \"" + JsonEscapeV50(txtRoot.Text) + "\",");
                sb.AppendLine("  \"audit_state\": \"" + auditState + "\",");
                sb.AppendLine("  \"issues_total\": " + problems + ",");
                sb.AppendLine("  \"issues_todo\": " + todo + ",");
                sb.AppendLine("  \"issues_fixed\": " + fixedCount + ",");
                sb.AppendLine("  \"issues_hold\": " + hold + ",");
                sb.AppendLine("  \"baseline_present\": " + (hasBaseline ? "true" : "false") + ",");
                sb.AppendLine("  \"manual_ship_check_complete\": " + (shipChecked ? "true" : "false"));
                sb.AppendLine("}");

                // This file is written as UTF-8 with a byte order mark, unlike the state files,
                // which use none.
                File.WriteAllText(save.FileName, sb.ToString(), new UTF8Encoding(true));
                lblStatus.Text = "V60 監査スナップショットを保存しました。READY前でも現状証跡として保存できます。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "監査スナップショット保存に失敗: " + ex.Message;
            }
        }

        /// <summary>
        /// Flattens line breaks to spaces so a value stays on its single key=value line in the
        /// summary.
        /// </summary>
        private string SafeDiagV55(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";
            return v.Replace("\r", " ").Replace("\n", " ");
        }

        /// <summary>
        /// Gathers a text summary, the report and log text, the workflow state, its backup and the
        /// baseline into a temporary folder, zips it to the chosen path and deletes the folder.
        /// </summary>
        private void ExportDiagPackV55_Click(object sender, EventArgs e)
        {
            SaveFileDialog save = new SaveFileDialog();
            save.Filter = "診断パック (*.zip)|*.zip";
            save.FileName = "TyranoTagScanner_Diagnostic_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
            if (save.ShowDialog() != DialogResult.OK) return;

            string temp = Environment.GetEnvironmentVariable("TEMP");
            // Falls back to local application data when TEMP is unset or blank.
            if (string.IsNullOrWhiteSpace(temp)) temp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A GUID in the folder name gives each export its own work folder, so concurrent or
            // leftover exports do not mix files.
            string work = Path.Combine(temp, "TyranoTagScanner_Diag_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(work);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("TyranoTagScanner V71.1 BUILD RECOVERY");
                sb.AppendLine("created=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("project=" + SafeDiagV55(txtRoot.Text));
                sb.AppendLine("os=" + Environment.OSVersion.ToString());
                sb.AppendLine("clr=" + Environment.Version.ToString());
                int total = 0, todo = 0, done = 0, hold = 0;
                foreach (DataGridViewRow r in gridProblems.Rows)
                {
                    if (r.IsNewRow) continue;
                    total++;
                    string st = Convert.ToString(r.Cells[3].Value);
                    if (st == "修正済み") done++;
                    else if (st == "保留") hold++;
                    else todo++;
                }
                // These counts use the same state rules as the snapshot tally but count every grid
                // row as the total.
                sb.AppendLine("issues_total=" + total);
                sb.AppendLine("issues_todo=" + todo);
                sb.AppendLine("issues_done=" + done);
                sb.AppendLine("issues_hold=" + hold);
                File.WriteAllText(Path.Combine(work, "diagnostic_summary.txt"), sb.ToString(), new UTF8Encoding(false));

                // Report and log files are only added when their text boxes have content, so the
                // zip may hold just the summary.
                if (txtReport != null && !string.IsNullOrEmpty(txtReport.Text))
                    File.WriteAllText(Path.Combine(work, "analysis_report.log"), txtReport.Text, new UTF8Encoding(false));
                if (txtError != null && !string.IsNullOrEmpty(txtError.Text))
                    File.WriteAllText(Path.Combine(work, "diagnostic_log.txt"), txtError.Text, new UTF8Encoding(false));

                string wf = WorkflowPathV39();
                if (File.Exists(wf)) File.Copy(wf, Path.Combine(work, "workflow_state.dat"), true);
                if (File.Exists(wf + ".bak")) File.Copy(wf + ".bak", Path.Combine(work, "workflow_state.bak"), true);
                string bp = BaselinePathV43();
                if (File.Exists(bp)) File.Copy(bp, Path.Combine(work, "baseline.json"), true);

                // ZipFile.CreateFromDirectory throws if the destination exists, so an existing
                // file chosen in the dialog is removed first.
                if (File.Exists(save.FileName)) File.Delete(save.FileName);
                // Passing false puts the files at the zip root instead of under the random folder
                // name.
                System.IO.Compression.ZipFile.CreateFromDirectory(work, save.FileName, System.IO.Compression.CompressionLevel.Optimal, false);
                lblStatus.Text = "診断パックを保存しました。プロジェクト素材そのものは含めていません。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "診断パック作成に失敗: " + ex.Message;
            }
            finally
            {
                // The work folder is removed on success or failure; cleanup errors are ignored so
                // they cannot hide the status message.
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            }
        }
    }
}
