/*
 * Holds one downtime split read from a DataRow. Every field comes from a named column through the
 * CastAs extension, and the equipment flag and duration are derived from their columns.
 */
using System;
using System.Data;
using BRATAFEN.BL.Common.Extensions;

namespace SYNORA
{
    public class SplitDtoEntity
    {
        /// <summary>
        /// Only the constructor sets this, and it takes the value from the id argument, not from
        /// the row.
        /// </summary>
        public int Id { get; private set; }

        public DateTime BeginTime { get; set; }
        public DateTime? EndTime { get; set; }
        public DateTime Updated { get; set; }
        public short Flag { get; set; }
        public int? Color { get; set; }
        public int Prodplace_Id { get; set; }
        public string ProdplaceName { get; set; }
        public int? DTType_Id { get; set; }
        public string DTTypeName { get; set; }
        public string Notes { get; set; }
        public string Improvements { get; set; }
        public string DTTypeGroupName { get; set; }
        public string ERPCode { get; set; }

        public bool? IsEquipmentDT { get; }

        public double DowntimeTimeSeconds { get; }

        public SplitDtoEntity(int id, DataRow row)
        {
            this.Id = id;

            BeginTime   = row.CastAs("BeginTime",   DateTime.MinValue);
            EndTime     = row.CastAs<DateTime?>("EndTime");
            Updated     = row.CastAs("Updated",     default(DateTime));
            Flag        = row.CastAs("Flag",        (short)0);
            Color       = row.CastAs<int?>("Color");
            Prodplace_Id = row.CastAs("ProdPlace_Id", 0);
            ProdplaceName = row.CastAs<string>("ProdPlaceDes");
            DTType_Id   = row.CastAs<int?>("DTType_ID");
            DTTypeName  = row.CastAs<string>("DTTypeName");
            Notes       = row.CastAs<string>("Notes");
            Improvements = row.CastAs<string>("Improvements");
            DTTypeGroupName = row.CastAs<string>("DTTypeGroupName");
            ERPCode     = row.CastAs<string>("ERPCode");

            // A DBNull EquipmentDT gives null. Otherwise the short value maps to true when it is
            // greater than 0, so 1 gives true and 0 gives false.
            IsEquipmentDT = row.IsNull("EquipmentDT") ? null : (bool?) (row.CastAs<short?>("EquipmentDT") > 0);
            // The DowntimeTime value is multiplied by 60, so 2.5 becomes 150 seconds.
            DowntimeTimeSeconds = row.CastAs("DowntimeTime", 0d) * 60;
        }
    }
}
