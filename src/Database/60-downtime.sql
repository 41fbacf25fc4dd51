-- Downtime: loss types, downtime groups and types, downtime occasions, ApiPro announcement results.

-- Loss types are fixed (the code asks for loss type 1 by id); only their colour changes.
CREATE TABLE LossType (
  LossType_Id INT NOT NULL PRIMARY KEY,
  LossTypeDescription VARCHAR(100) NOT NULL,  -- localization key
  Color INT NULL
);
INSERT INTO LossType (LossType_Id, LossTypeDescription, Color) VALUES
  (1, 'cLossTypeAvailability', 255),
  (2, 'cLossTypePerformance', 65535),
  (3, 'cLossTypeQuality', 16711680);

CREATE TABLE DTTypeGroup (
  DTTypeGroup_Id INT AUTO_INCREMENT PRIMARY KEY,
  DTTypeGroupName VARCHAR(100) NOT NULL,
  DTTypeGrDescription VARCHAR(400) NULL,
  Color INT NULL,
  LossType_Id INT NOT NULL,
  isProduction BOOLEAN NOT NULL DEFAULT 0,
  IsDefault BOOLEAN NOT NULL DEFAULT 0,
  CONSTRAINT FK_DTTypeGroup_LossType FOREIGN KEY (LossType_Id) REFERENCES LossType (LossType_Id)
);

CREATE TABLE DowntimeType (
  DTType_Id INT AUTO_INCREMENT PRIMARY KEY,
  DTTypeName VARCHAR(100) NOT NULL,
  ShortName VARCHAR(50) NULL,
  ERPCode VARCHAR(100) NULL,
  Barcode VARCHAR(100) NULL,
  DTTypeGroup_Id INT NULL,
  Parent INT NOT NULL DEFAULT 0,              -- 0: root
  TerminalPoint BOOLEAN NOT NULL DEFAULT 1,   -- 0: category
  DTTypeLevel INT NOT NULL DEFAULT 0,
  fltIndex VARCHAR(50) NULL,
  EquipmentDT SMALLINT NOT NULL DEFAULT 0,    -- > 0: equipment downtime
  Direct BOOLEAN NOT NULL DEFAULT 0,
  MustHaveNote BOOLEAN NOT NULL DEFAULT 0,
  IgnoreTeamChange BOOLEAN NOT NULL DEFAULT 0,
  Color INT NULL,
  Notes TEXT NULL,
  Tooltip VARCHAR(400) NULL,
  Active BOOLEAN NOT NULL DEFAULT 1,
  UpdatedBy INT NULL,
  Updated DATETIME(3) NULL,
  CONSTRAINT FK_DowntimeType_Group FOREIGN KEY (DTTypeGroup_Id) REFERENCES DTTypeGroup (DTTypeGroup_Id),
  KEY IX_DowntimeType_Barcode (Barcode)
);

CREATE TABLE DTType_Department (
  DTType_Id INT NOT NULL,
  Department_Id INT NOT NULL,
  PRIMARY KEY (DTType_Id, Department_Id),
  CONSTRAINT FK_DTType_Department_Type FOREIGN KEY (DTType_Id) REFERENCES DowntimeType (DTType_Id),
  CONSTRAINT FK_DTType_Department_Department FOREIGN KEY (Department_Id) REFERENCES Department (Department_Id)
);

CREATE TABLE DTType_ProdPlace (
  DTType_Id INT NOT NULL,
  ProdPlace_Id INT NOT NULL,
  SortOrderNo INT NOT NULL DEFAULT 0,
  PRIMARY KEY (DTType_Id, ProdPlace_Id),
  CONSTRAINT FK_DTType_ProdPlace_Type FOREIGN KEY (DTType_Id) REFERENCES DowntimeType (DTType_Id),
  CONSTRAINT FK_DTType_ProdPlace_PP FOREIGN KEY (ProdPlace_Id) REFERENCES ProdPlace (ProdPlace_Id)
);

-- A stop on a production place. Must not get an OperatorStation_Id column (the given SQL
-- names operatorStation_id unqualified next to ProdPlace); Order_No is read as order_no.
CREATE TABLE DowntimeOccasion (
  DTOccasion_Id INT AUTO_INCREMENT PRIMARY KEY,
  ProdPlace_Id INT NOT NULL,
  BeginTime DATETIME(3) NOT NULL,
  EndTime DATETIME(3) NULL,                   -- NULL: ongoing
  Updated DATETIME(3) NOT NULL,               -- concurrency token
  Order_No VARCHAR(100) NULL,
  Order_Id INT NULL,
  Flag SMALLINT NOT NULL DEFAULT 0,           -- 0: uncoded
  Color INT NULL,
  Notes TEXT NULL,
  Improvements TEXT NULL,
  CodedBy INT NULL,
  IsMDT BOOLEAN NOT NULL DEFAULT 0,           -- manual downtime (pause/cease)
  ExportStatus INT NOT NULL DEFAULT 0,        -- set when exported to a maintenance system
  DtoIsNotConfirmed BOOLEAN NOT NULL DEFAULT 0,
  MaintSysToBeExported BOOLEAN NOT NULL DEFAULT 0,
  CONSTRAINT FK_DowntimeOccasion_PP FOREIGN KEY (ProdPlace_Id) REFERENCES ProdPlace (ProdPlace_Id),
  CONSTRAINT FK_DowntimeOccasion_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id),
  KEY IX_DowntimeOccasion_PP_Time (ProdPlace_Id, BeginTime),
  KEY IX_DowntimeOccasion_Open (EndTime)
);

