/*
 * Checks that the ship check is stored per project and counts only once all five boxes are saved.
 * It then walks one project through the release gates and what each gate unlocks: audit verdicts
 * from BLOCKED to READY, the release record's refusal before READY, the RC seal, the certificate
 * file and the archive folder. Steps run in gate order because each later action depends on the
 * state left by the earlier ones.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace TyranoTagScanner.Tests
{
    public class ReleaseTests
    {
        /// <summary>
        /// The five ship-check boxes. The fifth, index 4, is ticked separately by the first test.
        /// </summary>
        static readonly string[] ShipBoxes = { "chkShipBootV49", "chkShipRouteV49", "chkShipMediaV49", "chkShipSaveV49", "chkShipFinalV49" };

        [Fact]
        public void ShipCheckIsSavedPerProjectAndCountsOnlyWhenAllFiveAreSaved()
        {
            FormHarness.Run(h =>
            {
                h.Get<TextBox>("txtRoot").Text = FormHarness.Project();
                h.Call("LoadShipStateV49");
                foreach (string box in ShipBoxes.Take(4)) h.Get<CheckBox>(box).Checked = true;
                h.Click("btnShipSaveV49");
                Assert.Equal("出荷確認: 4/5　未完了", h.Text("lblShipStateV49"));
                // Ticking the fifth box without saving and then reloading shows that
                // ShipAllCheckedV49 goes by the saved state, not by the unsaved box.
                h.Get<CheckBox>(ShipBoxes[4]).Checked = true;
                h.Call("LoadShipStateV49");
                Assert.False((bool)h.Call("ShipAllCheckedV49"));

                h.Get<CheckBox>(ShipBoxes[4]).Checked = true;
                h.Click("btnShipSaveV49");
                // NewForm replaces the form, so the five ticked boxes and 5/5 must come from the
                // saved state.
                h.NewForm();
                Assert.All(ShipBoxes, box => Assert.True(h.Get<CheckBox>(box).Checked));
                Assert.Equal("出荷確認: 5/5　完了", h.Text("lblShipStateV49"));
                Assert.True((bool)h.Call("ShipAllCheckedV49"));

                // A different project has its own ship state, so it starts incomplete.
                h.Get<TextBox>("txtRoot").Text = FormHarness.Project();
                h.Call("LoadShipStateV49");
                Assert.False((bool)h.Call("ShipAllCheckedV49"));
            });
        }

        [Fact]
        public void GatesDriveAuditRecordSealCertificateAndArchive()
        {
            FormHarness.Run(h =>
            {
                // An unknown tag blocks the audit. Rewriting the file as just [l] and rescanning
                // lowers it to CHECK, with the baseline row still 未完了, and the release record
                // refuses because the verdict is not READY.
                string root = FormHarness.Project("scenario/first.ks", "[foo]\n");
                h.Scan(root);
                h.Click("btnReleaseAuditRefreshV48");
                Assert.Equal("最終監査: BLOCKED", h.Text("lblReleaseAuditV48"));

                File.WriteAllText(Path.Combine(root, "scenario/first.ks"), "[l]\n");
                h.Scan(root);
                h.Click("btnReleaseAuditRefreshV48");
                Assert.Equal("最終監査: CHECK", h.Text("lblReleaseAuditV48"));
                Assert.Contains(h.Rows("gridReleaseAuditV48"), r => r[1] == "固定基準" && r[0] == "未完了");
                h.Click("btnReleaseRecordV50");
                Assert.Contains("READYではない", h.Text("lblReleaseRecordV50"));

                // A baseline header alone passes the baseline gate, yet the audit stays CHECK
                // until the ship check is saved.
                File.WriteAllText((string)h.Call("BaselinePathV43"), "# TyranoTagScanner V43 baseline\r\n# 2026-12-10 10:00:00\r\n");
                h.Click("btnReleaseAuditRefreshV48");
                Assert.Equal("最終監査: CHECK", h.Text("lblReleaseAuditV48"));

                foreach (string box in ShipBoxes) h.Get<CheckBox>(box).Checked = true;
                h.Click("btnShipSaveV49");
                h.Click("btnReleaseAuditRefreshV48");
                Assert.Equal("最終監査: READY", h.Text("lblReleaseAuditV48"));
                Assert.All(h.Rows("gridReleaseAuditV48"), r => Assert.Equal("OK", r[0]));

                // Seal, certificate and archive follow in that order. The archived report must
                // match the form's last report text, and all three file columns must read あり.
                h.Click("btnRcFreezeV75");
                Assert.StartsWith("RC状態: SEALED", h.Text("lblRcFreezeStateV75"));
                h.ClickClosingMessage("btnLedgerCertificateV76");
                Assert.Contains("\"rc_state\": \"SEALED\"", File.ReadAllText(Path.Combine(root, "TyranoTagScanner_RELEASE_CERTIFICATE_V77.json")));
                h.ClickClosingMessage("btnCreateArchiveV77");
                string archive = Directory.GetDirectories(Path.Combine(root, "_TyranoTagScanner_ReleaseArchive")).Single();
                Assert.StartsWith("RC-001_", Path.GetFileName(archive));
                Assert.Equal(File.ReadAllText(h.Get<string>("lastReport")), File.ReadAllText(Path.Combine(archive, "analysis_report.log")));
                Assert.Equal(new[] { "あり", "あり", "あり" }, h.Rows("gridReleaseArchiveV77")[0].Skip(2));
            });
        }
    }
}
