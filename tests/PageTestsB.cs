using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TyranoTagScanner.Tests
{
    public class PageTestsB
    {
        const string V1 = "*start\n[foo]\n[playbgm storage=\"title.ogg\"]\n[bg storage=\"room.jpg\"]\n[baz]\n";
        const string V2 = "*start\n[foo]\n[playbgm storage=\"title.ogg\"]\n[bg storage=\"room.jpg\"]\n[bar]\n[playse storage=\"hit.ogg\"]\n";
        /// <summary>
        /// These are the header lines of a hand-written fixed baseline file. Its timestamp line is
        /// what lblBaselineV43 shows after a reload.
        /// </summary>
        const string Head = "# TyranoTagScanner V43 baseline\r\n# 2026-01-02 03:04:05\r\n";

        static void ClickText(FormHarness h, string page, string text)
        {
            TabPage p = h.Get<TabPage>(page);
            h.Get<TabControl>("tabs").SelectedTab = p;
            Func<Control, Button> find = null;
            // A depth-first search finds the first Button whose Text equals text. find is assigned
            // after its declaration so that the lambda can call itself. If nothing matches, find
            // returns null and PerformClick throws.
            find = c => c.Controls.Cast<Control>().Select(k => k is Button && k.Text == text ? (Button)k : find(k)).FirstOrDefault(b => b != null);
            find(p).PerformClick();
            Application.DoEvents();
        }

        static int Row(FormHarness h, string detail)
        {
            return h.Get<DataGridView>("gridProblems").Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[2].Value).Contains(detail)).Index;
        }

        static void Mark(FormHarness h, string detail, params string[] buttons)
        {
            DataGridView g = h.Get<DataGridView>("gridProblems");
            g.ClearSelection();
            g.Rows[Row(h, detail)].Selected = true;
            foreach (string b in buttons) h.Click(b);
        }

        static string[] Clip(Action click)
        {
            // Seeding the clipboard with "-" means a click that copies nothing yields ["-"]
            // instead of earlier text. Empty lines are dropped.
            Clipboard.SetText("-");
            click();
            return Clipboard.GetText().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        static void DoubleClick(DataGridView grid, int row)
        {
            // Calls the protected raiser so CellDoubleClick handlers run for column 0 of that row.
            typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, row) });
        }

        static IEnumerable<string> Sorted(IEnumerable<string> items) { return items.OrderBy(x => x, StringComparer.Ordinal); }

        // issue states and memos over a re-scan; lifecycle, IDs, resolved log, QA ledger, trend.
        [Fact]
        public void IssueWorkflowPersistsAndRescanFeedsLifecycleQaLedgerAndTrend()
        {
            FormHarness.Run(h =>
            {
                string root = FormHarness.Project("scenario/first.ks", V1);
                h.Scan(root);
                DataGridView g = h.Get<DataGridView>("gridProblems");
                Assert.All(h.Rows("gridProblems"), r => Assert.Matches("^ISS-[0-9A-F]{12}$", r[6]));
                // Keyed by the first word of the detail, such as "[foo]", "[bg]" or
                // "bgm/title.ogg". These keys stay the same from V1 to V2.
                var ids = h.Rows("gridProblems").ToDictionary(r => r[2].Split(' ')[0], r => r[6]);
                Mark(h, "[foo]", "btnIssueDoneV39");
                Mark(h, "title.ogg", "btnIssueHoldV39");
                Mark(h, "room.jpg", "btnIssueHoldV39", "btnIssueTodoV39");
                string state = (string)h.Call("WorkflowPathV39"), marked = File.ReadAllText(state);
                g.Rows[Row(h, "title.ogg")].Cells[4].Value = "later";
                h.Click("btnIssueSaveV39");
                string saved = File.ReadAllText(state);
                Assert.NotEqual(marked, saved);
                g.CurrentCell = g.Rows[Row(h, "room.jpg")].Cells[4];
                g.BeginEdit(true);
                g.EditingControl.Text = "retry";
                g.EndEdit();
                // A memo typed through the editing control is saved without a button press. The
                // text from the explicit save is kept as state + ".bak" before the file is
                // overwritten.
                Assert.Equal(saved, File.ReadAllText(state + ".bak"));
                Assert.NotEqual(saved, File.ReadAllText(state));

                File.WriteAllText(Path.Combine(root, "scenario/first.ks"), V2);
                h.NewForm();
                int ledger = h.Rows("gridQaLedgerV41").Count;
                h.Scan(root);
                var rows = h.Rows("gridProblems");
                // The held title.ogg keeps its state, memo and ID through the rescan, and column 5
                // shows the continuing lifecycle.
                Assert.Equal(new[] { "保留", "later", "継続", ids["bgm/title.ogg"] }, rows[Row(h, "title.ogg")].Skip(3));
                Assert.Equal(new[] { "未対応", "retry", "継続", ids["[bg]"] }, rows[Row(h, "room.jpg")].Skip(3));
                Assert.Equal(new[] { "未対応", "", "新規" }, rows[Row(h, "[bar]")].Skip(3).Take(3));
                string[] foo = rows[Row(h, "[foo]")];
                Assert.Equal(ids["[foo]"], foo[6]);
                h.Get<ComboBox>("cmbProblemFilter").SelectedItem = "新規のみ";
                Assert.Equal(new[] { "[bar]", "sound/hit.ogg" }, Sorted(h.Rows("gridProblems").Select(r => r[2].Split(' ')[0])));
                // The dropped [baz] is written to the resolved log, and its ID starts a line in
                // the issue history.
                Assert.Contains("[baz] 未定義のタグ", File.ReadAllText((string)h.Call("ResolvedPathV40")));
                Assert.Contains(File.ReadAllLines((string)h.Call("IssueHistoryPathV42")), l => l.StartsWith(ids["[baz]"] + ","));

                string[] top = h.Rows("gridQaLedgerV41")[0];
                Assert.Equal(ledger + 1, h.Rows("gridQaLedgerV41").Count);
                Assert.Equal(new[] { "5", "2", "1", "1" }, new[] { top[1], top[2], top[5], top[8] });
                h.Get<DataGridView>("gridQaLedgerV41").Rows.Clear();
                ClickText(h, "qaLedgerPageV41", "再読込");
                // After the grid is cleared, reloading through the page's button must rebuild the
                // same top row, so the ledger is not kept only in the grid.
                Assert.Equal(top, h.Rows("gridQaLedgerV41")[0]);
                h.Get<DataGridView>("gridTrendV42").Rows.Clear();
                ClickText(h, "trendPageV42", "再読込");
                string[] trend = h.Rows("gridTrendV42")[0];
                // Five problems, one more than V1's four, two of them new.
                Assert.Equal(new[] { "5", "+1", "2", "1", "16.7%" }, new[] { trend[1], trend[2], trend[3], trend[5], trend[8] });
                Assert.Equal("品質推移: " + (ledger + 1) + "回 / 現在 5件", h.Text("lblTrendV42"));
                Assert.StartsWith("前回比較: +1件　新規 2 / 再発 ", h.Text("lblTrendSignalV42"));

                h.Scan(FormHarness.Project("scenario/first.ks", V2));
                // A fresh folder with the same V2 text carries no state: every row, hidden ones
                // included, has the default state, an empty memo and the new lifecycle, as [bar]
                // had above.
                Assert.All(h.Rows("gridProblems", false), r => Assert.Equal(new[] { "未対応", "", "新規" }, r.Skip(3).Take(3)));
                // This is the [foo] row captured after the first project's rescan. It was marked
                // done in V1 but is still present, so it carries the recurrence lifecycle and an
                // untracked state.
                Assert.Equal(new[] { "再発", "未対応" }, new[] { foo[5], foo[3] });
            });
        }

        // both baselines, history and health after a re-scan (one fixed, two added).
        [Fact]
        public void BaselinesHistoryAndHealthFollowARescan()
        {
            FormHarness.Run(h =>
            {
                string root = FormHarness.Project("scenario/first.ks", V1);
                h.Scan(root);
                h.Click("btnSaveBaselineV35");
                // A baseline saved right after the V1 scan reports no new problems and four
                // continuing ones.
                Assert.Equal("差分監査: STABLE — 新規0件 / 継続 4件", h.Text("lblRegressionStateV35"));
                var before = h.Rows("gridProblems");
                File.WriteAllText(Path.Combine(root, "scenario/first.ks"), V2);
                h.NewForm();
                h.Scan(root);

                Assert.Equal("差分監査: REGRESSION — 新規問題 2件", h.Text("lblRegressionStateV35"));
                // These counts match the V1-to-V2 change: two added, three unchanged and [baz]
                // resolved.
                Assert.Equal("新規 2 / 継続 3 / 解消 1", h.Text("lblRegressionCountsV35"));
                Assert.Equal(new[] { "新規", "新規", "継続", "継続", "継続", "解消" }, Sorted(h.Rows("gridRegressionV35").Select(r => r[0])));
                h.Get<ComboBox>("cmbRegressionFilterV35").SelectedItem = "解消";
                Assert.Equal(new[] { "解消", "■ 不正タグ", "first.ks (行 5)", "[baz] 未定義のタグ" }, h.Rows("gridRegressionV35").Single().Take(4));
                h.Get<ComboBox>("cmbRegressionFilterV35").SelectedItem = "新規";
                // The upper-case search still finds hit.ogg, so matching ignores case.
                h.Get<TextBox>("txtRegressionSearchV35").Text = "HIT.ogg";
                string[] hit = h.Rows("gridRegressionV35").Single();
                Assert.Equal(new[] { "新規", "first.ks (行 6)" }, new[] { hit[0], hit[2] });
                Assert.Equal(new[] { "状態\t種類\t場所\t内容\t説明", string.Join("\t", hit) }, Clip(() => h.Click("btnRegressionCopyV35")));
                h.Get<DataGridView>("gridRegressionV35").Rows.Clear();
                h.Click("btnCompareBaselineV35");
                Assert.Equal(6, h.Rows("gridRegressionV35", false).Count);
                // a problem row opens <root>/scenario/<file>, which the shell under Mono refuses
                foreach (string grid in new[] { "gridRegressionV35", "gridActionPlanV33", "gridReleaseGateV34" })
                    Assert.Equal("ファイルを開けません;", h.Closing(() => DoubleClick(h.Get<DataGridView>(grid), 0)));

                h.Get<DataGridView>("gridHistoryV36").Rows.Clear();
                h.Click("btnHistoryRefreshV36");
                // Two runs: the first is the base and the second is one problem worse. Column 6,
                // the duration in the copy header, is skipped because it varies between runs.
                Assert.Equal(new[] { "4 2 1 1 基準 STABLE", "5 2 2 1 +1 WORSE" }, h.Rows("gridHistoryV36").Select(r => string.Join(" ", r.Skip(1).Take(5).Concat(r.Skip(7)))));
                Assert.Equal("解析履歴: 2回 ｜ 初回 4件 → 最新 5件 ｜ 通算 1件増加", h.Text("lblHistorySummaryV36"));
                string[] copied = Clip(() => h.Click("btnHistoryCopyV36"));
                Assert.Equal("日時\t合計\t不正\t音声\tその他\t前回比\t所要時間\t判定", copied[0]);
                Assert.Equal(3, copied.Length);

                Assert.Equal("固定基準: 未設定", h.Text("lblBaselineV43"));
                // Writes the fixed baseline by hand: the header, then one line per V1 problem
                // holding its ID, kind, place and detail.
                File.WriteAllText((string)h.Call("BaselinePathV43"), Head
                    + string.Concat(before.Select(r => r[6] + "," + r[0] + "," + r[1] + "," + r[2] + "\r\n")));
                ClickText(h, "baselinePageV43", "再読込");
                Assert.Equal("固定基準: 2026-01-02 03:04:05 / 基準 4件", h.Text("lblBaselineV43"));
                Assert.StartsWith("基準差分: 新規 2 / 継続 3 / 解消 1", h.Text("lblBaselineSignalV43"));
                string[] baz = before.Single(r => r[2].StartsWith("[baz]"));
                // The continuing entries are the V1 IDs in order, without [baz]'s ID, which shows
                // that IDs stay stable across scans.
                Assert.Equal(before.Select(r => r[6]).Where(id => id != baz[6]), h.Rows("gridBaselineV43").Where(r => r[0] == "継続").Select(r => r[1]));
                Assert.Contains("解消\t" + baz[6] + "\t" + string.Join("\t", baz.Take(3)), Clip(() => ClickText(h, "baselinePageV43", "コピー")));

                Assert.Contains("固定ベースライン 未設定", h.Rows("gridHealthV37").Select(r => r[1] + " " + r[2]));
                h.Click("btnHealthRefreshV37");
                // The health row for the fixed baseline changes only after the refresh.
                Assert.Contains("固定ベースライン 設定済み", h.Rows("gridHealthV37").Select(r => r[1] + " " + r[2]));
                Assert.Equal("プロジェクト健康度: REGRESSION  —  基準保存後に新規差分あり", h.Text("lblHealthTitleV37"));
                Assert.Equal(new[] { "現在の要対応\n5件", "前回比\n+1", "基準差分\n新規 2 / 解消 1", "リリース\n要確認" },
                    new[] { "lblHealthIssuesV37", "lblHealthTrendV37", "lblHealthRegressionV37", "lblHealthReleaseV37" }.Select(h.Text));
                copied = Clip(() => h.Click("btnHealthCopyV37"));
                Assert.Equal(h.Text("lblHealthTitleV37"), copied[0]);
                Assert.Contains(copied, l => l.StartsWith("[B] 解析履歴: 前回 4 → 今回 5 / "));

                TabControl tabs = h.Get<TabControl>("tabs");
                DataGridView health = h.Get<DataGridView>("gridHealthV37");
                // Each health row whose description names a page in 「」 (the regression row aside)
                // is double-clicked starting from the settings page. The selected tab's Text must
                // then equal that name, so a row that switched nowhere fails unless it names
                // settings.
                var named = health.Rows.Cast<DataGridViewRow>().Where(r => r.Cells[3].Value.ToString().Contains("「") && r.Cells[1].Value.ToString() != "差分監査").ToList();
                Assert.Equal(named.Select(r => r.Cells[1].Value + " → " + r.Cells[3].Value.ToString().Split('「', '」')[1]).ToList(), named.Select(r =>
                {
                    tabs.SelectedTab = h.Get<TabPage>("settingsPage");
                    DoubleClick(health, r.Index);
                    return r.Cells[1].Value + " → " + tabs.SelectedTab.Text;
                }).ToList());
            });
        }

        // storage, large files, duplicates, optimisation, action plan, release gate.
        [Fact]
        public void AssetAuditsOptimisationActionPlanAndReleaseGate()
        {
            FormHarness.Run(h =>
            {
                const int MB = 1024 * 1024;
                string dup = new string('d', 3000);
                // big.ogg (2 MB) is referenced, while huge.png (3 MB) and mid.png (1.5 MB) are
                // not. Three identical 3000-byte files sit in three folders, and two of them are
                // named a.ogg. [foo] and the missing miss.ogg are the problems that must be fixed.
                h.Scan(FormHarness.Project("scenario/first.ks", "*start\n[playbgm storage=\"big.ogg\"]\n[foo]\n[playse storage=\"miss.ogg\"]\n",
                    "bgm/big.ogg", new string('b', 2 * MB), "bgimage/huge.png", new string('h', 3 * MB), "image/mid.png", new string('m', 3 * MB / 2),
                    "bgm/a.ogg", dup, "sound/a.ogg", dup, "image/c.png", dup));

                Assert.Equal(new[] { "A", "A", "B", "B", "C" }, h.Rows("gridActionPlanV33").Select(r => r[0]));
                // Keeping one of the three 3000-byte copies saves 6000 bytes, and 6000 / 1024 =
                // 5.86, shown as 5.9 KB.
                Assert.StartsWith("対応プラン: A 要修正 2件 ｜ B 要確認 2件 ｜ C 整理候補 1件 ｜ 重複の理論削減 5.9 KB", h.Text("lblActionSummaryV33"));
                h.Get<ComboBox>("cmbActionFilterV33").SelectedItem = "要確認";
                Assert.Equal(new[] { "huge.png", "mid.png" }, Sorted(h.Rows("gridActionPlanV33").Select(r => r[2])));
                h.Get<TextBox>("txtActionSearchV33").Text = "MID";
                Assert.Equal(new[] { "優先度\t分類\t対象\t参照元\t影響\t対応", string.Join("\t", h.Rows("gridActionPlanV33").Single()) }, Clip(() => h.Click("btnActionCopyV33")));

                Assert.Equal("リリース判定: BLOCKED — 確定問題 2件（固定基準未設定）", h.Text("lblReleaseStateV34"));
                Assert.StartsWith("BLOCKER 2 / CHECK 2 / INFO 1　固定基準: 未設定", h.Text("lblReleaseCountsV34"));
                h.Get<ComboBox>("cmbReleaseFilterV34").SelectedItem = "CHECK";
                Assert.Equal(new[] { "huge.png", "mid.png" }, Sorted(h.Rows("gridReleaseGateV34").Select(r => r[2])));
                h.Get<TextBox>("txtReleaseSearchV34").Text = "huge";
                string[] gate = Clip(() => h.Click("btnReleaseCopyV34"));
                Assert.Equal("判定\t確認項目\t対象\t根拠\t次の対応", gate[0]);
                Assert.StartsWith("CHECK\t大容量・静的参照0\thuge.png\tbgimage/huge.png / 3.00 MB\t", gate.Single(l => l != gate[0]));

                // Seven files: 6.5 MB of large files plus the three 3000-byte copies and first.ks
                // round to 6.51 MB. Every file except the referenced big.ogg counts for review,
                // which comes to 4.51 MB.
                Assert.Equal("容量監査: 7ファイル / 6.51 MB　整理要確認 6ファイル / 4.51 MB", h.Text("lblStorageStatsV30"));
                // The bgm row's 2.9 KB is the 3000-byte bgm/a.ogg, since 3000 / 1024 = 2.93.
                Assert.Contains(new[] { "bgm", "2", "2.00 MB", "1", "2.9 KB", "0.1%" }, h.Rows("gridStorageFoldersV30"));
                string[] same = h.Rows("gridNameCollisionsV30").Single();
                // Only the two a.ogg files collide by name; c.png shares their content but not
                // their name.
                Assert.Equal(new[] { "a.ogg", "2", "bgm/a.ogg", "sound/a.ogg" }, same.Take(2).Concat(Sorted(same[2].Split(new[] { " | " }, 0))));
                Assert.StartsWith("同名衝突候補: 1グループ", h.Text("lblCollisionStatsV30"));
                h.Get<TextBox>("txtStorageSearchV30").Text = "sound";
                Assert.Equal(new[] { "sound" }, h.Rows("gridStorageFoldersV30").Select(r => r[0]));
                Assert.Single(h.Rows("gridNameCollisionsV30"));
                h.Get<TextBox>("txtStorageSearchV30").Text = "image";
                Assert.Equal(new[] { "bgimage", "image" }, Sorted(h.Rows("gridStorageFoldersV30").Select(r => r[0])));
                Assert.Empty(h.Rows("gridNameCollisionsV30"));

                Assert.Empty(h.Rows("gridLargeFilesV31"));
                h.Get<NumericUpDown>("numLargeMBV31").Value = 1;
                h.Click("btnRefreshDeepV31");
                // Nothing is listed until the threshold is lowered to 1 MB and refreshed. The
                // three large files then total 2 + 3 + 1.5 = 6.50 MB.
                Assert.Equal(new[] { "bgimage/huge.png 3.00 MB", "bgm/big.ogg 2.00 MB", "image/mid.png 1.50 MB" }, h.Rows("gridLargeFilesV31").Select(r => r[2] + " " + r[3]));
                Assert.Equal("1 MB以上: 3ファイル / 合計 6.50 MB", h.Text("lblLargeStatsV31"));
                Assert.Equal(new[] { "bgm/a.ogg+image/c.png", "bgm/a.ogg+sound/a.ogg", "image/c.png+sound/a.ogg" },
                    Sorted(h.Rows("gridDuplicatesV31").Select(r => string.Join("+", Sorted(new[] { r[1], r[2] })))));
                // Three identical files make three pairs, and 3 × 3000 / 1024 = 8.79 KB.
                Assert.StartsWith("完全重複ペア: 3 / 重複側容量の参考合計 8.8 KB", h.Text("lblDuplicateStatsV31"));

                // Only unreferenced large files are listed, so the referenced big.ogg is absent.
                // At the 2 MB threshold below, the 1.5 MB mid.png also drops out.
                Assert.Equal(new[] { "bgimage/huge.png", "image/mid.png" }, h.Rows("gridPriorityV32").Select(r => r[2]));
                string[] group = h.Rows("gridDupGroupsV32").Single();
                Assert.Equal(new[] { "3", "2.9 KB", "5.9 KB", "bgm/a.ogg", "image/c.png", "sound/a.ogg" }, group.Take(3).Concat(Sorted(group[3].Split(new[] { " | " }, 0))));
                Assert.Equal("完全重複: 1グループ / 理論上の削減可能容量 5.9 KB", h.Text("lblDupGroupsV32"));
                h.Get<NumericUpDown>("numPriorityMBV32").Value = 2;
                h.Click("btnRefreshOptimizeV32");
                Assert.Equal(new[] { "bgimage/huge.png" }, h.Rows("gridPriorityV32").Select(r => r[2]));
                Assert.Equal("2 MB以上・静的参照0: 1ファイル / 3.00 MB", h.Text("lblPriorityV32"));

                string foo = h.Rows("gridProblems").Single(r => r[2].StartsWith("[foo]"))[6];
                // A fixed baseline that holds only [foo] splits the two blockers into one known
                // and one new.
                File.WriteAllText((string)h.Call("BaselinePathV43"), Head + foo + ",■ 不正タグ,first.ks (行 3),[foo] 未定義のタグ\r\n");
                h.Get<ComboBox>("cmbReleaseFilterV34").SelectedItem = "BLOCKER";
                h.Get<TextBox>("txtReleaseSearchV34").Text = "";
                h.Click("btnReleaseRefreshV34");
                Assert.Equal("リリース判定: BLOCKED — 確定問題 2件（新規 1 / 既知 1）", h.Text("lblReleaseStateV34"));
                Assert.StartsWith("BLOCKER 2 / CHECK 1 / INFO 1　固定基準: 設定済み", h.Text("lblReleaseCountsV34"));
                Assert.Equal(new[] { "固定基準から継続 / [foo]", "固定基準以後の新規 / sound/miss.ogg" }, h.Rows("gridReleaseGateV34").Select(r => r[3].Split(' ')[0] + " / " + r[3].Split(' ')[2]));
            });
        }
    }
}
