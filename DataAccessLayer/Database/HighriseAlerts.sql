-- The HighriseAlerts database: the tables and the four procedures that EventTransactionDL calls.
-- Mode: 1 = email, 2 = SMS. Status: 0 = pending.
CREATE TABLE EventTransaction (Transaction_Id INT PRIMARY KEY, Mode INT NOT NULL, Recipient NVARCHAR(200), Subject NVARCHAR(200), Message NVARCHAR(2000), Status INT NOT NULL DEFAULT 0, Remark NVARCHAR(500))
GO
CREATE TABLE AlertTray (TrayId INT PRIMARY KEY, TrayStatus INT, Mode INT, Remark NVARCHAR(500))
GO
CREATE PROCEDURE sp_web_GetPendingEmails AS
SELECT Transaction_Id, Recipient, Subject, Message FROM EventTransaction WHERE Mode = 1 AND Status = 0 ORDER BY Transaction_Id
GO
CREATE PROCEDURE sp_web_GetPendingSMS AS
SELECT Transaction_Id, Recipient, Message FROM EventTransaction WHERE Mode = 2 AND Status = 0 ORDER BY Transaction_Id
GO
CREATE PROCEDURE SP_Web_ProcessTransaction @Transaction_Id INT, @Status INT, @Remark NVARCHAR(500) AS
UPDATE EventTransaction SET Status = @Status, Remark = @Remark WHERE Transaction_Id = @Transaction_Id
GO
CREATE PROCEDURE SP_web_UpdateAlertTray @TrayId INT, @TrayStatus INT, @Mode INT, @remark NVARCHAR(500) AS
UPDATE AlertTray SET TrayStatus = @TrayStatus, Mode = @Mode, Remark = @remark WHERE TrayId = @TrayId
GO
