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

-- Material batch Status: 0 in stock, 1 in use (loaded for an order), 2 empty; SendBack sets the caller's status.
-- Lists of ids arrive as comma-separated text ('3,7,12'); FIND_IN_SET also gives an id's position in the list.
-- A user id of 0 (nobody logged in) is stored as NULL where Users is referenced.

CREATE VIEW vwAx_MaterialBatch AS
SELECT mb.MaterialBatch_Id, mb.Material_Id, m.MaterialNo, m.Description, mb.Barcode, mb.BatchNo, mb.Amount,
       mb.BatchLeft, IFNULL(mb.Unit, m.Unit) AS Unit, mb.Status, mb.ExportStatus, mb.WIPArea_Id, w.WIPAreaName,
       mb.Created, mb.Updated
FROM MaterialBatch mb
JOIN Material m ON m.Material_Id = mb.Material_Id
LEFT JOIN WIPArea w ON w.WIPArea_Id = mb.WIPArea_Id;

CREATE VIEW vwAx_OrderBatchMaterialBatch AS
SELECT ob.Order_Id, l.OrderBatch_Id, l.SortOrderNo, l.Added, l.Removed, l.ExportStatus AS LinkExportStatus, v.*
FROM OrderBatch_MaterialBatch l
JOIN OrderBatch ob ON ob.OrderBatch_Id = l.OrderBatch_Id
JOIN vwAx_MaterialBatch v ON v.MaterialBatch_Id = l.MaterialBatch_Id;

-- Rolls: the units approved from order batches, in store until put on a pallet.
CREATE VIEW vwAx_Roll AS
SELECT u.OrderBatchUnit_Id, u.OrderBatch_Id, ob.Order_Id, o.Order_No, o.OperatorStation_Id, u.UnitNo, u.Amount,
       u.Weight, u.InStore, u.Pallet_Id, u.Created, ob.StartTime, ob.EndTime
FROM OrderBatchUnit u
JOIN OrderBatch ob ON ob.OrderBatch_Id = u.OrderBatch_Id
JOIN Orders o ON o.Order_Id = ob.Order_Id;

DELIMITER //

-- ---------------------------------------------------------------- order batches

CREATE PROCEDURE spAX_Std_OrderBatchGet(p_OrderId INT)
BEGIN
    SELECT * FROM OrderBatch WHERE Order_Id = p_OrderId ORDER BY StartTime;
END //

CREATE PROCEDURE spAX_Std_OrderBatch_GetActive(p_OrderId INT)
BEGIN
    SELECT * FROM OrderBatch WHERE Order_Id = p_OrderId AND EndTime IS NULL ORDER BY StartTime DESC LIMIT 1;
END //

CREATE PROCEDURE spAX_Std_OrderBatch_GetLast(p_OrderId INT)
BEGIN
    SELECT * FROM OrderBatch WHERE Order_Id = p_OrderId ORDER BY StartTime DESC, OrderBatch_Id DESC LIMIT 1;
END //

CREATE PROCEDURE spAx_Cust_OrderBatchGet(p_orderBatchId INT)
BEGIN
    SELECT * FROM OrderBatch WHERE OrderBatch_Id = p_orderBatchId;
END //

-- Approves the order's last stopped batch (the running one when none has stopped yet): its amounts and
-- weights are set, and the approved roll goes into store as the batch's unit.
CREATE PROCEDURE spAx_std_OrderBatch_ApproveAmount(p_OrderId INT, p_approved DOUBLE, p_weight DOUBLE, p_scrapped DOUBLE,
    p_fixtureWeight DOUBLE, p_now DATETIME(3), p_User_Id INT)
BEGIN
    DECLARE v_ob INT;
    SELECT OrderBatch_Id INTO v_ob FROM OrderBatch WHERE Order_Id = p_OrderId
    ORDER BY EndTime IS NULL, StartTime DESC LIMIT 1;
    IF v_ob IS NOT NULL THEN
        UPDATE OrderBatch SET ApprovedAmount = p_approved, ScrappedAmount = p_scrapped, Weight = p_weight,
            FixtureWeight = p_fixtureWeight, User_Id = p_User_Id, Updated = p_now
        WHERE OrderBatch_Id = v_ob;
        IF EXISTS (SELECT 1 FROM OrderBatchUnit WHERE OrderBatch_Id = v_ob) THEN
            UPDATE OrderBatchUnit SET Amount = p_approved, Weight = p_weight
            WHERE OrderBatch_Id = v_ob AND Pallet_Id IS NULL;
        ELSE
            INSERT INTO OrderBatchUnit (OrderBatch_Id, UnitNo, Amount, Weight, Created)
            SELECT v_ob, COUNT(*) + 1, p_approved, p_weight, p_now
            FROM OrderBatchUnit u JOIN OrderBatch ob ON ob.OrderBatch_Id = u.OrderBatch_Id WHERE ob.Order_Id = p_OrderId;
        END IF;
    END IF;
END //

-- Stops the order's running batch at endTime. Ending the order completes it and unloads its material
-- batches; otherwise the next batch starts at endTime holding the listed material batches (ids), in order
-- (with none running, only the next one starts).
CREATE PROCEDURE spAx_Std_OrderBatch_Stop(p_OrderId INT, p_endTime DATETIME(3), p_userId INT, p_ids VARCHAR(4000),
    p_isEndingOrder BOOLEAN)
BEGIN
    UPDATE OrderBatch_MaterialBatch l JOIN OrderBatch ob ON ob.OrderBatch_Id = l.OrderBatch_Id
    SET l.Removed = p_endTime
    WHERE ob.Order_Id = p_OrderId AND ob.EndTime IS NULL AND l.Removed IS NULL;
    UPDATE OrderBatch SET EndTime = p_endTime, User_Id = p_userId, Updated = p_endTime
    WHERE Order_Id = p_OrderId AND EndTime IS NULL;
    IF IFNULL(p_isEndingOrder, 0) THEN
        UPDATE Orders SET Active = 0, Completed = 1, Paused = 0, EndTime = p_endTime, UserId = p_userId, Updated = p_endTime
        WHERE Order_Id = p_OrderId;
    ELSE
        INSERT INTO OrderBatch (Order_Id, StartTime, User_Id) VALUES (p_OrderId, p_endTime, p_userId);
        CALL spAx_Std_AddOrRearrangeMBsInActiveOB(p_OrderId, p_ids, p_endTime, p_userId);
    END IF;
END //

