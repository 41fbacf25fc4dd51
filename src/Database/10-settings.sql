-- Settings, texts, translations, user settings, client layouts, event history, system information.

-- A preset is one saved set of setting values; the highest id is the current one.
CREATE TABLE SettingPreset (
  SettingPreset_Id INT AUTO_INCREMENT PRIMARY KEY,
  Created DATETIME(3) NOT NULL,
  User_Id INT NULL                       -- Users is defined later (30-users.sql): no FK
);

-- Ids equal the SettingSubject enum values of the code (514, 1039, ...).
CREATE TABLE SettingSubject (
  SettingSubject_Id INT NOT NULL PRIMARY KEY,
  SettingSubjectName VARCHAR(100) NOT NULL,   -- localization key, e.g. cSETMailPassword
  SettingType VARCHAR(50) NOT NULL,           -- exact texts of Setting.GetTypeFromString
  SettingMinValue VARCHAR(100) NULL,
  SettingMaxValue VARCHAR(100) NULL,
  GroupedUnderSettingId INT NULL,
  CONSTRAINT UQ_SettingSubject_Name UNIQUE (SettingSubjectName)
);

CREATE TABLE SettingValue (
  SettingPreset_Id INT NOT NULL,
  SettingSubject_Id INT NOT NULL,
  SettingValue TEXT NULL,                     -- every value kept as text
  PRIMARY KEY (SettingPreset_Id, SettingSubject_Id),
  CONSTRAINT FK_SettingValue_Preset FOREIGN KEY (SettingPreset_Id) REFERENCES SettingPreset (SettingPreset_Id),
  CONSTRAINT FK_SettingValue_Subject FOREIGN KEY (SettingSubject_Id) REFERENCES SettingSubject (SettingSubject_Id)
);

CREATE TABLE SettingValidValue (
  SettingValidValue_Id INT AUTO_INCREMENT PRIMARY KEY,
  SettingSubject_Id INT NOT NULL,
  SettingValidValue VARCHAR(255) NOT NULL,
  IsDefault BOOLEAN NOT NULL DEFAULT 0,
  SortOrderNo INT NOT NULL DEFAULT 0,
  CONSTRAINT FK_SettingValidValue_Subject FOREIGN KEY (SettingSubject_Id) REFERENCES SettingSubject (SettingSubject_Id)
);

-- Settings tree: category rows (Id 'C<n>', IsCategory 1) and setting rows (Id = subject id, IsCategory 0).
CREATE TABLE SettingTree (
  Id VARCHAR(20) NOT NULL PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,                 -- localization key
  ParentId VARCHAR(20) NOT NULL DEFAULT '',   -- '' for root rows, never NULL
  IsCategory INT NOT NULL DEFAULT 0,          -- INT, not a flag: the code compares its text with "1"
  CategorySortNo INT NULL,
  SettingSortNo INT NULL,
  SettingSubject_Id INT NULL,
  CONSTRAINT FK_SettingTree_Subject FOREIGN KEY (SettingSubject_Id) REFERENCES SettingSubject (SettingSubject_Id)
);

-- Localized texts (TekText.GetString: culture + key, falling back to the key).
CREATE TABLE Texts (
  Culture VARCHAR(20) NOT NULL,
  TextKey VARCHAR(200) NOT NULL,
  Text TEXT NOT NULL,
  PRIMARY KEY (Culture, TextKey)
);

-- Translated names of entities (LocalizationEntityManager.Localize).
CREATE TABLE EntityTranslation (
  EntityType VARCHAR(50) NOT NULL,            -- e.g. DowntimeType, DTTypeGroup, ScrapType
  Entity_Id INT NOT NULL,
  Language VARCHAR(20) NOT NULL,
  Name VARCHAR(255) NOT NULL,
  PRIMARY KEY (EntityType, Entity_Id, Language)
);

-- Key/value settings (UserSettingsManager; keys AdUpdatePending, AdUpdate, AdLastUpdate).
CREATE TABLE UserSetting (
  SettingKey VARCHAR(100) NOT NULL PRIMARY KEY,
  SettingValue TEXT NULL
);

-- One layout a key (the reader gives only the key): the last save wins, whatever its control type.
CREATE TABLE ClientLayout (
  ClientLayoutKey VARCHAR(255) NOT NULL PRIMARY KEY,
  ControlType INT NOT NULL DEFAULT 0,
  ClientLayoutValue TEXT NULL
);

