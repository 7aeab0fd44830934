/*
 * Saves a sealed release candidate as a timestamped archive folder, and lets the user refresh the
 * list or open the archive location. CreateReleaseArchiveV77_Click re-verifies the seal through
 * RcVerifyV75 and reads its state label. It then copies the analysis report, the certificate
 * written by LedgerCertificateV76_Click and the baseline file into a new folder, and writes a
 * manifest recording what was saved. The archive location and the generation label come from
 * ReleaseArchiveRootV77 and LatestReleaseGenerationV77.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm
    {
        // V77: Canonical release-archive manager.
        // Completes the RC avalanche by keeping each SEALED RC as a dated archive.

        void CreateReleaseArchiveV77_Click(object sender, EventArgs e)
        {
            try
            {
                // Verifying first makes the SEALED test read a freshly computed state; the
                // unsealed, CHECK and failure labels all stop here.
                RcVerifyV75();
                string state = lblRcFreezeStateV75 != null ? lblRcFreezeStateV75.Text : "";
                if (state.IndexOf("SEALED") < 0)
                {
                    MessageBox.Show(this, "RCがSEALED状態ではありません。先にRC封印・再検証を完了してください。",
                        "完成アーカイブ");
                    return;
                }

                string root = txtRoot != null ? txtRoot.Text : "";
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                {
                    MessageBox.Show(this, "プロジェクトルートを指定してください。", "完成アーカイブ");
                    return;
                }

                string archiveRoot = ReleaseArchiveRootV77();
                if (!Directory.Exists(archiveRoot))
                    Directory.CreateDirectory(archiveRoot);

                string gen = LatestReleaseGenerationV77();
                // The folder name is the generation plus local time to the second; a second
                // archive within the same second reuses that folder, because CreateDirectory does
                // not fail on an existing folder, and the copies below overwrite.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string folder = Path.Combine(archiveRoot, gen + "_" + stamp);
                Directory.CreateDirectory(folder);

                string reportPath = Path.Combine(folder, "analysis_report.log");

                // lastReport is copied only when it names an existing file; otherwise the manifest
                // records the report as missing.
                if (!string.IsNullOrEmpty(lastReport) && File.Exists(lastReport))
                    File.Copy(lastReport, reportPath, true);

                // This certificate exists only after the certificate button has run for this root;
                // without it the manifest says not_generated.
                string finalCert = Path.Combine(root, "TyranoTagScanner_RELEASE_CERTIFICATE_V77.json");
                string certCopy = Path.Combine(folder, "release_certificate.json");
                if (File.Exists(finalCert))
                    File.Copy(finalCert, certCopy, true);

                // The baseline copy is optional and is not recorded in the manifest.
                string baseline = BaselinePathV43();
                if (!string.IsNullOrWhiteSpace(baseline) && File.Exists(baseline))
                    File.Copy(baseline, Path.Combine(folder, "baseline_snapshot.json"), true);

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"tool\": \"TyranoTagScanner 2.00\",");
                sb.AppendLine("  \"generation\": \"" + gen + "\",");
                sb.AppendLine("  \"created\": \"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",");
                sb.AppendLine("  \"rc_state\": \"SEALED\",");
                sb.AppendLine("  \"static_issues\": 0,");
                sb.AppendLine("  \"baseline_stamp\": \"" + RcBaselineStampV75() + "\",");
                sb.AppendLine("  \"device_check\": \"complete\",");
                // Both flags test the copies inside the archive folder, so they reflect what was
                // actually saved.
                sb.AppendLine("  \"analysis_report\": \"" + (File.Exists(reportPath) ? "saved" : "missing") + "\",");
                sb.AppendLine("  \"release_certificate\": \"" + (File.Exists(certCopy) ? "saved" : "not_generated") + "\"");
                sb.AppendLine("}");

                File.WriteAllText(Path.Combine(folder, "archive_manifest.json"), sb.ToString(), new UTF8Encoding(false));
                // The list refreshes only after the manifest has been written.
                RefreshReleaseArchiveV77();

                lblStatus.Text = "V77: SEALED RCの完成アーカイブを保存しました。";
                MessageBox.Show(this, "完成アーカイブを保存しました。\r\n" + folder, "V77 完成アーカイブ");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "完成アーカイブの保存に失敗");
            }
        }

        void RefreshReleaseArchiveV77_Click(object sender, EventArgs e)
        {
            RefreshReleaseArchiveV77();
        }

        void OpenReleaseArchiveV77_Click(object sender, EventArgs e)
        {
            try
            {
                string archiveRoot = ReleaseArchiveRootV77();
                // A blank archive root is treated as a missing project root.
                if (string.IsNullOrWhiteSpace(archiveRoot))
                {
                    MessageBox.Show(this, "プロジェクトルートを指定してください。", "完成アーカイブ");
                    return;
                }

                if (!Directory.Exists(archiveRoot))
                    Directory.CreateDirectory(archiveRoot);

                var psi = new ProcessStartInfo();
                psi.FileName = archiveRoot;
                // With UseShellExecute, starting a folder path opens it in the system shell;
                // creating the folder first keeps this from failing the first time it is used.
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "保存先を開けません");
            }
        }
    }
}
