-- Organisation: sites, departments, calendars, operator stations, production places, modules, OM tasks.

CREATE TABLE Sites (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  Location VARCHAR(200) NULL,
  Color INT NOT NULL DEFAULT 0,               -- OLE colour
  DefaultLanguage VARCHAR(20) NULL,
  TimeZoneId VARCHAR(100) NOT NULL,           -- Windows time-zone id
  SortOrderNo INT NOT NULL DEFAULT 0,
  Country VARCHAR(100) NULL,
  Address VARCHAR(400) NULL
);

CREATE TABLE Department (
  Department_Id INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  Site_Id INT NOT NULL,
  ContactUser_Id INT NULL,                    -- Users come later (30-users.sql): no FK
  Color INT NULL,
  CreatorUser_Id INT NULL,
  SortOrderNo INT NOT NULL DEFAULT 0,
  CONSTRAINT FK_Department_Site FOREIGN KEY (Site_Id) REFERENCES Sites (Id)
);

-- Calendars (scheduler): a calendar has week sets, a week set has events (shifts).
CREATE TABLE Calendar (
  Calendar_Id INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  Description VARCHAR(400) NULL,
  Color INT NULL,
  StartDate DATETIME(3) NULL
);

CREATE TABLE WeekSet (
  WeekSet_Id INT AUTO_INCREMENT PRIMARY KEY,
  Calendar_Id INT NOT NULL,
  Name VARCHAR(100) NULL,
  StartDate DATETIME(3) NULL,                 -- first day the week set applies
  WeekCount INT NOT NULL DEFAULT 1,           -- length of the repeating cycle in weeks
  SortOrderNo INT NOT NULL DEFAULT 0,
  CONSTRAINT FK_WeekSet_Calendar FOREIGN KEY (Calendar_Id) REFERENCES Calendar (Calendar_Id)
);

CREATE TABLE WeekSetEvent (
  WeekSetEvent_Id INT AUTO_INCREMENT PRIMARY KEY,
  WeekSet_Id INT NOT NULL,
  Team_Id INT NULL,                           -- Team comes later (70-teams.sql): no FK
  Subject VARCHAR(100) NULL,
  WeekNo INT NOT NULL DEFAULT 1,              -- week within the cycle
  WeekDays INT NOT NULL DEFAULT 0,            -- allowed week days, bit mask Monday=1 ... Sunday=64
  StartTime TIME NOT NULL,
  EndTime TIME NOT NULL,                      -- may be <= StartTime for a shift past midnight
  IsProduction BOOLEAN NOT NULL DEFAULT 1,    -- planned production time or a planned break
  Color INT NULL,
  CONSTRAINT FK_WeekSetEvent_WeekSet FOREIGN KEY (WeekSet_Id) REFERENCES WeekSet (WeekSet_Id)
);

CREATE TABLE OperatorStation (
  OperatorStation_Id INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  Department_Id INT NOT NULL,
  Description VARCHAR(400) NULL,
  Calendar_Id INT NULL,
  Color INT NULL,
  Notes TEXT NULL,
  Server_Id INT NOT NULL DEFAULT 1,
  ManualOrderHandle BOOLEAN NOT NULL DEFAULT 0,
  EnableDataImport BOOLEAN NOT NULL DEFAULT 0,
  EnableDataExport BOOLEAN NOT NULL DEFAULT 0,
  MultipleOrders INT NOT NULL DEFAULT 0,      -- MultipleOrderState enum (read as MultipleOrdersType)
  UseStartCounter BOOLEAN NOT NULL DEFAULT 0,
  Unit VARCHAR(50) NULL,
  isTaktUsed BOOLEAN NOT NULL DEFAULT 0,
  ImpMachineId VARCHAR(100) NULL,
  MaintSysExternalID VARCHAR(100) NULL,
  PrinterPath VARCHAR(400) NULL,
  TooLong BOOLEAN NOT NULL DEFAULT 0,
  SortOrderNo INT NOT NULL DEFAULT 0,
  Updated DATETIME(3) NULL,
  CONSTRAINT FK_OperatorStation_Department FOREIGN KEY (Department_Id) REFERENCES Department (Department_Id),
  CONSTRAINT FK_OperatorStation_Calendar FOREIGN KEY (Calendar_Id) REFERENCES Calendar (Calendar_Id),
  KEY IX_OperatorStation_ImpMachineId (ImpMachineId)
);

-- No EndTime, Order_No or OperatorStation-named column besides OperatorStation_Id here:
-- DTOController.GetOngoingDTOccasionsForOS names them unqualified.
CREATE TABLE ProdPlace (
  ProdPlace_Id INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  OperatorStation_Id INT NOT NULL,
  Description VARCHAR(400) NULL,
  Color INT NULL,
  Notes TEXT NULL,
  OPEfficiency DOUBLE NOT NULL DEFAULT 0,
  ScrappedGoalKass DOUBLE NOT NULL DEFAULT 0,
  ScrappedGoalSec DOUBLE NOT NULL DEFAULT 0,
  GoalPrc DOUBLE NOT NULL DEFAULT 0,
  OEEGoal DOUBLE NOT NULL DEFAULT 0,
  MachineHourCost DOUBLE NOT NULL DEFAULT 0,
  DownTimeHourCost DOUBLE NOT NULL DEFAULT 0,
  TechnicalAvailability DOUBLE NOT NULL DEFAULT 0,
  ShowOrder INT NOT NULL DEFAULT 0,           -- sort order
  DTOnumber INT NULL,
  DelayCounter DOUBLE NULL,
  ShortDelayCounter DOUBLE NULL,
  FixedCT DOUBLE NULL,
  StartDelayCounter DOUBLE NULL,
  DelayAlarm DOUBLE NULL,
  ShortDelayAlarm DOUBLE NULL,
  StartDelayAlarm DOUBLE NULL,
  UpdatedBy INT NULL,
  Updated DATETIME(3) NULL,
  CONSTRAINT FK_ProdPlace_OperatorStation FOREIGN KEY (OperatorStation_Id) REFERENCES OperatorStation (OperatorStation_Id)
);

-- Data-collection modules and their parameters (GetDelayTime reads them as text).
CREATE TABLE AXS_Module (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  ModuleType VARCHAR(100) NOT NULL,           -- e.g. '1.DOWNTIME_MODULE'
  Name VARCHAR(100) NULL
);

CREATE TABLE AXS_Module_Configuration (
  ModuleId INT NOT NULL,                      -- same type as AXS_Module.Id
  ParameterId VARCHAR(100) NOT NULL,          -- e.g. '1.PRODPLACE_ID', '5.SHORT_STOP_THRESHOLD'
  Value VARCHAR(255) NULL,
  PRIMARY KEY (ModuleId, ParameterId),
  CONSTRAINT FK_AXS_Module_Configuration_Module FOREIGN KEY (ModuleId) REFERENCES AXS_Module (Id)
);

-- Operator-maintenance (OM) tasks of production places.
CREATE TABLE OMTask (
  Task_Id INT AUTO_INCREMENT PRIMARY KEY,
  ProdPlace_Id INT NOT NULL,
  Name VARCHAR(100) NOT NULL,                 -- task number, read as string
  Description VARCHAR(400) NULL,
  Active BOOLEAN NOT NULL DEFAULT 1,
  CONSTRAINT FK_OMTask_ProdPlace FOREIGN KEY (ProdPlace_Id) REFERENCES ProdPlace (ProdPlace_Id)
);