-- Every batch of the order with what it produced (end-counter pulses up to its end, or up to now while
-- running) and its approved roll, if any. A pulse on a batch's end belongs to the batch that starts there,
-- if any, else to this one (spAx_Std_UpdatePUTime moves late pulses onto the end of the last batch).
CREATE PROCEDURE OrderBatch_GetUnits(p_orderId INT, p_now DATETIME(3))
BEGIN
    SELECT ob.OrderBatch_Id, ob.StartTime, ob.EndTime, ob.ApprovedAmount, ob.ScrappedAmount, ob.Weight, ob.FixtureWeight,
           (SELECT IFNULL(SUM(e.Amount), 0) FROM PUTimeEnd e WHERE e.Order_Id = ob.Order_Id
              AND e.PUTime >= ob.StartTime AND (e.PUTime < IFNULL(ob.EndTime, p_now) OR e.PUTime = ob.EndTime
                AND NOT EXISTS (SELECT 1 FROM OrderBatch n WHERE n.Order_Id = ob.Order_Id AND n.StartTime = ob.EndTime))) AS ProducedAmount,
           u.OrderBatchUnit_Id, u.UnitNo, u.InStore, u.Pallet_Id
    FROM OrderBatch ob LEFT JOIN OrderBatchUnit u ON u.OrderBatch_Id = ob.OrderBatch_Id
    WHERE ob.Order_Id = p_orderId AND ob.StartTime <= p_now
    ORDER BY ob.StartTime, u.UnitNo;
END //

CREATE PROCEDURE spAx_Std_GetApprovedByOrderIds(p_orderIds VARCHAR(4000))
BEGIN
    SELECT o.Order_Id, o.Order_No, IFNULL(SUM(ob.ApprovedAmount), 0) AS ApprovedAmount,
           IFNULL(SUM(ob.ScrappedAmount), 0) AS ScrappedAmount
    FROM Orders o LEFT JOIN OrderBatch ob ON ob.Order_Id = o.Order_Id
    WHERE FIND_IN_SET(o.Order_Id, REPLACE(p_orderIds, ' ', '')) > 0
    GROUP BY o.Order_Id, o.Order_No;
END //

-- The rolls of the listed batches leave the store without a pallet.
CREATE PROCEDURE spAX_Std_OrderBatch_RemoveFromStoreToPallet(p_OrderBatch_Ids VARCHAR(4000))
BEGIN
    UPDATE OrderBatchUnit SET InStore = 0
    WHERE FIND_IN_SET(OrderBatch_Id, REPLACE(p_OrderBatch_Ids, ' ', '')) > 0 AND Pallet_Id IS NULL;
END //

-- The batch produced nothing: its amounts become zero and its rolls not on a pallet are dropped.
CREATE PROCEDURE spAX_Std_OrderBatch_MakeProductionEmpty(p_OrderBatch_Id INT)
BEGIN
    UPDATE OrderBatch SET ApprovedAmount = 0, ScrappedAmount = 0, Weight = 0 WHERE OrderBatch_Id = p_OrderBatch_Id;
    DELETE FROM OrderBatchUnit WHERE OrderBatch_Id = p_OrderBatch_Id AND Pallet_Id IS NULL;
END //

-- Seconds on the day of time: planned (the order's planned span), real (its batches, or the one batch,
-- running ones up to now), and the number of amount reports made that day (within the batch).
CREATE PROCEDURE spAX_Std_GetTimeInProductionInBatch(p_orderId INT, p_time DATETIME(3), p_now DATETIME(3), p_orderBatchId INT)
BEGIN
    DECLARE v_from DATETIME(3) DEFAULT CAST(DATE(p_time) AS DATETIME(3));
    DECLARE v_to DATETIME(3) DEFAULT v_from + INTERVAL 1 DAY;
    SELECT
      (SELECT GREATEST(0, TIMESTAMPDIFF(SECOND, GREATEST(StartTime_planned, v_from), LEAST(EndTime_planned, v_to)))
       FROM Orders WHERE Order_Id = p_orderId) AS PlannedProductionTime,
      (SELECT IFNULL(SUM(GREATEST(0, TIMESTAMPDIFF(SECOND, GREATEST(StartTime, v_from), LEAST(IFNULL(EndTime, p_now), v_to)))), 0)
       FROM OrderBatch WHERE Order_Id = p_orderId AND (p_orderBatchId IS NULL OR OrderBatch_Id = p_orderBatchId)) AS RealProductionTime,
      (SELECT COUNT(*) FROM ReportedAmount r WHERE r.Order_Id = p_orderId AND r.ReportDate >= v_from AND r.ReportDate < v_to
         AND (p_orderBatchId IS NULL OR EXISTS (SELECT 1 FROM OrderBatch ob WHERE ob.OrderBatch_Id = p_orderBatchId
              AND r.ReportDate >= ob.StartTime AND r.ReportDate <= IFNULL(ob.EndTime, p_now)))) AS NumberOfReports;
END //

CREATE PROCEDURE spAX_Std_OrderBatchIsDateInsideBatch(p_OrderId INT, p_Now DATETIME(3), p_Date DATETIME(3))
BEGIN
    SELECT EXISTS (SELECT 1 FROM OrderBatch WHERE Order_Id = p_OrderId
                   AND StartTime <= p_Date AND IFNULL(EndTime, p_Now) >= p_Date) AS IsInside;
END //

CREATE PROCEDURE spAX_Std_OrderBatchGetStartTime(p_OrderId INT)
BEGIN
    SELECT MIN(StartTime) AS StartTime FROM OrderBatch WHERE Order_Id = p_OrderId;
END //

-- NULL while the last batch runs (the caller then takes now).
CREATE PROCEDURE spAX_Std_OrderBatchGetLastEndTime(p_OrderId INT)
BEGIN
    SELECT EndTime FROM OrderBatch WHERE Order_Id = p_OrderId ORDER BY StartTime DESC, OrderBatch_Id DESC LIMIT 1;
END //

-- Result: 0 saved, 1 no such batch, 2 the start would come after the batch's end.
CREATE PROCEDURE spAX_Std_OrderBatchSaveStartTime(p_OrderBatch_Id INT, p_StartTime DATETIME(3))
BEGIN
    DECLARE v_end DATETIME(3);
    DECLARE v_found INT DEFAULT 0;
    SELECT 1, EndTime INTO v_found, v_end FROM OrderBatch WHERE OrderBatch_Id = p_OrderBatch_Id;
    IF v_found = 0 THEN SELECT 1 AS Result;
    ELSEIF p_StartTime > v_end THEN SELECT 2 AS Result;
    ELSE
        UPDATE OrderBatch SET StartTime = p_StartTime WHERE OrderBatch_Id = p_OrderBatch_Id;
        SELECT 0 AS Result;
    END IF;
END //

-- Result: 0 saved, 1 no such batch, 2 the end would come before the batch's start.
CREATE PROCEDURE spAX_Std_OrderBatchSaveEndTime(p_OrderBatch_Id INT, p_EndTime DATETIME(3))
BEGIN
    DECLARE v_start DATETIME(3);
    SELECT StartTime INTO v_start FROM OrderBatch WHERE OrderBatch_Id = p_OrderBatch_Id;
    IF v_start IS NULL THEN SELECT 1 AS Result;
    ELSEIF p_EndTime < v_start THEN SELECT 2 AS Result;
    ELSE
        UPDATE OrderBatch SET EndTime = p_EndTime WHERE OrderBatch_Id = p_OrderBatch_Id;
        SELECT 0 AS Result;
    END IF;