CREATE TABLE EventHistory (
  EventHistoryId INT AUTO_INCREMENT PRIMARY KEY,
  Action VARCHAR(50) NOT NULL,                -- Actions enum name
  Username VARCHAR(100) NULL,
  Date DATETIME(3) NOT NULL,                  -- wall-clock time in TimeZoneId
  Source VARCHAR(50) NOT NULL,                -- Sources enum name
  Message TEXT NULL,
  TimeZoneId VARCHAR(100) NULL,
  KEY IX_EventHistory_Date (Date)
);

-- One row: company data, tenant, installation date, customer logo.
CREATE TABLE SystemInfo (
  SystemInfo_Id INT NOT NULL PRIMARY KEY DEFAULT 1,
  CompanyName VARCHAR(200) NULL,
  TenantId VARCHAR(64) NULL,
  InstallationDate DATETIME(3) NULL,
  CustomerLogo LONGBLOB NULL,
  CONSTRAINT CK_SystemInfo_One CHECK (SystemInfo_Id = 1)
);

-- Seed rows: one preset, the setting subjects the code reads (ids of the SettingSubject enum), their tree,
-- valid values and texts (en-US), and the system information row.
INSERT INTO SettingPreset (SettingPreset_Id, Created, User_Id) VALUES (1, '2024-01-15 08:00:00', NULL);

INSERT INTO SettingSubject (SettingSubject_Id, SettingSubjectName, SettingType) VALUES
  (1, 'cSETUseOldLogger', 'Boolean'),
  (2, 'cSETScrapUnit', 'Text'),
  (3, 'cSETTimeUnitCriteria', 'Variant'),
  (4, 'cSETMaintenanceExtSystem', 'Text'),
  (5, 'cSETApiProListenerUrl', 'Text'),
  (514, 'cSETMaintenanceConnString', 'ConnString'),
  (1038, 'cSETMailUserName', 'Text'),
  (1039, 'cSETMailPassword', 'Text');

INSERT INTO SettingValue (SettingPreset_Id, SettingSubject_Id, SettingValue) VALUES
  (1, 1, 'false'), (1, 2, 'pcs'), (1, 3, '1|min|60'), (1, 4, 'None'), (1, 5, ''), (1, 514, ''),
  (1, 1038, NULL), (1, 1039, NULL);

INSERT INTO SettingValidValue (SettingSubject_Id, SettingValidValue, IsDefault, SortOrderNo) VALUES
  (1, 'true', 0, 1), (1, 'false', 1, 2),
  (2, 'pcs', 1, 1), (2, 'kg', 0, 2), (2, 'm', 0, 3),
  (3, '1|min|60', 1, 1), (3, '2|h|3600', 0, 2), (3, '3|s|1', 0, 3),
  (4, 'None', 1, 1), (4, 'ApiPro', 0, 2), (4, 'SolvilioMM', 0, 3), (4, 'Rejus', 0, 4), (4, 'Aretics', 0, 5);

INSERT INTO SettingTree (Id, Name, ParentId, IsCategory, CategorySortNo, SettingSortNo, SettingSubject_Id) VALUES
  ('C1', 'cSETCatGeneral', '', 1, 1, NULL, NULL),
  ('1', 'cSETUseOldLogger', 'C1', 0, 1, 1, 1),
  ('2', 'cSETScrapUnit', 'C1', 0, 1, 2, 2),
  ('3', 'cSETTimeUnitCriteria', 'C1', 0, 1, 3, 3),
  ('C2', 'cSETCatMaintenance', '', 1, 2, NULL, NULL),
  ('4', 'cSETMaintenanceExtSystem', 'C2', 0, 2, 1, 4),
  ('5', 'cSETApiProListenerUrl', 'C2', 0, 2, 2, 5),
  ('514', 'cSETMaintenanceConnString', 'C2', 0, 2, 3, 514),
  ('C3', 'cSETCatMail', '', 1, 3, NULL, NULL),
  ('1038', 'cSETMailUserName', 'C3', 0, 3, 1, 1038),
  ('1039', 'cSETMailPassword', 'C3', 0, 3, 2, 1039);

