-- Users, groups, rights, favourites, reports, AD mapping, sessions, station logins.

CREATE TABLE Users (
  User_Id INT AUTO_INCREMENT PRIMARY KEY,
  UserName VARCHAR(100) NOT NULL,
  UserFirstName VARCHAR(100) NULL,
  UserLastName VARCHAR(100) NULL,
  EmployeeNumber INT NOT NULL DEFAULT 0,
  UserEmail VARCHAR(200) NULL,
  UserPhone VARCHAR(50) NULL,
  UserPassword VARCHAR(64) NULL,              -- upper-case hex MD5
  UserSystemType VARCHAR(10) NOT NULL DEFAULT 'PDT',   -- 'PDT' or 'AD'
  ExternalUserId VARCHAR(64) NULL,            -- AD GUID, lower-case "D" format
  UserSystemUnit VARCHAR(100) NULL,           -- domain
  Language VARCHAR(20) NULL,
  Culture VARCHAR(20) NULL,
  PrinterPath VARCHAR(400) NULL,
  ScadaPPConfig TEXT NULL,
  CustomOsConfig TEXT NULL,                   -- custom station selection (fn_GetCustomOsConfig)
  LastLoggedInOS VARCHAR(1000) NULL,
  LastLoggedInDepartments VARCHAR(1000) NULL,
  LastLoggedInSites VARCHAR(1000) NULL,
  LastLoggedInOsTitle VARCHAR(400) NULL,
  AllOS BOOLEAN NOT NULL DEFAULT 0,
  IsCustom BOOLEAN NOT NULL DEFAULT 0,
  Created DATETIME(3) NULL,
  KEY IX_Users_UserName (UserName)
);

CREATE TABLE UserGroups (
  UserGroup_Id INT AUTO_INCREMENT PRIMARY KEY,
  GroupName VARCHAR(100) NOT NULL,
  Color INT NULL,                             -- OLE colour
  IsAdmin BOOLEAN NOT NULL DEFAULT 0
);

CREATE TABLE Users_UserGroups (
  User_Id INT NOT NULL,
  UserGroup_Id INT NOT NULL,
  PRIMARY KEY (User_Id, UserGroup_Id),
  CONSTRAINT FK_Users_UserGroups_User FOREIGN KEY (User_Id) REFERENCES Users (User_Id),
  CONSTRAINT FK_Users_UserGroups_Group FOREIGN KEY (UserGroup_Id) REFERENCES UserGroups (UserGroup_Id)
);

CREATE TABLE Users_Departments (
  User_Id INT NOT NULL,
  Department_Id INT NOT NULL,
  PRIMARY KEY (User_Id, Department_Id),
  CONSTRAINT FK_Users_Departments_User FOREIGN KEY (User_Id) REFERENCES Users (User_Id),
  CONSTRAINT FK_Users_Departments_Department FOREIGN KEY (Department_Id) REFERENCES Department (Department_Id)
);

-- Rights form a tree (categories have TerminalPoint 0).
CREATE TABLE Rights (
  Right_Id INT NOT NULL PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,                 -- localization key
  Parent INT NOT NULL DEFAULT 0,
  TerminalPoint BOOLEAN NOT NULL DEFAULT 1,
  IsDefault BOOLEAN NOT NULL DEFAULT 0,       -- granted to new users/groups by default
  AdminOnly BOOLEAN NOT NULL DEFAULT 0,
  SortOrderNo INT NOT NULL DEFAULT 0
);

CREATE TABLE UserGroup_Rights (
  UserGroup_Id INT NOT NULL,
  Right_Id INT NOT NULL,
  PRIMARY KEY (UserGroup_Id, Right_Id),
  CONSTRAINT FK_UserGroup_Rights_Group FOREIGN KEY (UserGroup_Id) REFERENCES UserGroups (UserGroup_Id),
  CONSTRAINT FK_UserGroup_Rights_Right FOREIGN KEY (Right_Id) REFERENCES Rights (Right_Id)
);

-- Rights given to a user directly (besides those of the groups).
CREATE TABLE User_Rights (
  User_Id INT NOT NULL,
  Right_Id INT NOT NULL,
  PRIMARY KEY (User_Id, Right_Id),
  CONSTRAINT FK_User_Rights_User FOREIGN KEY (User_Id) REFERENCES Users (User_Id),
  CONSTRAINT FK_User_Rights_Right FOREIGN KEY (Right_Id) REFERENCES Rights (Right_Id)
);

CREATE TABLE MenuFavoriteItem (
  MenuFavoriteItem_Id INT NOT NULL PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,                 -- localization key
  Parent INT NOT NULL DEFAULT 0,
  Right_Id INT NULL,                          -- right needed to see the item
  AdminOnly BOOLEAN NOT NULL DEFAULT 0,
  SortOrderNo INT NOT NULL DEFAULT 0,
  CONSTRAINT FK_MenuFavoriteItem_Right FOREIGN KEY (Right_Id) REFERENCES Rights (Right_Id)
);

