/*
 * Enums that list kinds of change and the areas a change can come from, for event history.
 */
namespace SYNORA.EventHistory
{
    public enum Actions
    {
        /// <summary>
        /// Members have no explicit values, so their numbers follow declaration order starting at
        /// 0.
        /// </summary>
        cUpdate,
        cCreate,
        cDelete

    }
    public enum Sources
    {
        cDTOtype,
        cDTO,
        cDTOv2,
        cUserName,
        cArticle_No,
        cOperatorStation,
        cProdPlace,
        cDepartment,
        cCalendar,
        cWeek,
        cEvent,
        cTempCalendarsShort,
        cOrder,
        cScrapTypeName,
        cScrapCategory,
        cScrap,
        cReports,
        cShift,
        cDTOtypeCategory,
        cGroupName,
        cSite

    }
}