INSERT INTO Texts (Culture, TextKey, Text) VALUES
  ('en-US', 'cSETCatGeneral', 'General'),
  ('en-US', 'cSETCatGeneral_Desc', 'General settings'),
  ('en-US', 'cSETUseOldLogger', 'Use old logger'),
  ('en-US', 'cSETUseOldLogger_Desc', 'Write the log in the old format'),
  ('en-US', 'cSETScrapUnit', 'Scrap unit'),
  ('en-US', 'cSETScrapUnit_Desc', 'Unit of scrap amounts that have none of their own'),
  ('en-US', 'cSETTimeUnitCriteria', 'Time unit'),
  ('en-US', 'cSETTimeUnitCriteria_Desc', 'Unit of cycle and changeover times'),
  ('en-US', 'cSETCatMaintenance', 'Maintenance'),
  ('en-US', 'cSETCatMaintenance_Desc', 'External maintenance system'),
  ('en-US', 'cSETMaintenanceExtSystem', 'Maintenance system'),
  ('en-US', 'cSETMaintenanceExtSystem_Desc', 'External system that receives problem announcements'),
  ('en-US', 'cSETApiProListenerUrl', 'ApiPro listener URL'),
  ('en-US', 'cSETApiProListenerUrl_Desc', 'Address the downtime occasions are posted to'),
  ('en-US', 'cSETMaintenanceConnString', 'Maintenance connection string'),
  ('en-US', 'cSETMaintenanceConnString_Desc', 'Connection string of the external maintenance database'),
  ('en-US', 'cSETCatMail', 'E-mail'),
  ('en-US', 'cSETCatMail_Desc', 'Outgoing mail'),
  ('en-US', 'cSETMailUserName', 'Mail user name'),
  ('en-US', 'cSETMailUserName_Desc', 'User name of the SMTP account'),
  ('en-US', 'cSETMailPassword', 'Mail password'),
  ('en-US', 'cSETMailPassword_Desc', 'Password of the SMTP account'),
  ('en-US', 'cQuantity', 'Quantity');

INSERT INTO SystemInfo (SystemInfo_Id, CompanyName, TenantId, InstallationDate) VALUES
  (1, 'SYNORA Demo AB', '6f1c2a7e-3b44-4d2a-9c1e-5a8b7d0e4f21', '2024-01-15 08:00:00');

DELIMITER //

CREATE PROCEDURE spAX_Std_SettingPreset_Get()
BEGIN
  SELECT p.SettingPreset_Id, p.Created, p.User_Id, u.UserName
  FROM SettingPreset p LEFT JOIN Users u ON u.User_Id = p.User_Id
  ORDER BY p.SettingPreset_Id;
END //

-- The new preset becomes current (highest id) and starts as a copy of the previous current preset's values.
CREATE PROCEDURE spAX_Std_SettingPreset_Add(p_Created DATETIME(3), p_User_Id INT)
BEGIN
  DECLARE v_prev INT;
  DECLARE v_new INT;
  SELECT MAX(SettingPreset_Id) INTO v_prev FROM SettingPreset;
  INSERT INTO SettingPreset (Created, User_Id) VALUES (IFNULL(p_Created, NOW(3)), p_User_Id);
  SET v_new = LAST_INSERT_ID();
  INSERT INTO SettingValue (SettingPreset_Id, SettingSubject_Id, SettingValue)
    SELECT v_new, SettingSubject_Id, SettingValue FROM SettingValue WHERE SettingPreset_Id = v_prev;
END //

-- Every subject, with its value in the preset (NULL when it has none there).
CREATE PROCEDURE spAX_Std_SettingValue_Get(p_SettingPreset_ID INT)
BEGIN
  SELECT s.SettingSubject_Id, s.SettingSubjectName, s.SettingType, v.SettingValue,
         s.SettingMinValue, s.SettingMaxValue, s.GroupedUnderSettingId
  FROM SettingSubject s
  LEFT JOIN SettingValue v ON v.SettingSubject_Id = s.SettingSubject_Id AND v.SettingPreset_Id = p_SettingPreset_ID
  ORDER BY s.SettingSubject_Id;
END //

