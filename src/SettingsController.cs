/*
 * Static gateway between the settings classes and the database: each method runs one stored
 * procedure or query through DbClient and returns its table, a single value, or nothing. Presets,
 * the setting tree, the values of one preset and the valid values are read here; SettingsManager
 * assembles them into settings.
 */
using System.Data;
using System.Data.SqlClient;
using PDT.BL.Common.Classes;
using PDT.BL.Common.Extensions;

namespace SYNORA
{
    /// <summary>
    /// Работа с БД
    /// </summary>
    public class SettingsController : BaseController
    {
        /// <summary>
        /// The setting subject id of the SMTP password, read by SMTPPassword_Get.
        /// </summary>
        private const string RSPassword = "1039";

        /// <summary>
        /// Получить таблицу пользовательских наборов настроек
        /// </summary>
        public static DataTable SettingPreset_Get()
        {
            return DbClient.GetDataTable("[dbo].[spAX_Std_SettingPreset_Get]");
        }

        public static void SettingPreset_Add(int User_Id)
        {
            // Creates a preset stamped with the local time of the call and the given user id.
            DbClient.ExecuteNonQuery(
                "[dbo].[spAX_Std_SettingPreset_Add]",
                (("Created", System.DateTime.Now).As(), ("User_Id", User_Id).As()).Pass());
        }

        public static void SettingValue_Save(int SettingPreset_ID, int SettingSubject_ID, string SettingValue)
        {
            DbClient.ExecuteNonQuery(
                "[dbo].[spAX_Std_SettingValue_Save]",
                (("SettingPreset_ID", SettingPreset_ID).As(),
                ("SettingSubject_ID", SettingSubject_ID).As(),
                ("SettingValue", SettingValue).As()).Pass());
        }

        public static DataTable SettingTree_Get()
        {
            return DbClient.GetDataTable("[dbo].[spAX_Std_SettingTree_Get]");
        }

        public static DataTable SettingValue_Get(int SettingPreset_ID)
        {
            // Returns the value rows of the given preset; SettingsManager turns each row into a
            // Setting.
            return DbClient.GetDataTable("[dbo].[spAX_Std_SettingValue_Get]", ("@SettingPreset_ID", SettingPreset_ID).Pass());
        }

        public static string SMTPPassword_Get()
        {
            // Takes the value from the highest-numbered preset that holds that subject, which
            // matches how Presets picks the current preset by highest id.
            return DbClient.GetValueOrDefault<string>($"select top 1 SettingValue from SettingValue where SettingSubject_Id = '{RSPassword}' order by SettingPreset_Id desc".AsSqlText());
        }

        public static DataTable SettingValidValue_Get()
        {
            return DbClient.GetDataTable("[dbo].[spAX_Std_SettingValidValue_Get]");
        }

        public static string GetCompanyName()
        {
            // Falls back to "Default" when the procedure returns no value.
            return DbClient.GetValueOrDefault<string>("[dbo].[spGetCompanyName]") ?? "Default";
        }

        public static void SaveLogo(byte[] image)
        {
            DbClient.ExecuteNonQuery("[dbo].[spAx_Std_SaveCustomerLogo]", ("@imageData", image).Pass());
        }
    }
}
