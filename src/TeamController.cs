/*
 * Manages teams through stored procedures. Reads return DataTables or DataRows unchanged, apart
 * from a leading placeholder row or a sort by name. Insert and Update build their parameters from
 * a TeamParameters value and stamp Updated with the local time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SYNORA
{
    public class TeamController : BaseController
    {
        public const int MAX_ACCEPTABLE_PAUSE_IN_HOURS_WITHIN_SHIFT = 4;
        /// <summary>
        /// Not every field reaches the database. Insert ignores Team_Id, Flag, Extra and
        /// Department_Id, and Update ignores Flag, Extra and Department_Id.
        /// </summary>
        public struct TeamParameters
        {
            public int      Team_Id;
            public string   TeamName;
            public string   Description;
            public int      UserId;
            public bool     Flag;
            public string   Extra;
            public string   Team_Nr;
            public int      Color;
            public int      Department_Id;
            public int      Active;
        }

        public static DataTable GetAllWithEmptyRow()
        {
            var dt = DbClient.GetDataTable("dbo.spAX_Std_TeamGet");
            // NewRow gives the row the table's columns. Columns other than Team_Id and TeamName
            // keep their defaults, usually DBNull.
            var row = dt.NewRow();
            row["Team_Id"] = 0;
            row["TeamName"] = "";
            // Inserting at index 0 places a blank entry with id 0 ahead of every stored team.
            dt.Rows.InsertAt(row, 0);

            return dt;
        }

        public static DataTable GetOnlyActive(bool Active)
        {
            var _params = new List<SqlParameter> { new SqlParameter("Active", Active) };
            var dt = DbClient.GetDataTable("dbo.spAX_Std_TeamGetActive", _params);
            // The returned table is ordered by TeamName instead of keeping the procedure's row
            // order.
            return DbClient.SortDataInDataTable(dt, "TeamName");
        }

        public static DataRow GetById(int ID)
        {
            var _params = new List<SqlParameter> { new SqlParameter("Id", ID) };
            var dt = DbClient.GetDataTable("dbo.spAX_Std_TeamGetById", _params);
            // Expects at least one row; an empty result makes Rows[0] throw.
            return dt.Rows[0];
        }

        public static int Insert(TeamParameters Params)
        {
            var _params = new List<SqlParameter>();

            _params.Add(new SqlParameter("@TeamName", Params.TeamName));
            _params.Add(new SqlParameter("@Description", Params.Description));
            _params.Add(new SqlParameter("@UserId", Params.UserId.ToString()));
            _params.Add(new SqlParameter("@Color", Params.Color));
            // Flag and Extra are always sent as DBNull, whatever the TeamParameters value holds.
            _params.Add(new SqlParameter("@Flag", DBNull.Value));
            _params.Add(new SqlParameter("@Extra", DBNull.Value));
            _params.Add(new SqlParameter("@Team_Nr", Params.Team_Nr));
            // DateTime.Now is local time, not UTC.
            _params.Add(new SqlParameter("@Updated", DateTime.Now));
            _params.Add(new SqlParameter("@Active", Params.Active));

            return DbClient.GetValueOrDefault<int>("dbo.spAX_Std_Team_Insert", _params);
        }

        public static bool Update(TeamParameters Params)
        {
            var _params = new List<SqlParameter>();
            _params.Add(new SqlParameter("@Team_Id", Params.Team_Id));
            _params.Add(new SqlParameter("@TeamName", Params.TeamName));
            _params.Add(new SqlParameter("@Description", Params.Description));
            _params.Add(new SqlParameter("@UserId", Params.UserId.ToString()));
            _params.Add(new SqlParameter("@Color", Params.Color));
            _params.Add(new SqlParameter("@Team_Nr", Params.Team_Nr));
            _params.Add(new SqlParameter("@Updated", DateTime.Now));
            _params.Add(new SqlParameter("@Active", Params.Active));

            // Returns true only when the procedure's value is greater than 0.
            return DbClient.GetValueOrDefault<int>("dbo.spAX_Std_Team_Update", _params) > 0;
        }

        public static bool Delete(int id)
        {
            try
            {
                var _params = new List<SqlParameter>();
                _params.Add(new SqlParameter("@Team_Id", id));

                // Convert.ToBoolean turns any nonzero result into true and 0 into false. An
                // exception is logged and reported as false.
                return Convert.ToBoolean(DbClient.ExecuteNonQuery("dbo.spAX_Std_Team_Delete", _params));
            }
            catch (Exception ex)
            {
                Log.Exception(ex);
                return false;
            }
        }

        public static DataTable GetTeamNames()
        {
            return DbClient.GetDataTable("[dbo].[spAx_Std_Team_GetByOS]");
        }

        /// <summary>
        /// LoggedOses is passed through as a single string parameter.
        /// </summary>
        public static DataTable GetAllActive(string LoggedOses)
        {
            var _params = new List<SqlParameter>();
            _params.Add(new SqlParameter("@OSes", LoggedOses));
            return DbClient.GetDataTable("[dbo].[spAx_Std_Team_GetActiveByOSes]", _params);
        }
    }
}
