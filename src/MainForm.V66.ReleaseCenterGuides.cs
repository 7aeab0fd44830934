/*
 * Builds the release-readiness views of the main form: a fix-sprint tally over the problem grid, a
 * four-gate release center, the public-release checklists and a listing of archived release
 * generations. Every refresh recomputes its gates from shared form state each time it runs:
 * lastReport, CurrentProblemCountV47, the file at BaselinePathV43, the ship-check state from
 * LoadShipStateV49/ShipAllCheckedV49, and the folder in txtRoot. Results are written into labels
 * and grid rows, and each grid is cleared before it is refilled, so repeated refreshes replace
 * rows instead of adding to them. Most click handlers only switch tabs or call a refresh or an
 * existing handler.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Counts problem rows by their work state and shows the totals. Any state other than the
        /// two named ones, including an empty or null cell, counts as pending.
        /// </summary>
        private void UpdateFixSprintV68()
        {
            if (lblFixSprintV68 == null) return;
            int pending = 0, applied = 0, other = 0;
            if (gridProblems != null)
            {
                foreach (DataGridViewRow row in gridProblems.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    // A null cell value becomes an empty string, so that row lands in the pending
                    // count.
                    string state = row.Cells["WorkStateV39"].Value == null ? "" : row.Cells["WorkStateV39"].Value.ToString();
                    if (state == "修正済み") applied++;
                    else if (state == "保留") other++;
                    else pending++;
                }
            }
            lblFixSprintV68.Text = String.Format(
                "修正スプリント: 未対応 {0} / 修正済み {1} / 保留 {2}\u3000\u3000「次の問題を開く」→ 修正 →「修正済み→次へ」で連続処理できます。",
                pending, applied, other);
            // Next and done-next stay enabled while any pending or on-hold row exists; copy needs
            // at least one row of any kind.
            if (btnFixNextV68 != null) btnFixNextV68.Enabled = (pending + other) > 0;
            if (btnFixDoneNextV68 != null) btnFixDoneNextV68.Enabled = (pending + other) > 0;
            if (btnFixCopyV68 != null) btnFixCopyV68.Enabled = (pending + applied + other) > 0;
        }
        /// <summary>
        /// Builds the plain-text summary that the copy button puts on the clipboard. The gates
        /// match UpdateReleaseCenterV66, but ship state is reloaded here before it is read.
        /// </summary>
        private string ReleaseCenterTextV67()
        {
            bool scan = !String.IsNullOrEmpty(lastReport) && File.Exists(lastReport);
            int problems = CurrentProblemCountV47();
            bool scanClean = scan && problems == 0;
            bool baseline = File.Exists(BaselinePathV43());
            LoadShipStateV49();
            bool device = ShipAllCheckedV49();
            // Each gate adds 1 and each counts as 25 percent. Example: a report exists with 0
            // problems and ship checks are done but there is no baseline, so done is 3 and the
            // text shows 75% (3/4). scanClean needs scan, so 4/4 is reached only when all gates
            // pass.
            int done = (scan ? 1 : 0) + (scanClean ? 1 : 0) + (baseline ? 1 : 0) + (device ? 1 : 0);
            // READY needs every gate; BLOCKED means a report exists with problems, for example 3;
            // everything else, including having no report, is CHECK.
            string verdict = scan && scanClean && baseline && device ? "READY" : ((scan && problems > 0) ? "BLOCKED" : "CHECK");
            return String.Format(
                "TyranoTagScanner V67\r\n判定: {0}\r\n完成度: {1}% ({2}/4)\r\n解析: {3}\r\n静的要対応: {4}\r\n固定基準: {5}\r\n実機確認: {6}",
                verdict, done * 25, done, scan ? "OK" : "未完了", scan ? problems.ToString() : "未判定", baseline ? "OK" : "未完了", device ? "OK" : "未完了");
        }
        /// <summary>
        /// Clipboard failures are shown in a message box and do not reach the caller.
        /// </summary>
        private void ReleaseCenterCopyV67_Click(object sender, EventArgs e)
        {
            try { Clipboard.SetText(ReleaseCenterTextV67()); lblStatus.Text = "V67: 完成センターの状態をコピーしました。"; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "コピーエラー"); }
        }
        private void ReleaseCenterManualV67_Click(object sender, EventArgs e) { HomeManualV45_Click(null, EventArgs.Empty); }
        /// <summary>
        /// Redraws the release-center gate labels and enables the snapshot button only when the
        /// verdict is READY. It refreshes the fix sprint first, so that tally also updates when the
        /// snapshot label is absent.
        /// </summary>
        private void UpdateReleaseCenterV66()
        {
            UpdateFixSprintV68();
            if (lblReleaseCenterProgressV66 == null) return;
            bool scan = !String.IsNullOrEmpty(lastReport) && File.Exists(lastReport);
            int problems = CurrentProblemCountV47();
            bool scanClean = scan && problems == 0;
            bool baseline = File.Exists(BaselinePathV43());
            // Reads the ship state as currently loaded; nothing here reloads it.
            bool device = ShipAllCheckedV49();
            int done = (scan ? 1 : 0) + (scanClean ? 1 : 0) + (baseline ? 1 : 0) + (device ? 1 : 0);
            lblReleaseCenterProgressV66.Text = String.Format("完成度: {0}%  ({1}/4 ゲート完了)", done * 25, done);
            lblReleaseCenterScanV66.Text = scan ? "① 解析      OK - 最新レポートがあります" : "① 解析      未完了 - 解析を実行してください";
            lblReleaseCenterIssuesV66.Text = !scan ? "② 問題      待機 - 解析後に判定" : (problems == 0 ? "② 問題      OK - 静的要対応 0件" : String.Format("② 問題      BLOCKED - 静的要対応 {0}件", problems));
            lblReleaseCenterBaselineV66.Text = baseline ? "③ 固定基準  OK - ベースライン設定済み" : "③ 固定基準  未完了 - 安定状態を固定基準にしてください";
            lblReleaseCenterDeviceV66.Text = device ? "④ 実機確認  OK - 出荷チェック完了" : "④ 実機確認  未完了 - 起動・主要ルート・音声画像・セーブ等を確認";
            bool ready = scan && scanClean && baseline && device;
            lblReleaseCenterVerdictV66.Text = ready ? "最終判定: READY - 最終監査と証跡保存へ進めます" :
                (scan && problems > 0 ? "最終判定: BLOCKED - まず問題一覧を修正してください" : "最終判定: CHECK - 未完了ゲートがあります");
            if (btnReleaseCenterSnapshotV66 != null) btnReleaseCenterSnapshotV66.Enabled = ready;
        }
        /// <summary>
        /// Walks the gates in order and acts on the first unfinished one: it starts a scan, or
        /// opens the problems, baseline or ship tab. Only when all pass does it run the final
        /// wizard.
        /// </summary>
        private void ReleaseCenterNextV66_Click(object sender, EventArgs e)
        {
            bool scan = !String.IsNullOrEmpty(lastReport) && File.Exists(lastReport);
            // With no report, a scan starts only if the scan button exists and is enabled;
            // otherwise the click does nothing.
            if (!scan) { if (btnScan != null && btnScan.Enabled) btnScan.PerformClick(); return; }
            if (CurrentProblemCountV47() > 0) { tabs.SelectedTab = problemsPage; lblStatus.Text = "V66 完成センター: 問題一覧を修正してください。"; return; }
            if (!File.Exists(BaselinePathV43())) { tabs.SelectedTab = baselinePageV43; lblStatus.Text = "V66 完成センター: 固定基準を設定してください。"; return; }
            LoadShipStateV49();
            if (!ShipAllCheckedV49()) { tabs.SelectedTab = shipPageV49; lblStatus.Text = "V66 完成センター: 実機確認を完了してください。"; return; }
            FinalWizardV56_Click(null, null);
        }
        private void ReleaseCenterProblemsV66_Click(object sender, EventArgs e) { tabs.SelectedTab = problemsPage; }
        private void ReleaseCenterBaselineV66_Click(object sender, EventArgs e) { tabs.SelectedTab = baselinePageV43; }
        /// <summary>
        /// Ship state is loaded and redrawn before the tab is shown, so the page reflects the
        /// stored check state.
        /// </summary>
        private void ReleaseCenterShipV66_Click(object sender, EventArgs e) { LoadShipStateV49(); UpdateShipStateV49(); tabs.SelectedTab = shipPageV49; }
        private void ReleaseCenterAuditV66_Click(object sender, EventArgs e) { FinalWizardV56_Click(null, null); }
        private void ReleaseCenterSnapshotV66_Click(object sender, EventArgs e) { ReleaseSnapshotV56_Click(null, null); }
        /// <summary>
        /// Fills the three-row public RC grid and a one-line state summary.
        /// </summary>
        private void RefreshPublicRcV80()
        {
            if (gridPublicRcV80 == null) return;
            gridPublicRcV80.Rows.Clear();
            string root = txtRoot == null ? "" : txtRoot.Text;
            bool rootSet = !string.IsNullOrWhiteSpace(root) && Directory.Exists(root);
            bool hasScan = !String.IsNullOrEmpty(lastReport);
            // -1 stands for "not scanned yet" and shows as "-" in the count column. Here a scan
            // counts as soon as lastReport is non-empty, without checking that the file exists.
            int staticCount = hasScan ? CurrentProblemCountV47() : -1;
            bool staticClean = staticCount == 0;
            gridPublicRcV80.Rows.Add("1. プロジェクト", rootSet ? "OK" : "未指定",
                rootSet ? "解析できます" : "上部の参照ボタンから作品フォルダーを選択");
            gridPublicRcV80.Rows.Add("2. 解析", hasScan ? "OK" : "未実行",
                hasScan ? "結果を確認" : "ホームから解析開始");
            gridPublicRcV80.Rows.Add("3. 問題修正", staticCount < 0 ? "-" : staticCount.ToString(),
                staticClean ? "静的要対応0件" : (staticCount > 0 ? "問題一覧を修正して再解析" : "解析後に判定"));
            // The checks run in order and later matches overwrite earlier ones. As a result, a
            // scan with 2 problems shows FIX even if the root folder is no longer valid.
            string current = "START"; string next = "プロジェクトを選択してください";
            if (rootSet && !hasScan) { current = "SCAN"; next = "解析を実行してください"; }
            if (hasScan && staticCount > 0) { current = "FIX"; next = String.Format("静的要対応 {0}件を確認してください", staticCount); }
            if (hasScan && staticClean) { current = "STATIC OK"; next = "実機確認後、公開前チェックへ進めます"; }
            lblPublicRcV80.Text = "現在の状態: " + current + "  /  " + next;
        }
        /// <summary>
        /// Refreshes both checklists, then opens the release-prep tab only if that page is still in
        /// the tab control.
        /// </summary>
        private void PublicRcCheckV80_Click(object sender, EventArgs e)
        {
            RefreshPublicRcV80(); RefreshReleasePrepV79();
            if (releasePrepPageV79 != null && tabs.TabPages.Contains(releasePrepPageV79)) tabs.SelectedTab = releasePrepPageV79;
        }
        private void AddReleasePrepRowV79(string gate, bool ok, string action)
        {
            if (gridReleasePrepV79 == null) return;
            gridReleasePrepV79.Rows.Add(gate, ok ? "OK" : "要確認", action);
        }
        /// <summary>
        /// Fills eight gate rows and counts how many show OK. The label reads n/8, and PUBLIC RC
        /// READY appears only at 8 of 8.
        /// </summary>
        private void RefreshReleasePrepV79()
        {
            if (gridReleasePrepV79 == null) return;
            gridReleasePrepV79.Rows.Clear();
            string root = txtRoot == null ? "" : txtRoot.Text;
            bool rootSet = !String.IsNullOrWhiteSpace(root) && Directory.Exists(root);
            bool hasKs = false;
            if (rootSet)
            {
                // Searches the whole folder tree for .ks files. Any exception, such as denied
                // access, is treated as none found.
                try { hasKs = Directory.GetFiles(root, "*.ks", SearchOption.AllDirectories).Length > 0; }
                catch (Exception) { hasKs = false; }
            }
            bool hasScan = !String.IsNullOrEmpty(lastReport);
            bool staticClean = hasScan && CurrentProblemCountV47() == 0;
            string baseline = BaselinePathV43();
            bool hasBaseline = !String.IsNullOrWhiteSpace(baseline) && File.Exists(baseline);
            LoadShipStateV49();
            UpdateShipStateV49();
            bool device = ShipAllCheckedV49();
            // The seal gate comes from the freeze-state label text after RcVerifyV75 runs. It
            // passes if SEALED appears anywhere in that text; a missing label gives an empty
            // string, so the gate fails.
            RcVerifyV75();
            string freeze = lblRcFreezeStateV75 == null ? "" : lblRcFreezeStateV75.Text;
            bool sealed_ = freeze.IndexOf("SEALED") >= 0;
            string manual = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "TyranoTagScanner_操作マニュアル_2.00.pdf");
            bool manualOk = System.IO.File.Exists(manual);
            AddReleasePrepRowV79("プロジェクト", rootSet, rootSet ? "選択済み" : "プロジェクトルートを指定");
            AddReleasePrepRowV79("KS検出", hasKs, hasKs ? "検出済み" : "プロジェクト内容を確認");
            AddReleasePrepRowV79("解析", hasScan, hasScan ? "最新結果あり" : "解析を実行");
            AddReleasePrepRowV79("静的要対応0件", staticClean, staticClean ? "完了" : "問題一覧を修正して再解析");
            AddReleasePrepRowV79("固定基準", hasBaseline, hasBaseline ? "設定済み" : "安定状態で固定基準を設定");
            AddReleasePrepRowV79("実機確認", device, device ? "完了" : "出荷確認を完了");
            AddReleasePrepRowV79("RC封印", sealed_, sealed_ ? "SEALED" : "RCを封印して再検証");
            AddReleasePrepRowV79("V79マニュアル", manualOk, manualOk ? "同梱済み" : "Release出力へのPDFコピーを確認");
            // Counts column 1 cells that equal "OK" exactly, skipping the grid's new-entry row.
            int ok = 0;
            foreach (DataGridViewRow row in gridReleasePrepV79.Rows)
            {
                if (row.IsNewRow) continue;
                if (Convert.ToString(row.Cells[1].Value) == "OK") ok++;
            }
            lblReleasePrepV79.Text = String.Format("公開前判定: {0}/8  {1}", ok, ok == 8 ? "PUBLIC RC READY" : "CHECK");
        }
        private void ReleasePrepCheckV79_Click(object sender, EventArgs e) { RefreshReleasePrepV79(); }
        private void ReleasePrepAboutV79_Click(object sender, EventArgs e)
        {
            string About = "TyranoTagScanner 2.00\r\n\r\nTyranoScriptプロジェクトの静的解析・制作監査支援ツール\r\nVisual C++/CLI / .NET Framework 4.8 / x64\r\n配布形態: フリーソフト\r\n\r\n静的解析の結果は実行時の完全な正常性を保証するものではありません。\r\n未使用候補は削除前に必ずバックアップと実機確認を行ってください。\r\n本ソフトはTyranoScript公式製品ではない独立した支援ツールです。";
            MessageBox.Show(this, About, "バージョン情報", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Fills the five-row public-version checklist. The summary label reports success only when
        /// the root is valid, .ks files are found, a report exists and the problem count is exactly
        /// 0.
        /// </summary>
        private void RefreshPublicCheckV78()
        {
            if (gridPublicCheckV78 == null) return;
            gridPublicCheckV78.Rows.Clear();
            string root = txtRoot == null ? "" : txtRoot.Text;
            bool rootOk = !String.IsNullOrWhiteSpace(root) && Directory.Exists(root);
            bool ksOk = false;
            if (rootOk)
            {
                try { ksOk = Directory.GetFiles(root, "*.ks", SearchOption.AllDirectories).Length > 0; }
                catch (Exception) { ksOk = false; }
            }
            bool analyzed = !String.IsNullOrEmpty(lastReport);
            int count = analyzed ? CurrentProblemCountV47() : -1;
            string manual = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "TyranoTagScanner_操作マニュアル_2.00.pdf");
            bool manualOk = System.IO.File.Exists(manual);
            gridPublicCheckV78.Rows.Add("プロジェクト", rootOk ? "OK" : "未指定", rootOk ? root : "「参照」からTyranoScriptプロジェクトを指定");
            gridPublicCheckV78.Rows.Add("KSファイル", ksOk ? "OK" : "未確認", ksOk ? "シナリオを検出" : "プロジェクト選択を確認");
            gridPublicCheckV78.Rows.Add("解析", analyzed ? "OK" : "未実行", analyzed ? "解析結果あり" : "最初に解析を実行");
            // count is -1 before analysis; the action text separates zero, positive and
            // not-yet-judged.
            gridPublicCheckV78.Rows.Add("静的要対応", count < 0 ? "-" : count.ToString(), count == 0 ? "0件。実機確認へ" : (count > 0 ? "問題一覧から修正" : "解析後に判定"));
            gridPublicCheckV78.Rows.Add("マニュアル", manualOk ? "OK" : "要確認", manualOk ? "同梱PDFを検出" : "ZIPを展開したまま再ビルド/配布内容を確認");
            lblPublicStateV78.Text = rootOk && ksOk && analyzed && count == 0 ? "公開版チェック: 静的確認OK - 次は実機確認" : "公開版チェック: 上から順に確認してください";
        }
        private void PublicCheckV78_Click(object sender, EventArgs e) { RefreshPublicCheckV78(); }
        /// <summary>
        /// Only checks that the project folder exists and then moves to the home tab; scanning is
        /// left to the user there.
        /// </summary>
        private void PublicStartV78_Click(object sender, EventArgs e)
        {
            string root = txtRoot == null ? "" : txtRoot.Text;
            if (String.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                MessageBox.Show(this, "最初にTyranoScriptプロジェクトのフォルダーを指定してください。", "解析を始める");
                return;
            }
            tabs.SelectedTab = homePageV45;
            lblStatus.Text = "V78: プロジェクトを確認しました。ホーム画面から解析を実行してください。";
        }
        private void PublicAboutV78_Click(object sender, EventArgs e)
        {
            string msg = "TyranoTagScanner 2.00\r\n\r\nTyranoScriptプロジェクトのタグ・素材参照・静的問題候補を確認する支援ツールです。\r\nフリーソフトとしての公開を想定した公開品質調整版です。\r\n\r\n重要: 静的解析だけでゲームの実行時正常性を保証するものではありません。\r\n動的参照、JavaScript、プラグイン等は実機確認が必要です。\r\n未使用候補の自動削除は行わず、バックアップを推奨します。\r\n\r\nTyranoScript公式製品ではない独立した支援ツールです。";
            MessageBox.Show(this, msg, "TyranoTagScannerについて", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Returns an empty string when no root is entered. It does not check whether the archive
        /// folder exists; callers do.
        /// </summary>
        private string ReleaseArchiveRootV77()
        {
            string root = txtRoot == null ? "" : txtRoot.Text;
            if (String.IsNullOrWhiteSpace(root)) return "";
            return System.IO.Path.Combine(root, "_TyranoTagScanner_ReleaseArchive");
        }
        /// <summary>
        /// Uses the first cell of the ledger's first row. The fallback label is returned when the
        /// grid is empty or that cell is null.
        /// </summary>
        private string LatestReleaseGenerationV77()
        {
            if (gridReleaseLedgerV76 != null && gridReleaseLedgerV76.Rows.Count > 0) { object value = gridReleaseLedgerV76.Rows[0].Cells[0].Value; if (value != null) return Convert.ToString(value); }
            return "RC-UNNUMBERED";
        }
        /// <summary>
        /// Lists each subfolder of the archive root as one generation, marking which of the three
        /// evidence files it holds. If the root is missing, the grid stays empty and the label says
        /// no archive exists yet.
        /// </summary>
        private void RefreshReleaseArchiveV77()
        {
            if (gridReleaseArchiveV77 == null) return;
            gridReleaseArchiveV77.Rows.Clear();
            string root = ReleaseArchiveRootV77();
            if (String.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) { if (lblReleaseArchiveV77 != null) lblReleaseArchiveV77.Text = "完成アーカイブ: まだありません"; return; }
            try
            {
                string[] dirs = Directory.GetDirectories(root); Array.Sort(dirs);
                // Sorts names ascending and then walks backwards, so the list shows names in
                // descending order; for example, RC-2 comes before RC-1.
                for (int i = dirs.Length - 1; i >= 0; i--)
                {
                    string name = System.IO.Path.GetFileName(dirs[i]);
                    string report = File.Exists(System.IO.Path.Combine(dirs[i], "analysis_report.log")) ? "あり" : "-";
                    string cert = File.Exists(System.IO.Path.Combine(dirs[i], "release_certificate.json")) ? "あり" : "-";
                    string manifest = File.Exists(System.IO.Path.Combine(dirs[i], "archive_manifest.json")) ? "あり" : "-";
                    // The date shown is the folder's file-system creation time. If an exception
                    // stops the loop, rows added so far remain and the label shows the error
                    // message.
                    DateTime created = Directory.GetCreationTime(dirs[i]);
                    gridReleaseArchiveV77.Rows.Add(name, created.ToString("yyyy-MM-dd HH:mm:ss"), report, cert, manifest);
                }
                if (lblReleaseArchiveV77 != null) lblReleaseArchiveV77.Text = String.Format("完成アーカイブ: {0}世代", gridReleaseArchiveV77.Rows.Count);
            }
            catch (Exception ex) { if (lblReleaseArchiveV77 != null) lblReleaseArchiveV77.Text = "アーカイブ一覧の読み込みに失敗: " + ex.Message; }
        }
    }
}
