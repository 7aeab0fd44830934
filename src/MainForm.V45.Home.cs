/*
 * Builds the home page summary from the same facts the other pages use: the report path, the
 * problem counts, the baseline file, the release verdict and the ship-check boxes. From these it
 * chooses one step out of a five-step workflow. It also opens the manual PDF beside the
 * executable. When the detailed-tabs option changes, it rebuilds the tab strip from pagesV45.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm
    {
        // V45 ホーム: 他のページと同じ事実から現在地と次の一手を表示
        private void UpdateHomeV45()
        {
            // A null lblHomeStateV45 means the page is not built yet. Once it exists, the other
            // home labels are used without checks.
            if (lblHomeStateV45 == null) return;
            bool scan = !string.IsNullOrEmpty(lastReport);
            int problems = CurrentProblemCountV47();
            int todo = TodoProblemCountV56();
            bool baseline = File.Exists(BaselinePathV43());
            // ReleaseVerdictV48 reloads the ship-check boxes from their saved file. The device
            // flag read next therefore reflects saved ticks, not unsaved ones.
            string verdict = ReleaseVerdictV48();
            bool device = ShipAllCheckedV49();
            int fixedCount = 0, hold = 0;
            foreach (DataGridViewRow row in gridProblems.Rows)
            {
                if (row.IsNewRow) continue;
                // Column 3 holds the handling status. Rows with any other text count as neither
                // fixed nor on hold.
                string state = Convert.ToString(row.Cells[3].Value);
                if (state == "修正済み") fixedCount++;
                else if (state == "保留") hold++;
            }

            int step;
            string next;
            // The first unmet condition decides the step, in workflow order. For example, a
            // scanned project with 0 problems and no baseline file is at STEP 3 even if the ship
            // check is complete.
            if (!scan) { step = 1; next = "「解析開始」でプロジェクトを解析してください"; }
            else if (problems > 0) { step = 2; next = "問題一覧で要対応を確認・修正してください"; }
            else if (!baseline) { step = 3; next = "動作確認後、基準差分で固定基準を設定してください"; }
            else if (!device) { step = 4; next = "出荷確認の5項目を確認して保存してください"; }
            else { step = 5; next = "最終監査で証跡を確認してください"; }

            lblHomeStateV45.Text = scan
                ? string.Format("状態: 解析済み — 静的要対応 {0}件（未対応 {1}件）", problems, todo)
                : "状態: 未解析";
            lblHomeProgressV53.Text = string.Format("対応状況: 未対応 {0} / 修正済み {1} / 保留 {2}", todo, fixedCount, hold);
            lblHomeNextV45.Text = "次にやること: " + next;
            lblHomeBaseV45.Text = baseline ? "固定基準: 設定済み" : "固定基準: 未設定";
            lblHomeWorkflowV46.Text = string.Format("ワークフロー: STEP {0}/5　解析 → 問題一覧 → 固定基準 → 出荷確認 → 最終監査", step);
            lblReleaseReadyV47.Text = "リリース準備: " + verdict;
            // UpdateReleaseCenterV66 must run before the next line, so the cockpit label copies
            // freshly computed progress text.
            UpdateReleaseCenterV66();
            lblHomeCockpitV65.Text = lblReleaseCenterProgressV66.Text;
        }

        private void HomeManualV45_Click(object sender, EventArgs e)
        {
            // The manual is looked up under a fixed file name in the application's startup folder.
            string manual = Path.Combine(Application.StartupPath, "TyranoTagScanner_操作マニュアル_2.00.pdf");
            if (!File.Exists(manual))
            {
                MessageBox.Show(this, "操作マニュアルが見つかりません。\r\n" + manual, "操作マニュアル", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            OpenWithShellV20(manual);
        }

        private void DetailedTabsV45_Changed(object sender, EventArgs e)
        {
            // These pages are shown only while chkDetailedTabsV45 is checked.
            TabPage[] detailed = { assetIndexPageV22, assetCatalogPageV24, refMatrixPageV25, usageLedgerPageV26, refTracePageV27,
                assetIntelPageV28, cleanupPageV29, storageAuditPageV30, deepAuditPageV31, optimizePageV32, actionPlanPageV33,
                historyPageV36, qaLedgerPageV41, trendPageV42 };
            TabPage selected = tabs.SelectedTab;
            // Clearing and re-adding from pagesV45 keeps the tab order identical to that list,
            // however often the option is toggled.
            tabs.TabPages.Clear();
            foreach (TabPage page in pagesV45)
                if (chkDetailedTabsV45.Checked || Array.IndexOf(detailed, page) < 0) tabs.TabPages.Add(page);
            // Restores the earlier selection if that page is still present. Otherwise the
            // TabControl keeps its own default selection.
            if (selected != null && tabs.TabPages.Contains(selected)) tabs.SelectedTab = selected;
        }
    }
}
