INSERT INTO EventTransaction (Transaction_Id, Mode, Recipient, Subject, Message, Status, Remark) VALUES
(1, 1, 'guard@example.com', 'Fire alarm', 'Fire alarm on floor 3', 0, NULL),
(2, 1, 'manager@example.com', 'Lift fault', 'Lift B stopped between floors', 0, NULL),
(3, 2, '+15550100', NULL, 'Water leak in basement', 0, NULL),
(4, 1, 'guard@example.com', 'Door open', 'Back door left open', 1, 'Sent')
GO
INSERT INTO AlertTray (TrayId, TrayStatus, Mode, Remark) VALUES (1, 0, 1, 'New')
GO
