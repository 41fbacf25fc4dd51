/*
 * Maps a maintenance system name to a new instance of the matching class, passing the same user,
 * notes and two ids to each. Matching is exact and case-sensitive, and any other name returns
 * null.
 */
namespace SYNORA.MaintenanceSystem
{
    public static class MaintenanceSystemFactory
    {
        public static eMaintenance_System Get(string systemName, int User_ID, string Notes, int DT_ID, int DT_TypeID)
        {
            switch (systemName)
            {
                case "SolvilioMM":
                    return new ms_SolvilioMM(User_ID, Notes, DT_ID, DT_TypeID);
                case "Rejus":
                    return new ms_Rejus(User_ID, Notes, DT_ID, DT_TypeID);
                case "Aretics":
                    return new ms_AreticsT7(User_ID, Notes, DT_ID, DT_TypeID);
                default:
                    return null;
            }
        }
    }
}