-- The type an occasion is coded with (0..1 per occasion).
CREATE TABLE DTType_DTOccasion (
  DTOccasion_Id INT NOT NULL PRIMARY KEY,
  DTType_Id INT NOT NULL,
  CONSTRAINT FK_DTType_DTOccasion_Occasion FOREIGN KEY (DTOccasion_Id) REFERENCES DowntimeOccasion (DTOccasion_Id) ON DELETE CASCADE,
  CONSTRAINT FK_DTType_DTOccasion_Type FOREIGN KEY (DTType_Id) REFERENCES DowntimeType (DTType_Id)
);

-- Result of announcing an occasion to ApiPro: the work-order id, or 'Fail: <message>'.
CREATE TABLE ApiProAnnouncementResult (
  DTOccasion_Id INT NOT NULL PRIMARY KEY,
  Result VARCHAR(1000) NOT NULL,
  Saved DATETIME(3) NOT NULL,
  CONSTRAINT FK_ApiProAnnouncementResult_Occasion FOREIGN KEY (DTOccasion_Id) REFERENCES DowntimeOccasion (DTOccasion_Id) ON DELETE CASCADE
);

DELIMITER //

-- ---------------------------------------------------------------- downtime types

-- The catalogue. isAll: every type, inactive ones too. Otherwise active types, filtered by whatever is
-- sent: logged-in stations (id list), one station, departments (id list), one production place, one
-- group; types of production groups (isProduction) only with getAllGroups.
CREATE PROCEDURE DowntimeType_GetAll(p_LoggedinOS VARCHAR(4000), p_OperatorStation_Id INT, p_Departments VARCHAR(4000),
    p_ProdPlaceId INT, p_DTtypeGroup INT, p_isAll BOOLEAN, p_getAllGroups INT)
BEGIN
    SELECT t.*, g.DTTypeGroupName, g.LossType_Id
    FROM DowntimeType t LEFT JOIN DTTypeGroup g ON g.DTTypeGroup_Id = t.DTTypeGroup_Id
    WHERE IFNULL(p_isAll, 0) = 1
       OR (t.Active = 1
           AND (IFNULL(p_getAllGroups, 0) = 1 OR IFNULL(g.isProduction, 0) = 0)
           AND (p_DTtypeGroup IS NULL OR t.DTTypeGroup_Id = p_DTtypeGroup)
           AND (IFNULL(p_Departments, '') = '' OR EXISTS (SELECT 1 FROM DTType_Department d
                WHERE d.DTType_Id = t.DTType_Id AND FIND_IN_SET(d.Department_Id, REPLACE(p_Departments, ' ', ''))))
           AND (p_LoggedinOS IS NULL AND p_OperatorStation_Id IS NULL AND p_ProdPlaceId IS NULL
                OR EXISTS (SELECT 1 FROM DTType_ProdPlace x JOIN ProdPlace pp ON pp.ProdPlace_Id = x.ProdPlace_Id
                    WHERE x.DTType_Id = t.DTType_Id
                      AND (p_ProdPlaceId IS NULL OR pp.ProdPlace_Id = p_ProdPlaceId)
                      AND (p_OperatorStation_Id IS NULL OR pp.OperatorStation_Id = p_OperatorStation_Id)
                      AND (p_LoggedinOS IS NULL OR FIND_IN_SET(pp.OperatorStation_Id, REPLACE(p_LoggedinOS, ' ', ''))))));
END //

-- Active terminal types (no categories) for drop-downs, with the filters of DowntimeType_GetAll.
CREATE PROCEDURE DowntimeType_GetAllForDDL(p_LoggedinOS VARCHAR(4000), p_OperatorStation_Id INT, p_DepartmentId INT,
    p_ProdPlaceId INT, p_DTTypeGroup_id INT)
BEGIN
    SELECT t.DTType_Id, t.DTTypeName, t.ShortName, t.DTTypeGroup_Id, t.Color
    FROM DowntimeType t
    WHERE t.Active = 1 AND t.TerminalPoint = 1
      AND (p_DTTypeGroup_id IS NULL OR t.DTTypeGroup_Id = p_DTTypeGroup_id)
      AND (p_DepartmentId IS NULL OR EXISTS (SELECT 1 FROM DTType_Department d
           WHERE d.DTType_Id = t.DTType_Id AND d.Department_Id = p_DepartmentId))
      AND (p_LoggedinOS IS NULL AND p_OperatorStation_Id IS NULL AND p_ProdPlaceId IS NULL
           OR EXISTS (SELECT 1 FROM DTType_ProdPlace x JOIN ProdPlace pp ON pp.ProdPlace_Id = x.ProdPlace_Id
               WHERE x.DTType_Id = t.DTType_Id
                 AND (p_ProdPlaceId IS NULL OR pp.ProdPlace_Id = p_ProdPlaceId)
                 AND (p_OperatorStation_Id IS NULL OR pp.OperatorStation_Id = p_OperatorStation_Id)
                 AND (p_LoggedinOS IS NULL OR FIND_IN_SET(pp.OperatorStation_Id, REPLACE(p_LoggedinOS, ' ', '')))));
END //

CREATE PROCEDURE spAx_Std_DowntimeType_GetLossType1()
BEGIN
    SELECT t.DTType_Id, t.DTTypeName, t.ShortName, t.DTTypeGroup_Id, g.DTTypeGroupName, t.Color
    FROM DowntimeType t JOIN DTTypeGroup g ON g.DTTypeGroup_Id = t.DTTypeGroup_Id
    WHERE g.LossType_Id = 1 AND t.Active = 1
    ORDER BY t.DTTypeName;
END //

