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