END //

-- Writes Value into the batch's custom field CS<Cs_No> (1..10).
CREATE PROCEDURE spAX_Std_UpdateCsField(p_OrderBatch_Id INT, p_Cs_No INT, p_Value VARCHAR(255))
BEGIN
    IF p_Cs_No BETWEEN 1 AND 10 THEN
        EXECUTE IMMEDIATE CONCAT('UPDATE OrderBatch SET CS', p_Cs_No, ' = ? WHERE OrderBatch_Id = ?') USING p_Value, p_OrderBatch_Id;
    END IF;
END //

-- OrderController: the order's batches follow its start, pause and completion, and its edited times.

-- Opens the order's next batch at p_Now; p_BatchCompleted is 1 when it was opened, 0 when the order does not exist
-- or its last batch still runs or ends after p_Now.
CREATE PROCEDURE spAx_Std_StartOrderBatch(OUT p_BatchCompleted BOOLEAN, p_order_id INT, p_User_id INT, p_Now DATETIME(3))
BEGIN
    INSERT INTO OrderBatch (Order_Id, StartTime, User_Id)
    SELECT Order_Id, p_Now, NULLIF(p_User_id, 0) FROM Orders WHERE Order_Id = p_order_id
      AND NOT EXISTS (SELECT 1 FROM OrderBatch WHERE Order_Id = p_order_id AND (EndTime IS NULL OR EndTime > p_Now));
    SET p_BatchCompleted = ROW_COUNT() > 0;
END //

-- Stops the order's running batch at p_endTime (not before its start) and unloads its material batches, as
-- spAx_Std_OrderBatch_Stop does; nothing when none runs.
CREATE PROCEDURE spAx_Std_StopOrderBatch(p_endTime DATETIME(3), p_order_id INT)
BEGIN
    UPDATE OrderBatch_MaterialBatch l JOIN OrderBatch ob ON ob.OrderBatch_Id = l.OrderBatch_Id
    SET l.Removed = GREATEST(l.Added, p_endTime)
    WHERE ob.Order_Id = p_order_id AND ob.EndTime IS NULL AND l.Removed IS NULL;
    UPDATE OrderBatch SET EndTime = GREATEST(StartTime, p_endTime), Updated = p_endTime
    WHERE Order_Id = p_order_id AND EndTime IS NULL;
END //

-- After an order edit: the first batch starts at p_StartTime, the last one of a completed order ends at p_EndTime (an
-- unsent time moves nothing). p_err: 0 done (also with no batch), 1 nothing moved as a batch would end before its start.
CREATE PROCEDURE UpdateOrderBatch(p_Order_Id INT, p_Now DATETIME(3), p_StartTime DATETIME(3), p_EndTime DATETIME(3),
    OUT p_err INT)
BEGIN
    DECLARE v_first INT DEFAULT (SELECT OrderBatch_Id FROM OrderBatch WHERE Order_Id = p_Order_Id
                                 ORDER BY StartTime, OrderBatch_Id LIMIT 1);
    DECLARE v_last INT DEFAULT (SELECT b.OrderBatch_Id FROM OrderBatch b JOIN Orders o ON o.Order_Id = b.Order_Id
                                WHERE b.Order_Id = p_Order_Id AND o.Completed = 1 AND b.EndTime IS NOT NULL
                                ORDER BY b.StartTime DESC, b.OrderBatch_Id DESC LIMIT 1);
    SET p_Now = IFNULL(p_Now, NOW(3));
    SET p_err = EXISTS (SELECT 1 FROM OrderBatch WHERE OrderBatch_Id IN (v_first, v_last)
        AND IF(OrderBatch_Id = v_first, IFNULL(p_StartTime, StartTime), StartTime)
          > IFNULL(IF(OrderBatch_Id = v_last, IFNULL(p_EndTime, EndTime), EndTime), p_Now));
    IF p_err = 0 THEN
        UPDATE OrderBatch SET StartTime = IF(OrderBatch_Id = v_first, IFNULL(p_StartTime, StartTime), StartTime),
            EndTime = IF(OrderBatch_Id = v_last, IFNULL(p_EndTime, EndTime), EndTime), Updated = p_Now
        WHERE OrderBatch_Id = v_first AND p_StartTime IS NOT NULL OR OrderBatch_Id = v_last AND p_EndTime IS NOT NULL;
    END IF;
END //

DELIMITER ;

DELIMITER //

-- ---------------------------------------------------------------- material batches

-- The order's running batch, else its latest one.
CREATE FUNCTION fnAx_CurrentOrderBatch(p_orderId INT) RETURNS INT
READS SQL DATA
RETURN (SELECT OrderBatch_Id FROM OrderBatch WHERE Order_Id = p_orderId
        ORDER BY EndTime IS NULL DESC, StartTime DESC, OrderBatch_Id DESC LIMIT 1) //

-- The batch with whether its material is one of the order's and how much the order has used of it.
CREATE PROCEDURE spAx_Std_MaterialBatch_GetById(p_materialBatchId INT, p_order_Id INT)
BEGIN
    SELECT v.*,
           EXISTS (SELECT 1 FROM Orders_Material om WHERE om.Order_Id = p_order_Id AND om.Material_Id = v.Material_Id) AS IsOrderMaterial,
           (SELECT IFNULL(SUM(u.BatchUsed), 0) FROM MaterialBatchUsage u
            WHERE u.MaterialBatch_Id = v.MaterialBatch_Id AND u.Order_Id = p_order_Id) AS UsedInOrder
    FROM vwAx_MaterialBatch v WHERE v.MaterialBatch_Id = p_materialBatchId;
END //

-- The newest batch with the barcode.
CREATE PROCEDURE spAx_Std_MaterialBatch_GetByBarcode(p_orderId INT, p_code VARCHAR(200))
BEGIN
    DECLARE v_id INT;
    SELECT MAX(MaterialBatch_Id) INTO v_id FROM MaterialBatch WHERE Barcode = p_code;
    CALL spAx_Std_MaterialBatch_GetById(v_id, p_orderId);
END //

CREATE PROCEDURE spAx_Std_MaterialBatch_AllOrderBatch_Get(p_orderId INT)
BEGIN
    SELECT * FROM vwAx_OrderBatchMaterialBatch WHERE Order_Id = p_orderId ORDER BY Added, OrderBatch_Id, SortOrderNo;
END //

-- Loaded in the order's current batch.
CREATE PROCEDURE spAx_Std_MaterialBatch_OrderBatch_Get(p_orderId INT)
BEGIN
    SELECT * FROM vwAx_OrderBatchMaterialBatch
    WHERE OrderBatch_Id = fnAx_CurrentOrderBatch(p_orderId) AND Removed IS NULL ORDER BY SortOrderNo;
