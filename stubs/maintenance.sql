-- Stand-in for the outside SQL-based maintenance systems (SolvilioMM, Rejus, Aretics T7), which can't be had here:
-- a database whose three procedures, called through eMaintenance_System.ExecuteExternProcedure (setting 514 holds the
-- connection string, which then names this database), only record each announcement and return 0 in p_ReturnValue.

CREATE DATABASE maintenance;
USE maintenance;

-- One row per announcement: the procedure called and the values it received, as a JSON object named like the caller's
-- parameters.
CREATE TABLE Announcement (
  Announcement_Id INT AUTO_INCREMENT PRIMARY KEY,
  ProcedureName VARCHAR(50) NOT NULL,
  Received TEXT NOT NULL,
  ReceivedAt DATETIME(3) NOT NULL DEFAULT NOW(3)
);

DELIMITER //

-- SolvilioMM (ms_SolvilioMM): a task for the machine (production place).
CREATE PROCEDURE put_Task(p_SentByEmployee_id INT, p_mashine_id INT, p_DowntimeType VARCHAR(4000), p_priority INT,
  p_DowntimeNote TEXT, p_ReportingTime DATETIME(3), OUT p_ReturnValue INT)
BEGIN
  INSERT INTO Announcement (ProcedureName, Received)
  VALUES ('put_Task', JSON_OBJECT('SentByEmployee_id', p_SentByEmployee_id, 'mashine_id', p_mashine_id,
    'DowntimeType', p_DowntimeType, 'priority', p_priority, 'DowntimeNote', p_DowntimeNote, 'ReportingTime', p_ReportingTime));
  SET p_ReturnValue = 0;
END //

-- Rejus (ms_Rejus): a failure report for the plant (production place); the user id comes as text.
CREATE PROCEDURE FailureReport(p_Header TEXT, p_Description TEXT, p_PlantID INT, p_UserID VARCHAR(100), OUT p_ReturnValue INT)
BEGIN
  INSERT INTO Announcement (ProcedureName, Received)
  VALUES ('FailureReport', JSON_OBJECT('Header', p_Header, 'Description', p_Description, 'PlantID', p_PlantID,
    'UserID', p_UserID));
  SET p_ReturnValue = 0;
END //

-- Aretics T7 (ms_AreticsT7): the downtime occasion, the user and the downtime type.
CREATE PROCEDURE AreticsReport(p_Dto_Id INT, p_User_Id INT, p_DTType_Id INT, p_ReportingTime DATETIME(3),
  OUT p_ReturnValue INT)
BEGIN
  INSERT INTO Announcement (ProcedureName, Received)
  VALUES ('AreticsReport', JSON_OBJECT('Dto_Id', p_Dto_Id, 'User_Id', p_User_Id, 'DTType_Id', p_DTType_Id,
    'ReportingTime', p_ReportingTime));
  SET p_ReturnValue = 0;
END //

DELIMITER ;
