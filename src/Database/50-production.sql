-- Production: scrap types, order batches and units, pallets, material batches, WIP areas,
-- reported amounts, produced/scrapped pulse times, scrap registrations.

CREATE TABLE ScrapType (
  ScrapType_Id INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(100) NOT NULL,
  ShortName VARCHAR(50) NULL,
  Description VARCHAR(400) NULL,
  Color INT NULL,                             -- OLE colour
  ScrapCost DOUBLE NOT NULL DEFAULT 0,
  TerminalPoint BOOLEAN NOT NULL DEFAULT 1,   -- 0: category
  Parent INT NOT NULL DEFAULT 0,              -- 0: root
  SecondRate BOOLEAN NOT NULL DEFAULT 0,
  Rework BOOLEAN NOT NULL DEFAULT 0,
  DefaultSortOrderNo INT NOT NULL DEFAULT 0,
  ScrapCodeERP VARCHAR(100) NULL,
  MustHaveNote BOOLEAN NOT NULL DEFAULT 0,
  Active BOOLEAN NOT NULL DEFAULT 1
);

CREATE TABLE ScrapType_Department (
  ScrapType_Id INT NOT NULL,
  Department_Id INT NOT NULL,
  PRIMARY KEY (ScrapType_Id, Department_Id),
  CONSTRAINT FK_ScrapType_Department_ScrapType FOREIGN KEY (ScrapType_Id) REFERENCES ScrapType (ScrapType_Id),
  CONSTRAINT FK_ScrapType_Department_Department FOREIGN KEY (Department_Id) REFERENCES Department (Department_Id)
);

CREATE TABLE ScrapType_OperatorStation (
  ScrapType_Id INT NOT NULL,
  OperatorStation_Id INT NOT NULL,
  SortOrderNo INT NOT NULL DEFAULT 0,
  PRIMARY KEY (ScrapType_Id, OperatorStation_Id),
  CONSTRAINT FK_ScrapType_OS_ScrapType FOREIGN KEY (ScrapType_Id) REFERENCES ScrapType (ScrapType_Id),
  CONSTRAINT FK_ScrapType_OS_OS FOREIGN KEY (OperatorStation_Id) REFERENCES OperatorStation (OperatorStation_Id)
);

-- A batch is one run of an order on its station (start to stop).
CREATE TABLE OrderBatch (
  OrderBatch_Id INT AUTO_INCREMENT PRIMARY KEY,
  Order_Id INT NOT NULL,
  StartTime DATETIME(3) NOT NULL,
  EndTime DATETIME(3) NULL,                   -- NULL: running
  ApprovedAmount DOUBLE NOT NULL DEFAULT 0,
  ScrappedAmount DOUBLE NOT NULL DEFAULT 0,
  Weight DOUBLE NULL,
  FixtureWeight DOUBLE NULL,
  ExportStatus INT NOT NULL DEFAULT 0,
  ExportStatus070 INT NOT NULL DEFAULT 0,     -- 100: exported
  User_Id INT NULL,
  Updated DATETIME(3) NULL,
  CS1 VARCHAR(255) NULL, CS2 VARCHAR(255) NULL, CS3 VARCHAR(255) NULL, CS4 VARCHAR(255) NULL,
  CS5 VARCHAR(255) NULL, CS6 VARCHAR(255) NULL, CS7 VARCHAR(255) NULL, CS8 VARCHAR(255) NULL,
  CS9 VARCHAR(255) NULL, CS10 VARCHAR(255) NULL,
  CONSTRAINT FK_OrderBatch_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id) ON DELETE CASCADE,
  KEY IX_OrderBatch_Order (Order_Id, StartTime)
);

CREATE TABLE Pallet (
  Pallet_Id INT AUTO_INCREMENT PRIMARY KEY,
  OperatorStation_Id INT NOT NULL,
  Created DATETIME(3) NOT NULL,
  Finished DATETIME(3) NULL,
  ExportStatus INT NOT NULL DEFAULT 0,        -- PalletExportStatus: 0 Imported, 1 ReadyToExport, 2 Exported, 3 ReadyToExportAndPrint
  CONSTRAINT FK_Pallet_OS FOREIGN KEY (OperatorStation_Id) REFERENCES OperatorStation (OperatorStation_Id)
);

-- Pallets queued for (re)printing; the given SQL inserts VALUES(@palletId) with no column list.
CREATE TABLE PalletPrint (
  Pallet_Id INT NOT NULL PRIMARY KEY,
  CONSTRAINT FK_PalletPrint_Pallet FOREIGN KEY (Pallet_Id) REFERENCES Pallet (Pallet_Id)
);