-- ---------------------------------------------------------------------------------------------
-- Procedures. Id lists arrive as comma-separated text; a list left out (NULL) means "all".
-- A user's permission on a department is a Users_Departments row; stations and production
-- places inherit it from their department, a site has it when one of its departments does.

DELIMITER //

-- Sites ----------------------------------------------------------------------------------------

CREATE PROCEDURE spAX_Std_SiteGetByID(p_Id INT)
BEGIN
  SELECT Id, Name, Location, Color, DefaultLanguage, TimeZoneId, SortOrderNo, Country, Address
  FROM Sites WHERE Id = p_Id;
END //

CREATE PROCEDURE spAX_Std_SiteAdd(p_Name VARCHAR(100), p_Location VARCHAR(200), p_Color INT, p_DefaultLanguage VARCHAR(20),
  p_TimeZoneId VARCHAR(100), p_Country VARCHAR(100), p_Address VARCHAR(400))
BEGIN
  INSERT INTO Sites (Name, Location, Color, DefaultLanguage, TimeZoneId, SortOrderNo, Country, Address)
  SELECT p_Name, p_Location, IFNULL(p_Color, 0), p_DefaultLanguage, p_TimeZoneId, IFNULL(MAX(SortOrderNo), 0) + 1, p_Country, p_Address
  FROM Sites;
  SELECT LAST_INSERT_ID() AS Id;
END //

CREATE PROCEDURE spAX_Std_SiteUpdate(p_Name VARCHAR(100), p_Location VARCHAR(200), p_Color INT, p_DefaultLanguage VARCHAR(20),
  p_TimeZoneId VARCHAR(100), p_Country VARCHAR(100), p_Address VARCHAR(400), p_Id INT)
BEGIN
  UPDATE Sites SET Name = p_Name, Location = p_Location, Color = IFNULL(p_Color, 0), DefaultLanguage = p_DefaultLanguage,
    TimeZoneId = p_TimeZoneId, Country = p_Country, Address = p_Address
  WHERE Id = p_Id;
END //

-- Result 0: deleted; 1: refused, the site still has departments.
CREATE PROCEDURE spAX_Std_SiteDelete(p_Id INT)
BEGIN
  IF EXISTS (SELECT 1 FROM Department WHERE Site_Id = p_Id) THEN
    SELECT 1 AS Result;
  ELSE
    DELETE FROM Sites WHERE Id = p_Id;
    SELECT 0 AS Result;
  END IF;
END //

CREATE PROCEDURE spAX_Std_SiteGetAll()
BEGIN
  SELECT Id, Name, Location, Color, DefaultLanguage, TimeZoneId, SortOrderNo, Country, Address
  FROM Sites ORDER BY SortOrderNo, Name;
END //

-- Sites that have departments, with the user's permission.
CREATE PROCEDURE spAX_Std_SiteGetAllNotEmpty(p_userId INT)
BEGIN
  SELECT s.Id, s.Name, s.Location, s.Color, s.DefaultLanguage, s.TimeZoneId, s.SortOrderNo, s.Country, s.Address,
    IF(EXISTS (SELECT 1 FROM Department d JOIN Users_Departments ud ON ud.Department_Id = d.Department_Id
               WHERE d.Site_Id = s.Id AND ud.User_Id = p_userId), 1, 0) AS UserHasPermissions
  FROM Sites s
  WHERE EXISTS (SELECT 1 FROM Department d WHERE d.Site_Id = s.Id)
  ORDER BY s.SortOrderNo, s.Name;
END //

-- Fills tmpTree with site, department, station and (optionally) production-place nodes:
-- stations of the departments (and stations) listed, without stations that have no production
-- place unless p_WithEmptyOs; departments and sites above the stations shown (departments
-- without shown stations too when p_WithEmptyOs and no station list is given).
CREATE PROCEDURE spAX_Std_Site_Tree_Fill(p_DeptList TEXT, p_OsList TEXT, p_WithEmptyOs BOOLEAN, p_WithPPs BOOLEAN)
BEGIN
  SET p_OsList = NULLIF(p_OsList, '');
  DROP TEMPORARY TABLE IF EXISTS tmpTree, tmpTreeDept;
  CREATE TEMPORARY TABLE tmpTree (KeyId VARCHAR(20), ParentKeyId VARCHAR(20), Id INT, Name VARCHAR(100), NodeType VARCHAR(20),
    NodeLevel INT, SortOrderNo INT, Color INT, Department_Id INT);
  INSERT INTO tmpTree
  SELECT CONCAT('O', os.OperatorStation_Id), CONCAT('D', os.Department_Id), os.OperatorStation_Id, os.Name, 'OperatorStation',
    2, os.SortOrderNo, os.Color, os.Department_Id
  FROM OperatorStation os
  WHERE (p_DeptList IS NULL OR FIND_IN_SET(os.Department_Id, REPLACE(p_DeptList, ' ', '')))
    AND (p_OsList IS NULL OR FIND_IN_SET(os.OperatorStation_Id, REPLACE(p_OsList, ' ', '')))
    AND (p_WithEmptyOs OR EXISTS (SELECT 1 FROM ProdPlace pp WHERE pp.OperatorStation_Id = os.OperatorStation_Id));
  CREATE TEMPORARY TABLE tmpTreeDept AS
  SELECT d.Department_Id, d.Site_Id FROM Department d
  WHERE d.Department_Id IN (SELECT Department_Id FROM tmpTree)
     OR (p_WithEmptyOs AND p_OsList IS NULL AND (p_DeptList IS NULL OR FIND_IN_SET(d.Department_Id, REPLACE(p_DeptList, ' ', ''))));
  IF p_WithPPs THEN
    INSERT INTO tmpTree
    SELECT CONCAT('P', pp.ProdPlace_Id), CONCAT('O', pp.OperatorStation_Id), pp.ProdPlace_Id, pp.Name, 'ProdPlace',
      3, pp.ShowOrder, pp.Color, os.Department_Id
    FROM ProdPlace pp JOIN OperatorStation os ON os.OperatorStation_Id = pp.OperatorStation_Id
    WHERE os.Department_Id IN (SELECT Department_Id FROM tmpTreeDept)
      AND (p_OsList IS NULL OR FIND_IN_SET(os.OperatorStation_Id, REPLACE(p_OsList, ' ', '')));
  END IF;
  INSERT INTO tmpTree
  SELECT CONCAT('D', d.Department_Id), CONCAT('S', d.Site_Id), d.Department_Id, d.Name, 'Department', 1, d.SortOrderNo, d.Color, d.Department_Id
  FROM Department d WHERE d.Department_Id IN (SELECT Department_Id FROM tmpTreeDept);
  INSERT INTO tmpTree
  SELECT CONCAT('S', s.Id), NULL, s.Id, s.Name, 'Site', 0, s.SortOrderNo, s.Color, NULL
  FROM Sites s WHERE s.Id IN (SELECT Site_Id FROM tmpTreeDept);
  DROP TEMPORARY TABLE tmpTreeDept;
END //

CREATE PROCEDURE spAX_Std_Site_Dept_OS_PP_GetForTreelist(p_DeptList TEXT, p_WithEmptyOs BOOLEAN, p_WithPPs BOOLEAN, p_OsList TEXT)
BEGIN
  CALL spAX_Std_Site_Tree_Fill(p_DeptList, p_OsList, IFNULL(p_WithEmptyOs, 1), IFNULL(p_WithPPs, 1));
  SELECT KeyId, ParentKeyId, Id, Name, NodeType, NodeLevel, SortOrderNo, Color FROM tmpTree ORDER BY NodeLevel, SortOrderNo, Name;
  DROP TEMPORARY TABLE tmpTree;
