namespace TyranoTagScanner
{
    public partial class MainForm
    {
        // V53: Local state files become project-scoped to prevent baseline/snapshot crossover.
        // The key is derived from the selected project root, not merely the application name.
        private string ProjectStateKeyV53()
        {
            var raw = (txtRoot == null) ? "default" : txtRoot.Text.Trim().ToLowerInvariant();
            // 32-bit FNV-1a: XOR each UTF-16 unit, then multiply, with the unchecked overflow
            // wrapping. Trimming and lowercasing first means roots that differ only in case or
            // surrounding spaces share one key. The result is always 8 uppercase hex digits.
            uint hash = 2166136261;
            foreach (char ch in raw)
            {
                hash ^= ch;
                hash *= 16777619;
            }
            return hash.ToString("X8");
        }
    }
}
