/*
 * Reads and adjusts article data through stored procedures, using the shared DbClient inherited
 * from BaseController. GetAll sends the filters the caller asked for, then hands the result to
 * PopulateColumns, which edits the rows in place: it fills the root folder into "Doc_" columns and
 * supplies defaults for empty scrap columns. The remaining methods fetch one document row, move
 * articles from one department to another, and list active products. The move and the product list
 * log any exception and return false or an empty list, while the other reads let exceptions reach
 * the caller.
 */
using PDT.BL.Common.DB;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Globalization;
using pdtTek;
using PDT.BL.Common.Classes;
using Microsoft.VisualBasic;
using SYNORA.Common;

namespace SYNORA
{
    public class ArticleController : BaseController
    {
        public static readonly TimeSpan DEFAULT_GOALCYCLETIME = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan DEFAULT_CHANGEOVERTIME = TimeSpan.FromMinutes(0);
        //DB COLUMNS
        public const string CAID = "Article_Id";
        public const string CANO = "Article_No";
        public const string CADES = "ArticleDes";
        public const string CNOTES = "Notes";
        public const string COPUAS = "OperationsPerUnitAtStart";
        public const string COPUAE = "OperationsPerUnitAtEnd";
        public const string CUPPF = "UnitPerPulseFactor";
        public const string CNA = "notActive";
        public const string COC = "OrderCount";
        public const string CECTFES = "EstCycleTimeFromExternalSystem";
        public const string CMID = "MonitorId";
        public const string CMS = "MonitorStatus";
        public const string CIS = "InStock";
        public const string CRIGG = "RiggTime";
        public const string CAPPS = "AmountPerPulsStart";
        public const string CCS1 = "CS1";
        public const string CCS2 = "CS2";
        public const string CCS3 = "CS3";
        public const string CCS4 = "CS4";
        public const string CCS5 = "CS5";
        public const string CCS6 = "CS6";
        public const string CCS7 = "CS7";
        public const string CCS8 = "CS8";
        public const string CDID = "Department_Id";
        public const string CDNAME = "Name";
        public const string CDC = "DeptCount";
        public const string CNOP = "NumberOfPersons";
        public const string CAT = "ArticleType";
        public const string CMCPU = "MaterialCostPerUnit";
        public const string CES = "EstimatedSpeed";
        public const string CEST = "EditStatus";
        public const string CASF = "AmountPerScrapFactor";
        public const string CASU = "AmountPerScrapUnit";
        public const string CECT = "EstimatedCycleTime";

        /// <summary>
        /// Fallback values; DEFAULT_SCRAPPED_AMOUNT_PER_PULSE is what a null CASF cell becomes in
        /// PopulateColumns.
        /// </summary>
        public const double DEFAULT_DISTRIBUTION_FACTOR = 1.0;
        public const double DEFAULT_AMOUNT_PER_PULSE_END = 1.0;
        public const double DEFAULT_AMOUNT_PER_PULSE_START = 1.0;
        public const double DEFAULT_SCRAPPED_AMOUNT_PER_PULSE = 1.0;
        public const double DEFAULT_MATERIAL_COST_PER_UNIT = 0.0;
        public const double DEFAULT_NUMBER_OF_PERSONS = 0.0;
        public const int NUMBER_OF_ARTICLE_CS_FIELDS = 10;


        /// <summary>
        /// Always sends TimeCoeff, ActiveOnly and FromActiveOrdersOnly; the department and
        /// operator-station filters are sent only when given, so the defaults ("" and 0) leave
        /// those parameters out of the call. rootFolder is not sent to the database and is used
        /// only afterwards, by PopulateColumns.
        /// </summary>
        public static DataTable GetAll(string departmentId = "", double timeCoeff = 1, int operatorStationId = 0, bool activeOnly = true, string rootFolder = "", bool fromActiveOrdersOnly = false)
        {
                
            var parameters = new List<SqlParameter>
            { 
                new SqlParameter("TimeCoeff", timeCoeff),
                new SqlParameter("ActiveOnly", activeOnly),
                new SqlParameter("FromActiveOrdersOnly", fromActiveOrdersOnly)
            };

            if (!string.IsNullOrEmpty(departmentId))
            {
                parameters.Add(new SqlParameter("DepartmentId", departmentId));
            }

            // Zero and negative ids both count as "no station filter".
            if (operatorStationId > 0)
            {
                parameters.Add(new SqlParameter("OsId", operatorStationId));
            }

            DataTable articles = DbClient.GetDataTable("dbo.Articles_GetAll", parameters);

            return PopulateColumns(articles, rootFolder);

        }