CREATE PROCEDURE spAX_Std_SettingValue_Save(p_SettingPreset_ID INT, p_SettingSubject_ID INT, p_SettingValue TEXT)
BEGIN
  INSERT INTO SettingValue (SettingPreset_Id, SettingSubject_Id, SettingValue)
  VALUES (p_SettingPreset_ID, p_SettingSubject_ID, p_SettingValue)
  ON DUPLICATE KEY UPDATE SettingValue = p_SettingValue;
END //

CREATE PROCEDURE spAX_Std_SettingTree_Get()
BEGIN
  SELECT Id, Name, ParentId, IsCategory, CategorySortNo, SettingSortNo
  FROM SettingTree
  ORDER BY CategorySortNo, IsCategory DESC, SettingSortNo;
END //

CREATE PROCEDURE spAX_Std_SettingValidValue_Get()
BEGIN
  SELECT SettingSubject_Id, SettingValidValue, IsDefault
  FROM SettingValidValue
  ORDER BY SettingSubject_Id, SortOrderNo, SettingValidValue_Id;
END //

DELIMITER ;

DELIMITER //

CREATE PROCEDURE spGetCompanyName()
BEGIN
  SELECT CompanyName FROM SystemInfo WHERE SystemInfo_Id = 1;
END //

CREATE PROCEDURE spAx_Std_SaveCustomerLogo(p_imageData LONGBLOB)
BEGIN
  INSERT INTO SystemInfo (SystemInfo_Id, CustomerLogo) VALUES (1, p_imageData)
  ON DUPLICATE KEY UPDATE CustomerLogo = p_imageData;
END //

CREATE PROCEDURE spAx_Std_InstallationDateGet()
BEGIN
  SELECT InstallationDate FROM SystemInfo WHERE SystemInfo_Id = 1;
END //

CREATE PROCEDURE spAx_Std_GetTenantId()
BEGIN
  SELECT TenantId FROM SystemInfo WHERE SystemInfo_Id = 1;
END //

CREATE PROCEDURE spAX_Std_ClientLayoutGet(p_ClientLayoutKey VARCHAR(255))
BEGIN
  SELECT ClientLayoutValue FROM ClientLayout WHERE ClientLayoutKey = p_ClientLayoutKey;
END //

CREATE PROCEDURE spAX_Std_ClientLayoutSet(p_ClientLayoutKey VARCHAR(255), p_ClientLayoutValue TEXT, p_ControlType INT)
BEGIN
  INSERT INTO ClientLayout (ClientLayoutKey, ControlType, ClientLayoutValue)
  VALUES (p_ClientLayoutKey, IFNULL(p_ControlType, 0), p_ClientLayoutValue)
  ON DUPLICATE KEY UPDATE ClientLayoutValue = p_ClientLayoutValue, ControlType = IFNULL(p_ControlType, 0);
END //

CREATE PROCEDURE spAx_Std_EventHistory_Insert(p_Action VARCHAR(50), p_Username VARCHAR(100), p_Date DATETIME(3),
  p_Source VARCHAR(50), p_Message TEXT, p_TimeZoneId VARCHAR(100))
BEGIN
  INSERT INTO EventHistory (Action, Username, Date, Source, Message, TimeZoneId)
  VALUES (p_Action, p_Username, p_Date, p_Source, p_Message, p_TimeZoneId);
END //

-- Filters: comma lists of source names, user names and action names (spaces around the commas allowed), and a
-- day; NULL or '' means no filter.
CREATE PROCEDURE spAx_Std_GetHistoricalEvents(p_sources TEXT, p_date DATETIME(3), p_users TEXT, p_actions TEXT)
BEGIN
  SELECT EventHistoryId, Action, Username, Date, Source, Message, TimeZoneId
  FROM EventHistory
  WHERE (IFNULL(p_sources, '') = '' OR FIND_IN_SET(Source, REPLACE(p_sources, ' ', '')) > 0)
    AND (p_date IS NULL OR (Date >= CAST(p_date AS DATE) AND Date < CAST(p_date AS DATE) + INTERVAL 1 DAY))
    AND (IFNULL(p_users, '') = '' OR FIND_IN_SET(Username, REGEXP_REPLACE(TRIM(p_users), '[[:space:]]*,[[:space:]]*', ',')) > 0)
    AND (IFNULL(p_actions, '') = '' OR FIND_IN_SET(Action, REPLACE(p_actions, ' ', '')) > 0)
  ORDER BY Date DESC, EventHistoryId DESC;
END //

DELIMITER ;