END //

CREATE PROCEDURE spAx_Std_MaterialBatch_GetByOrderBatchId(p_orderBatchId INT)
BEGIN
    SELECT * FROM vwAx_OrderBatchMaterialBatch WHERE OrderBatch_Id = p_orderBatchId ORDER BY SortOrderNo;
END //

-- Batches of the order's materials that are in stock or in use.
CREATE PROCEDURE spAx_Std_MaterialBatch_GetList(p_orderId INT)
BEGIN
    SELECT v.* FROM vwAx_MaterialBatch v
    WHERE v.Status IN (0, 1) AND v.Material_Id IN (SELECT Material_Id FROM Orders_Material WHERE Order_Id = p_orderId)
    ORDER BY v.MaterialNo, v.Created, v.MaterialBatch_Id;
END //

-- Loads the listed material batches into the order's running batch in list order; listed batches already
-- loaded only move to their new place.
CREATE PROCEDURE spAx_Std_AddOrRearrangeMBsInActiveOB(p_orderId INT, p_ids VARCHAR(4000), p_now DATETIME(3), p_userId INT)
BEGIN
    DECLARE v_ids VARCHAR(4000) DEFAULT REPLACE(IFNULL(p_ids, ''), ' ', '');
    DECLARE v_ob INT;
    SELECT MAX(OrderBatch_Id) INTO v_ob FROM OrderBatch WHERE Order_Id = p_orderId AND EndTime IS NULL;
    INSERT INTO OrderBatch_MaterialBatch (OrderBatch_Id, MaterialBatch_Id, SortOrderNo, Added)
    SELECT v_ob, MaterialBatch_Id, FIND_IN_SET(MaterialBatch_Id, v_ids), p_now
    FROM MaterialBatch WHERE v_ob IS NOT NULL AND FIND_IN_SET(MaterialBatch_Id, v_ids) > 0
    ON DUPLICATE KEY UPDATE SortOrderNo = VALUES(SortOrderNo), Removed = NULL;
    UPDATE MaterialBatch SET Status = 1, Updated = p_now
    WHERE v_ob IS NOT NULL AND FIND_IN_SET(MaterialBatch_Id, v_ids) > 0;
END //

-- The order becomes active on its station with a new running batch holding the first materialInputs
-- (all when 0) of the listed material batches; a batch it still had running is stopped at now.
CREATE PROCEDURE spAx_Std_OrderStartWithMaterials(p_orderId INT, p_ids VARCHAR(4000), p_now DATETIME(3), p_userId INT,
    p_materialInputs INT)
BEGIN
    DECLARE v_ids VARCHAR(4000) DEFAULT REPLACE(IFNULL(p_ids, ''), ' ', '');
    IF p_materialInputs > 0 THEN SET v_ids = SUBSTRING_INDEX(v_ids, ',', p_materialInputs); END IF;
    CALL spAx_Std_OrderBatch_Stop(p_orderId, p_now, p_userId, v_ids, 0);
    UPDATE Orders SET Active = 1, Paused = 0, Completed = 0, StartTime = IFNULL(StartTime, p_now), EndTime = NULL,
        UserId = p_userId, Updated = p_now
    WHERE Order_Id = p_orderId;
END //

-- The order used what the batch loses down to batchLeft; the batch leaves the order's batches with status.
CREATE PROCEDURE spAx_Std_MaterialBatch_Leave(p_materialBatchId INT, p_orderId INT, p_userId INT, p_batchLeft DECIMAL(18,4), p_status INT)
BEGIN
    INSERT INTO MaterialBatchUsage (MaterialBatch_Id, Order_Id, OrderBatch_Id, BatchUsed, User_Id, UsageTime)
    SELECT MaterialBatch_Id, p_orderId, fnAx_CurrentOrderBatch(p_orderId), BatchLeft - p_batchLeft, NULLIF(p_userId, 0), NOW(3)
    FROM MaterialBatch WHERE MaterialBatch_Id = p_materialBatchId AND BatchLeft > p_batchLeft;
    UPDATE MaterialBatch SET BatchLeft = p_batchLeft, Status = p_status, Updated = NOW(3) WHERE MaterialBatch_Id = p_materialBatchId;
    UPDATE OrderBatch_MaterialBatch SET Removed = NOW(3)
    WHERE MaterialBatch_Id = p_materialBatchId AND Removed IS NULL
      AND OrderBatch_Id IN (SELECT OrderBatch_Id FROM OrderBatch WHERE Order_Id = p_orderId);
END //

-- Used up: the rest counts as used by the order.
CREATE PROCEDURE spAx_Std_MaterialBatch_SetEmpty(p_materialBatchId INT, p_userId INT, p_orderId INT)
BEGIN
    CALL spAx_Std_MaterialBatch_Leave(p_materialBatchId, p_orderId, p_userId, 0, 2);
END //

CREATE PROCEDURE spAx_Std_MaterialBatch_SendBack(p_materialBatchId INT, p_BatchLeft DECIMAL(18,4), p_status INT, p_orderId INT, p_userId INT)
BEGIN
    CALL spAx_Std_MaterialBatch_Leave(p_materialBatchId, p_orderId, p_userId, p_BatchLeft, p_status);
END //

-- Sets what is left in the batch; the usage recorded for the order is made up to totalReported.
CREATE PROCEDURE spAx_Std_MaterialBatch_UpdateBatchLeft(p_materialBatchId INT, p_batchLeft DECIMAL(18,4), p_orderId INT, p_userId INT,
    p_totalReported DECIMAL(18,4))
BEGIN
    INSERT INTO MaterialBatchUsage (MaterialBatch_Id, Order_Id, OrderBatch_Id, BatchUsed, User_Id, UsageTime)
    SELECT p_materialBatchId, p_orderId, fnAx_CurrentOrderBatch(p_orderId), p_totalReported - IFNULL(SUM(BatchUsed), 0), NULLIF(p_userId, 0), NOW(3)
    FROM MaterialBatchUsage WHERE MaterialBatch_Id = p_materialBatchId AND Order_Id = p_orderId
    HAVING p_totalReported - IFNULL(SUM(BatchUsed), 0) <> 0;
    UPDATE MaterialBatch SET BatchLeft = p_batchLeft, Updated = NOW(3) WHERE MaterialBatch_Id = p_materialBatchId;
END //

CREATE PROCEDURE spAx_Std_MaterialBatch_AddUsageForOrder(p_materialBatchId INT, p_batchUsed DECIMAL(18,4), p_orderId INT, p_userId INT,
    p_now DATETIME(3))