-- Categories (TerminalPoint 0) of the listed departments; all categories when no list is given.
CREATE PROCEDURE GetDTTypeCategories(p_Departments VARCHAR(4000))
BEGIN
    SELECT t.DTType_Id, t.DTTypeName, t.Parent, t.DTTypeLevel
    FROM DowntimeType t
    WHERE t.TerminalPoint = 0 AND t.Active = 1
      AND (IFNULL(p_Departments, '') = '' OR EXISTS (SELECT 1 FROM DTType_Department d
           WHERE d.DTType_Id = t.DTType_Id AND FIND_IN_SET(d.Department_Id, REPLACE(p_Departments, ' ', ''))));
END //

-- The categories a type can be moved under: not the type itself nor any of its descendants.
CREATE PROCEDURE spAX_Std_DTTypeCategories_GetWithoutChilds(p_Departments VARCHAR(4000), p_DTType_Id INT)
BEGIN
    WITH RECURSIVE sub AS (
        SELECT DTType_Id FROM DowntimeType WHERE DTType_Id = p_DTType_Id
        UNION ALL
        SELECT c.DTType_Id FROM DowntimeType c JOIN sub ON c.Parent = sub.DTType_Id)
    SELECT t.DTType_Id, t.DTTypeName, t.Parent, t.DTTypeLevel
    FROM DowntimeType t
    WHERE t.TerminalPoint = 0 AND t.Active = 1
      AND t.DTType_Id NOT IN (SELECT DTType_Id FROM sub)
      AND (IFNULL(p_Departments, '') = '' OR EXISTS (SELECT 1 FROM DTType_Department d
           WHERE d.DTType_Id = t.DTType_Id AND FIND_IN_SET(d.Department_Id, REPLACE(p_Departments, ' ', ''))));
END //

-- The five types most often coded on the place up to now, optionally only codings by one user.
CREATE PROCEDURE Get5MostCommonDTTypes(p_ProdPlace_id INT, p_Now DATETIME(3), p_FilterByUserID INT)
BEGIN
    SELECT t.DTType_Id, t.DTTypeName, t.ShortName, t.Color, COUNT(*) AS Occasions
    FROM DowntimeOccasion o
    JOIN DTType_DTOccasion c ON c.DTOccasion_Id = o.DTOccasion_Id
    JOIN DowntimeType t ON t.DTType_Id = c.DTType_Id
    WHERE o.ProdPlace_Id = p_ProdPlace_id AND o.BeginTime <= p_Now
      AND (p_FilterByUserID IS NULL OR o.CodedBy = p_FilterByUserID)
    GROUP BY t.DTType_Id, t.DTTypeName, t.ShortName, t.Color
    ORDER BY COUNT(*) DESC, t.DTTypeName
    LIMIT 5;
END //

-- Returns the new type's id. A group id 0 means no group.
CREATE PROCEDURE spDTTypeInsert(p_DTTypeName VARCHAR(100), p_EquipmentDT INT, p_Notes TEXT, p_Now DATETIME(3), p_UserId INT,
    p_Color INT, p_DTTypeGroup_Id INT, p_Parent INT, p_TerminalPoint BOOLEAN, p_Direct BOOLEAN, p_ShortName VARCHAR(50),
    p_ERPCode VARCHAR(100), p_MustHaveNote BOOLEAN, p_IgnoreTeamChange BOOLEAN, p_fltIndex VARCHAR(50),
    p_Tooltip VARCHAR(400), p_DTTypeLevel INT)
BEGIN
    INSERT INTO DowntimeType (DTTypeName, EquipmentDT, Notes, Color, DTTypeGroup_Id, Parent, TerminalPoint, Direct, ShortName,
        ERPCode, MustHaveNote, IgnoreTeamChange, fltIndex, Tooltip, DTTypeLevel, UpdatedBy, Updated)
    VALUES (p_DTTypeName, IFNULL(p_EquipmentDT, 0), p_Notes, p_Color, NULLIF(p_DTTypeGroup_Id, 0), IFNULL(p_Parent, 0),
        IFNULL(p_TerminalPoint, 1), IFNULL(p_Direct, 0), p_ShortName, p_ERPCode, IFNULL(p_MustHaveNote, 0),
        IFNULL(p_IgnoreTeamChange, 0), p_fltIndex, p_Tooltip, IFNULL(p_DTTypeLevel, 0), p_UserId, p_Now);
    SELECT CAST(LAST_INSERT_ID() AS INT) AS DTType_Id;
END //

-- Returns the number of updated types (0: no such type).
CREATE PROCEDURE spDTTypeUpdate(p_Now DATETIME(3), p_DTType_Id INT, p_UserId INT, p_Parent INT, p_DTTypeName VARCHAR(100),
    p_EquipmentDT INT, p_Notes TEXT, p_Color INT, p_DTTypeGroup_Id INT, p_TerminalPoint BOOLEAN, p_Direct BOOLEAN,
    p_ShortName VARCHAR(50), p_ERPCode VARCHAR(100), p_MustHaveNote BOOLEAN, p_fltIndex VARCHAR(50), p_Tooltip VARCHAR(400),
    p_DTTypeLevel INT, p_IgnoreTeamChange BOOLEAN)
BEGIN
    UPDATE DowntimeType
    SET Parent = IFNULL(p_Parent, 0), DTTypeName = p_DTTypeName, EquipmentDT = IFNULL(p_EquipmentDT, 0), Notes = p_Notes,
        Color = p_Color, DTTypeGroup_Id = NULLIF(p_DTTypeGroup_Id, 0), TerminalPoint = IFNULL(p_TerminalPoint, 1),
        Direct = IFNULL(p_Direct, 0), ShortName = p_ShortName, ERPCode = p_ERPCode, MustHaveNote = IFNULL(p_MustHaveNote, 0),
        fltIndex = p_fltIndex, Tooltip = p_Tooltip, DTTypeLevel = IFNULL(p_DTTypeLevel, 0),
        IgnoreTeamChange = IFNULL(p_IgnoreTeamChange, 0), UpdatedBy = p_UserId, Updated = p_Now
    WHERE DTType_Id = p_DTType_Id;
    SELECT CAST(ROW_COUNT() AS INT) AS Updated;
