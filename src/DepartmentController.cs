/*
 * Exposes department data access as static methods that each build a list of SqlParameter objects
 * and pass a stored procedure name to DbClient, returning a raw DataTable, a single DataRow, a
 * scalar or mapped entities. No state is kept between calls, so the methods can be called in any
 * order. GetAllBySiteIdsAndUserId maps rows through Row2EntityWithPermission into pairs of a
 * permission flag and a DepartmentEntity. GetConnectedReportsAndTemplates combines two lookups
 * into name lists. Insert and Update turn the caller's sentinel values into DBNull.
 */
using PDT.BL.Common.DB.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace SYNORA
{
     public class DepartmentController : BaseController
     {
          /// <summary>
          /// Turns one row from the site and user query into a tuple whose first item is true only
          /// when UserHasPermissions equals 1. The int casts throw if a column is missing, holds
          /// DBNull or is not boxed as int.
          /// </summary>
          private static (bool, DepartmentEntity) Row2EntityWithPermission(DataRow row)
               => ((int)row["UserHasPermissions"] == 1, new DepartmentEntity
               {
                    Id = (int)row["Department_Id"],
                    Name = row["Name"].ToString(),
                    SortOrder = (int)row["SortOrderNo"]
               });

          /// <summary>
          /// Callers must pass an existing Id, because when the procedure returns no rows, Rows[0]
          /// throws instead of returning null.
          /// </summary>
          public static DataRow GetById(int ID)
          {
               List<SqlParameter> param = new List<SqlParameter> {
                    new SqlParameter("Id", ID)
                 };

               DataTable dt = DbClient.GetDataTable("dbo.GetDepartmentByID", param);
               return dt.Rows[0];
          }

          /// <summary>
          /// As with GetById, Rows[0] throws when no department matches the production place, so
          /// this never returns null.
          /// </summary>
          public static DataRow GetByProdPlaceId(int pp_id)
          {
               List<SqlParameter> param = new List<SqlParameter> {
                    new SqlParameter("pp_id", pp_id)
                 };

               DataTable dt = DbClient.GetDataTable("dbo.spAx_Std_GetDepartmentByProdPlaceId", param);
               return dt.Rows[0];
          }

          /// <summary>
          /// Reads the first cell of the first row and strips trailing spaces before trailing
          /// commas. For example, "A, B, " becomes "A, B," and then "A, B". Swapping the two trims
          /// would leave "A, B, " untouched.
          /// </summary>
          public static string GetNamesByIdList(string IDs)
          {
               List<SqlParameter> param = new List<SqlParameter> {
                    new SqlParameter("Departments", IDs)
                 };

               return DbClient.GetDataTable("dbo.spAX_Std_Department_GetNamesByIdList", param).Rows[0][0].ToString().TrimEnd(' ').TrimEnd(',');
          }

          /// <summary>
          /// A ContactUser_Id of zero or less is stored as NULL, and so is a negative Color, which
          /// makes 0 a valid color. The result is the procedure's scalar, read through
          /// GetValueOrDefault&lt;int&gt;.
          /// </summary>
          public static int Insert(string Name, int Site_Id, int ContactUser_Id, int Color, int CreatorUser_Id)
          {
               List<SqlParameter> param = new List<SqlParameter>();
               param.Add(new SqlParameter("@Name", Name));
               param.Add(new SqlParameter("@Site_Id", Site_Id));
               param.Add(new SqlParameter("@ContactUser_Id", ContactUser_Id > 0 ? ContactUser_Id : (object)DBNull.Value));
               param.Add(new SqlParameter("@Color", Color >= 0 ? Color : (object)DBNull.Value));
               param.Add(new SqlParameter("@CreatorUser_Id", CreatorUser_Id));

               return DbClient.GetValueOrDefault<int>("dbo.spDepartmentInsert", param, CommandType.StoredProcedure);
          }

          /// <summary>
          /// Uses the same NULL rules as Insert. The method reports success only when the
          /// procedure's scalar is greater than zero, so 0 or a negative value means false.
          /// </summary>
          public static bool Update(int ID, string Name, int Site_Id, int ContactUser_Id, int Color)
          {

               List<SqlParameter> param = new List<SqlParameter>();
               param.Add(new SqlParameter("@Department_Id", ID));
               param.Add(new SqlParameter("@Name", Name));
               param.Add(new SqlParameter("@Site_Id", Site_Id));
               param.Add(new SqlParameter("@ContactUser_Id", ContactUser_Id > 0 ? ContactUser_Id : (object)DBNull.Value));
               param.Add(new SqlParameter("@Color", Color >= 0 ? Color : (object)DBNull.Value));

               return DbClient.GetValue<int>("dbo.spDepartmentUpdate", param, CommandType.StoredProcedure) > 0;
          }

          /// <summary>
          /// The true argument makes WriteXml include the table schema inline, so the procedure
          /// receives both the column definitions and the rows in one xml parameter.
          /// </summary>
          public static void UpdateSortOrder(DataTable data)
          {
               string xml = null;
               using (var sw = new StringWriter())
               {
                    data.WriteXml(sw, true);
                    xml = sw.ToString();
               }

               // The parameter size is set from the string length of the serialized XML.
               var sqlDataParams = new List<SqlParameter>() {
                    new SqlParameter("xml", SqlDbType.Xml, xml.Length) {Value=xml }
               };

               DbClient.ExecuteNonQuery("dbo.spAx_Std_DepartmentsAndMachines_UpdateSortOrder", sqlDataParams);
          }

          /// <summary>
          /// Always returns true once ExecuteNonQuery returns. Any failure surfaces only as an
          /// exception from DbClient.
          /// </summary>
          public static bool Delete(int ID)
          {
               List<SqlParameter> param = new List<SqlParameter> {
                    new SqlParameter("@Department_Id", ID)
                 };

               DbClient.ExecuteNonQuery("dbo.spDepartmentDelete", param);
               return true;
          }

          /// <summary>
          /// Calls the same procedure as GetAllById but with no parameters.
          /// </summary>
          public static DataTable GetAll() => DbClient.GetDataTable("dbo.spGetDepartments");

          public static DataTable GetAllById(string depsStr = "")
          {
               var param = new List<SqlParameter>();

               if (!string.IsNullOrEmpty(depsStr))
                    param.Add(new SqlParameter("@DepsStr", depsStr));

               return DbClient.GetDataTable("dbo.spGetDepartments", param);
          }

          public static List<(bool, DepartmentEntity)> GetAllBySiteIdsAndUserId(int userId, string sitesStr = "0")
          {
               var param = new List<SqlParameter>{
                    new SqlParameter("userId", userId)
               };

               if (!string.IsNullOrEmpty(sitesStr) && sitesStr != "0")
                    param.Add(new SqlParameter("@SitesStr", sitesStr));
               var dt = DbClient.GetDataTable("dbo.spAX_Std_GetDepartmentsBySiteIdAndUserId", param);

               // A null or empty result yields an empty list rather than null. Select() with no
               // filter returns every row in table order, and each row is mapped to a tuple.
               return dt == null || dt.Rows.Count == 0
                    ? new List<(bool, DepartmentEntity)>()
                    : dt.Select().Select(Row2EntityWithPermission).ToList();
          }

          public static DataTable GetDepartmentsBySiteId(int id)
          {
               List<SqlParameter> param = new List<SqlParameter> {
                    new SqlParameter { ParameterName = "@Id", Value = id }
                 };
               return DbClient.GetDataTable("dbo.spAX_Std_GetDepartmentsBySiteId", param);
          }

          public static DataTable GetDepartmentsForDTOType(int DTType_Id)
          {
               List<SqlParameter> param = new List<SqlParameter> {
                    new SqlParameter { ParameterName = "@DTType_Id", Value = DTType_Id }
                 };
               return DbClient.GetDataTable("dbo.spGetDepartmentsForDTOType", param);
          }
          public static DataTable GetDepartmentsForScrapType(int ScrapType_Id)
          {
               List<SqlParameter> param = new List<SqlParameter> {
                    new SqlParameter { ParameterName = "@ScrapType_Id", Value = ScrapType_Id }
                 };

               return DbClient.GetDataTable("dbo.spAX_Std_Department_GetForScrapType", param);
          }

          /// <summary>
          /// Passes only the user id. The row set returned depends entirely on the procedure.
          /// </summary>
          public static DataTable GetByUserIdWithEmpty(int userId)
          {
               var param = new List<SqlParameter> { new SqlParameter("userId", userId) };
               return DbClient.GetDataTable("dbo.spAX_Std_Department_GetByUser_WithEmpty", param);
          }

          /// <summary>
          /// Both strings go to the procedure unchanged, with no check for null or empty values.
          /// </summary>
          public static DataTable GetByUserIdTimezone(string timezoneId, string activeDepts)
          {
               var param = new List<SqlParameter>();
               param.Add(new SqlParameter("timezoneId", timezoneId));
               param.Add(new SqlParameter("depIds", activeDepts));
               return DbClient.GetDataTable("dbo.spAX_Std_Department_GetByUserTimezone_WithEmpty", param);
          }

          public static DataTable GetByUserId(int userId)
          {
               var param = new List<SqlParameter> { new SqlParameter("userId", userId) };
               return DbClient.GetDataTable("dbo.spAX_Std_Department_GetByUser", param);
          }

          /// <summary>
          /// A null id list is replaced with an empty string so the parameter carries a value. A
          /// SqlParameter whose Value is null is not sent as a value at all.
          /// </summary>
          public static DataTable GetForList(string IDs)
          {
               IDs = IDs ?? string.Empty;
               var param = new List<SqlParameter> { new SqlParameter("ids", IDs) };
               return DbClient.GetDataTable("dbo.spAX_Std_Department_GetForList", param);
          }

          /// <summary>
          /// The procedure's single scalar is read as a bool through DbClient.GetValue.
          /// </summary>
          public static bool IsDttypesConnectedToDepartment(int pp_id, int dep_id)
          {
               var param = new List<SqlParameter>
               {
                    new SqlParameter("@pp", pp_id),
                    new SqlParameter("@dep_id", dep_id)
               };

               return DbClient.GetValue<bool>("[dbo].[spAX_Std_IsDttypesConnectedToDepartment]", param, CommandType.StoredProcedure);
          }

          public static bool IsScrapTypesDttypesConnectedToDepartment(int os_id, int dep_id)
          {
               var param = new List<SqlParameter>
               {
                    new SqlParameter("@os", os_id),
                    new SqlParameter("@dep_id", dep_id)
               };

               return DbClient.GetValue<bool>("[dbo].[spAX_Std_IsScrapTypesDttypesConnectedToDepartment]", param, CommandType.StoredProcedure);
          }

          /// <summary>
          /// Returns the procedure's scalar count for the given department id.
          /// </summary>
          public static int GetNumberOfUniqueArticles(int dep_id)
          {
               var param = new List<SqlParameter>
               {
                    new SqlParameter("@Department_Id", dep_id)
               };

               return DbClient.GetValue<int>("[dbo].[spAx_Std_Articles_GetNumberOfConnectedToOneDepartmentOnly]", param, CommandType.StoredProcedure);
          }

          public static DataTable GetReportsConnectedToDepartment(int dep_id)
          {
               var param = new List<SqlParameter> {
                    new SqlParameter("@department_Id",dep_id)
               };
               return DbClient.GetDataTable("dbo.spAX_Std_GetReportsConnectedToOneDepartment", param);
          }

          public static DataTable GetReportTemplatesConnectedToDepartment(int dep_id)
          {
               var param = new List<SqlParameter> {
                    new SqlParameter("@department_Id",dep_id)
               };
               return DbClient.GetDataTable("dbo.spAX_Std_GetTemplatesConnectedToOneDepartment", param);
          }

          /// <summary>
          /// Runs the two lookups one after the other. Item1 holds report names from the
          /// CustomReportName column and Item2 holds template names from the Name column. A row
          /// with DBNull in these columns becomes an empty string through ToString.
          /// </summary>
          public static Tuple<List<string>, List<string>> GetConnectedReportsAndTemplates(int dep_id)
          {
               var reports = GetReportsConnectedToDepartment(dep_id).Select().Select(r => r["CustomReportName"].ToString()).ToList();
               var templates = GetReportTemplatesConnectedToDepartment(dep_id).Select().Select(r => r["Name"].ToString()).ToList();
               return new Tuple<List<string>, List<string>>(reports, templates);
          }

          /// <summary>
          /// Plain data holder, filled only by Row2EntityWithPermission in this class from
          /// Department_Id, Name and SortOrderNo.
          /// </summary>
          public class DepartmentEntity
          {
               public int Id { get; set; }
               public string Name { get; set; }
               public int SortOrder { get; set; }
          }
     }
}