        public static DataTable PopulateColumns(DataTable articles, string rootFolder)
        {
            // Rows are changed in place and the same table is returned, so the caller's DataTable
            // instance is the one modified.
            foreach (DataRow r in articles.Rows)
            {
                foreach (DataColumn c in articles.Columns)
                {
                    // Any column whose name contains "Doc_" is treated as a format string, and
                    // null cells are skipped.
                    if (c.ColumnName.Contains("Doc_") && !r.IsNull(c.ColumnName))
                    {
                        // The stored text is the format and rootFolder is argument {0}: with
                        // "{0}\manual.pdf" and "C:\Docs", the cell becomes "C:\Docs\manual.pdf".
                        // Literal braces in a stored value are read as format items.
                        r[c.ColumnName] = string.Format(CultureInfo.InvariantCulture, r[c.ColumnName].ToString(), rootFolder);
}

                    // A null scrap factor becomes 1.0, so the column always holds a number after
                    // this pass.
                    if (c.ColumnName == CASF && Information.IsDBNull(r[c.ColumnName]))
                        r[c.ColumnName] = DEFAULT_SCRAPPED_AMOUNT_PER_PULSE;
                    if (c.ColumnName == CASU && Information.IsDBNull(r[c.ColumnName]))
                    {
                        // The setting is read once for every null unit cell; an empty or missing
                        // value falls back to the localized "cQuantity" text.
                        var scrapUnit = SettingsManager.GetSettingsManager()[SettingSubject.ScrapUnit].StringValue; 
                        r[c.ColumnName] = string.IsNullOrEmpty(scrapUnit) ? TekText.GetString("cQuantity") : scrapUnit;
                    }
                }
            }
            
            return articles;
        }

        /// <summary>
        /// Returns the first row of the result; when no document matches, the Rows indexer throws
        /// instead of returning null.
        /// </summary>
        public static DataRow GetDocumentById(int ID) 
        {
            var parameters = new List<SqlParameter> 
            { new SqlParameter("Id", ID) };
            DataTable dt = DbClient.GetDataTable("dbo.spAX_Std_Document_GetById", parameters);
            return dt.Rows[0];
        }

        /// <summary>
        /// Returns true once the procedure has run. Any exception is logged and reported as false
        /// instead of being thrown.
        /// </summary>
        public static bool ReconnectUniqueToNewDepartment(int oldDep_id, int newDep_id)
        {
            try
            {
                var parameters = new List<SqlParameter>();
                parameters.Add(new SqlParameter("@OldDepartment_Id", oldDep_id));
                parameters.Add(new SqlParameter("@NewDepartment_Id", newDep_id));
                DbClient.ExecuteNonQuery("dbo.spAx_Std_Articles_ReconnectToNewDepartment", parameters);
                return true;
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return false;
            }
        }

        /// <summary>
        /// Each id list is sent as a comma-separated string, for example [3, 7] becomes "3,7". A
        /// null list becomes an empty string, so all three parameters are always present.
        /// </summary>
        public static List<NamedObjectCollection> GetActiveArticles(List<int> osIds = null, List<int> ppIds = null, List<int> depIds = null)
        {
            try
            {
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("@os_ids", String.Join(",", osIds ?? new List<int>())),
                    new SqlParameter("@pp_ids", String.Join(",",ppIds ?? new List<int>())), 
                    new SqlParameter("@dep_ids", String.Join(",",depIds ?? new List<int>())) 
                };

                var products = DbClient.GetDataTable("dbo.spAX_Std_GetActiveProducts", parameters);

                // Each row is cast to NamedObjectCollection. No rows, or any exception, gives an
                // empty list, never null.
                return (products.Rows.Count > 0) ? products.Select().Select(p => (NamedObjectCollection)p).ToList() : new List<NamedObjectCollection>();
            }
            catch (Exception e)
            {
                Log.Exception(e);
                return new List<NamedObjectCollection>();
            }
        }
    }
}
