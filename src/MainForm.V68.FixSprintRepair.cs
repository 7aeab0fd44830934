/*
 * Drives the release workflow from the problems grid, whose rows carry IssueIdV41, WorkStateV39,
 * Kind, Location and Detail cells. The final check and home "next" handlers choose a message or
 * tab in a fixed order: whether lastReport exists, then whether problem rows remain, then whether
 * the baseline file exists. The repair session and fix sprint read and set WorkStateV39 on the
 * problem rows, save it through SaveIssueWorkflowV39, and copy one problem as text.
 * CapturePreScanV70 fills preScanIssuesV70, and ReconcileAfterScanV70 then compares it with the
 * current IDs, logs the counts and empties it, so a capture must come before each reconcile.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Collections.Generic;

namespace TyranoTagScanner {
	public partial class MainForm : Form {



		// ===== V48 リリース監査票制御 =====

		private void ReleaseAuditRefreshV48_Click(object sender, EventArgs e) {

			// Rebuilds the audit grid first, so the status line reflects fresh content.
			BuildReleaseAuditV48();

			lblStatus.Text = "V48 最終監査票を更新しました。";

		}



		private void ReleaseAuditCopyV48_Click(object sender, EventArgs e) {

			string text = ReleaseAuditTextV48();

			// Clipboard.SetText rejects an empty string, so blank text is skipped, but the status
			// message is set either way.
			if (!string.IsNullOrWhiteSpace(text)) Clipboard.SetText(text);

			lblStatus.Text = "最終監査票をクリップボードへコピーしました。";

		}



		/// <summary>
		/// Quotes one CSV field by doubling inner quotes and wrapping the whole value; for example
		/// a"b becomes "a""b" and null becomes "".
		/// </summary>
		private string CsvV48(string x) {

			if (x == null) x = "";

			return "\"" + x.Replace("\"", "\"\"") + "\"";

		}



		private void ReleaseAuditCsvV48_Click(object sender, EventArgs e) {

			// Rebuilds the grid so the exported rows match the current state.
			BuildReleaseAuditV48();

			SaveFileDialog sfd = new SaveFileDialog();

			sfd.Filter = "CSV (*.csv)|*.csv";

			sfd.FileName = "TyranoTagScanner_ReleaseAudit_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";

			if (sfd.ShowDialog() != DialogResult.OK) return;



			StringBuilder sb = new StringBuilder();

			sb.AppendLine("状態,確認項目,根拠");

			// Writes the first three cells of each row and skips the grid's placeholder new row.
			foreach (DataGridViewRow row in gridReleaseAuditV48.Rows) {

				if (row.IsNewRow) continue;

				sb.AppendLine(CsvV48(Convert.ToString(row.Cells[0].Value)) + "," + CsvV48(Convert.ToString(row.Cells[1].Value)) + "," + CsvV48(Convert.ToString(row.Cells[2].Value)));

			}

			// UTF8Encoding(true) writes a byte-order mark; a write failure is shown in the status
			// line instead of being thrown.
			try { File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); lblStatus.Text = "最終監査票CSVを保存しました。"; }
			catch (Exception ex) { lblStatus.Text = "最終監査票CSVの保存に失敗: " + ex.Message; }

		}



		/// <summary>
		/// Counts problem rows without the placeholder new row, and returns 0 when the grid is
		/// missing.
		/// </summary>
		private int CurrentProblemCountV47() {

			int n = 0;

			if (gridProblems != null) {

				foreach (DataGridViewRow row in gridProblems.Rows) {

					if (row.IsNewRow) continue;

					n++;

				}

			}

			return n;

		}



		private void FinalCheckV47_Click(object sender, EventArgs e) {

			int count = CurrentProblemCountV47();

			bool hasReport = !string.IsNullOrEmpty(lastReport);

			string basePath = BaselinePathV43();

			bool hasBase = !string.IsNullOrWhiteSpace(basePath) && File.Exists(basePath);

			string msg = null;



			// Order matters: a missing report wins over problems, and problems win over a missing
			// baseline, so 3 problems without a baseline still report 要確認.
			if (!hasReport) {

				msg = "【未解析】\n最新状態で解析を実行してください。";

			} else if (count > 0) {

				msg = "【要確認】\n要対応が " + count + " 件あります。\n問題一覧を確認し、修正後に再解析してください。";

			} else if (!hasBase) {

				msg = "【基準未設定】\n要対応は0件ですが固定基準がありません。\nゲーム本体の動作確認後、安定状態なら基準を設定してください。";

			} else {

				msg = "【静的監査 CLEAR】\n要対応0件・固定基準ありです。\n\nゲーム本体で主要シナリオ、画像、BGM/SE、遷移を最終確認してください。";

			}



			// The icon depends only on the problem count, so the no-report and no-baseline cases
			// show Information.
			MessageBoxIcon icon = count > 0 ? MessageBoxIcon.Exclamation : MessageBoxIcon.Information;

			MessageBox.Show(msg, "V53 リリース前最終チェック", MessageBoxButtons.OK, icon);



			// Runs after the dialog closes, then shows the ship tab only if it was created.
			LoadShipStateV49();

			BuildReleaseAuditV48();

			UpdateShipStateV49();

			if (shipPageV49 != null) tabs.SelectedTab = shipPageV49;

		}



		private void HomeNextV46_Click(object sender, EventArgs e) {

			int count = 0;

			if (gridProblems != null) {

				foreach (DataGridViewRow row in gridProblems.Rows) {

					if (row.IsNewRow) continue;

					count++;

				}

			}



			// Without a report it starts a scan only when the scan button exists and is enabled,
			// and otherwise does nothing.
			if (string.IsNullOrEmpty(lastReport)) {

				if (btnScan != null && btnScan.Enabled) btnScan.PerformClick();

				return;

			}



			if (count > 0) {

				tabs.SelectedTab = problemsPage;

				lblStatus.Text = "まず問題一覧の要対応項目を確認してください。";

				return;

			}



			// Uses the same baseline test as FinalCheckV47_Click: a non-blank path that exists on
			// disk.
			string basePath = BaselinePathV43();

			if (string.IsNullOrWhiteSpace(basePath) || !File.Exists(basePath)) {

				tabs.SelectedTab = baselinePageV43;

				lblStatus.Text = "要対応0件です。動作確認後、安定状態なら固定基準を設定してください。";

				return;

			}



			// Gate and audit are rebuilt before the ship state is loaded and updated, so the ship
			// tab sees current data.
			LoadReleaseGateV34();

			BuildReleaseAuditV48();

			LoadShipStateV49();

			UpdateShipStateV49();

			tabs.SelectedTab = shipPageV49;

			lblStatus.Text = ShipAllCheckedV49() ? "実機確認済みです。READYならリリース証跡JSONを保存できます。" : "静的監査と固定基準は完了です。最後に実機出荷チェックを完了してください。";

		}



		private void HomeRecheckV46_Click(object sender, EventArgs e) {

			if (btnScan != null && btnScan.Enabled) btnScan.PerformClick();

		}




		// ===== V70 問題ID別 修正ワーク照合 =====

		string RepairHistoryPathV70() {

			// CreateDirectory does nothing when the folder already exists, so each call is cheap
			// to repeat.
			string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");

			Directory.CreateDirectory(dir);

			return Path.Combine(dir, "repair_history_v70.csv");

		}



		void CapturePreScanV70() {

			// Keys by issue ID with the work state as value; rows without an ID are skipped, and a
			// duplicate ID keeps the last row's state.
			if (preScanIssuesV70 == null) preScanIssuesV70 = new Dictionary<string, string>();

			preScanIssuesV70.Clear();

			if (gridProblems == null) return;

			foreach (DataGridViewRow row in gridProblems.Rows) {

				if (row == null || row.IsNewRow) continue;

				string id = Convert.ToString(row.Cells["IssueIdV41"].Value);

				if (string.IsNullOrEmpty(id)) continue;

				string state = Convert.ToString(row.Cells["WorkStateV39"].Value);

				preScanIssuesV70[id] = state;

			}

		}



		void ReconcileAfterScanV70() {

			// Without a snapshot dictionary the reconcile grid is left untouched.
			if (gridReconcileV70 == null || preScanIssuesV70 == null) return;

			gridReconcileV70.Rows.Clear();

			HashSet<string> postIds = new HashSet<string>();

			if (gridProblems != null) {

				foreach (DataGridViewRow row in gridProblems.Rows) {

					if (row == null || row.IsNewRow) continue;

					string id = Convert.ToString(row.Cells["IssueIdV41"].Value);

					if (!string.IsNullOrEmpty(id)) postIds.Add(id);

				}

			}

			int resolved = 0, remaining = 0;

			// Only IDs from the snapshot are listed, so issues that first appear in the new scan
			// are not shown; 5 captured IDs with 3 still present give resolved 2 and remaining 3.
			foreach (KeyValuePair<string, string> kv in preScanIssuesV70) {

				bool exists = postIds.Contains(kv.Key);

				string stat = exists ? "残存" : "解消";

				if (exists) remaining++; else resolved++;

				gridReconcileV70.Rows.Add(stat, kv.Key, kv.Value, exists ? "再検出" : "検出なし");

			}

			lblReconcileV70.Text = "再解析照合: 解消 " + resolved + " / 残存 " + remaining + "　（解析前の問題IDを解析後と照合）";

			try {

				string log = RepairHistoryPathV70();

				// The header is written only when this call creates the log file.
				bool writeHeader = !File.Exists(log);

				StringBuilder sb = new StringBuilder();

				if (writeHeader) sb.AppendLine("timestamp,resolved,remaining");

				// The "s" format yields a sortable local timestamp without a time zone.
				sb.Append(DateTime.Now.ToString("s")).Append(",").Append(resolved).Append(",").Append(remaining).AppendLine();

				File.AppendAllText(log, sb.ToString(), new UTF8Encoding(true));

			} catch (Exception) { }

			// Emptying the snapshot means a second reconcile without a new capture shows an empty
			// grid and logs 0,0.
			preScanIssuesV70.Clear();

		}




		// ===== V69 単一ファイル即消去ワーク =====

		DataGridViewRow SourceProblemByIdV69(string id) {

			// Returns the first row whose ID text matches exactly, or null.
			if (gridProblems == null || string.IsNullOrEmpty(id)) return null;

			foreach (DataGridViewRow row in gridProblems.Rows) {

				if (row == null || row.IsNewRow) continue;

				object v = row.Cells["IssueIdV41"].Value;

				if (v != null && v.ToString() == id) return row;

			}

			return null;

		}



		void RefreshRepairSessionV69() {

			if (gridRepairV69 == null || gridProblems == null) return;

			gridRepairV69.Rows.Clear();

			int open = 0, done = 0, hold = 0;

			bool onlyOpen = chkRepairOnlyOpenV69 != null && chkRepairOnlyOpenV69.Checked;

			foreach (DataGridViewRow row in gridProblems.Rows) {

				if (row == null || row.IsNewRow) continue;

				// A null state counts as 未対応, and any value other than 修正済み or 保留 is counted as
				// open.
				string state = row.Cells["WorkStateV39"].Value == null ? "未対応" : row.Cells["WorkStateV39"].Value.ToString();

				if (state == "修正済み") done++;

				else if (state == "保留") hold++;

				else open++;

				// Counts include rows hidden by the filter; only the display is filtered.
				if (onlyOpen && state == "修正済み") continue;

				string kind = row.Cells["Kind"].Value == null ? "" : row.Cells["Kind"].Value.ToString();

				string loc = row.Cells["Location"].Value == null ? "" : row.Cells["Location"].Value.ToString();

				string det = row.Cells["Detail"].Value == null ? "" : row.Cells["Detail"].Value.ToString();

				string id = row.Cells["IssueIdV41"].Value == null ? "" : row.Cells["IssueIdV41"].Value.ToString();

				gridRepairV69.Rows.Add(state, kind, loc, det, id);

			}

			int total = open + done + hold;

			// Integer division truncates, so 2 of 3 done gives 66, and an empty grid shows 100.
			int rate = total == 0 ? 100 : done * 100 / total;

			lblRepairStatsV69.Text = "修正セッション: 未対応 " + open + " / 修正済み " + done + " / 保留 " + hold + "　進捗 " + rate + "%　※最後に再解析して検出消滅を確認";

		}



		DataGridViewRow CurrentRepairSourceV69() {

			if (gridRepairV69 == null || gridRepairV69.CurrentRow == null) return null;

			// Maps the selected repair row back to its problem row through the RId69 cell; the
			// result is null when no problem row has that ID.
			object idv = gridRepairV69.CurrentRow.Cells["RId69"].Value;

			string id = idv == null ? "" : idv.ToString();

			return SourceProblemByIdV69(id);

		}



		void RepairRefreshV69_Click(object sender, EventArgs e) {

			RefreshRepairSessionV69();

		}



		void RepairOpenV69_Click(object sender, EventArgs e) {

			DataGridViewRow row = CurrentRepairSourceV69();

			if (row == null) return;

			tabs.SelectedTab = problemsPage;

			gridProblems.ClearSelection();

			row.Selected = true;

			gridProblems.CurrentCell = row.Cells[0];

			int idx = row.Index;

			if (idx >= 0) gridProblems.FirstDisplayedScrollingRowIndex = idx;

			// Reuses the problems grid double-click handler on column 0 of the matched row.
			Problem_DoubleClick(gridProblems, new DataGridViewCellEventArgs(0, idx));

		}



		void RepairDoneV69_Click(object sender, EventArgs e) {

			DataGridViewRow row = CurrentRepairSourceV69();

			if (row == null) return;

			// The state lives on the source problem row, and the repair grid and sprint view are
			// then rebuilt from it.
			row.Cells["WorkStateV39"].Value = "修正済み";

			SaveIssueWorkflowV39();

			RefreshRepairSessionV69();

			UpdateFixSprintV68();

			lblStatus.Text = "V69: 修正済みとして記録しました。全件処理後は必ず再解析してください。";

		}



		void RepairCopyV69_Click(object sender, EventArgs e) {

			DataGridViewRow row = CurrentRepairSourceV69();

			if (row == null) return;

			try {

				Clipboard.SetText(ProblemPacketV68(row));

				lblStatus.Text = "V69: 修正指示をコピーしました。";

			} catch (Exception ex) {

				MessageBox.Show(this, ex.Message, "コピーエラー");

			}

		}



		void RepairGridV69_DoubleClick(object sender, DataGridViewCellEventArgs e) {

			// A header click has RowIndex -1 and is ignored.
			if (e.RowIndex >= 0) RepairOpenV69_Click(null, EventArgs.Empty);

		}


		// ===== V68 修正スプリント =====

		int FirstOpenProblemRowV68() {

			if (gridProblems == null) return -1;

			for (int i = 0; i < gridProblems.Rows.Count; i++) {

				DataGridViewRow row = gridProblems.Rows[i];

				if (row == null || row.IsNewRow) continue;

				string stateName = row.Cells["WorkStateV39"].Value == null ? "" : row.Cells["WorkStateV39"].Value.ToString();

				// 保留, empty and null states all count as not done, so held rows are returned too.
				if (stateName != "修正済み") return i;

			}

			return -1;

		}



		string ProblemPacketV68(DataGridViewRow r) {

			if (r == null) return "";

			string kind = r.Cells["Kind"].Value == null ? "" : r.Cells["Kind"].Value.ToString();

			string loc = r.Cells["Location"].Value == null ? "" : r.Cells["Location"].Value.ToString();

			string det = r.Cells["Detail"].Value == null ? "" : r.Cells["Detail"].Value.ToString();

			string id = r.Cells["IssueIdV41"].Value == null ? "" : r.Cells["IssueIdV41"].Value.ToString();

			// Lines are joined with CRLF.
			return "[TyranoTagScanner V68 修正指示]\r\n問題ID: " + id + "\r\n種類: " + kind + "\r\n場所: " + loc + "\r\n内容: " + det + "\r\n対応後: 「修正済み→次へ」→ 全件終了後に再解析";

		}



		void OpenProblemRowV68(int i) {

			// Out-of-range indexes, including -1 from FirstOpenProblemRowV68, are ignored.
			if (gridProblems == null || i < 0 || i >= gridProblems.Rows.Count) return;

			tabs.SelectedTab = problemsPage;

			gridProblems.ClearSelection();

			DataGridViewRow row = gridProblems.Rows[i];

			row.Selected = true;

			if (row.Cells.Count > 0) gridProblems.CurrentCell = row.Cells[0];

			gridProblems.FirstDisplayedScrollingRowIndex = i;

			// The position is shown one-based, and the total is the grid's whole row count, not
			// the open count.
			lblStatus.Text = string.Format("V68: 未対応問題 {0}/{1} を選択しました。ダブルクリックで参照元を開けます。", i + 1, gridProblems.Rows.Count);

		}



		void FixNextV68_Click(object sender, EventArgs e) {

			int idx = FirstOpenProblemRowV68();

			if (idx < 0) {

				MessageBox.Show(this, "未対応の問題はありません。再解析して最終確認してください。", "V68 修正スプリント");

				return;

			}

			OpenProblemRowV68(idx);

		}



		void FixDoneNextV68_Click(object sender, EventArgs e) {

			// Without a current row this jumps to the first open problem instead of marking
			// anything.
			if (gridProblems == null || gridProblems.CurrentRow == null) {

				FixNextV68_Click(null, EventArgs.Empty);

				return;

			}

			DataGridViewRow row = gridProblems.CurrentRow;

			// The current row is marked whatever its earlier state was.
			row.Cells["WorkStateV39"].Value = "修正済み";

			SaveIssueWorkflowV39();

			// The search restarts from the top, so a held row above the current one is chosen
			// next.
			int idx = FirstOpenProblemRowV68();

			if (idx >= 0) {

				OpenProblemRowV68(idx);

			} else {

				// With no open rows left, focus moves to the release center.
				tabs.SelectedTab = releaseCenterPageV66;

				UpdateReleaseCenterV66();

				MessageBox.Show(this, "画面上の未対応問題をすべて修正済みにしました。\r\n次は「解析開始」で実ファイルを再検査してください。", "V68 修正スプリント");

			}

		}



		void FixCopyV68_Click(object sender, EventArgs e) {

			int idx = FirstOpenProblemRowV68();

			// Prefers the selected row and falls back to the first open row; a missing grid gives
			// -1 and therefore null.
			DataGridViewRow row = gridProblems != null && gridProblems.CurrentRow != null ? gridProblems.CurrentRow : (idx >= 0 ? gridProblems.Rows[idx] : null);

			if (row == null) return;

			try {

				Clipboard.SetText(ProblemPacketV68(row));

				lblStatus.Text = "V68: 修正指示をコピーしました。";

			} catch (Exception ex) {

				MessageBox.Show(this, ex.Message, "コピーエラー");

			}

		}



	}

}
