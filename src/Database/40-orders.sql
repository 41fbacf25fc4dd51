-- Articles, documents, orders, order materials, customer-specific label and man-hour data.

CREATE TABLE Articles (
  Article_Id INT AUTO_INCREMENT PRIMARY KEY,
  Article_No VARCHAR(100) NOT NULL,
  ArticleDes VARCHAR(400) NULL,
  Notes TEXT NULL,
  OperationsPerUnitAtStart DOUBLE NULL,
  OperationsPerUnitAtEnd DOUBLE NULL,
  UnitPerPulseFactor DOUBLE NULL,
  notActive BOOLEAN NOT NULL DEFAULT 0,
  EstCycleTimeFromExternalSystem DOUBLE NULL,
  MonitorId VARCHAR(100) NULL,
  MonitorStatus INT NULL,
  InStock DOUBLE NULL,
  RiggTime DOUBLE NULL,                       -- changeover time
  AmountPerPulsStart DOUBLE NULL,
  NumberOfPersons DOUBLE NULL,
  ArticleType VARCHAR(100) NULL,
  MaterialCostPerUnit DOUBLE NULL,
  EstimatedSpeed DOUBLE NULL,
  EstimatedCycleTime DOUBLE NULL,
  EditStatus INT NULL,
  AmountPerScrapFactor DOUBLE NULL,           -- NULL read as 1
  AmountPerScrapUnit VARCHAR(50) NULL,        -- NULL read as the ScrapUnit setting
  CS1 VARCHAR(255) NULL, CS2 VARCHAR(255) NULL, CS3 VARCHAR(255) NULL, CS4 VARCHAR(255) NULL,
  CS5 VARCHAR(255) NULL, CS6 VARCHAR(255) NULL, CS7 VARCHAR(255) NULL, CS8 VARCHAR(255) NULL,
  Updated DATETIME(3) NULL,
  KEY IX_Articles_No (Article_No)
);

CREATE TABLE Article_Department (
  Article_Id INT NOT NULL,
  Department_Id INT NOT NULL,
  PRIMARY KEY (Article_Id, Department_Id),
  CONSTRAINT FK_Article_Department_Article FOREIGN KEY (Article_Id) REFERENCES Articles (Article_Id),
  CONSTRAINT FK_Article_Department_Department FOREIGN KEY (Department_Id) REFERENCES Department (Department_Id)
);

-- Documents; Path is a format string with {0} for the root folder.
CREATE TABLE Document (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  Name VARCHAR(200) NOT NULL,
  Path VARCHAR(1000) NOT NULL
);

-- Documents of an article; DocType names its Doc_<DocType> column in Articles_GetAll.
CREATE TABLE Article_Document (
  Article_Id INT NOT NULL,
  Document_Id INT NOT NULL,
  DocType VARCHAR(50) NOT NULL DEFAULT 'Document',
  PRIMARY KEY (Article_Id, Document_Id),
  CONSTRAINT FK_Article_Document_Article FOREIGN KEY (Article_Id) REFERENCES Articles (Article_Id),
  CONSTRAINT FK_Article_Document_Document FOREIGN KEY (Document_Id) REFERENCES Document (Id)
);

