/*
 * Static helpers for downtime occasions. Most methods turn their arguments into SqlParameters, run
 * a stored procedure or SQL text through DbClient, and return a count, scalar, table or reader.
 * ExternalSystemAnnouncement sends an occasion to the maintenance system chosen by a setting,
 * through putTask_ProblemAnnouncement, and only afterwards marks the occasion as exported. For the
 * "ApiPro" system, the send result is stored as text with SaveApiProProblemAnnouncementResult, and
 * DtoIsExportedToApiPro later reads it back and checks that text. DtoPauseCeaseStartStop
 * configures the shared MdtCeaseManager instance under a lock, so that concurrent callers cannot
 * mix their values.
 */
namespace SYNORA {
    using ExternalConnections.ApiPro;
    using ExternalConnections.ApiPro.DowntimeOccasion;
    using ExternalConnections.ApiPro.DowntimeOccasion.Entities;
    using Microsoft.VisualBasic;
    using NodaTime;
    using NodaTime.Extensions;
    using PDT.BL.AXS.Managers;
    using PDT.BL.Common;
    using PDT.BL.Common.Classes;
    using PDT.BL.Common.Extensions;
    using SYNORA.Common.Time;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;

    /// <summary>
    /// Holds no instance state. Every member is static and works only through DbClient, the
    /// settings manager and other controllers.
    /// </summary>
    public class DTOController : BaseController
    {
        /// <summary>
        /// Builds the parameters as two groups joined with Concat and materialised with ToList,
        /// then returns the ExecuteNonQuery result. Unlike CodeDTO, the start time here goes
        /// through AsDBNullIfDefault rather than As.
        /// </summary>
        public static int SaveHistoricalDTO(int DTO_ID, long DTType_ID, int ProdPlace_Id, string Notes, string Improvements, DateTime startDate, DateTime? endDate, DateTime? Updated, int User_Id, int CodedBy, DateTime now, bool dtoIsnotConfirmed = false, bool maintSysToBeExported = false) => 
            DbClient.ExecuteNonQuery("[dbo].[spSaveCodedDTOccasion]",
                                                (("@StartTime", startDate).AsDBNullIfDefault(),
                                                ("@EndTime", endDate).AsDBNullIfDefault(),
                                                ("@Notes", Notes).As(),
                                                ("@Improvements", Improvements).As(),
                                                ("@PP_Id", ProdPlace_Id).As()).Pass()
                                                .Concat((("@DTTypeId", DTType_ID).As(),
                                                ("@DTOccasionId", DTO_ID).As(),
                                                ("@Updated", Updated).AsDBNullIfDefault(),
                                                ("@User_Id", User_Id).As(),
                                                ("@Now", now).As(),
                                                ("@CodedBy", CodedBy).As(),
                                                ("@DtoIsNotConfirmed", dtoIsnotConfirmed).As(),
                                                ("@maintSysToBeExported", maintSysToBeExported).As()).Pass())
                                                .ToList());

        /// <summary>
        /// The announcement runs before the export flag is written. If putTask_ProblemAnnouncement
        /// throws (occasion not found, or a failed ApiPro call), the status update below never
        /// happens.
        /// </summary>
        public static void ExternalSystemAnnouncement(int DTO_ID, int User_Id, string language)
        {
            putTask_ProblemAnnouncement(User_Id, DTO_ID, language);
            // Sets the occasion's export status to true once the announcement step returns
            // normally.
            DbClient.ExecuteNonQuery("dbo.spAX_Std_SetDTOExportStatusById",
                     (("@DTOccasion_Id", DTO_ID).As(),
                     ("@Status", true).As()).Pass()
            );
        }

        public static int CodeDTO(int DTO_ID, long DTType_ID, int ProdPlace_Id, string Notes, string Improvements, DateTime startDate, DateTime? endDate, DateTime? Updated, int User_Id, int codedBy, DateTime now, bool dtoIsnotConfirmed = false, bool maintSysToBeExported = false) =>  
            DbClient.ExecuteNonQuery("[dbo].[spCodeDTOccasion]",
                                (("@DTOccasionID", DTO_ID).As(),
                                ("@StartTime", startDate).As(),
                                ("@EndTime", endDate).AsDBNullIfDefault(),
                                ("@Updated", Updated).AsDBNullIfDefault(),
                                ("@DTTypeID", DTType_ID).As(),
                                ("@Notes", Notes).As(),
                                ("@Improvements", Improvements).As(),
                                ("@ProdPlace_Id", ProdPlace_Id).As(),
                                ("@User_Id", User_Id).As(),
                                ("@Now", now).As()).Pass()
                                .Concat((("@CodedBy", codedBy).As(),
                                ("@DtoIsNotConfirmed", dtoIsnotConfirmed).As(),
                                ("@maintSysToBeExported", maintSysToBeExported).As()).Pass())
                                .ToList());

