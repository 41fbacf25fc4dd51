/*
 * Static helpers that turn values into display text. One formats a decimal with group separators
 * and drops an all-zero fraction, and another shows the gap between two amounts with a sign and a
 * unit. A third turns a minute count into hours and minutes, and the last compares two timestamps
 * with a small tolerance. GetLeftOnOrder builds on GetFormatedDecimal, and the other helpers stand
 * alone.
 */
using BRATAFEN.BL.Common.Classes;

namespace SYNORA.Common
{
    using System;

    public class Numbers
    {
        /// <summary>
        /// The zero fraction is removed only when it ends the string and does not start it. With
        /// "N" and a culture that uses a dot as decimal mark, 1000 gives "1,000.00". The ",00"
        /// found at index 1 is not at the end, so it stays, and the ".00" at index 5 equals 8 - 3,
        /// so the result is "1,000". Zero gives "0.00" and then "0". The comma variant handles
        /// cultures that use a comma as decimal mark.
        /// </summary>
        public static string GetFormatedDecimal(object o, bool oneDecimal = false)
        {
            var commaZeroFraction = ",00";
            var dotZeroFraction = ".00";
            var zeroFractionLength = 3;
            var format = "N";

            if (oneDecimal)
            {
                commaZeroFraction = ",0";
                dotZeroFraction = ".0";
                zeroFractionLength = 2;
                format = "N1";
            }

            // DBNull becomes zero. A null reference is not DBNull, so o.ToString() throws on it.
            var val = Convert.IsDBNull(o) ? "0.0" : o.ToString();
            decimal r;
            // The culture-sensitive parse result is ignored, so any text that does not parse
            // leaves r at 0 and is shown as "0".
            decimal.TryParse(val, out r);
            var formatted = r.ToString(format);
            var withoutCommaFraction = formatted.IndexOf(commaZeroFraction) > 0 && formatted.IndexOf(commaZeroFraction) == formatted.Length - zeroFractionLength
                        ? formatted.Substring(0, formatted.IndexOf(commaZeroFraction))
                        : formatted;
            return withoutCommaFraction.IndexOf(dotZeroFraction) > 0 && withoutCommaFraction.IndexOf(dotZeroFraction) == withoutCommaFraction.Length - zeroFractionLength
                        ? withoutCommaFraction.Substring(0, withoutCommaFraction.IndexOf(dotZeroFraction))
                        : withoutCommaFraction;
        }

        public static string GetLeftOnOrder(decimal approvedAmount, decimal estimatedAmount, object amountUnit)
        {
            // With approved 12, estimated 10 and unit "kg", the result is "+ 2 kg " with a
            // trailing space. With approved 10 and estimated 12 it is "2 kg", with no sign. Equal
            // amounts give "0 kg".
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
        /// <summary>
        /// Hours are not wrapped at 24 and the fraction of a minute is truncated. So 135.9 gives
        /// "2:15" and 1500 gives "25:00".
        /// </summary>
        public static string MinutesToHHMM(double minutes)
        {
            var hours = (int)(minutes / 60f);
            var minute = (int)(minutes % 60f);

            return string.Format("{0}:{1:00}", hours, minute);
        }

        public static bool IsUIEqualDB(DateTime dbDate, DateTime uiDate)
        {
            // PCI-1614 Unable to save production due to exception: Order changing time ... is too early ...
            // We experienced sometime Ui time has some ms but DB not, so we compare with 1/10 s
            return Math.Abs((uiDate - dbDate).TotalSeconds) < 0.1;
        }
    }
}
