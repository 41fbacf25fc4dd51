using NodaTime;

namespace SYNORA.Common.Time
{
    public static class ZonedDateTimeExtensions
    {
        /// <summary>
        /// Drops the fraction of the second, so 08:15:42.7 becomes 08:15:42.
        /// </summary>
        public static ZonedDateTime CropToSeconds(this ZonedDateTime time)
        {
            return time.Minus(Duration.FromTicks(time.TickOfSecond));
        }
    }
}
