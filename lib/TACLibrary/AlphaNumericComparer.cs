using System;
using System.Collections.Generic;

namespace TACLibrary
{
    /// <summary>
    /// Natural order: runs of digits compare by their value, so "S2" comes before "S10".
    /// </summary>
    public class AlphaNumericComparer : IComparer<string>
    {
        private readonly int _greater;
        private readonly int _less;

        /// <param name="greater">The result when x comes after y (1 for ascending order).</param>
        /// <param name="less">The result when x comes before y (-1 for ascending order).</param>
        public AlphaNumericComparer(int greater, int less)
        {
            _greater = greater;
            _less = less;
        }

        public int Compare(string x, string y)
        {
            int result = CompareAscending(x ?? string.Empty, y ?? string.Empty);
            return result > 0 ? _greater : result < 0 ? _less : 0;
        }

        private static int CompareAscending(string x, string y)
        {
            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                {
                    int si = i, sj = j;
                    while (i < x.Length && char.IsDigit(x[i])) i++;
                    while (j < y.Length && char.IsDigit(y[j])) j++;
                    string a = x.Substring(si, i - si).TrimStart('0');
                    string b = y.Substring(sj, j - sj).TrimStart('0');
                    int result = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                    if (result != 0)
                        return result;
                }
                else
                {
                    int result = string.Compare(x[i].ToString(), y[j].ToString(), StringComparison.OrdinalIgnoreCase);
                    if (result != 0)
                        return result;
                    i++;
                    j++;
                }
            }
            return (x.Length - i).CompareTo(y.Length - j);
        }
    }
}
