-- Selvitor TWO test database: fund invoices around May 2026. The stored invoices
-- (dbo.InvoiceImagesCompressed) are added by the test, which serializes them.
CREATE TABLE dbo.Invoices (InvId int NOT NULL, InvDesc nvarchar(60) NULL);
INSERT INTO dbo.Invoices (InvId, InvDesc) VALUES (1, N'ΑΠΟΔΕΙΞΗ ΛΙΑΝΙΚΗΣ'), (5, N'ΤΙΜΟΛΟΓΙΟ ΠΩΛΗΣΗΣ'),
 (7, N'ΠΙΣΤΩΤΙΚΟ ΤΙΜΟΛΟΓΙΟ'), (8, N'ΑΝΑΙΡΕΤΙΚΟ ΠΑΡΑΣΤΑΤΙΚΟ'), (9, N'ΤΙΜΟΛΟΓΙΟ ΠΑΡΟΧΗΣ ΥΠΗΡΕΣΙΩΝ');
CREATE TABLE dbo.SocialInsurances (ID int NOT NULL, AFM nvarchar(12) NULL, Description nvarchar(60) NULL);
INSERT INTO dbo.SocialInsurances (ID, AFM, Description) VALUES (1, N'997478553', N'ΕΟΠΥΥ'), (2, N' 090020695', N'ΕΦΚΑ'), (3, N'', N'ΙΔΙΩΤΕΣ');
CREATE TABLE dbo.Customer (ID_ΠΕΛΑΤΗ int NOT NULL, ΑΦΜ nvarchar(12) NULL, ΟΝΟΜΑ nvarchar(60) NULL, ΕΠΙΘΕΤΟ nvarchar(60) NULL);
INSERT INTO dbo.Customer (ID_ΠΕΛΑΤΗ, ΑΦΜ, ΟΝΟΜΑ, ΕΠΙΘΕΤΟ) VALUES (1, N'997478553', N'Ε.Ο.Π.Υ.Υ.', NULL),
 (2, N'090020695 ', N'Ε.Φ.Κ.Α.', N'ΙΚΑ'), (3, N'123456789', N'ΓΕΩΡΓΙΟΣ', N'ΠΑΠΑΔΟΠΟΥΛΟΣ');
CREATE TABLE dbo.Transactions (ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ int NOT NULL, DateTime datetime NULL, False_Tran bit NULL);
INSERT INTO dbo.Transactions (ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ, DateTime, False_Tran) VALUES (1001, '2026-04-03T10:00:00', 0),
 (1002, '2026-06-04T10:00:00', 0), (1003, '2026-06-05T10:00:00', 0), (1004, '2026-06-06T10:00:00', 0), (1005, '2026-06-07T10:00:00', 0),
 (1006, '2026-06-07T12:00:00', 0), (1007, '2026-06-08T10:00:00', 1), (1008, '2026-06-09T10:00:00', 0), (1009, '2026-06-09T11:00:00', 0);
CREATE TABLE dbo.CashExtras (PrKey int NOT NULL, ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ int NULL, DATE datetime NULL, ΕΙΔΟΣ_ΠΑΡΑΣΤΑΤΙΚΟΥ int NULL,
 ΣΕΙΡΑ nvarchar(10) NULL, ΑΡ_ΠΑΡΑΣΤΑΤΙΚΟΥ int NULL, ΠΛΗΡΩΤΕΟ money NULL, ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_1 money NULL, ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_2 money NULL,
 ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_3 money NULL, ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_4 money NULL, ΦΠΑ_1 money NULL, ΦΠΑ_2 money NULL, ΦΠΑ_3 money NULL,
 ΟΝΟΜΑ_ΠΕΛΑΤΗ nvarchar(100) NULL, ΚΩΔ_ΠΕΛΑΤΗ int NULL, ΕΙΔΟΣ_ΣΧΕΤ_ΠΑΡΑΣΤ int NULL, ΑΡΙΘΜΟΣ_ΣΧΕΤ_ΠΑΡΑΣΤ int NULL, Hidden bit NULL);
INSERT INTO dbo.CashExtras (PrKey, ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ, DATE, ΕΙΔΟΣ_ΠΑΡΑΣΤΑΤΙΚΟΥ, ΣΕΙΡΑ, ΑΡ_ΠΑΡΑΣΤΑΤΙΚΟΥ, ΠΛΗΡΩΤΕΟ,
 ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_1, ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_2, ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_3, ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_4, ΦΠΑ_1, ΦΠΑ_2, ΦΠΑ_3,
 ΟΝΟΜΑ_ΠΕΛΑΤΗ, ΚΩΔ_ΠΕΛΑΤΗ, ΕΙΔΟΣ_ΣΧΕΤ_ΠΑΡΑΣΤ, ΑΡΙΘΜΟΣ_ΣΧΕΤ_ΠΑΡΑΣΤ, Hidden) VALUES
 (1, 1001, '2026-04-03T10:00:00', 5, N'Α', 20, 800.00, 754.72, NULL, NULL, NULL, 45.28, NULL, NULL, N'Ε.Ο.Π.Υ.Υ.', 1, NULL, NULL, 0),
 (3, 1002, '2026-06-04T10:00:00', 5, N'Α', 21, 1500.00, 1415.09, NULL, NULL, NULL, 84.91, NULL, NULL, N'Ε.Ο.Π.Υ.Υ.', 1, NULL, NULL, 0),
 (4, 1003, '2026-06-05T10:00:00', 5, N'Α', 22, 420.00, 396.23, NULL, NULL, NULL, 23.77, NULL, NULL, N'Ε.Φ.Κ.Α. ΙΚΑ', 2, NULL, NULL, 0),
 (6, 1004, '2026-06-06T10:00:00', 7, N'Π', 3, 20.00, 18.87, NULL, NULL, NULL, 1.13, NULL, NULL, N'Ε.Ο.Π.Υ.Υ.', 1, NULL, NULL, 0),
 (7, 1005, '2026-06-07T10:00:00', 5, N'Α', 23, 99.00, 93.40, NULL, NULL, NULL, 5.60, NULL, NULL, N'Ε.Ο.Π.Υ.Υ.', 1, NULL, NULL, 0),
 (8, 1006, '2026-06-07T12:00:00', 8, N'0', 1, 99.00, 93.40, NULL, NULL, NULL, 5.60, NULL, NULL, N'Ε.Ο.Π.Υ.Υ.', 1, 5, 23, 0),
 (9, 1007, '2026-06-08T10:00:00', 5, N'Α', 24, 60.00, 56.60, NULL, NULL, NULL, 3.40, NULL, NULL, N'Ε.Ο.Π.Υ.Υ.', 1, NULL, NULL, 0),
 (12, 1008, '2026-06-09T10:00:00', 9, N'0', 25, 30.00, 24.19, NULL, NULL, NULL, 5.81, NULL, NULL, N'ΕΟΠΥΥ ΡΑΝΤΕΒΟΥ ΕΜΒΟΛΙΑΣΜΟΥ COVID', 1, NULL, NULL, 0),
 (13, 1009, '2026-06-09T11:00:00', 5, N'Α', 26, 12.00, 11.32, NULL, NULL, NULL, 0.68, NULL, NULL, N'ΓΕΩΡΓΙΟΣ ΠΑΠΑΔΟΠΟΥΛΟΣ', 3, NULL, NULL, 0);
CREATE TABLE dbo.InvoiceImagesCompressed (prkey int NOT NULL, ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ int NULL, IMAGE varbinary(max) NULL);
