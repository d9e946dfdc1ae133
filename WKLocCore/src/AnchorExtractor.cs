using System.Text.RegularExpressions;

namespace WKLoc.Core
{
    /// <summary>Извлекает самый длинный литеральный фрагмент (якорь) из шаблонного ключа или регулярного выражения.</summary>
    public static class AnchorExtractor
    {
        /// <summary>
        /// Anchors shorter than this are rejected, and both methods then return an empty string.
        /// </summary>
        private const int MinLength = 4;

        /// <summary>
        /// Splits on {n} placeholders and keeps the longest literal piece. Example: "You have {0}
        /// coins" gives "You have " (9 chars).
        /// </summary>
        public static string FromTemplateKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return string.Empty;
            string best = string.Empty;
            foreach (string part in Regex.Split(key, @"\{\d+\}"))
            {
                if (part.Length > best.Length) best = part;
            }
            return best.Length >= MinLength ? best : string.Empty;
        }

        /// <summary>
        /// Returns the longest run of characters that every match must contain, or empty when no
        /// run of at least MinLength is certain. Examples: "Level \d+ complete" yields " complete"
        /// and "colou?r" yields "colo".
        /// </summary>
        public static string FromRegex(string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return string.Empty;
            // A case-insensitive inline flag means the literal may not appear as written, so no
            // anchor is offered.
            if (Regex.IsMatch(pattern, @"\(\?[a-zA-Z-]*[iI]")) return string.Empty; // inline-флаг i — регистр не фиксирован
            char esc = '\\';
            string best = string.Empty;
            var run = new System.Text.StringBuilder();

            void EndRun()
            {
                if (run.Length > best.Length) best = run.ToString();
                run.Length = 0;
            }
            void DropLastAndEndRun()
            { // квантификатор per-char ('*','?','{n}') — предшествующий символ не обязателен
                if (run.Length > 0) run.Length -= 1;
                EndRun();
            }

            int paren = 0;   // глубина групп
            int bracket = 0; // глубина классов символов
            for (int i = 0; i < pattern.Length; i++)
            {
                char c = pattern[i];

                if (bracket > 0)
                { // внутри [...] — игнорируем всё до ']'
                    if (c == esc) i++;
                    else if (c == ']') bracket--;
                    continue;
                }
                if (paren > 0)
                { // внутри (...) — отслеживаем вложенность, контент не берём
                    if (c == esc) i++;
                    else if (c == '[') bracket++;
                    else if (c == '(') paren++;
                    else if (c == ')') paren--;
                    continue;
                }

                switch (c)
                {
                    case '|': // альтернация верхнего уровня → якорь невалиден
                        return string.Empty;
                    // Group contents are skipped whole, since a group may be optional or hold
                    // alternatives.
                    case '(':
                        EndRun(); paren = 1; break;
                    case '[':
                        EndRun(); bracket = 1; break;
                    case '{': // {n} или {n,m} — квантификатор
                        DropLastAndEndRun();
                        while (i + 1 < pattern.Length && pattern[i + 1] != '}') i++;
                        i++; // пропустить '}'
                        break;
                    case '*': case '?':
                        DropLastAndEndRun(); break; // опциональный символ ломает литерал
                    case '+': // требуется ≥1 повторения → сам литерал есть, но может повторяться — фиксируем текущий run
                        EndRun(); break;
                    case '$': case '.': case '^':
                        EndRun(); break; // неопределяющие якоря/any
                    case ')': case ']': case '}':
                        return string.Empty; // непарный закрывающий — битый паттерн
                    default:
                        if (c == esc)
                        { // экранирование
                            // A lone backslash at the end makes the pattern unusable.
                            if (i + 1 >= pattern.Length) return string.Empty;
                            char n = pattern[i + 1];
                            i++;
                            if (char.IsLetterOrDigit(n)) { EndRun(); } // класс/анкоры — не литерал
                            else run.Append(n); // кроме спецсимвола (e.g. \.\- \/) — литеральный символ
                        }
                        else run.Append(c);
                        break;
                }
            }
            // Closes the final run so that a literal at the end of the pattern is counted.
            EndRun();

            return best.Length >= MinLength ? best : string.Empty;
        }
    }
}