        /// <summary>
        /// Select the downtime type by name
        /// </summary>
        /// <param name="name">Downtime Type's name</param>
        public static int GetIdByName(string name) =>
            DbClient.GetValueOrDefault<int>("dbo.DTType_GetIdByName", ("name", name).Pass(), CommandType.StoredProcedure);

        /// <summary>
        /// Assign a Problem Announcement Task to Maintenance system
        /// </summary>
        /// <param name="employee_id">Employee ID</param>
        /// <param name="DT_ID">DTO ID</param>
        /// <param name="language">Localization language</param>
        private static void putTask_ProblemAnnouncement(int employee_id, int DT_ID, string language)
        {
            // The MAINTENANCE_EXTSYSTEM setting chooses the target. The value is compared to
            // "ApiPro" below when the factory yields no usable instance.
            var externalSystem = SettingsManager.GetSettingsManager()[SettingSubject.MAINTENANCE_EXTSYSTEM].StringValue;
            // GetDTOByID returns null both for a non-positive id and for an id with no row. Either
            // case ends in the exception below.
            var dto = GetDTOByID(DT_ID, language);

            if (dto == null)
            {
                throw new Exception("Downtime occasion not found");
            }
            // A null note becomes an empty string and a null downtime type becomes 0 before the
            // values reach the factory.
            var maintSystem = MaintenanceSystem.MaintenanceSystemFactory.Get(externalSystem, employee_id, dto.Notes ?? string.Empty, DT_ID, dto.DTType_Id ?? default);
            // When the factory supplies a system with an instance, it handles the announcement
            // itself and the ApiPro branch is skipped. Any other setting value with no instance
            // leaves the method with no action.
            if (maintSystem != null && maintSystem.HasInstance == true)
            {
                maintSystem.send_ProblemAnnouncement();
                return;
            }
            else if (externalSystem == "ApiPro")
            {
                // The ApiPro payload needs the operator station of the occasion's production
                // place, and that station's active order, for the external id and order fields.
                var osId = OperatorStationController.GetOSIdByPPId(dto.Prodplace_Id);
                var os = OperatorStationController.GetOS(osId);
                var order = OrderController.GetActiveOrderForOs(osId);
                // Each order and station field is converted with ToString, so a null value becomes
                // an empty string in the payload.
                var method = new SendDowntimeOccasionMethod(SettingsManager.GetSettingsManager()[SettingSubject.APIPRO_LISTENER_URL].StringValue,
                    new DowntimeOccasionDTO
                    {
                        ProductionPlaceId = dto.Prodplace_Id,
                        ProductionPlaceName = dto.ProdplaceName,
                        ExternalId = (os["MaintSysExternalID"] ?? string.Empty).ToString(),
                        DowntimeBegin = dto.BeginTime,
                        DowntimeEnd = dto.EndTime,
                        DowntimeTypeGroupName = dto.DTTypeGroupName,
                        ExternalIdForDowntimeType = dto.ERPCode,
                        DowntimeTypeName = dto.DTTypeName,
                        Remarks = dto.Notes,
                        ImprovementSuggestion = dto.Improvements,
                        UserName = UserController.GetUserName(employee_id),
                        ManufacturingOrder = (order["Order_No"] ?? string.Empty).ToString(),
                        ManufacturingOrderOperationNo = (order["Operation"] ?? string.Empty).ToString(),
                        ArticleNumber = (order["Article_No"] ?? string.Empty).ToString(),
                        DowntimeOcassion_Id = dto.Id,
                        DowntimeTimeInSeconds = (int)dto.DowntimeTimeSeconds,
                        IsEquipmentDT = dto.IsEquipmentDT
                    });
                method.Send();

                // The result is saved before success is checked. A success stores the returned
                // work order id, and a failure stores "Fail: " plus the message.
                // DtoIsExportedToApiPro depends on that prefix.
                SaveApiProProblemAnnouncementResult(DT_ID, method.Response.Success ? method.Response.WorkOrder_Id : $"Fail: {method.Response.Message}");

                // On failure, the request and the response are logged, then an exception is
                // thrown. That exception also stops ExternalSystemAnnouncement from setting the
                // export status.
                if (!method.Response.Success)
                {
                    Log.Error($"Problem announcement to {externalSystem} failed");
                    Log.Error($"Request: {method.Data.ToString()}");
                    Log.Error($"Response: {method.Response.ToString()}");
                    // An empty or null response message is replaced by "Incorrect data", so the
                    // exception always carries some text.
                    throw new ApiProConnectionException(string.IsNullOrEmpty(method.Response.Message) ? "Incorrect data" : method.Response.Message);
                }
            }
        }

