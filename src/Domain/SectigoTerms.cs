namespace Renrelia.Hostpanel.Plugins.Sectigo.Domain
{
    /// <summary>
    /// What Sectigo takes an order's length in - the panel's period in months becomes the term in
    /// days Sectigo takes, and back.
    /// </summary>
    public static class SectigoTerms
    {
        /// <summary>
        /// Lookups match exact pairs only; 48 months maps to 1461 days and 60 to 1826, and a period
        /// outside this list gives null both ways.
        /// </summary>
        private static readonly (int Months, int Days)[] Known =
        {
            (1, 30), (3, 90), (12, 365), (24, 730), (36, 1095), (48, 1461), (60, 1826)
        };

        public static int? DaysOf(int months)
        {
            foreach (var (knownMonths, days) in Known)
                if (knownMonths == months)
                    return days;
            return null;
        }

        public static int? MonthsOf(int days)
        {
            foreach (var (months, knownDays) in Known)
                if (knownDays == days)
                    return months;
            return null;
        }
    }
}
