-- Tables of the Dorvotro library; TCPPrintObjectRealm has one column per NDLG_CPPrintObjectRealm property.
CREATE TABLE TDealer (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY
) ENGINE=InnoDB;

CREATE TABLE TUser (
  ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY
) ENGINE=InnoDB;

CREATE TABLE TCPPrintObjectRealm (
  ID                INT NOT NULL AUTO_INCREMENT,
  Kind              ENUM('printer','paper','ink') NOT NULL,
  Name              VARCHAR(120) NOT NULL,
  ProofSupplierName VARCHAR(80) NOT NULL,
  RuleParameter     VARCHAR(255) NULL,
  ModifyTime        DATETIME DEFAULT CURRENT_TIMESTAMP,
  ModifyUserID      INT NULL,
  CreateTime        TIMESTAMP DEFAULT CURRENT_TIMESTAMP,
  CreateUserID      INT NULL,
  IsGlobal          ENUM('1') NULL,
  DealerID          INT NULL,
  UserGroupID       INT NULL,
  UserID            INT NULL,
  PRIMARY KEY (ID),
  UNIQUE KEY PONameGbl (IsGlobal, Kind, Name, ProofSupplierName),
  UNIQUE KEY PONameDlr (DealerID, Kind, Name, ProofSupplierName),
  UNIQUE KEY PONameGrp (UserGroupID, Kind, Name, ProofSupplierName),
  UNIQUE KEY PONameUsr (UserID, Kind, Name, ProofSupplierName),
  KEY Name (Name, ProofSupplierName, Kind),
  CONSTRAINT TCPPrintObjectRealmDealer1 FOREIGN KEY (DealerID) REFERENCES TDealer (ID)
    ON DELETE CASCADE ON UPDATE CASCADE,
  CONSTRAINT TCPPrintObjectRealmUser1 FOREIGN KEY (UserID) REFERENCES TUser (ID)
    ON DELETE CASCADE ON UPDATE CASCADE
) ENGINE=InnoDB;
