/*
 * Drives the main form through FormHarness to check that the home, problems, release center,
 * repair session, RC seal, release prep and guide pages follow the project's state as work
 * progresses. Each test builds a temporary project from TwoTags or Clean and scans it. It then
 * moves the project toward release in a fixed order: fix problems, rescan, write a baseline with
 * Baseline, then save the ship check with Ship. Labels, grids, clipboard text and the selected tab
 * are asserted after each step, so the order of steps inside a test matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace TyranoTagScanner.Tests
{
    public class PageTestsC
    {
        const string TwoTags = "*start\n[foo]\n[bar]\n[l]\n", Clean = "*start\n[l]\n";

        static TabPage Page(FormHarness h, string name) { return h.Get<TabPage>(name); }
        /// <summary>
        /// Assert.Same compares references, so this passes only when the tab control's selected
        /// page is the very TabPage object found under that name.
        /// </summary>
        static void On(FormHarness h, string page) { Assert.Same(Page(h, page), h.Get<TabControl>("tabs").SelectedTab); }

        /// <summary>
        /// Yields every descendant of c depth first, each parent before its children, but not c
        /// itself. It is used to reach controls the tests find by type or text rather than by name.
        /// </summary>
        static IEnumerable<Control> All(Control c)
        {
            foreach (Control child in c.Controls) { yield return child; foreach (Control d in All(child)) yield return d; }
        }

        /// <summary>
        /// Writes a baseline made only of two comment lines, a header and the current time, as
        /// UTF-8 without a byte order mark. It then reloads the baseline, so the baseline gate
        /// counts as set without using the baseline page's own buttons.
        /// </summary>
        static void Baseline(FormHarness h)
        {
            File.WriteAllText((string)h.Call("BaselinePathV43"), "# TyranoTagScanner V43 baseline\r\n# " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n", new UTF8Encoding(false));
            h.Call("LoadBaselineReviewV43");
        }

        /// <summary>
        /// Sets all five ship-check boxes to on and saves them. With on false it saves them all
        /// cleared, which is how a test reopens the device gate after passing it.
        /// </summary>
        static void Ship(FormHarness h, bool on = true)
        {
            foreach (string c in new[] { "chkShipBootV49", "chkShipRouteV49", "chkShipMediaV49", "chkShipSaveV49", "chkShipFinalV49" }) h.Get<CheckBox>(c).Checked = on;
            h.Click("btnShipSaveV49");
        }

        /// <summary>
        /// Returns column c of every row the harness reports for the grid, in row order.
        /// </summary>
        static string[] Col(FormHarness h, string grid, int c) { return h.Rows(grid).Select(r => r[c]).ToArray(); }

        // home labels per state, 次へ進む per step, 次の未対応へ, page buttons, state folder.
        [Fact]
        public void HomeFollowsTheWorkflowAndItsButtonsSelectTheNextPage()
        {
            FormHarness.Run(h =>
            {
                string root = FormHarness.Project("scenario/first.ks", TwoTags);
                h.Scan(root);
                // After the first scan only the analysis gate is passed, hence 25% as 1 of 4. Both
                // unknown tags are still open, so the verdict is BLOCKED and the next step is the
                // problems list.
                Assert.Equal("状態: 解析済み — 静的要対応 2件（未対応 2件）", h.Text("lblHomeStateV45"));
                Assert.Equal("次にやること: 問題一覧で要対応を確認・修正してください", h.Text("lblHomeNextV45"));
                Assert.Equal("固定基準: 未設定", h.Text("lblHomeBaseV45"));
                Assert.StartsWith("ワークフロー: STEP 2/5", h.Text("lblHomeWorkflowV46"));
                Assert.Equal("リリース準備: BLOCKED", h.Text("lblReleaseReadyV47"));
                Assert.Equal("完成度: 25%  (1/4 ゲート完了)", h.Text("lblHomeCockpitV65"));
                h.Click("btnHomeNextV46");
                On(h, "problemsPage");

                DataGridView grid = h.Get<DataGridView>("gridProblems");
                // Clearing the selection first makes row 0, the [foo] problem, the only selected
                // row, so 修正済み applies to that one problem alone.
                grid.ClearSelection();
                grid.Rows[0].Selected = true;
                h.Click("btnIssueDoneV39");
                Assert.Equal("対応状況: 未対応 1 / 修正済み 1 / 保留 0", h.Text("lblHomeProgressV53"));
                h.Click("btnNextTodoV53");
                On(h, "problemsPage");
                Assert.Equal("未対応のみ", h.Get<ComboBox>("cmbProblemFilter").SelectedItem);
                Assert.Equal(1, grid.CurrentRow.Index);
                Assert.Equal("[bar] 未定義のタグ", Assert.Single(h.Rows("gridProblems"))[2]);

                // Each home shortcut selects its own page, whatever the workflow step.
                h.Click("btnHomeBaselineV45");
                On(h, "baselinePageV43");
                h.Click("btnHomeReleaseV45");
                On(h, "releaseGatePageV34");
                h.Click("btnHomeProblemsV45");
                On(h, "problemsPage");

                // Rewriting the file with Clean and rescanning clears both problems. This moves
                // the workflow to step 3 and the verdict from BLOCKED to CHECK, and the next
                // button then points at the baseline page.
                File.WriteAllText(Path.Combine(root, "scenario/first.ks"), Clean);
                h.Scan(root);
                Assert.StartsWith("ワークフロー: STEP 3/5", h.Text("lblHomeWorkflowV46"));
                Assert.Equal("リリース準備: CHECK", h.Text("lblReleaseReadyV47"));
                h.Click("btnHomeNextV46");
                On(h, "baselinePageV43");
                // Once the baseline exists, the next button moves on to the ship page. After Ship
                // all four gates are passed, giving READY and 100%.
                Baseline(h);
                h.Click("btnHomeNextV46");
                On(h, "shipPageV49");
                Ship(h);
                Assert.Equal("次にやること: 最終監査で証跡を確認してください", h.Text("lblHomeNextV45"));
                Assert.Equal("固定基準: 設定済み", h.Text("lblHomeBaseV45"));
                Assert.StartsWith("ワークフロー: STEP 5/5", h.Text("lblHomeWorkflowV46"));
                Assert.Equal("リリース準備: READY", h.Text("lblReleaseReadyV47"));
                Assert.Equal("完成度: 100%  (4/4 ゲート完了)", h.Text("lblHomeCockpitV65"));

                // The real per-user state folder is moved aside so the button has to create it.
                // The finally block deletes whatever was created and moves the original back, even
                // when the assertion fails.
                string state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
                Directory.Move(state, state + ".aside");
                try { h.Click("btnStateFolderV54"); Assert.True(Directory.Exists(state)); }
                finally { if (Directory.Exists(state)) Directory.Delete(state, true); Directory.Move(state + ".aside", state); }
            });
        }

        // the four gates and verdict from BLOCKED to READY, 次へ進む, 状態をコピー, and the fix sprint.
        [Fact]
        public void ReleaseCenterGatesAndFixSprintWalkTheOpenProblems()
        {
            FormHarness.Run(h =>
            {
                string root = FormHarness.Project("scenario/first.ks", TwoTags);
                h.Scan(root);
                // With two open problems only gate ① is OK and gates ③ and ④ are unfinished, so
                // the verdict is BLOCKED and the next button leads to the problems page.
                Assert.Equal("① 解析      OK - 最新レポートがあります", h.Text("lblReleaseCenterScanV66"));
                Assert.Equal("② 問題      BLOCKED - 静的要対応 2件", h.Text("lblReleaseCenterIssuesV66"));
                Assert.StartsWith("③ 固定基準  未完了", h.Text("lblReleaseCenterBaselineV66"));
                Assert.StartsWith("④ 実機確認  未完了", h.Text("lblReleaseCenterDeviceV66"));
                Assert.StartsWith("最終判定: BLOCKED", h.Text("lblReleaseCenterVerdictV66"));
                h.Click("btnReleaseCenterNextV66");
                On(h, "problemsPage");
                // Seeding the clipboard with - makes the StartsWith below fail unless the copy
                // button really replaced the clipboard text.
                Clipboard.SetText("-");
                // The copy button is found by its text among all controls of the release center
                // page, after that page is selected.
                h.Get<TabControl>("tabs").SelectedTab = Page(h, "releaseCenterPageV66");
                All(Page(h, "releaseCenterPageV66")).OfType<Button>().Single(b => b.Text == "状態をコピー").PerformClick();
                Assert.StartsWith("TyranoTagScanner V67\r\n判定: BLOCKED\r\n完成度: 25% (1/4)\r\n解析: OK\r\n静的要対応: 2", Clipboard.GetText());

                DataGridView grid = h.Get<DataGridView>("gridProblems");
                // Column 6 holds the problem ID. Row 0 is the [foo] problem, whose ID must appear
                // in the copied fix instruction.
                string id = Col(h, "gridProblems", 6)[0];
                // Fix-next selects the first open problem, row 0, on the problems page.
                h.Click("btnFixNextV68");
                On(h, "problemsPage");
                Assert.Equal(0, grid.CurrentRow.Index);
                Clipboard.SetText("-");
                h.Click("btnFixCopyV68");
                Assert.StartsWith("[TyranoTagScanner V68 修正指示]\r\n問題ID: " + id + "\r\n種類: ■ 不正タグ\r\n場所: first.ks (行 2)\r\n内容: [foo] 未定義のタグ\r\n", Clipboard.GetText());
                // Done-and-next marks the current row 修正済み in column 3 and moves the current row
                // to the next open problem, at index 1.
                h.Click("btnFixDoneNextV68");
                Assert.Equal(new[] { "修正済み", "未対応" }, Col(h, "gridProblems", 3));
                Assert.Equal(1, grid.CurrentRow.Index);
                On(h, "problemsPage");

                // After a clean rescan the issue gate passes but baseline and device do not, so
                // the verdict is CHECK. The next button then walks to baseline and then to ship,
                // in that order.
                File.WriteAllText(Path.Combine(root, "scenario/first.ks"), Clean);
                h.Scan(root);
                Assert.StartsWith("最終判定: CHECK", h.Text("lblReleaseCenterVerdictV66"));
                h.Click("btnReleaseCenterNextV66");
                On(h, "baselinePageV43");
                Baseline(h);
                h.Click("btnReleaseCenterNextV66");
                On(h, "shipPageV49");
                Ship(h);
                Assert.Equal("完成度: 100%  (4/4 ゲート完了)", h.Text("lblReleaseCenterProgressV66"));
                Assert.StartsWith("② 問題      OK", h.Text("lblReleaseCenterIssuesV66"));
                Assert.StartsWith("③ 固定基準  OK", h.Text("lblReleaseCenterBaselineV66"));
                Assert.StartsWith("④ 実機確認  OK", h.Text("lblReleaseCenterDeviceV66"));
                Assert.StartsWith("最終判定: READY", h.Text("lblReleaseCenterVerdictV66"));
            });
        }

        // repair grid, 修正済みにする, 未完了のみ, and 解消/残存 after fixing one problem and re-scanning.
        [Fact]
        public void RepairSessionMarksDoneAndReconcileSeesTheFixAfterRescan()
        {
            FormHarness.Run(h =>
            {
                string root = FormHarness.Project("scenario/first.ks", TwoTags);
                h.Scan(root);
                // IDs come in scan order, [foo] first and [bar] second. The repair grid lists the
                // same problems, with the ID in its last column.
                string[] ids = Col(h, "gridProblems", 6);
                string foo = ids[0], bar = ids[1];
                Assert.Equal(new[] { "未対応", "■ 不正タグ", "first.ks (行 3)", "[bar] 未定義のタグ", bar }, h.Rows("gridRepairV69")[1]);

                DataGridView repair = h.Get<DataGridView>("gridRepairV69");
                // The repair page is selected and row 1, the [bar] problem, is made current before
                // 修正済みにする. The status change therefore lands on [bar] and shows up in column 3 of
                // the problems grid.
                h.Get<TabControl>("tabs").SelectedTab = Page(h, "repairSessionPageV69");
                repair.CurrentCell = repair.Rows[1].Cells[0];
                h.Click("btnRepairDoneV69");
                Assert.Equal(new[] { "未対応", "修正済み" }, Col(h, "gridProblems", 3));
                // One of two problems fixed gives 50%.
                Assert.StartsWith("修正セッション: 未対応 1 / 修正済み 1 / 保留 0　進捗 50%", h.Text("lblRepairStatsV69"));
                // With only open items shown, the repair grid keeps just [foo].
                h.Get<CheckBox>("chkRepairOnlyOpenV69").Checked = true;
                Assert.Equal(foo, Assert.Single(h.Rows("gridRepairV69"))[4]);

                // Removing only [bar] and rescanning lets reconciliation compare statuses with the
                // new scan. [bar] was marked fixed and is gone, so it is 解消. [foo] is still open
                // and detected again, so it is 残存.
                File.WriteAllText(Path.Combine(root, "scenario/first.ks"), "*start\n[foo]\n[l]\n");
                h.Scan(root);
                var rec = h.Rows("gridReconcileV70");
                Assert.Equal(2, rec.Count);
                Assert.Contains(rec, r => r.SequenceEqual(new[] { "解消", bar, "修正済み", "検出なし" }));
                Assert.Contains(rec, r => r.SequenceEqual(new[] { "残存", foo, "未対応", "再検出" }));
                Assert.StartsWith("再解析照合: 解消 1 / 残存 1", h.Text("lblReconcileV70"));
            });
        }

        // 封印 writes the seal and RC-001; 検証 follows the state; certificate precondition; archive list over a dated folder.
        [Fact]
        public void RcSealLedgerVerifyAndArchiveList()
        {
            FormHarness.Run(h =>
            {
                // A clean scan plus baseline and ship passes all four gates, the state in which
                // freezing writes the seal.
                string root = FormHarness.Project("scenario/first.ks", Clean);
                h.Scan(root);
                Baseline(h);
                Ship(h);
                h.Click("btnRcFreezeV75");
                // The seal file is read as lines, so each key=value pair must stand on a line of
                // its own.
                string[] seal = File.ReadAllLines((string)h.Call("RcFreezePathV75"));
                Assert.Contains("root=" + root, seal);
                Assert.Contains("issues=0", seal);
                Assert.Contains("ship=complete", seal);
                // The ledger has one row for this freeze: generation in column 0, project root in
                // column 2, state in column 4.
                string[] ledger = Assert.Single(h.Rows("gridReleaseLedgerV76"));
                Assert.Equal(new[] { "RC-001", root, "SEALED" }, new[] { ledger[0], ledger[2], ledger[4] });
                Assert.Equal("RC状態: SEALED / 退行なし", h.Text("lblRcFreezeStateV75"));

                // Clearing the ship check after sealing makes verify report a change. Row 3 of the
                // freeze grid shows the device check as complete at seal time and incomplete now.
                Ship(h, false);
                h.Click("btnRcVerifyV75");
                Assert.Equal("RC状態: CHECK / 変更または退行あり", h.Text("lblRcFreezeStateV75"));
                Assert.Equal(new[] { "実機確認", "完了", "未完了", "要確認" }, h.Rows("gridRcFreezeV75")[3]);
                // Saving the ship check again and refreshing the ledger returns the state to
                // SEALED, with column 3 OK for all four checks.
                Ship(h);
                h.Click("btnLedgerRefreshV76");
                Assert.Equal("RC状態: SEALED / 退行なし", h.Text("lblRcFreezeStateV75"));
                Assert.Equal(new[] { "OK", "OK", "OK", "OK" }, Col(h, "gridRcFreezeV75", 3));
                Assert.Equal("RC履歴: 1世代  /  最新 RC-001", h.Text("lblReleaseLedgerV76"));
                Assert.Equal("RC-001", h.Call("LatestReleaseGenerationV77"));
                // Sealing alone does not write the certificate file.
                Assert.False(File.Exists(Path.Combine(root, "TyranoTagScanner_RELEASE_CERTIFICATE_V77.json")));

                h.Click("btnRefreshArchiveV77");
                Assert.Equal("完成アーカイブ: まだありません", h.Text("lblReleaseArchiveV77"));
                // An RC-001 archive folder is created by hand with only a report and a manifest.
                // The refresh then lists it as one generation, and column 3 reads -.
                string dated = Path.Combine(root, "_TyranoTagScanner_ReleaseArchive", "RC-001_20250101_120000");
                Directory.CreateDirectory(dated);
                File.WriteAllText(Path.Combine(dated, "analysis_report.log"), "r");
                File.WriteAllText(Path.Combine(dated, "archive_manifest.json"), "{}");
                h.Click("btnRefreshArchiveV77");
                string[] row = Assert.Single(h.Rows("gridReleaseArchiveV77"));
                Assert.Equal(new[] { "RC-001_20250101_120000", "あり", "-", "あり" }, new[] { row[0], row[2], row[3], row[4] });
                Assert.Equal("完成アーカイブ: 1世代", h.Text("lblReleaseArchiveV77"));
            });
        }

        // start guide, release prep and public RC checklists before and after a scan; 解析を始める selects home.
        [Fact]
        public void StartGuideReleasePrepAndPublicRcChecklists()
        {
            FormHarness.Run(h =>
            {
                string root = FormHarness.Project("scenario/first.ks", Clean);
                // The manual row is expected as OK both before and after the scan.
                const string manual = "OK";
                // Only the root is set and no scan has run, so the scan row reads 未実行 and the
                // problem count reads -.
                h.Get<TextBox>("txtRoot").Text = root;
                h.Click("btnPublicCheckV78");
                Assert.Equal(new[] { "OK", "OK", "未実行", "-", manual }, Col(h, "gridPublicCheckV78", 1));
                Assert.Equal("公開版チェック: 上から順に確認してください", h.Text("lblPublicStateV78"));
                h.Click("btnPublicRcCheckV80");
                Assert.Equal(new[] { "OK", "未実行", "-" }, Col(h, "gridPublicRcV80", 1));
                Assert.Equal("現在の状態: SCAN  /  解析を実行してください", h.Text("lblPublicRcV80"));
                // The RC check leaves the release prep page selected, and its start button then
                // selects the home page.
                On(h, "releasePrepPageV79");
                h.Click("btnPublicStartV78");
                On(h, "homePageV45");

                // After a scan the problem count is 0 and the static checks pass, so the next step
                // is the device check.
                h.Scan(root);
                h.Click("btnPublicCheckV78");
                Assert.Equal(new[] { "OK", "OK", "OK", "0", manual }, Col(h, "gridPublicCheckV78", 1));
                Assert.Equal("公開版チェック: 静的確認OK - 次は実機確認", h.Text("lblPublicStateV78"));
                h.Click("btnReleasePrepCheckV79");
                // The project, KS, scan and zero-problem rows pass, and so does the manual row.
                // Baseline, device and RC seal are not done, giving 5 of 8 and CHECK.
                Assert.Equal(new[] { "プロジェクト", "KS検出", "解析", "静的要対応0件", "固定基準", "実機確認", "RC封印", "V79マニュアル" }, Col(h, "gridReleasePrepV79", 0));
                Assert.Equal(new[] { "OK", "OK", "OK", "OK", "要確認", "要確認", "要確認", manual }, Col(h, "gridReleasePrepV79", 1));
                Assert.Equal("公開前判定: 5/8  CHECK", h.Text("lblReleasePrepV79"));
                h.Click("btnPublicRcStartV80");
                On(h, "homePageV45");
                h.Click("btnPublicRcCheckV80");
                Assert.Equal("現在の状態: STATIC OK  /  実機確認後、公開前チェックへ進めます", h.Text("lblPublicRcV80"));
            });
        }

        // the 使い方 page lists the steps in order and explains ■ □ ◆.
        [Fact]
        public void GuidePageListsTheStepsAndSymbols()
        {
            FormHarness.Run(h =>
            {
                TabPage guide = Page(h, "guidePage");
                Assert.Contains(guide, h.Get<TabControl>("tabs").TabPages.Cast<TabPage>());
                Assert.Equal("使い方", guide.Text);
                string text = All(guide).OfType<RichTextBox>().Single().Text;
                // at carries each match position into the next search, so the steps must appear in
                // the listed order. The step name is the failure message.
                int at = 0;
                foreach (string step in new[] { "参照", "解析開始", "問題一覧", "再解析", "基準差分", "出荷確認", "最終監査" })
                    Assert.True((at = text.IndexOf(step, at, StringComparison.Ordinal)) >= 0, step);
                Assert.Contains("■ 不正タグ候補", text);
                Assert.Contains("□ 不足SE/BGM", text);
                Assert.Contains("◆ 静的素材/遷移", text);
            });
        }
    }
}
