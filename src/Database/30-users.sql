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

-- Active Directory groups (GUID as text in Guid.ToString() form, lower case; VARCHAR, as MySqlConnector reads CHAR(36) as Guid).
CREATE TABLE ADGroups (
  ADGroup_GUID VARCHAR(36) NOT NULL PRIMARY KEY,
  ADGroupName VARCHAR(256) NOT NULL
);

CREATE TABLE ADGroup_UserGroup (
  ADGroup_GUID VARCHAR(36) NOT NULL,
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
  SessionValue LONGTEXT NULL,                 -- serialized session state (TEXT would cut it at 64 KB)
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

-- The right that lets a user group use the mobile app (AXM); admin groups always may.
INSERT INTO Rights (Right_Id, Name, Parent, TerminalPoint, SortOrderNo) VALUES (1000, 'cRightAXM', 0, 1, 1000);

DELIMITER //

-- ---------------------------------------------------------------- helpers

-- The user's own rights (User_Rights) as a comma-separated list, as User.FromDataTable reads "Rights".
CREATE FUNCTION fnAX_Std_UserRightsList(p_User_Id INT) RETURNS VARCHAR(4000)
BEGIN
    RETURN (SELECT GROUP_CONCAT(Right_Id ORDER BY Right_Id) FROM User_Rights WHERE User_Id = p_User_Id);
END //

-- Replaces the rights, menu favourites, AD groups and default departments of a group (comma-separated ids;
-- AD group GUIDs separated by ',' or ';'). Ids that do not exist are skipped.
CREATE PROCEDURE spAX_Std_UserGroupLinksSave(p_UserGroup_Id INT, p_selectedRights TEXT,
    p_selectedMenuFavoriteItems TEXT, p_ADGroups TEXT, p_DefaultDeps TEXT)
BEGIN
    DELETE FROM UserGroup_Rights WHERE UserGroup_Id = p_UserGroup_Id;
    INSERT INTO UserGroup_Rights (UserGroup_Id, Right_Id)
        SELECT p_UserGroup_Id, Right_Id FROM Rights WHERE FIND_IN_SET(Right_Id, REPLACE(p_selectedRights, ' ', ''));
    DELETE FROM UserGroup_MenuFavorite WHERE UserGroup_Id = p_UserGroup_Id;
    INSERT INTO UserGroup_MenuFavorite (UserGroup_Id, MenuFavoriteItem_Id)
        SELECT p_UserGroup_Id, MenuFavoriteItem_Id FROM MenuFavoriteItem
        WHERE FIND_IN_SET(MenuFavoriteItem_Id, REPLACE(p_selectedMenuFavoriteItems, ' ', ''));
    DELETE FROM ADGroup_UserGroup WHERE UserGroup_Id = p_UserGroup_Id;
    INSERT INTO ADGroup_UserGroup (ADGroup_GUID, UserGroup_Id)
        SELECT ADGroup_GUID, p_UserGroup_Id FROM ADGroups
        WHERE FIND_IN_SET(ADGroup_GUID, LOWER(REPLACE(REPLACE(p_ADGroups, ' ', ''), ';', ',')));
    DELETE FROM UserGroup_DefaultDepartment WHERE UserGroup_Id = p_UserGroup_Id;
    INSERT INTO UserGroup_DefaultDepartment (UserGroup_Id, Department_Id)
        SELECT p_UserGroup_Id, Department_Id FROM Department WHERE FIND_IN_SET(Department_Id, REPLACE(p_DefaultDeps, ' ', ''));
END //

-- Replaces the groups, departments and own rights of a user (comma-separated ids).
CREATE PROCEDURE spAX_Std_UserLinksSave(p_User_Id INT, p_SelectedGroups TEXT, p_ConnectedDepartments TEXT,
    p_SelectedRights TEXT)
BEGIN
    DELETE FROM Users_UserGroups WHERE User_Id = p_User_Id;
    INSERT INTO Users_UserGroups (User_Id, UserGroup_Id)
        SELECT p_User_Id, UserGroup_Id FROM UserGroups WHERE FIND_IN_SET(UserGroup_Id, REPLACE(p_SelectedGroups, ' ', ''));
    DELETE FROM Users_Departments WHERE User_Id = p_User_Id;
    INSERT INTO Users_Departments (User_Id, Department_Id)
        SELECT p_User_Id, Department_Id FROM Department WHERE FIND_IN_SET(Department_Id, REPLACE(p_ConnectedDepartments, ' ', ''));
    DELETE FROM User_Rights WHERE User_Id = p_User_Id;
    INSERT INTO User_Rights (User_Id, Right_Id)
        SELECT p_User_Id, Right_Id FROM Rights WHERE FIND_IN_SET(Right_Id, REPLACE(p_SelectedRights, ' ', ''));
END //

-- ---------------------------------------------------------------- UserController

CREATE PROCEDURE GetUsersForDropDown()
BEGIN
    SELECT User_Id, UserName FROM Users ORDER BY UserName;
END //

CREATE PROCEDURE spAX_Std_GetUsersForDropDownListBox()
BEGIN
    SELECT User_Id, UserName, UserFirstName, UserLastName, EmployeeNumber,
        TRIM(CONCAT(UserName, ' (', TRIM(CONCAT(IFNULL(UserFirstName, ''), ' ', IFNULL(UserLastName, ''))), ')')) AS DisplayName
    FROM Users ORDER BY UserName;
END //

CREATE PROCEDURE spAX_Std_GetUserEmails()
BEGIN
    SELECT UserEmail AS Email FROM Users WHERE UserEmail IS NOT NULL AND UserEmail <> '' ORDER BY User_Id;
END //

CREATE PROCEDURE spAX_Cust_Jaldator_UsersPrinterPathGet(p_User_Id INT)
BEGIN
    SELECT PrinterPath FROM Users WHERE User_Id = p_User_Id;
END //

CREATE PROCEDURE spAX_Std_UsersLanguageGet(p_User_Id INT)
BEGIN
    SELECT Language, Culture FROM Users WHERE User_Id = p_User_Id;
END //

CREATE PROCEDURE spAX_Std_UsersLanguageSave(p_User_Id INT, p_Language VARCHAR(20), p_Culture VARCHAR(20))
BEGIN
    UPDATE Users SET Language = p_Language, Culture = p_Culture WHERE User_Id = p_User_Id;
END //

-- p_password is the hash of GetPasswordHash; domain and system type narrow the match only when sent.
CREATE PROCEDURE spAX_STD_Users_Validate(p_userName VARCHAR(100), p_password VARCHAR(64), p_domain VARCHAR(100),
    p_SystemType VARCHAR(10))
BEGIN
    SELECT User_Id, UserName, EmployeeNumber, ExternalUserId, fnAX_Std_UserRightsList(User_Id) AS Rights
    FROM Users
    WHERE UserName = p_userName AND UserPassword = p_password
      AND (p_domain IS NULL OR UserSystemUnit = p_domain)
      AND (p_SystemType IS NULL OR UserSystemType = p_SystemType);
END //

CREATE PROCEDURE spAX_STD_Users_ValidateByName(p_userName VARCHAR(100), p_domain VARCHAR(100))
BEGIN
    SELECT User_Id, UserName, EmployeeNumber, ExternalUserId, fnAX_Std_UserRightsList(User_Id) AS Rights
    FROM Users
    WHERE UserName = p_userName AND (p_domain IS NULL OR UserSystemUnit = p_domain);
END //

-- The user's station logins within [fromdate, todate); a login still open counts as open until now.
CREATE PROCEDURE spUserOSWorkTimePeriod(p_userid INT, p_fromdate DATETIME(3), p_todate DATETIME(3), p_now DATETIME(3))
BEGIN
    SELECT l.opStLogin_Id, l.OperatorStation_Id, os.Name AS OperatorStationName, l.logintime,
        IFNULL(l.logouttime, p_now) AS logouttime, l.LogOutType, l.logouttime IS NULL AS IsOpen,
        TIMESTAMPDIFF(MINUTE, GREATEST(l.logintime, p_fromdate), LEAST(IFNULL(l.logouttime, p_now), p_todate)) AS WorkMinutes
    FROM opstationlogin l JOIN OperatorStation os ON os.OperatorStation_Id = l.OperatorStation_Id
    WHERE l.user_Id = p_userid AND l.logintime < p_todate AND IFNULL(l.logouttime, p_now) > p_fromdate
    ORDER BY l.logintime;
END //

-- Whole hours the user was logged in within the period; overlapping logins on several stations count once.
CREATE PROCEDURE spUserWorkTimePeriod(p_userid INT, p_fromdate DATETIME(3), p_todate DATETIME(3), p_now DATETIME(3))
BEGIN
    DECLARE v_hours INT;
    SELECT IFNULL(SUM(sec), 0) DIV 3600 INTO v_hours FROM (
        SELECT TIMESTAMPDIFF(SECOND, MIN(s), MAX(e)) AS sec FROM (
            SELECT s, e, SUM(CASE WHEN s <= prev_e THEN 0 ELSE 1 END) OVER (ORDER BY s, e) AS grp FROM (
                SELECT s, e, MAX(e) OVER (ORDER BY s, e ROWS BETWEEN UNBOUNDED PRECEDING AND 1 PRECEDING) AS prev_e FROM (
                    SELECT GREATEST(logintime, p_fromdate) AS s, LEAST(IFNULL(logouttime, p_now), p_todate) AS e
                    FROM opstationlogin
                    WHERE user_Id = p_userid AND logintime < p_todate AND IFNULL(logouttime, p_now) > p_fromdate
                ) iv WHERE e > s
            ) m
        ) g GROUP BY grp
    ) x;
    SELECT v_hours AS periodWhours;
END //

-- Table-valued function, called as SELECT * FROM [dbo].[fn_GetUserLoggedInDays](@User_Id): the days on which the user
-- was logged in at a station, one row a day (a login still open lasts until now).
CREATE PROCEDURE fn_GetUserLoggedInDays(p_User_Id INT)
BEGIN
    WITH RECURSIVE d (LoggedInDay, LastDay) AS (
        SELECT CAST(logintime AS DATE), CAST(IFNULL(logouttime, NOW(3)) AS DATE) FROM opstationlogin WHERE user_Id = p_User_Id
        UNION
        SELECT LoggedInDay + INTERVAL 1 DAY, LastDay FROM d WHERE LoggedInDay < LastDay)
    SELECT DISTINCT LoggedInDay FROM d ORDER BY LoggedInDay;
END //

CREATE FUNCTION fn_GetCustomOsConfig(p_User_Id INT) RETURNS TEXT
BEGIN
    RETURN IFNULL((SELECT CustomOsConfig FROM Users WHERE User_Id = p_User_Id), '');
END //

CREATE PROCEDURE UpdateCustomOsConfig(p_User_Id INT, p_OsSelection TEXT)
BEGIN
    UPDATE Users SET CustomOsConfig = p_OsSelection WHERE User_Id = p_User_Id;
END //

CREATE PROCEDURE spLoginUserToOpStation(p_userId INT, p_osId INT, p_now DATETIME(3), OUT p_opStLoginId INT)
BEGIN
    INSERT INTO opstationlogin (user_Id, OperatorStation_Id, logintime) VALUES (p_userId, p_osId, p_now);
    SET p_opStLoginId = LAST_INSERT_ID();
END //

CREATE PROCEDURE spLogOutUser(p_opStLoginId INT, p_LogOutType VARCHAR(100), p_Now DATETIME(3), p_SessionId VARCHAR(100))
BEGIN
    UPDATE opstationlogin SET logouttime = p_Now, LogOutType = p_LogOutType, SessionId = p_SessionId
    WHERE opStLogin_Id = p_opStLoginId AND logouttime IS NULL;
END //

CREATE PROCEDURE spAX_Std_UsersSessionSave(p_SessionValue LONGTEXT, p_SessionId VARCHAR(100), p_Now DATETIME(3))
BEGIN
    INSERT INTO UserSessions (SessionId, SessionValue, Created, LastAccess) VALUES (p_SessionId, p_SessionValue, p_Now, p_Now)
    ON DUPLICATE KEY UPDATE SessionValue = p_SessionValue, LastAccess = p_Now;
END //

CREATE PROCEDURE spAX_Std_UpdateUserSessionsLastAccess(p_SessionIds TEXT, p_Now DATETIME(3))
BEGIN
    UPDATE UserSessions SET LastAccess = p_Now WHERE FIND_IN_SET(SessionId, p_SessionIds);
END //

-- Deletes the sessions idle for longer than the given minutes and returns their ids.
CREATE PROCEDURE spAX_Std_DeleteOldUserSessions(p_inactivityTimeInMinutes DOUBLE, p_Now DATETIME(3))
BEGIN
    DELETE FROM UserSessions
    WHERE LastAccess < p_Now - INTERVAL ROUND(p_inactivityTimeInMinutes * 60000000) MICROSECOND
    RETURNING SessionId;
END //

-- Loading a session counts as an access.
CREATE PROCEDURE spAX_Std_UserGetFromSession(p_SessionId VARCHAR(100), p_Now DATETIME(3))
BEGIN
    UPDATE UserSessions SET LastAccess = p_Now WHERE SessionId = p_SessionId;
    SELECT SessionId, SessionValue, Created, LastAccess FROM UserSessions WHERE SessionId = p_SessionId;
END //

-- A user is an administrator when one of their groups is an admin group.
CREATE FUNCTION fnAX_Std_Users_CheckIfAdminUser(p_User_Id INT) RETURNS BOOLEAN
BEGIN
    RETURN EXISTS (SELECT 1 FROM Users_UserGroups uug JOIN UserGroups g ON g.UserGroup_Id = uug.UserGroup_Id
                   WHERE uug.User_Id = p_User_Id AND g.IsAdmin = 1);
END //

CREATE PROCEDURE spAX_Std_getUserOriginSystemType(p_user_Id INT)
BEGIN
    SELECT UserSystemType FROM Users WHERE User_Id = p_user_Id;
END //

CREATE PROCEDURE spAX_Std_getUsersList()
BEGIN
    SELECT User_Id, UserName, EmployeeNumber, ExternalUserId, fnAX_Std_UserRightsList(User_Id) AS Rights
    FROM Users ORDER BY UserName;
END //

-- ---------------------------------------------------------------- UserRightController

-- Every right, with whether the user has it directly and through a group.
CREATE PROCEDURE spAX_Std_UserRightGet(p_user_id INT)
BEGIN
    SELECT r.Right_Id, r.Name, r.Parent, r.TerminalPoint, r.SortOrderNo,
        EXISTS (SELECT 1 FROM User_Rights ur WHERE ur.User_Id = p_user_id AND ur.Right_Id = r.Right_Id) AS Granted,
        EXISTS (SELECT 1 FROM Users_UserGroups uug JOIN UserGroup_Rights gr ON gr.UserGroup_Id = uug.UserGroup_Id
                WHERE uug.User_Id = p_user_id AND gr.Right_Id = r.Right_Id) AS GrantedByGroup
    FROM Rights r ORDER BY r.Parent, r.SortOrderNo, r.Right_Id;
END //

-- The user's effective rights: their own and their groups'; an administrator has all.
CREATE PROCEDURE spAX_Std_UserGrantedRightsFinalGet(p_User_id INT)
BEGIN
    SELECT r.Right_Id, r.Name, r.Parent, r.TerminalPoint
    FROM Rights r
    WHERE fnAX_Std_Users_CheckIfAdminUser(p_User_id)
       OR EXISTS (SELECT 1 FROM User_Rights ur WHERE ur.User_Id = p_User_id AND ur.Right_Id = r.Right_Id)
       OR EXISTS (SELECT 1 FROM Users_UserGroups uug JOIN UserGroup_Rights gr ON gr.UserGroup_Id = uug.UserGroup_Id
                  WHERE uug.User_Id = p_User_id AND gr.Right_Id = r.Right_Id)
    ORDER BY r.Parent, r.SortOrderNo, r.Right_Id;
END //

-- Groups and users as one tree: a group row (TerminalPoint 0, Parent 0), and a user row under each of the
-- user's groups (under 0 when the user has none).
CREATE PROCEDURE spAX_Std_UserGetAll()
BEGIN
    DROP TEMPORARY TABLE IF EXISTS tmpUserTree;
    CREATE TEMPORARY TABLE tmpUserTree (ID INT NOT NULL, Parent INT NOT NULL, Name VARCHAR(100) NOT NULL,
        TerminalPoint BOOLEAN NOT NULL);
    INSERT INTO tmpUserTree SELECT UserGroup_Id, 0, GroupName, 0 FROM UserGroups;
    INSERT INTO tmpUserTree
        SELECT u.User_Id, IFNULL(uug.UserGroup_Id, 0), u.UserName, 1
        FROM Users u LEFT JOIN Users_UserGroups uug ON uug.User_Id = u.User_Id;
    SELECT ID, Parent, Name, TerminalPoint FROM tmpUserTree;
    DROP TEMPORARY TABLE tmpUserTree;
END //

-- The rights a group can be given, with whether it has them; an admin group sees and has all.
CREATE PROCEDURE spAX_Std_UserGroupRightsGet(p_UserGroup_Id INT, p_Admin BOOLEAN)
BEGIN
    SELECT r.Right_Id, r.Name, r.Parent, r.TerminalPoint, r.SortOrderNo,
        (p_Admin OR EXISTS (SELECT 1 FROM UserGroup_Rights gr WHERE gr.UserGroup_Id = p_UserGroup_Id AND gr.Right_Id = r.Right_Id)) AS Granted
    FROM Rights r WHERE p_Admin OR r.AdminOnly = 0
    ORDER BY r.Parent, r.SortOrderNo, r.Right_Id;
END //

CREATE PROCEDURE spAX_Std_UserGroupCustomReportsGet(p_UserGroup_Id INT)
BEGIN
    SELECT cr.CustomReport_Id, cr.CustomReportName, cr.Description, cr.ReportPath
    FROM UserGroup_CustomReport gcr JOIN CustomReport cr ON cr.CustomReport_Id = gcr.CustomReport_Id
    WHERE gcr.UserGroup_Id = p_UserGroup_Id ORDER BY cr.CustomReportName;
END //

-- The rights given to the user directly.
CREATE PROCEDURE spAX_Std_UserGrantedRightsGet(p_User_id INT)
BEGIN
    SELECT r.Right_Id, r.Name, r.Parent, r.TerminalPoint
    FROM User_Rights ur JOIN Rights r ON r.Right_Id = ur.Right_Id
    WHERE ur.User_Id = p_User_id ORDER BY r.Parent, r.SortOrderNo, r.Right_Id;
END //

-- The settings of one user (the fields of UserInfo), or of all users when no id is sent.
CREATE PROCEDURE spAX_Std_UserSettingsGetById(p_User_id INT)
BEGIN
    SELECT User_Id, UserName, UserPassword AS Password, EmployeeNumber, LastLoggedInOS, LastLoggedInDepartments,
        LastLoggedInSites, ScadaPPConfig, AllOS, IsCustom, LastLoggedInOsTitle, Language, Culture, UserSystemType,
        ExternalUserId, UserSystemUnit AS Domain
    FROM Users WHERE p_User_id IS NULL OR User_Id = p_User_id ORDER BY UserName;
END //

CREATE PROCEDURE spAX_Std_GetConnectedUserGroupsForUser(p_User_id INT)
BEGIN
    SELECT g.UserGroup_Id, g.GroupName, g.Color, g.IsAdmin
    FROM Users_UserGroups uug JOIN UserGroups g ON g.UserGroup_Id = uug.UserGroup_Id
    WHERE uug.User_Id = p_User_id ORDER BY g.GroupName;
END //

CREATE PROCEDURE spAX_Std_GetDepartmentsForUser(p_User_id INT)
BEGIN
    SELECT d.Department_Id, d.Name
    FROM Users_Departments ud JOIN Department d ON d.Department_Id = ud.Department_Id
    WHERE ud.User_Id = p_User_id ORDER BY d.SortOrderNo, d.Name;
END //

-- The rights whose default flag equals the value sent (by default: the rights new users and groups get).
CREATE PROCEDURE spAX_Std_DefaultUserRightsGet(p_defaultValue BOOLEAN)
BEGIN
    SET p_defaultValue = IFNULL(p_defaultValue, 1);
    SELECT Right_Id, Name, Parent, TerminalPoint FROM Rights WHERE IsDefault = p_defaultValue
    ORDER BY Parent, SortOrderNo, Right_Id;
END //

CREATE PROCEDURE spAX_Std_UserGroupCreateNew(p_groupName VARCHAR(100), p_color INT, p_selectedRights TEXT,
    p_isAdmin BOOLEAN, p_selectedMenuFavoriteItems TEXT, p_ADGroups TEXT, p_DefaultDeps TEXT)
BEGIN
    DECLARE v_id INT;
    INSERT INTO UserGroups (GroupName, Color, IsAdmin) VALUES (p_groupName, p_color, IFNULL(p_isAdmin, 0));
    SET v_id = LAST_INSERT_ID();
    CALL spAX_Std_UserGroupLinksSave(v_id, p_selectedRights, p_selectedMenuFavoriteItems, p_ADGroups, p_DefaultDeps);
    SELECT v_id AS UserGroup_Id;
END //

-- Return value: 0 when updated, 1 when there is no such group.
CREATE PROCEDURE spAX_Std_UserGroupUpdate(p_UserGroup_Id INT, p_groupName VARCHAR(100), p_color INT, p_selectedRights TEXT,
    p_selectedMenuFavoriteItems TEXT, p_ADGroups TEXT, p_DefaultDeps TEXT, OUT p_ReturnValue INT)
BEGIN
    SET p_ReturnValue = 1;
    IF EXISTS (SELECT 1 FROM UserGroups WHERE UserGroup_Id = p_UserGroup_Id) THEN
        UPDATE UserGroups SET GroupName = p_groupName, Color = p_color WHERE UserGroup_Id = p_UserGroup_Id;
        CALL spAX_Std_UserGroupLinksSave(p_UserGroup_Id, p_selectedRights, p_selectedMenuFavoriteItems, p_ADGroups, p_DefaultDeps);
        SET p_ReturnValue = 0;
    END IF;
END //

-- The id the next new user gets.
CREATE PROCEDURE spAX_Std_UserAvailableIdGet()
BEGIN
    DECLARE v_id INT;
    SELECT AUTO_INCREMENT INTO v_id FROM information_schema.TABLES
    WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'users';
    SELECT v_id AS User_Id;
END //

-- Return value: 0 with the new id in User_ID; 1 when the login already exists in that domain.
CREATE PROCEDURE spAX_Std_UserCreateNew(p_EmployeeNumber INT, p_UserName VARCHAR(100), p_UserFirstName VARCHAR(100),
    p_UserLastName VARCHAR(100), p_UserEmail VARCHAR(200), p_UserPhone VARCHAR(50), p_UserPassword VARCHAR(64),
    p_SelectedGroups TEXT, p_ConnectedDepartments TEXT, p_SelectedRights TEXT, p_UserSystemType VARCHAR(10),
    p_ExternalUserId VARCHAR(64), p_UserSystemUnit VARCHAR(100), OUT p_User_ID INT, OUT p_ReturnValue INT)
BEGIN
    IF EXISTS (SELECT 1 FROM Users WHERE UserName = p_UserName AND IFNULL(UserSystemUnit, '') = IFNULL(p_UserSystemUnit, '')) THEN
        SET p_ReturnValue = 1;
    ELSE
        INSERT INTO Users (EmployeeNumber, UserName, UserFirstName, UserLastName, UserEmail, UserPhone, UserPassword,
            UserSystemType, ExternalUserId, UserSystemUnit, Created)
        VALUES (IFNULL(p_EmployeeNumber, 0), p_UserName, p_UserFirstName, p_UserLastName, p_UserEmail, p_UserPhone,
            p_UserPassword, IFNULL(p_UserSystemType, 'PDT'), p_ExternalUserId, p_UserSystemUnit, NOW(3));
        SET p_User_ID = LAST_INSERT_ID();
        CALL spAX_Std_UserLinksSave(p_User_ID, p_SelectedGroups, p_ConnectedDepartments, p_SelectedRights);
        SET p_ReturnValue = 0;
    END IF;
END //

-- A NULL password, system type, external id or domain keeps the stored one. Return value: 0 when updated,
-- 1 when there is no such user.
CREATE PROCEDURE spAX_Std_UserUpdate(p_User_Id INT, p_EmployeeNumber INT, p_UserName VARCHAR(100), p_UserFirstName VARCHAR(100),
    p_UserLastName VARCHAR(100), p_UserEmail VARCHAR(200), p_UserPhone VARCHAR(50), p_UserPassword VARCHAR(64),
    p_SelectedGroups TEXT, p_ConnectedDepartments TEXT, p_SelectedRights TEXT, p_UserSystemType VARCHAR(10),
    p_ExternalUserId VARCHAR(64), p_UserSystemUnit VARCHAR(100), OUT p_ReturnValue INT)
BEGIN
    SET p_ReturnValue = 1;
    IF EXISTS (SELECT 1 FROM Users WHERE User_Id = p_User_Id) THEN
        UPDATE Users SET EmployeeNumber = IFNULL(p_EmployeeNumber, EmployeeNumber), UserName = IFNULL(p_UserName, UserName),
            UserFirstName = p_UserFirstName, UserLastName = p_UserLastName, UserEmail = p_UserEmail, UserPhone = p_UserPhone,
            UserPassword = IFNULL(p_UserPassword, UserPassword), UserSystemType = IFNULL(p_UserSystemType, UserSystemType),
            ExternalUserId = IFNULL(p_ExternalUserId, ExternalUserId), UserSystemUnit = IFNULL(p_UserSystemUnit, UserSystemUnit)
        WHERE User_Id = p_User_Id;
        CALL spAX_Std_UserLinksSave(p_User_Id, p_SelectedGroups, p_ConnectedDepartments, p_SelectedRights);
        SET p_ReturnValue = 0;
    END IF;
END //

CREATE PROCEDURE spAX_Std_UserGroupDelete(p_UserGroup_id INT)
BEGIN
    CALL spAX_Std_UserGroupLinksSave(p_UserGroup_id, '', '', '', '');
    DELETE FROM UserGroup_CustomReport WHERE UserGroup_Id = p_UserGroup_id;
    DELETE FROM Users_UserGroups WHERE UserGroup_Id = p_UserGroup_id;
    DELETE FROM UserGroups WHERE UserGroup_Id = p_UserGroup_id;
END //

-- Rows of other tables that name the user (what a delete must hand over).
CREATE FUNCTION fnAX_Std_UserReferencesCount(p_User_Id INT) RETURNS INT
BEGIN
    RETURN (SELECT COUNT(*) FROM opstationlogin WHERE user_Id = p_User_Id)
         + (SELECT COUNT(*) FROM ReportTemplate WHERE User_Id = p_User_Id)
         + (SELECT COUNT(*) FROM SettingPreset WHERE User_Id = p_User_Id)
         + (SELECT COUNT(*) FROM Department WHERE p_User_Id IN (ContactUser_Id, CreatorUser_Id))
         + (SELECT COUNT(*) FROM Orders WHERE UserId = p_User_Id)
         + (SELECT COUNT(*) FROM OrderBatch WHERE User_Id = p_User_Id)
         + (SELECT COUNT(*) FROM MaterialBatchUsage WHERE User_Id = p_User_Id)
         + (SELECT COUNT(*) FROM ReportedAmount WHERE User_Id = p_User_Id)
         + (SELECT COUNT(*) FROM PUTimeScrapped WHERE UserId = p_User_Id)
         + (SELECT COUNT(*) FROM Team WHERE UserId = p_User_Id)
         + (SELECT COUNT(*) FROM ProdPlace WHERE UpdatedBy = p_User_Id)
         + (SELECT COUNT(*) FROM DowntimeType WHERE UpdatedBy = p_User_Id)
         + (SELECT COUNT(*) FROM DowntimeOccasion WHERE CodedBy = p_User_Id);
END //

-- Deletes the user and hands the rows that name them to the replacement user. Return value: 0 when deleted;
-- 1 when the user does not exist, or rows name the user and the replacement is the user or no existing user.
CREATE PROCEDURE spAX_Std_UserDelete(p_User_Id INT, p_ReplaceUser_id INT, OUT p_ReturnValue INT)
BEGIN
    SET p_ReturnValue = 1;
    IF EXISTS (SELECT 1 FROM Users WHERE User_Id = p_User_Id)
       AND (fnAX_Std_UserReferencesCount(p_User_Id) = 0
            OR EXISTS (SELECT 1 FROM Users WHERE User_Id = p_ReplaceUser_id AND User_Id <> p_User_Id)) THEN
        UPDATE opstationlogin SET user_Id = p_ReplaceUser_id WHERE user_Id = p_User_Id;
        UPDATE ReportTemplate SET User_Id = p_ReplaceUser_id WHERE User_Id = p_User_Id;
        UPDATE SettingPreset SET User_Id = p_ReplaceUser_id WHERE User_Id = p_User_Id;
        UPDATE Department SET ContactUser_Id = p_ReplaceUser_id WHERE ContactUser_Id = p_User_Id;
        UPDATE Department SET CreatorUser_Id = p_ReplaceUser_id WHERE CreatorUser_Id = p_User_Id;
        UPDATE Orders SET UserId = p_ReplaceUser_id WHERE UserId = p_User_Id;
        UPDATE OrderBatch SET User_Id = p_ReplaceUser_id WHERE User_Id = p_User_Id;
        UPDATE MaterialBatchUsage SET User_Id = p_ReplaceUser_id WHERE User_Id = p_User_Id;
        UPDATE ReportedAmount SET User_Id = p_ReplaceUser_id WHERE User_Id = p_User_Id;
        UPDATE PUTimeScrapped SET UserId = p_ReplaceUser_id WHERE UserId = p_User_Id;
        UPDATE Team SET UserId = p_ReplaceUser_id WHERE UserId = p_User_Id;
        UPDATE ProdPlace SET UpdatedBy = p_ReplaceUser_id WHERE UpdatedBy = p_User_Id;
        UPDATE DowntimeType SET UpdatedBy = p_ReplaceUser_id WHERE UpdatedBy = p_User_Id;
        UPDATE DowntimeOccasion SET CodedBy = p_ReplaceUser_id WHERE CodedBy = p_User_Id;
        CALL spAX_Std_UserLinksSave(p_User_Id, '', '', '');
        DELETE FROM Users WHERE User_Id = p_User_Id;
        SET p_ReturnValue = 0;
    END IF;
END //

-- Return value: how many rows of other tables name the user (0: the user can be deleted without a replacement).
CREATE PROCEDURE spAX_Std_CheckUserDelete(p_User_Id INT, OUT p_ReturnValue INT)
BEGIN
    SET p_ReturnValue = fnAX_Std_UserReferencesCount(p_User_Id);
END //

-- The menu items a group can pick as favourites (admin-only ones for admin groups), with whether it has.
CREATE PROCEDURE spAX_Std_MenuFavoriteAllItemGet(p_UserGroup_Id INT, p_Admin BOOLEAN)
BEGIN
    SELECT i.MenuFavoriteItem_Id, i.Name, i.Parent, i.Right_Id, i.SortOrderNo,
        EXISTS (SELECT 1 FROM UserGroup_MenuFavorite gm
                WHERE gm.UserGroup_Id = p_UserGroup_Id AND gm.MenuFavoriteItem_Id = i.MenuFavoriteItem_Id) AS Selected
    FROM MenuFavoriteItem i WHERE p_Admin OR i.AdminOnly = 0
    ORDER BY i.Parent, i.SortOrderNo, i.MenuFavoriteItem_Id;
END //

-- The favourites of the user's groups.
CREATE PROCEDURE spAX_Std_MenuFavoriteSelectedItemGet(p_User_Id INT)
BEGIN
    SELECT DISTINCT i.MenuFavoriteItem_Id, i.Name, i.Parent, i.Right_Id, i.SortOrderNo
    FROM Users_UserGroups uug
    JOIN UserGroup_MenuFavorite gm ON gm.UserGroup_Id = uug.UserGroup_Id
    JOIN MenuFavoriteItem i ON i.MenuFavoriteItem_Id = gm.MenuFavoriteItem_Id
    WHERE uug.User_Id = p_User_Id ORDER BY i.Parent, i.SortOrderNo, i.MenuFavoriteItem_Id;
END //

-- Stores the new password as GetPasswordHash does: MD5 of UTF-16LE lower(login) + password, upper-case hex.
-- Return value: 0 when changed, 1 when there is no such user.
CREATE PROCEDURE spAX_Std_UserPasswordUpdate(p_User_Id INT, p_NewPassword VARCHAR(200), OUT p_ReturnValue INT)
BEGIN
    UPDATE Users SET UserPassword = UPPER(MD5(CONVERT(CONCAT(LOWER(UserName), p_NewPassword) USING utf16le)))
    WHERE User_Id = p_User_Id;
    SET p_ReturnValue = IF(ROW_COUNT() > 0, 0, 1);
END //

-- Return value: 1 for an administrator, else 0.
CREATE PROCEDURE spAX_Std_IsUserAdministrator(p_User_Id INT, OUT p_ReturnValue INT)
BEGIN
    SET p_ReturnValue = fnAX_Std_Users_CheckIfAdminUser(p_User_Id);
END //

-- Return value: the user sharing most groups, then most departments, with the user (administrators first, then
-- the lowest id); 0 when there is no other user.
CREATE PROCEDURE spAX_Std_GetClosestUserCollegueId(p_User_Id INT, OUT p_ReturnValue INT)
BEGIN
    SET p_ReturnValue = IFNULL((
        SELECT u.User_Id FROM Users u WHERE u.User_Id <> p_User_Id
        ORDER BY (SELECT COUNT(*) FROM Users_UserGroups a JOIN Users_UserGroups b ON b.UserGroup_Id = a.UserGroup_Id
                  WHERE a.User_Id = p_User_Id AND b.User_Id = u.User_Id) DESC,
                 (SELECT COUNT(*) FROM Users_Departments a JOIN Users_Departments b ON b.Department_Id = a.Department_Id
                  WHERE a.User_Id = p_User_Id AND b.User_Id = u.User_Id) DESC,
                 fnAX_Std_Users_CheckIfAdminUser(u.User_Id) DESC, u.User_Id
        LIMIT 1), 0);
END //

-- 1 when one of the groups (comma-separated ids) is an admin group or has the AXM right, else 0.
CREATE PROCEDURE spAX_Std_IsAXMForUserGroupsAllowed(p_groupIDs TEXT)
BEGIN
    DECLARE v_allowed INT;
    SET v_allowed = EXISTS (
        SELECT 1 FROM UserGroups g
        WHERE FIND_IN_SET(g.UserGroup_Id, REPLACE(p_groupIDs, ' ', ''))
          AND (g.IsAdmin = 1 OR EXISTS (SELECT 1 FROM UserGroup_Rights gr JOIN Rights r ON r.Right_Id = gr.Right_Id
                                        WHERE gr.UserGroup_Id = g.UserGroup_Id AND r.Name = 'cRightAXM')));
    SELECT v_allowed AS Allowed;
END //

-- ---------------------------------------------------------------- ADController

-- Syncs the stored AD groups with the full list from AD (JSON rows {Guids, ADGroupName}): adds new groups,
-- renames known ones, removes the ones gone (with their mappings). Return value 0.
CREATE PROCEDURE spAX_Std_UpdateADGroups(p_Details LONGTEXT, OUT p_ReturnValue INT)
BEGIN
    DROP TEMPORARY TABLE IF EXISTS tmpADGroups;
    CREATE TEMPORARY TABLE tmpADGroups (ADGroup_GUID VARCHAR(36) NOT NULL PRIMARY KEY, ADGroupName VARCHAR(256) NOT NULL);
    INSERT IGNORE INTO tmpADGroups
        SELECT LOWER(j.Guids), IFNULL(j.ADGroupName, '')
        FROM JSON_TABLE(p_Details, '$[*]' COLUMNS (Guids CHAR(36) PATH '$.Guids', ADGroupName VARCHAR(256) PATH '$.ADGroupName')) j
        WHERE j.Guids IS NOT NULL;
    DELETE FROM ADGroup_UserGroup WHERE ADGroup_GUID NOT IN (SELECT ADGroup_GUID FROM tmpADGroups);
    DELETE FROM ADGroups WHERE ADGroup_GUID NOT IN (SELECT ADGroup_GUID FROM tmpADGroups);
    INSERT INTO ADGroups (ADGroup_GUID, ADGroupName) SELECT ADGroup_GUID, ADGroupName FROM tmpADGroups
    ON DUPLICATE KEY UPDATE ADGroupName = VALUES(ADGroupName);
    DROP TEMPORARY TABLE tmpADGroups;
    SET p_ReturnValue = 0;
END //

-- The user groups mapped to AD groups: all mappings, or those of the GUIDs sent (separated by ';').
CREATE PROCEDURE spAX_Std_getUserGroupsForADGroups(p_GUIDs TEXT)
BEGIN
    SELECT m.UserGroup_Id, m.ADGroup_GUID, a.ADGroupName, g.GroupName
    FROM ADGroup_UserGroup m
    JOIN ADGroups a ON a.ADGroup_GUID = m.ADGroup_GUID
    JOIN UserGroups g ON g.UserGroup_Id = m.UserGroup_Id
    WHERE p_GUIDs IS NULL OR FIND_IN_SET(m.ADGroup_GUID, LOWER(REPLACE(REPLACE(p_GUIDs, ' ', ''), ';', ',')))
    ORDER BY m.UserGroup_Id, a.ADGroupName;
END //

CREATE PROCEDURE spAX_Std_GetDepartmentsForUserGroups(p_Group_Ids TEXT)
BEGIN
    SELECT gd.UserGroup_Id, d.Department_Id, d.Name
    FROM UserGroup_DefaultDepartment gd JOIN Department d ON d.Department_Id = gd.Department_Id
    WHERE FIND_IN_SET(gd.UserGroup_Id, REPLACE(p_Group_Ids, ' ', ''))
    ORDER BY gd.UserGroup_Id, d.SortOrderNo, d.Name;
END //

-- The default departments of all the user's groups, each once.
CREATE PROCEDURE spAX_Std_GetAllDefaultDepartmentsForUser(p_User_Id INT)
BEGIN
    SELECT DISTINCT d.Department_Id, d.Name, d.SortOrderNo
    FROM Users_UserGroups uug
    JOIN UserGroup_DefaultDepartment gd ON gd.UserGroup_Id = uug.UserGroup_Id
    JOIN Department d ON d.Department_Id = gd.Department_Id
    WHERE uug.User_Id = p_User_Id ORDER BY d.SortOrderNo, d.Name;
END //

-- The AD groups, with whether each is mapped to the user group; masks (separated by ';' or ',', with the
-- wildcards * and ?) keep only the groups whose name matches one of them.
CREATE PROCEDURE spAX_Std_GetADGroupsForUserGroup(p_Group_Id INT, p_Masks TEXT)
BEGIN
    SELECT a.ADGroup_GUID, a.ADGroupName,
        EXISTS (SELECT 1 FROM ADGroup_UserGroup m WHERE m.ADGroup_GUID = a.ADGroup_GUID AND m.UserGroup_Id = p_Group_Id) AS Connected
    FROM ADGroups a
    WHERE p_Masks IS NULL OR EXISTS (
        SELECT 1 FROM JSON_TABLE(CONCAT('["', REPLACE(REPLACE(REPLACE(REPLACE(p_Masks, '\\', '\\\\'), '"', '\\"'), ',', ';'),
                                 ';', '","'), '"]'), '$[*]' COLUMNS (Mask VARCHAR(256) PATH '$')) j
        WHERE TRIM(j.Mask) <> '' AND a.ADGroupName LIKE REPLACE(REPLACE(TRIM(j.Mask), '*', '%'), '?', '_'))
    ORDER BY a.ADGroupName;
END //

DELIMITER ;
