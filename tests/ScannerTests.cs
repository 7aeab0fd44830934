/*
 * Calls TagScanner.Run directly, without the form, on small temporary projects and checks the
 * report text and the error log. Project registers each root so Dispose deletes it after the test.
 * Scan deletes earlier reports, requires exit code 0 and exactly one new report, and turns CRLF
 * into LF so assertions can use \n. The cases cover unknown and unclosed tags, skipped blocks,
 * missing audio, dynamic values, jump targets, case-insensitive lookup, the scan-all switch,
 * deleting unused audio and a failing run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace TyranoTagScanner.Tests
{
    public class ScannerTests : IDisposable
    {
        /// <summary>
        /// Holds every root created through Project; Dispose deletes them, even when the test
        /// fails.
        /// </summary>
        private readonly List<string> roots = new List<string>();

        public void Dispose()
        {
            foreach (string r in roots) if (Directory.Exists(r)) Directory.Delete(r, true);
        }

        /// <summary>
        /// Arguments alternate between a relative path and that file's content.
        /// </summary>
        private string Project(params string[] files)
        {
            string root = FormHarness.Project(files);
            roots.Add(root);
            return root;
        }

        private static string Scan(string root, bool deleteUnused = false, bool scanAll = false)
        {
            // Earlier reports are removed first, so Assert.Single proves that this run wrote
            // exactly one.
            foreach (string old in Directory.GetFiles(root, "tag_report_*.txt")) File.Delete(old);
            Assert.Equal(0, TagScanner.Run(root, deleteUnused, scanAll));
            string[] reports = Directory.GetFiles(root, "tag_report_*.txt");
            Assert.Single(reports);
            return File.ReadAllText(reports[0], Encoding.UTF8).Replace("\r\n", "\n");
        }

        private static string Log(string root)
        {
            return File.ReadAllText(Path.Combine(root, "TyranoTagScanner_error_log.txt"), Encoding.UTF8);
        }

        [Fact]
        public void UnknownTagIsReportedButPluginMacroIsKnown()
        {
            // mymacro is defined only in a plugin's init.ks, yet counts as known. Both the bracket
            // form and the @ line form of an unknown tag are reported.
            string root = Project(
                "others/plugin/x/init.ks", "[macro name=\"mymacro\"]\n[endmacro]\n",
                "scenario/first.ks", "[mymacro]\n[nosuch a=1]\n@nosuch2 b=2\n");
            string report = Scan(root);
            Assert.Contains("■first.ks (行 2): [nosuch] 未定義のタグ", report);
            Assert.Contains("■first.ks (行 3): [nosuch2] 未定義のタグ", report);
            Assert.DoesNotContain("[mymacro] 未定義のタグ", report);
            Assert.Contains("=== 要対応項目 (2件) ===", report);
        }

        [Fact]
        public void UnclosedTagIsReported()
        {
            // The tag on the second line never gets its closing bracket.
            string root = Project("scenario/first.ks", "[l]\n[bg storage=\"a.jpg\"\n");
            string report = Scan(root);
            Assert.Contains("■first.ks (行 2): 閉じられていないタグ", report);
        }

        [Fact]
        public void ScriptHtmlBlocksAndCommentsAreSkipped()
        {
            string root = Project("scenario/first.ks",
                "[iscript]\nvar a = \"[nottag]\";\n[endscript]\n[html]\n<b>[zzz]</b>\n[endhtml]\n; [c1]\n/*\n[c2]\n*/\n#[c3]\n[l]\n");
            string report = Scan(root);
            Assert.Contains("=== 要対応項目 (0件) ===", report);
            Assert.Contains("tags_scanned=5", report);
        }

        [Fact]
        public void MissingBgmIsGroupedWithReferenceCount()
        {
            // Three references in two files, in bracket, @ and unquoted forms, group into one item
            // placed at the first reference and reporting 3 references. actionable_raw keeps the
            // raw count, and the per-reference listing shows sub/b.ks with the value quoted.
            string root = Project(
                "scenario/first.ks", "[l]\n[playbgm storage=\"title.ogg\"]\n@playbgm storage=title.ogg\n",
                "scenario/sub/b.ks", "[playbgm storage=title.ogg]\n");
            string report = Scan(root);
            Assert.Contains("□first.ks (行 2): bgm/title.ogg が見つかりません（参照 3 件）", report);
            Assert.Contains("=== 要対応項目 (1件) ===", report);
            Assert.Contains("actionable_raw=3", report);
            Assert.Contains("□\tsub/b.ks\t1\t[playbgm storage=\"title.ogg\"]", report);
        }

        [Fact]
        public void DynamicValueIsSkippedCountedAndLedgered()
        {
            // A value starting with & or % is dynamic: it is not checked, is counted in
            // dynamic_skipped and is listed as DYNAMIC with an empty resolved path.
            string root = Project("scenario/first.ks", "[playbgm storage=\"&f.bgm\"]\n[bg storage=%storage]\n");
            string report = Scan(root);
            Assert.Contains("dynamic_skipped=2", report);
            Assert.Contains("=== 要対応項目 (0件) ===", report);
            Assert.Contains("BGM\t&f.bgm\tfirst.ks\t1\tDYNAMIC\tplaybgm\t\n", report);
        }

        [Fact]
        public void MissingJumpFileAndLabelAreReported()
        {
            // missing.ks is resolved under scenario/, and the target nowhere is reported as
            // *nowhere. *here|見出し satisfies *here, and a target without storage is looked up in
            // the current file, where *top exists.
            string root = Project(
                "scenario/first.ks", "*top\n[jump storage=\"missing.ks\"]\n[jump storage=\"b.ks\" target=\"nowhere\"]\n[jump storage=\"b.ks\" target=\"*here\"]\n[jump target=top]\n",
                "scenario/b.ks", "*here|見出し\n[s]\n");
            string report = Scan(root);
            Assert.Contains("◆first.ks (行 2): [jump] scenario/missing.ks が見つかりません", report);
            Assert.Contains("◆first.ks (行 3): [jump] b.ks にラベル *nowhere が見つかりません", report);
            Assert.Contains("=== 要対応項目 (2件) ===", report);
        }

        [Fact]
        public void ExistenceCheckIgnoresCase()
        {
            // room.jpg finds Room.JPG, and the listing shows the spelling on disk; hall.jpg has no
            // match at all.
            string root = Project(
                "bgimage/Room.JPG", "x",
                "scenario/first.ks", "[bg storage=\"room.jpg\"]\n[bg storage=\"hall.jpg\"]\n");
            string report = Scan(root);
            Assert.Contains("背景\troom.jpg\tfirst.ks\t1\tSTATIC\tbg\tbgimage/Room.JPG", report);
            Assert.Contains("◆first.ks (行 2): [bg] bgimage/hall.jpg が見つかりません", report);
            Assert.Contains("=== 要対応項目 (1件) ===", report);
        }

        [Fact]
        public void ScanAllReachesOthers()
        {
            // By default only scenario is scanned. With scanAll the plugin file is read too, shown
            // relative to scenario with ../.
            string root = Project(
                "others/plugin/x/init.ks", "[nosuch]\n",
                "scenario/first.ks", "[l]\n");
            string report = Scan(root);
            Assert.Contains("scenario_files=1", report);
            Assert.DoesNotContain("nosuch", report);
            report = Scan(root, false, true);
            Assert.Contains("scenario_files=2", report);
            Assert.Contains("■../others/plugin/x/init.ks (行 1): [nosuch] 未定義のタグ", report);
        }

        [Fact]
        public void DeleteUnusedKeepsReferencedAndDynamicNamedAudio()
        {
            // Only bgm/unused.mp3 is deleted. used.ogg is referenced with different case, keep.ogg
            // by a dynamic path ending in a static file name, plug.ogg from a plugin and click.ogg
            // through clickse. notes.txt and bgimage/unused.jpg are left as well.
            string root = Project(
                "bgm/used.ogg", "x", "bgm/keep.ogg", "x", "bgm/unused.mp3", "x", "bgm/notes.txt", "x",
                "sound/plug.ogg", "x", "sound/click.ogg", "x", "bgimage/unused.jpg", "x",
                "others/plugin/x/init.ks", "[playse storage=\"plug.ogg\"]\n",
                "scenario/first.ks", "[playbgm storage=\"USED.ogg\"]\n[playbgm storage=\"&f.dir/keep.ogg\"]\n[link target=\"*a\" clickse=\"click.ogg\"]\n");
            string report = Scan(root, true, false);
            Assert.Contains("=== 削除した未使用SE/BGM ===\nbgm/unused.mp3\n===", report);
            Assert.Contains("[DELETE] bgm/unused.mp3", Log(root));
            Assert.False(File.Exists(Path.Combine(root, "bgm/unused.mp3")));
            foreach (string kept in new string[] { "bgm/used.ogg", "bgm/keep.ogg", "bgm/notes.txt", "sound/plug.ogg", "sound/click.ogg", "bgimage/unused.jpg" })
                Assert.True(File.Exists(Path.Combine(root, kept)), kept);

            // a .ks that cannot be read may hold the only reference: nothing is deleted
            File.WriteAllText(Path.Combine(root, "sound/other.ogg"), "x");
            File.WriteAllText(Path.Combine(root, "scenario/locked.ks"), "[playse storage=\"other.ogg\"]\n");
            // FileShare.None keeps the scanner from opening locked.ks for the whole scan, and
            // other.ogg is referenced only there.
            using (new FileStream(Path.Combine(root, "scenario/locked.ks"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Scan(root, true, false);
            Assert.True(File.Exists(Path.Combine(root, "sound/other.ogg")));
            Assert.Contains("[WARN] scenario/locked.ks を読み込めません", Log(root));
        }

        [Fact]
        public void FailureReturnsNonZeroAndLogsError()
        {
            // Removing the scenario folder makes the run fail: non-zero exit, an [ERROR] log entry
            // and no report.
            string root = Project();
            Directory.Delete(Path.Combine(root, "scenario"));
            Assert.NotEqual(0, TagScanner.Run(root, false, false));
            Assert.Contains("[ERROR]", Log(root));
            Assert.Empty(Directory.GetFiles(root, "tag_report_*.txt"));
        }
    }
}
