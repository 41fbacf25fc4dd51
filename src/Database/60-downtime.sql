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