END //

-- Detaches the type from the listed departments; when no department keeps it (or no list is given)
-- the type itself goes. A type still used by occasions can't be deleted (the foreign key refuses);
-- then nothing changes, its departments and places included.
CREATE PROCEDURE spAX_Std_DowntimeType_Delete(p_DTType_Id INT, p_Departments VARCHAR(4000))
BEGIN
    DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN ROLLBACK; RESIGNAL; END;
    START TRANSACTION;
    DELETE FROM DTType_Department WHERE DTType_Id = p_DTType_Id
        AND (IFNULL(p_Departments, '') = '' OR FIND_IN_SET(Department_Id, REPLACE(p_Departments, ' ', '')));
    IF NOT EXISTS (SELECT 1 FROM DTType_Department WHERE DTType_Id = p_DTType_Id) THEN
        DELETE FROM DTType_ProdPlace WHERE DTType_Id = p_DTType_Id;
        DELETE FROM DowntimeType WHERE DTType_Id = p_DTType_Id;
    END IF;
    COMMIT;
END //

-- Replaces the type's departments with the listed ones.
CREATE PROCEDURE spDowntimeType_DepartmentsInsert(p_DTType_Id INT, p_Departments VARCHAR(4000))
BEGIN
    DELETE FROM DTType_Department WHERE DTType_Id = p_DTType_Id;
    INSERT INTO DTType_Department (DTType_Id, Department_Id)
    SELECT DISTINCT p_DTType_Id, j.Id
    FROM JSON_TABLE(CONCAT('[', IFNULL(p_Departments, ''), ']'), '$[*]' COLUMNS (Id INT PATH '$')) j;
END //

CREATE PROCEDURE spAX_Std_DTType_GetByProdplace(p_PPId INT)
BEGIN
    SELECT t.DTType_Id, t.DTTypeName, t.ShortName, t.Parent, t.TerminalPoint, t.DTTypeGroup_Id, t.Color, x.SortOrderNo
    FROM DTType_ProdPlace x JOIN DowntimeType t ON t.DTType_Id = x.DTType_Id
    WHERE x.ProdPlace_Id = p_PPId
    ORDER BY x.SortOrderNo, t.DTTypeName;
END //

-- Connects the type to the listed places at the given position (existing connections move there).
CREATE PROCEDURE spAX_Std_DTType_AttachProductPlaces(p_newPosition INT, p_dtType INT, p_prodPlacesSelection VARCHAR(4000))
BEGIN
    INSERT INTO DTType_ProdPlace (DTType_Id, ProdPlace_Id, SortOrderNo)
    SELECT DISTINCT p_dtType, j.Id, IFNULL(p_newPosition, 0)
    FROM JSON_TABLE(CONCAT('[', IFNULL(p_prodPlacesSelection, ''), ']'), '$[*]' COLUMNS (Id INT PATH '$')) j
    ON DUPLICATE KEY UPDATE SortOrderNo = IFNULL(p_newPosition, 0);
END //

-- Adds and/or removes place connections; the type's remaining connections get the position.
CREATE PROCEDURE spAX_Std_DTType_UpdatePPConnection(p_newPosition INT, p_dtType INT, p_addPPList VARCHAR(4000),
    p_removePPList VARCHAR(4000))
BEGIN
    DELETE FROM DTType_ProdPlace WHERE DTType_Id = p_dtType AND FIND_IN_SET(ProdPlace_Id, REPLACE(p_removePPList, ' ', ''));
    CALL spAX_Std_DTType_AttachProductPlaces(p_newPosition, p_dtType, p_addPPList);
    UPDATE DTType_ProdPlace SET SortOrderNo = IFNULL(p_newPosition, 0) WHERE DTType_Id = p_dtType;
END //

-- The children of a type (0: the roots) on a place: categories, and terminal types connected to the place.
CREATE PROCEDURE spAx_Std_DtTypes_Get(p_ppId INT, p_parentId INT)
BEGIN
    SELECT t.DTType_Id, t.DTTypeName, t.ShortName, t.Parent, t.TerminalPoint, t.Color, t.MustHaveNote, x.SortOrderNo
    FROM DowntimeType t LEFT JOIN DTType_ProdPlace x ON x.DTType_Id = t.DTType_Id AND x.ProdPlace_Id = p_ppId
    WHERE t.Active = 1 AND t.Parent = IFNULL(p_parentId, 0) AND (t.TerminalPoint = 0 OR x.ProdPlace_Id IS NOT NULL)
    ORDER BY t.TerminalPoint, x.SortOrderNo, t.DTTypeName;
END //

-- Terminal types of a place whose name or short name contains the text.
CREATE PROCEDURE spAx_Std_GetDTTypesByFilter(p_ProdPlace_id INT, p_filter VARCHAR(200))
BEGIN
    SELECT t.DTType_Id, t.DTTypeName, t.ShortName, t.Parent, t.Color, t.MustHaveNote, x.SortOrderNo
    FROM DTType_ProdPlace x JOIN DowntimeType t ON t.DTType_Id = x.DTType_Id
    WHERE x.ProdPlace_Id = p_ProdPlace_id AND t.Active = 1 AND t.TerminalPoint = 1
      AND (t.DTTypeName LIKE CONCAT('%', IFNULL(p_filter, ''), '%') OR t.ShortName LIKE CONCAT('%', IFNULL(p_filter, ''), '%'))
    ORDER BY x.SortOrderNo, t.DTTypeName;
