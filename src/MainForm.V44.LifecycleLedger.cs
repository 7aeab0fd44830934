/*
 * Keeps the QA run ledger, a CSV that gains one nine-field line per analysis run, and shows it
 * newest first. AppendQaLedgerV41 tallies statuses from the problem grid, combines them with the
 * lifeNewV41, lifeContinueV41, lifeRecurV41 and lifeResolvedV41 fields, appends the line and
 * reloads the grid. The file also derives short hashed issue ids and opens the ledger in its
 * associated application.
 */
namespace TyranoTagScanner
{
    public partial class MainForm
    {
        private string QaLedgerPathV41()
        {
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "qa_run_ledger_v41.csv");
        }

        private string StableIssueIdV41(string key)
        {
            try
            {
                // The id is "ISS-" followed by the first six MD5 bytes as uppercase hex, 16
                // characters in all, so the same key always gives the same id. Any failure returns
                // a fixed fallback id.
                var data = System.Text.Encoding.UTF8.GetBytes(key);
                using (var md5 = System.Security.Cryptography.MD5.Create())
                {
                    var bytes = md5.ComputeHash(data);
                    var sb = new System.Text.StringBuilder("ISS-");
                    for (int i = 0; i < 6 && i < bytes.Length; i++) sb.Append(bytes[i].ToString("X2"));
                    return sb.ToString();
                }
            }
            catch { return "ISS-UNKNOWN"; }
        }

        private void LoadQaLedgerV41()
        {
            if (gridQaLedgerV41 == null) return;
            gridQaLedgerV41.Rows.Clear();
            var p = QaLedgerPathV41();
            if (!System.IO.File.Exists(p))
            {
                if (lblQaLedgerV41 != null) lblQaLedgerV41.Text = "QA台帳: 履歴なし";
                return;
            }
            try
            {
                var lines = System.IO.File.ReadAllLines(p, new System.Text.UTF8Encoding(false));
                // Reading from the last line puts the most recent run at the top of the grid;
                // lines with fewer than nine fields are skipped.
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    var line = lines[i];
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var c = line.Split(',');
                    if (c.Length >= 9)
                        gridQaLedgerV41.Rows.Add(c[0], c[1], c[2], c[3], c[4], c[5], c[6], c[7], c[8]);
                }
                if (lblQaLedgerV41 != null) lblQaLedgerV41.Text = "QA台帳: " + gridQaLedgerV41.Rows.Count + "回（最新を上に表示）";
            }
            catch (System.Exception ex) { if (lblQaLedgerV41 != null) lblQaLedgerV41.Text = "QA台帳: 読み込みに失敗: " + ex.Message; }
        }

        private void AppendQaLedgerV41()
        {
            int total = 0, active = 0, fixedCount = 0, hold = 0;
            foreach (System.Windows.Forms.DataGridViewRow r in gridProblems.Rows)
            {
                if (r.IsNewRow) continue;
                total++;
                // The fixed and on-hold labels in column 3 are counted separately, and anything
                // else, blank included, counts as active.
                var st = System.Convert.ToString(r.Cells[3].Value);
                if (st == "修正済み") fixedCount++;
                else if (st == "保留") hold++;
                else active++;
            }
            string failed = null;
            try
            {
                // LoadQaLedgerV41 and LoadTrendV42 read the fields by this order: time, total,
                // new, continuing, recurring, resolved, active, fixed, on hold.
                var line = string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8}\r\n",
                    System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    total, lifeNewV41, lifeContinueV41, lifeRecurV41, lifeResolvedV41,
                    active, fixedCount, hold);
                System.IO.File.AppendAllText(QaLedgerPathV41(), line, new System.Text.UTF8Encoding(false));
            }
            catch (System.Exception ex) { failed = ex.Message; }
            LoadQaLedgerV41();
            // The failure note is added after the reload, because the reload rewrites the label.
            if (failed != null && lblQaLedgerV41 != null) lblQaLedgerV41.Text += "　今回の記録に失敗: " + failed;
        }

        private void QaReloadV41_Click(object sender, System.EventArgs e)
        {
            LoadQaLedgerV41();
        }

        private void QaOpenV41_Click(object sender, System.EventArgs e)
        {
            var p = QaLedgerPathV41();
            if (!System.IO.File.Exists(p))
            {
                System.Windows.Forms.MessageBox.Show("QA台帳はまだありません。", "V41");
                return;
            }
            try
            {
                // UseShellExecute lets the CSV open through its file association instead of being
                // run as a program.
                var psi = new System.Diagnostics.ProcessStartInfo(p) { UseShellExecute = true };
                System.Diagnostics.Process.Start(psi);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }
    }
}
