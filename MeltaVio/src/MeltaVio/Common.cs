namespace MeltaVio
{
    /// <summary>
    /// Helpers shared by the tab pages.
    /// </summary>
    public static class Common
    {
        private static readonly string[] ByteUnits = new string[] { "B", "kB", "MB", "GB", "TB" };

        /// <summary>
        /// A count of bytes in the largest unit that keeps it at least 1, e.g. 1.50 MB.
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            double value = bytes;
            int unit = 0;
            // The unit cap keeps the index inside ByteUnits. For example, 1572864 is divided twice
            // to 1.5 and shown as "1.50 MB"; negative counts stay in B.
            while (value >= 1024 && unit < ByteUnits.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString(unit == 0 ? "0" : "0.00") + " " + ByteUnits[unit];
        }

        public static string FormatBytesForProgressBar(int bytes)
        {
            return FormatBytes(bytes);
        }
    }
}