END //

CREATE PROCEDURE spAx_Std_GetDTTypeByBarcode(p_ProdPlace_id INT, p_barcode VARCHAR(100))
BEGIN
    SELECT t.DTType_Id, t.DTTypeName, t.ShortName, t.Barcode, t.Color, t.MustHaveNote
    FROM DTType_ProdPlace x JOIN DowntimeType t ON t.DTType_Id = x.DTType_Id
    WHERE x.ProdPlace_Id = p_ProdPlace_id AND t.Barcode = p_barcode AND t.Active = 1;
END //

CREATE PROCEDURE DTType_GetIdByName(p_name VARCHAR(100))
BEGIN
    SELECT DTType_Id FROM DowntimeType WHERE DTTypeName = p_name ORDER BY Active DESC, DTType_Id LIMIT 1;
END //

-- ---------------------------------------------------------------- groups and loss types

CREATE PROCEDURE spAx_Std_DTTypeGroupGetAll()
BEGIN
    SELECT g.DTTypeGroup_Id, g.DTTypeGroupName, g.DTTypeGrDescription, g.isProduction, l.LossTypeDescription, g.IsDefault,
        g.LossType_Id, g.Color, l.Color AS LosstypeColor
    FROM DTTypeGroup g JOIN LossType l ON l.LossType_Id = g.LossType_Id
    ORDER BY g.DTTypeGroupName;
END //

CREATE PROCEDURE spGetDTTypeGroups()
BEGIN
    SELECT DTTypeGroup_Id, DTTypeGroupName, Color, LossType_Id FROM DTTypeGroup;
END //

-- Returns 0 and the new group's id.
CREATE PROCEDURE spAx_Std_DTTypeGroupInsert(p_DTTypeGroupName VARCHAR(100), p_DTTypeGroupDesc VARCHAR(400), p_color INT,
    p_Losstype_id INT, OUT p_DTTypeGroup_id INT, OUT p_ReturnValue INT)
BEGIN
    INSERT INTO DTTypeGroup (DTTypeGroupName, DTTypeGrDescription, Color, LossType_Id)
    VALUES (p_DTTypeGroupName, p_DTTypeGroupDesc, p_color, p_Losstype_id);
    SET p_DTTypeGroup_id = LAST_INSERT_ID(), p_ReturnValue = 0;
END //

-- Returns 0, or 1 when there is no such group.
CREATE PROCEDURE spAx_Std_DTTypeGroupUpdate(p_DTTypeGroupName VARCHAR(100), p_DTTypeGroupDesc VARCHAR(400), p_color INT,
    p_Losstype_id INT, p_DTTypeGroup_id INT, OUT p_ReturnValue INT)
BEGIN
    SET p_ReturnValue = IF(EXISTS (SELECT 1 FROM DTTypeGroup WHERE DTTypeGroup_Id = p_DTTypeGroup_id), 0, 1);
    UPDATE DTTypeGroup SET DTTypeGroupName = p_DTTypeGroupName, DTTypeGrDescription = p_DTTypeGroupDesc, Color = p_color,
        LossType_Id = p_Losstype_id
    WHERE DTTypeGroup_Id = p_DTTypeGroup_id;
END //

-- Moves the group's types to the replacement group (0: no group) and deletes the group.
-- Returns 0, or 1 when there is no such group.
CREATE PROCEDURE spAx_Std_DTTypeGroupDelete(p_NewDTTypeGroup_id INT, p_DTTypeGroup_id INT, OUT p_ReturnValue INT)
BEGIN
    SET p_ReturnValue = IF(EXISTS (SELECT 1 FROM DTTypeGroup WHERE DTTypeGroup_Id = p_DTTypeGroup_id), 0, 1);
    UPDATE DowntimeType SET DTTypeGroup_Id = NULLIF(p_NewDTTypeGroup_id, 0) WHERE DTTypeGroup_Id = p_DTTypeGroup_id;
    DELETE FROM DTTypeGroup WHERE DTTypeGroup_Id = p_DTTypeGroup_id;
END //

CREATE PROCEDURE sp_Ax_Std_GetDTTypeGroupByDTType_Id(p_DTType_Id BIGINT)
BEGIN
    SELECT DTTypeGroup_Id FROM DowntimeType WHERE DTType_Id = p_DTType_Id;
END //

CREATE PROCEDURE spAx_Std_LossTypesGetAll()
BEGIN
    SELECT LossType_Id, LossTypeDescription, Color FROM LossType ORDER BY LossType_Id;
END //

CREATE PROCEDURE spAx_Std_UpdateLossTypeColor(p_LossType_Id INT, p_Color INT)
BEGIN
    UPDATE LossType SET Color = p_Color WHERE LossType_Id = p_LossType_Id;
END //

-- ---------------------------------------------------------------- downtime occasions

-- Codes an occasion (DTOccasionId 0: saves a new historical one on the place): its type (0: uncoded),
-- notes, times (NULL keeps them) and flags. Returns the occasion's id, or -1 when it changed since Updated.
CREATE PROCEDURE spSaveCodedDTOccasion(p_StartTime DATETIME(3), p_EndTime DATETIME(3), p_Notes TEXT, p_Improvements TEXT,
    p_PP_Id INT, p_DTTypeId BIGINT, p_DTOccasionId INT, p_Updated DATETIME(3), p_User_Id INT, p_Now DATETIME(3),
    p_CodedBy INT, p_DtoIsNotConfirmed BOOLEAN, p_maintSysToBeExported BOOLEAN, OUT p_ReturnValue INT)