BEGIN
    INSERT INTO MaterialBatchUsage (MaterialBatch_Id, Order_Id, OrderBatch_Id, BatchUsed, User_Id, UsageTime)
    VALUES (p_materialBatchId, p_orderId, fnAx_CurrentOrderBatch(p_orderId), p_batchUsed, NULLIF(p_userId, 0), p_now);
    UPDATE MaterialBatch SET BatchLeft = GREATEST(0, BatchLeft - p_batchUsed), Updated = p_now WHERE MaterialBatch_Id = p_materialBatchId;
END //

CREATE PROCEDURE spAx_Cust_Jaldator_MaterialBatch_AddUsageForFinishedOrder(p_materialBatchId INT, p_batchUsed DECIMAL(18,4), p_orderId INT,
    p_userId INT, p_now DATETIME(3))
BEGIN
    CALL spAx_Std_MaterialBatch_AddUsageForOrder(p_materialBatchId, p_batchUsed, p_orderId, p_userId, p_now);
    UPDATE MaterialBatchUsage SET AfterFinish = 1 WHERE MaterialBatchUsage_Id = LAST_INSERT_ID();
END //

-- Per material batch: all the order used, and the part of it corrected after the order finished.
CREATE PROCEDURE spAx_Cust_Jaldator_MaterialBatch_GetUsageForFinishedOrder(p_orderId INT)
BEGIN
    SELECT v.*, SUM(u.BatchUsed) AS BatchUsed, SUM(CASE WHEN u.AfterFinish = 1 THEN u.BatchUsed ELSE 0 END) AS CorrectionUsed
    FROM MaterialBatchUsage u JOIN vwAx_MaterialBatch v ON v.MaterialBatch_Id = u.MaterialBatch_Id
    WHERE u.Order_Id = p_orderId
    GROUP BY u.MaterialBatch_Id ORDER BY v.MaterialNo, u.MaterialBatch_Id;
END //

-- Unloads the batch from the order (back in stock when it was in use); the link keeps the export status.
CREATE PROCEDURE spAx_Std_MaterialBatch_OrderBatch_Remove(p_materialBatchId INT, p_ExportStatus INT, p_orderId INT)
BEGIN
    UPDATE OrderBatch_MaterialBatch SET Removed = NOW(3), ExportStatus = p_ExportStatus
    WHERE MaterialBatch_Id = p_materialBatchId AND Removed IS NULL
      AND OrderBatch_Id IN (SELECT OrderBatch_Id FROM OrderBatch WHERE Order_Id = p_orderId);
    UPDATE MaterialBatch SET Status = 0, Updated = NOW(3) WHERE MaterialBatch_Id = p_materialBatchId AND Status = 1;
END //

-- 1 while a material batch loaded for the order is still in use (not emptied or sent back).
CREATE PROCEDURE spAx_Std_MaterialBatch_CheckUnfinishedBatches(p_orderId INT)
BEGIN
    SELECT EXISTS (SELECT 1 FROM vwAx_OrderBatchMaterialBatch WHERE Order_Id = p_orderId AND Removed IS NULL AND Status = 1) AS Unfinished;
END //

-- Still in use from the batch that ended last on the order's station for another order.
CREATE PROCEDURE spAx_Std_MaterialBatch_GetFromPrevOrder(p_orderId INT)
BEGIN
    DECLARE v_ob INT;
    SELECT ob.OrderBatch_Id INTO v_ob FROM OrderBatch ob JOIN Orders o ON o.Order_Id = ob.Order_Id
    WHERE o.OperatorStation_Id = (SELECT OperatorStation_Id FROM Orders WHERE Order_Id = p_orderId)
      AND o.Order_Id <> p_orderId AND ob.EndTime IS NOT NULL
    ORDER BY ob.EndTime DESC LIMIT 1;
    SELECT * FROM vwAx_OrderBatchMaterialBatch WHERE OrderBatch_Id = v_ob AND Status = 1 ORDER BY SortOrderNo;
END //

CREATE PROCEDURE spAX_Std_Material_GetListForOrder(p_orderId INT)
BEGIN
    SELECT Material_Id FROM Orders_Material WHERE Order_Id = p_orderId GROUP BY Material_Id ORDER BY MIN(SequenceNumber);
END //

CREATE PROCEDURE spAx_Cust_Jaldator_GetWipAreaNamesForOrder(p_orderId INT)
BEGIN
    SELECT DISTINCT w.WIPAreaName FROM Orders_Material om
    JOIN WIPArea_Material wm ON wm.Material_Id = om.Material_Id
    JOIN WIPArea w ON w.WIPArea_Id = wm.WIPArea_Id
    WHERE om.Order_Id = p_orderId ORDER BY w.WIPAreaName;
END //

-- Registers the request when the area keeps materials of the order; gives the request time (NULL otherwise).
CREATE PROCEDURE spAx_Cust_Jaldator_RequestWipAreaMaterialStock(p_orderId INT, p_wipAreaName VARCHAR(100))
BEGIN
    UPDATE WIPArea w SET StockRequested = NOW(3)
    WHERE w.WIPAreaName = p_wipAreaName AND EXISTS (SELECT 1 FROM WIPArea_Material wm
        JOIN Orders_Material om ON om.Material_Id = wm.Material_Id WHERE wm.WIPArea_Id = w.WIPArea_Id AND om.Order_Id = p_orderId);
    SELECT CASE WHEN ROW_COUNT() > 0 THEN StockRequested END AS StockRequested FROM WIPArea WHERE WIPAreaName = p_wipAreaName;
END //

CREATE PROCEDURE spAx_Cust_Jaldator_GetWipAreaMaterialStockLastUpdateDate(p_wipAreaName VARCHAR(100))
BEGIN
    SELECT StockLastUpdate FROM WIPArea WHERE WIPAreaName = p_wipAreaName;
END //

CREATE PROCEDURE spAX_Cust_Jaldator_GetOrderWipNumber(p_orderId INT)
BEGIN
    SELECT WipNumber FROM Orders WHERE Order_Id = p_orderId;
END //

DELIMITER ;

DELIMITER //

-- ---------------------------------------------------------------- pallets (a left-out id filters nothing)

CREATE PROCEDURE spAx_Std_Pallet_GetAttachedRolls(p_OSId INT, p_OrderId INT)
BEGIN
    SELECT r.*, p.Finished, p.ExportStatus FROM vwAx_Roll r JOIN Pallet p ON p.Pallet_Id = r.Pallet_Id
    WHERE (p_OSId IS NULL OR r.OperatorStation_Id = p_OSId) AND (p_OrderId IS NULL OR r.Order_Id = p_OrderId)
    ORDER BY r.Pallet_Id, r.UnitNo;
END //

-- Rolls in store and on no pallet; the running batch's roll only with GetOngoing.
CREATE PROCEDURE spAx_Std_Pallet_GetFreeRolls(p_OSId INT, p_OrderId INT, p_GetOngoing BOOLEAN)
BEGIN
    SELECT * FROM vwAx_Roll
    WHERE InStore = 1 AND Pallet_Id IS NULL AND (p_GetOngoing = 1 OR EndTime IS NOT NULL)
      AND (p_OSId IS NULL OR OperatorStation_Id = p_OSId) AND (p_OrderId IS NULL OR Order_Id = p_OrderId)
    ORDER BY Created, UnitNo;
