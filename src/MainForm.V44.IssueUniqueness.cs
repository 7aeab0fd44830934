/*
 * Keeps a per-issue history of id, first-seen time, last-seen time, times seen and recurrence
 * count, and rewrites the file after each pass over the problem grid. Unlike the snapshot and
 * resolved files, its name carries no project key.
 */
namespace TyranoTagScanner
{
    public partial class MainForm
    {
        private string IssueHistoryPathV42()
        {
            string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "issue_history_v42.csv");
        }

        private void UpdateIssueHistoryV42()
        {
            var map = new System.Collections.Generic.Dictionary<string, string[]>();
            string path = IssueHistoryPathV42();
            try
            {
                if (System.IO.File.Exists(path))
                {
                    string[] lines = System.IO.File.ReadAllLines(path, new System.Text.UTF8Encoding(false));
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i];
                        string[] c = line.Split(',');
                        // Lines with fewer than five fields are dropped, and a repeated id keeps
                        // its first line.
                        if (c.Length >= 5 && !map.ContainsKey(c[0])) map.Add(c[0], c);
                    }
                }

                var sb = new System.Text.StringBuilder();
                // The timestamp is taken once, so every row written in this pass shares the same
                // last-seen time.
                string now = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                foreach (System.Windows.Forms.DataGridViewRow row in gridProblems.Rows)
                {
                    if (row.IsNewRow) continue;
                    string id = System.Convert.ToString(row.Cells[6].Value);
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    string firstSeen = now;
                    int seen = 1;
                    int recur = 0;
                    // A known id keeps its first-seen time and carries its counts forward. An old
                    // line with seen 3 and recur 1 becomes seen 4, and recur becomes 2 if this
                    // row's column 5 holds the recurrence label.
                    if (map.ContainsKey(id))
                    {
                        string[] old = map[id];
                        firstSeen = old[1];
                        int.TryParse(old[3], out seen);
                        seen++;
                        int.TryParse(old[4], out recur);
                    }
                    if (System.Convert.ToString(row.Cells[5].Value) == "再発") recur++;
                    sb.AppendFormat("{0},{1},{2},{3},{4}\r\n", id, firstSeen, now, seen, recur);
                    // Removing the id leaves only the issues not detected this time for the loop
                    // below.
                    map.Remove(id);
                }
                // 今回検出されなかった項目も履歴に残す（再検出時に初回日時・回数を引き継ぐ）
                foreach (string[] old in map.Values) sb.Append(string.Join(",", old)).Append("\r\n");
                // The whole file is rewritten each time. Any failure is swallowed, and if reading
                // fails nothing is written.
                System.IO.File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { }
        }

    }
}
