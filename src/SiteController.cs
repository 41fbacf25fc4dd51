/*
 * Reads and writes sites through stored procedures, turning each result row into a SiteEntity and
 * each SiteEntity back into SQL parameters. The column-name constants are shared by both
 * directions, so a row column and its matching parameter always carry the same name. Add and
 * Update build their parameters with GetFilledCommonParams, and Update appends the Id. Read
 * methods go through Row2Entity, or through Row2EntityWithPermission when the row also carries a
 * per-user permission flag. The tree-list methods return the procedures' DataTables unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using Microsoft.VisualBasic;
using BRATAFEN.BL.Common.Extensions;
using SYNORA.Common;

namespace SYNORA
{
    public class SiteController : BaseController
    {
        public class SiteEntity
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Location { get; set; }
            public Color Color { get; set; }
            public string DefaultLanguage { get; set; }
            public TimeZoneInfo TimeZone { get; set; }
            public int SortOrderNo { get; set; }
            public string Country { get; set; }
            public string Address { get; set; }
        }
        private const string cId = "Id";
        private const string cName = "Name";
        private const string cLocation = "Location";
        private const string cColor = "Color";
        private const string cDefaultLanguage = "DefaultLanguage";
        private const string cTimeZoneId = "TimeZoneId";
        private const string cSortOrderNo = "SortOrderNo";
        private const string cCountry = "Country";
        private const string cAddress = "Address";


        /// <summary>
        /// Color is stored as an OLE colour integer and converted with ColorTranslator.FromOle.
        /// FindSystemTimeZoneById throws if the stored id is unknown on this machine. Only Address
        /// maps DBNull to an empty string; a DBNull in Id, Color or SortOrderNo makes its int cast
        /// throw.
        /// </summary>
        private static SiteEntity Row2Entity(DataRow row) => new SiteEntity
        {
            Id = (int)row[cId],
            Name = row[cName].ToString(),
            Location = row[cLocation].ToString(),
            Color = ColorTranslator.FromOle((int)row[cColor]),
            DefaultLanguage = row[cDefaultLanguage].ToString(),
            TimeZone = TimeZoneInfo.FindSystemTimeZoneById(row[cTimeZoneId].ToString()),
            SortOrderNo = (int)row[cSortOrderNo],
            Country = row[cCountry].ToString(),
            Address = (Information.IsDBNull(row[cAddress]) ? "" : row[cAddress]).ToString()
        };

        /// <summary>
        /// Builds the same entity as Row2Entity and pairs it with a flag that is true only when
        /// UserHasPermissions equals 1, so 0 or any other value gives false.
        /// </summary>
        private static (bool hasPermission, SiteEntity site) Row2EntityWithPermission(DataRow row) => (hasPermission: ((int)row["UserHasPermissions"]) == 1, new SiteEntity
        {
            Id = (int)row[cId],
            Name = row[cName].ToString(),
            Location = row[cLocation].ToString(),
            Color = ColorTranslator.FromOle((int)row[cColor]),
            DefaultLanguage = row[cDefaultLanguage].ToString(),
            TimeZone = TimeZoneInfo.FindSystemTimeZoneById(row[cTimeZoneId].ToString()),
            SortOrderNo = (int)row[cSortOrderNo],
            Country = row[cCountry].ToString(),
            Address = (Information.IsDBNull(row[cAddress]) ? "" : row[cAddress]).ToString()
        });




        /// <summary>
        /// Expects the procedure to return at least one row; an empty result makes Rows[0] throw
        /// instead of returning null.
        /// </summary>
        public static SiteEntity GetById(int ID)
        {
            List<SqlParameter> param = new List<SqlParameter> { new SqlParameter(cId, ID) };
            var dt = DbClient.GetDataTable("dbo.spAX_Std_SiteGetByID", param);
            return Row2Entity(dt.Rows[0]);
        }
        
        /// <summary>
        /// Id and SortOrderNo are not included, so Add never sends an Id and Update appends it
        /// separately. A null TimeZone throws when its Id is read.
        /// </summary>
        static List<SqlParameter> GetFilledCommonParams(SiteEntity site) => new List<SqlParameter>
            {
                new SqlParameter(cName, site.Name),
                new SqlParameter(cLocation, site.Location),
                new SqlParameter(cColor, ColorTranslator.ToOle(site.Color)),
                new SqlParameter(cDefaultLanguage, site.DefaultLanguage),
                new SqlParameter(cTimeZoneId, site.TimeZone.Id),
                new SqlParameter(cCountry, site.Country),
                new SqlParameter(cAddress, site.Address)
            };


        /// <summary>
        /// The procedure's return value is always written to id, even when it is 0 or negative. The
        /// method returns true only for a positive id.
        /// </summary>
        public static bool Add(SiteEntity site, ref int id)
        {
            id = DbClient.GetValue<int>("dbo.spAX_Std_SiteAdd", GetFilledCommonParams(site));
            return id > 0;
        }

        /// <summary>
        /// Any exception is swallowed and reported as false. A call that does not throw returns
        /// true, whatever the procedure returned.
        /// </summary>
        public static bool Update(SiteEntity site)
        {
            try
            {
                var _params = GetFilledCommonParams(site);
                _params.Add(new SqlParameter(cId, site.Id));

                DbClient.ExecuteScalar("spAX_Std_SiteUpdate", _params);
            }
            catch { return false; }

            return true;
        }
        public static bool Delete(int id)
        {
            var param = new List<SqlParameter>();
            param.Add(new SqlParameter("@Id", id));
            try
            {
                DataTable dt = DbClient.GetDataTable("dbo.spAX_Std_SiteDelete", param);
                // Returns true only when the first cell of the first row is 0. A null table, an
                // empty table or any other value gives false.
                return dt != null && dt.Rows.Count > 0 && ((int)dt.Rows[0][0]) == 0;
            }
            catch { return false; }
        }

        public static bool CheckIfCanBeDeleted(int id)
        {
            var dept = DepartmentController.GetDepartmentsBySiteId(id);
            // A site counts as deletable when no department rows come back, and a null table
            // counts as none.
            return dept == null || dept.Rows.Count == 0;
        }

       

        public static List<SiteEntity> GetAll()
        {
            var dt = DbClient.GetDataTable("dbo.spAX_Std_SiteGetAll");
            // Returns an empty list rather than null when there are no rows.
            if (dt == null || dt.Rows.Count == 0) return new List<SiteEntity>();

            return dt.Select().Select(Row2Entity).ToList();
        }

        public static List<(bool hasPermission, SiteEntity site)> GetAllNotEmpty(int UserId)
        {
            var _params = new List<SqlParameter> { new SqlParameter("@userId", UserId) };

            var dt = DbClient.GetDataTable("dbo.spAX_Std_SiteGetAllNotEmpty", _params);
            if (dt == null || dt.Rows.Count == 0) return new List<(bool hasPermission, SiteEntity site)>();

            // Each tuple keeps the site together with whether the given user has permissions on
            // it.
            return dt.Select().Select(Row2EntityWithPermission).ToList();
        }

        #region Fill TreeList

        /// <summary>
        /// A one-argument call resolves to this overload, not to the optional-parameter one. It
        /// therefore sends WithEmptyOs false and WithPPs true, not the optional defaults of true
        /// and true.
        /// </summary>
        public static DataTable GetSiteDeptOsPp(string DeptList)
        {
            return GetSiteDeptOsPp(DeptList, false, true);
        }

        public static DataTable GetSiteDeptOs(string DeptList)
        {
            return GetSiteDeptOsPp(DeptList, true, false);
        }

        /// <summary>
        /// Same options as GetSiteDeptOs, but also passes the OS list so the procedure can filter
        /// by it.
        /// </summary>
        public static DataTable GetSiteDeptLoggedOs(string depList, string osList)
        {
            return GetSiteDeptOsPp(depList, true, false, osList);
        }

        public static DataTable GetSiteDeptOsPp(string DeptList, bool WithEmptyOs = true, bool WithPPs = true, string osesList = "")
        {
            var _params = new List<SqlParameter> {
                    new  SqlParameter("@DeptList", DeptList),
                    new  SqlParameter("@WithEmptyOs", WithEmptyOs),
                    new  SqlParameter("@WithPPs", WithPPs)
                };
            // @OsList is sent only for a non-empty list; with null or "" the parameter is left out
            // entirely.
            if (!string.IsNullOrEmpty(osesList)) {
                _params.Add(new SqlParameter("@OsList", osesList));
            }
            return DbClient.GetDataTable("dbo.spAX_Std_Site_Dept_OS_PP_GetForTreelist", _params);
        }

        public static DataTable GetSiteDeptOsPpWithUserPermissions(string deptList, int userId, bool onlyWithPermissions, string loggedInOses = "")
        {
            // The name/value tuples are turned into the parameter list by the As and Pass
            // extensions. Unlike GetSiteDeptOsPp, loggedInOses is sent even when it is empty.
            var _params = (
                ("deptList", deptList).As(),
                ("userId", userId).As(),
                ("onlyWithPermissions", onlyWithPermissions).As(),
                ("loggedInOses", loggedInOses).As()
            ).Pass();

            return DbClient.GetDataTable("dbo.spAX_Std_Site_Dept_OS_PP_WithUserPermissions", _params);
        }

        public static List<NamedObjectCollection> GetSiteStructure()
        {
            var dt = DbClient.GetDataTable("dbo.spAX_Std_GetSiteStructure");
            // Each row is converted through NamedObjectCollection's conversion from DataRow.
            return dt.Rows.Count <= 0 ? new List<NamedObjectCollection>() : dt.Select().Select(r => (NamedObjectCollection)r).ToList();
        }

        #endregion
    }
}
