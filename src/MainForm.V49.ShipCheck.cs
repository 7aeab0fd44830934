/*
 * Stores the five manual ship-check boxes per project in a small text file under local application
 * data, named with ProjectStateKeyV53. Saving writes one line per box, and loading maps lines back
 * to boxes by position. The all-checked test feeds the release verdict and the home page. The
 * clear and save buttons both persist immediately and refresh the dependent labels.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm
    {
        // V49 出荷確認: 5項目をプロジェクト別に保存
        private CheckBox[] ShipBoxesV49()
        {
            // The array order sets the line order in the state file. Reordering it changes which
            // saved line maps to which box.
            return new CheckBox[] { chkShipBootV49, chkShipRouteV49, chkShipMediaV49, chkShipSaveV49, chkShipFinalV49 };
        }

        private string ShipStatePathV49()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
            // The folder is created on demand every time the path is requested.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "ship_check_" + ProjectStateKeyV53() + ".state");
        }

        private void LoadShipStateV49()
        {
            if (chkShipBootV49 == null) return;
            string[] lines = new string[0];
            // A missing or unreadable state file leaves lines empty, so every box ends up
            // unchecked.
            try { if (File.Exists(ShipStatePathV49())) lines = File.ReadAllLines(ShipStatePathV49(), new UTF8Encoding(false)); }
            catch { }
            CheckBox[] boxes = ShipBoxesV49();
            // A box is checked only when its line starts with 1. A file with only 3 lines leaves
            // boxes 4 and 5 unchecked.
            for (int i = 0; i < boxes.Length; i++) boxes[i].Checked = i < lines.Length && lines[i].StartsWith("1");
        }

        private void SaveShipStateV49()
        {
            StringBuilder sb = new StringBuilder();
            // Each line holds 0 or 1, a tab and the box caption. The loader reads only the first
            // character.
            foreach (CheckBox box in ShipBoxesV49()) sb.Append(box.Checked ? "1" : "0").Append("\t").Append(box.Text).Append("\r\n");
            try { File.WriteAllText(ShipStatePathV49(), sb.ToString(), new UTF8Encoding(false)); }
            catch (Exception ex) { lblStatus.Text = "出荷確認の保存に失敗: " + ex.Message; }
        }

        private bool ShipAllCheckedV49()
        {
            // Before the controls exist, the check counts as incomplete.
            if (chkShipBootV49 == null) return false;
            foreach (CheckBox box in ShipBoxesV49()) if (!box.Checked) return false;
            return true;
        }

        private void UpdateShipStateV49()
        {
            if (lblShipStateV49 == null) return;
            int n = 0;
            foreach (CheckBox box in ShipBoxesV49()) if (box.Checked) n++;
            // The total 5 is fixed text and matches the five boxes in ShipBoxesV49.
            lblShipStateV49.Text = "出荷確認: " + n + "/5" + (n == 5 ? "　完了" : "　未完了");
        }

        private void ShipSaveV49_Click(object sender, EventArgs e)
        {
            SaveShipStateV49();
            UpdateShipStateV49();
            // The home refresh goes through ReleaseVerdictV48, which reloads the file that was
            // just written.
            UpdateHomeV45();
            lblStatus.Text = "出荷確認を保存しました。";
        }

        private void ShipClearV49_Click(object sender, EventArgs e)
        {
            foreach (CheckBox box in ShipBoxesV49()) box.Checked = false;
            // Clearing goes through the save handler, so the all-unchecked state is written to
            // disk at once.
            ShipSaveV49_Click(sender, e);
        }

        private void ShipCsvV49_Click(object sender, EventArgs e)
        {
            SaveFileDialog sfd = new SaveFileDialog();
            sfd.Filter = "CSV (*.csv)|*.csv";
            sfd.FileName = "TyranoTagScanner_ship_check.csv";
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("項目,状態");
            foreach (CheckBox box in ShipBoxesV49()) sb.AppendLine(CsvEscapeV24(box.Text) + "," + CsvEscapeV24(box.Checked ? "確認済み" : "未確認"));
            // The CSV is written as UTF-8 with a BOM, while the state file has none.
            try { File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(true)); lblStatus.Text = "出荷確認CSVを出力しました。"; }
            catch (Exception ex) { lblStatus.Text = "出荷確認CSVの出力に失敗: " + ex.Message; }
        }
    }
}
