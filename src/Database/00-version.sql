-- Versions of the database schema; the newest row is the current version.
CREATE TABLE DatabaseVersion (
    DatabaseVersion_Id INT AUTO_INCREMENT PRIMARY KEY,
    Major INT NOT NULL,
    Minor INT NOT NULL,
    Build INT NOT NULL,
    Revision INT NOT NULL,
    Installed DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

INSERT INTO DatabaseVersion (Major, Minor, Build, Revision) VALUES (3, 2, 0, 1);

DELIMITER //

CREATE PROCEDURE spAx_Std_GetDBVersion()
BEGIN
    SELECT Major, Minor, Build, Revision FROM DatabaseVersion ORDER BY DatabaseVersion_Id DESC LIMIT 1;
END //

DELIMITER ;

-- Patches installed over the schema version; the newest row is the current patch level.
CREATE TABLE PatchVersion (
    PatchVersion_Id INT AUTO_INCREMENT PRIMARY KEY,
    Major INT NOT NULL,
    Minor INT NOT NULL,
    Build INT NOT NULL,
    Revision INT NOT NULL,
    Installed DATETIME(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3)
);

INSERT INTO PatchVersion (Major, Minor, Build, Revision) VALUES (3, 2, 0, 4);

DELIMITER //

CREATE PROCEDURE spAx_Std_GetPatchVersion()
BEGIN
    SELECT Major, Minor, Build, Revision FROM PatchVersion ORDER BY PatchVersion_Id DESC LIMIT 1;
END //

DELIMITER ;
