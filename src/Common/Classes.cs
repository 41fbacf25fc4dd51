using BRATAFEN.BL.Common.Classes;

namespace SYNORA.Common
{
    using System;

    public class Numbers
    {
        /// <summary>
        /// Formats with group separators and trims a trailing all-zero fraction, e.g. 1234.00 gives
        /// "1,234" and 1234.50 gives "1,234.50".
        /// </summary>
        public static string GetFormatedDecimal(object o, bool oneDecimal = false)
        {
            var decsedParam = ",00";
            var decsedTarget = ".00";
            var decParam = 3;
            var format = "N";

            if (oneDecimal)
            {
                decsedParam = ",0";
                decsedTarget = ".0";
                decParam = 2;
                format = "N1";
            }

            // Unparsable input and DBNull both end as 0.
            var val = Convert.IsDBNull(o) ? "0.0" : o.ToString();
            decimal r;
            decimal.TryParse(val, out r);
            var a = r.ToString(format);
            // Checks both comma and dot decimal separators so the trim works under either culture.
            var b = a.IndexOf(decsedParam) > 0 && a.IndexOf(decsedParam) == a.Length - decParam
                        ? a.Substring(0, a.IndexOf(decsedParam))
                        : a;
            var max = b.IndexOf(decsedTarget) > 0 && b.IndexOf(decsedTarget) == b.Length - decParam
                        ? b.Substring(0, b.IndexOf(decsedTarget))
                        : b;
            return max;
        }

        /// <summary>
        /// Returns the absolute difference, prefixed with "+ " and a trailing space only when
        /// approved exceeds estimated.
        /// </summary>
        public static string GetLeftOnOrder(decimal approvedAmount, decimal estimatedAmount, object amountUnit)
        {
            if (approvedAmount > estimatedAmount)
            {
                return string.Format(
                    "+ {0} {1} ",
                    GetFormatedDecimal(approvedAmount - estimatedAmount),
                    amountUnit);
            }

            return string.Format(
                "{0} {1}",
                GetFormatedDecimal(estimatedAmount - approvedAmount),
                amountUnit);
        }
    }

    public class DateTimes
    {
        public static string MinutesToHHMM(double minutes)
        {
            // 125 minutes gives "2:05"; negative input yields a minus on each part.
            var hours = (int)(minutes / 60f);
            var minute = (int)(minutes % 60f);

            return string.Format("{0}:{1:00}", hours, minute);
        }

        /// <summary>
        /// Treats times under 0.1 s apart as equal because the stored value may lack the
        /// milliseconds the UI time carries.
        /// </summary>
        public static bool IsUIEqualDB(DateTime dbDate, DateTime uiDate)
        {
            // PCI-1614 Unable to save production due to exception: Order changing time ... is too early ...
            // We experienced sometime Ui time has some ms but DB not, so we compare with 1/10 s
            return Math.Abs((uiDate - dbDate).TotalSeconds) < 0.1;
        }
    }
}
