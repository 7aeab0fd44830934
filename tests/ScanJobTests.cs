/*
 * Runs one scan through the form and checks each place its result lands: the problems grid, the
 * three summary cards, the metric labels, the report file and text, the log box and the status
 * line.
 */
using System.IO;
using Xunit;

namespace TyranoTagScanner.Tests
{
    public class ScanJobTests
    {
        [Fact]
        public void ScanFillsProblemsCardsMetricsReportAndLog()
        {
            FormHarness.Run(h =>
            {
                string root = FormHarness.Project("scenario/first.ks",
                    "*start\n[foo]\n[playbgm storage=\"title.ogg\"]\n[playbgm storage=\"title.ogg\"]\n[bg storage=\"room.jpg\"]\n[playse storage=\"&f.se\"]\n[l]\n");
                h.Scan(root);

                var rows = h.Rows("gridProblems");
                Assert.Equal(3, rows.Count);
                Assert.Contains(rows, r => r[0] == "■ 不正タグ" && r[1] == "first.ks (行 2)" && r[2] == "[foo] 未定義のタグ");
                Assert.Contains(rows, r => r[0].StartsWith("□") && r[2] == "bgm/title.ogg が見つかりません（参照 2 件）");
                Assert.Contains(rows, r => r[0].StartsWith("◆") && r[1] == "first.ks (行 5)");
                Assert.Equal("■ 不正タグ候補\r\n1 件", h.Text("cardInvalid"));
                Assert.Equal("□ 不足SE/BGM（素材数）\r\n1 件", h.Text("cardMissing"));
                Assert.Equal("◆ 静的素材/遷移\r\n1 件", h.Text("cardReview"));
                Assert.Equal("解析ファイル: 1", h.Text("lblScenarioFilesV20"));
                Assert.Equal("解析タグ: 6", h.Text("lblTagsScannedV20"));
                Assert.Equal("動的SKIP: 1", h.Text("lblDynamicSkippedV20"));
                Assert.Equal("索引: 1", h.Text("lblScenarioIndexV21"));

                // Each scan writes one report file into the project root.
                Assert.Single(Directory.GetFiles(root, "tag_report_*.txt"));
                Assert.Contains("=== 要対応項目 (3件) ===", h.Text("txtReport"));
                Assert.Contains("[STAGE]", h.Text("txtError"));
                Assert.Equal("解析完了。結果を確認してください。", h.Text("lblStatus"));
            });
        }
    }
}
