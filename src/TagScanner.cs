/*
 * Scans a project root of .ks scenario files. Run wraps Scan and always writes the accumulated log
 * to TyranoTagScanner_error_log.txt in the root, returning 0 on success or 1 on failure. Scan
 * indexes every file under the root and parses each .ks once to collect macros, labels and audio
 * references. It then checks the tags of scenario files, or of every .ks when scanAll is set,
 * against built-in names, macros, the file index and labels. It can delete unreferenced audio,
 * then writes a timestamped report with issues, all tags and the V22 and V26 sections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TyranoTagScanner
{
    // 解析本体: パス1（R 配下の全 .ks: マクロ・ラベル・SE/BGM参照）→ パス2（scenario の検査）→ 未使用削除 → レポート出力
    internal static class TagScanner
    {
        /// <summary>
        /// One parsed tag with its 1-based line, its source text and its attributes. A null Name
        /// marks a [ with no closing ].
        /// </summary>
        private class Tag
        {
            public int Line;
            public string Name, Text;   // Name == null: 閉じられていない [
            public Dictionary<string, string> Attrs = new Dictionary<string, string>();
        }

        /// <summary>
        /// Order is the insertion index, used as the last sort key. Count is raised only for
        /// missing-audio (□) issues, once per reference.
        /// </summary>
        private class Issue
        {
            public string Symbol, File, Detail;
            public int Line, Order, Count;
        }

        /// <summary>
        /// Tag names accepted without a macro definition. The set uses the default comparer, so
        /// matching is case-sensitive.
        /// </summary>
        private static readonly HashSet<string> BuiltIn = new HashSet<string>((
            "l p r er cm ct current position position_filter font deffont resetfont delay resetdelay nowait endnowait " +
            "configdelay ruby mark endmark graph glyph glyph_skip glyph_auto mtext ptext chara_ptext nolog endnolog " +
            "pushlog showlog hidemessage layopt indent endindent locate style message_config " +
            "s wait wait_cancel waitclick jump call return link endlink glink glink_config button clickable " +
            "if elsif else endif ignore endignore eval emb trace clearvar clearsysvar clearstack " +
            "iscript endscript html endhtml macro endmacro erasemacro loadjs loadcss preload title close cursor " +
            "screen_full sleepgame awakegame breakgame savesnap autosave autoload showsave showload showmenu " +
            "showmenubutton hidemenubutton skipstart skipstop autostart autostop autoconfig cancelskip dialog " +
            "dialog_config web checkpoint rollback clear_checkpoint commit edit plugin sysview save_img body " +
            "layermode layermode_movie free_layermode filter free_filter keyframe endkeyframe frame kanim stop_kanim " +
            "xanim stop_xanim anim stopanim wa wt wq wb wm wc wv wse wbgm wait_bgmovie camera reset_camera " +
            "wait_camera quake quake2 vibrate vibrate_stop trans backlay " +
            "bg bg2 image freeimage free mask mask_off movie bgmovie stop_bgmovie " +
            "chara_config chara_new chara_show chara_hide chara_hide_all chara_delete chara_mod chara_move " +
            "chara_face chara_layer chara_layer_mod chara_part chara_part_reset " +
            "playbgm stopbgm fadeinbgm fadeoutbgm xchgbgm playse stopse fadeinse fadeoutse bgmopt seopt changevol " +
            "pausebgm resumebgm pausese resumese voconfig vostart vostop speak_on speak_off").Split(' '));

        /// <summary>
        /// For these tags, storage and target are also checked as a scenario file and a label.
        /// </summary>
        private static readonly HashSet<string> JumpTags = new HashSet<string>(new string[] { "jump", "call", "link", "glink", "button", "clickable" });
        /// <summary>
        /// Only files with these extensions can be deleted as unused, matched case-insensitively.
        /// </summary>
        private static readonly HashSet<string> AudioExt = new HashSet<string>(new string[] { ".ogg", ".mp3", ".wav", ".m4a" }, StringComparer.OrdinalIgnoreCase);

        public static int Run(string root, bool deleteUnused, bool scanAll)
        {
            StringBuilder log = new StringBuilder();
            // Starts at 1, so an exception thrown from Scan still reports failure.
            int code = 1;
            try
            {
                code = Scan(root, deleteUnused, scanAll, log);
            }
            catch (Exception ex)
            {
                log.AppendLine("[ERROR] " + ex.Message);
                code = 1;
            }
            // The log is written whether or not Scan succeeded. An exception from this write
            // reaches the caller.
            File.WriteAllText(Path.Combine(root, "TyranoTagScanner_error_log.txt"), log.ToString(), new UTF8Encoding(false));
            return code;
        }

        private static int Scan(string root, bool deleteUnused, bool scanAll, StringBuilder log)
        {
            log.AppendLine("[STAGE] 解析開始: " + root);
            // A missing scenario folder ends the scan before any file is indexed.
            if (!Directory.Exists(Path.Combine(root, "scenario")))
            {
                log.AppendLine("[ERROR] scenario フォルダが見つかりません: " + Path.Combine(root, "scenario"));
                return 1;
            }

            // R 配下のファイル索引（R からの相対パス・/ 区切り、大文字小文字を区別しない）
            Dictionary<string, string> index = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Skips the root plus one separator. For example, root D:\game (or D:\game\) gives 8,
            // and D:\game\bgm\a.ogg becomes bgm/a.ogg.
            int baseLen = root.TrimEnd('/', '\\').Length + 1;
            foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string rel = f.Substring(baseLen).Replace('\\', '/');
                // Key and value are the same path. Because the comparer ignores case, Find returns
                // the on-disk spelling for a lookup in any case.
                index[rel] = rel;
            }
            List<string> ksFiles = new List<string>();
            foreach (string rel in index.Keys)
                if (rel.EndsWith(".ks", StringComparison.OrdinalIgnoreCase)) ksFiles.Add(rel);
            // Sorting keeps the processing order and the all-tags section stable between runs.
            ksFiles.Sort(StringComparer.OrdinalIgnoreCase);
            log.AppendLine("[STAGE] ファイル索引: " + index.Count + " 件 / .ks " + ksFiles.Count + " 件");

            // パス1
            Dictionary<string, List<Tag>> parsed = new Dictionary<string, List<Tag>>();
            HashSet<string> macros = new HashSet<string>();
            HashSet<string> labels = new HashSet<string>();
            HashSet<string> usedAudio = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> dynNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Set when any .ks fails to read, which later blocks deletion.
            bool unreadable = false;
            foreach (string rel in ksFiles)
            {
                string[] lines;
                try { lines = File.ReadAllLines(Path.Combine(root, rel), Encoding.UTF8); }
                catch (Exception ex) { log.AppendLine("[WARN] " + rel + " を読み込めません: " + ex.Message); unreadable = true; continue; }
                // The file key is lower-cased, and the label check in pass 2 lower-cases its
                // target file the same way.
                List<Tag> tags = Parse(lines, rel.ToLowerInvariant(), labels);
                parsed[rel] = tags;
                foreach (Tag t in tags)
                {
                    // Macros come from every .ks in pass 1, so a macro defined in a later file
                    // still counts in pass 2.
                    if (t.Name == "macro" && Attr(t, "name").Length > 0) macros.Add(Attr(t, "name"));
                    // storage は再生タグのフォルダ、clickse/enterse/leavese（link・glink・button など）は sound/
                    foreach (string key in new string[] { "storage", "clickse", "enterse", "leavese" })
                    {
                        // storage is used only for tags that AudioFolder maps to a folder and is
                        // skipped otherwise. clickse, enterse and leavese on any tag are resolved
                        // under sound/.
                        string folder = key == "storage" ? AudioFolder(t.Name) : "sound/";
                        string v = Attr(t, key);
                        if (folder == null || v.Length == 0 || IsRemote(v)) continue;
                        string found = Find(index, folder + v);
                        // Dynamic values cannot be resolved, so only their text after the last
                        // slash is kept. Audio files with that name are then spared from deletion;
                        // for example, %x/se1.ogg protects every se1.ogg.
                        if (IsDynamic(v)) dynNames.Add(FileNamePart(v));
                        else if (found != null) usedAudio.Add(found);
                    }
                }
            }
            log.AppendLine("[STAGE] パス1完了: マクロ " + macros.Count + " / ラベル " + labels.Count);

            // パス2
            List<Issue> issues = new List<Issue>();
            // Keyed by the missing path, so repeated references to one missing audio file become
            // one issue with a count.
            Dictionary<string, Issue> missingAudio = new Dictionary<string, Issue>(StringComparer.OrdinalIgnoreCase);
            StringBuilder allTags = new StringBuilder(), v22 = new StringBuilder(), v26 = new StringBuilder();
            int fileCount = 0, tagCount = 0, dynamicSkipped = 0, actionableRaw = 0;
            foreach (string rel in ksFiles)
            {
                // Files that failed to read in pass 1 have no parsed entry and are skipped.
                if (!parsed.ContainsKey(rel)) continue;
                bool inScenario = rel.StartsWith("scenario/", StringComparison.OrdinalIgnoreCase);
                if (!inScenario && !scanAll) continue;
                // Scenario files drop the 9-character scenario/ prefix. Other .ks files, scanned
                // only when scanAll is set, are shown with a ../ prefix.
                string name = inScenario ? rel.Substring(9) : "../" + rel;
                fileCount++;
                foreach (Tag t in parsed[rel])
                {
                    // mark ends up as the symbol of the first issue this tag raised, or OK, and is
                    // shown in the all-tags section.
                    string mark = "OK";
                    if (t.Name == null)
                    {
                        mark = AddIssue(issues, "■", name, t.Line, "閉じられていないタグ", mark);
                    }
                    else
                    {
                        tagCount++;
                        // Names starting with 3d_ or live2d_ are accepted without a definition.
                        if (!BuiltIn.Contains(t.Name) && !macros.Contains(t.Name) && !t.Name.StartsWith("3d_") && !t.Name.StartsWith("live2d_"))
                            mark = AddIssue(issues, "■", name, t.Line, "[" + t.Name + "] 未定義のタグ", mark);

                        foreach (string[] r in Refs(t))
                        {
                            string v = Attr(t, r[0]);
                            if (v.Length == 0 || IsRemote(v)) continue;
                            bool audio = r[2] == "BGM" || r[2] == "SE";
                            bool dyn = IsDynamic(v);
                            // Looks up the Refs folder plus the value; for example, bg
                            // storage=room.jpg is looked up as bgimage/room.jpg.
                            string found = dyn ? null : Find(index, r[1] + v);
                            AddReference(v22, v26, audio ? "□" : "◆", r[2], v, name, t, found, dyn);
                            // Dynamic references are written to both ledgers and counted, but
                            // never reported as missing.
                            if (dyn) { dynamicSkipped++; continue; }
                            if (found != null) continue;
                            string path = r[1] + v.Replace('\\', '/');
                            if (!audio)
                            {
                                mark = AddIssue(issues, "◆", name, t.Line, "[" + t.Name + "] " + path + " が見つかりません", mark);
                                continue;
                            }
                            // The first miss of a path creates the □ issue. Later misses only
                            // raise its Count and mark the current tag.
                            if (!missingAudio.ContainsKey(path))
                            {
                                mark = AddIssue(issues, "□", name, t.Line, path, mark);
                                missingAudio[path] = issues[issues.Count - 1];
                            }
                            else if (mark == "OK") mark = "□";
                            missingAudio[path].Count++;
                            // Missing audio is counted once per reference. The other issue kinds
                            // are counted after the loop, once per issue.
                            actionableRaw++;
                        }

                        if (JumpTags.Contains(t.Name))
                        {
                            string storage = Attr(t, "storage"), target = Attr(t, "target");
                            // Defaults to the current .ks, so a jump with only a target checks
                            // labels in the same file.
                            string targetFile = rel;
                            // A remote storage value switches off the label check.
                            if (IsRemote(storage)) targetFile = null;
                            else if (storage.Length > 0)
                            {
                                bool dyn = IsDynamic(storage);
                                string found = dyn ? null : Find(index, "scenario/" + storage);
                                AddReference(v22, v26, "◆", "シナリオ", storage, name, t, found, dyn);
                                // Stays null for a dynamic or missing file, which also skips the
                                // label check.
                                targetFile = found;
                                if (dyn) dynamicSkipped++;
                                else if (found == null)
                                    mark = AddIssue(issues, "◆", name, t.Line, "[" + t.Name + "] scenario/" + storage.Replace('\\', '/') + " が見つかりません", mark);
                            }
                            // A dynamic target is counted as skipped and not looked up.
                            if (target.Length > 0 && IsDynamic(target)) dynamicSkipped++;
                            else if (target.Length > 0 && targetFile != null)
                            {
                                // Label keys keep their leading *, so target=start is looked up as
                                // scenario/first.ks|*start when the storage was first.ks.
                                if (!target.StartsWith("*")) target = "*" + target;
                                if (!labels.Contains(targetFile.ToLowerInvariant() + "|" + target))
                                    mark = AddIssue(issues, "◆", name, t.Line, "[" + t.Name + "] " + (storage.Length > 0 ? storage : name) + " にラベル " + target + " が見つかりません", mark);
                            }
                        }
                    }
                    // Every tag gets a line here, including unclosed ones and tags with issues.
                    allTags.Append(name).Append(" (行 ").Append(t.Line).Append(")\t").Append(mark).Append("\t").AppendLine(t.Text);
                }
            }
            // Adds one for each issue other than □, since □ references were counted individually.
            // For example, 2 ◆ issues plus one missing audio path referenced 3 times give 5.
            foreach (Issue i in issues) if (i.Symbol != "□") actionableRaw++;
            log.AppendLine("[STAGE] パス2完了: ファイル " + fileCount + " / タグ " + tagCount + " / 要対応 " + issues.Count);

            // 未使用SE/BGMの削除（パス1の静的参照が解決せず、動的参照のファイル名部分とも一致しない音声のみ）
            // 読み込めない .ks があるときは参照を集めきれないため削除しない
            List<string> deleted = new List<string>();
            // Deletion is refused when any .ks could not be read, since its references were never
            // collected.
            if (deleteUnused && unreadable) log.AppendLine("[WARN] 読み込めない .ks があるため未使用SE/BGMを削除しません");
            else if (deleteUnused)
            {
                List<string> candidates = new List<string>(index.Keys);
                candidates.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string rel in candidates)
                {
                    // Only paths under bgm/ or sound/ at any depth are considered.
                    if (!rel.StartsWith("bgm/", StringComparison.OrdinalIgnoreCase) && !rel.StartsWith("sound/", StringComparison.OrdinalIgnoreCase)) continue;
                    // A file is kept if it has a listed audio extension and pass 1 resolved a
                    // static reference to it, or if its name matches a dynamic name part. Pass 1
                    // covers every .ks, not only scenario files.
                    if (!AudioExt.Contains(Path.GetExtension(rel)) || usedAudio.Contains(rel) || dynNames.Contains(FileNamePart(rel))) continue;
                    File.Delete(Path.Combine(root, rel));
                    deleted.Add(rel);
                    log.AppendLine("[DELETE] " + rel);
                }
                log.AppendLine("[STAGE] 未使用SE/BGM削除: " + deleted.Count + " 件");
            }

            // Issues are sorted by file name ignoring case, then by line, then by discovery order,
            // so issues on one line keep the order they were found.
            issues.Sort(delegate (Issue a, Issue b)
            {
                int c = string.Compare(a.File, b.File, StringComparison.OrdinalIgnoreCase);
                if (c == 0) c = a.Line.CompareTo(b.Line);
                return c != 0 ? c : a.Order.CompareTo(b.Order);
            });

            DateTime now = DateTime.Now;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("TyranoTagScanner 2.00 解析レポート");
            sb.AppendLine("project=" + root);
            sb.AppendLine("created=" + now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("options=scan_all:" + (scanAll ? 1 : 0) + " delete_unused:" + (deleteUnused ? 1 : 0));
            sb.AppendLine("scenario_files=" + fileCount);
            sb.AppendLine("tags_scanned=" + tagCount);
            sb.AppendLine("dynamic_skipped=" + dynamicSkipped);
            sb.AppendLine("scenario_index=" + labels.Count);
            sb.AppendLine("actionable_raw=" + actionableRaw);
            sb.AppendLine();
            sb.AppendLine("=== 要対応項目 (" + issues.Count + "件) ===");
            foreach (Issue i in issues)
            {
                // □ issues get their reference count appended; for example, a path referenced 3
                // times reads 参照 3 件.
                string detail = i.Symbol == "□" ? i.Detail + " が見つかりません（参照 " + i.Count + " 件）" : i.Detail;
                sb.AppendLine(i.Symbol + i.File + " (行 " + i.Line + "): " + detail);
            }
            sb.AppendLine("=== 全タグ（正常な行を含む） ===");
            sb.Append(allTags.ToString());
            if (deleteUnused)
            {
                sb.AppendLine("=== 削除した未使用SE/BGM ===");
                foreach (string d in deleted) sb.AppendLine(d);
            }
            sb.AppendLine("=== V22_ASSET_INDEX_BEGIN ===");
            sb.Append(v22.ToString());
            sb.AppendLine("=== V22_ASSET_INDEX_END ===");
            sb.AppendLine("=== V26_REFERENCE_LEDGER_BEGIN ===");
            sb.Append(v26.ToString());
            sb.AppendLine("=== V26_REFERENCE_LEDGER_END ===");

            // The report file name carries the local time to the second.
            string report = Path.Combine(root, "tag_report_" + now.ToString("yyyyMMdd_HHmmss") + ".txt");
            File.WriteAllText(report, sb.ToString(), new UTF8Encoding(false));
            log.AppendLine("[STAGE] レポート出力: " + Path.GetFileName(report));
            return 0;
        }

        // 1ファイル分のタグ（閉じられていない [ は Name == null）。ラベルは "ファイル(小文字)|*ラベル" で labels へ
        private static List<Tag> Parse(string[] lines, string fileKey, HashSet<string> labels)
        {
            List<Tag> tags = new List<Tag>();
            bool comment = false;
            // Holds the end tag name, endscript or endhtml, while inside an iscript or html block.
            string blockEnd = null;
            for (int i = 0; i < lines.Length; i++)
            {
                string s = lines[i].Trim();
                if (comment)
                {
                    if (s.Contains("*/")) comment = false;
                    continue;
                }
                if (blockEnd != null)
                {
                    // Lines are skipped until one starts with the end tag. That line then falls
                    // through and is parsed, so the end tag itself is recorded.
                    if (!s.StartsWith("[" + blockEnd) && !s.StartsWith("@" + blockEnd)) continue;
                    blockEnd = null;
                }
                // Blank lines and lines starting with ; or # produce no tags.
                if (s.Length == 0 || s[0] == ';' || s[0] == '#') continue;
                if (s.StartsWith("/*"))
                {
                    comment = !s.Substring(2).Contains("*/");
                    continue;
                }
                if (s[0] == '*')
                {
                    // The label name ends at |, a space or a tab, so *start|Title is recorded as
                    // *start.
                    int end = s.IndexOfAny(new char[] { '|', ' ', '\t' });
                    labels.Add(fileKey + "|" + (end < 0 ? s : s.Substring(0, end)));
                    continue;
                }
                int first = tags.Count;
                if (s[0] == '@')
                {
                    // An @ line is read as a single tag taking the whole rest of the line.
                    tags.Add(ReadTag(s.Substring(1), i + 1, s));
                }
                else
                {
                    int p = s.IndexOf('[');
                    while (p >= 0)
                    {
                        // An unclosed [ produces a Name-null tag covering the rest of the line,
                        // and scanning of that line stops.
                        int close = CloseOf(s, p);
                        if (close < 0)
                        {
                            Tag open = new Tag();
                            open.Line = i + 1;
                            open.Text = s.Substring(p);
                            tags.Add(open);
                            break;
                        }
                        tags.Add(ReadTag(s.Substring(p + 1, close - p - 1), i + 1, s.Substring(p, close - p + 1)));
                        // The next search starts after the ], so several tags on one line are read
                        // in order.
                        p = s.IndexOf('[', close + 1);
                    }
                }
                // Block state follows the tags on this line in order. [iscript] then [endscript]
                // on one line leaves no open block.
                for (int k = first; k < tags.Count; k++)
                {
                    if (tags[k].Name == "iscript") blockEnd = "endscript";
                    else if (tags[k].Name == "html") blockEnd = "endhtml";
                    else if (tags[k].Name == "endscript" || tags[k].Name == "endhtml") blockEnd = null;
                }
            }
            return tags;
        }

        // [ に対応する ]（= の直後から始まる引用符の中は除く）の位置。無ければ -1
        private static int CloseOf(string s, int p)
        {
            // A quote opens only directly after =, so an apostrophe in plain text does not hide
            // the ]. For example, [link text="a]b"] closes at the last ].
            char quote = '\0';
            for (int i = p + 1; i < s.Length; i++)
            {
                char c = s[i];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if ((c == '"' || c == '\'') && s[i - 1] == '=') quote = c;
                else if (c == ']') return i;
            }
            return -1;
        }

        // "name attr=value attr="value" attr='value'" を読む
        private static Tag ReadTag(string body, int line, string text)
        {
            Tag t = new Tag();
            t.Line = line;
            t.Text = text;
            int i = 0, n = body.Length;
            while (i < n && !char.IsWhiteSpace(body[i])) i++;
            t.Name = body.Substring(0, i);
            while (i < n)
            {
                while (i < n && char.IsWhiteSpace(body[i])) i++;
                int start = i;
                while (i < n && body[i] != '=' && !char.IsWhiteSpace(body[i])) i++;
                string key = body.Substring(start, i - start);
                string value = "";
                if (i < n && body[i] == '=')
                {
                    i++;
                    if (i < n && (body[i] == '"' || body[i] == '\''))
                    {
                        // A quoted value runs to the matching quote character, or to the end of
                        // the body when it is unclosed.
                        int end = body.IndexOf(body[i], i + 1);
                        if (end < 0) end = n;
                        value = body.Substring(i + 1, end - i - 1);
                        i = end + 1;
                    }
                    else
                    {
                        start = i;
                        while (i < n && !char.IsWhiteSpace(body[i])) i++;
                        value = body.Substring(start, i - start);
                    }
                }
                // A key without = gets an empty value, and the first occurrence of a duplicate key
                // wins. An empty key, such as one from a stray =, is dropped.
                if (key.Length > 0 && !t.Attrs.ContainsKey(key)) t.Attrs[key] = value;
            }
            return t;
        }

        // ファイル参照の属性・R 配下のフォルダ・台帳の種類（jump 系の storage/target は呼び出し側で扱う）
        private static List<string[]> Refs(Tag t)
        {
            // Each entry is the attribute, the folder prefix and the ledger kind. Every tag yields
            // at most one entry.
            List<string[]> refs = new List<string[]>();
            string audio = AudioFolder(t.Name);
            if (audio != null) refs.Add(new string[] { "storage", audio, audio == "bgm/" ? "BGM" : "SE" });
            else if (t.Name == "bg" || t.Name == "bg2") refs.Add(new string[] { "storage", "bgimage/", "背景" });
            else if (t.Name == "chara_new" || t.Name == "chara_face" || t.Name == "chara_mod") refs.Add(new string[] { "storage", "fgimage/", "画像" });
            else if (t.Name == "movie" || t.Name == "bgmovie") refs.Add(new string[] { "storage", "video/", "動画" });
            else if (t.Name == "button") refs.Add(new string[] { "graphic", "image/", "画像" });
            else if (t.Name == "image")
            {
                // image uses its folder attribute with slashes trimmed. Without one, layer=base
                // means bgimage and anything else means fgimage.
                string folder = Attr(t, "folder").Replace('\\', '/').Trim('/');
                if (folder.Length == 0) folder = Attr(t, "layer") == "base" ? "bgimage" : "fgimage";
                refs.Add(new string[] { "storage", folder + "/", folder.Equals("bgimage", StringComparison.OrdinalIgnoreCase) ? "背景" : "画像" });
            }
            return refs;
        }

        private static string AudioFolder(string tag)
        {
            // Only these five tags map storage to an audio folder. Stop and fade-out tags return
            // null and are not checked here.
            if (tag == "playbgm" || tag == "fadeinbgm" || tag == "xchgbgm") return "bgm/";
            if (tag == "playse" || tag == "fadeinse") return "sound/";
            return null;
        }

        // V22 素材参照インデックス（値は storage="…" として書く）と V26 参照台帳へ1行ずつ
        private static void AddReference(StringBuilder v22, StringBuilder v26, string symbol, string kind, string value, string file, Tag t, string found, bool dyn)
        {
            // The V22 line always writes the value as storage="…", even when it came from graphic.
            v22.Append(symbol).Append("\t").Append(file).Append("\t").Append(t.Line).Append("\t[").Append(t.Name).Append(" storage=\"").Append(value).AppendLine("\"]");
            RefUseV26 r = new RefUseV26();
            // Resolved is the on-disk relative path, or empty when the reference was missing or
            // dynamic.
            r.Kind = kind; r.Resource = value; r.File = file; r.Line = t.Line.ToString(); r.Tag = t.Name; r.Resolved = found ?? ""; r.Dynamic = dyn;
            v26.Append(r.Kind).Append("\t").Append(r.Resource).Append("\t").Append(r.File).Append("\t").Append(r.Line).Append("\t")
               .Append(r.Dynamic ? "DYNAMIC" : "STATIC").Append("\t").Append(r.Tag).Append("\t").AppendLine(r.Resolved);
        }

        private static string AddIssue(List<Issue> issues, string symbol, string file, int line, string detail, string mark)
        {
            Issue i = new Issue();
            i.Symbol = symbol; i.File = file; i.Line = line; i.Detail = detail; i.Order = issues.Count;
            issues.Add(i);
            // A tag that already has a mark keeps it, so mark shows the first issue the tag
            // raised.
            return mark == "OK" ? symbol : mark;
        }

        private static string Attr(Tag t, string key)
        {
            string v;
            return t.Attrs.TryGetValue(key, out v) ? v : "";
        }

        private static string Find(Dictionary<string, string> index, string path)
        {
            string found;
            // Backslashes are normalised to /, and matching ignores case through the index
            // comparer.
            return index.TryGetValue(path.Replace('\\', '/'), out found) ? found : null;
        }

        /// <summary>
        /// A value starting with &amp; or % is treated as dynamic and is never looked up.
        /// </summary>
        private static bool IsDynamic(string v) { return v.StartsWith("&") || v.StartsWith("%"); }

        private static bool IsRemote(string v)
        {
            // Values with these prefixes are never looked up in the file index.
            return v.StartsWith("http:", StringComparison.OrdinalIgnoreCase) || v.StartsWith("https:", StringComparison.OrdinalIgnoreCase) || v.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
        }

        private static string FileNamePart(string v)
        {
            // Returns the text after the last / or \, so a\b/c.ogg gives c.ogg. A value with no
            // separator is returned whole.
            return v.Substring(v.Replace('\\', '/').LastIndexOf('/') + 1);
        }
    }
}
