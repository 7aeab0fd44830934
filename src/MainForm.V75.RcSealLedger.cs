/*
 * Seals a release-candidate state, checks it again later and keeps a per-project history of every
 * seal. RcFreezeV75_Click only proceeds after a finished analysis, zero open problems, an existing
 * baseline file and completed device checks. It then writes a key=value freeze file, appends a CSV
 * ledger row and calls RcVerifyV75. RcVerifyV75 compares the freeze file with the current root,
 * problem count, baseline timestamp and device-check state, fills gridRcFreezeV75 and sets
 * lblRcFreezeStateV75; the certificate handler reads that label to decide whether the state is
 * SEALED. Both local files sit under the user's local application data folder, named by a hash of
 * txtRoot's text.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Compression;
using System.Windows.Forms;

namespace TyranoTagScanner
{
    public partial class MainForm
    {
        // V76: RC avalanche ledger. Keeps every sealed RC generation locally so
        // later versions can be compared by objective evidence, not memory.

        string ReleaseLedgerPathV76()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(appData, "TyranoTagScanner");
            // The folder is created on every call, so callers can write to the returned path
            // without checking it first.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            string root = txtRoot != null ? txtRoot.Text : "default";
            // Folds the root text into a 32-bit value as hash*31+char, wrapping on overflow in the
            // default unchecked context; for "ab" that is 17*31+97=624, then 624*31+98=19442.
            // Empty text keeps 17, and a null txtRoot hashes "default".
            uint hash = 17;
            for (int i = 0; i < root.Length; i++) { hash = hash * 31 + root[i]; }

            return Path.Combine(folder, "release_ledger_v76_" + hash.ToString() + ".csv");
        }

        int ReleaseGenerationV76()
        {
            string path = ReleaseLedgerPathV76();
            // No ledger file yet means the next seal is generation 1.
            if (!File.Exists(path)) return 1;
            try
            {
                string[] lines = File.ReadAllLines(path, new UTF8Encoding(false));
                // Every line counts, blank ones included, so with two lines on file the next
                // generation is 3; any read error falls back to 1.
                return lines.Length + 1;
            }
            catch { return 1; }
        }

        string CsvSafeV76(string value)
        {
            if (value == null) return "";
            // Commas and line breaks become spaces, so the root stays one field on one line and
            // LoadReleaseLedgerV76's comma split still finds five columns; null becomes empty.
            return value.Replace(",", " ").Replace("\r", " ").Replace("\n", " ");
        }

        void AppendReleaseLedgerV76()
        {
            try
            {
                // The generation is read before appending, so the new row's number is one more
                // than the rows already on file.
                int generation = ReleaseGenerationV76();
                string root = txtRoot != null ? txtRoot.Text : "";
                // Row layout is id, local time, root, baseline stamp, SEALED; generation 7 formats
                // as RC-007, while 1234 stays RC-1234 because D3 only pads.
                string line = string.Format(
                    "RC-{0:D3},{1},{2},{3},SEALED\r\n",
                    generation,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    CsvSafeV76(root),
                    RcBaselineStampV75());

                // Appends without a byte order mark, creating the file if needed; the empty catch
                // means a failed ledger write never interrupts the seal.
                File.AppendAllText(ReleaseLedgerPathV76(), line, new UTF8Encoding(false));
            }
            catch { }

            // The grid reloads even when the append failed.
            LoadReleaseLedgerV76();
        }

        void LoadReleaseLedgerV76()
        {
            if (gridReleaseLedgerV76 == null) return;

            // Clearing first keeps repeated loads from duplicating rows.
            gridReleaseLedgerV76.Rows.Clear();
            string path = ReleaseLedgerPathV76();

            if (!File.Exists(path))
            {
                if (lblReleaseLedgerV76 != null)
                    lblReleaseLedgerV76.Text = "RC履歴: まだ封印された世代はありません";
                return;
            }

            try
            {
                string[] lines = File.ReadAllLines(path, new UTF8Encoding(false));
                // Walks from the last line to the first, so the newest seal lands in row 0, which
                // the label below reports as the latest.
                for (int i = lines.Length - 1; i >= 0; i--)
                {
                    if (string.IsNullOrWhiteSpace(lines[i])) continue;
                    string[] parts = lines[i].Split(new char[] { ',' });
                    // Lines with fewer than five comma fields are skipped, and fields past the
                    // fifth are dropped.
                    if (parts.Length >= 5)
                        gridReleaseLedgerV76.Rows.Add(parts[0], parts[1], parts[2], parts[3], parts[4]);
                }

                if (lblReleaseLedgerV76 != null)
                    lblReleaseLedgerV76.Text = "RC履歴: " + gridReleaseLedgerV76.Rows.Count.ToString() +
                                               "世代  /  最新 " +
                                               (gridReleaseLedgerV76.Rows.Count > 0
                                                   ? Convert.ToString(gridReleaseLedgerV76.Rows[0].Cells[0].Value)
                                                   : "-");
            }
            catch (Exception ex)
            {
                // A read error shows its message; rows added before the failure stay in the grid.
                if (lblReleaseLedgerV76 != null)
                    lblReleaseLedgerV76.Text = "RC履歴の読み込みに失敗: " + ex.Message;
            }
        }

        void LedgerRefreshV76_Click(object sender, EventArgs e)
        {
            // Re-verifying refreshes the RC state grid and label together with the ledger.
            RcVerifyV75();
            LoadReleaseLedgerV76();
        }

        void LedgerCertificateV76_Click(object sender, EventArgs e)
        {
            try
            {
                // Verification runs first so the SEALED test below reads a freshly computed label.
                RcVerifyV75();
                LoadReleaseLedgerV76();

                string root = txtRoot != null ? txtRoot.Text : "";
                if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                {
                    MessageBox.Show(this, "プロジェクトルートを指定してください。", "最終証明");
                    return;
                }

                string state = lblRcFreezeStateV75 != null ? lblRcFreezeStateV75.Text : "";
                // Only the sealed-state label contains SEALED; the unsealed, CHECK and
                // read-failure texts do not, so those states stop here.
                if (state.IndexOf("SEALED") < 0)
                {
                    MessageBox.Show(this, "RCがSEALED状態ではありません。先にRC検証を完了してください。", "最終証明");
                    return;
                }

                // Written into the project root, replacing any earlier certificate;
                // CreateReleaseArchiveV77_Click later copies this same file.
                string file = Path.Combine(root, "TyranoTagScanner_RELEASE_CERTIFICATE_V77.json");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"tool\": \"TyranoTagScanner 2.00\",");
                sb.AppendLine("  \"generated\": \"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",");
                // Only the root goes through JsonEscapeV50; the other values are fixed text, a
                // timestamp, or a baseline stamp made of digits or a dash.
                sb.AppendLine("  \"project\": \"" + JsonEscapeV50(root) + "\",");
                sb.AppendLine("  \"rc_state\": \"SEALED\",");
                // static_issues and device_check are constants; the SEALED check above is what
                // ties them to zero problems and completed device checks.
                sb.AppendLine("  \"static_issues\": 0,");
                sb.AppendLine("  \"baseline_stamp\": \"" + RcBaselineStampV75() + "\",");
                sb.AppendLine("  \"device_check\": \"complete\"");
                sb.AppendLine("}");

                File.WriteAllText(file, sb.ToString(), new UTF8Encoding(false));
                lblStatus.Text = "V76: 最終証明JSONを保存しました。";
                MessageBox.Show(this, "最終証明JSONを保存しました。\r\n" + file, "V76 最終証明");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "最終証明の保存に失敗");
            }
        }

        // V75: release-candidate seal. Freezes the READY state and verifies it later.

        string RcFreezePathV75()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string folder = Path.Combine(appData, "TyranoTagScanner");
            // Same folder and root hash as ReleaseLedgerPathV76, so a project's freeze file and
            // ledger share one numeric suffix.
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);

            string root = txtRoot != null ? txtRoot.Text : "default";
            uint hash = 17;
            for (int i = 0; i < root.Length; i++) { hash = hash * 31 + root[i]; }

            return Path.Combine(folder, "release_candidate_v75_" + hash.ToString() + ".csv");
        }

        string RcBaselineStampV75()
        {
            try
            {
                string path = BaselinePathV43();
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "-";
                // The baseline's last-write time in UTC ticks acts as its version: any rewrite
                // changes the stamp, and RcVerifyV75 then reports the baseline as changed; a
                // missing path, a missing file or an error gives "-".
                return File.GetLastWriteTimeUtc(path).Ticks.ToString();
            }
            catch { return "-"; }
        }

        void RcAddRowV75(string item, string frozen, string current, string result)
        {
            if (gridRcFreezeV75 != null)
                gridRcFreezeV75.Rows.Add(item, frozen, current, result);
        }

        void RcVerifyV75()
        {
            // Without the grid, neither the grid nor the labels are updated.
            if (gridRcFreezeV75 == null) return;

            gridRcFreezeV75.Rows.Clear();
            string path = RcFreezePathV75();

            // A missing freeze file means this root has never been sealed.
            if (!File.Exists(path))
            {
                lblRcFreezeStateV75.Text = "RC状態: 未封印";
                lblRcFreezeDetailV75.Text = "解析・問題0件・固定基準・実機確認を完了してからRCを封印してください。";
                return;
            }

            try
            {
                // The freeze file is written with Encoding.UTF8, which emits a byte order mark;
                // ReadAllLines detects and drops it, so the first key parses cleanly.
                string[] lines = File.ReadAllLines(path);
                string frozenRoot = "";
                string frozenTime = "";
                string frozenBaseline = "";

                foreach (string line in lines)
                {
                    // Splits at the first '=', so values may contain '='; lines with no '=' or
                    // starting with one are skipped, later duplicates overwrite earlier ones, and
                    // keys other than root, time and baseline are ignored.
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq);
                    string value = line.Substring(eq + 1);
                    if (key == "root") frozenRoot = value;
                    else if (key == "time") frozenTime = value;
                    else if (key == "baseline") frozenBaseline = value;
                }

                int problems = CurrentProblemCountV47();
                string currentRoot = txtRoot != null ? txtRoot.Text : "";
                string currentBaseline = RcBaselineStampV75();

                // Roots compare ordinally without case, so the same path typed with different
                // letter case still matches.
                bool rootOk = string.Equals(frozenRoot, currentRoot, StringComparison.OrdinalIgnoreCase);
                // Zero problems count only when an analysis report exists.
                bool issuesOk = !string.IsNullOrEmpty(lastReport) && problems == 0;
                // A frozen stamp of "-" never matches, so a seal taken without a readable baseline
                // fails this check.
                bool baselineOk = frozenBaseline != "-" && frozenBaseline == currentBaseline;

                // Ship state is loaded before ShipAllCheckedV49 reads it, in the same order
                // RcFreezeV75_Click uses.
                LoadShipStateV49();
                bool shipOk = ShipAllCheckedV49();

                RcAddRowV75("プロジェクト", frozenRoot, currentRoot, rootOk ? "OK" : "変更");
                RcAddRowV75("静的要対応", "0", problems.ToString(), issuesOk ? "OK" : "退行");
                RcAddRowV75("固定基準", frozenBaseline, currentBaseline, baselineOk ? "OK" : "変更");
                RcAddRowV75("実機確認", "完了", shipOk ? "完了" : "未完了", shipOk ? "OK" : "要確認");

                // All four checks must pass for SEALED; if any one fails the label shows CHECK,
                // and the table shows which one.
                bool sealedOk = rootOk && issuesOk && baselineOk && shipOk;
                lblRcFreezeStateV75.Text = sealedOk
                    ? "RC状態: SEALED / 退行なし"
                    : "RC状態: CHECK / 変更または退行あり";
                lblRcFreezeDetailV75.Text = "封印日時: " + frozenTime +
                                            (sealedOk
                                                ? "  —  現在もRC条件を維持しています。"
                                                : "  —  表のCHECK項目を確認し、必要なら再解析・再封印してください。");
            }
            catch (Exception ex)
            {
                // Any read or check error replaces both labels with the failure state and message.
                lblRcFreezeStateV75.Text = "RC状態: 読み込み失敗";
                lblRcFreezeDetailV75.Text = ex.Message;
            }
        }

        void RcFreezeV75_Click(object sender, EventArgs e)
        {
            try
            {
                // Checks run in order: analysis done, zero open problems, baseline file present,
                // device checks complete; each failure shows a message, and from the second check
                // on it also switches to the tab where it can be resolved.
                if (string.IsNullOrEmpty(lastReport))
                {
                    MessageBox.Show(this, "先に解析を実行してください。", "RC封印");
                    return;
                }

                if (CurrentProblemCountV47() > 0)
                {
                    MessageBox.Show(this, "静的要対応が残っています。0件にして再解析してから封印してください。", "RC封印");
                    tabs.SelectedTab = problemsPage;
                    return;
                }

                string baseline = BaselinePathV43();
                if (string.IsNullOrWhiteSpace(baseline) || !File.Exists(baseline))
                {
                    MessageBox.Show(this, "固定基準が未設定です。", "RC封印");
                    tabs.SelectedTab = baselinePageV43;
                    return;
                }

                LoadShipStateV49();
                if (!ShipAllCheckedV49())
                {
                    MessageBox.Show(this, "実機確認が未完了です。", "RC封印");
                    tabs.SelectedTab = shipPageV49;
                    return;
                }

                StringBuilder sb = new StringBuilder();
                // RcVerifyV75 reads back only root, time and baseline from these lines; the other
                // lines record the checks just passed.
                sb.AppendLine("version=2.00");
                sb.AppendLine("time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("root=" + (txtRoot != null ? txtRoot.Text : ""));
                sb.AppendLine("issues=0");
                sb.AppendLine("baseline=" + RcBaselineStampV75());
                sb.AppendLine("ship=complete");

                // Overwrites any earlier seal for this root, so verification compares against the
                // latest seal, while the ledger keeps every generation.
                File.WriteAllText(RcFreezePathV75(), sb.ToString(), Encoding.UTF8);
                // The ledger append follows the freeze write, and RcVerifyV75 then fills the grid
                // and label from the file just written.
                AppendReleaseLedgerV76();
                RcVerifyV75();
                lblStatus.Text = "V75: 現在のREADY状態をRCとして封印しました。";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "RC封印に失敗");
            }
        }

        void RcVerifyV75_Click(object sender, EventArgs e)
        {
            RcVerifyV75();
        }
    }
}