END //

CREATE PROCEDURE spAX_Std_Site_Dept_OS_PP_WithUserPermissions(p_deptList TEXT, p_userId INT, p_onlyWithPermissions BOOLEAN, p_loggedInOses TEXT)
BEGIN
  CALL spAX_Std_Site_Tree_Fill(p_deptList, p_loggedInOses, 1, 1);
  SELECT t.KeyId, t.ParentKeyId, t.Id, t.Name, t.NodeType, t.NodeLevel, t.SortOrderNo, t.Color,
    IF(EXISTS (SELECT 1 FROM Users_Departments ud JOIN Department d ON d.Department_Id = ud.Department_Id
               WHERE ud.User_Id = p_userId AND (ud.Department_Id = t.Department_Id OR (t.NodeType = 'Site' AND d.Site_Id = t.Id))), 1, 0) AS UserHasPermissions
  FROM tmpTree t
  HAVING NOT IFNULL(p_onlyWithPermissions, 0) OR UserHasPermissions = 1
  ORDER BY NodeLevel, SortOrderNo, Name;
  DROP TEMPORARY TABLE tmpTree;
END //

CREATE PROCEDURE spAX_Std_GetSiteStructure()
BEGIN
  SELECT s.Id AS Site_Id, s.Name AS SiteName, d.Department_Id, d.Name AS DepartmentName,
    os.OperatorStation_Id, os.Name AS OperatorStationName, pp.ProdPlace_Id, pp.Name AS ProdPlaceName
  FROM Sites s
  LEFT JOIN Department d ON d.Site_Id = s.Id
  LEFT JOIN OperatorStation os ON os.Department_Id = d.Department_Id
  LEFT JOIN ProdPlace pp ON pp.OperatorStation_Id = os.OperatorStation_Id
  ORDER BY s.SortOrderNo, s.Name, d.SortOrderNo, d.Name, os.SortOrderNo, os.Name, pp.ShowOrder, pp.Name;
END //

-- Departments ------------------------------------------------------------------------------------

CREATE PROCEDURE GetDepartmentByID(p_Id INT)
BEGIN
  SELECT d.Department_Id, d.Name, d.Site_Id, s.Name AS SiteName, d.ContactUser_Id, d.Color, d.CreatorUser_Id, d.SortOrderNo
  FROM Department d JOIN Sites s ON s.Id = d.Site_Id WHERE d.Department_Id = p_Id;
END //

CREATE PROCEDURE spAx_Std_GetDepartmentByProdPlaceId(p_pp_id INT)
BEGIN
  SELECT d.Department_Id, d.Name, d.Site_Id, d.ContactUser_Id, d.Color, d.CreatorUser_Id, d.SortOrderNo
  FROM ProdPlace pp
  JOIN OperatorStation os ON os.OperatorStation_Id = pp.OperatorStation_Id
  JOIN Department d ON d.Department_Id = os.Department_Id
  WHERE pp.ProdPlace_Id = p_pp_id;
END //

-- One row: the names followed by ", " each (the caller trims the last separator).
CREATE PROCEDURE spAX_Std_Department_GetNamesByIdList(p_Departments TEXT)
BEGIN
  SELECT IFNULL(GROUP_CONCAT(CONCAT(Name, ', ') ORDER BY SortOrderNo, Name SEPARATOR ''), '') AS Names
  FROM Department WHERE FIND_IN_SET(Department_Id, REPLACE(p_Departments, ' ', ''));
END //

CREATE PROCEDURE spDepartmentInsert(p_Name VARCHAR(100), p_Site_Id INT, p_ContactUser_Id INT, p_Color INT, p_CreatorUser_Id INT)
BEGIN
  INSERT INTO Department (Name, Site_Id, ContactUser_Id, Color, CreatorUser_Id, SortOrderNo)
  SELECT p_Name, p_Site_Id, p_ContactUser_Id, p_Color, p_CreatorUser_Id, IFNULL(MAX(SortOrderNo), 0) + 1
  FROM Department WHERE Site_Id = p_Site_Id;
  SELECT LAST_INSERT_ID() AS Department_Id;
END //

CREATE PROCEDURE spDepartmentUpdate(p_Department_Id INT, p_Name VARCHAR(100), p_Site_Id INT, p_ContactUser_Id INT, p_Color INT)
BEGIN
  UPDATE Department SET Name = p_Name, Site_Id = p_Site_Id, ContactUser_Id = p_ContactUser_Id, Color = p_Color
  WHERE Department_Id = p_Department_Id;
  SELECT COUNT(*) AS Updated FROM Department WHERE Department_Id = p_Department_Id;
END //

