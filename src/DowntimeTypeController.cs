/*
 * Reads, creates, updates and deletes downtime types, downtime type groups and loss types through
 * stored procedures and a few inline SQL queries, returning lists as DataTables. Most type lists
 * go through the shared `_DB_GetAll` or `_GetAllForDDL` helpers. These add only the filters a
 * caller actually set, sort the rows, and then pass them to `LocalizeDTTypes` unless the caller
 * asks for no localization. The localizing calls take their language either from the caller or
 * from the current thread's UI culture. Write methods map a `DTTypeParameters` object, or plain
 * arguments, onto named SqlParameters.
 */
using BRATAFEN.BL.Common.Classes;
using BRATAFEN.BL.Common.DB;
using BRATAFEN.Data.LocalizationEntityType;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SYNORA
{
    public class DowntimeTypeController : BaseController
    {
        /// <summary>
        /// Passes the table to `LocalizationEntityManager.Localize` as the downtime type entity,
        /// matched through `IdField` and `NameField`. The defaults fit tables with `DTType_Id` and
        /// `DTTypeName` columns, so other column names must be given explicitly. An empty `sorting`
        /// leaves the returned view unsorted.
        /// </summary>
        public static DataTable LocalizeDTTypes(DataTable dt, string language, string sorting = "", string IdField = "DTType_Id", string NameField = "DTTypeName")
        {
            DataTable dtTable = BRATAFEN.Data.Managers.LocalizationEntityManager.Localize(TypesEnum.DowntTimeType, dt, language, IdField, NameField);
            if (!string.IsNullOrEmpty(sorting))
            {
                // Only `DefaultView` is sorted; the `Rows` collection keeps its order, so callers
                // see the sort only when they read through the view.
                dtTable.DefaultView.Sort = sorting;
            }
            return dtTable;
        }

        #region "Private methods"

        /// <summary>
        /// Shared by `GetAll`, `GetTotallyAll` and `GetAllWithAllGroups`; each of them decides
        /// which procedure parameters to send.
        /// </summary>
        private static DataTable _DB_GetAll(List<SqlParameter> parameters, bool noLocalization = false)
        {
            var dtDtTypes = DbClient.GetDataTable("dbo.DowntimeType_GetAll", parameters);
            // Setting the sort and then calling `ToTable` copies the rows into a new table in that
            // order, so the returned rows are physically sorted even when `noLocalization` skips
            // the view sort.
            dtDtTypes.DefaultView.Sort = "TerminalPoint, DTTypeName ASC";
            dtDtTypes = dtDtTypes.DefaultView.ToTable();

            if (noLocalization)
            {
                return dtDtTypes;
            }

            // The current thread's UI culture name (for example "en-US") picks the language. The
            // same sort string is applied again so the view of the table returned by `Localize` is
            // sorted too.
            return LocalizeDTTypes(dtDtTypes, System.Threading.Thread.CurrentThread.CurrentUICulture.Name, "TerminalPoint, DTTypeName ASC");
        }

        #endregion "Private methods"
        #region "Public methods"

        /// <summary>
        /// Works because `GetAllGroups` skips localization when its language is empty.
        /// </summary>
        public static DataTable GetAllGroupsNotLocalized(bool addNew = false)
        {
            // Override the groups language with empty string to ignore localization peacefully
            return GetAllGroups(string.Empty, addNew);
        }

        /// <summary>
        /// Zero, negative, null or empty arguments leave that filter out of the call entirely, so
        /// passing no arguments sends an empty parameter list.
        /// </summary>
        public static DataTable GetAll(string LoggedinOS = "", int OperatorStationId = 0, int prodPlaceId = 0, string Departments = null, int dttypeGroup = 0)
        {
            var parameters = new List<SqlParameter>();
            if (!string.IsNullOrEmpty(LoggedinOS))
                parameters.Add(new SqlParameter("LoggedinOS", LoggedinOS));
            if (OperatorStationId > 0)
                parameters.Add(new SqlParameter("OperatorStation_Id", OperatorStationId));
            if (!string.IsNullOrEmpty(Departments))
                parameters.Add(new SqlParameter("Departments", Departments));
            if (prodPlaceId > 0)
                parameters.Add(new SqlParameter("ProdPlaceId", prodPlaceId));
            if (dttypeGroup > 0)
                parameters.Add(new SqlParameter("DTtypeGroup", dttypeGroup));

            // load from database and localize
            return _DB_GetAll(parameters);
        }

        /// <summary>
        /// Sends only `isAll`, so no station, department or group filter can narrow this list.
        /// </summary>
        public static DataTable GetTotallyAll()
        {
            var parameters = new List<SqlParameter> { new SqlParameter("isAll", true) };
            return _DB_GetAll(parameters);
        }

        /// <summary>
        /// `getAllGroups` is always sent. `Departments` is added only when it is non-empty; its
        /// `Length` is read directly, so the argument is expected to be non-null.
        /// </summary>
        public static DataTable GetAllWithAllGroups(string Departments, bool noLocalization = false)
        {
            var parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("getAllGroups", 1));
            if (Departments.Length > 0)
                parameters.Add(new SqlParameter("Departments", Departments));

            // load from database and localize
            return _DB_GetAll(parameters, noLocalization);
        }

        public static DataTable GetAllWithAllGroupsNotLocalized(string Departments)
        {
            return GetAllWithAllGroups(Departments, true);
        }

        /// <summary>
        /// Unlike the other type lists, this result is returned as loaded, with no sorting and no
        /// localization.
        /// </summary>
        public static DataTable GetWithLossType1()
        {
            return DbClient.GetDataTable("dbo.spAx_Std_DowntimeType_GetLossType1");
        }

        // Added language param to avoid unneeded localization where it is not needed.
        public static DataTable GetAllGroups(string language, bool addNew = false)
        {
            // The groups are not re-sorted here; rows keep the order the procedure returns.
            DataTable dtGroups = DbClient.GetDataTable("dbo.spAx_Std_DTTypeGroupGetAll");
            if (addNew)
            {
                // When `addNew` is true, one extra row is appended after the loaded rows with id
                // -1 and fixed default values in every listed column. The table must therefore
                // contain all of these columns, or the assignments throw.
                DataRow dr = dtGroups.NewRow();
                dr["DTTypeGroup_Id"] = -1;
                dr["DTTypeGroupName"] = "cName";
                dr["DTTypeGrDescription"] = "";
                dr["isProduction"] = 0;
                dr["LossTypeDescription"] = "";
                dr["IsDefault"] = 0;
                dr["LossType_Id"] = 2;
                dr["Color"] = 0;
                dr["LosstypeColor"] = 0;
                dtGroups.Rows.Add(dr);
            }

            // A null or empty language returns the groups as loaded, including any added row;
            // otherwise the whole table, added row included, is localized by `DTTypeGroup_Id` and
            // `DTTypeGroupName`.
            if (!string.IsNullOrEmpty(language))
                return BRATAFEN.Data.Managers.LocalizationEntityManager.Localize(TypesEnum.DtTypeGroup, dtGroups, language, "DTTypeGroup_Id", "DTTypeGroupName");
            return dtGroups;
        }

        public static DataTable GetAllForDDL(string LoggedinOS = "", int OperatorStationId = 0, int prodPlaceId = 0,
            int departmentId = 0, int DTTypeGroup_id = 0)
        {
            return _GetAllForDDL(LoggedinOS, OperatorStationId, prodPlaceId, departmentId, DTTypeGroup_id);
        }

        public static DataTable GetAllForDDLNotLocalized(string LoggedinOS = "", int OperatorStationId = 0, int prodPlaceId = 0,
            int departmentId = 0, int DTTypeGroup_id = 0)
        {
            return _GetAllForDDL(LoggedinOS, OperatorStationId, prodPlaceId, departmentId, DTTypeGroup_id, true);
        }

        /// <summary>
        /// Mirrors `GetAll`, but filters by a numeric `departmentId` instead of a department
        /// string, and sorts by name only, with no `TerminalPoint` key.
        /// </summary>
        private static DataTable _GetAllForDDL(string LoggedinOS = "", int OperatorStationId = 0, int prodPlaceId = 0,
            int departmentId = 0, int DTTypeGroup_id = 0, bool noLocalization = false)
        {
            var parameters = new List<SqlParameter>();
            if (!string.IsNullOrEmpty(LoggedinOS))
                parameters.Add(new SqlParameter("LoggedinOS", LoggedinOS));
            if (OperatorStationId > 0)
                parameters.Add(new SqlParameter("OperatorStation_Id", OperatorStationId));
            if (departmentId > 0)
                parameters.Add(new SqlParameter("DepartmentId", departmentId));
            if (prodPlaceId > 0)
                parameters.Add(new SqlParameter("ProdPlaceId", prodPlaceId));
            if (DTTypeGroup_id > 0)
                parameters.Add(new SqlParameter("DTTypeGroup_id", DTTypeGroup_id));

            // As in `_DB_GetAll`, the sort followed by `ToTable` makes the row order real before
            // localization can be skipped.
            var dtDowntimeTypes = DbClient.GetDataTable("dbo.DowntimeType_GetAllForDDL", parameters);
            dtDowntimeTypes.DefaultView.Sort = "DTTypeName ASC";
            dtDowntimeTypes = dtDowntimeTypes.DefaultView.ToTable();


            if (noLocalization)
            {
                return dtDowntimeTypes;
            }

            return LocalizeDTTypes(dtDowntimeTypes, System.Threading.Thread.CurrentThread.CurrentUICulture.Name, "DTTypeName ASC");
        }

        /// <summary>
        /// The department list is always sent, even when null or empty. The result is sorted by
        /// name and materialized, but not localized.
        /// </summary>
        public static DataTable GetCategories(string deptList)
        {
            List<SqlParameter> parameters = new List<SqlParameter>() {
                new SqlParameter("@Departments", deptList)
            };

            var dt = DbClient.GetDataTable("dbo.GetDTTypeCategories", parameters);
            dt.DefaultView.Sort = "DTTypeName ASC";

            return dt.DefaultView.ToTable();
        }

        /// <summary>
        /// Sends both the department list and the type id; the result is sorted by name the same
        /// way as `GetCategories`.
        /// </summary>
        public static DataTable GetCategoriesWithoutChilds(string deptList, int dtTypeId)
        {
            List<SqlParameter> parameters = new List<SqlParameter>() {
                new SqlParameter("Departments", deptList),
                new SqlParameter("DTType_Id", dtTypeId)
            };

            var dt = DbClient.GetDataTable("dbo.spAX_Std_DTTypeCategories_GetWithoutChilds", parameters);
            dt.DefaultView.Sort = "DTTypeName ASC";
            return dt.DefaultView.ToTable();
        }

        public static DataTable Get5MostCommonDTTypes(int ProdPlace_id, string language, int FilterByUserID = 0)
        {
            List<SqlParameter> parameters = new List<SqlParameter>() {
                new SqlParameter("@ProdPlace_id", ProdPlace_id),
                new SqlParameter("@Now", DateTime.Now)
            };
            if (FilterByUserID != 0)
                parameters.Add(new SqlParameter("@FilterByUserID", FilterByUserID));

            var dtFiveMost = DbClient.GetDataTable("dbo.Get5MostCommonDTTypes", parameters);
            return LocalizeDTTypes(dtFiveMost, language);
        }

        /// <summary>
        /// Returns the value `spDTTypeInsert` yields, read as an int. `Params.DTType_Id` is not
        /// sent, because the new row does not have an id yet.
        /// </summary>
        public static int InsertDTType(DTTypeParameters Params)
        {
            var parameters = new List<SqlParameter>() {
                new SqlParameter("@DTTypeName", Params.DTTypeName),
                new SqlParameter("@EquipmentDT", Params.EquipmentDT),
                new SqlParameter("@Notes", Params.Notes),
                new SqlParameter("@Now", DateTime.Now),
                new SqlParameter("@UserId", Params.UserId),
                new SqlParameter("@Color", Params.Color),
                new SqlParameter("@DTTypeGroup_Id", Params.DTTypeGroup_Id),
                new SqlParameter("@Parent", Params.Parent),
                new SqlParameter("@TerminalPoint", Params.TerminalPoint),
                new SqlParameter("@Direct", Params.Direct),
                new SqlParameter("@ShortName", Params.ShortName)
            };

            // `ERPCode` is left out of the insert when it is null or empty. `UpdateDTType`, by
            // contrast, always sends it.
            if (!string.IsNullOrEmpty(Params.ERPCode))
                parameters.Add(new SqlParameter("@ERPCode", Params.ERPCode));

            parameters.Add(new SqlParameter("@MustHaveNote", Params.MustHaveNote));
            parameters.Add(new SqlParameter("@IgnoreTeamChange", Params.IgnoreTeamChange));
            parameters.Add(new SqlParameter("@fltIndex", Params.fltIndex));
            parameters.Add(new SqlParameter("@Tooltip", Params.Tooltip));
            parameters.Add(new SqlParameter("@DTTypeLevel", Params.DTTypeLevel));

            return DbClient.GetValueOrDefault<int>("dbo.spDTTypeInsert", parameters, CommandType.StoredProcedure);
        }

        /// <summary>
        /// The new group id comes back through an output parameter and is copied into the `ref`
        /// argument.
        /// </summary>
        public static int InsertDTTypeGroup(ref int dttypegroup_id, string dtgroupName,
            string dtgroupDesc, int color, int lossType)
        {
            var parameters = new List<SqlParameter> {
                new SqlParameter("@DTTypeGroupName", dtgroupName),
                new SqlParameter("@DTTypeGroupDesc", dtgroupDesc),
                new SqlParameter("@color", color),
                new SqlParameter("@Losstype_id", lossType),
                new SqlParameter("@DTTypeGroup_id", SqlDbType.Int) {Direction = ParameterDirection.Output }
            };

            int result = DbClient.ExecuteNonQuery("dbo.spAx_Std_DTTypeGroupInsert", parameters);
            if(result == 0)
            { 
                // Index 4 is the output `@DTTypeGroup_id` parameter, so reordering the list above
                // would read the wrong value. The id is copied only when the call returns 0;
                // otherwise `dttypegroup_id` keeps whatever the caller passed in.
                dttypegroup_id = (int)parameters[4].Value;
            }

            return result;
        }

        public static int UpdateDTTypeGroup(int dttypegroup_id, string dtgroupName,
            string dtgroupDesc, int color, int lossType)
        {
            var parameters = new List<SqlParameter> {
                new SqlParameter("@DTTypeGroupName", dtgroupName),
                new SqlParameter("@DTTypeGroupDesc", dtgroupDesc),
                new SqlParameter("@color", color),
                new SqlParameter("@Losstype_id", lossType),
                new SqlParameter("@DTTypeGroup_id", dttypegroup_id)
            };

            return DbClient.ExecuteNonQuery("dbo.spAx_Std_DTTypeGroupUpdate", parameters);
        }

        /// <summary>
        /// The replacement group id is always sent; when the caller gives none, it is 0.
        /// </summary>
        public static int DeleteDTTypeGroup(int dttypegroup_id, int replaceDttypeGroup_id = 0)
        {
            var parameters = new List<SqlParameter> {
                new SqlParameter("@NewDTTypeGroup_id", replaceDttypeGroup_id),
                new SqlParameter("@DTTypeGroup_id", dttypegroup_id)
            };

            return DbClient.ExecuteNonQuery("dbo.spAx_Std_DTTypeGroupDelete", parameters);
        }

        /// <summary>
        /// Returns true only when the procedure's scalar result, read as an int, is greater than
        /// zero. Every field of `Params`, `DTType_Id` included, is sent, so unset fields go out as
        /// their defaults (0, false or null).
        /// </summary>
        public static bool UpdateDTType(DTTypeParameters Params)
        {
            var parameters = new List<SqlParameter>() {
                new SqlParameter("@Now", DateTime.Now),
                new SqlParameter("@DTType_Id", Params.DTType_Id),
                new SqlParameter("@UserId", Params.UserId),
                new SqlParameter("@Parent", Params.Parent),
                new SqlParameter("@DTTypeName", Params.DTTypeName),
                new SqlParameter("@EquipmentDT", Params.EquipmentDT),
                new SqlParameter("@Notes", Params.Notes),
                new SqlParameter("@Color", Params.Color),
                new SqlParameter("@DTTypeGroup_Id", Params.DTTypeGroup_Id),
                new SqlParameter("@TerminalPoint", Params.TerminalPoint),
                new SqlParameter("@Direct", Params.Direct),
                new SqlParameter("@ShortName", Params.ShortName),
                new SqlParameter("@ERPCode", Params.ERPCode),
                new SqlParameter("@MustHaveNote", Params.MustHaveNote),
                new SqlParameter("@fltIndex", Params.fltIndex),
                new SqlParameter("@Tooltip", Params.Tooltip),
                new SqlParameter("@DTTypeLevel", Params.DTTypeLevel),
                new SqlParameter("@IgnoreTeamChange", Params.IgnoreTeamChange)
            };

            return (DbClient.GetValue<int>("dbo.spDTTypeUpdate", parameters, CommandType.StoredProcedure) > 0);
        }

        /// <summary>
        /// A plain field bag shared by `InsertDTType` and `UpdateDTType`; each field maps to the
        /// SqlParameter of the same name.
        /// </summary>
        public class DTTypeParameters
        {
            public int DTType_Id;
            public int UserId;
            public int Parent;
            public string DTTypeName;
            public int Color;
            public int DTTypeGroup_Id;
            public string ShortName;
            public string ERPCode;
            public int EquipmentDT;
            public string Notes;
            public bool TerminalPoint;
            public bool Direct;
            public bool MustHaveNote;
            public string fltIndex;
            public string Tooltip;
            public int DTTypeLevel;
            public bool IgnoreTeamChange;
        }

        /// <summary>
        /// Any exception from the procedure is logged and turned into false. True means only that
        /// no exception was thrown, not that a row was deleted.
        /// </summary>
        public static bool DeletDTType(int id, string Departments)
        {
            try
            {
                var parameters = new List<SqlParameter>() {
                    new SqlParameter("@DTType_Id", id),
                    new SqlParameter("@Departments", Departments)
                };
                DbClient.ExecuteNonQuery("dbo.spAX_Std_DowntimeType_Delete", parameters);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Not localized. The rows are sorted by group name and copied by `ToTable`, so the order
        /// holds in both `Rows` and the view.
        /// </summary>
        public static DataTable GetDTTypeGroupsNotLocalized()
        {
            DataTable dtGroups = DbClient.GetDataTable("dbo.spGetDTTypeGroups");
            dtGroups.DefaultView.Sort = "DTTypeGroupName ASC";
            return dtGroups.DefaultView.ToTable();
        }

        public static DataTable GetLosstype()
        {
            return DbClient.GetDataTable("dbo.spAx_Std_LossTypesGetAll");
        }

        /// <summary>
        /// As with `DeletDTType`, failures are logged and reported as false instead of being
        /// thrown.
        /// </summary>
        public static bool SaveLosstypeColor(int id, int color)
        {
            try
            {
                var parameters = new List<SqlParameter>() {
                    new SqlParameter("@LossType_Id", id),
                    new SqlParameter("@Color", color)
                };
                DbClient.ExecuteNonQuery("dbo.spAx_Std_UpdateLossTypeColor", parameters);
                return true;
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        /// <summary>
        /// Always returns true when it returns at all; exceptions from the call reach the caller.
        /// </summary>
        public static bool DowntimeType_DepartmentsInsert(int id, string deptList)
        {
            var parameters = new List<SqlParameter>() {
                new SqlParameter("@DTType_Id", id),
                new SqlParameter("@Departments", deptList)
            };
            DbClient.ExecuteNonQuery("dbo.spDowntimeType_DepartmentsInsert", parameters);
            return true;
        }

        public static int GetDTTypeGroupByDTType_Id(long dtType_Id)
        {
            var parameters = new List<SqlParameter> {
                new SqlParameter("@DTType_Id", dtType_Id)
            };
            return DbClient.GetValueOrDefault<int>("dbo.sp_Ax_Std_GetDTTypeGroupByDTType_Id", parameters, CommandType.StoredProcedure);
        }

        public static DataTable GetByProdplace(int ppId, string language)
        {
            List<SqlParameter> parameters = new List<SqlParameter>() {
                new SqlParameter("@PPId", ppId)
            };
            var dt = DbClient.GetDataTable("dbo.spAX_Std_DTType_GetByProdplace", parameters);
            return LocalizeDTTypes(dt, language);
        }

        /// <summary>
        /// Builds inline SQL. The first branch lists each type once per production place it is
        /// attached to, optionally limited to the given operator stations. The second branch lists
        /// every type with `ProdPlace_Id` 0, `OperatorStation_Id` 0 and an empty `SortOrderNo`.
        /// </summary>
        public static DataTable GetDTTypes(string LoggedinOS = "")
        {
            var osIds = new List<string>();
            if (!string.IsNullOrEmpty(LoggedinOS))
            {
                // Each comma-separated part is trimmed and kept only if it parses as an int, then
                // rewritten from the parsed value. For example, " 3, x,5" becomes "3,5", so only
                // integer text is placed into the `in(...)` list.
                foreach (var part in LoggedinOS.Split(','))
                {
                    int osId;
                    if (int.TryParse(part.Trim(), out osId))
                        osIds.Add(osId.ToString());
                }
            }
            string osList = string.Join(",", osIds);

            string str = " select  DowntimeType.DTType_Id, DTTypeName, ShortName, ERPCode, DTTypeGroup_Id, Parent, TerminalPoint, MustHaveNote, fltIndex, DTTypeLevel, IgnoreTeamChange, ProdPlace.ProdPlace_Id, OperatorStation.OperatorStation_Id,DTType_ProdPlace.SortOrderNo " +
                        " from dbo.DowntimeType with(nolock)" +
                        " inner join DTType_ProdPlace with(nolock)  on DTType_ProdPlace.DTType_Id=DowntimeType.DTType_Id" +
                        " inner join dbo.ProdPlace on ProdPlace.ProdPlace_Id=DTType_ProdPlace.ProdPlace_Id" +
                        " inner join dbo.OperatorStation on OperatorStation.OperatorStation_Id=ProdPlace.OperatorStation_Id" +
                        (string.IsNullOrEmpty(LoggedinOS) ? "" : " where OperatorStation.operatorstation_id in(" + osList + ")") +
                        " union " +
                        "select DowntimeType.DTType_Id, DTTypeName, ShortName, ERPCode, DTTypeGroup_Id, Parent, TerminalPoint, MustHaveNote, fltIndex, DTTypeLevel, IgnoreTeamChange " +
                        ",ProdPlace_Id=0,OperatorStation_Id=0, SortOrderNo=''" +
                        " from dbo.DowntimeType with(nolock)";

            // The `order by` applies to the combined union result, not to each branch.
            str += " order by DTTypeName, ShortName";
            return DbClient.GetDataTable(str.AsSqlText());
        }

        public static DataTable GetProductPlacesByDtType(int dtTypeId)
        {
            // `dtTypeId` is an int, so the text joined into the query is always a plain number.
            string str = " SELECT ProdPlace_Id FROM [dbo].[DTType_ProdPlace] WHERE DTType_id = " + dtTypeId.ToString();
            return DbClient.GetDataTable(str.AsSqlText());
        }

        /// <summary>
        /// Sends the position, type id and production place list together in a single procedure
        /// call.
        /// </summary>
        public static void ConnectDttypeToPP(int dtId, string strPpList, int position)
        {
            var parameters = new List<SqlParameter>() {
                new SqlParameter("@newPosition", position),
                new SqlParameter("@dtType", dtId),
                new SqlParameter("@prodPlacesSelection", strPpList)
            };
            DbClient.ExecuteNonQuery("dbo.spAX_Std_DTType_AttachProductPlaces", parameters);
        }

        /// <summary>
        /// The add and remove lists are sent only when non-empty. Position and type id are always
        /// sent.
        /// </summary>
        public static void UpdatedConnectionDttypeToPP(int dtId, string addPPList, int position, string removePPList)
        {
            var parameters = new List<SqlParameter>() {
                new SqlParameter("@newPosition", position),
                new SqlParameter("@dtType", dtId)
            };
            if (!string.IsNullOrEmpty(addPPList))
                parameters.Add(new SqlParameter("@addPPList", addPPList));
            if (!string.IsNullOrEmpty(removePPList))
                parameters.Add(new SqlParameter("@removePPList", removePPList));
            DbClient.ExecuteNonQuery("dbo.spAX_Std_DTType_UpdatePPConnection", parameters);
        }

        /// <summary>
        /// Filters by production place and parent id, then localizes with the default id and name
        /// columns and no sort.
        /// </summary>
        public static DataTable GetDtTypesByPp(int ppId, int parent, string language)
        {
            List<SqlParameter> parameters = new List<SqlParameter>() {
                new SqlParameter("@ppId", ppId),
                new SqlParameter("@parentId", parent)
            };
            var dt = DbClient.GetDataTable("dbo.spAx_Std_DtTypes_Get", parameters);
            return LocalizeDTTypes(dt, language);
        }

        /// <summary>
        /// The filter text is passed to the procedure as given; the result is localized without a
        /// sort.
        /// </summary>
        public static DataTable GetDtTypesByFilter(int ppId, string filter, string language)
        {
            List<SqlParameter> parameters = new List<SqlParameter>() {
                new SqlParameter("@ProdPlace_id", ppId),
                new SqlParameter("@filter", filter)
            };
            var dt = DbClient.GetDataTable("dbo.spAx_Std_GetDTTypesByFilter", parameters);
            return LocalizeDTTypes(dt, language);
        }

        /// <summary>
        /// Unlike the other lookups by production place, this result is returned without
        /// localization.
        /// </summary>
        public static DataTable GetDtTypeByBarcode(int ppId, string barcode)
        {
            List<SqlParameter> parameters = new List<SqlParameter>() {
                new SqlParameter("@ProdPlace_id", ppId),
                new SqlParameter("@barcode", barcode)
            };
            return DbClient.GetDataTable("dbo.spAx_Std_GetDTTypeByBarcode", parameters);
        }

        #endregion "Public methods"
    }
}