-- Units (rolls) produced in a batch; in store until put on a pallet.
CREATE TABLE OrderBatchUnit (
  OrderBatchUnit_Id INT AUTO_INCREMENT PRIMARY KEY,
  OrderBatch_Id INT NOT NULL,
  UnitNo INT NOT NULL DEFAULT 0,
  Amount DOUBLE NOT NULL DEFAULT 0,
  Weight DOUBLE NULL,
  InStore BOOLEAN NOT NULL DEFAULT 1,
  Pallet_Id INT NULL,
  Created DATETIME(3) NOT NULL,
  CONSTRAINT FK_OrderBatchUnit_Batch FOREIGN KEY (OrderBatch_Id) REFERENCES OrderBatch (OrderBatch_Id) ON DELETE CASCADE,
  CONSTRAINT FK_OrderBatchUnit_Pallet FOREIGN KEY (Pallet_Id) REFERENCES Pallet (Pallet_Id)
);

CREATE TABLE WIPArea (
  WIPArea_Id INT AUTO_INCREMENT PRIMARY KEY,
  WIPAreaName VARCHAR(100) NOT NULL,
  StockRequested DATETIME(3) NULL,            -- last material stock request
  StockLastUpdate DATETIME(3) NULL,
  CONSTRAINT UQ_WIPArea_Name UNIQUE (WIPAreaName)
);

-- Which materials are kept in which WIP area.
CREATE TABLE WIPArea_Material (
  WIPArea_Id INT NOT NULL,
  Material_Id INT NOT NULL,
  StockAmount DECIMAL(18,4) NULL,
  PRIMARY KEY (WIPArea_Id, Material_Id),
  CONSTRAINT FK_WIPArea_Material_Area FOREIGN KEY (WIPArea_Id) REFERENCES WIPArea (WIPArea_Id),
  CONSTRAINT FK_WIPArea_Material_Material FOREIGN KEY (Material_Id) REFERENCES Material (Material_Id)
);

CREATE TABLE MaterialBatch (
  MaterialBatch_Id INT AUTO_INCREMENT PRIMARY KEY,
  Material_Id INT NOT NULL,
  Barcode VARCHAR(200) NOT NULL,
  BatchNo VARCHAR(100) NULL,
  Amount DECIMAL(18,4) NOT NULL DEFAULT 0,    -- received amount
  BatchLeft DECIMAL(18,4) NOT NULL DEFAULT 0,
  Unit VARCHAR(50) NULL,
  Status INT NOT NULL DEFAULT 0,              -- e.g. available, in use, empty, sent back
  ExportStatus INT NOT NULL DEFAULT 0,
  WIPArea_Id INT NULL,
  Created DATETIME(3) NULL,
  Updated DATETIME(3) NULL,
  CONSTRAINT FK_MaterialBatch_Material FOREIGN KEY (Material_Id) REFERENCES Material (Material_Id),
  CONSTRAINT FK_MaterialBatch_WIPArea FOREIGN KEY (WIPArea_Id) REFERENCES WIPArea (WIPArea_Id),
  KEY IX_MaterialBatch_Barcode (Barcode)
);

-- Material batches loaded into an order batch, in feeding order.
CREATE TABLE OrderBatch_MaterialBatch (
  OrderBatch_Id INT NOT NULL,
  MaterialBatch_Id INT NOT NULL,
  SortOrderNo INT NOT NULL DEFAULT 0,
  Added DATETIME(3) NOT NULL,
  Removed DATETIME(3) NULL,
  ExportStatus INT NOT NULL DEFAULT 0,
  PRIMARY KEY (OrderBatch_Id, MaterialBatch_Id),
  CONSTRAINT FK_OB_MB_Batch FOREIGN KEY (OrderBatch_Id) REFERENCES OrderBatch (OrderBatch_Id) ON DELETE CASCADE,
  CONSTRAINT FK_OB_MB_MaterialBatch FOREIGN KEY (MaterialBatch_Id) REFERENCES MaterialBatch (MaterialBatch_Id)
);

