-- WebAdmin database of the eDIS response page, for MariaDB: the tables and stored procedures that the site calls.
-- Safe to load again: it keeps the rows it finds.
CREATE DATABASE IF NOT EXISTS WebAdmin;
CREATE USER IF NOT EXISTS 'webadmin'@'127.0.0.1' IDENTIFIED BY 'webadmin';
GRANT ALL ON WebAdmin.* TO 'webadmin'@'127.0.0.1';
USE WebAdmin;

-- eDIS requests, written by the request side: sEDISRefNo is the CDSL ReqId / RevocReqId or the whole NSDL requestReference.
CREATE TABLE IF NOT EXISTS tbl_EDISRequest (
    nReqId INT AUTO_INCREMENT PRIMARY KEY,
    sEDISRefNo VARCHAR(50) NOT NULL UNIQUE,
    sUserId VARCHAR(50) NOT NULL,
    sGroupId VARCHAR(50),
    sProductCode VARCHAR(50),
    sStatus VARCHAR(20),
    sTransRefNum VARCHAR(50)
);

-- The ISINs of a CDSL request, with the status that the depository's answer gives each.
CREATE TABLE IF NOT EXISTS tbl_EDISRequestDetails (
    sEDISRefNo VARCHAR(50) NOT NULL,
    sISIN VARCHAR(20) NOT NULL,
    sISINName VARCHAR(100),
    nQty INT NOT NULL,
    sStatus VARCHAR(20),
    sStatusCode VARCHAR(20),
    PRIMARY KEY (sEDISRefNo, sISIN)
);

-- Every answer as the page stores it.
CREATE TABLE IF NOT EXISTS tbl_EDISResponse (
    nId INT AUTO_INCREMENT PRIMARY KEY,
    sAction VARCHAR(10),
    sRefNum VARCHAR(50),
    sDPId VARCHAR(20),
    sClientId VARCHAR(20),
    sISIN VARCHAR(20),
    sBrokerOrdrNo VARCHAR(50),
    nBlkQty INT,
    sTransRefNum VARCHAR(50),
    sResponse TEXT,
    sStatus VARCHAR(20),
    sReason VARCHAR(100),
    sStatusCode VARCHAR(20),
    sRemark VARCHAR(500),
    sEDISRefNo VARCHAR(50),
    sRecordsXML TEXT,
    sDepository VARCHAR(10),
    dtCreated DATETIME DEFAULT CURRENT_TIMESTAMP
);

-- EDIS details per DP; sEncryptionKey is the DP's CDSL key, stored encrypted with AESEncodeDecode(key, 'E').
CREATE TABLE IF NOT EXISTS tbl_EDISDetails (
    sDPId VARCHAR(20) NOT NULL,
    sDepository VARCHAR(10) NOT NULL,
    sEncryptionKey VARCHAR(200),
    PRIMARY KEY (sDPId, sDepository)
);

-- CDSL error codes and their descriptions, read once at the application's start.
CREATE TABLE IF NOT EXISTS tbl_EDISErrorCodes (
    sErrorCode VARCHAR(20) PRIMARY KEY,
    sErrorDesc VARCHAR(200) NOT NULL
);
INSERT IGNORE INTO tbl_EDISErrorCodes (sErrorCode, sErrorDesc) VALUES
    ('EDIS001', 'Insufficient free balance in the demat account'),
    ('EDIS002', 'Invalid TPIN or OTP'),
    ('EDIS003', 'Request expired or cancelled by the client');

-- Quantity approved for sale per user and ISIN.
CREATE TABLE IF NOT EXISTS tbl_EDISApprovedQty (
    sUserId VARCHAR(50) NOT NULL,
    sISIN VARCHAR(20) NOT NULL,
    nApprovedQty INT NOT NULL,
    PRIMARY KEY (sUserId, sISIN)
);

DELIMITER //

