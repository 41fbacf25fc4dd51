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
