/*
 * FormatSize turns a byte count into a readable size. It divides by 1024 until the value is under
 * 1024 or the unit reaches PB. For example, 1536 becomes 1.5 with unit KB, which prints as "1.5
 * KB".
 */
using System;

namespace DiskFerretCore
{
    public static class Utils
    {
        static readonly string[] units_ = { "bytes", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// A readable size, such as "1.5 GB".
        /// </summary>
        public static string FormatSize(decimal bytes)
        {
            int unit = 0;
            while (bytes >= 1024 && unit < units_.Length - 1)
            {
                bytes /= 1024;
                unit++;
            }
            // The "0.#" format keeps at most one decimal, so exactly 1024 bytes prints as "1 KB".
            return String.Format("{0:0.#} {1}", bytes, units_[unit]);
        }
    }
}