-- Stores an answer and updates the request it answers. CDSL: the request's ISINs, then the request; NSDL: the request.
CREATE OR REPLACE PROCEDURE stp_WAInsertAndUpdateEDISResp(pAction VARCHAR(10), pRefNum VARCHAR(50), pDPId VARCHAR(20),
    pClientId VARCHAR(20), pISIN VARCHAR(20), pBrokerOrdrNo VARCHAR(50), pBlkQty INT, pTransRefNum VARCHAR(50),
    pResponse TEXT, pStatus VARCHAR(20), pReason VARCHAR(100), pStatusCode VARCHAR(20), pRemark VARCHAR(500),
    pEDISRefNo VARCHAR(50), pRecordsXML TEXT, pDepository VARCHAR(10))
BEGIN
    DECLARE vRefNo VARCHAR(50) DEFAULT IF(pDepository = 'NSDL', pEDISRefNo, pBrokerOrdrNo);
    DECLARE vRecord INT DEFAULT 1;
    DECLARE vRecords INT DEFAULT IFNULL(ExtractValue(pRecordsXML, 'count(/Records/Record)'), 0);

    INSERT INTO tbl_EDISResponse (sAction, sRefNum, sDPId, sClientId, sISIN, sBrokerOrdrNo, nBlkQty, sTransRefNum, sResponse,
        sStatus, sReason, sStatusCode, sRemark, sEDISRefNo, sRecordsXML, sDepository)
    VALUES (pAction, pRefNum, pDPId, pClientId, pISIN, pBrokerOrdrNo, pBlkQty, pTransRefNum, pResponse,
        pStatus, pReason, pStatusCode, pRemark, pEDISRefNo, pRecordsXML, pDepository);

    UPDATE tbl_EDISRequest SET sStatus = pStatus, sTransRefNum = pTransRefNum WHERE sEDISRefNo = vRefNo;

    WHILE vRecord <= vRecords DO
        UPDATE tbl_EDISRequestDetails
        SET sStatus = ExtractValue(pRecordsXML, CONCAT('/Records/Record[', vRecord, ']/Status')),
            sStatusCode = ExtractValue(pRecordsXML, CONCAT('/Records/Record[', vRecord, ']/StatusCode'))
        WHERE sEDISRefNo = vRefNo AND sISIN = ExtractValue(pRecordsXML, CONCAT('/Records/Record[', vRecord, ']/ISIN'));
        SET vRecord = vRecord + 1;
    END WHILE;

    IF pDepository <> 'NSDL' THEN
        SELECT sISIN AS ISIN, sISINName AS ISINName, nQty AS Qty, sStatus AS Status, sStatusCode AS StatusCode
        FROM tbl_EDISRequestDetails WHERE sEDISRefNo = vRefNo;
    END IF;
    SELECT sUserId AS UserId, sGroupId AS GroupId, nReqId AS ReqId, sProductCode AS ProductCode
    FROM tbl_EDISRequest WHERE sEDISRefNo = vRefNo;
END //

CREATE OR REPLACE PROCEDURE stp_WAGetEDISDetails(pDPId VARCHAR(20))
BEGIN
    SELECT sDPId, sDepository, sEncryptionKey FROM tbl_EDISDetails WHERE pDPId = '' OR sDPId = pDPId;
END //

CREATE OR REPLACE PROCEDURE stp_WAGetEDISErrorCodes()
BEGIN
    SELECT sErrorCode, sErrorDesc FROM tbl_EDISErrorCodes;
END //

CREATE OR REPLACE PROCEDURE stp_WAUpdateEDISApprovedQty(pUserId VARCHAR(50), pISIN VARCHAR(20), pQty INT)
BEGIN
    INSERT INTO tbl_EDISApprovedQty (sUserId, sISIN, nApprovedQty) VALUES (pUserId, pISIN, pQty)
    ON DUPLICATE KEY UPDATE nApprovedQty = nApprovedQty + pQty;
END //

DELIMITER ;
