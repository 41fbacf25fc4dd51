/*
 * Saves and loads client UI layout strings under a text key, one stored procedure for each
 * direction. The constants are default layouts as pipe-separated strings. Nothing in this class
 * applies them, so any fallback to a default is the caller's choice. ControlType tags each saved
 * layout with the kind of control it belongs to.
 */
using PDT.BL.Common.DB;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;


namespace SYNORA
{
    public class ClientLayoutController : BaseController
    {
        /// <summary>
        /// Sent as its underlying integer (GridView 0, Splitter 1), so reordering the members
        /// changes the stored values.
        /// </summary>
        public enum ControlType
        {
            GridView,
            Splitter
        }
        /// <summary>
        /// Default layouts are kept as literal strings; GetClientLayout never returns them.
        /// </summary>
        public const string DEFAULT_UNCODED_LAYOUT = "page1|sort1|d3|visible16|f1|t2|t3|t4|f5|t6|f7|f8|t9|t10|t11|t12|f13|f14|f15|f16";
        public const string DEFAULT_CODED_LAYOUT = "page1|sort1|d3|visible16|f1|t2|t3|t4|t5|t6|t7|t8|t9|t10|t11|t12|f13|f14|f15|t16";
        public const string DEFAULT_ACTIVE_ORDER_LAYOUT = "page1|sort1|a1|visible30|f1|t2|t3|t4|t5|t6|t7|t8|t9|t10|t11|t12|f13|f14|f15|f16|f17|f18|f19|f20|f21|f22|f23|f24|f25|f26|f27|f28|f29|f30";
        public const string DEFAULT_PLANNED_ORDER_LAYOUT = "page1|sort1|a1|visible30|f1|t2|t3|t4|t5|f10|t13|f6|f7|f8|f9|t15|t11|t12|t14|f16|f17|f18|f19|f20|f21|f22|f23|f24|f25|f26|f27|f28|f29|f30";
        public const string DEFAULT_COMPLETED_ORDER_LAYOUT = "page1|sort1|a1|visible30|f1|t2|t3|t4|t5|t10|t6|t9|f12|t8|t7|t13|f14|f15|f16|t11|f17|f18|f19|f20|f21|f22|f23|f24|f25|f26|f27|f28|f29|f30";
        public const string DEFAULT_INFOBAR_LAYOUT = "page1|visible30|t0|t1|f2|t4|t3|t5|f6|t13|t7|t15|t17|t11|t10|t16|t18|t19|f20|t14|f21|f22|f23|f24|f25|t12|f26|f27|f28|t9|t8|f29";
        public const string DEFAULT_ORDERBATCH_LAYOUT = "page1|sort1|a0|visible17|t1|t2|t3|t4|t5|t6|f7|f8|f9|f10|f11|t12|t13|t14|t15|f16|f17|width17|40px|120px|125px|125px|100px|100px|40px|40px|40px|100px|100px|90px|50px|50px|50px|50px|50px";
        public const string DEFAULT_ORDERBATCH_LAYOUT_JALDATOR = "page1|sort1|a0|visible17|t1|t2|t3|t4|t5|t6|t7|t8|t9|t10|f11|t12|t13|t14|t15|t16|t17|width17|40px|120px|125px|125px|100px|100px|40px|40px|40px|100px|100px|50px|50px|50px|50px|79px|50px";


        public static string GetClientLayout(string key)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("ClientLayoutKey", key));
            // A missing layout comes back as an empty string rather than null. This lets callers
            // test for emptiness before choosing one of the defaults.
            return DbClient.GetValueOrDefault<string>("[dbo].[spAX_Std_ClientLayoutGet]", parameters, CommandType.StoredProcedure) ?? "";
        }

        /// <summary>
        /// Saves the value as given under the key. The control type defaults to GridView when the
        /// caller leaves it out.
        /// </summary>
        public static void SetClientLayout(string key, string value, ControlType controlType = ControlType.GridView)
        {
            List<SqlParameter> parameters = new List<SqlParameter>();
            parameters.Add(new SqlParameter("ClientLayoutKey", key));
            parameters.Add(new SqlParameter("ClientLayoutValue", value));
            parameters.Add(new SqlParameter("ControlType", controlType));
            DbClient.ExecuteNonQuery("[dbo].[spAX_Std_ClientLayoutSet]", parameters);
        }
    }
}
