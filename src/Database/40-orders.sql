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

DELIMITER //

-- ArticleController --------------------------------------------------------------------------

-- One row per article; time columns divided by p_TimeCoeff; one Doc_<DocType> column per document type
-- (the document's Path, a format string with {0} for the root folder). Unsent filters are left out.
CREATE PROCEDURE Articles_GetAll(p_TimeCoeff DOUBLE, p_ActiveOnly BOOLEAN, p_FromActiveOrdersOnly BOOLEAN,
  p_DepartmentId VARCHAR(1000), p_OsId INT)
BEGIN
  DECLARE v_docs TEXT;
  SET p_TimeCoeff = IFNULL(NULLIF(p_TimeCoeff, 0), 1), p_ActiveOnly = IFNULL(p_ActiveOnly, 1),
      p_FromActiveOrdersOnly = IFNULL(p_FromActiveOrdersOnly, 0);
  SELECT GROUP_CONCAT(DISTINCT ', (SELECT MIN(d.Path) FROM Article_Document ad JOIN Document d ON d.Id = ad.Document_Id'
           ' WHERE ad.Article_Id = a.Article_Id AND ad.DocType = ' || QUOTE(DocType) || ') AS ' || DocColumn
           SEPARATOR '') INTO v_docs
  FROM (SELECT DocType, '`Doc_' || REPLACE(DocType, '`', '``') || '`' AS DocColumn FROM Article_Document) t;
  SET @sql = 'SELECT a.Article_Id, a.Article_No, a.ArticleDes, a.Notes, a.OperationsPerUnitAtStart, a.OperationsPerUnitAtEnd,'
    ' a.UnitPerPulseFactor, a.notActive, a.EstCycleTimeFromExternalSystem / ? AS EstCycleTimeFromExternalSystem,'
    ' a.MonitorId, a.MonitorStatus, a.InStock, a.RiggTime / ? AS RiggTime, a.AmountPerPulsStart, a.NumberOfPersons,'
    ' a.ArticleType, a.MaterialCostPerUnit, a.EstimatedSpeed, a.EstimatedCycleTime / ? AS EstimatedCycleTime,'
    ' a.EditStatus, a.AmountPerScrapFactor, a.AmountPerScrapUnit, a.CS1, a.CS2, a.CS3, a.CS4, a.CS5, a.CS6, a.CS7, a.CS8,'
    ' a.Updated, (SELECT COUNT(*) FROM Orders o WHERE o.Article_Id = a.Article_Id) AS OrderCount,'
    ' (SELECT COUNT(*) FROM Article_Department x WHERE x.Article_Id = a.Article_Id) AS DeptCount'
    || IFNULL(v_docs, '') ||
    ' FROM Articles a'
    ' WHERE (? = 0 OR a.notActive = 0)'
    ' AND (? IS NULL OR EXISTS (SELECT 1 FROM Article_Department x WHERE x.Article_Id = a.Article_Id'
    '   AND FIND_IN_SET(x.Department_Id, REPLACE(?, '' '', ''''))))'
    ' AND (? IS NULL OR EXISTS (SELECT 1 FROM Article_Department x JOIN OperatorStation s ON s.Department_Id = x.Department_Id'
    '   WHERE x.Article_Id = a.Article_Id AND s.OperatorStation_Id = ?))'
    ' AND (? = 0 OR EXISTS (SELECT 1 FROM Orders o WHERE o.Article_Id = a.Article_Id AND o.Active = 1'
    '   AND (? IS NULL OR o.OperatorStation_Id = ?)))'
    ' ORDER BY a.Article_No';
  PREPARE s FROM @sql;
  EXECUTE s USING p_TimeCoeff, p_TimeCoeff, p_TimeCoeff, p_ActiveOnly, p_DepartmentId, p_DepartmentId, p_OsId, p_OsId,
    p_FromActiveOrdersOnly, p_OsId, p_OsId;
  DEALLOCATE PREPARE s;
END //

CREATE PROCEDURE spAX_Std_Document_GetById(p_Id INT)
BEGIN
  SELECT Id, Name, Path FROM Document WHERE Id = p_Id;
END //

-- Articles that belong to the old department only move to the new one.
CREATE PROCEDURE spAx_Std_Articles_ReconnectToNewDepartment(p_OldDepartment_Id INT, p_NewDepartment_Id INT)
BEGIN
  UPDATE Article_Department ad SET ad.Department_Id = p_NewDepartment_Id
  WHERE ad.Department_Id = p_OldDepartment_Id
    AND ad.Article_Id IN (SELECT Article_Id FROM (SELECT Article_Id FROM Article_Department
                          GROUP BY Article_Id HAVING COUNT(*) = 1) u);
END //

-- Articles of the active orders on the stations given by id, production place or department ('' = any).
CREATE PROCEDURE spAX_Std_GetActiveProducts(p_os_ids VARCHAR(4000), p_pp_ids VARCHAR(4000), p_dep_ids VARCHAR(4000))
BEGIN
  SELECT o.Article_Id, IFNULL(a.Article_No, o.ProductNo) AS Article_No, IFNULL(a.ArticleDes, o.ProductDes) AS ArticleDes,
         o.Order_Id, o.Order_No, o.OperatorStation_Id
  FROM Orders o
  JOIN OperatorStation s ON s.OperatorStation_Id = o.OperatorStation_Id
  LEFT JOIN Articles a ON a.Article_Id = o.Article_Id
  WHERE o.Active = 1
    AND (IFNULL(p_os_ids, '') = '' OR FIND_IN_SET(o.OperatorStation_Id, REPLACE(p_os_ids, ' ', '')))
    AND (IFNULL(p_pp_ids, '') = '' OR EXISTS (SELECT 1 FROM ProdPlace p WHERE p.OperatorStation_Id = o.OperatorStation_Id
                                              AND FIND_IN_SET(p.ProdPlace_Id, REPLACE(p_pp_ids, ' ', ''))))
    AND (IFNULL(p_dep_ids, '') = '' OR FIND_IN_SET(s.Department_Id, REPLACE(p_dep_ids, ' ', '')))
  ORDER BY o.OperatorStation_Id, o.StartTime;
END //

-- OrderController ----------------------------------------------------------------------------

-- 0 when the order was deleted (with its dependent rows), -1 when there was none.
CREATE PROCEDURE DeleteOrder(p_Order_id INT, OUT p_ReturnValue INT)
BEGIN
  UPDATE DowntimeOccasion SET Order_Id = NULL WHERE Order_Id = p_Order_id;
  UPDATE Orders SET MasterOrder_Id = NULL WHERE MasterOrder_Id = p_Order_id;
  DELETE FROM Orders WHERE Order_Id = p_Order_id;
  SET p_ReturnValue = IF(ROW_COUNT() > 0, 0, -1);
END //

CREATE PROCEDURE spAX_Std_GetOrderById(p_OrderId INT)
BEGIN
  SELECT o.*, o.OperationNo AS Operation, a.Article_No FROM Orders o LEFT JOIN Articles a ON a.Article_Id = o.Article_Id
  WHERE o.Order_Id = p_OrderId;
END //

-- 1 when the planned span differs from the estimated run time (EstimatedAmount x goal cycle time, in seconds).
CREATE PROCEDURE Order_IsProcedureNeeded(p_OrderId INT)
BEGIN
  SELECT IFNULL((SELECT ABS(TIMESTAMPDIFF(SECOND, StartTime_planned, EndTime_planned)
                          - IFNULL(EstimatedAmount, 0) * IFNULL(OPUnitTime, 0)) >= 1
                 FROM Orders WHERE Order_Id = p_OrderId), 0) AS ProcedureNeeded;
END //

CREATE PROCEDURE Orders_GetCompletedOverlaps(p_beginTime DATETIME(3), p_endTime DATETIME(3), p_orderId INT, p_osId INT)
BEGIN
  SELECT Order_Id, Order_No, ProductNo, StartTime, EndTime FROM Orders
  WHERE OperatorStation_Id = p_osId AND Order_Id <> p_orderId AND Completed = 1
    AND StartTime < p_endTime AND IFNULL(EndTime, StartTime) > p_beginTime
  ORDER BY StartTime;
END //

-- Running orders, and planned ones whose planned span reaches past p_beginTime.
CREATE PROCEDURE Orders_GetActiveAndPlannedOverlaps(p_beginTime DATETIME(3), p_orderId INT, p_osId INT)
BEGIN
  SELECT Order_Id, Order_No, ProductNo, Active, StartTime, StartTime_planned, EndTime_planned FROM Orders
  WHERE OperatorStation_Id = p_osId AND Order_Id <> p_orderId AND Completed = 0
    AND (Active = 1 OR IFNULL(EndTime_planned, StartTime_planned) > p_beginTime)
  ORDER BY IFNULL(StartTime, StartTime_planned);
END //

-- Pauses every running order of the station and stops its running batch.
CREATE PROCEDURE Orders_PauseByOS(p_OSId INT, p_now DATETIME(3))
BEGIN
  UPDATE OrderBatch b JOIN Orders o ON o.Order_Id = b.Order_Id SET b.EndTime = p_now, b.Updated = p_now
  WHERE o.OperatorStation_Id = p_OSId AND o.Active = 1 AND b.EndTime IS NULL;
  UPDATE Orders SET Active = 0, Paused = 1, Updated = p_now WHERE OperatorStation_Id = p_OSId AND Active = 1;
END //

-- True when the order's station handles orders by hand and the order is neither running nor completed.
CREATE PROCEDURE Order_IsManualHandle(p_OrderID INT)
BEGIN
  SELECT s.ManualOrderHandle = 1 AND o.Active = 0 AND o.Completed = 0 AS IsManualHandle
  FROM Orders o JOIN OperatorStation s ON s.OperatorStation_Id = o.OperatorStation_Id WHERE o.Order_Id = p_OrderID;
END //

-- Completes the order at p_TimeNow and stops its running batch.
CREATE PROCEDURE spAX_Cast_Jaldator_EndOrder(p_TimeNow DATETIME(3), p_order_Id INT, p_userId INT)
BEGIN
  UPDATE OrderBatch SET EndTime = p_TimeNow, User_Id = IFNULL(User_Id, p_userId), Updated = p_TimeNow
  WHERE Order_Id = p_order_Id AND EndTime IS NULL;
  UPDATE Orders SET Active = 0, Paused = 0, Completed = 1, EndTime = p_TimeNow, UserId = p_userId, Updated = p_TimeNow
  WHERE Order_Id = p_order_Id;
END //

CREATE PROCEDURE spAX_std_GetOrderNums(p_OrderIDs VARCHAR(4000))
BEGIN
  SELECT Order_No FROM Orders WHERE FIND_IN_SET(Order_Id, REPLACE(p_OrderIDs, ' ', ''))
  ORDER BY FIND_IN_SET(Order_Id, REPLACE(p_OrderIDs, ' ', ''));
END //

-- True when another order than p_orderId runs on the station.
CREATE PROCEDURE spAX_Std_Order_CheckStartedOrder(p_orderId INT, p_OSId INT)
BEGIN
  SELECT EXISTS (SELECT 1 FROM Orders WHERE OperatorStation_Id = p_OSId AND Active = 1 AND Order_Id <> p_orderId) AS Started;
END //

-- Removes the order's last batch while it still runs (it was started but never stopped).
CREATE PROCEDURE spAX_Std_OrderBatch_DeleteLastBatch(p_orderId INT)
BEGIN
  DELETE FROM OrderBatch WHERE EndTime IS NULL AND OrderBatch_Id =
    (SELECT id FROM (SELECT MAX(OrderBatch_Id) AS id FROM OrderBatch WHERE Order_Id = p_orderId) b);
END //

CREATE PROCEDURE sp_Ax_Std_GetActiveOrderByOsID(p_OperatorStation_Id INT)
BEGIN
  SELECT o.Order_No, o.Order_Id AS Order_id, o.ProductNo, s.MultipleOrders AS MultipleOrdersType
  FROM Orders o JOIN OperatorStation s ON s.OperatorStation_Id = o.OperatorStation_Id
  WHERE o.OperatorStation_Id = p_OperatorStation_Id AND o.Active = 1
  ORDER BY o.StartTime DESC, o.Order_Id DESC;
END //

-- The running order on the station of the given order.
CREATE PROCEDURE spAx_Std_GetSingleActiveOrderByOrderId(p_orderId INT)
BEGIN
  SELECT a.Order_No, a.Order_Id AS Order_id FROM Orders o
  JOIN Orders a ON a.OperatorStation_Id = o.OperatorStation_Id AND a.Active = 1
  WHERE o.Order_Id = p_orderId
  ORDER BY a.Order_Id = p_orderId DESC, a.StartTime DESC LIMIT 1;
END //

-- Planned orders (priority set or not) of a station (all stations when p_osId < 1), rows p_fromIndex..p_toIndex
-- (0-based) of the list ordered by priority and start time, filtered by a text found in id, number, article,
-- description or start time.
CREATE PROCEDURE spAx_Std_Orders_GetForPrioDlg(p_osId INT, p_isPrioritized BOOLEAN, p_fromIndex INT, p_toIndex INT,
  p_filter VARCHAR(400))
BEGIN
  SET p_fromIndex = GREATEST(IFNULL(p_fromIndex, 0), 0), p_toIndex = GREATEST(IFNULL(p_toIndex, 0), p_fromIndex);
  SELECT * FROM (
    SELECT ROW_NUMBER() OVER (ORDER BY o.Priority, IFNULL(o.StartTime_planned, o.StartTime), o.Order_Id) - 1 AS RowIndex,
           o.Order_Id, o.Order_No, o.Article_Id, o.ProductNo, o.ProductDes, o.Priority, o.OperatorStation_Id,
           s.Name AS OperatorStationName, o.StartTime, o.StartTime_planned, o.EndTime_planned, o.EstimatedAmount
    FROM Orders o JOIN OperatorStation s ON s.OperatorStation_Id = o.OperatorStation_Id
    WHERE o.Active = 0 AND o.Completed = 0 AND (p_osId < 1 OR o.OperatorStation_Id = p_osId)
      AND (o.Priority IS NOT NULL) = IFNULL(p_isPrioritized, 0)
      AND (IFNULL(p_filter, '') = '' OR CONCAT_WS('|', o.Order_Id, o.Order_No, o.Article_Id, o.ProductNo, o.ProductDes,
           o.StartTime, o.StartTime_planned) LIKE CONCAT('%', p_filter, '%'))) t
  WHERE RowIndex BETWEEN p_fromIndex AND p_toIndex
  ORDER BY RowIndex;
END //

-- Open manual downtimes (pauses) of the order; the order can be stopped only when there are none.
CREATE PROCEDURE spAX_Std_Order_CountMDT(p_orderId INT)
BEGIN
  SELECT COUNT(*) AS MDTCount FROM DowntimeOccasion
  WHERE Order_Id = p_orderId AND IsMDT = 1 AND EndTime IS NULL;
END //

-- Takes back the completion of an order: it becomes paused (started before) or planned again.
CREATE PROCEDURE spAx_Std_OrderRevert(p_orderId INT, p_now DATETIME(3))
BEGIN
  UPDATE Orders SET Completed = 0, Active = 0, EndTime = NULL, Paused = StartTime IS NOT NULL, Updated = p_now
  WHERE Order_Id = p_orderId AND Completed = 1;
END //

CREATE PROCEDURE spAX_Std_Order_Document_GetById(p_Id INT)
BEGIN
  SELECT Id, Order_Id, Name, Path FROM Order_Document WHERE Id = p_Id;
END //

-- The next free number <article number>-<n> (the bare number n without an article).
CREATE PROCEDURE GetNewOrderNo(p_Article_Id INT, p_Article_No VARCHAR(100))
BEGIN
  DECLARE v_prefix VARCHAR(100) DEFAULT IFNULL(p_Article_No, (SELECT Article_No FROM Articles WHERE Article_Id = p_Article_Id));
  DECLARE v_n INT DEFAULT 1 + (SELECT COUNT(*) FROM Orders WHERE Order_No LIKE CONCAT(IFNULL(v_prefix || '-', ''), '%'));
  WHILE EXISTS (SELECT 1 FROM Orders WHERE Order_No = CONCAT_WS('-', v_prefix, v_n)) DO
    SET v_n = v_n + 1;
  END WHILE;
  SELECT CONCAT_WS('-', v_prefix, v_n) AS Order_No;
END //

-- After a batch stop: pulses the order got after the end of its last stopped batch (late PLC pulses) are moved
-- to that end, so that every pulse lies in a run of the order.
CREATE PROCEDURE spAx_Std_UpdatePUTime(p_Order_Id INT)
BEGIN
  DECLARE v_end DATETIME(3) DEFAULT (SELECT MAX(EndTime) FROM OrderBatch WHERE Order_Id = p_Order_Id);
  IF v_end IS NOT NULL AND NOT EXISTS (SELECT 1 FROM OrderBatch WHERE Order_Id = p_Order_Id AND EndTime IS NULL) THEN
    UPDATE PUTimeStart SET PUTime = v_end WHERE Order_Id = p_Order_Id AND PUTime > v_end;
    UPDATE PUTimeEnd SET PUTime = v_end WHERE Order_Id = p_Order_Id AND PUTime > v_end;
  END IF;
END //

-- Produced amount (counted and manual) up to p_Now.
CREATE PROCEDURE spAx_Std_GetProducedByOrderId(p_Order_Id INT, p_Now DATETIME(3))
BEGIN
  SELECT CAST(IFNULL((SELECT SUM(Amount) FROM PUTimeEnd WHERE Order_Id = p_Order_Id AND PUTime <= p_Now), 0)
            + IFNULL((SELECT SUM(Amount) FROM PUTimeEndManual WHERE Order_Id = p_Order_Id AND PUTime <= p_Now), 0)
            AS DOUBLE) AS Produced;
END //

-- Orders for the order view. p_orderStatus: 0 all, 1 running, 2 planned, 3 paused, 4 completed.
-- p_OrderFilterSelectionType: 1 (default) the date range meets the run (start to end, or now), else it holds the start.
-- Every other filter is left out when not sent.
CREATE PROCEDURE spAx_Std_Orders_GetForView_OPT_1(p_orderStatus INT, p_TopNRec INT, p_Now DATETIME(3),
  p_LoggedinOS VARCHAR(4000), p_OrderId VARCHAR(4000), p_OrderFilterSelectionType INT, p_DateBeg DATETIME(3),
  p_DateEnd DATETIME(3), p_PlannedDateBeg DATETIME(3), p_PlannedDateEnd DATETIME(3), p_Order_No VARCHAR(100),
  p_ProductNo VARCHAR(100), p_OperatorStationId INT)
BEGIN
  SET p_orderStatus = IFNULL(p_orderStatus, 0), p_TopNRec = IFNULL(p_TopNRec, 2147483647), p_Now = IFNULL(p_Now, NOW(3)),
      p_OrderFilterSelectionType = IFNULL(p_OrderFilterSelectionType, 1);
  SELECT o.Order_Id, o.Order_No, o.ProductNo, o.ProductDes, o.OperationNo AS Operation, o.OperatorStation_Id,
         s.Name AS OperatorStationName, o.StartTime, o.EndTime, o.StartTime_planned, o.EndTime_planned, o.EstimatedAmount,
         CAST(IFNULL((SELECT SUM(e.Amount) FROM PUTimeEnd e WHERE e.Order_Id = o.Order_Id AND e.PUTime <= p_Now), 0)
            + IFNULL((SELECT SUM(m.Amount) FROM PUTimeEndManual m WHERE m.Order_Id = o.Order_Id AND m.PUTime <= p_Now), 0)
            AS DOUBLE) AS Produced,
         o.Priority, o.Active, o.Paused, o.Completed, o.CustomerName, o.Notes
  FROM Orders o JOIN OperatorStation s ON s.OperatorStation_Id = o.OperatorStation_Id
  WHERE (p_orderStatus = 0 OR p_orderStatus = CASE WHEN o.Completed = 1 THEN 4 WHEN o.Active = 1 THEN 1
                                                   WHEN o.StartTime IS NULL THEN 2 ELSE 3 END)
    AND (p_LoggedinOS IS NULL OR FIND_IN_SET(o.OperatorStation_Id, REPLACE(p_LoggedinOS, ' ', '')))
    AND (p_OrderId IS NULL OR FIND_IN_SET(o.Order_Id, REPLACE(p_OrderId, ' ', '')))
    AND (p_DateBeg IS NULL OR o.StartTime IS NOT NULL
         AND IF(p_OrderFilterSelectionType = 1, IFNULL(o.EndTime, p_Now), o.StartTime) >= p_DateBeg)
    AND (p_DateEnd IS NULL OR o.StartTime <= p_DateEnd)
    AND (p_PlannedDateBeg IS NULL OR o.StartTime_planned >= p_PlannedDateBeg)
    AND (p_PlannedDateEnd IS NULL OR o.StartTime_planned <= p_PlannedDateEnd)
    AND (p_Order_No IS NULL OR o.Order_No LIKE CONCAT('%', p_Order_No, '%'))
    AND (p_ProductNo IS NULL OR o.ProductNo LIKE CONCAT('%', p_ProductNo, '%'))
    AND (p_OperatorStationId IS NULL OR o.OperatorStation_Id = p_OperatorStationId)
  ORDER BY IFNULL(o.StartTime, o.StartTime_planned) DESC, o.Order_Id DESC
  LIMIT p_TopNRec;
END //

-- Sets the produced amount of the day of p_time to p_amount with a correction pulse at p_time: on the start counter
-- when p_useStartCounter (default: the station's setting), else on the end counter. The return value is the rows added.
CREATE PROCEDURE spAx_std_PUTimeEnd_UpdateProduced(p_amount DOUBLE, p_order_Id INT, p_time DATETIME(3),
  p_useStartCounter BOOLEAN, OUT p_ReturnValue INT)
BEGIN
  DECLARE v_day DATETIME(3) DEFAULT DATE(p_time);
  SET p_useStartCounter = IFNULL(p_useStartCounter, (SELECT s.UseStartCounter FROM Orders o
    JOIN OperatorStation s ON s.OperatorStation_Id = o.OperatorStation_Id WHERE o.Order_Id = p_order_Id));
  IF p_useStartCounter THEN
    INSERT INTO PUTimeStart (Order_Id, PUTime, Amount)
    SELECT p_order_Id, p_time, p_amount - IFNULL(SUM(Amount), 0) FROM PUTimeStart
    WHERE Order_Id = p_order_Id AND PUTime >= v_day AND PUTime < v_day + INTERVAL 1 DAY
    HAVING p_amount <> IFNULL(SUM(Amount), 0);
  ELSE
    INSERT INTO PUTimeEnd (Order_Id, PUTime, Amount)
    SELECT p_order_Id, p_time, p_amount - IFNULL(SUM(Amount), 0) FROM PUTimeEnd
    WHERE Order_Id = p_order_Id AND PUTime >= v_day AND PUTime < v_day + INTERVAL 1 DAY
    HAVING p_amount <> IFNULL(SUM(Amount), 0);
  END IF;
  SET p_ReturnValue = ROW_COUNT();
END //

-- Sets the order's produced amount (counted and manual) to p_Amount with a correction pulse at p_now.
CREATE PROCEDURE spAx_std_PUTimeEnd_UpdateProduced_Multiple(p_OrderId INT, p_Amount DOUBLE, p_now DATETIME(3))
BEGIN
  INSERT INTO PUTimeEnd (Order_Id, PUTime, Amount)
  SELECT p_OrderId, p_now, p_Amount - Produced FROM (
    SELECT IFNULL((SELECT SUM(Amount) FROM PUTimeEnd WHERE Order_Id = p_OrderId AND PUTime <= p_now), 0)
         + IFNULL((SELECT SUM(Amount) FROM PUTimeEndManual WHERE Order_Id = p_OrderId AND PUTime <= p_now), 0) AS Produced) t
  WHERE p_Amount <> Produced AND EXISTS (SELECT 1 FROM Orders WHERE Order_Id = p_OrderId);
END //

-- Orders of the stations (all when p_LoggedinOS is NULL) that run in the range (open runs end at p_now), then their batches.
CREATE PROCEDURE spAx_Std_Orders_GetForTimeGraph(p_FromTime DATETIME(3), p_ToTime DATETIME(3), p_LoggedinOS VARCHAR(4000),
  p_now DATETIME(3))
BEGIN
  SET p_now = IFNULL(p_now, NOW(3));
  SELECT o.Order_Id, o.Order_No, o.ProductNo, o.ProductDes, o.OperatorStation_Id, o.StartTime,
         IFNULL(o.EndTime, p_now) AS EndTime, o.Active, o.Completed
  FROM Orders o
  WHERE o.StartTime < p_ToTime AND IFNULL(o.EndTime, p_now) > p_FromTime
    AND (p_LoggedinOS IS NULL OR FIND_IN_SET(o.OperatorStation_Id, REPLACE(p_LoggedinOS, ' ', '')))
  ORDER BY o.OperatorStation_Id, o.StartTime;
  SELECT b.OrderBatch_Id, b.Order_Id, o.OperatorStation_Id, b.StartTime, IFNULL(b.EndTime, p_now) AS EndTime
  FROM OrderBatch b JOIN Orders o ON o.Order_Id = b.Order_Id
  WHERE b.StartTime < p_ToTime AND IFNULL(b.EndTime, p_now) > p_FromTime
    AND (p_LoggedinOS IS NULL OR FIND_IN_SET(o.OperatorStation_Id, REPLACE(p_LoggedinOS, ' ', '')))
  ORDER BY o.OperatorStation_Id, b.StartTime;
END //

CREATE PROCEDURE sp_Ax_Std_GetStartedOrdersByOSes(p_OsId VARCHAR(4000))
BEGIN
  SELECT o.Order_Id, o.Order_No, o.ProductNo, o.ProductDes, o.OperatorStation_Id, o.StartTime
  FROM Orders o WHERE o.Active = 1 AND FIND_IN_SET(o.OperatorStation_Id, REPLACE(p_OsId, ' ', ''))
  ORDER BY o.OperatorStation_Id, o.StartTime;
END //

-- Return value 1 when the order exists, else 0.
CREATE PROCEDURE spAx_Std_CheckIfOrderExists(p_OrderId VARCHAR(50), OUT p_ReturnValue INT)
BEGIN
  SET p_ReturnValue = EXISTS (SELECT 1 FROM Orders WHERE CAST(Order_Id AS CHAR) = TRIM(p_OrderId));
END //

-- Open manual downtimes (pause, changeover) on the production places of the order's station.
CREATE PROCEDURE spAx_Std_CheckIfPauseChangeOverOnOs(p_OrderId INT)
BEGIN
  SELECT COUNT(*) AS PauseCount FROM Orders o
  JOIN ProdPlace p ON p.OperatorStation_Id = o.OperatorStation_Id
  JOIN DowntimeOccasion d ON d.ProdPlace_Id = p.ProdPlace_Id AND d.IsMDT = 1 AND d.EndTime IS NULL
  WHERE o.Order_Id = p_OrderId;
END //

-- The (first) production place of the order's station.
CREATE PROCEDURE spAx_Std_ProdplaceGetByOrder(p_Order_id INT)
BEGIN
  SELECT p.ProdPlace_Id FROM Orders o JOIN ProdPlace p ON p.OperatorStation_Id = o.OperatorStation_Id
  WHERE o.Order_Id = p_Order_id ORDER BY p.ShowOrder, p.ProdPlace_Id LIMIT 1;
END //

CREATE PROCEDURE spAx_Std_GetMultipleOrdersChangeAmountData(p_OrderIds VARCHAR(4000))
BEGIN
  SELECT o.Order_Id, o.Order_No, o.ProductNo, o.ProductDes, o.EstimatedAmount, s.Unit,
         CAST(IFNULL((SELECT SUM(e.Amount) FROM PUTimeEnd e WHERE e.Order_Id = o.Order_Id), 0)
            + IFNULL((SELECT SUM(m.Amount) FROM PUTimeEndManual m WHERE m.Order_Id = o.Order_Id), 0) AS DOUBLE) AS Produced
  FROM Orders o JOIN OperatorStation s ON s.OperatorStation_Id = o.OperatorStation_Id
  WHERE FIND_IN_SET(o.Order_Id, REPLACE(p_OrderIds, ' ', ''))
  ORDER BY FIND_IN_SET(o.Order_Id, REPLACE(p_OrderIds, ' ', ''));
END //

-- 1 when one of the orders has no batch, else 0.
CREATE PROCEDURE spAx_Std_BatchlessOrdersExist(p_OrderIds VARCHAR(4000))
BEGIN
  SELECT EXISTS (SELECT 1 FROM Orders o WHERE FIND_IN_SET(o.Order_Id, REPLACE(p_OrderIds, ' ', ''))
                 AND NOT EXISTS (SELECT 1 FROM OrderBatch b WHERE b.Order_Id = o.Order_Id)) AS BatchlessExist;
END //

CREATE PROCEDURE spAx_Std_GetPrintLabelData(p_OrderId INT)
BEGIN
  SELECT t.Name AS sitename, d.Name AS departmentname, s.Name AS operatorstationname, s.ImpMachineId AS impmachineid,
         o.Order_No AS order_no, o.OperationNo AS operation, o.ProductNo AS productNo, o.ProductDes AS productDes,
         o.EstimatedAmount AS estimatedamount
  FROM Orders o JOIN OperatorStation s ON s.OperatorStation_Id = o.OperatorStation_Id
  JOIN Department d ON d.Department_Id = s.Department_Id JOIN Sites t ON t.Id = d.Site_Id
  WHERE o.Order_Id = p_OrderId;
END //

CREATE PROCEDURE spAx_Std_GetActiveOrderForOs(p_OperatorStation_Id INT)
BEGIN
  SELECT o.Order_Id, o.Order_No, o.OperationNo AS Operation, IFNULL(a.Article_No, o.ProductNo) AS Article_No,
         o.ProductDes, o.StartTime, o.EstimatedAmount
  FROM Orders o LEFT JOIN Articles a ON a.Article_Id = o.Article_Id
  WHERE o.OperatorStation_Id = p_OperatorStation_Id AND o.Active = 1
  ORDER BY o.StartTime DESC, o.Order_Id DESC LIMIT 1;
END //

-- Creates the order when p_Order_Id is NULL (its id comes back in p_Order_Id), else changes it.
CREATE PROCEDURE spAx_Std_ChangeExistingOrder(p_OperatorStation_Id INT, INOUT p_Order_Id INT, p_UserId INT,
  p_EstimatedAmount DOUBLE, p_Order_No VARCHAR(100), p_ProductNo VARCHAR(100), p_ProductDes VARCHAR(400),
  p_AmountPerPulseStart DOUBLE, p_AmountPerUnit DOUBLE, p_MaterialCostPerUnit DOUBLE, p_OPUnitTime DOUBLE)
BEGIN
  DECLARE v_article INT DEFAULT (SELECT MIN(Article_Id) FROM Articles WHERE Article_No = p_ProductNo);
  IF p_Order_Id IS NULL THEN
    INSERT INTO Orders (OperatorStation_Id, Order_No, Article_Id, ProductNo, ProductDes, EstimatedAmount, AmountPerPulseStart,
                        AmountPerUnit, MaterialCostPerUnit, OPUnitTime, UserId, Created, Updated)
    VALUES (p_OperatorStation_Id, p_Order_No, v_article, p_ProductNo, p_ProductDes, p_EstimatedAmount, p_AmountPerPulseStart,
            p_AmountPerUnit, p_MaterialCostPerUnit, p_OPUnitTime, p_UserId, NOW(3), NOW(3));
    SET p_Order_Id = LAST_INSERT_ID();
  ELSE
    UPDATE Orders SET OperatorStation_Id = p_OperatorStation_Id, Order_No = p_Order_No, Article_Id = v_article,
      ProductNo = p_ProductNo, ProductDes = p_ProductDes, EstimatedAmount = p_EstimatedAmount,
      AmountPerPulseStart = p_AmountPerPulseStart, AmountPerUnit = p_AmountPerUnit, MaterialCostPerUnit = p_MaterialCostPerUnit,
      OPUnitTime = p_OPUnitTime, UserId = p_UserId, Updated = NOW(3)
    WHERE Order_Id = p_Order_Id;
  END IF;
END //

-- Start and end counter totals, whether the station uses its start counter, and the station's unit.
CREATE PROCEDURE spAx_Std_GetOrderStartEndCountersInfo(p_order_Id INT)
BEGIN
  SELECT (SELECT SUM(Amount) FROM PUTimeStart WHERE Order_Id = o.Order_Id) AS StartAmount,
         s.UseStartCounter AS StartCounterActive,
         (SELECT SUM(Amount) FROM PUTimeEnd WHERE Order_Id = o.Order_Id) AS EndAmount, s.Unit
  FROM Orders o JOIN OperatorStation s ON s.OperatorStation_Id = o.OperatorStation_Id WHERE o.Order_Id = p_order_Id;
END //

-- More ended than started is impossible: the start counter gets the missing pulses at p_now.
CREATE PROCEDURE spAx_Std_FixStartEndCountersMismatch(p_order_Id INT, p_now DATETIME(3))
BEGIN
  INSERT INTO PUTimeStart (Order_Id, PUTime, Amount)
  SELECT p_order_Id, p_now, e - s FROM (
    SELECT IFNULL((SELECT SUM(Amount) FROM PUTimeEnd WHERE Order_Id = p_order_Id), 0) AS e,
           IFNULL((SELECT SUM(Amount) FROM PUTimeStart WHERE Order_Id = p_order_Id), 0) AS s) t
  WHERE e > s;
END //

-- True when no operation of the same order number has a lower operation number.
CREATE PROCEDURE spAx_Std_IsFirstOperation(p_OrderId INT)
BEGIN
  SELECT NOT EXISTS (SELECT 1 FROM Orders x WHERE x.Order_No = o.Order_No AND x.Order_Id <> o.Order_Id
           AND IF(x.OperationNo REGEXP '^[0-9]+$' AND o.OperationNo REGEXP '^[0-9]+$',
                  CAST(x.OperationNo AS INT) < CAST(o.OperationNo AS INT), x.OperationNo < o.OperationNo)) AS IsFirst
  FROM Orders o WHERE o.Order_Id = p_OrderId;
END //

-- True when the order before this one for the same article was started and ended (or there is none).
CREATE PROCEDURE spAx_Cust_Jaldator_IsPreviousOrderFinished(p_OrderId INT)
BEGIN
  SELECT IFNULL((SELECT p.StartTime IS NOT NULL AND p.EndTime IS NOT NULL FROM Orders p
                 WHERE p.ProductNo = o.ProductNo AND p.Order_Id < o.Order_Id ORDER BY p.Order_Id DESC LIMIT 1), 1) AS Finished
  FROM Orders o WHERE o.Order_Id = p_OrderId;
END //

-- Adds a planned order (not active, not completed) from the order dialog; its new id comes back in p_Order_id.
-- First and Second arrive as text (an empty one is stored as NULL).
CREATE PROCEDURE InsertOrder(p_ProductNo VARCHAR(100), p_Order_No VARCHAR(100), p_Article_Id INT, p_StartTime DATETIME(3),
  p_EndTime DATETIME(3), p_RiggTime DOUBLE, p_EstimatedAmount DOUBLE, p_First VARCHAR(100), p_Second VARCHAR(100),
  p_Notes TEXT, p_OperatorStation_Id INT, p_ProductDes VARCHAR(400), p_AmountPerUnit DOUBLE, p_OPUnitTime DOUBLE,
  p_AmountPerPulseStart DOUBLE, p_NumberOfPersons DOUBLE, p_ArticleType VARCHAR(100), p_CustomerName VARCHAR(200),
  p_MaterialCostPerUnit DOUBLE, p_OrderSpecificCost DOUBLE, p_OperationNo VARCHAR(50), p_MasterOrder_Id INT,
  INOUT p_Order_id INT, p_Now DATETIME(3), p_StartTime_planned DATETIME(3), p_EndTime_planned DATETIME(3), p_Priority INT,
  p_AmountPerScrapFactor DOUBLE, p_AmountPerScrapUnit VARCHAR(50), p_DistributionFactor DOUBLE)
BEGIN
  SET p_Now = IFNULL(p_Now, NOW(3));
  INSERT INTO Orders (ProductNo, Order_No, Article_Id, StartTime, EndTime, RiggTime, EstimatedAmount, First, Second, Notes,
    OperatorStation_Id, ProductDes, AmountPerUnit, OPUnitTime, AmountPerPulseStart, NumberOfPersons, ArticleType,
    CustomerName, MaterialCostPerUnit, OrderSpecificCost, OperationNo, MasterOrder_Id, StartTime_planned, EndTime_planned,
    Priority, AmountPerScrapFactor, AmountPerScrapUnit, DistributionFactor, Created, Updated)
  VALUES (p_ProductNo, p_Order_No, p_Article_Id, p_StartTime, p_EndTime, p_RiggTime, p_EstimatedAmount, NULLIF(p_First, ''),
    NULLIF(p_Second, ''), p_Notes, p_OperatorStation_Id, p_ProductDes, p_AmountPerUnit, p_OPUnitTime, p_AmountPerPulseStart,
    p_NumberOfPersons, p_ArticleType, p_CustomerName, p_MaterialCostPerUnit, p_OrderSpecificCost, p_OperationNo,
    p_MasterOrder_Id, p_StartTime_planned, p_EndTime_planned, p_Priority, p_AmountPerScrapFactor, p_AmountPerScrapUnit,
    IFNULL(p_DistributionFactor, 1), p_Now, p_Now);
  SET p_Order_id = LAST_INSERT_ID();
END //

-- Overwrites the order's fields with the order dialog's (the same parameters as InsertOrder); its state stays.
CREATE PROCEDURE UpdateOrder(p_ProductNo VARCHAR(100), p_Order_No VARCHAR(100), p_Article_Id INT, p_StartTime DATETIME(3),
  p_EndTime DATETIME(3), p_RiggTime DOUBLE, p_EstimatedAmount DOUBLE, p_First VARCHAR(100), p_Second VARCHAR(100),
  p_Notes TEXT, p_OperatorStation_Id INT, p_ProductDes VARCHAR(400), p_AmountPerUnit DOUBLE, p_OPUnitTime DOUBLE,
  p_AmountPerPulseStart DOUBLE, p_NumberOfPersons DOUBLE, p_ArticleType VARCHAR(100), p_CustomerName VARCHAR(200),
  p_MaterialCostPerUnit DOUBLE, p_OrderSpecificCost DOUBLE, p_OperationNo VARCHAR(50), p_MasterOrder_Id INT,
  p_Order_id INT, p_Now DATETIME(3), p_StartTime_planned DATETIME(3), p_EndTime_planned DATETIME(3), p_Priority INT,
  p_AmountPerScrapFactor DOUBLE, p_AmountPerScrapUnit VARCHAR(50), p_DistributionFactor DOUBLE)
BEGIN
  UPDATE Orders SET ProductNo = p_ProductNo, Order_No = p_Order_No, Article_Id = p_Article_Id, StartTime = p_StartTime,
    EndTime = p_EndTime, RiggTime = p_RiggTime, EstimatedAmount = p_EstimatedAmount, First = NULLIF(p_First, ''),
    Second = NULLIF(p_Second, ''), Notes = p_Notes, OperatorStation_Id = p_OperatorStation_Id, ProductDes = p_ProductDes,
    AmountPerUnit = p_AmountPerUnit, OPUnitTime = p_OPUnitTime, AmountPerPulseStart = p_AmountPerPulseStart,
    NumberOfPersons = p_NumberOfPersons, ArticleType = p_ArticleType, CustomerName = p_CustomerName,
    MaterialCostPerUnit = p_MaterialCostPerUnit, OrderSpecificCost = p_OrderSpecificCost, OperationNo = p_OperationNo,
    MasterOrder_Id = p_MasterOrder_Id, StartTime_planned = p_StartTime_planned, EndTime_planned = p_EndTime_planned,
    Priority = p_Priority, AmountPerScrapFactor = p_AmountPerScrapFactor, AmountPerScrapUnit = p_AmountPerScrapUnit,
    DistributionFactor = IFNULL(p_DistributionFactor, 1), Updated = IFNULL(p_Now, NOW(3))
  WHERE Order_Id = p_Order_id;
END //

-- Called as `Exec ... @Order_id, @StartTime, @User_id, @Updated` (positional: keep the order). The order becomes active
-- on its station (first start kept), as in spAx_Std_OrderStartWithMaterials; spAx_Std_StartOrderBatch then opens its batch.
CREATE PROCEDURE spAx_Std_OrderStart(p_Order_id INT, p_StartTime DATETIME(3), p_User_id INT, p_Updated DATETIME(3))
BEGIN
  UPDATE Orders SET Active = 1, Paused = 0, Completed = 0, StartTime = IFNULL(StartTime, p_StartTime), EndTime = NULL,
    UserId = NULLIF(p_User_id, 0), Updated = p_Updated
  WHERE Order_Id = p_Order_id;
END //

-- Called as `Exec ... @Order_id, @Updated`. Pauses the running order; a batch still running (the caller stops it
-- first through spAx_Std_StopOrderBatch) stops at p_Updated.
CREATE PROCEDURE spAx_Std_StopOrder(p_Order_id INT, p_Updated DATETIME(3))
BEGIN
  CALL spAx_Std_StopOrderBatch(p_Updated, p_Order_id);
  UPDATE Orders SET Active = 0, Paused = 1, Updated = p_Updated WHERE Order_Id = p_Order_id AND Active = 1;
END //

-- Called as `Exec ... @Order_id, @EndTime, @Updated`. Completes the order at p_EndTime; a batch still running (the
-- caller stops it first) stops there.
CREATE PROCEDURE spAx_Std_CompleteOrder(p_Order_id INT, p_EndTime DATETIME(3), p_Updated DATETIME(3))
BEGIN
  CALL spAx_Std_StopOrderBatch(p_EndTime, p_Order_id);
  UPDATE Orders SET Active = 0, Paused = 0, Completed = 1, EndTime = p_EndTime, Updated = p_Updated
  WHERE Order_Id = p_Order_id;
END //

-- Table-valued function (called as SELECT * FROM [dbo].[fn_…](@Order_Id)): the order's materials (bill of materials)
-- with the order's produced (counted and manual) and scrapped (registered and manual) amounts; SaveOrdersMaterial
-- writes UsedAmount back by SequenceNumber.
CREATE PROCEDURE fn_GetOrderMaterialsProdScrapAmount(p_Order_Id INT)
BEGIN
  SELECT om.Order_Id, om.SequenceNumber, om.Material_Id, m.MaterialNo, m.Description, om.PlannedAmount, om.UsedAmount,
         IFNULL(om.Unit, m.Unit) AS Unit,
         CAST((SELECT IFNULL(SUM(Amount), 0) FROM PUTimeEnd WHERE Order_Id = p_Order_Id)
            + (SELECT IFNULL(SUM(Amount), 0) FROM PUTimeEndManual WHERE Order_Id = p_Order_Id) AS DOUBLE) AS ProducedAmount,
         CAST((SELECT IFNULL(SUM(Amount), 0) FROM PUTimeScrapped WHERE Order_Id = p_Order_Id)
            + (SELECT IFNULL(SUM(Amount), 0) FROM PUTimeScrappedManual WHERE Order_Id = p_Order_Id) AS DOUBLE) AS ScrappedAmount
  FROM Orders_Material om JOIN Material m ON m.Material_Id = om.Material_Id
  WHERE om.Order_Id = p_Order_Id
  ORDER BY om.SequenceNumber;
END //

-- Table-valued function: seconds of the order's planned span (NULL when it is not planned) against the seconds its
-- batches have run until p_now (a running batch runs until then).
CREATE PROCEDURE fn_GetOrdersPlannedRealTime(p_Order_Id INT, p_now DATETIME(3))
BEGIN
  SELECT o.Order_Id, CAST(TIMESTAMPDIFF(SECOND, o.StartTime_planned, o.EndTime_planned) AS INT) AS PlannedProductionTime,
         CAST(IFNULL((SELECT SUM(GREATEST(0, TIMESTAMPDIFF(SECOND, b.StartTime, LEAST(IFNULL(b.EndTime, p_now), p_now))))
                      FROM OrderBatch b WHERE b.Order_Id = o.Order_Id), 0) AS INT) AS RealProductionTime
  FROM Orders o WHERE o.Order_Id = p_Order_Id;
END //

-- CustomController ---------------------------------------------------------------------------

CREATE PROCEDURE spAx_Cust_Quaroro_GetOrderForLabel(p_OrderId INT)
BEGIN
  SELECT o.Order_Id, o.Order_No, o.OperationNo AS Operation, o.ReportNo, o.ProductNo, o.ProductDes, o.CustomerName,
         o.EstimatedAmount, s.Name AS OperatorStationName, o.StartTime, o.EndTime
  FROM Orders o JOIN OperatorStation s ON s.OperatorStation_Id = o.OperatorStation_Id WHERE o.Order_Id = p_OrderId;
END //

-- The order with its label setting (the last one stored).
CREATE PROCEDURE spAx_Cust_Cyvinia_GetOrderForLabel(p_OrderId INT)
BEGIN
  SELECT o.Order_Id, o.Order_No, o.ProductNo, o.ProductDes, o.CustomerName, o.EstimatedAmount, l.NumberOfLabels, l.AmountPerPallet
  FROM Orders o LEFT JOIN OrderPrintLabel l ON l.OrderPrintLabel_Id =
    (SELECT MAX(OrderPrintLabel_Id) FROM OrderPrintLabel WHERE Order_Id = o.Order_Id)
  WHERE o.Order_Id = p_OrderId;
END //

-- Stores the order's label setting (one per order).
CREATE PROCEDURE spAx_Cust_Cyvinia_SetOrderPrintLabel(p_Order_Id INT, p_NumberOfLabels INT, p_AmountPerPallet INT)
BEGIN
  DELETE FROM OrderPrintLabel WHERE Order_Id = p_Order_Id;
  INSERT INTO OrderPrintLabel (Order_Id, NumberOfLabels, AmountPerPallet, Created)
  VALUES (p_Order_Id, p_NumberOfLabels, p_AmountPerPallet, NOW(3));
END //

-- Adds a label request: a label number range, or a label count with the amount per pallet.
CREATE PROCEDURE spAx_Cust_Galnenex_AddPrintLabel(p_Order_Id INT, p_FromNum INT, p_ToNum INT, p_NumberOfLabels INT,
  p_AmountPerPallet INT)
BEGIN
  INSERT INTO OrderPrintLabel (Order_Id, FromNum, ToNum, NumberOfLabels, AmountPerPallet, Created)
  VALUES (p_Order_Id, p_FromNum, p_ToNum, p_NumberOfLabels, p_AmountPerPallet, NOW(3));
END //

-- Overwrites the man-hours of a completed order.
CREATE PROCEDURE spAX_Cust_Fendatia_ChangeManHourForOrder(p_Order_Id INT, p_ManHour DOUBLE)
BEGIN
  UPDATE Orders SET ManHour = p_ManHour, Updated = NOW(3) WHERE Order_Id = p_Order_Id AND Completed = 1;
END //

-- Man-hours of the order: the stored value, else persons used (or planned) times the hours of its batches.
CREATE PROCEDURE spAx_Cust_Fendatia_GetManHoursForOrder(p_Order_Id INT)
BEGIN
  SELECT Order_Id, Order_No, Persons, RunHours, IFNULL(ManHour, Persons * RunHours) AS ManHour FROM (
    SELECT o.Order_Id, o.Order_No, o.ManHour, IFNULL(o.NumberOfPersonsUsed, o.NumberOfPersons) AS Persons,
           CAST(IFNULL((SELECT SUM(TIMESTAMPDIFF(SECOND, b.StartTime, IFNULL(b.EndTime, NOW(3)))) FROM OrderBatch b
                        WHERE b.Order_Id = o.Order_Id), 0) / 3600 AS DOUBLE) AS RunHours
    FROM Orders o WHERE o.Order_Id = p_Order_Id) t;
END //

DELIMITER ;
