/*
 * Writes a small JSON release record, and only when the final audit says READY. Otherwise it lists
 * the unfinished audit items in the record label. String values go through a hand-written escaper.
 * The fixed audit_state, baseline_present and manual_ship_check_complete values mirror what READY
 * required.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm
    {
        private string JsonEscapeV50(string v)
        {
            if (v == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in v)
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c == '"') sb.Append("\\\"");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // V50 リリース記録: 最終監査が READY のときだけ保存
        private void ReleaseRecordV50_Click(object sender, EventArgs e)
        {
            // The audit grid is rebuilt first, so the list of unfinished items matches the current
            // state.
            BuildReleaseAuditV48();
            if (ReleaseVerdictV48() != "READY")
            {
                StringBuilder missing = new StringBuilder();
                // Collects the item column of every non-OK row, each preceded by a space, for
                // example " 固定基準 実機確認".
                foreach (DataGridViewRow row in gridReleaseAuditV48.Rows)
                    if (Convert.ToString(row.Cells[0].Value) != "OK") missing.Append(" ").Append(Convert.ToString(row.Cells[1].Value));
                lblReleaseRecordV50.Text = "リリース記録: READYではないため保存できません（未完了:" + missing + "）";
                return;
            }
            SaveFileDialog save = new SaveFileDialog();
            save.Filter = "JSON (*.json)|*.json";
            // The default file name carries the local time to the second.
            save.FileName = "TyranoTagScanner_ReleaseRecord_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json";
            if (save.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"format\": \"TyranoTagScanner Release Record V50\",");
                sb.AppendLine("  \"created_at\": \"" + JsonEscapeV50(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "\",");
                sb.AppendLine("  \"project\": \"" + JsonEscapeV50(txtRoot.Text) + "\",");
                // Written as a fixed value because the READY test above has already passed.
                sb.AppendLine("  \"audit_state\": \"READY\",");
                sb.AppendLine("  \"issues_total\": " + CurrentProblemCountV47() + ",");
                sb.AppendLine("  \"issues_todo\": " + TodoProblemCountV56() + ",");
                sb.AppendLine("  \"baseline_present\": true,");
                sb.AppendLine("  \"manual_ship_check_complete\": true");
                sb.AppendLine("}");
                // Written as UTF-8 with a BOM.
                File.WriteAllText(save.FileName, sb.ToString(), new UTF8Encoding(true));
                lblReleaseRecordV50.Text = "リリース記録: " + save.FileName;
                lblStatus.Text = "リリース記録を保存しました。";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "リリース記録の保存に失敗: " + ex.Message;
            }
        }
    }
}