CREATE TABLE MaterialBatchUsage (
  MaterialBatchUsage_Id INT AUTO_INCREMENT PRIMARY KEY,
  MaterialBatch_Id INT NOT NULL,
  Order_Id INT NOT NULL,
  OrderBatch_Id INT NULL,
  BatchUsed DECIMAL(18,4) NOT NULL,
  User_Id INT NULL,
  UsageTime DATETIME(3) NOT NULL,
  AfterFinish BOOLEAN NOT NULL DEFAULT 0,     -- correction made after the order finished
  CONSTRAINT FK_MBUsage_MaterialBatch FOREIGN KEY (MaterialBatch_Id) REFERENCES MaterialBatch (MaterialBatch_Id),
  CONSTRAINT FK_MBUsage_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id) ON DELETE CASCADE,
  CONSTRAINT FK_MBUsage_User FOREIGN KEY (User_Id) REFERENCES Users (User_Id)
);

CREATE TABLE ReportedAmount (
  ReportedAmount_Id INT AUTO_INCREMENT PRIMARY KEY,
  Order_Id INT NOT NULL,
  User_Id INT NULL,
  ReportedApprovedAmount DOUBLE NOT NULL DEFAULT 0,
  ReportedScrappedAmount DOUBLE NOT NULL DEFAULT 0,
  ReportDate DATETIME(3) NOT NULL,
  Notes TEXT NULL,
  Signature VARCHAR(200) NULL,
  ReportEvent VARCHAR(50) NULL,               -- 'Partly report', 'Order finished', 'Order paused', 'Scrap add'
  ScrapType_Id INT NULL,
  Location VARCHAR(100) NULL,
  CONSTRAINT FK_ReportedAmount_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id) ON DELETE CASCADE,
  CONSTRAINT FK_ReportedAmount_ScrapType FOREIGN KEY (ScrapType_Id) REFERENCES ScrapType (ScrapType_Id)
);

-- Start-counter pulses of an order.
CREATE TABLE PUTimeStart (
  PUTimeStart_Id INT AUTO_INCREMENT PRIMARY KEY,
  Order_Id INT NOT NULL,
  PUTime DATETIME(3) NOT NULL,
  Amount DOUBLE NOT NULL DEFAULT 1,
  CONSTRAINT FK_PUTimeStart_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id) ON DELETE CASCADE,
  KEY IX_PUTimeStart_Order (Order_Id, PUTime)
);

-- Produced (end-counter) pulses of an order.
CREATE TABLE PUTimeEnd (
  PUTimeEnd_Id INT AUTO_INCREMENT PRIMARY KEY,
  Order_Id INT NOT NULL,
  PUTime DATETIME(3) NOT NULL,
  Amount DOUBLE NOT NULL DEFAULT 1,
  CONSTRAINT FK_PUTimeEnd_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id) ON DELETE CASCADE,
  KEY IX_PUTimeEnd_Order (Order_Id, PUTime)
);

-- Produced amounts entered by hand.
CREATE TABLE PUTimeEndManual (
  PUTimeEndManual_Id INT AUTO_INCREMENT PRIMARY KEY,
  Order_Id INT NOT NULL,
  PUTime DATETIME(3) NOT NULL,
  Amount DOUBLE NOT NULL,
  CONSTRAINT FK_PUTimeEndManual_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id) ON DELETE CASCADE
);

-- Scrap registrations.
CREATE TABLE PUTimeScrapped (
  PUTimeScrapped_Id INT AUTO_INCREMENT PRIMARY KEY,
  Order_Id INT NOT NULL,
  Amount DOUBLE NOT NULL,
  PUTime DATETIME(3) NOT NULL,
  ScrapTime DATETIME(3) NOT NULL,
  ScrapType_Id INT NULL,
  Note TEXT NULL,
  Improvement TEXT NULL,
  UserId INT NULL,
  UseAmountPerUnit BOOLEAN NOT NULL DEFAULT 0,
  Updated DATETIME(3) NULL,
  CONSTRAINT FK_PUTimeScrapped_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id) ON DELETE CASCADE,
  CONSTRAINT FK_PUTimeScrapped_ScrapType FOREIGN KEY (ScrapType_Id) REFERENCES ScrapType (ScrapType_Id),
  KEY IX_PUTimeScrapped_Order (Order_Id, ScrapTime)
);

-- Scrapped amounts entered by hand.
CREATE TABLE PUTimeScrappedManual (
  PUTimeScrappedManual_Id INT AUTO_INCREMENT PRIMARY KEY,
  Order_Id INT NOT NULL,
  PUTime DATETIME(3) NOT NULL,
  Amount DOUBLE NOT NULL,
  CONSTRAINT FK_PUTimeScrappedManual_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id) ON DELETE CASCADE
);
