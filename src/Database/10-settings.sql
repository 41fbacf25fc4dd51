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

CREATE TABLE ClientLayout (
  ClientLayoutKey VARCHAR(255) NOT NULL,
  ControlType INT NOT NULL DEFAULT 0,
  ClientLayoutValue TEXT NULL,
  PRIMARY KEY (ClientLayoutKey, ControlType)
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