END //

-- A finished pallet on the station takes the listed free rolls out of store (no pallet when none of them is
-- there). A roll is named by its order batch's id, as in RemoveFromStoreToPallet and MakeRollProductionEmpty.
CREATE PROCEDURE spAx_Std_Pallet_Finish(p_OSId INT, p_ids VARCHAR(4000), p_status INT, p_now DATETIME(3))
BEGIN
    DECLARE v_pallet INT;
    IF EXISTS (SELECT 1 FROM OrderBatchUnit
               WHERE FIND_IN_SET(OrderBatch_Id, REPLACE(p_ids, ' ', '')) > 0 AND Pallet_Id IS NULL AND InStore = 1) THEN
        INSERT INTO Pallet (OperatorStation_Id, Created, Finished, ExportStatus) VALUES (p_OSId, p_now, p_now, p_status);
        SET v_pallet = LAST_INSERT_ID();
        UPDATE OrderBatchUnit SET Pallet_Id = v_pallet, InStore = 0
        WHERE FIND_IN_SET(OrderBatch_Id, REPLACE(p_ids, ' ', '')) > 0 AND Pallet_Id IS NULL AND InStore = 1;
    END IF;
END //

CREATE PROCEDURE spAX_Std_Pallets_GetForReprint(p_OrderId INT)
BEGIN
    SELECT p.Pallet_Id, p.OperatorStation_Id, p.Created, p.Finished, p.ExportStatus,
           COUNT(*) AS Rolls, SUM(r.Amount) AS Amount, SUM(r.Weight) AS Weight
    FROM Pallet p JOIN vwAx_Roll r ON r.Pallet_Id = p.Pallet_Id
    WHERE r.Order_Id = p_OrderId
    GROUP BY p.Pallet_Id, p.OperatorStation_Id, p.Created, p.Finished, p.ExportStatus
    ORDER BY p.Created, p.Pallet_Id;
END //

-- ---------------------------------------------------------------- reported amounts

-- Produced (counted and manual) and scrapped (registered and manual) so far, and what reports hold.
CREATE PROCEDURE spAX_Std_GetScrappedAndReportedForReportAmount(p_Order_Id INT)
BEGIN
    SELECT (SELECT IFNULL(SUM(Amount), 0) FROM PUTimeEnd WHERE Order_Id = p_Order_Id)
         + (SELECT IFNULL(SUM(Amount), 0) FROM PUTimeEndManual WHERE Order_Id = p_Order_Id) AS ProducedAmount,
           (SELECT IFNULL(SUM(Amount), 0) FROM PUTimeScrapped WHERE Order_Id = p_Order_Id)
         + (SELECT IFNULL(SUM(Amount), 0) FROM PUTimeScrappedManual WHERE Order_Id = p_Order_Id) AS ScrappedAmount,
           (SELECT IFNULL(SUM(ReportedApprovedAmount), 0) FROM ReportedAmount WHERE Order_Id = p_Order_Id) AS ReportedApprovedAmount,
           (SELECT IFNULL(SUM(ReportedScrappedAmount), 0) FROM ReportedAmount WHERE Order_Id = p_Order_Id) AS ReportedScrappedAmount;
END //

-- Registered and reported scrap per scrap type (NULL: no type).
CREATE PROCEDURE spAX_Std_GetScrappedAndReportedForReportAmountByScrap(p_Order_Id INT)
BEGIN
    SELECT t.ScrapType_Id, st.Name, SUM(t.Scrapped) AS ScrappedAmount, SUM(t.Reported) AS ReportedScrappedAmount
    FROM (SELECT ScrapType_Id, Amount AS Scrapped, 0 AS Reported FROM PUTimeScrapped WHERE Order_Id = p_Order_Id
          UNION ALL
          SELECT ScrapType_Id, 0, ReportedScrappedAmount FROM ReportedAmount
          WHERE Order_Id = p_Order_Id AND ReportedScrappedAmount <> 0) t
    LEFT JOIN ScrapType st ON st.ScrapType_Id = t.ScrapType_Id
    GROUP BY t.ScrapType_Id, st.Name ORDER BY st.Name;
END //

CREATE PROCEDURE spAx_Std_ReportedAmount_Insert(p_Order_Id INT, p_User_Id INT, p_ReportedApprovedAmount DOUBLE,
    p_ReportedScrappedAmount DOUBLE, p_ReportDate DATETIME(3), p_Notes TEXT, p_Signature VARCHAR(200),
    p_ReportEvent VARCHAR(50), p_ScrapTypeId INT, p_Location VARCHAR(100))
BEGIN
    INSERT INTO ReportedAmount (Order_Id, User_Id, ReportedApprovedAmount, ReportedScrappedAmount, ReportDate, Notes,
        Signature, ReportEvent, ScrapType_Id, Location)
    VALUES (p_Order_Id, p_User_Id, p_ReportedApprovedAmount, p_ReportedScrappedAmount, p_ReportDate, p_Notes,
        p_Signature, p_ReportEvent, p_ScrapTypeId, p_Location);
END //

CREATE PROCEDURE spAx_std_PUTimeEndManual_Insert(p_amount DOUBLE, p_order_Id INT, p_time DATETIME(3))
BEGIN
    INSERT INTO PUTimeEndManual (Order_Id, PUTime, Amount) VALUES (p_order_Id, p_time, p_amount);
END //

CREATE PROCEDURE spAx_std_PUTimeScrappedManual_Insert(p_amount DOUBLE, p_order_Id INT, p_time DATETIME(3))
BEGIN
    INSERT INTO PUTimeScrappedManual (Order_Id, PUTime, Amount) VALUES (p_order_Id, p_time, p_amount);
END //

-- ---------------------------------------------------------------- scrap registrations

-- Amounts multiplied by Coef.
CREATE PROCEDURE spAX_Std_PUTimeScrappedGetForOrder(p_OrderId INT, p_Coef INT)
BEGIN
    SELECT s.PUTimeScrapped_Id, s.Order_Id, s.Amount * p_Coef AS Amount, s.PUTime, s.ScrapTime, s.ScrapType_Id,
           st.Name AS ScrapTypeName, s.Note, s.Improvement, s.UserId, s.UseAmountPerUnit, s.Updated
    FROM PUTimeScrapped s LEFT JOIN ScrapType st ON st.ScrapType_Id = s.ScrapType_Id
    WHERE s.Order_Id = p_OrderId ORDER BY s.ScrapTime, s.PUTimeScrapped_Id;
END //

