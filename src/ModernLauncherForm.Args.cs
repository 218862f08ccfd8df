using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace ElvaLio
{
    // The launch settings' JVM argument arrays, read and rewritten as text so everything
    // outside the arrays keeps its bytes.
    public sealed partial class ModernLauncherForm
    {
        /// <summary>
        /// The index of the ']' that closes the '[' at open. String literals are skipped with
        /// their escapes, so a ']' inside an argument does not end the array.
        /// </summary>
        public static int ArrayEnd(string json, int open)
        {
            if (json == null || open < 0 || open >= json.Length || json[open] != '[') throw new IOException("Game configuration is not valid JSON.");
            int depth = 0;
            bool inString = false, escaped = false;
            for (int i = open; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                }
                else if (c == '"') inString = true;
                else if (c == '[') depth++;
                else if (c == ']' && --depth == 0) return i;
            }
            throw new IOException("Game configuration has an unterminated JVM argument list.");
        }

        /// <summary>
        /// The decoded strings between an array's brackets, in order. Whitespace and commas
        /// between them may be laid out in any way; anything that is not a string throws.
        /// </summary>
        public static List<string> ReadQuotedArgs(string inner)
        {
            var args = new List<string>();
            int i = 0;
            bool needComma = false;
            while (true)
            {
                while (i < inner.Length && Char.IsWhiteSpace(inner[i])) i++;
                if (i >= inner.Length) return args;
                if (needComma)
                {
                    if (inner[i] != ',') throw new IOException("Game configuration has an invalid JVM argument list.");
                    i++; needComma = false; continue;
                }
                if (inner[i] != '"') throw new IOException("Game configuration has a JVM argument that is not text.");
                var value = new StringBuilder();
                i++;
                while (true)
                {
                    if (i >= inner.Length) throw new IOException("Game configuration has an unterminated JVM argument.");
                    char c = inner[i++];
                    if (c == '"') break;
                    if (c != '\\') { value.Append(c); continue; }
                    if (i >= inner.Length) throw new IOException("Game configuration has an unterminated JVM argument.");
                    char e = inner[i++];
                    switch (e)
                    {
                        case '"': case '\\': case '/': value.Append(e); break;
                        case 'b': value.Append('\b'); break;
                        case 'f': value.Append('\f'); break;
                        case 'n': value.Append('\n'); break;
                        case 'r': value.Append('\r'); break;
                        case 't': value.Append('\t'); break;
                        case 'u':
                            int code;
                            if (i + 4 > inner.Length || !Int32.TryParse(inner.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                                throw new IOException("Game configuration has an invalid escape.");
                            value.Append((char)code); i += 4; break;
                        default: throw new IOException("Game configuration has an invalid escape.");
                    }
                }
                args.Add(value.ToString());
                needComma = true;
            }
        }

        /// <summary>
        /// JSON string literals joined by commas; ReadQuotedArgs reads them back unchanged.
        /// </summary>
        public static string JoinArgs(List<string> args)
        {
            var sb = new StringBuilder();
            foreach (string arg in args)
            {
                if (sb.Length > 0) sb.Append(',');
                sb.Append('"');
                foreach (char c in arg)
                {
                    if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                    else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    else sb.Append(c);
                }
                sb.Append('"');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces every vmArgs array's heap arguments with -Xmx of heapMB (and, with
        /// withStart, -Xms512m) where the first of them stood, and adds the replaced ones to
        /// found. Without pzoptFlags the -Dpzopt heap settings are left to PZ Optimization.
        /// </summary>
        public static string RewriteHeapArgs(string json, int heapMB, bool withStart, List<string> found, bool pzoptFlags)
        {
            var sb = new StringBuilder();
            bool inString = false, escaped = false;
            int i = 0;
            while (i < json.Length)
            {
                if (!inString && String.CompareOrdinal(json, i, "\"vmArgs\"", 0, 8) == 0)
                {
                    int p = i + 8;
                    while (p < json.Length && Char.IsWhiteSpace(json[p])) p++;
                    if (p < json.Length && json[p] == ':')
                    {
                        p++;
                        while (p < json.Length && Char.IsWhiteSpace(json[p])) p++;
                        if (p < json.Length && json[p] == '[')
                        {
                            int end = ArrayEnd(json, p);
                            var kept = new List<string>();
                            int at = -1;
                            foreach (string arg in ReadQuotedArgs(json.Substring(p + 1, end - p - 1)))
                            {
                                string a = arg.Trim();
                                if (LaunchHeap.IsHeapArg(a) && (pzoptFlags || !a.StartsWith("-Dpzopt.", StringComparison.Ordinal)))
                                {
                                    if (at < 0) at = kept.Count;
                                    found.Add(arg);
                                }
                                else kept.Add(arg);
                            }
                            var heap = new List<string> { "-Xmx" + heapMB.ToString(CultureInfo.InvariantCulture) + "m" };
                            if (withStart) heap.Add("-Xms512m");
                            kept.InsertRange(at < 0 ? kept.Count : at, heap);
                            sb.Append(json, i, p - i + 1).Append(JoinArgs(kept)).Append(']');
                            i = end + 1;
                            continue;
                        }
                    }
                }
                char c = json[i];
                sb.Append(c);
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (c == '\\') escaped = true;
                    else if (c == '"') inString = false;
                }
                else if (c == '"') inString = true;
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// UTF-8 without a byte order mark, swapped in from a temporary file beside it while the
        /// game is closed.
        /// </summary>
        public static void WriteGameText(string path, string text)
        {
            ConsoleSetup.Write(path, new UTF8Encoding(false).GetBytes(text));
        }
    }
}
