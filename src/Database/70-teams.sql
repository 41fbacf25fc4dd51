-- Teams, next and temporary calendars of operator stations, logbook notes.

CREATE TABLE Team (
  Team_Id INT AUTO_INCREMENT PRIMARY KEY,
  TeamName VARCHAR(100) NOT NULL,
  Description VARCHAR(400) NULL,
  UserId INT NULL,                            -- created/changed by (sent as text)
  Color INT NULL,
  Flag INT NULL,
  Extra VARCHAR(400) NULL,
  Team_Nr VARCHAR(50) NULL,
  Updated DATETIME(3) NULL,
  Active BOOLEAN NOT NULL DEFAULT 1
);

-- Calendar events name teams (WeekSetEvent comes before Team): a team in a calendar can't be deleted.
ALTER TABLE WeekSetEvent ADD CONSTRAINT FK_WeekSetEvent_Team FOREIGN KEY (Team_Id) REFERENCES Team (Team_Id);

-- The calendar a station switches to once StartDate has come.
CREATE TABLE OperatorStation_NextCalendar (
  OperatorStation_Id INT NOT NULL PRIMARY KEY,
  Calendar_Id INT NOT NULL,
  StartDate DATETIME(3) NOT NULL,
  Updated DATETIME(3) NULL,
  CONSTRAINT FK_OS_NextCalendar_OS FOREIGN KEY (OperatorStation_Id) REFERENCES OperatorStation (OperatorStation_Id),
  CONSTRAINT FK_OS_NextCalendar_Calendar FOREIGN KEY (Calendar_Id) REFERENCES Calendar (Calendar_Id)
);