CREATE PROCEDURE InsertScrap(INOUT p_PUTimeScrapped_Id INT, p_Amount DOUBLE, p_Order_ID INT, p_PUTime DATETIME(3),
    p_Now DATETIME(3), p_Note TEXT, p_Improvement TEXT, p_UserId VARCHAR(50), p_ScrapTime DATETIME(3), p_ScrapType_Id INT,
    p_useAmountPerUnit BOOLEAN)
BEGIN
    INSERT INTO PUTimeScrapped (Order_Id, Amount, PUTime, ScrapTime, ScrapType_Id, Note, Improvement, UserId,
        UseAmountPerUnit, Updated)
    VALUES (p_Order_ID, p_Amount, p_PUTime, p_ScrapTime, p_ScrapType_Id, p_Note, p_Improvement, CAST(NULLIF(p_UserId, '') AS INT),
        IFNULL(p_useAmountPerUnit, 0), p_Now);
    SET p_PUTimeScrapped_Id = LAST_INSERT_ID();
END //

-- A scrap type of 0 leaves the registration without one.
CREATE PROCEDURE UpdateScrap(p_Amount DOUBLE, p_Order_ID INT, p_PUTime DATETIME(3), p_ScrapType_Id INT, p_Now DATETIME(3),
    p_Note TEXT, p_Improvement TEXT, p_PUTimeScrapped_Id INT)
BEGIN
    UPDATE PUTimeScrapped SET Amount = p_Amount, PUTime = p_PUTime, ScrapType_Id = NULLIF(p_ScrapType_Id, 0),
        Note = p_Note, Improvement = p_Improvement, Updated = p_Now
    WHERE PUTimeScrapped_Id = p_PUTimeScrapped_Id AND Order_Id = p_Order_ID;
END //

CREATE PROCEDURE UpdateScrapsScrapType(p_SelectedScraps_Id VARCHAR(4000), p_ScrapType_Id INT, p_Now DATETIME(3))
BEGIN
    UPDATE PUTimeScrapped SET ScrapType_Id = NULLIF(p_ScrapType_Id, 0), Updated = p_Now
    WHERE FIND_IN_SET(PUTimeScrapped_Id, REPLACE(p_SelectedScraps_Id, ' ', '')) > 0;
END //

CREATE PROCEDURE DeleteScrap(p_PUTimeScrapped_Ids VARCHAR(4000))
BEGIN
    DELETE FROM PUTimeScrapped WHERE FIND_IN_SET(PUTimeScrapped_Id, REPLACE(p_PUTimeScrapped_Ids, ' ', '')) > 0;
END //

CREATE PROCEDURE GetScrapAmountById(p_PUTimeScrapped_Id INT)
BEGIN
    SELECT Amount FROM PUTimeScrapped WHERE PUTimeScrapped_Id = p_PUTimeScrapped_Id;
END //

DELIMITER ;

DELIMITER //

-- ---------------------------------------------------------------- scrap types (Parent 0: root; TerminalPoint 0: category)

-- Names of the type's categories from the root down, ' / ' between them ('' for a root type).
CREATE FUNCTION fnAx_ScrapTypeCategoryPath(p_Id INT) RETURNS VARCHAR(1000)
READS SQL DATA
RETURN IFNULL((WITH RECURSIVE a (Id, Lvl) AS (
        SELECT Parent, 1 FROM ScrapType WHERE ScrapType_Id = p_Id
        UNION ALL
        SELECT s.Parent, a.Lvl + 1 FROM ScrapType s JOIN a ON s.ScrapType_Id = a.Id WHERE a.Lvl < 20)
    SELECT GROUP_CONCAT(s.Name ORDER BY a.Lvl DESC SEPARATOR ' / ') FROM a JOIN ScrapType s ON s.ScrapType_Id = a.Id), '') //

-- Active types of any of the departments.
CREATE PROCEDURE spAX_Std_ScrapTypeGet(p_Departments VARCHAR(4000))
BEGIN
    SELECT st.*, fnAx_ScrapTypeCategoryPath(st.ScrapType_Id) AS CategoryPath FROM ScrapType st
    WHERE st.Active = 1 AND EXISTS (SELECT 1 FROM ScrapType_Department d WHERE d.ScrapType_Id = st.ScrapType_Id
        AND FIND_IN_SET(d.Department_Id, REPLACE(p_Departments, ' ', '')) > 0)
    ORDER BY st.Parent, st.DefaultSortOrderNo, st.Name;
END //

CREATE PROCEDURE spAX_Std_ScrapTypeGetById(p_Id INT)
BEGIN
    SELECT st.*, fnAx_ScrapTypeCategoryPath(st.ScrapType_Id) AS CategoryPath FROM ScrapType st WHERE st.ScrapType_Id = p_Id;
END //

-- The departments' categories that can be the parent of category categoryId: not itself, nor under it.
CREATE PROCEDURE spAX_Std_ScrapTypeGetCategoriesWithoutChilds(p_Departments VARCHAR(4000), p_categoryId INT)
BEGIN
    WITH RECURSIVE sub (Id) AS (
        SELECT ScrapType_Id FROM ScrapType WHERE ScrapType_Id = p_categoryId AND p_categoryId > 0
        UNION
        SELECT s.ScrapType_Id FROM ScrapType s JOIN sub ON s.Parent = sub.Id)
    SELECT st.*, fnAx_ScrapTypeCategoryPath(st.ScrapType_Id) AS CategoryPath FROM ScrapType st
    WHERE st.Active = 1 AND st.TerminalPoint = 0 AND st.ScrapType_Id NOT IN (SELECT Id FROM sub)
      AND EXISTS (SELECT 1 FROM ScrapType_Department d WHERE d.ScrapType_Id = st.ScrapType_Id
        AND FIND_IN_SET(d.Department_Id, REPLACE(p_Departments, ' ', '')) > 0)
    ORDER BY st.Parent, st.DefaultSortOrderNo, st.Name;
END //

-- The five active scrap types registered most on the order's station in the 30 days up to now.
CREATE PROCEDURE spAX_Std_ScrapTypeGet5MostCommon(p_Order_ID INT, p_Now DATETIME(3))
BEGIN
    SELECT st.ScrapType_Id, st.Name, fnAx_ScrapTypeCategoryPath(st.ScrapType_Id) AS CategoryPath, st.MustHaveNote,
           COUNT(*) AS Registrations
    FROM PUTimeScrapped s
    JOIN Orders o ON o.Order_Id = s.Order_Id
    JOIN ScrapType st ON st.ScrapType_Id = s.ScrapType_Id
    WHERE o.OperatorStation_Id = (SELECT OperatorStation_Id FROM Orders WHERE Order_Id = p_Order_ID)
      AND s.ScrapTime <= p_Now AND s.ScrapTime > p_Now - INTERVAL 30 DAY AND st.Active = 1
    GROUP BY st.ScrapType_Id, st.Name, st.MustHaveNote
    ORDER BY COUNT(*) DESC, st.Name LIMIT 5;
END //

