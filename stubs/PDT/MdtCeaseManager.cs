// Replaces the maker's manual-downtime manager (PDT.BL.AXS.Managers.MdtCeaseManager), which can't be had.
using System;

namespace PDT.BL.AXS.Managers
{
    public interface IMdtCeaseManager
    {
        int ProdplaceId { set; }
        DateTime StartTime { set; }
        int DtTypeId { set; }
        void StopMdt();
        int StartMdt();
    }

    public class MdtCeaseManager : IMdtCeaseManager
    {
        public static MdtCeaseManager Instance { get; } = new MdtCeaseManager();

        public int ProdplaceId { get; set; }
        public DateTime StartTime { get; set; }
        public int DtTypeId { get; set; }

        public void StopMdt() => throw new NotImplementedException();

        public int StartMdt() => throw new NotImplementedException();
    }
}
