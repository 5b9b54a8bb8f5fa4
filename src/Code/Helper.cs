/*
 * Scans formula strings one character at a time to find a matching bracket, a closing quote, an
 * argument separator or any character from a set, stepping over quoted text and nested groups so
 * that delimiters inside them are ignored. The finders call each other. FindClosingBracket and
 * FindComma skip quotes through FindClosingQuote, and FindOneOfCharaters also skips bracket groups
 * through FindClosingBracket. An unmatched bracket or quote raises UnexpectedException instead of
 * returning an index. The other helpers convert between CVErr values, fixed integer codes and
 * their error text, test for integer strings and filter characters.
 */
using System;
using System.Linq;
using System.Text;

namespace CaldaRen.Code
{
    static class Helper
    {
        public static int FindClosingBracket(string formula, int openingBracket)
        {
            // Callers must pass the index of an opening bracket; an index outside the string fails
            // in the indexer before this check runs.
            if ("([{".IndexOf(formula[openingBracket]) < 0)
            {
                throw new UnexpectedException("Invalid call to FindClosingBracket");
            }

            int index;
            int level = 0;
            // Square brackets are neither nested nor quote-aware: the first ']' after the opening
            // one closes it, so "[a[b]c]" from index 0 yields 4.
            if (formula[openingBracket] == '[')
            {
                index = formula.IndexOf(']', openingBracket + 1);
                if (index >= 0)
                {
                    return index;
                }
            }
            else
            {
                char closingBracket = formula[openingBracket] == '(' ? ')' : '}';
                // The loop starts on the opening bracket itself, so the level is 1 after the first
                // pass. Only brackets of the same kind are counted. For "f(a,(b))" from index 1
                // the level goes 1, 2, 1, 0, and 7 is returned.
                for (index = openingBracket; index < formula.Length; index++)
                {
                    if (formula[index] == formula[openingBracket])
                    {
                        level++;
                    }
                    else if (formula[index] == closingBracket)
                    {
                        level--;
                    }
                    else if (formula[index] == '\'' || formula[index] == '"')
                    {
                        // Jumping to the closing quote keeps brackets inside quoted text from
                        // changing the level, so "(')')" from 0 returns 4.
                        index = FindClosingQuote(formula, index);
                    }

                    if (level == 0)
                    {
                        return index;
                    }
                    else if (level < 0 || index < 0)
                    {
                        break;
                    }
                }
            }

            // Reached when the string ends while the level is still above zero.
            throw new UnexpectedException("closing bracket not found");
        }

        public static int FindOneOfCharaters(string formula, string chars, int startIndex)
        {
            int index;

            for (index = startIndex; index < formula.Length; index++)
            {
                // Testing chars before any skipping means a bracket listed in chars is returned
                // itself rather than stepped over.
                if (chars.IndexOf(formula[index]) >= 0)
                {
                    return index;
                }

                if (formula[index] == '(' || formula[index] == '{' || formula[index] == '[')
                {
                    // This resumes at the closing bracket, and the loop's increment then steps
                    // past it, so nothing inside the group can match.
                    index = FindClosingBracket(formula, index);
                }

                if (formula[index] == '\'' || formula[index] == '"')
                {
                    index = FindClosingQuote(formula, index);
                }
            }

            // -1 means no listed character occurs outside brackets and quotes from startIndex on.
            return -1;
        }

        public static int FindClosingQuote(string formula, int openingQuote)
        {
            for (int index = openingQuote + 1; index < formula.Length; index++)
            {
                if (formula[index] == formula[openingQuote])
                {
                    // the quote might be escaped by doubling it
                    if (index < formula.Length - 1 && formula[index + 1] == formula[openingQuote])
                    {
                        // Skipping the second quote of a pair lets "'it''s'" from index 0 pass the
                        // pair at 3 and 4 and return 6.
                        index++;
                    }
                    else
                    {
                        return index;
                    }
                }
            }

            // A doubled quote at the very end, such as "'ab''", is read as escaped text and leads
            // here.
            throw new UnexpectedException("closing quote not found");
        }

