/*
 * Holds one reference record as public mutable fields with no logic.
 */
namespace TyranoTagScanner
{
    // V26 参照台帳の1行（種類・参照値・参照元・行・静的/動的・タグ・解決パス）
    internal class RefUseV26
    {
        /// <summary>
        /// Line is stored as text rather than a number.
        /// </summary>
        public string Kind, Resource, File, Line, Tag, Resolved;
        public bool Dynamic;
    }
}