        /// <summary>
        /// Returns the procedure's boolean result, or false through GetValueOrDefault.
        /// </summary>
        private static bool SaveApiProProblemAnnouncementResult(int dto_Id, string result) =>
            DbClient.GetValueOrDefault<bool>("dbo.sp_Ax_Std_SaveApiProProblemAnnouncementResult",
                                      (("@DTOccasion_id", dto_Id).As(),
                                      ("@Result", result).As()).Pass(),
                                      CommandType.StoredProcedure);

        /// <summary>
        /// Loads the whole result into a DataTable, then hands back a forward-only reader over that
        /// in-memory table.
        /// </summary>
        public static DataTableReader GetDtoForTimeGraph(DateTime startDate, DateTime endDate, string loggedinOs, int filterCount) =>
            DbClient.GetDataTable("dbo.spAX_Std_DowntimeOccasion_GetForTimeGraph",
                (("@FromTime", startDate).As(),
                ("@ToTime", endDate).As(),
                ("@LoggedinOS", loggedinOs).As(),
                ("@FilterCount", filterCount).As()).Pass())
                .CreateDataReader();

        /// <summary>
        /// FromDate is sent one second later, so 10:00:00 goes as 10:00:01. A null ToDate goes as
        /// DBNull. The method returns true as soon as the procedure returns any row.
        /// </summary>
        public static bool CheckDTOOverlapping(int ProdPlace_Id, DateTime FromDate, DateTime? ToDate, int DTOccasion_id, DateTime now) =>
            DbClient.GetDataTable("dbo.sp_Ax_Std_GetOverlappedDTOs",
                                 (("ProdPlace_Id", ProdPlace_Id).As(),
                                 ("FromDate", FromDate.AddSeconds(1)).As(),
                                 ("ToDate", ToDate).AsDBNullIfDefault(),
                                 ("Now", now).As(),
                                 ("DTOccasion_id", DTOccasion_id).As()).Pass()).Rows.Count > 0;

        /// <summary>
        /// Reads MustHaveNote straight from the DowntimeType table by id.
        /// </summary>
        public static bool GetDTOMustHaveNote(long DTType_Id)
        {
            var sqlText = "SELECT MustHaveNote FROM DowntimeType WHERE DTType_Id=@DTType_Id".AsSqlText();
            var dtTable = DbClient.GetDataTable(sqlText, ("DTType_Id", DTType_Id).Pass());

            // Requires a row for the id, since Rows[0] is read without a count check. A DBNull
            // value counts as false.
            return dtTable.Rows[0][0] != DBNull.Value && Convert.ToBoolean(dtTable.Rows[0][0]);
        }

        /// <summary>
        /// The return value is the affected-row count reported by ExecuteNonQuery.
        /// </summary>
        public static int DeleteDTO(int DTO_ID, DateTime Updated) =>
            DbClient.ExecuteNonQuery("[dbo].[spAx_Std_CheckDTOccasionState]",
                     (("@DTOccasion_Id", DTO_ID).As(),
                     ("@Updated", Updated).AsDBNullIfDefault()).Pass());