BEGIN
    IF IFNULL(p_DTOccasionId, 0) = 0 THEN
        INSERT INTO DowntimeOccasion (ProdPlace_Id, BeginTime, EndTime, Updated) VALUES (p_PP_Id, p_StartTime, p_EndTime, p_Now);
        SET p_DTOccasionId = LAST_INSERT_ID();
    ELSEIF p_Updated IS NOT NULL AND NOT EXISTS (SELECT 1 FROM DowntimeOccasion
            WHERE DTOccasion_Id = p_DTOccasionId AND Updated = p_Updated) THEN
        SET p_ReturnValue = -1;
    END IF;
    IF p_ReturnValue IS NULL THEN
        DELETE FROM DTType_DTOccasion WHERE DTOccasion_Id = p_DTOccasionId;
        INSERT INTO DTType_DTOccasion (DTOccasion_Id, DTType_Id) SELECT p_DTOccasionId, p_DTTypeId FROM DUAL WHERE p_DTTypeId > 0;
        UPDATE DowntimeOccasion o LEFT JOIN DowntimeType t ON t.DTType_Id = p_DTTypeId
        SET o.ProdPlace_Id = IFNULL(p_PP_Id, o.ProdPlace_Id), o.BeginTime = IFNULL(p_StartTime, o.BeginTime),
            o.EndTime = IFNULL(p_EndTime, o.EndTime), o.Notes = p_Notes, o.Improvements = p_Improvements,
            o.Flag = IF(t.DTType_Id IS NULL, 0, 1), o.Color = t.Color, o.CodedBy = IFNULL(NULLIF(p_CodedBy, 0), p_User_Id),
            o.DtoIsNotConfirmed = IFNULL(p_DtoIsNotConfirmed, 0), o.MaintSysToBeExported = IFNULL(p_maintSysToBeExported, 0),
            o.Updated = p_Now
        WHERE o.DTOccasion_Id = p_DTOccasionId;
        SET p_ReturnValue = p_DTOccasionId;
    END IF;
END //

CREATE PROCEDURE spCodeDTOccasion(p_DTOccasionID INT, p_StartTime DATETIME(3), p_EndTime DATETIME(3), p_Updated DATETIME(3),
    p_DTTypeID BIGINT, p_Notes TEXT, p_Improvements TEXT, p_ProdPlace_Id INT, p_User_Id INT, p_Now DATETIME(3), p_CodedBy INT,
    p_DtoIsNotConfirmed BOOLEAN, p_maintSysToBeExported BOOLEAN, OUT p_ReturnValue INT)
BEGIN
    CALL spSaveCodedDTOccasion(p_StartTime, p_EndTime, p_Notes, p_Improvements, p_ProdPlace_Id, p_DTTypeID, p_DTOccasionID,
        p_Updated, p_User_Id, p_Now, p_CodedBy, p_DtoIsNotConfirmed, p_maintSysToBeExported, p_ReturnValue);
END //

CREATE PROCEDURE spAX_Std_SetDTOExportStatusById(p_DTOccasion_Id INT, p_Status BOOLEAN)
BEGIN
    UPDATE DowntimeOccasion SET ExportStatus = p_Status WHERE DTOccasion_Id = p_DTOccasion_Id;
END //

CREATE PROCEDURE sp_Ax_Std_SaveApiProProblemAnnouncementResult(p_DTOccasion_id INT, p_Result VARCHAR(1000))
BEGIN
    INSERT INTO ApiProAnnouncementResult (DTOccasion_Id, Result, Saved) VALUES (p_DTOccasion_id, p_Result, NOW(3))
    ON DUPLICATE KEY UPDATE Result = p_Result, Saved = NOW(3);
END //

CREATE PROCEDURE sp_Ax_Std_LoadApiProProblemAnnouncementResult(p_DTOccasion_id INT)
BEGIN
    SELECT Result FROM ApiProAnnouncementResult WHERE DTOccasion_Id = p_DTOccasion_id;
END //

-- Occasions of the logged-in stations (all when no list) in the period, ongoing ones drawn up to ToTime;
-- FilterCount > 0 keeps only that many of the latest.
CREATE PROCEDURE spAX_Std_DowntimeOccasion_GetForTimeGraph(p_FromTime DATETIME(3), p_ToTime DATETIME(3),
    p_LoggedinOS VARCHAR(4000), p_FilterCount INT)
BEGIN
    SET p_FilterCount = IF(p_FilterCount > 0, p_FilterCount, 2147483647);
    SELECT o.DTOccasion_Id, o.ProdPlace_Id, pp.Name AS ProdPlaceName, pp.OperatorStation_Id, o.BeginTime,
        IFNULL(o.EndTime, p_ToTime) AS EndTime, o.EndTime IS NULL AS Ongoing, o.Flag, c.DTType_Id, t.DTTypeName,
        IFNULL(o.Color, t.Color) AS Color
    FROM DowntimeOccasion o JOIN ProdPlace pp ON pp.ProdPlace_Id = o.ProdPlace_Id
    LEFT JOIN DTType_DTOccasion c ON c.DTOccasion_Id = o.DTOccasion_Id
    LEFT JOIN DowntimeType t ON t.DTType_Id = c.DTType_Id
    WHERE o.BeginTime < p_ToTime AND IFNULL(o.EndTime, p_ToTime) > p_FromTime
      AND (IFNULL(p_LoggedinOS, '') = '' OR FIND_IN_SET(pp.OperatorStation_Id, REPLACE(p_LoggedinOS, ' ', '')))
    ORDER BY o.BeginTime DESC
    LIMIT p_FilterCount;
