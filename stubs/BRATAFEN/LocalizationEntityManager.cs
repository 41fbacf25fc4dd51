// Replaces the maker's library BRATAFEN.Data.Managers, which can't be had: entity-name translations
// (table EntityTranslation).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using BRATAFEN.Data.LocalizationEntityType;
using PDT.BL.Common.Classes;
using PDT.BL.Common.DB;

namespace BRATAFEN.Data.Managers
{
    public static class LocalizationEntityManager
    {
        /// <summary>EntityTranslation.EntityType of each type.</summary>
        static string EntityType(TypesEnum type) => type switch
        {
            TypesEnum.DowntTimeType => "DowntimeType",
            TypesEnum.DtTypeGroup => "DTTypeGroup",
            _ => type.ToString()
        };

        /// <summary>
        /// Writes each row's translation (by entity type, id and language) into the name column, in place; rows
        /// without one keep the stored name. Returns the same table.
        /// </summary>
        public static DataTable Localize(TypesEnum type, DataTable dt, string language, string idField, string nameField)
        {
            if (dt == null || dt.Rows.Count == 0)
                return dt;
            var names = new Dictionary<int, string>();
            foreach (DataRow r in new DatabaseClient().GetDataTable(
                         "SELECT Entity_Id, Name FROM EntityTranslation WHERE EntityType = @type AND Language = @language".AsSqlText(),
                         new() { new SqlParameter("@type", EntityType(type)), new SqlParameter("@language", language ?? "") }).Rows)
                names[Convert.ToInt32(r["Entity_Id"])] = r["Name"].ToString();
            var column = dt.Columns[nameField];
            column.ReadOnly = false;
            column.MaxLength = -1;
            foreach (DataRow row in dt.Rows)
                if (row.RowState != DataRowState.Deleted && !row.IsNull(idField) && names.TryGetValue(Convert.ToInt32(row[idField]), out var name))
                    row[nameField] = name;
            return dt;
        }
    }
}