-- p_xml: the rows DataTable.WriteXml writes (with their descendants, nested or not); each row with a
-- SortOrderNo sets the order of the most specific item it names: its ProdPlace_Id, else its
-- OperatorStation_Id, else its Department_Id (a machine row may carry its department's id too).
CREATE PROCEDURE spAx_Std_DepartmentsAndMachines_UpdateSortOrder(p_xml TEXT)
BEGIN
  DECLARE i INT DEFAULT 1;
  DECLARE n INT DEFAULT ExtractValue(p_xml, 'count(/descendant::*[SortOrderNo])');
  DECLARE v_sort, v_dept, v_os, v_pp INT;
  WHILE i <= n DO
    SET v_sort = NULLIF(ExtractValue(p_xml, '/descendant::*[SortOrderNo][$i]/SortOrderNo'), ''),
        v_dept = NULLIF(ExtractValue(p_xml, '/descendant::*[SortOrderNo][$i]/Department_Id'), ''),
        v_os = NULLIF(ExtractValue(p_xml, '/descendant::*[SortOrderNo][$i]/OperatorStation_Id'), ''),
        v_pp = NULLIF(ExtractValue(p_xml, '/descendant::*[SortOrderNo][$i]/ProdPlace_Id'), '');
    IF v_pp IS NOT NULL THEN
      UPDATE ProdPlace SET ShowOrder = v_sort WHERE ProdPlace_Id = v_pp AND v_sort IS NOT NULL;
    ELSEIF v_os IS NOT NULL THEN
      UPDATE OperatorStation SET SortOrderNo = v_sort WHERE OperatorStation_Id = v_os AND v_sort IS NOT NULL;
    ELSE
      UPDATE Department SET SortOrderNo = v_sort WHERE Department_Id = v_dept AND v_sort IS NOT NULL;
    END IF;
    SET i = i + 1;
  END WHILE;
END //

-- Removes the department's connections; a department that still has stations is refused by its
-- key, and then nothing is removed.
CREATE PROCEDURE spDepartmentDelete(p_Department_Id INT)
BEGIN
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  START TRANSACTION;
  DELETE FROM Users_Departments WHERE Department_Id = p_Department_Id;
  DELETE FROM UserGroup_DefaultDepartment WHERE Department_Id = p_Department_Id;
  DELETE FROM DTType_Department WHERE Department_Id = p_Department_Id;
  DELETE FROM ScrapType_Department WHERE Department_Id = p_Department_Id;
  DELETE FROM Article_Department WHERE Department_Id = p_Department_Id;
  DELETE FROM CustomReport_Department WHERE Department_Id = p_Department_Id;
  DELETE FROM ReportTemplate_Department WHERE Department_Id = p_Department_Id;
  DELETE FROM Department WHERE Department_Id = p_Department_Id;
  COMMIT;
END //

CREATE PROCEDURE spGetDepartments(p_DepsStr TEXT)
BEGIN
  SELECT d.Department_Id, d.Name, d.Site_Id, s.Name AS SiteName, d.ContactUser_Id, d.Color, d.CreatorUser_Id, d.SortOrderNo
  FROM Department d JOIN Sites s ON s.Id = d.Site_Id
  WHERE p_DepsStr IS NULL OR FIND_IN_SET(d.Department_Id, REPLACE(p_DepsStr, ' ', ''))
  ORDER BY s.SortOrderNo, s.Name, d.SortOrderNo, d.Name;
END //

CREATE PROCEDURE spAX_Std_GetDepartmentsBySiteIdAndUserId(p_userId INT, p_SitesStr TEXT)
BEGIN
  SELECT d.Department_Id, d.Name, d.Site_Id, d.SortOrderNo,
    IF(EXISTS (SELECT 1 FROM Users_Departments ud WHERE ud.User_Id = p_userId AND ud.Department_Id = d.Department_Id), 1, 0) AS UserHasPermissions
  FROM Department d JOIN Sites s ON s.Id = d.Site_Id
  WHERE p_SitesStr IS NULL OR FIND_IN_SET(d.Site_Id, REPLACE(p_SitesStr, ' ', ''))
  ORDER BY s.SortOrderNo, s.Name, d.SortOrderNo, d.Name;
END //

CREATE PROCEDURE spAX_Std_GetDepartmentsBySiteId(p_Id INT)
BEGIN
  SELECT Department_Id, Name, Site_Id, ContactUser_Id, Color, CreatorUser_Id, SortOrderNo
  FROM Department WHERE Site_Id = p_Id ORDER BY SortOrderNo, Name;
END //

CREATE PROCEDURE spGetDepartmentsForDTOType(p_DTType_Id INT)
BEGIN
  SELECT d.Department_Id, d.Name, d.Site_Id, d.SortOrderNo
  FROM Department d JOIN DTType_Department x ON x.Department_Id = d.Department_Id
  WHERE x.DTType_Id = p_DTType_Id ORDER BY d.SortOrderNo, d.Name;
END //

CREATE PROCEDURE spAX_Std_Department_GetForScrapType(p_ScrapType_Id INT)
BEGIN
  SELECT d.Department_Id, d.Name, d.Site_Id, d.SortOrderNo
  FROM Department d JOIN ScrapType_Department x ON x.Department_Id = d.Department_Id
  WHERE x.ScrapType_Id = p_ScrapType_Id ORDER BY d.SortOrderNo, d.Name;
END //

-- The user's departments, also those without stations.
CREATE PROCEDURE spAX_Std_Department_GetByUser_WithEmpty(p_userId INT)
BEGIN
  SELECT d.Department_Id, d.Name, d.Site_Id, d.SortOrderNo
  FROM Department d JOIN Users_Departments ud ON ud.Department_Id = d.Department_Id
  WHERE ud.User_Id = p_userId ORDER BY d.SortOrderNo, d.Name;
END //

-- Of the given departments, those whose site is in the time zone, also those without stations.
CREATE PROCEDURE spAX_Std_Department_GetByUserTimezone_WithEmpty(p_timezoneId VARCHAR(100), p_depIds TEXT)
BEGIN
  SELECT d.Department_Id, d.Name, d.Site_Id, d.SortOrderNo
  FROM Department d JOIN Sites s ON s.Id = d.Site_Id
  WHERE s.TimeZoneId = p_timezoneId AND FIND_IN_SET(d.Department_Id, REPLACE(p_depIds, ' ', ''))
  ORDER BY d.SortOrderNo, d.Name;
END //

-- The user's departments that have stations.
CREATE PROCEDURE spAX_Std_Department_GetByUser(p_userId INT)
BEGIN
  SELECT d.Department_Id, d.Name, d.Site_Id, d.SortOrderNo
  FROM Department d JOIN Users_Departments ud ON ud.Department_Id = d.Department_Id
  WHERE ud.User_Id = p_userId AND EXISTS (SELECT 1 FROM OperatorStation os WHERE os.Department_Id = d.Department_Id)
  ORDER BY d.SortOrderNo, d.Name;
END //

CREATE PROCEDURE spAX_Std_Department_GetForList(p_ids TEXT)
BEGIN
  SELECT d.Department_Id, d.Name, d.Site_Id, s.Name AS SiteName, d.SortOrderNo
  FROM Department d JOIN Sites s ON s.Id = d.Site_Id
  WHERE FIND_IN_SET(d.Department_Id, REPLACE(p_ids, ' ', ''))
  ORDER BY s.SortOrderNo, s.Name, d.SortOrderNo, d.Name;
END //

-- 1 when every downtime type attached to the production place is connected to the department.
CREATE PROCEDURE spAX_Std_IsDttypesConnectedToDepartment(p_pp INT, p_dep_id INT)
BEGIN
  SELECT NOT EXISTS (SELECT 1 FROM DTType_ProdPlace x WHERE x.ProdPlace_Id = p_pp
    AND NOT EXISTS (SELECT 1 FROM DTType_Department y WHERE y.DTType_Id = x.DTType_Id AND y.Department_Id = p_dep_id)) AS Connected;
END //

-- 1 when every scrap type attached to the station, and every downtime type attached to its
-- production places, is connected to the department.
CREATE PROCEDURE spAX_Std_IsScrapTypesDttypesConnectedToDepartment(p_os INT, p_dep_id INT)
BEGIN
  SELECT NOT EXISTS (SELECT 1 FROM ScrapType_OperatorStation x WHERE x.OperatorStation_Id = p_os
      AND NOT EXISTS (SELECT 1 FROM ScrapType_Department y WHERE y.ScrapType_Id = x.ScrapType_Id AND y.Department_Id = p_dep_id))
    AND NOT EXISTS (SELECT 1 FROM DTType_ProdPlace x JOIN ProdPlace pp ON pp.ProdPlace_Id = x.ProdPlace_Id
      WHERE pp.OperatorStation_Id = p_os
      AND NOT EXISTS (SELECT 1 FROM DTType_Department y WHERE y.DTType_Id = x.DTType_Id AND y.Department_Id = p_dep_id)) AS Connected;
END //

CREATE PROCEDURE spAx_Std_Articles_GetNumberOfConnectedToOneDepartmentOnly(p_Department_Id INT)
BEGIN
  SELECT COUNT(*) AS ArticleCount FROM Article_Department a
  WHERE a.Department_Id = p_Department_Id
    AND NOT EXISTS (SELECT 1 FROM Article_Department b WHERE b.Article_Id = a.Article_Id AND b.Department_Id <> p_Department_Id);
END //

CREATE PROCEDURE spAX_Std_GetReportsConnectedToOneDepartment(p_department_Id INT)
BEGIN
  SELECT r.CustomReport_Id, r.CustomReportName
  FROM CustomReport r JOIN CustomReport_Department a ON a.CustomReport_Id = r.CustomReport_Id
  WHERE a.Department_Id = p_department_Id
    AND NOT EXISTS (SELECT 1 FROM CustomReport_Department b WHERE b.CustomReport_Id = r.CustomReport_Id AND b.Department_Id <> p_department_Id)
  ORDER BY r.CustomReportName;
END //

CREATE PROCEDURE spAX_Std_GetTemplatesConnectedToOneDepartment(p_department_Id INT)
BEGIN
  SELECT t.ReportTemplate_Id, t.Name
  FROM ReportTemplate t JOIN ReportTemplate_Department a ON a.ReportTemplate_Id = t.ReportTemplate_Id
  WHERE a.Department_Id = p_department_Id
    AND NOT EXISTS (SELECT 1 FROM ReportTemplate_Department b WHERE b.ReportTemplate_Id = t.ReportTemplate_Id AND b.Department_Id <> p_department_Id)
  ORDER BY t.Name;
END //

-- Operator stations ------------------------------------------------------------------------------

CREATE PROCEDURE spAX_Std_GetOsesByDepartmentIdAndUserId(p_userId INT, p_depId TEXT)
BEGIN
  SELECT os.OperatorStation_Id, os.Name, os.SortOrderNo, os.Department_Id,
    IF(EXISTS (SELECT 1 FROM Users_Departments ud WHERE ud.User_Id = p_userId AND ud.Department_Id = os.Department_Id), 1, 0) AS UserHasPermissions
  FROM OperatorStation os JOIN Department d ON d.Department_Id = os.Department_Id
  WHERE p_depId IS NULL OR FIND_IN_SET(os.Department_Id, REPLACE(p_depId, ' ', ''))
  ORDER BY d.SortOrderNo, d.Name, os.SortOrderNo, os.Name;
END //

CREATE PROCEDURE OperatorStation_GetAll(p_LoggedinOS TEXT, p_ProdPlaceId INT, p_DepartmentId TEXT)
BEGIN
  SELECT os.*, d.Name AS DepartmentName, d.Site_Id, c.Name AS CalendarName
  FROM OperatorStation os
  JOIN Department d ON d.Department_Id = os.Department_Id
  LEFT JOIN Calendar c ON c.Calendar_Id = os.Calendar_Id
  WHERE (p_LoggedinOS IS NULL OR FIND_IN_SET(os.OperatorStation_Id, REPLACE(p_LoggedinOS, ' ', '')))
    AND (p_ProdPlaceId IS NULL OR os.OperatorStation_Id IN (SELECT OperatorStation_Id FROM ProdPlace WHERE ProdPlace_Id = p_ProdPlaceId))
    AND (p_DepartmentId IS NULL OR FIND_IN_SET(os.Department_Id, REPLACE(p_DepartmentId, ' ', '')))
  ORDER BY d.SortOrderNo, d.Name, os.SortOrderNo, os.Name;
END //

CREATE PROCEDURE OperatorStation_GetAllForDDL(p_LoggedinOS TEXT, p_ProdPlaceId INT, p_DepartmentId INT)
BEGIN
  SELECT os.OperatorStation_Id, os.Name, os.Department_Id
  FROM OperatorStation os JOIN Department d ON d.Department_Id = os.Department_Id
  WHERE (p_LoggedinOS IS NULL OR FIND_IN_SET(os.OperatorStation_Id, REPLACE(p_LoggedinOS, ' ', '')))
    AND (p_ProdPlaceId IS NULL OR os.OperatorStation_Id IN (SELECT OperatorStation_Id FROM ProdPlace WHERE ProdPlace_Id = p_ProdPlaceId))
    AND (p_DepartmentId IS NULL OR os.Department_Id = p_DepartmentId)
  ORDER BY d.SortOrderNo, d.Name, os.SortOrderNo, os.Name;
END //

CREATE PROCEDURE GetOperatorStationByID(p_Id INT)
BEGIN
  SELECT os.*, d.Name AS DepartmentName, d.Site_Id
  FROM OperatorStation os JOIN Department d ON d.Department_Id = os.Department_Id
  WHERE os.OperatorStation_Id = p_Id;
END //

-- Attached only: the station's scrap types in their order. Otherwise every active scrap type
-- (of the department, when one is given) with an Attached flag.
CREATE PROCEDURE spAX_Std_ScrapType_OperatorStation_Get(p_OperatorStation_Id INT, p_AttachedOnly BOOLEAN, p_Department_Id INT)
BEGIN
  SELECT st.ScrapType_Id, st.Name, st.ShortName, st.Color, st.Parent, st.TerminalPoint,
    x.ScrapType_Id IS NOT NULL AS Attached, IFNULL(x.SortOrderNo, st.DefaultSortOrderNo) AS SortOrderNo
  FROM ScrapType st
  LEFT JOIN ScrapType_OperatorStation x ON x.ScrapType_Id = st.ScrapType_Id AND x.OperatorStation_Id = p_OperatorStation_Id
  WHERE IF(p_AttachedOnly, x.ScrapType_Id IS NOT NULL,
           st.Active AND (IFNULL(p_Department_Id, 0) <= 0
             OR EXISTS (SELECT 1 FROM ScrapType_Department y WHERE y.ScrapType_Id = st.ScrapType_Id AND y.Department_Id = p_Department_Id)))
  ORDER BY SortOrderNo, st.Name;
END //

-- Replaces the station's scrap types by the list, in the list's order.
CREATE PROCEDURE spAX_Std_ScrapType_OperatorStation_Insert(p_OperatorStation_Id INT, p_ST_List TEXT)
BEGIN
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  START TRANSACTION;
  DELETE FROM ScrapType_OperatorStation WHERE OperatorStation_Id = p_OperatorStation_Id;
  INSERT INTO ScrapType_OperatorStation (ScrapType_Id, OperatorStation_Id, SortOrderNo)
  SELECT j.Id, p_OperatorStation_Id, MIN(j.No)
  FROM JSON_TABLE(CONCAT('[', TRIM(BOTH ',' FROM IFNULL(p_ST_List, '')), ']'), '$[*]' COLUMNS (No FOR ORDINALITY, Id INT PATH '$')) j
  GROUP BY j.Id;
  COMMIT;
END //

CREATE PROCEDURE spOperatorStationInsert(p_Name VARCHAR(100), p_Department_Id INT, p_Description VARCHAR(400), p_Calendar_Id INT,
  p_Color INT, p_Notes TEXT, p_Server_Id INT, p_ManualOrderHandle BOOLEAN, p_EnableDataImport BOOLEAN, p_EnableDataExport BOOLEAN,
  p_MultipleOrders INT, p_UseStartCounter BOOLEAN, p_Unit VARCHAR(50), p_isTaktUsed BOOLEAN, p_ImpMachineId VARCHAR(100),
  p_MaintSysExternalID VARCHAR(100))
BEGIN
  INSERT INTO OperatorStation (Name, Department_Id, Description, Calendar_Id, Color, Notes, Server_Id, ManualOrderHandle,
    EnableDataImport, EnableDataExport, MultipleOrders, UseStartCounter, Unit, isTaktUsed, ImpMachineId, MaintSysExternalID,
    SortOrderNo, Updated)
  SELECT p_Name, p_Department_Id, p_Description, p_Calendar_Id, p_Color, p_Notes, IFNULL(p_Server_Id, 1), IFNULL(p_ManualOrderHandle, 0),
    IFNULL(p_EnableDataImport, 0), IFNULL(p_EnableDataExport, 0), IFNULL(p_MultipleOrders, 0), IFNULL(p_UseStartCounter, 0), p_Unit,
    IFNULL(p_isTaktUsed, 0), p_ImpMachineId, p_MaintSysExternalID, IFNULL(MAX(SortOrderNo), 0) + 1, NOW(3)
  FROM OperatorStation WHERE Department_Id = p_Department_Id;
  SELECT LAST_INSERT_ID() AS OperatorStation_Id;
END //

-- External ids left out are cleared (the caller leaves them out when empty).
CREATE PROCEDURE spOperatorStationUpdate(p_OperatorStation_Id INT, p_Department_Id INT, p_Name VARCHAR(100), p_Description VARCHAR(400),
  p_Calendar_Id INT, p_Color INT, p_Notes TEXT, p_Server_Id INT, p_ManualOrderHandle BOOLEAN, p_EnableDataImport BOOLEAN,
  p_EnableDataExport BOOLEAN, p_MultipleOrders INT, p_UseStartCounter BOOLEAN, p_Unit VARCHAR(50), p_isTaktUsed BOOLEAN,
  p_ImpMachineId VARCHAR(100), p_MaintSysExternalID VARCHAR(100))
BEGIN
  UPDATE OperatorStation SET Department_Id = p_Department_Id, Name = p_Name, Description = p_Description, Calendar_Id = p_Calendar_Id,
    Color = p_Color, Notes = p_Notes, Server_Id = IFNULL(p_Server_Id, 1), ManualOrderHandle = IFNULL(p_ManualOrderHandle, 0),
    EnableDataImport = IFNULL(p_EnableDataImport, 0), EnableDataExport = IFNULL(p_EnableDataExport, 0),
    MultipleOrders = IFNULL(p_MultipleOrders, 0), UseStartCounter = IFNULL(p_UseStartCounter, 0), Unit = p_Unit,
    isTaktUsed = IFNULL(p_isTaktUsed, 0), ImpMachineId = p_ImpMachineId, MaintSysExternalID = p_MaintSysExternalID, Updated = NOW(3)
  WHERE OperatorStation_Id = p_OperatorStation_Id;
  SELECT COUNT(*) AS Updated FROM OperatorStation WHERE OperatorStation_Id = p_OperatorStation_Id;
END //

-- A station that still has production places or orders is refused by its keys (nothing removed).
CREATE PROCEDURE spOperatorStationDelete(p_OperatorStation_Id INT)
BEGIN
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  START TRANSACTION;
  DELETE FROM ScrapType_OperatorStation WHERE OperatorStation_Id = p_OperatorStation_Id;
  DELETE FROM OperatorStation WHERE OperatorStation_Id = p_OperatorStation_Id;
  COMMIT;
END //

-- The logged-in stations, each with its running order (NULLs when none).
CREATE PROCEDURE spAX_Std_OperatorStationGetWithPresentOrder(p_LogedInOs TEXT)
BEGIN
  SELECT os.OperatorStation_Id, os.Name, os.MultipleOrders, o.Order_Id, o.Order_No, o.ProductNo, o.StartTime
  FROM OperatorStation os JOIN Department d ON d.Department_Id = os.Department_Id
  LEFT JOIN Orders o ON o.OperatorStation_Id = os.OperatorStation_Id AND o.Active = 1 AND o.Completed = 0
  WHERE FIND_IN_SET(os.OperatorStation_Id, REPLACE(p_LogedInOs, ' ', ''))
  ORDER BY d.SortOrderNo, d.Name, os.SortOrderNo, os.Name, o.StartTime;
END //

-- Stations of the user's departments (of the listed ones, when a list is given).
CREATE PROCEDURE spAX_Std_OperatorStation_GetByUser(p_userId INT, p_depId TEXT)
BEGIN
  SELECT os.OperatorStation_Id, os.Name, os.Department_Id, os.SortOrderNo
  FROM OperatorStation os JOIN Department d ON d.Department_Id = os.Department_Id
  JOIN Users_Departments ud ON ud.Department_Id = os.Department_Id AND ud.User_Id = p_userId
  WHERE p_depId IS NULL OR FIND_IN_SET(os.Department_Id, REPLACE(p_depId, ' ', ''))
  ORDER BY d.SortOrderNo, d.Name, os.SortOrderNo, os.Name;
END //

-- The logged-in stations that have orders not yet completed, with their number.
CREATE PROCEDURE spAX_STD_OperatorStation_GetByPlannedOrders(p_LoggedInOS TEXT)
BEGIN
  SELECT os.OperatorStation_Id, os.Name, COUNT(*) AS OrderCount
  FROM OperatorStation os JOIN Department d ON d.Department_Id = os.Department_Id
  JOIN Orders o ON o.OperatorStation_Id = os.OperatorStation_Id AND o.Completed = 0
  WHERE FIND_IN_SET(os.OperatorStation_Id, REPLACE(p_LoggedInOS, ' ', ''))
  GROUP BY os.OperatorStation_Id, os.Name, d.SortOrderNo, d.Name, os.SortOrderNo
  ORDER BY d.SortOrderNo, d.Name, os.SortOrderNo, os.Name;
END //

CREATE PROCEDURE spAx_Std_SaveLoggedInOS(p_LoggedInOS VARCHAR(1000), p_LastLoggedInDp VARCHAR(1000), p_LastLoggedInSite VARCHAR(1000),
  p_userId INT, p_AllOS BOOLEAN)
BEGIN
  UPDATE Users SET LastLoggedInOS = p_LoggedInOS, LastLoggedInDepartments = p_LastLoggedInDp,
    LastLoggedInSites = p_LastLoggedInSite, AllOS = IFNULL(p_AllOS, 0)
  WHERE User_Id = p_userId;
END //

-- Stations and production places in one list (Type 'OS' or 'PP'), of the user's departments when
-- a user is given and of the listed departments when a list is given.
CREATE PROCEDURE spAX_Std_GetOSUnionPP(p_User_id INT, p_DepartmentIds TEXT)
BEGIN
  SELECT u.* FROM Department d JOIN (
    SELECT 'OS' AS Type, os.OperatorStation_Id AS Id, os.Name, os.OperatorStation_Id, CAST(NULL AS INT) AS ProdPlace_Id,
      os.Department_Id, os.SortOrderNo, 0 AS SubOrder
    FROM OperatorStation os
    UNION ALL
    SELECT 'PP', pp.ProdPlace_Id, pp.Name, pp.OperatorStation_Id, pp.ProdPlace_Id, os.Department_Id, os.SortOrderNo, pp.ShowOrder + 1
    FROM ProdPlace pp JOIN OperatorStation os ON os.OperatorStation_Id = pp.OperatorStation_Id
  ) u ON u.Department_Id = d.Department_Id
  WHERE (p_User_id IS NULL OR u.Department_Id IN (SELECT Department_Id FROM Users_Departments WHERE User_Id = p_User_id))
    AND (p_DepartmentIds IS NULL OR FIND_IN_SET(u.Department_Id, REPLACE(p_DepartmentIds, ' ', '')))
  ORDER BY d.SortOrderNo, d.Name, u.SortOrderNo, u.OperatorStation_Id, u.SubOrder, u.Name;
END //

CREATE PROCEDURE sp_Ax_Std_GetOSIdByPPId(p_ProdPlace_Id INT)
BEGIN
  SELECT OperatorStation_Id FROM ProdPlace WHERE ProdPlace_Id = p_ProdPlace_Id;
END //

CREATE PROCEDURE sp_Ax_Std_GetOS(p_OperatorStation_Id INT)
BEGIN
  SELECT * FROM OperatorStation WHERE OperatorStation_Id = p_OperatorStation_Id;
END //

-- The name of another station that already uses the import-machine id (none: no row).
CREATE PROCEDURE sp_Ax_Std_GetOSByImpMachineID(p_Os_Id INT, p_ImpMachineID VARCHAR(100))
BEGIN
  SELECT Name FROM OperatorStation
  WHERE ImpMachineId = p_ImpMachineID AND OperatorStation_Id <> IFNULL(p_Os_Id, -1)
  ORDER BY OperatorStation_Id LIMIT 1;
END //

-- The contact user of the station's department.
CREATE PROCEDURE spGetContactInfo(p_OSId INT)
BEGIN
  SELECT d.Department_Id, d.Name AS DepartmentName, u.User_Id, u.UserName, u.UserFirstName, u.UserLastName, u.UserEmail, u.UserPhone
  FROM OperatorStation os
  JOIN Department d ON d.Department_Id = os.Department_Id
  JOIN Users u ON u.User_Id = d.ContactUser_Id
  WHERE os.OperatorStation_Id = p_OSId;
END //

-- Production places and operator-maintenance tasks ----------------------------------------------

CREATE PROCEDURE ProdPlace_GetAll(p_LoggedinOS TEXT, p_OperatorStation_Id INT, p_DepartmentId INT)
BEGIN
  SELECT pp.*, os.Name AS OperatorStationName, os.Department_Id
  FROM ProdPlace pp JOIN OperatorStation os ON os.OperatorStation_Id = pp.OperatorStation_Id
  JOIN Department d ON d.Department_Id = os.Department_Id
  WHERE (p_LoggedinOS IS NULL OR FIND_IN_SET(pp.OperatorStation_Id, REPLACE(p_LoggedinOS, ' ', '')))
    AND (p_OperatorStation_Id IS NULL OR pp.OperatorStation_Id = p_OperatorStation_Id)
    AND (p_DepartmentId IS NULL OR os.Department_Id = p_DepartmentId)
  ORDER BY d.SortOrderNo, d.Name, os.SortOrderNo, os.Name, pp.ShowOrder, pp.Name;
END //

CREATE PROCEDURE ProdPlace_GetAllForDDL(p_LoggedinOS TEXT, p_OperatorStation_Id INT, p_MultipleOrders INT, p_DepartmentId TEXT)
BEGIN
  SELECT pp.ProdPlace_Id, pp.Name, pp.OperatorStation_Id
  FROM ProdPlace pp JOIN OperatorStation os ON os.OperatorStation_Id = pp.OperatorStation_Id
  JOIN Department d ON d.Department_Id = os.Department_Id
  WHERE (p_LoggedinOS IS NULL OR FIND_IN_SET(pp.OperatorStation_Id, REPLACE(p_LoggedinOS, ' ', '')))
    AND (p_OperatorStation_Id IS NULL OR pp.OperatorStation_Id = p_OperatorStation_Id)
    AND (p_MultipleOrders IS NULL OR os.MultipleOrders = p_MultipleOrders)
    AND (p_DepartmentId IS NULL OR FIND_IN_SET(os.Department_Id, REPLACE(p_DepartmentId, ' ', '')))
  ORDER BY d.SortOrderNo, d.Name, os.SortOrderNo, os.Name, pp.ShowOrder, pp.Name;
END //

CREATE PROCEDURE GetProdPlaceByID(p_Id INT)
BEGIN
  SELECT pp.*, os.Name AS OperatorStationName, os.Department_Id
  FROM ProdPlace pp JOIN OperatorStation os ON os.OperatorStation_Id = pp.OperatorStation_Id
  WHERE pp.ProdPlace_Id = p_Id;
END //

-- For each listed production place, the number of its active OM tasks.
CREATE PROCEDURE spAX_Std_GetPPHasOmTasks(p_PPIDs TEXT)
BEGIN
  SELECT pp.ProdPlace_Id AS ID, COUNT(t.Task_Id) AS Task_Count
  FROM ProdPlace pp LEFT JOIN OMTask t ON t.ProdPlace_Id = pp.ProdPlace_Id AND t.Active = 1
  WHERE FIND_IN_SET(pp.ProdPlace_Id, REPLACE(p_PPIDs, ' ', ''))
  GROUP BY pp.ProdPlace_Id;
END //

-- Attached only: the production place's downtime types in their order. Otherwise every active
-- downtime type (of the station's department, when a station is given) with an Attached flag.
CREATE PROCEDURE GetProdPlaceDTTypes(p_ProdPlace_Id INT, p_AttachedOnly BOOLEAN, p_OS_Id INT)
BEGIN
  SELECT dt.DTType_Id, dt.DTTypeName, dt.ShortName, dt.Parent, dt.TerminalPoint, dt.Color, dt.DTTypeGroup_Id,
    x.DTType_Id IS NOT NULL AS Attached, IFNULL(x.SortOrderNo, 0) AS SortOrderNo
  FROM DowntimeType dt
  LEFT JOIN DTType_ProdPlace x ON x.DTType_Id = dt.DTType_Id AND x.ProdPlace_Id = p_ProdPlace_Id
  WHERE IF(p_AttachedOnly, x.DTType_Id IS NOT NULL,
           dt.Active AND (IFNULL(p_OS_Id, 0) <= 0
             OR EXISTS (SELECT 1 FROM DTType_Department y JOIN OperatorStation os ON os.Department_Id = y.Department_Id
                        WHERE y.DTType_Id = dt.DTType_Id AND os.OperatorStation_Id = p_OS_Id)))
  ORDER BY SortOrderNo, dt.DTTypeName;
END //

-- Replaces the production place's downtime types by the list, in the list's order; returns them.
CREATE PROCEDURE SaveProdPlaceDTTypes(p_ProdPlace_Id INT, p_DTT_List TEXT)
BEGIN
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  START TRANSACTION;
  DELETE FROM DTType_ProdPlace WHERE ProdPlace_Id = p_ProdPlace_Id;
  INSERT INTO DTType_ProdPlace (DTType_Id, ProdPlace_Id, SortOrderNo)
  SELECT j.Id, p_ProdPlace_Id, MIN(j.No)
  FROM JSON_TABLE(CONCAT('[', TRIM(BOTH ',' FROM IFNULL(p_DTT_List, '')), ']'), '$[*]' COLUMNS (No FOR ORDINALITY, Id INT PATH '$')) j
  GROUP BY j.Id;
  COMMIT;
  SELECT DTType_Id, SortOrderNo FROM DTType_ProdPlace WHERE ProdPlace_Id = p_ProdPlace_Id ORDER BY SortOrderNo;
END //

CREATE PROCEDURE spProdPlaceInsert(p_Name VARCHAR(100), p_OperatorStation_Id INT, p_Description VARCHAR(400), p_Color INT, p_Notes TEXT,
  p_UserId VARCHAR(20), p_OPEfficiency DOUBLE, p_ScrappedGoalKass DOUBLE, p_ScrappedGoalSec DOUBLE, p_GoalPrc DOUBLE, p_OEEGoal DOUBLE,
  p_MachineHourCost DOUBLE, p_DownTimeHourCost DOUBLE, p_TechnicalAvailability DOUBLE, p_Now DATETIME(3), p_ShowOrder INT,
  p_DTOnumber INT, p_DelayCounter DOUBLE, p_ShortDelayCounter DOUBLE, p_FixedCT DOUBLE, p_StartDelayCounter DOUBLE,
  p_DelayAlarm DOUBLE, p_ShortDelayAlarm DOUBLE, p_StartDelayAlarm DOUBLE)
BEGIN
  INSERT INTO ProdPlace (Name, OperatorStation_Id, Description, Color, Notes, OPEfficiency, ScrappedGoalKass, ScrappedGoalSec, GoalPrc,
    OEEGoal, MachineHourCost, DownTimeHourCost, TechnicalAvailability, ShowOrder, DTOnumber, DelayCounter, ShortDelayCounter, FixedCT,
    StartDelayCounter, DelayAlarm, ShortDelayAlarm, StartDelayAlarm, UpdatedBy, Updated)
  SELECT p_Name, p_OperatorStation_Id, p_Description, p_Color, p_Notes, IFNULL(p_OPEfficiency, 0), IFNULL(p_ScrappedGoalKass, 0),
    IFNULL(p_ScrappedGoalSec, 0), IFNULL(p_GoalPrc, 0), IFNULL(p_OEEGoal, 0), IFNULL(p_MachineHourCost, 0), IFNULL(p_DownTimeHourCost, 0),
    IFNULL(p_TechnicalAvailability, 0), IFNULL(p_ShowOrder, IFNULL(MAX(ShowOrder), 0) + 1), p_DTOnumber, p_DelayCounter, p_ShortDelayCounter,
    p_FixedCT, p_StartDelayCounter, p_DelayAlarm, p_ShortDelayAlarm, p_StartDelayAlarm, NULLIF(p_UserId, ''), IFNULL(p_Now, NOW(3))
  FROM ProdPlace WHERE OperatorStation_Id = p_OperatorStation_Id;
  SELECT LAST_INSERT_ID() AS ProdPlace_Id;
END //

-- Counters and alarms left out keep their values.
CREATE PROCEDURE spProdPlaceUpdate(p_ProdPlace_Id INT, p_OperatorStation_Id INT, p_Name VARCHAR(100), p_Description VARCHAR(400),
  p_Color INT, p_Notes TEXT, p_UserId VARCHAR(20), p_OPEfficiency DOUBLE, p_ScrappedGoalKass DOUBLE, p_ScrappedGoalSec DOUBLE,
  p_GoalPrc DOUBLE, p_OEEGoal DOUBLE, p_MachineHourCost DOUBLE, p_DownTimeHourCost DOUBLE, p_TechnicalAvailability DOUBLE,
  p_Now DATETIME(3), p_ShowOrder INT, p_DTOnumber INT, p_DelayCounter DOUBLE, p_ShortDelayCounter DOUBLE, p_FixedCT DOUBLE,
  p_StartDelayCounter DOUBLE, p_DelayAlarm DOUBLE, p_ShortDelayAlarm DOUBLE, p_StartDelayAlarm DOUBLE)
BEGIN
  UPDATE ProdPlace SET OperatorStation_Id = p_OperatorStation_Id, Name = p_Name, Description = p_Description, Color = p_Color,
    Notes = p_Notes, OPEfficiency = IFNULL(p_OPEfficiency, 0), ScrappedGoalKass = IFNULL(p_ScrappedGoalKass, 0),
    ScrappedGoalSec = IFNULL(p_ScrappedGoalSec, 0), GoalPrc = IFNULL(p_GoalPrc, 0), OEEGoal = IFNULL(p_OEEGoal, 0),
    MachineHourCost = IFNULL(p_MachineHourCost, 0), DownTimeHourCost = IFNULL(p_DownTimeHourCost, 0),
    TechnicalAvailability = IFNULL(p_TechnicalAvailability, 0), ShowOrder = IFNULL(p_ShowOrder, ShowOrder), DTOnumber = p_DTOnumber,
    DelayCounter = IFNULL(p_DelayCounter, DelayCounter), ShortDelayCounter = IFNULL(p_ShortDelayCounter, ShortDelayCounter),
    FixedCT = IFNULL(p_FixedCT, FixedCT), StartDelayCounter = IFNULL(p_StartDelayCounter, StartDelayCounter),
    DelayAlarm = IFNULL(p_DelayAlarm, DelayAlarm), ShortDelayAlarm = IFNULL(p_ShortDelayAlarm, ShortDelayAlarm),
    StartDelayAlarm = IFNULL(p_StartDelayAlarm, StartDelayAlarm), UpdatedBy = NULLIF(p_UserId, ''), Updated = IFNULL(p_Now, NOW(3))
  WHERE ProdPlace_Id = p_ProdPlace_Id;
  SELECT COUNT(*) AS Updated FROM ProdPlace WHERE ProdPlace_Id = p_ProdPlace_Id;
END //

-- A production place that still has downtime occasions is refused by its key (nothing removed).
CREATE PROCEDURE spProdPlaceDelete(p_ProdPlace_Id INT)
BEGIN
  DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
  START TRANSACTION;
  DELETE FROM DTType_ProdPlace WHERE ProdPlace_Id = p_ProdPlace_Id;
  DELETE FROM OMTask WHERE ProdPlace_Id = p_ProdPlace_Id;
  DELETE FROM ProdPlace WHERE ProdPlace_Id = p_ProdPlace_Id;
  COMMIT;
END //

-- Production places of the logged-in stations, each with its ongoing manual downtime (MDT), of
-- the given downtime type when one is given (NULLs when none).
CREATE PROCEDURE spAx_Std_ProdPlaceGetMDT(p_loggedInOs TEXT, p_mdtType INT)
BEGIN
  SELECT pp.ProdPlace_Id, pp.Name, pp.OperatorStation_Id, o.DTOccasion_Id, o.BeginTime, x.DTType_Id
  FROM ProdPlace pp JOIN OperatorStation os ON os.OperatorStation_Id = pp.OperatorStation_Id
  JOIN Department d ON d.Department_Id = os.Department_Id
  LEFT JOIN DowntimeOccasion o ON o.ProdPlace_Id = pp.ProdPlace_Id AND o.IsMDT = 1 AND o.EndTime IS NULL
    AND (IFNULL(p_mdtType, 0) = 0 OR EXISTS (SELECT 1 FROM DTType_DTOccasion y WHERE y.DTOccasion_Id = o.DTOccasion_Id AND y.DTType_Id = p_mdtType))
  LEFT JOIN DTType_DTOccasion x ON x.DTOccasion_Id = o.DTOccasion_Id
  WHERE IFNULL(p_loggedInOs, '') = '' OR FIND_IN_SET(pp.OperatorStation_Id, REPLACE(p_loggedInOs, ' ', ''))
  ORDER BY d.SortOrderNo, d.Name, os.SortOrderNo, os.Name, pp.ShowOrder, pp.Name;
END //

-- The configuration of the production place's modules of the type.
CREATE PROCEDURE spAx_std_GetAXSModuleConfiguration(p_ModuleType VARCHAR(100), p_ProdPlaceId VARCHAR(255))
BEGIN
  SELECT m.Id AS ModuleId, m.ModuleType, m.Name AS ModuleName, c.ParameterId, c.Value
  FROM AXS_Module m JOIN AXS_Module_Configuration c ON c.ModuleId = m.Id
  WHERE m.ModuleType = p_ModuleType
    AND EXISTS (SELECT 1 FROM AXS_Module_Configuration p WHERE p.ModuleId = m.Id AND p.ParameterId = '1.PRODPLACE_ID' AND p.Value = p_ProdPlaceId)
  ORDER BY m.Id, c.ParameterId;
END //

CREATE PROCEDURE spAx_Std_GetProdPlaceCount()
BEGIN
  SELECT COUNT(*) AS ProdPlaceCount FROM ProdPlace;
END //

CREATE PROCEDURE spAx_Std_ProdplaceGetByOsId(p_Os_id INT)
BEGIN
  SELECT ProdPlace_Id FROM ProdPlace WHERE OperatorStation_Id = p_Os_id ORDER BY ShowOrder, ProdPlace_Id LIMIT 1;
END //

-- All OM tasks connected to the production place, active or not.
CREATE PROCEDURE spAx_Std_GetConnectedToPpOTCount(p_ppId INT)
BEGIN
  SELECT COUNT(*) AS TaskCount FROM OMTask WHERE ProdPlace_Id = p_ppId;
END //

CREATE PROCEDURE spAX_std_GetTaskNums(p_TaskIDs TEXT)
BEGIN
  SELECT Name FROM OMTask WHERE FIND_IN_SET(Task_Id, REPLACE(p_TaskIDs, ' ', '')) ORDER BY Task_Id;
END //

DELIMITER ;