CREATE TABLE UserGroup_MenuFavorite (
  UserGroup_Id INT NOT NULL,
  MenuFavoriteItem_Id INT NOT NULL,
  PRIMARY KEY (UserGroup_Id, MenuFavoriteItem_Id),
  CONSTRAINT FK_UserGroup_MenuFavorite_Group FOREIGN KEY (UserGroup_Id) REFERENCES UserGroups (UserGroup_Id),
  CONSTRAINT FK_UserGroup_MenuFavorite_Item FOREIGN KEY (MenuFavoriteItem_Id) REFERENCES MenuFavoriteItem (MenuFavoriteItem_Id)
);

CREATE TABLE CustomReport (
  CustomReport_Id INT AUTO_INCREMENT PRIMARY KEY,
  CustomReportName VARCHAR(200) NOT NULL,
  Description VARCHAR(400) NULL,
  ReportPath VARCHAR(400) NULL
);

CREATE TABLE CustomReport_Department (
  CustomReport_Id INT NOT NULL,
  Department_Id INT NOT NULL,
  PRIMARY KEY (CustomReport_Id, Department_Id),
  CONSTRAINT FK_CustomReport_Department_Report FOREIGN KEY (CustomReport_Id) REFERENCES CustomReport (CustomReport_Id),
  CONSTRAINT FK_CustomReport_Department_Department FOREIGN KEY (Department_Id) REFERENCES Department (Department_Id)
);

CREATE TABLE UserGroup_CustomReport (
  UserGroup_Id INT NOT NULL,
  CustomReport_Id INT NOT NULL,
  PRIMARY KEY (UserGroup_Id, CustomReport_Id),
  CONSTRAINT FK_UserGroup_CustomReport_Group FOREIGN KEY (UserGroup_Id) REFERENCES UserGroups (UserGroup_Id),
  CONSTRAINT FK_UserGroup_CustomReport_Report FOREIGN KEY (CustomReport_Id) REFERENCES CustomReport (CustomReport_Id)
);

CREATE TABLE ReportTemplate (
  ReportTemplate_Id INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(200) NOT NULL,
  User_Id INT NULL,                           -- owner
  Definition TEXT NULL,
  CONSTRAINT FK_ReportTemplate_User FOREIGN KEY (User_Id) REFERENCES Users (User_Id)
);

CREATE TABLE ReportTemplate_Department (
  ReportTemplate_Id INT NOT NULL,
  Department_Id INT NOT NULL,
  PRIMARY KEY (ReportTemplate_Id, Department_Id),
  CONSTRAINT FK_ReportTemplate_Department_Template FOREIGN KEY (ReportTemplate_Id) REFERENCES ReportTemplate (ReportTemplate_Id),
  CONSTRAINT FK_ReportTemplate_Department_Department FOREIGN KEY (Department_Id) REFERENCES Department (Department_Id)
);

-- Active Directory groups (GUID as text in Guid.ToString() form, lower case).
CREATE TABLE ADGroups (
  ADGroup_GUID CHAR(36) NOT NULL PRIMARY KEY,
  ADGroupName VARCHAR(256) NOT NULL
);

CREATE TABLE ADGroup_UserGroup (
  ADGroup_GUID CHAR(36) NOT NULL,
  UserGroup_Id INT NOT NULL,
  PRIMARY KEY (ADGroup_GUID, UserGroup_Id),
  CONSTRAINT FK_ADGroup_UserGroup_AD FOREIGN KEY (ADGroup_GUID) REFERENCES ADGroups (ADGroup_GUID),
  CONSTRAINT FK_ADGroup_UserGroup_Group FOREIGN KEY (UserGroup_Id) REFERENCES UserGroups (UserGroup_Id)
);

CREATE TABLE UserGroup_DefaultDepartment (
  UserGroup_Id INT NOT NULL,
  Department_Id INT NOT NULL,
  PRIMARY KEY (UserGroup_Id, Department_Id),
  CONSTRAINT FK_UserGroup_DefaultDepartment_Group FOREIGN KEY (UserGroup_Id) REFERENCES UserGroups (UserGroup_Id),
  CONSTRAINT FK_UserGroup_DefaultDepartment_Department FOREIGN KEY (Department_Id) REFERENCES Department (Department_Id)
);

-- Web sessions (no user key in the callers' parameters).
CREATE TABLE UserSessions (
  SessionId VARCHAR(100) NOT NULL PRIMARY KEY,
  SessionValue TEXT NULL,
  Created DATETIME(3) NOT NULL,
  LastAccess DATETIME(3) NOT NULL
);

-- Operator-station logins.
CREATE TABLE opstationlogin (
  opStLogin_Id INT AUTO_INCREMENT PRIMARY KEY,
  user_Id INT NOT NULL,
  OperatorStation_Id INT NOT NULL,
  logintime DATETIME(3) NOT NULL,
  logouttime DATETIME(3) NULL,
  LogOutType VARCHAR(100) NULL,
  SessionId VARCHAR(100) NULL,
  CONSTRAINT FK_opstationlogin_User FOREIGN KEY (user_Id) REFERENCES Users (User_Id),
  CONSTRAINT FK_opstationlogin_OS FOREIGN KEY (OperatorStation_Id) REFERENCES OperatorStation (OperatorStation_Id),
  KEY IX_opstationlogin_User (user_Id, logintime)
);
