namespace SYNORA
{
        /// <summary>
        /// Time windows for SCADA views. Numbering starts at 1, so CurrentWeek is 3 and the default
        /// value 0 names no member.
        /// </summary>
        public enum ScadaTimeRange
    {
        Last24hours = 1,

        CurrentDay,

        CurrentWeek
                
    }

    public enum ScadaTimeRanges
    {
        OneHour,

        TwoHours,

        FourHours,

        TwelveHours,

        Yesterday,

        Today,

        ThisWeek,

        LastTeam,

        CurrentTeam,

        ActiveOrder
    }
}