        /// <summary>
        /// Returns the occasions with no EndTime for the given operator station. The left join
        /// keeps occasions that have no type row, with a null DTType_Id.
        /// </summary>
        public static DataTable GetOngoingDTOccasionsForOS(int OperatorStation_ID)
        {
            string sql = "SELECT     ProdPlace.ProdPlace_Id, DTType_DTOccasion.DTType_Id,order_no,dto.DTOccasion_Id, dto.Updated, dto.BeginTime";
            sql += " FROM    DowntimeOccasion  dto    inner JOIN";
            sql += " ProdPlace ON ProdPlace.ProdPlace_Id = dto.ProdPlace_Id left JOIN";
            sql += " DTType_DTOccasion ON dto.DTOccasion_Id = DTType_DTOccasion.DTOccasion_Id";
            // The station id is an int and is added to the SQL text as its decimal string.
            sql += " where  operatorStation_id=" + OperatorStation_ID.ToString() + " and EndTime is null ";

            return DbClient.GetDataTable(sql.AsSqlText(), null);
        }

        /// <summary>
        /// Devides a downtime occasion to two occasions
        /// </summary>
        /// <param name="dtoccasionId">the dtoccasion id to divide</param>
        /// <param name="breakTime">the break time. If not set, the value of "now" parameter is used</param>
        /// <param name="now">the current time</param>
        /// <param name="dttype1Id">dttype id for the first dtoccasion</param>
        /// <param name="dttype2Id">dttype id for the second dtoccasion</param>
        /// <param name="notes1">notes for the first dtoccasion</param>
        /// <param name="notes2">notes for the second dtoccasion</param>
        /// <param name="improvements1">improvements for the first dtoccasion</param>
        /// <param name="improvements2">improvements for the second dtoccasion</param>
        /// <param name="dtoccasionID2">[out] id of the first dtoccasion</param>
        /// <param name="dtoccasionID3">[out] id of the second dtoccasion</param>
        public static bool DivideDTO(int dtoccasionId, ZonedDateTime? breakTime, ZonedDateTime now, int dttype1Id, int dttype2Id, string notes1, string notes2, string improvements1, string improvements2, ref int dtoccasionID2, ref int dtoccasionID3, string orderNo, int codedBy)
        {
            // The output parameters start from the incoming ref values and are read back after the
            // procedure runs.
            var dtoccasionID2Parameter = ("@DTOccasionID2", dtoccasionID2).AsOut();
            var dtoccasionID3Parameter = ("@DTOccasionID3", dtoccasionID3).AsOut();

            // A null breakTime falls back to now. The break time uses RoundToSeconds while now
            // uses CropToSeconds, and ToDateTimeUnspecified drops the zone, leaving a local
            // DateTime of kind Unspecified.
            var breakTimeDateTime = breakTime.GetValueOrDefault(now).RoundToSeconds().ToDateTimeUnspecified();
            var nowDateTime = now.CropToSeconds().ToDateTimeUnspecified();

            var parameters = new List<SqlParameter>() {
                ("@DTOccasionID", dtoccasionId).As(),
                 ("@breakTime", breakTimeDateTime).As(),
                 ("@DTType1ID", dttype1Id).As(),
                 ("@DTType2ID", dttype2Id).As(),
                 ("@Note1", notes1).As(),
                 ("@Note2", notes2).As(),
                 ("@Improvements1", improvements1).As(),
                 ("@Improvements2", improvements2).As(),
                 ("@Now", nowDateTime).As(),
                 ("@CodedBy", codedBy).As()
                };

            // @order_no is added only for a non-empty order number. Otherwise the parameter is
            // absent from the call.
            if (!String.IsNullOrEmpty(orderNo))
            {
                parameters.Add(("@order_no", orderNo).As());
            }
            // The output parameters are appended last, after the optional order parameter.
            parameters.Add(dtoccasionID2Parameter);
            parameters.Add(dtoccasionID3Parameter);
            DbClient.ExecuteNonQuery("[dbo].[spDivideDTOccasion]", parameters);
            // A DBNull output becomes 0 in the ref argument, so callers see 0 when no new id was
            // produced.
            dtoccasionID2 = Information.IsDBNull(dtoccasionID2Parameter.Value) ? 0 : (int)dtoccasionID2Parameter.Value;
            dtoccasionID3 = Information.IsDBNull(dtoccasionID3Parameter.Value) ? 0 : (int)dtoccasionID3Parameter.Value;

            // Always returns true. Failures can reach the caller only as exceptions from
            // ExecuteNonQuery.
            return true;
        }