-- A temporary calendar period of a station (overrides the station's calendar).
CREATE TABLE TemporaryCalendar (
  TemporaryCalendar_Id INT AUTO_INCREMENT PRIMARY KEY,
  OperatorStation_Id INT NOT NULL,
  Calendar_Id INT NULL,
  Team_Id INT NULL,
  ValidFrom DATETIME(3) NOT NULL,
  ValidTo DATETIME(3) NOT NULL,
  IsProduction BOOLEAN NOT NULL DEFAULT 1,
  CONSTRAINT FK_TemporaryCalendar_OS FOREIGN KEY (OperatorStation_Id) REFERENCES OperatorStation (OperatorStation_Id),
  CONSTRAINT FK_TemporaryCalendar_Calendar FOREIGN KEY (Calendar_Id) REFERENCES Calendar (Calendar_Id),
  CONSTRAINT FK_TemporaryCalendar_Team FOREIGN KEY (Team_Id) REFERENCES Team (Team_Id)
);

CREATE TABLE LogbookNote (
  LBN_Id INT AUTO_INCREMENT PRIMARY KEY,
  CreationDate DATETIME(3) NOT NULL,
  Text TEXT NOT NULL,
  Signature VARCHAR(200) NULL,
  Updated DATETIME(3) NULL
);

-- Stations a note is written for, with the per-station flag.
CREATE TABLE LogbookNote_OperatorStation (
  LBN_Id INT NOT NULL,
  OperatorStation_Id INT NOT NULL,
  Flag BOOLEAN NOT NULL DEFAULT 0,
  PRIMARY KEY (LBN_Id, OperatorStation_Id),
  CONSTRAINT FK_LBN_OS_Note FOREIGN KEY (LBN_Id) REFERENCES LogbookNote (LBN_Id) ON DELETE CASCADE,
  CONSTRAINT FK_LBN_OS_OS FOREIGN KEY (OperatorStation_Id) REFERENCES OperatorStation (OperatorStation_Id)
);

-- Production places a note is about, with read/unread.
CREATE TABLE LogbookNote_ProdPlace (
  LBN_Id INT NOT NULL,
  ProdPlace_Id INT NOT NULL,
  IsRead BOOLEAN NOT NULL DEFAULT 0,
  PRIMARY KEY (LBN_Id, ProdPlace_Id),
  CONSTRAINT FK_LBN_PP_Note FOREIGN KEY (LBN_Id) REFERENCES LogbookNote (LBN_Id) ON DELETE CASCADE,
  CONSTRAINT FK_LBN_PP_PP FOREIGN KEY (ProdPlace_Id) REFERENCES ProdPlace (ProdPlace_Id)
);

-- Teams a note is addressed to; TeamAction 1 AllTeams, 2 CurrentTeams, 3 NextTeams.
CREATE TABLE LogbookNote_Team (
  LBN_Id INT NOT NULL,
  Team_Id INT NOT NULL,
  TeamAction INT NOT NULL DEFAULT 1,
  PRIMARY KEY (LBN_Id, Team_Id),
  CONSTRAINT FK_LBN_Team_Note FOREIGN KEY (LBN_Id) REFERENCES LogbookNote (LBN_Id) ON DELETE CASCADE,
  CONSTRAINT FK_LBN_Team_Team FOREIGN KEY (Team_Id) REFERENCES Team (Team_Id)
);

-- The teams of the events of each station's calendar and of its next calendar.
CREATE VIEW vOperatorStationTeam AS
  SELECT DISTINCT c.OperatorStation_Id, e.Team_Id
  FROM (SELECT OperatorStation_Id, Calendar_Id FROM OperatorStation WHERE Calendar_Id IS NOT NULL
        UNION SELECT OperatorStation_Id, Calendar_Id FROM OperatorStation_NextCalendar) c
  JOIN WeekSet w ON w.Calendar_Id = c.Calendar_Id
  JOIN WeekSetEvent e ON e.WeekSet_Id = w.WeekSet_Id
  WHERE e.Team_Id IS NOT NULL;

-- A note with its stations, production places and teams as comma lists.
CREATE VIEW vLogbookNote AS
  SELECT n.LBN_Id, n.CreationDate, n.Text, n.Signature, n.Updated,
    (SELECT GROUP_CONCAT(o.OperatorStation_Id ORDER BY o.OperatorStation_Id) FROM LogbookNote_OperatorStation o
      WHERE o.LBN_Id = n.LBN_Id) AS OSIds,
    (SELECT GROUP_CONCAT(p.ProdPlace_Id ORDER BY p.ProdPlace_Id) FROM LogbookNote_ProdPlace p
      WHERE p.LBN_Id = n.LBN_Id) AS PPIds,
    (SELECT GROUP_CONCAT(pp.Name ORDER BY pp.Name SEPARATOR ', ') FROM LogbookNote_ProdPlace p
      JOIN ProdPlace pp ON pp.ProdPlace_Id = p.ProdPlace_Id WHERE p.LBN_Id = n.LBN_Id) AS ProdPlaces,
    (SELECT GROUP_CONCAT(t.Team_Id ORDER BY t.Team_Id) FROM LogbookNote_Team t WHERE t.LBN_Id = n.LBN_Id) AS TeamIds,
    (SELECT GROUP_CONCAT(tm.TeamName ORDER BY tm.TeamName SEPARATOR ', ') FROM LogbookNote_Team t
      JOIN Team tm ON tm.Team_Id = t.Team_Id WHERE t.LBN_Id = n.LBN_Id) AS Teams,
    (SELECT MAX(t.TeamAction) FROM LogbookNote_Team t WHERE t.LBN_Id = n.LBN_Id) AS TeamSelection
  FROM LogbookNote n;

DELIMITER //

-- Teams

CREATE PROCEDURE spAX_Std_TeamGet()
BEGIN
  SELECT Team_Id, TeamName, Description, UserId, Color, Flag, Extra, Team_Nr, Updated, Active
  FROM Team ORDER BY TeamName;
END //

CREATE PROCEDURE spAX_Std_TeamGetActive(p_Active BOOLEAN)
BEGIN
  SELECT Team_Id, TeamName, Description, UserId, Color, Flag, Extra, Team_Nr, Updated, Active
  FROM Team WHERE Active = p_Active ORDER BY TeamName;
END //

CREATE PROCEDURE spAX_Std_TeamGetById(p_Id INT)
BEGIN
  SELECT Team_Id, TeamName, Description, UserId, Color, Flag, Extra, Team_Nr, Updated, Active
  FROM Team WHERE Team_Id = p_Id;
END //

CREATE PROCEDURE spAX_Std_Team_Insert(p_TeamName VARCHAR(100), p_Description VARCHAR(400), p_UserId VARCHAR(20),
  p_Color INT, p_Flag INT, p_Extra VARCHAR(400), p_Team_Nr VARCHAR(50), p_Updated DATETIME(3), p_Active INT)
BEGIN
  INSERT INTO Team (TeamName, Description, UserId, Color, Flag, Extra, Team_Nr, Updated, Active)
  VALUES (p_TeamName, p_Description, p_UserId, p_Color, p_Flag, p_Extra, p_Team_Nr, p_Updated, p_Active <> 0);
  SELECT CAST(LAST_INSERT_ID() AS INT) AS Team_Id;
END //

-- Gives the number of updated teams (1, or 0 when there is no such team).
CREATE PROCEDURE spAX_Std_Team_Update(p_Team_Id INT, p_TeamName VARCHAR(100), p_Description VARCHAR(400),
  p_UserId VARCHAR(20), p_Color INT, p_Team_Nr VARCHAR(50), p_Updated DATETIME(3), p_Active INT)
BEGIN
  UPDATE Team SET TeamName = p_TeamName, Description = p_Description, UserId = p_UserId, Color = p_Color,
    Team_Nr = p_Team_Nr, Updated = p_Updated, Active = p_Active <> 0
  WHERE Team_Id = p_Team_Id;
  SELECT CAST(ROW_COUNT() AS INT) AS Updated;
END //

-- A team still named by a calendar, a temporary calendar or a logbook note can't be deleted (foreign key error).
CREATE PROCEDURE spAX_Std_Team_Delete(p_Team_Id INT, OUT p_ReturnValue INT)
BEGIN
  DELETE FROM Team WHERE Team_Id = p_Team_Id;
  SET p_ReturnValue = ROW_COUNT();
END //

CREATE PROCEDURE spAx_Std_Team_GetByOS()
BEGIN
  SELECT v.OperatorStation_Id, os.Name AS OperatorStation, t.Team_Id, t.TeamName
  FROM vOperatorStationTeam v
  JOIN OperatorStation os ON os.OperatorStation_Id = v.OperatorStation_Id
  JOIN Team t ON t.Team_Id = v.Team_Id
  ORDER BY os.Name, t.TeamName;
END //

CREATE PROCEDURE spAx_Std_Team_GetActiveByOSes(p_OSes TEXT)
BEGIN
  SELECT t.Team_Id, t.TeamName, t.Color, t.Team_Nr
  FROM Team t
  WHERE t.Active = 1 AND EXISTS (SELECT 1 FROM vOperatorStationTeam v
    WHERE v.Team_Id = t.Team_Id AND FIND_IN_SET(v.OperatorStation_Id, p_OSes))
  ORDER BY t.TeamName;
END //

-- Calendars

CREATE PROCEDURE Scheduler_fillCalendar()
BEGIN
  SELECT Calendar_Id, Name, Description, Color, StartDate FROM Calendar ORDER BY Name;
END //

CREATE PROCEDURE Scheduler_fillTeam()
BEGIN
  SELECT Team_Id, TeamName, Color, Team_Nr FROM Team WHERE Active = 1 ORDER BY TeamName;
END //

-- The earliest start of a calendar period (week set, else the calendar's start) of the stations' calendars.
CREATE PROCEDURE spAX_Std_GetMinPeriodStartTime(p_osIds TEXT)
BEGIN
  SELECT MIN(IFNULL(w.StartDate, c.StartDate)) AS MinStartTime
  FROM OperatorStation os
  JOIN Calendar c ON c.Calendar_Id = os.Calendar_Id
  LEFT JOIN WeekSet w ON w.Calendar_Id = c.Calendar_Id
  WHERE FIND_IN_SET(os.OperatorStation_Id, p_osIds);
END //

-- Takes the calendar (any, or only p_CalendarId) from the station; gives the number of stations changed.
CREATE PROCEDURE spAx_Std_DisconnectScheduleFromOs(p_OperatorStationId INT, p_CalendarId INT, OUT p_ReturnValue INT)
BEGIN
  UPDATE OperatorStation SET Calendar_Id = NULL
  WHERE OperatorStation_Id = p_OperatorStationId AND Calendar_Id = IFNULL(p_CalendarId, Calendar_Id);
  SET p_ReturnValue = ROW_COUNT();
END //

-- Fills tmpPlanedCalendar with the planned intervals (shifts and breaks) of the stations (NULL: all) within
-- [p_Start, p_End): the station's calendar until its next calendar starts, then the next one; temporary
-- calendar periods replace both (with their calendar, or as one interval of their team when they have none).
-- A calendar's week set in force on a day is the one started last (else the calendar's start); its week
-- within the cycle counts from the Monday of that start.
CREATE PROCEDURE spAx_Std_FillPlanedCalendar(p_OSIds TEXT, p_Start DATETIME(3), p_End DATETIME(3))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS tmpSpan, tmpPlanedCalendar;
  CREATE TEMPORARY TABLE tmpSpan (OperatorStation_Id INT, Calendar_Id INT, Team_Id INT, IsProduction BOOLEAN,
    FromTime DATETIME(3), ToTime DATETIME(3), IsTemporary BOOLEAN);
  CREATE TEMPORARY TABLE tmpPlanedCalendar (OperatorStation_Id INT, Calendar_Id INT, Team_Id INT,
    Subject VARCHAR(100), StartTime DATETIME(3), EndTime DATETIME(3), IsProduction BOOLEAN, Color INT,
    IsTemporary BOOLEAN);

  INSERT INTO tmpSpan
    SELECT OperatorStation_Id, Calendar_Id, Team_Id, IsProduction, GREATEST(ValidFrom, p_Start),
      LEAST(ValidTo, p_End), 1
    FROM TemporaryCalendar
    WHERE (p_OSIds IS NULL OR FIND_IN_SET(OperatorStation_Id, p_OSIds)) AND ValidFrom < p_End AND ValidTo > p_Start;

  -- The regular spans, cut into the pieces between temporary periods: each piece starts at the span's start or
  -- at the end of a temporary period, outside any, and ends at the next temporary period.
  INSERT INTO tmpSpan (OperatorStation_Id, Calendar_Id, FromTime, ToTime, IsTemporary)
    WITH r AS (
      SELECT os.OperatorStation_Id, os.Calendar_Id, p_Start AS FromTime, LEAST(p_End, IFNULL(n.StartDate, p_End)) AS ToTime
      FROM OperatorStation os LEFT JOIN OperatorStation_NextCalendar n ON n.OperatorStation_Id = os.OperatorStation_Id
      WHERE os.Calendar_Id IS NOT NULL
      UNION ALL
      SELECT n.OperatorStation_Id, n.Calendar_Id, GREATEST(p_Start, n.StartDate), p_End
      FROM OperatorStation_NextCalendar n),
    pt AS (
      SELECT r.*, r.FromTime AS PieceStart FROM r
      UNION ALL
      SELECT r.*, t.ValidTo FROM r JOIN TemporaryCalendar t ON t.OperatorStation_Id = r.OperatorStation_Id
        AND t.ValidTo > r.FromTime AND t.ValidTo < r.ToTime)
    SELECT OperatorStation_Id, Calendar_Id, PieceStart,
      LEAST(ToTime, IFNULL((SELECT MIN(t.ValidFrom) FROM TemporaryCalendar t
        WHERE t.OperatorStation_Id = pt.OperatorStation_Id AND t.ValidFrom > pt.PieceStart), ToTime)), 0
    FROM pt
    WHERE (p_OSIds IS NULL OR FIND_IN_SET(OperatorStation_Id, p_OSIds)) AND PieceStart < ToTime
      AND NOT EXISTS (SELECT 1 FROM TemporaryCalendar t WHERE t.OperatorStation_Id = pt.OperatorStation_Id
        AND t.ValidFrom <= pt.PieceStart AND t.ValidTo > pt.PieceStart);

  INSERT INTO tmpPlanedCalendar
    SELECT x.OperatorStation_Id, x.Calendar_Id, x.Team_Id, x.Subject, GREATEST(x.StartTime, x.FromTime),
      LEAST(x.EndTime, x.ToTime), x.IsProduction, x.Color, x.IsTemporary
    FROM (
      SELECT s.OperatorStation_Id, s.Calendar_Id, s.FromTime, s.ToTime, s.IsTemporary, e.Team_Id, e.Subject,
        e.IsProduction, e.Color, d.Day + INTERVAL TIME_TO_SEC(e.StartTime) SECOND AS StartTime,
        d.Day + INTERVAL TIME_TO_SEC(e.EndTime) + IF(e.EndTime <= e.StartTime, 86400, 0) SECOND AS EndTime
      FROM tmpSpan s
      JOIN (SELECT DATE(p_Start) - INTERVAL 1 DAY + INTERVAL seq DAY AS Day FROM seq_0_to_3700
            WHERE seq <= DATEDIFF(p_End, p_Start) + 1) d
        ON d.Day >= DATE(s.FromTime) - INTERVAL 1 DAY AND d.Day < s.ToTime
      JOIN WeekSet w ON w.WeekSet_Id = (SELECT w2.WeekSet_Id FROM WeekSet w2 JOIN Calendar c2 ON c2.Calendar_Id = w2.Calendar_Id
          WHERE w2.Calendar_Id = s.Calendar_Id AND DATE(IFNULL(IFNULL(w2.StartDate, c2.StartDate), d.Day)) <= d.Day
          ORDER BY IFNULL(w2.StartDate, c2.StartDate) DESC, w2.SortOrderNo DESC LIMIT 1)
      JOIN Calendar c ON c.Calendar_Id = w.Calendar_Id
      JOIN WeekSetEvent e ON e.WeekSet_Id = w.WeekSet_Id AND e.WeekDays & (1 << WEEKDAY(d.Day)) <> 0
        AND e.WeekNo = FLOOR((DATEDIFF(d.Day, DATE(IFNULL(IFNULL(w.StartDate, c.StartDate), '2001-01-01')))
          + WEEKDAY(IFNULL(IFNULL(w.StartDate, c.StartDate), '2001-01-01'))) / 7) MOD GREATEST(w.WeekCount, 1) + 1
      ) x
    WHERE x.StartTime < x.ToTime AND x.EndTime > x.FromTime
    UNION ALL
    SELECT OperatorStation_Id, NULL, Team_Id, NULL, FromTime, ToTime, IsProduction, NULL, 1
    FROM tmpSpan WHERE IsTemporary = 1 AND Calendar_Id IS NULL;
  DROP TEMPORARY TABLE tmpSpan;
END //

-- Planned production time per station (NULL: all) within [p_StartTime, p_EndTime) and up to p_NowTime, in
-- seconds, breaks taken off. The window defaults to the day of p_NowTime.
CREATE PROCEDURE spAX_Std_PlanedProdTime_GetForTG(p_OSIds TEXT, p_StartTime DATETIME(3), p_EndTime DATETIME(3),
  p_NowTime DATETIME(3))
BEGIN
  SET p_StartTime = IFNULL(p_StartTime, DATE(p_NowTime));
  SET p_EndTime = IFNULL(p_EndTime, p_StartTime + INTERVAL 1 DAY);
  CALL spAx_Std_FillPlanedCalendar(p_OSIds, p_StartTime, p_EndTime);
  -- Signed seconds of each interval, whole and up to now: production adds, a break within production takes off.
  SELECT os.OperatorStation_Id,
    CAST(IFNULL(SUM(x.Secs), 0) AS INT) AS PlanedProdTime,
    CAST(IFNULL(SUM(x.SecsToNow), 0) AS INT) AS PlanedProdTimeToNow
  FROM OperatorStation os
  LEFT JOIN (
    SELECT OperatorStation_Id, TIMESTAMPDIFF(SECOND, StartTime, EndTime) AS Secs,
      GREATEST(0, TIMESTAMPDIFF(SECOND, StartTime, LEAST(EndTime, p_NowTime))) AS SecsToNow
    FROM tmpPlanedCalendar WHERE IsProduction = 1
    UNION ALL
    SELECT p.OperatorStation_Id, -TIMESTAMPDIFF(SECOND, GREATEST(p.StartTime, b.StartTime), LEAST(p.EndTime, b.EndTime)),
      -GREATEST(0, TIMESTAMPDIFF(SECOND, GREATEST(p.StartTime, b.StartTime), LEAST(p.EndTime, b.EndTime, p_NowTime)))
    FROM tmpPlanedCalendar p JOIN tmpPlanedCalendar b ON b.OperatorStation_Id = p.OperatorStation_Id
      AND b.IsProduction = 0 AND b.StartTime < p.EndTime AND b.EndTime > p.StartTime
    WHERE p.IsProduction = 1) x ON x.OperatorStation_Id = os.OperatorStation_Id
  WHERE p_OSIds IS NULL OR FIND_IN_SET(os.OperatorStation_Id, p_OSIds)
  GROUP BY os.OperatorStation_Id
  ORDER BY os.OperatorStation_Id;
  DROP TEMPORARY TABLE tmpPlanedCalendar;
END //

-- The planned intervals of the stations (NULL: all) within the window (default: the day of p_NowTime);
-- IsCurrent marks the ones in force at p_NowTime.
CREATE PROCEDURE getPlanedCalendar(p_OPStationIds TEXT, p_StartTime DATETIME(3), p_EndTime DATETIME(3),
  p_NowTime DATETIME(3))
BEGIN
  SET p_StartTime = IFNULL(p_StartTime, DATE(p_NowTime));
  SET p_EndTime = IFNULL(p_EndTime, p_StartTime + INTERVAL 1 DAY);
  CALL spAx_Std_FillPlanedCalendar(p_OPStationIds, p_StartTime, p_EndTime);
  SELECT p.OperatorStation_Id, p.Calendar_Id, p.Team_Id, t.TeamName, p.Subject, p.StartTime, p.EndTime,
    p.IsProduction, IFNULL(p.Color, t.Color) AS Color, p.IsTemporary,
    p.StartTime <= p_NowTime AND p.EndTime > p_NowTime AS IsCurrent
  FROM tmpPlanedCalendar p LEFT JOIN Team t ON t.Team_Id = p.Team_Id
  ORDER BY p.OperatorStation_Id, p.StartTime, p.IsProduction DESC;
  DROP TEMPORARY TABLE tmpPlanedCalendar;
END //

-- Per week day (1 Monday ... 7 Sunday) whether the event may take it: no other event of its week set of the same
-- kind (shift or break) overlaps its hours that day, counting the events of the same week of the cycle that day and
-- those of the days before and after that run past midnight (Sunday's next day is Monday of the next cycle week).
-- All days are free for an event not saved yet.
CREATE PROCEDURE spAX_Std_CalendarsAllowedWeekDaysGet(p_WeekSetEvent_Id INT, p_WeekSet_Id INT)
BEGIN
  SELECT CAST(d.seq + 1 AS INT) AS WeekDay, CAST(1 << d.seq AS INT) AS DayBit,
    NOT EXISTS (SELECT 1 FROM WeekSetEvent o JOIN WeekSet ws ON ws.WeekSet_Id = o.WeekSet_Id
      JOIN (SELECT -1 AS Off UNION ALL SELECT 0 UNION ALL SELECT 1) k
      WHERE o.WeekSet_Id = p_WeekSet_Id AND o.WeekSetEvent_Id <> p_WeekSetEvent_Id
        AND o.IsProduction = e.IsProduction
        AND o.WeekDays & (1 << MOD(CAST(d.seq AS SIGNED) + k.Off + 7, 7)) <> 0
        AND o.WeekNo = MOD(e.WeekNo - 1 + FLOOR((CAST(d.seq AS SIGNED) + k.Off) / 7) + GREATEST(ws.WeekCount, 1),
          GREATEST(ws.WeekCount, 1)) + 1
        AND TIME_TO_SEC(o.StartTime) + 86400 * k.Off < TIME_TO_SEC(e.EndTime) + IF(e.EndTime <= e.StartTime, 86400, 0)
        AND TIME_TO_SEC(e.StartTime) < TIME_TO_SEC(o.EndTime) + IF(o.EndTime <= o.StartTime, 86400, 0) + 86400 * k.Off)
      AS Allowed
  FROM seq_0_to_6 d LEFT JOIN WeekSetEvent e ON e.WeekSetEvent_Id = p_WeekSetEvent_Id
  ORDER BY d.seq;
END //

-- A due next calendar (its start at or before p_timeNow) becomes the station's calendar.
CREATE PROCEDURE spAX_Std_CheckIfConnectOSToCalendar(p_os_id INT, p_timeNow DATETIME(3))
BEGIN
  UPDATE OperatorStation os JOIN OperatorStation_NextCalendar n ON n.OperatorStation_Id = os.OperatorStation_Id
  SET os.Calendar_Id = n.Calendar_Id
  WHERE os.OperatorStation_Id = p_os_id AND n.StartDate <= p_timeNow;
  DELETE FROM OperatorStation_NextCalendar WHERE OperatorStation_Id = p_os_id AND StartDate <= p_timeNow;
END //

-- Replaces the station's next calendar; a start already come connects it at once. Gives the rows written (1).
CREATE PROCEDURE spAx_Std_SetNextCalendarToOS(p_OperatorStationId INT, p_CalendarId INT, p_StartDate DATETIME(3),
  p_DateNow DATETIME(3), OUT p_ReturnValue INT)
BEGIN
  DELETE FROM OperatorStation_NextCalendar WHERE OperatorStation_Id = p_OperatorStationId;
  INSERT INTO OperatorStation_NextCalendar (OperatorStation_Id, Calendar_Id, StartDate, Updated)
  VALUES (p_OperatorStationId, p_CalendarId, p_StartDate, p_DateNow);
  SET p_ReturnValue = ROW_COUNT();
  CALL spAX_Std_CheckIfConnectOSToCalendar(p_OperatorStationId, p_DateNow);
END //

CREATE PROCEDURE spAx_Std_UpdateNextCalendarForOS(p_OperatorStationId INT, p_CalendarId INT, p_StartDate DATETIME(3),
  p_Now DATETIME(3))
BEGIN
  UPDATE OperatorStation_NextCalendar SET Calendar_Id = p_CalendarId, StartDate = p_StartDate, Updated = p_Now
  WHERE OperatorStation_Id = p_OperatorStationId;
  CALL spAX_Std_CheckIfConnectOSToCalendar(p_OperatorStationId, p_Now);
END //

CREATE PROCEDURE spAx_Std_DeleteNextCalendarFromOS(p_OperatorStationId INT, p_CalendarId INT)
BEGIN
  DELETE FROM OperatorStation_NextCalendar
  WHERE OperatorStation_Id = p_OperatorStationId AND Calendar_Id = p_CalendarId;
END //

-- The station's next calendar while its start is still to come.
CREATE PROCEDURE spAx_Std_GetNextCalendarByOsId(p_OperatorStationId INT, p_DateNow DATETIME(3))
BEGIN
  SELECT n.OperatorStation_Id, n.Calendar_Id, c.Name, n.StartDate, n.Updated
  FROM OperatorStation_NextCalendar n JOIN Calendar c ON c.Calendar_Id = n.Calendar_Id
  WHERE n.OperatorStation_Id = p_OperatorStationId AND n.StartDate > p_DateNow;
END //

CREATE PROCEDURE spAx_Std_HasTempCalendar(p_Now DATETIME(3), p_OsId INT)
BEGIN
  DECLARE v_has BOOLEAN;
  SET v_has = EXISTS (SELECT 1 FROM TemporaryCalendar
    WHERE OperatorStation_Id = p_OsId AND ValidFrom <= p_Now AND ValidTo > p_Now);
  SELECT v_has AS HasTempCalendar;
END //

-- Logbook notes

-- Links the note to the teams p_TeamSelection picks at the stations: 1 their active teams, 2 the teams on shift
-- at the note's creation, 3 the teams of each station's first production shift starting after it.
CREATE PROCEDURE spAx_Std_LBN_LinkTeams(p_LBN_Id INT, p_OSIds TEXT, p_TeamSelection INT)
BEGIN
  DECLARE v_at DATETIME(3);
  SELECT CreationDate INTO v_at FROM LogbookNote WHERE LBN_Id = p_LBN_Id;
  IF p_TeamSelection = 1 THEN
    INSERT INTO LogbookNote_Team (LBN_Id, Team_Id, TeamAction)
      SELECT DISTINCT p_LBN_Id, v.Team_Id, 1 FROM vOperatorStationTeam v JOIN Team t ON t.Team_Id = v.Team_Id
      WHERE t.Active = 1 AND FIND_IN_SET(v.OperatorStation_Id, p_OSIds);
  ELSE
    -- No stations: no teams (to FillPlanedCalendar NULL means all stations).
    CALL spAx_Std_FillPlanedCalendar(IFNULL(p_OSIds, ''), v_at - INTERVAL 1 DAY, v_at + INTERVAL 35 DAY);
    INSERT INTO LogbookNote_Team (LBN_Id, Team_Id, TeamAction)
      SELECT DISTINCT p_LBN_Id, p.Team_Id, p_TeamSelection FROM tmpPlanedCalendar p
      WHERE p.Team_Id IS NOT NULL AND IF(p_TeamSelection = 2, p.StartTime <= v_at AND p.EndTime > v_at,
        p.IsProduction = 1 AND p.StartTime = (SELECT MIN(n.StartTime) FROM tmpPlanedCalendar n
          WHERE n.OperatorStation_Id = p.OperatorStation_Id AND n.IsProduction = 1 AND n.Team_Id IS NOT NULL
            AND n.StartTime > v_at));
    DROP TEMPORARY TABLE tmpPlanedCalendar;
  END IF;
END //

-- A note flagged to teams (p_TeamSelection given) is flagged at its stations.
CREATE PROCEDURE spAx_Std_InsertLBN(p_CreationDate DATETIME(3), p_Text TEXT, p_Signature VARCHAR(200), p_OSIds TEXT,
  p_PPs TEXT, p_TeamSelection INT)
BEGIN
  DECLARE v_id INT;
  INSERT INTO LogbookNote (CreationDate, Text, Signature) VALUES (p_CreationDate, p_Text, p_Signature);
  SET v_id = LAST_INSERT_ID();
  INSERT INTO LogbookNote_OperatorStation (LBN_Id, OperatorStation_Id, Flag)
    SELECT v_id, OperatorStation_Id, p_TeamSelection IS NOT NULL FROM OperatorStation
    WHERE FIND_IN_SET(OperatorStation_Id, p_OSIds);
  INSERT INTO LogbookNote_ProdPlace (LBN_Id, ProdPlace_Id)
    SELECT v_id, ProdPlace_Id FROM ProdPlace WHERE FIND_IN_SET(ProdPlace_Id, p_PPs);
  IF p_TeamSelection IS NOT NULL THEN
    CALL spAx_Std_LBN_LinkTeams(v_id, p_OSIds, p_TeamSelection);
  END IF;
  SELECT v_id AS LBN_Id;
END //

-- Keeps or replaces the production places and the teams (picked anew at p_OSIds; none unflags the note).
-- Gives the number of notes updated.
CREATE PROCEDURE spAx_Std_UpdateLBN(p_id INT, p_Text TEXT, p_Signature VARCHAR(200), p_OSIds TEXT,
  p_keepProdPlaceSelection BOOLEAN, p_keepTeamSelection BOOLEAN, p_PPs TEXT, p_TeamSelection INT)
BEGIN
  DECLARE v_count INT;
  UPDATE LogbookNote SET Text = p_Text, Signature = p_Signature, Updated = NOW(3) WHERE LBN_Id = p_id;
  SET v_count = ROW_COUNT();
  IF v_count > 0 AND NOT p_keepProdPlaceSelection THEN
    DELETE FROM LogbookNote_ProdPlace WHERE LBN_Id = p_id;
    INSERT INTO LogbookNote_ProdPlace (LBN_Id, ProdPlace_Id)
      SELECT p_id, ProdPlace_Id FROM ProdPlace WHERE FIND_IN_SET(ProdPlace_Id, p_PPs);
  END IF;
  IF v_count > 0 AND NOT p_keepTeamSelection THEN
    DELETE FROM LogbookNote_Team WHERE LBN_Id = p_id;
    UPDATE LogbookNote_OperatorStation SET Flag = p_TeamSelection IS NOT NULL WHERE LBN_Id = p_id;
    IF p_TeamSelection IS NOT NULL THEN
      CALL spAx_Std_LBN_LinkTeams(p_id, p_OSIds, p_TeamSelection);
    END IF;
  END IF;
  SELECT v_count AS Updated;
END //

CREATE PROCEDURE spAx_Std_DeleteLBNbyId(p_Id INT)
BEGIN
  DELETE FROM LogbookNote WHERE LBN_Id = p_Id;
END //

-- Sets (p_Status 1) or clears (default) the note's flag at the stations.
CREATE PROCEDURE spAx_Std_SetLBNFlag(p_oses TEXT, p_LBN_Id INT, p_Status BOOLEAN)
BEGIN
  UPDATE LogbookNote_OperatorStation SET Flag = IFNULL(p_Status, 0)
  WHERE LBN_Id = p_LBN_Id AND FIND_IN_SET(OperatorStation_Id, p_oses);
END //

-- The notes of the stations, newest first; each list filter applies when not empty, the others when given.
-- Flag: the note is flagged at one of the stations.
CREATE PROCEDURE spAx_Std_GetNotesByFilter(p_oses TEXT, p_PPs TEXT, p_Deps TEXT, p_Teams TEXT,
  p_createdFrom DATETIME(3), p_createdTo DATETIME(3), p_writtenBy VARCHAR(200))
BEGIN
  SELECT v.*, EXISTS (SELECT 1 FROM LogbookNote_OperatorStation f WHERE f.LBN_Id = v.LBN_Id AND f.Flag = 1
      AND FIND_IN_SET(f.OperatorStation_Id, p_oses)) AS Flag
  FROM vLogbookNote v
  WHERE EXISTS (SELECT 1 FROM LogbookNote_OperatorStation o
      WHERE o.LBN_Id = v.LBN_Id AND FIND_IN_SET(o.OperatorStation_Id, p_oses))
    AND (IFNULL(p_PPs, '') = '' OR EXISTS (SELECT 1 FROM LogbookNote_ProdPlace p
      WHERE p.LBN_Id = v.LBN_Id AND FIND_IN_SET(p.ProdPlace_Id, p_PPs)))
    AND (IFNULL(p_Deps, '') = '' OR EXISTS (SELECT 1 FROM LogbookNote_OperatorStation o
      JOIN OperatorStation os ON os.OperatorStation_Id = o.OperatorStation_Id
      WHERE o.LBN_Id = v.LBN_Id AND FIND_IN_SET(os.Department_Id, p_Deps)))
    AND (IFNULL(p_Teams, '') = '' OR EXISTS (SELECT 1 FROM LogbookNote_Team t
      WHERE t.LBN_Id = v.LBN_Id AND FIND_IN_SET(t.Team_Id, p_Teams)))
    AND (p_createdFrom IS NULL OR v.CreationDate >= p_createdFrom)
    AND (p_createdTo IS NULL OR v.CreationDate <= p_createdTo)
    AND (p_writtenBy IS NULL OR v.Signature LIKE CONCAT('%', p_writtenBy, '%'))
  ORDER BY v.CreationDate DESC, v.LBN_Id DESC;
END //

CREATE PROCEDURE spAx_Std_GetNotesByOSes(p_oses TEXT)
BEGIN
  CALL spAx_Std_GetNotesByFilter(p_oses, NULL, NULL, NULL, NULL, NULL, NULL);
END //

CREATE PROCEDURE spAx_Std_GetFlaggedNotesCountByOSes(p_oses TEXT)
BEGIN
  SELECT CAST(COUNT(DISTINCT LBN_Id) AS INT) AS FlaggedNotesCount FROM LogbookNote_OperatorStation
  WHERE Flag = 1 AND FIND_IN_SET(OperatorStation_Id, p_oses);
END //

-- Every station asked (NULL: all) with its number of flagged notes.
CREATE PROCEDURE spAx_Std_GetFlaggedNotesCountSplitByOSes(p_oses TEXT)
BEGIN
  SELECT os.OperatorStation_Id, CAST(COUNT(f.LBN_Id) AS INT) AS FlaggedNotesCount
  FROM OperatorStation os
  LEFT JOIN LogbookNote_OperatorStation f ON f.OperatorStation_Id = os.OperatorStation_Id AND f.Flag = 1
  WHERE p_oses IS NULL OR FIND_IN_SET(os.OperatorStation_Id, p_oses)
  GROUP BY os.OperatorStation_Id
  ORDER BY os.OperatorStation_Id;
END //

-- The active teams of the stations' calendars and the stations' production places.
CREATE PROCEDURE GetTeamsAndPPsForAddNewLBN(p_oses TEXT)
BEGIN
  SELECT 'Team' AS ItemType, v.OperatorStation_Id, t.Team_Id AS Id, t.TeamName AS Name
  FROM vOperatorStationTeam v JOIN Team t ON t.Team_Id = v.Team_Id
  WHERE t.Active = 1 AND FIND_IN_SET(v.OperatorStation_Id, p_oses)
  UNION ALL
  SELECT 'ProdPlace', OperatorStation_Id, ProdPlace_Id, Name FROM ProdPlace WHERE FIND_IN_SET(OperatorStation_Id, p_oses)
  ORDER BY ItemType DESC, OperatorStation_Id, Name;
END //

-- The production place's read or unread notes, newest first, at most p_maxAgeInDays old (NULL: any age).
CREATE PROCEDURE spAx_Std_GetNote(p_ppId INT, p_isRead BOOLEAN, p_maxAgeInDays INT)
BEGIN
  SELECT v.*, p.IsRead
  FROM vLogbookNote v JOIN LogbookNote_ProdPlace p ON p.LBN_Id = v.LBN_Id AND p.ProdPlace_Id = p_ppId
  WHERE p.IsRead = p_isRead AND (p_maxAgeInDays IS NULL OR v.CreationDate >= NOW(3) - INTERVAL p_maxAgeInDays DAY)
  ORDER BY v.CreationDate DESC, v.LBN_Id DESC;
END //

CREATE PROCEDURE spAx_Std_GetTeamsWithAssignedNotesByOSes(p_OSes TEXT)
BEGIN
  SELECT t.Team_Id, t.TeamName, CAST(COUNT(*) AS INT) AS NotesCount
  FROM Team t JOIN LogbookNote_Team n ON n.Team_Id = t.Team_Id
  WHERE EXISTS (SELECT 1 FROM LogbookNote_OperatorStation o
    WHERE o.LBN_Id = n.LBN_Id AND FIND_IN_SET(o.OperatorStation_Id, p_OSes))
  GROUP BY t.Team_Id, t.TeamName
  ORDER BY t.TeamName;
END //

-- Flag: the note is flagged at one of its stations.
CREATE PROCEDURE spAx_Std_GetNoteById(p_noteId INT)
BEGIN
  SELECT v.*, EXISTS (SELECT 1 FROM LogbookNote_OperatorStation f WHERE f.LBN_Id = v.LBN_Id AND f.Flag = 1) AS Flag
  FROM vLogbookNote v WHERE v.LBN_Id = p_noteId;
END //

DELIMITER ;