-- The active types connected to the order's station, in the station's order.
CREATE PROCEDURE spAX_Std_ScrapTypeGetByOrder(p_Order_ID INT)
BEGIN
    SELECT st.ScrapType_Id, st.Name, st.MustHaveNote, st.TerminalPoint, st.Parent, l.SortOrderNo
    FROM Orders o
    JOIN ScrapType_OperatorStation l ON l.OperatorStation_Id = o.OperatorStation_Id
    JOIN ScrapType st ON st.ScrapType_Id = l.ScrapType_Id
    WHERE o.Order_Id = p_Order_ID AND st.Active = 1
    ORDER BY l.SortOrderNo, st.Name;
END //

CREATE PROCEDURE spAX_Std_ScrapType_Insert(p_Name VARCHAR(100), p_Description VARCHAR(400), p_Color INT, p_ScrapCost DOUBLE,
    p_TerminalPoint BOOLEAN, p_Parent INT, p_SecondRate BOOLEAN, p_Rework BOOLEAN, p_DefaultSortOrderNo INT,
    p_ScrapCodeERP VARCHAR(100), p_MustHaveNote BOOLEAN)
BEGIN
    INSERT INTO ScrapType (Name, Description, Color, ScrapCost, TerminalPoint, Parent, SecondRate, Rework, DefaultSortOrderNo,
        ScrapCodeERP, MustHaveNote)
    VALUES (p_Name, p_Description, p_Color, p_ScrapCost, p_TerminalPoint, p_Parent, p_SecondRate, p_Rework, p_DefaultSortOrderNo,
        p_ScrapCodeERP, p_MustHaveNote);
    SELECT LAST_INSERT_ID() AS ScrapType_Id;
END //

-- Gives the number of scrap types updated (0: unknown id).
CREATE PROCEDURE spAX_Std_ScrapType_Update(p_ScrapType_Id INT, p_Name VARCHAR(100), p_Description VARCHAR(400), p_Color INT,
    p_ScrapCost DOUBLE, p_TerminalPoint BOOLEAN, p_Parent INT, p_SecondRate BOOLEAN, p_Rework BOOLEAN, p_DefaultSortOrderNo INT,
    p_ScrapCodeERP VARCHAR(100), p_MustHaveNote BOOLEAN)
BEGIN
    UPDATE ScrapType SET Name = p_Name, Description = p_Description, Color = p_Color, ScrapCost = p_ScrapCost,
        TerminalPoint = p_TerminalPoint, Parent = p_Parent, SecondRate = p_SecondRate, Rework = p_Rework,
        DefaultSortOrderNo = p_DefaultSortOrderNo, ScrapCodeERP = p_ScrapCodeERP, MustHaveNote = p_MustHaveNote
    WHERE ScrapType_Id = p_ScrapType_Id;
    SELECT COUNT(*) AS Updated FROM ScrapType WHERE ScrapType_Id = p_ScrapType_Id;
END //

-- Takes the type out of the departments; when none is left, it is deleted, or made inactive while scrap,
-- reports or child types still refer to it.
CREATE PROCEDURE spAX_Std_ScrapType_Delete(p_ScrapType_Id INT, p_Departments VARCHAR(4000))
BEGIN
    DELETE FROM ScrapType_Department
    WHERE ScrapType_Id = p_ScrapType_Id AND FIND_IN_SET(Department_Id, REPLACE(p_Departments, ' ', '')) > 0;
    IF NOT EXISTS (SELECT 1 FROM ScrapType_Department WHERE ScrapType_Id = p_ScrapType_Id) THEN
        IF EXISTS (SELECT 1 FROM PUTimeScrapped WHERE ScrapType_Id = p_ScrapType_Id)
           OR EXISTS (SELECT 1 FROM ReportedAmount WHERE ScrapType_Id = p_ScrapType_Id)
           OR EXISTS (SELECT 1 FROM ScrapType WHERE Parent = p_ScrapType_Id) THEN
            UPDATE ScrapType SET Active = 0 WHERE ScrapType_Id = p_ScrapType_Id;
        ELSE
            DELETE FROM ScrapType_OperatorStation WHERE ScrapType_Id = p_ScrapType_Id;
            DELETE FROM ScrapType WHERE ScrapType_Id = p_ScrapType_Id;
        END IF;
    END IF;
END //

CREATE PROCEDURE spAX_Std_ScrapType_Departments_Insert(p_ScrapType_Id INT, p_Departments VARCHAR(4000))
BEGIN
    INSERT INTO ScrapType_Department (ScrapType_Id, Department_Id)
    SELECT p_ScrapType_Id, d.Department_Id FROM Department d
    WHERE FIND_IN_SET(d.Department_Id, REPLACE(p_Departments, ' ', '')) > 0
      AND NOT EXISTS (SELECT 1 FROM ScrapType_Department l WHERE l.ScrapType_Id = p_ScrapType_Id AND l.Department_Id = d.Department_Id);
END //

CREATE PROCEDURE spAX_Std_GetOperatorStationsByScrapTypeId(p_ScrapType_Id INT)
BEGIN
    SELECT os.OperatorStation_Id, os.Name, os.Department_Id, l.SortOrderNo
    FROM ScrapType_OperatorStation l JOIN OperatorStation os ON os.OperatorStation_Id = l.OperatorStation_Id
    WHERE l.ScrapType_Id = p_ScrapType_Id ORDER BY os.SortOrderNo, os.Name;
END //

-- New connections take the type's default sort order.
CREATE PROCEDURE spAX_Std_ConnectScrapTypeToOSes(p_ScrapTypeId INT, p_OsIds VARCHAR(4000))
BEGIN
    INSERT INTO ScrapType_OperatorStation (ScrapType_Id, OperatorStation_Id, SortOrderNo)
    SELECT st.ScrapType_Id, os.OperatorStation_Id, st.DefaultSortOrderNo FROM ScrapType st JOIN OperatorStation os
    WHERE st.ScrapType_Id = p_ScrapTypeId AND FIND_IN_SET(os.OperatorStation_Id, REPLACE(p_OsIds, ' ', '')) > 0
      AND NOT EXISTS (SELECT 1 FROM ScrapType_OperatorStation l
                      WHERE l.ScrapType_Id = p_ScrapTypeId AND l.OperatorStation_Id = os.OperatorStation_Id);
END //

CREATE PROCEDURE spAX_Std_UpdateConnectionScrapTypeToOSes(p_ScrapTypeId INT, p_OsIdsToAdd VARCHAR(4000), p_OsIdsToRemove VARCHAR(4000))
BEGIN
    DELETE FROM ScrapType_OperatorStation
    WHERE ScrapType_Id = p_ScrapTypeId AND FIND_IN_SET(OperatorStation_Id, REPLACE(p_OsIdsToRemove, ' ', '')) > 0;
    CALL spAX_Std_ConnectScrapTypeToOSes(p_ScrapTypeId, p_OsIdsToAdd);
END //

DELIMITER ;