END //

-- The other occasions of the place that overlap [FromDate, ToDate] (ongoing ones and an open ToDate run until Now).
CREATE PROCEDURE sp_Ax_Std_GetOverlappedDTOs(p_ProdPlace_Id INT, p_FromDate DATETIME(3), p_ToDate DATETIME(3),
    p_Now DATETIME(3), p_DTOccasion_id INT)
BEGIN
    SELECT DTOccasion_Id, BeginTime, EndTime
    FROM DowntimeOccasion
    WHERE ProdPlace_Id = p_ProdPlace_Id AND DTOccasion_Id <> IFNULL(p_DTOccasion_id, 0)
      AND BeginTime < IFNULL(p_ToDate, p_Now) AND IFNULL(EndTime, p_Now) > p_FromDate;
END //

-- Deletes the occasion unless it changed since Updated (NULL: no check); the affected rows are the answer.
CREATE PROCEDURE spAx_Std_CheckDTOccasionState(p_DTOccasion_Id INT, p_Updated DATETIME(3))
BEGIN
    DELETE FROM DowntimeOccasion WHERE DTOccasion_Id = p_DTOccasion_Id AND (p_Updated IS NULL OR Updated = p_Updated);
END //

-- Splits an occasion at the break time into two new ones (the first ends and the second begins there),
-- each coded with its own type (0: uncoded), note and improvement; the original goes.
CREATE PROCEDURE spDivideDTOccasion(p_DTOccasionID INT, p_breakTime DATETIME(3), p_DTType1ID INT, p_DTType2ID INT,
    p_Note1 TEXT, p_Note2 TEXT, p_Improvements1 TEXT, p_Improvements2 TEXT, p_Now DATETIME(3), p_CodedBy INT,
    p_order_no VARCHAR(100), OUT p_DTOccasionID2 INT, OUT p_DTOccasionID3 INT)
BEGIN
    DECLARE v_rv INT;
    IF NOT EXISTS (SELECT 1 FROM DowntimeOccasion WHERE DTOccasion_Id = p_DTOccasionID
            AND BeginTime < p_breakTime AND (EndTime IS NULL OR EndTime > p_breakTime)) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'The break time is not inside the downtime occasion';
    END IF;
    IF p_order_no IS NOT NULL THEN
        UPDATE DowntimeOccasion SET Order_No = p_order_no, Order_Id = (SELECT MAX(Order_Id) FROM Orders WHERE Order_No = p_order_no)
        WHERE DTOccasion_Id = p_DTOccasionID;
    END IF;
    INSERT INTO DowntimeOccasion (ProdPlace_Id, BeginTime, EndTime, Updated, Order_No, Order_Id, IsMDT)
    SELECT ProdPlace_Id, BeginTime, p_breakTime, p_Now, Order_No, Order_Id, IsMDT FROM DowntimeOccasion WHERE DTOccasion_Id = p_DTOccasionID;
    SET p_DTOccasionID2 = LAST_INSERT_ID();
    INSERT INTO DowntimeOccasion (ProdPlace_Id, BeginTime, EndTime, Updated, Order_No, Order_Id, IsMDT)
    SELECT ProdPlace_Id, p_breakTime, EndTime, p_Now, Order_No, Order_Id, IsMDT FROM DowntimeOccasion WHERE DTOccasion_Id = p_DTOccasionID;
    SET p_DTOccasionID3 = LAST_INSERT_ID();
    DELETE FROM DowntimeOccasion WHERE DTOccasion_Id = p_DTOccasionID;
    CALL spSaveCodedDTOccasion(NULL, NULL, p_Note1, p_Improvements1, NULL, p_DTType1ID, p_DTOccasionID2, NULL, p_CodedBy, p_Now,
        p_CodedBy, 0, 0, v_rv);
    CALL spSaveCodedDTOccasion(NULL, NULL, p_Note2, p_Improvements2, NULL, p_DTType2ID, p_DTOccasionID3, NULL, p_CodedBy, p_Now,
        p_CodedBy, 0, 0, v_rv);
END //

-- One occasion with its place, type, group and length in minutes (ongoing ones up to now).
CREATE PROCEDURE spAx_Std_GetDtoById(p_dto_id INT)
BEGIN
    SELECT o.DTOccasion_Id, o.BeginTime, o.EndTime, o.Updated, o.Flag, o.Color, o.ProdPlace_Id, pp.Name AS ProdPlaceDes,
        c.DTType_Id, t.DTTypeName, o.Notes, o.Improvements, g.DTTypeGroupName, t.ERPCode, t.EquipmentDT, o.Order_No,
        TIMESTAMPDIFF(MICROSECOND, o.BeginTime, IFNULL(o.EndTime, NOW(3))) / 60e6 AS DowntimeTime
    FROM DowntimeOccasion o JOIN ProdPlace pp ON pp.ProdPlace_Id = o.ProdPlace_Id
    LEFT JOIN DTType_DTOccasion c ON c.DTOccasion_Id = o.DTOccasion_Id
    LEFT JOIN DowntimeType t ON t.DTType_Id = c.DTType_Id
    LEFT JOIN DTTypeGroup g ON g.DTTypeGroup_Id = t.DTTypeGroup_Id
    WHERE o.DTOccasion_Id = p_dto_id;
END //

