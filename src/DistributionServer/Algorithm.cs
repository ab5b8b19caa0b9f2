namespace DistributionServer
{
    /// <summary>
    /// The checksums that a pattern's Checksum names.
    /// </summary>
    public class Algorithm
    {
        /// <summary>
        /// Luhn (mod 10) over the digits of the match, as credit card numbers carry it.
        /// </summary>
        public bool Luhn(string Match)
        {
            int iSum = 0;
            int iDigits = 0;
            for (int i = Match.Length - 1; i >= 0; i--)
            {
                if (!char.IsDigit(Match[i]))
                    continue;
                int iDigit = Match[i] - '0';
                if (iDigits % 2 == 1)
                {
                    iDigit *= 2;
                    if (iDigit > 9)
                        iDigit -= 9;
                }
                iSum += iDigit;
                iDigits++;
            }
            return iDigits > 1 && iSum % 10 == 0;
        }
    }
}