        public static SplitDtoEntity GetDTOByID(int id, string language)
        {
            // Ids of zero or below return null without a database call.
            if (id <= 0) return null;

            var dtDto = DbClient.GetDataTable("dbo.spAx_Std_GetDtoById", ("dto_id", id).Pass());
            if (dtDto.Rows.Count == 0) return null;

            // Downtime type names in the DTTypeName column are replaced by their localized text
            // for the given language before the entity is built.
            dtDto = DowntimeTypeController.LocalizeDTTypes(dtDto, language, string.Empty, "DTType_Id", "DTTypeName");
            // Only the first row is used, even if the procedure returns more than one.
            return new SplitDtoEntity(id, dtDto.Rows[0]);
        }

        /// <summary>
        /// Passes the logged-in station list through unchanged as a single string parameter.
        /// </summary>
        public static int GetUncodedDTOsCount(string loggedInOSes) =>
            DbClient.GetValue<int>("dbo.spAX_Std_GetUncodedDTOCntForOSes",
                ("loggedInOSes", loggedInOSes).Pass(), CommandType.StoredProcedure);


        /// <summary>
        /// Handles the start/stop pause cease of mdt
        /// </summary>
        public static void DtoPauseCeaseStartStop(int prodplaceId, DateTime time, bool isStarted, int dtTypeId)
        {
            // A downtime type of 0 means there is nothing to pause or cease, so the method returns
            // before touching the manager.
            if (dtTypeId == 0) return;
            // The shared MdtCeaseManager instance is reconfigured on every call, so it is locked
            // from setting its properties until they have been used.
            IMdtCeaseManager mdtCeaseManager = MdtCeaseManager.Instance;
            lock (mdtCeaseManager)
            {
                mdtCeaseManager.ProdplaceId = prodplaceId;
                mdtCeaseManager.StartTime = time;
                mdtCeaseManager.DtTypeId = dtTypeId;
                // A true isStarted calls StopMdt. A false value calls StartMdt, and then the notes
                // of the returned occasion id are updated.
                if (isStarted)
                {
                    mdtCeaseManager.StopMdt();
                }
                else
                {
                    var dtoId = mdtCeaseManager.StartMdt();
                    // Runs inside the lock, so the notes update finishes before another caller can
                    // reconfigure the manager.
                    DbClient.ExecuteNonQuery("dbo.spAx_Std_PauseCeaseUpdateNotes",
                        ("dtoId", dtoId).Pass());
                }
            }
        }

        /// <summary>
        /// ppId arrives as a string and is parsed with int.Parse, which throws on text that is not
        /// a whole number.
        /// </summary>
        public static bool IsOngoingPlannedDTO(string ppId) =>
            DbClient.GetValue<bool>("dbo.spAx_Std_CheckOngoingPlannedDTO",
                ("PpId", int.Parse(ppId)).Pass(), CommandType.StoredProcedure);


        /// <summary>
        /// Merges two or more dtos
        /// </summary>
        /// <param name="dtoIds">dtoIds to merge</param>
        /// <param name="ppId">ppId on which the dtos were created</param>
        /// <param name="isCoded">if new dto needs to be coded</param>
        /// <param name="codedBy">coded by id</param>
        /// <param name="notes">notes for the resultant dto</param>
        /// <param name="improvements">improvements of the resultant dto</param>
        /// <param name="now">timestamp</param> 
        public static int MergeDtos(string dtoIds, int ppId, bool isCoded, int codedBy, string notes, string improvements, DateTime now, bool maintSysToBeExported) =>
            DbClient.GetValueOrDefault<int>
                ("[dbo].[spAx_Std_MergeDtos]",
                    (("@Now", now).As(),
                    ("@DtoIds", dtoIds).As(),
                    ("@ProdPlaceId", ppId).As(),
                    ("@Coded", isCoded).As(),
                    ("@codedBy", codedBy).As(),
                    ("@notes", notes).As(),
                    ("@improvements", improvements).As(),
                    ("@maintSysToBeExported", maintSysToBeExported).As()).Pass(),
                    CommandType.StoredProcedure
                );