CREATE TABLE Orders (
  Order_Id INT AUTO_INCREMENT PRIMARY KEY,
  Order_No VARCHAR(100) NOT NULL,
  OperatorStation_Id INT NOT NULL,
  Article_Id INT NULL,
  ProductNo VARCHAR(100) NULL,
  ProductDes VARCHAR(400) NULL,
  ReportNo VARCHAR(100) NULL,
  OperationNo VARCHAR(50) NULL,               -- read as Operation
  CustomerName VARCHAR(200) NULL,
  ArticleType VARCHAR(100) NULL,
  StartTime DATETIME(3) NULL,
  EndTime DATETIME(3) NULL,
  StartTime_planned DATETIME(3) NULL,
  EndTime_planned DATETIME(3) NULL,
  Active BOOLEAN NOT NULL DEFAULT 0,          -- running on its station
  Completed BOOLEAN NOT NULL DEFAULT 0,
  Paused BOOLEAN NOT NULL DEFAULT 0,
  Priority INT NULL,                          -- NULL: no priority
  RiggTime DOUBLE NULL,                       -- changeover time
  EstimatedAmount DOUBLE NULL,
  First DOUBLE NULL,
  Second DOUBLE NULL,
  AmountPerUnit DOUBLE NULL,
  OPUnitTime DOUBLE NULL,                     -- goal cycle time
  AmountPerPulseStart DOUBLE NULL,
  NumberOfPersons DOUBLE NULL,
  NumberOfPersonsUsed DOUBLE NULL,
  MaterialCostPerUnit DOUBLE NULL,
  OrderSpecificCost DOUBLE NULL,
  AmountPerScrapFactor DOUBLE NULL,
  AmountPerScrapUnit VARCHAR(50) NULL,
  DistributionFactor DOUBLE NOT NULL DEFAULT 1,
  MasterOrder_Id INT NULL,
  Notes TEXT NULL,
  ManHour DOUBLE NULL,                        -- customer-specific man-hours
  WipNumber VARCHAR(100) NULL,                -- customer-specific WIP number
  CS1 VARCHAR(255) NULL, CS2 VARCHAR(255) NULL, CS3 VARCHAR(255) NULL, CS4 VARCHAR(255) NULL,
  CS5 VARCHAR(255) NULL, CS6 VARCHAR(255) NULL, CS7 VARCHAR(255) NULL, CS8 VARCHAR(255) NULL,
  CS9 VARCHAR(255) NULL, CS10 VARCHAR(255) NULL, CS11 VARCHAR(255) NULL, CS12 VARCHAR(255) NULL,
  UserId INT NULL,                            -- last changed by
  Created DATETIME(3) NULL,
  Updated DATETIME(3) NULL,
  CONSTRAINT FK_Orders_OperatorStation FOREIGN KEY (OperatorStation_Id) REFERENCES OperatorStation (OperatorStation_Id),
  CONSTRAINT FK_Orders_Article FOREIGN KEY (Article_Id) REFERENCES Articles (Article_Id),
  CONSTRAINT FK_Orders_Master FOREIGN KEY (MasterOrder_Id) REFERENCES Orders (Order_Id),
  KEY IX_Orders_No (Order_No),
  KEY IX_Orders_OS_Active (OperatorStation_Id, Active, Completed),
  KEY IX_Orders_ReportNo (ReportNo)
);

CREATE TABLE Order_Document (
  Id INT AUTO_INCREMENT PRIMARY KEY,
  Order_Id INT NOT NULL,
  Name VARCHAR(200) NULL,
  Path VARCHAR(1000) NOT NULL,
  CONSTRAINT FK_Order_Document_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id) ON DELETE CASCADE
);

CREATE TABLE Material (
  Material_Id INT AUTO_INCREMENT PRIMARY KEY,
  MaterialNo VARCHAR(100) NOT NULL,
  Description VARCHAR(400) NULL,
  Unit VARCHAR(50) NULL,
  CONSTRAINT UQ_Material_No UNIQUE (MaterialNo)
);

-- Materials (bill of materials) of an order.
CREATE TABLE Orders_Material (
  Order_Id INT NOT NULL,
  SequenceNumber INT NOT NULL,
  Material_Id INT NOT NULL,
  PlannedAmount DOUBLE NULL,
  UsedAmount DOUBLE NULL,
  Unit VARCHAR(50) NULL,
  PRIMARY KEY (Order_Id, SequenceNumber),
  CONSTRAINT FK_Orders_Material_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id) ON DELETE CASCADE,
  CONSTRAINT FK_Orders_Material_Material FOREIGN KEY (Material_Id) REFERENCES Material (Material_Id)
);

-- Customer-specific label printing: label ranges or label counts per order.
CREATE TABLE OrderPrintLabel (
  OrderPrintLabel_Id INT AUTO_INCREMENT PRIMARY KEY,
  Order_Id INT NOT NULL,
  FromNum INT NULL,
  ToNum INT NULL,
  NumberOfLabels INT NULL,
  AmountPerPallet INT NULL,
  Created DATETIME(3) NULL,
  CONSTRAINT FK_OrderPrintLabel_Order FOREIGN KEY (Order_Id) REFERENCES Orders (Order_Id) ON DELETE CASCADE
);