        public static int FindComma(string formula, int start)
        {
            for (int index = start; index < formula.Length; index++)
            {
                // Only ( and { groups are skipped, not [, so a comma or semicolon inside square
                // brackets is returned.
                switch (formula[index])
                {
                    case '"':
                    case '\'':
                        index = FindClosingQuote(formula, index);
                        break;

                    case '(':
                    case '{':
                        index = FindClosingBracket(formula, index);
                        break;

                    case ',':
                    case ';':
                        return index;
                }
            }

            // Returning the length instead of -1 lets the last argument, which has no separator
            // after it, end at the end of the string.
            return formula.Length;
        }

        public static bool IsNumeric(string stringToTest)
        {
            int result;
            // Only whole numbers within int range parse, using the current culture, so "1.5" and
            // "99999999999" give false.
            return int.TryParse(stringToTest, out result);
        }

        /// <summary>
        /// Returns the string within brackets, without the brackets
        /// </summary>
        /// <param name="formula"></param>
        /// <param name="openingBracket"></param>
        /// <returns></returns>
        public static string ContentsOfBrackets(string formula, int openingBracket)
        {
            // For "(abc)" with openingBracket 0, the closing index is 4 and Substring(1, 3) gives
            // "abc"; an unmatched bracket throws from here.
            int closingBracket = Helper.FindClosingBracket(formula, openingBracket);
            return formula.Substring(openingBracket + 1, closingBracket - openingBracket - 1);
        }

        public static CVErr CVError(object value)
        {
            // Only a boxed int is examined, so any other type, including other numeric types, and
            // any unlisted int give CVErr.None.
            if (value is int)
            {
                switch ((int)value)
                {
                    case -2146826281:
                        return CVErr.ErrDiv0;
                    case -2146826246:
                        return CVErr.ErrNA;
                    case -2146826252:
                        return CVErr.ErrNum;
                    case -2146826259:
                        return CVErr.ErrName;
                    case -2146826288:
                        return CVErr.ErrNull;
                    case -2146826265:
                        return CVErr.ErrRef;
                    case -2146826273:
                        return CVErr.ErrValue;
                }
            }

            return CVErr.None;
        }

        public static string CVErrorToString(CVErr err)
        {
            // CVErr.None and any unlisted value give an empty string.
            switch (err)
            {
                case CVErr.ErrDiv0:
                    return "#DIV/0!";
                case CVErr.ErrNA:
                    return "#N/A";
                case CVErr.ErrName:
                    return "#NAME?";
                case CVErr.ErrNull:
                    return "#NULL!";
                case CVErr.ErrNum:
                    return "#NUM!";
                case CVErr.ErrRef:
                    return "#REF!";
                case CVErr.ErrValue:
                    return "#VALUE!";
                default:
                    return "";
            }
        }

        public static int CVErrorToInt32(CVErr err)
        {
            // This is the inverse of CVError for the seven members, so CVError(CVErrorToInt32(e))
            // returns e; None maps to 0, which CVError turns back into None.
            switch (err)
            {
                case CVErr.ErrDiv0:
                    return -2146826281;
                case CVErr.ErrNA:
                    return -2146826246;
                case CVErr.ErrName:
                    return -2146826259;
                case CVErr.ErrNull:
                    return -2146826288;
                case CVErr.ErrNum:
                    return -2146826252;
                case CVErr.ErrRef:
                    return -2146826265;
                case CVErr.ErrValue:
                    return -2146826273;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Removes or filters unwanted characters from a string
        /// </summary>
        /// <param name="input"></param>
        /// <param name="chars"></param>
        /// <param name="filterInvalid">True to keep valid, false to keep invalid</param>
        /// <returns></returns>
        public static string FilterChars(string input, string chars, bool filterInvalid = false)
        {
            StringBuilder output = new StringBuilder(input.Length);
            bool contains = false;

            for (int i = 0; i < input.Length; i++)
            {
                contains = chars.Contains(input[i]);
                // With filterInvalid false (the default), characters found in chars are dropped;
                // with true, only those characters are kept. For example, "a-b" with "-" gives
                // "ab" or "-".
                if (filterInvalid ? !contains : contains)
                {
                    output.Append(input[i]);
                }
            }

            return output.ToString();
        }
    }
}