        /// <summary>
        /// Evaluates the scalar SQL function fn_GetProdTime for the prod place and time range. The
        /// value is read as an int and widened to long.
        /// </summary>
        public static long GetProdTimeForMerge(int ppId, DateTime StartTime, DateTime EndTime) =>
            DbClient.GetValueOrDefault<int>
                ("select [dbo].[fn_GetProdTime](@BegDate, @EndDate, @ProdPlace_Id)".AsSqlText(),
                    (("@ProdPlace_Id", ppId).As(),
                    ("@BegDate", StartTime).As(),
                    ("@EndDate", EndTime).As()).Pass());
        /// <summary>
        /// exportValue is always assigned, and holds the stored ApiPro result or null.
        /// </summary>
        public static bool DtoIsExportedToApiPro(int dto_Id, out string exportValue)
        {
            exportValue = DbClient.GetValueOrDefault<string>("[dbo].[sp_Ax_Std_LoadApiProProblemAnnouncementResult]", ("@DTOccasion_id", dto_Id).Pass(), CommandType.StoredProcedure);
            // True only for a non-empty value that does not start with "Fail:" in any letter case.
            // A stored work order id counts as exported, while "Fail: timeout" does not.
            return !string.IsNullOrEmpty(exportValue) && !exportValue.StartsWith("Fail:", StringComparison.InvariantCultureIgnoreCase);
        }


        /// <summary>
        /// Finds the downtime module configured for the prod place and reads its delay threshold.
        /// Any error along the way yields 0.
        /// </summary>
        public static float GetDelayTime(int ppId)
        {
            float delayTime = 0f;
            try
            {
                // Loads every module with its type so the configuration rows can be filtered by
                // module type in memory.
                var modulesSql = "select Id,ModuleType from AXS_Module";
                DataTable dt = DbClient.GetDataTable(modulesSql.AsSqlText(), null);
                // Selects the modules whose PRODPLACE_ID parameter equals the prod place id,
                // compared as text.
                var ppModulesSql = "select ModuleId from AXS_Module_Configuration where ParameterId='1.PRODPLACE_ID' and Value ='" + ppId.ToString() + "'";
                DataTable dtPpId = DbClient.GetDataTable(ppModulesSql.AsSqlText(), null);
                // The join keeps only the matching modules whose type is "1.DOWNTIME_MODULE".
                var ppModid = (from r in dtPpId.AsEnumerable()
                               join s in dt.AsEnumerable()
                               on r["ModuleId"] equals s["Id"]
                               where s["ModuleType"].ToString() == "1.DOWNTIME_MODULE"
                               select new { ModuleId = r["ModuleId"] }).ToList();


                // Uses SHORT_STOP_THRESHOLD alone when a nonzero PULSE_CHANNEL_ID exists and
                // neither ALARMCODE_CHANNEL_ID nor ALARM_1_CHANNEL_ID is configured. Otherwise it
                // takes the larger of ALARM_START_THRESHOLD and SHORT_STOP_THRESHOLD.
                string delaySql = "select case " +
                    " when Exists(select* from AXS_Module_Configuration where ModuleId = @ModuleId and ParameterId = '3.PULSE_CHANNEL_ID' and[Value] <> 0 and" +
                    " not exists(select * from AXS_Module_Configuration where ModuleId = @ModuleId and ParameterId = '10.ALARMCODE_CHANNEL_ID')" +
                    " and not exists(select * from AXS_Module_Configuration where ModuleId = @ModuleId and ParameterId like '7.ALARM_1_CHANNEL_ID'))" +
                    " then(select[Value] from AXS_Module_Configuration where ModuleId = @ModuleId and ParameterId = '5.SHORT_STOP_THRESHOLD')" +
                    " else" +
                    " (Select Max(Value) from(select[Value] from AXS_Module_Configuration where ModuleId = @ModuleId and ParameterId = '21.ALARM_START_THRESHOLD'" +
                    " UNION" +
                    " select[Value] from AXS_Module_Configuration where ModuleId = @ModuleId and ParameterId = '5.SHORT_STOP_THRESHOLD'" +
                    " ) tbl) end as [Delay]";


                // Only the first matching module is used. With no match, indexing ppModid[0]
                // throws and the catch returns 0.
                delayTime = DbClient.GetValueOrDefault<float>(delaySql.AsSqlText(), ("@ModuleId", ppModid[0].ModuleId?.ToString()).Pass());
            }
            catch (Exception)
            {
                // delayTime is still 0 here, because the only assignment is the statement that
                // failed.
                return delayTime;
            }
            return delayTime;
        }
    }
}
