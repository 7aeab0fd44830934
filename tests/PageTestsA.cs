/*
 * Drives MainForm end to end through FormHarness: each test builds a temporary project, scans it
 * and checks the grids, labels, clipboard text and files of the form's pages, including their
 * filters and copy buttons. The helpers turn chosen columns of each visible row into one
 * "|"-joined string. An expected array therefore lists the visible rows in grid order, or in
 * ordinal order when Sorted is used. Pick and Choose select a row or a combo item the way a user
 * would.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TyranoTagScanner.Tests
{
    public class PageTestsA
    {
        /// <summary>
        /// Path/content pairs shared by two tests. first.ks refers to a.ogg twice, to a missing
        /// sound, to an "&amp;" dynamic path ending in keep.ogg and to a background also used in
        /// second.ks, and it jumps to second.ks. sound/old.ogg and fgimage/face.png are never
        /// named. Content lengths set the file sizes, so "jpg!" is 4 B.
        /// </summary>
        static readonly string[] Assets = { "scenario/first.ks",
            "*start\n[playbgm storage=\"a.ogg\"]\n[playbgm storage=\"a.ogg\"]\n[playse storage=\"missing.ogg\"]\n[playbgm storage=\"&f.dir/keep.ogg\"]\n[bg storage=\"room.jpg\"]\n[jump storage=\"second.ks\" target=\"*top\"]\n",
            "scenario/second.ks", "*top\n[bg storage=\"room.jpg\"]\n",
            "bgm/a.ogg", "x", "bgm/keep.ogg", "kk", "sound/old.ogg", "old", "bgimage/room.jpg", "jpg!", "fgimage/face.png", "png" };

        static void Pick(FormHarness h, string grid, int col, string value)
        {
            DataGridView g = h.Get<DataGridView>(grid);
            h.Get<TabControl>("tabs").SelectedTab = (TabPage)g.Parent.Parent;
            // Single throws unless exactly one visible row holds the value in column col, so the
            // value must be unique among visible rows. Cell 0 of that row becomes current.
            g.CurrentCell = g.Rows.Cast<DataGridViewRow>().Single(r => r.Visible && Convert.ToString(r.Cells[col].Value) == value).Cells[0];
        }

        static string[] Shown(FormHarness h, string grid, params int[] cols)
        {
            // For example, cols 0 and 2 of the row {a, b, c} give "a|c".
            return h.Rows(grid).Select(r => string.Join("|", cols.Select(i => r[i]))).ToArray();
        }

        static string[] Sorted(FormHarness h, string grid, params int[] cols) { return Shown(h, grid, cols).OrderBy(s => s, StringComparer.Ordinal).ToArray(); }

        static void Choose(FormHarness h, string combo, string item) { h.Get<ComboBox>(combo).SelectedItem = item; }

        [Fact] // past the confirmation, only unreferenced audio under bgm/ and sound/ goes, listed in the report
        public void DeleteUnusedRemovesUnreferencedAudioAndListsIt()
        {
            FormHarness.Run(h =>
            {
                // used.ogg is named directly and keep.ogg only through an "&" path, while
                // unused.mp3 and gone.wav are named nowhere. notes.txt and bgimage/room.jpg are
                // unreferenced files that must nevertheless be kept.
                string root = FormHarness.Project("scenario/first.ks", "[playbgm storage=\"used.ogg\"]\n[playse storage=\"&f.dir/keep.ogg\"]\n[l]\n",
                    "bgm/used.ogg", "u", "bgm/unused.mp3", "x", "sound/keep.ogg", "k", "sound/gone.wav", "g", "sound/notes.txt", "n", "bgimage/room.jpg", "r");
                CheckBox delete = h.Get<CheckBox>("chkDeleteUnused");
                delete.Checked = true;
                try
                {
                    // The worker is started directly with a three-element argument, with
                    // scanStarted set by reflection, so btnScan's Click handler takes no part. The
                    // finally block clears the checkbox even if the wait fails.
                    h.Get<TextBox>("txtRoot").Text = root;
                    typeof(MainForm).GetField("scanStarted", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(h.Form, DateTime.Now);
                    BackgroundWorker worker = h.Get<BackgroundWorker>("worker");
                    bool completed = false;
                    worker.RunWorkerCompleted += (s, e) => completed = true;
                    worker.RunWorkerAsync(new object[] { root, true, false });
                    for (DateTime limit = DateTime.Now.AddSeconds(60); !completed && DateTime.Now < limit; Thread.Sleep(10)) Application.DoEvents();
                    Assert.True(completed);
                }
                finally { delete.Checked = false; }

                foreach (string kept in new[] { "bgm/used.ogg", "sound/keep.ogg", "sound/notes.txt", "bgimage/room.jpg" }) Assert.True(File.Exists(Path.Combine(root, kept)), kept);
                foreach (string gone in new[] { "bgm/unused.mp3", "sound/gone.wav" }) Assert.False(File.Exists(Path.Combine(root, gone)), gone);
                string[] report = h.Text("txtReport").Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
                int at = Array.IndexOf(report, "=== 削除した未使用SE/BGM ===");
                // The two deleted paths must directly follow the heading, in order, and the next
                // section marker must come right after them. If the heading is missing, IndexOf
                // gives -1, Skip(0) then compares the report's first lines, and the check fails.
                Assert.Equal(new[] { "bgm/unused.mp3", "sound/gone.wav", "=== V22_ASSET_INDEX_BEGIN ===" }, report.Skip(at + 1).Take(3));
                Assert.Contains("[DELETE] sound/gone.wav", h.Text("txtError"));
            });
        }

        [Fact] // others/x.ks is scanned only with chkScanAll
        public void ScanAllAddsKsOutsideScenario()
        {
            FormHarness.Run(h =>
            {
                // In x.ks, [l] passes and [bogus] fails, so turning chkScanAll on adds exactly one
                // problem from outside scenario.
                string root = FormHarness.Project("scenario/first.ks", "[foo]\n", "others/x.ks", "[l]\n[bogus]\n");
                CheckBox all = h.Get<CheckBox>("chkScanAll");
                all.Checked = false;
                h.Scan(root);
                Assert.Equal(new[] { "first.ks (行 1)" }, Shown(h, "gridProblems", 1));
                all.Checked = true;
                try { h.Scan(root); } finally { all.Checked = false; }
                Assert.Equal(new[] { "■ 不正タグ|../others/x.ks (行 2)|[bogus] 未定義のタグ", "■ 不正タグ|first.ks (行 1)|[foo] 未定義のタグ" }, Shown(h, "gridProblems", 0, 1, 2));
                // Places are relative to the scenario folder, so the outside file appears as
                // ../others/x.ks, and joining that to scenario must lead to the real file.
                Assert.True(File.Exists(Path.Combine(root, "scenario", "../others/x.ks")));
            });
        }

        [Fact] // filter, search, clear, audit bar, double-click path, copies, shell paths
        public void ProblemListFiltersCopiesAndOpens()
        {
            FormHarness.Run(h =>
            {
                string root = FormHarness.Project("scenario/first.ks", "*start\n[foo]\n[playbgm storage=\"title.ogg\"]\n[bg storage=\"room.jpg\"]\n[l]\n",
                    "scenario/scene/b.ks", "[jump target=\"*nowhere\"]\n");
                h.Scan(root);
                string[] all = { "first.ks (行 2)", "first.ks (行 3)", "first.ks (行 4)", "scene/b.ks (行 1)" };
                Assert.Equal(all, Shown(h, "gridProblems", 1));
                // Cutting the " (行 N)" suffix leaves a path relative to scenario, and each such
                // path must name an existing file.
                foreach (string place in all)
                    Assert.True(File.Exists(Path.Combine(root, "scenario", place.Substring(0, place.IndexOf(" (行 ")))), place);
                Choose(h, "cmbProblemFilter", "静的素材/遷移");
                Assert.Equal(new[] { "first.ks (行 4)", "scene/b.ks (行 1)" }, Shown(h, "gridProblems", 1));
                Assert.Equal("表示 2 / 4件", h.Text("lblVisibleV19"));
                h.Click("btnCopyVisible");
                // Empty lines are dropped and trailing \r is trimmed. The first line is the
                // seven-column header, followed by each visible row joined with tabs.
                string[] copied = Clipboard.GetText().Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToArray();
                Assert.Equal("種類\t場所\t内容\t対応状態\tメモ\t差分\t問題ID", copied[0]);
                Assert.Equal(h.Rows("gridProblems").Select(r => string.Join("\t", r)), copied.Skip(1));

                // The search applies on top of the category filter that is still selected, leaving
                // one of the four rows.
                h.Get<TextBox>("txtProblemSearch").Text = "scene";
                Assert.Equal(new[] { "scene/b.ks (行 1)" }, Shown(h, "gridProblems", 1));
                Assert.Equal("表示 1 / 4件", h.Text("lblVisibleV19"));
                // The audit label counts all four problems regardless of the filter and the
                // search.
                Assert.Equal("監査: 要対応 4件（■ 1 / □ 1 / ◆ 2）", h.Text("lblAuditStateV19"));

                Pick(h, "gridProblems", 1, "scene/b.ks (行 1)");
                h.Click("btnCopyIssue");
                Assert.Equal(h.Rows("gridProblems")[0], Clipboard.GetText().Split('\t'));
                h.Click("btnCopyLocationV20");
                Assert.Equal("scene/b.ks (行 1)", Clipboard.GetText());
                h.Click("btnCopyContentV21");
                Assert.Equal("[jump] scene/b.ks にラベル *nowhere が見つかりません", Clipboard.GetText());
                Assert.Equal("内容をコピーしました。", h.Text("lblStatus"));

                // Clearing the search also resets the category combo, which brings back all four
                // rows.
                h.Click("btnClearSearch");
                Assert.Equal("", h.Text("txtProblemSearch"));
                Assert.Equal("すべて", h.Text("cmbProblemFilter"));
                Assert.Equal(all, Shown(h, "gridProblems", 1));
                Assert.Equal("表示 4 / 4件", h.Text("lblVisibleV19"));

                h.Click("btnOpenReport");
                // Either the success or the failure status is accepted, since the shell may refuse
                // to open the path. Single requires the scan to have written exactly one
                // tag_report_*.txt in the root.
                Assert.Matches("^開(きました|けませんでした): " + Regex.Escape(Directory.GetFiles(root, "tag_report_*.txt").Single()) + "($|（)", h.Text("lblStatus"));
                h.Click("btnOpenFolder");
                Assert.Matches("^開(きました|けませんでした): " + Regex.Escape(root) + "($|（)", h.Text("lblStatus"));
            });
        }

        [Fact] // every reference and its state, with the filters
        public void ReferencePagesListEveryReferenceAndFilter()
        {
            FormHarness.Run(h =>
            {
                h.Scan(FormHarness.Project(Assets));
                // Every reference is listed in file order, including both a.ogg lines and the
                // dynamic path. The jump row shows its storage without the target.
                Assert.Equal(new[] { "不足SE/BGM|first.ks|2|[playbgm storage=\"a.ogg\"]", "不足SE/BGM|first.ks|3|[playbgm storage=\"a.ogg\"]",
                    "不足SE/BGM|first.ks|4|[playse storage=\"missing.ogg\"]", "不足SE/BGM|first.ks|5|[playbgm storage=\"&f.dir/keep.ogg\"]",
                    "静的素材/遷移|first.ks|6|[bg storage=\"room.jpg\"]", "静的素材/遷移|first.ks|7|[jump storage=\"second.ks\"]",
                    "静的素材/遷移|second.ks|2|[bg storage=\"room.jpg\"]" }, Shown(h, "gridAssetIndexV22", 0, 1, 2, 3));
                Assert.Equal("参照DB: 表示 7 / 音声 4 / その他 3", h.Text("lblAssetDbStatsV23"));
                Choose(h, "cmbAssetIndexFilterV22", "静的素材/遷移");
                Assert.Equal(new[] { "first.ks|6", "first.ks|7", "second.ks|2" }, Shown(h, "gridAssetIndexV22", 1, 2));
                Assert.Equal("参照DB: 表示 3 / 音声 0 / その他 3", h.Text("lblAssetDbStatsV23"));
                h.Get<TextBox>("txtAssetIndexSearchV22").Text = "second";
                Assert.Equal(new[] { "first.ks|7", "second.ks|2" }, Shown(h, "gridAssetIndexV22", 1, 2));
                Assert.Equal("2件", h.Text("lblAssetIndexCountV22"));

                Assert.Equal(new[] { "存在|a.ogg|first.ks|2", "存在|a.ogg|first.ks|3", "不足|missing.ogg|first.ks|4", "動的/保留|&f.dir/keep.ogg|first.ks|5",
                    "存在|room.jpg|first.ks|6", "存在|second.ks|first.ks|7", "存在|room.jpg|second.ks|2" }, Shown(h, "gridRefMatrixV25", 0, 2, 3, 4));
                Choose(h, "cmbRefMatrixStateV25", "不足");
                Assert.Equal(new[] { "不足|missing.ogg" }, Shown(h, "gridRefMatrixV25", 0, 2));
                Assert.Equal("参照照合: 表示 1/7件", h.Text("lblRefMatrixStatsV25"));

                // Static storages resolve to a folder-qualified path (bg under bgimage/, jump
                // under scenario/). The missing sound and the dynamic path leave that column
                // empty.
                Assert.Equal(new[] { "静的|BGM|playbgm|a.ogg|bgm/a.ogg|first.ks|2", "静的|BGM|playbgm|a.ogg|bgm/a.ogg|first.ks|3", "静的|SE|playse|missing.ogg||first.ks|4",
                    "動的|BGM|playbgm|&f.dir/keep.ogg||first.ks|5", "静的|背景|bg|room.jpg|bgimage/room.jpg|first.ks|6",
                    "静的|シナリオ|jump|second.ks|scenario/second.ks|first.ks|7", "静的|背景|bg|room.jpg|bgimage/room.jpg|second.ks|2" }, Shown(h, "gridRefTraceV27", 0, 1, 2, 3, 4, 5, 6));
                Choose(h, "cmbRefTraceKindV27", "BGM");
                Assert.Equal(new[] { "first.ks|2", "first.ks|3", "first.ks|5" }, Shown(h, "gridRefTraceV27", 5, 6));
                Assert.Equal("参照履歴: 表示 3/7件", h.Text("lblRefTraceStatsV27"));
            });
        }

        [Fact] // every file and its judgement, with the filters and the copy
        public void FilePagesJudgeEveryFileAndFilter()
        {
            FormHarness.Run(h =>
            {
                h.Scan(FormHarness.Project(Assets));
                // There is one row per project file, scripts included. Sizes come from content
                // length: "kk" makes keep.ogg 2 B, and each .ks file is as long as its text.
                Assert.Equal(new[] { "bgimage/room.jpg|背景|room.jpg|4 B", "bgm/a.ogg|SE/BGM|a.ogg|1 B", "bgm/keep.ogg|SE/BGM|keep.ogg|2 B", "fgimage/face.png|前景/立ち絵|face.png|3 B",
                    "scenario/first.ks|スクリプト|first.ks|" + Assets[1].Length + " B", "scenario/second.ks|スクリプト|second.ks|" + Assets[3].Length + " B", "sound/old.ogg|SE/BGM|old.ogg|3 B" },
                    Sorted(h, "gridAssetCatalogV24", 2, 0, 1, 3));
                Choose(h, "cmbAssetCatalogTypeV24", "SE/BGM");
                Assert.Equal(new[] { "bgm/a.ogg", "bgm/keep.ogg", "sound/old.ogg" }, Sorted(h, "gridAssetCatalogV24", 2));
                h.Get<TextBox>("txtAssetCatalogSearchV24").Text = "keep";
                Assert.Equal(new[] { "bgm/keep.ogg" }, Shown(h, "gridAssetCatalogV24", 2));
                Assert.Equal("素材台帳: 表示 1/7ファイル", h.Text("lblAssetCatalogStatsV24"));

                Assert.Equal(new[] { "bgimage/room.jpg|使用中|2|first.ks (行 6)", "bgm/a.ogg|使用中|2|first.ks (行 2)", "bgm/keep.ogg|判定保留|0|", "fgimage/face.png|未参照候補|0|",
                    "scenario/first.ks|未参照候補|0|", "scenario/second.ks|使用中|1|first.ks (行 7)", "sound/old.ogg|未参照候補|0|" },
                    Sorted(h, "gridUsageLedgerV26", 3, 0, 4, 5));
                Choose(h, "cmbUsageStateV26", "判定保留");
                Assert.Equal(new[] { "bgm/keep.ogg" }, Shown(h, "gridUsageLedgerV26", 3));
                Assert.StartsWith("使用状況: 表示 1/7ファイル", h.Text("lblUsageStatsV26"));

                // The two counts fit references and referencing files: a.ogg has two references
                // from one file, and room.jpg has two from two files.
                Assert.Equal(new[] { "bgimage/room.jpg|多重参照|背景|2|2|対象外", "bgm/a.ogg|多重参照|BGM|2|1|対象外", "bgm/keep.ogg|判定保留|BGM|0|0|低",
                    "fgimage/face.png|未参照候補|画像|0|0|低", "scenario/first.ks|未参照候補|その他|0|0|低", "scenario/second.ks|使用中|その他|1|1|対象外",
                    "sound/old.ogg|未参照候補|SE|0|0|低" }, Sorted(h, "gridAssetIntelV28", 3, 0, 1, 4, 5, 7));

                // By default only the three unreferenced candidates are listed. The held keep.ogg
                // appears once the combined filter is chosen.
                Assert.Equal(new[] { "fgimage/face.png", "scenario/first.ks", "sound/old.ogg" }, Sorted(h, "gridCleanupV29", 3));
                Assert.StartsWith("整理候補: 要確認 3 / 保留 1 / 使用中 3　候補容量 ", h.Text("lblCleanupStatsV29"));
                Choose(h, "cmbCleanupFilterV29", "候補＋保留");
                Assert.StartsWith("整理候補: 表示 4/7件（要確認 3件）", h.Text("lblCleanupStatsV29"));
                Assert.Equal(new[] { "bgm/keep.ogg|保留", "fgimage/face.png|要確認", "scenario/first.ks|要確認", "sound/old.ogg|要確認" }, Sorted(h, "gridCleanupV29", 3, 0));
                Choose(h, "cmbCleanupFilterV29", "すべて");
                Assert.Equal(new[] { "使用中", "使用中", "使用中", "保留", "要確認", "要確認", "要確認" }, Sorted(h, "gridCleanupV29", 0));
                Pick(h, "gridCleanupV29", 3, "sound/old.ogg");
                h.Click("btnCleanupCopyV29");
                Assert.Equal(string.Join("\t", h.Rows("gridCleanupV29").Single(r => r[3] == "sound/old.ogg")), Clipboard.GetText());
                Assert.StartsWith("要確認\tSE\told.ogg\tsound/old.ogg\t3 B\t", Clipboard.GetText());
            });
        }
    }
}
