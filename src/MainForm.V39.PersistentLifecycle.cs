/*
 * Builds per-project state file paths under the user's local application data folder and reads the
 * saved snapshot set back from disk. Both path helpers create the folder when it is missing and
 * embed the key from ProjectStateKeyV53, so a different root path gives a different pair of files.
 */
namespace TyranoTagScanner
{
    public partial class MainForm
    {
        private string SnapshotPathV40()
        {
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "issue_snapshot_" + ProjectStateKeyV53() + ".state");
        }

        private string ResolvedPathV40()
        {
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "TyranoTagScanner");
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, "issue_resolved_" + ProjectStateKeyV53() + ".csv");
        }

        private System.Collections.Generic.HashSet<string> LoadSnapshotV40()
        {
            var set = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            var path = SnapshotPathV40();
            // A missing snapshot file yields an empty set, not an error.
            if (!System.IO.File.Exists(path)) return set;
            try
            {
                var lines = System.IO.File.ReadAllLines(path, new System.Text.UTF8Encoding(false));
                foreach (var line in lines)
                {
                    // Blank lines are skipped and every other line is decoded through UnB64V39;
                    // the ordinal comparer makes matches exact and case-sensitive. Any read or
                    // decode failure is swallowed, and the set collected up to that point is
                    // returned.
                    if (!string.IsNullOrWhiteSpace(line)) set.Add(UnB64V39(line));
                }
            }
            catch { }
            return set;
        }
    }
}
