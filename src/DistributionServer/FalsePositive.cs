/*
 * Weighs the evidence around a pattern match. It checks whether any keyword or supporting regex
 * occurs in a window of characters around the match, and whether the match passes the checksum
 * that the pattern names. Both window checks cut the same window with GetProximityWindow and
 * return true on the first hit.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using XMLManager;

namespace DistributionServer
{
    /// <summary>
    /// Support evidence of a match: keywords and supportive regexes within the proximity, and checksums.
    /// </summary>
    public class FalsePositive
    {
        public bool ReadProximityData(string Content, List<string> Keywords, int Proximity, int Index, int Length)
        {
            string strWindow = GetProximityWindow(Content, Proximity, Index, Length);
            foreach (string strKeyword in Keywords)
            {
                // Keywords match case-insensitively as plain substrings; null or empty entries are
                // skipped, so an empty list gives false.
                if (!string.IsNullOrEmpty(strKeyword) && strWindow.IndexOf(strKeyword, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        public bool SupportiveRegex(string Content, List<string> Regexes, int Proximity, int Index, int Length)
        {
            string strWindow = GetProximityWindow(Content, Proximity, Index, Length);
            foreach (string strRegex in Regexes)
            {
                if (!string.IsNullOrEmpty(strRegex) && Regex.IsMatch(strWindow, strRegex, RegexOptions.IgnoreCase))
                    return true;
            }
            return false;
        }

        public bool ValidateCheckSum(Pattern ObjPattern, Algorithm ObjAlgorithm, string Match)
        {
            // Only "luhn" is known, in any case and with surrounding spaces ignored; every other
            // name gives false, and a null Checksum throws NullReferenceException.
            switch (ObjPattern.Checksum.Trim().ToLower())
            {
                case "luhn":
                    return ObjAlgorithm.Luhn(Match);
                default:
                    return false;
            }
        }

        /// <summary>
        /// The text around a match: Proximity characters before it, the match, and Proximity characters after it.
        /// </summary>
        private string GetProximityWindow(string Content, int Proximity, int Index, int Length)
        {
            // Example: Index 50, Length 10 and Proximity 20 give characters 30 to 79; near either
            // edge the window is clipped to the content.
            int iStart = Math.Max(0, Index - Proximity);
            int iEnd = Math.Min(Content.Length, Index + Length + Proximity);
            return Content.Substring(iStart, iEnd - iStart);
        }
    }
}