-- Uncoded occasions on the places of the listed stations (all stations when no list).
CREATE PROCEDURE spAX_Std_GetUncodedDTOCntForOSes(p_loggedInOSes VARCHAR(4000))
BEGIN
    SELECT COUNT(*) AS Uncoded
    FROM DowntimeOccasion o JOIN ProdPlace pp ON pp.ProdPlace_Id = o.ProdPlace_Id
    WHERE o.Flag = 0
      AND (IFNULL(p_loggedInOSes, '') = '' OR FIND_IN_SET(pp.OperatorStation_Id, REPLACE(p_loggedInOSes, ' ', '')));
END //

-- A started manual downtime gets its type's notes (or, without notes, the type's name).
CREATE PROCEDURE spAx_Std_PauseCeaseUpdateNotes(p_dtoId INT)
BEGIN
    UPDATE DowntimeOccasion o JOIN DTType_DTOccasion c ON c.DTOccasion_Id = o.DTOccasion_Id
    JOIN DowntimeType t ON t.DTType_Id = c.DTType_Id
    SET o.Notes = IFNULL(t.Notes, t.DTTypeName)
    WHERE o.DTOccasion_Id = p_dtoId;
END //

-- Planned downtime: a manual downtime (pause/cease) that is still open on the place.
CREATE PROCEDURE spAx_Std_CheckOngoingPlannedDTO(p_PpId INT)
BEGIN
    SELECT EXISTS (SELECT 1 FROM DowntimeOccasion WHERE ProdPlace_Id = p_PpId AND EndTime IS NULL AND IsMDT = 1) AS Ongoing;
END //

-- Merges the listed occasions of the place into the earliest one, which runs to the last end (open when one
-- is ongoing); coded with the first type found among them, or left uncoded. Returns its id.
CREATE PROCEDURE spAx_Std_MergeDtos(p_Now DATETIME(3), p_DtoIds VARCHAR(4000), p_ProdPlaceId INT, p_Coded BOOLEAN,
    p_codedBy INT, p_notes TEXT, p_improvements TEXT, p_maintSysToBeExported BOOLEAN)
BEGIN
    DECLARE v_Id, v_Type, v_rv INT;
    DECLARE v_End DATETIME(3);
    SET p_DtoIds = REPLACE(p_DtoIds, ' ', '');
    SET v_Id = (SELECT DTOccasion_Id FROM DowntimeOccasion WHERE ProdPlace_Id = p_ProdPlaceId
        AND FIND_IN_SET(DTOccasion_Id, p_DtoIds) ORDER BY BeginTime LIMIT 1);
    IF v_Id IS NOT NULL THEN
        SET v_End = (SELECT IF(COUNT(EndTime) < COUNT(*), NULL, MAX(EndTime)) FROM DowntimeOccasion
            WHERE ProdPlace_Id = p_ProdPlaceId AND FIND_IN_SET(DTOccasion_Id, p_DtoIds));
        SET v_Type = (SELECT c.DTType_Id FROM DowntimeOccasion o JOIN DTType_DTOccasion c ON c.DTOccasion_Id = o.DTOccasion_Id
            WHERE o.ProdPlace_Id = p_ProdPlaceId AND FIND_IN_SET(o.DTOccasion_Id, p_DtoIds) ORDER BY o.BeginTime LIMIT 1);
        DELETE FROM DowntimeOccasion WHERE ProdPlace_Id = p_ProdPlaceId AND FIND_IN_SET(DTOccasion_Id, p_DtoIds)
            AND DTOccasion_Id <> v_Id;
        UPDATE DowntimeOccasion SET EndTime = v_End WHERE DTOccasion_Id = v_Id;
        CALL spSaveCodedDTOccasion(NULL, NULL, p_notes, p_improvements, NULL, IF(p_Coded, v_Type, 0), v_Id, NULL, p_codedBy,
            p_Now, p_codedBy, 0, p_maintSysToBeExported, v_rv);
    END IF;
    SELECT v_Id AS DTOccasion_Id;
END //

-- Production time in seconds of a place in [BegDate, EndDate]: the time not covered by its downtime occasions.
CREATE FUNCTION fn_GetProdTime(p_BegDate DATETIME(3), p_EndDate DATETIME(3), p_ProdPlace_Id INT) RETURNS INT
READS SQL DATA
BEGIN
    RETURN GREATEST(0, TIMESTAMPDIFF(SECOND, p_BegDate, p_EndDate) - IFNULL((
        SELECT SUM(TIMESTAMPDIFF(SECOND, GREATEST(BeginTime, p_BegDate), LEAST(IFNULL(EndTime, p_EndDate), p_EndDate)))
        FROM DowntimeOccasion
        WHERE ProdPlace_Id = p_ProdPlace_Id AND BeginTime < p_EndDate AND IFNULL(EndTime, p_EndDate) > p_BegDate), 0));
END //

-- Report data for the external maintenance systems: the station's object card (its numeric external id),
-- the type's name and the place (machine) of the occasion.
CREATE PROCEDURE spAx_Std_GetMaintenanceDataForReport(p_Dttype_id INT, p_DTOccasion_id INT)
BEGIN
    DECLARE v_Card, v_PP INT;
    SELECT os.MaintSysExternalID, o.ProdPlace_Id INTO v_Card, v_PP
    FROM DowntimeOccasion o JOIN ProdPlace pp ON pp.ProdPlace_Id = o.ProdPlace_Id
    JOIN OperatorStation os ON os.OperatorStation_Id = pp.OperatorStation_Id
    WHERE o.DTOccasion_Id = p_DTOccasion_id;
    SELECT v_Card AS ObjCard_Id, (SELECT DTTypeName FROM DowntimeType WHERE DTType_Id = p_Dttype_id) AS DdttypeName,
        v_PP AS ProdPlace_Id
    FROM DUAL WHERE v_PP IS NOT NULL;
END //

DELIMITER ;
