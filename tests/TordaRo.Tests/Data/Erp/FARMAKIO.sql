-- ΔΙΟΣΚΟΥΡΙΔΗΣ (ILYDA) test database: fund documents around May 2026, without the optional eΔΑΠΥ and IDIKA tables.
CREATE TABLE dbo.PP_TYP_PAR (KPP_TYP_PAR varchar(10) NOT NULL, PER_TYP_PAR nvarchar(60) NULL, FL_CANCEL char(1) NULL);
INSERT INTO dbo.PP_TYP_PAR (KPP_TYP_PAR, PER_TYP_PAR, FL_CANCEL) VALUES ('TPY', N'ΤΙΜΟΛΟΓΙΟ ΠΑΡΟΧΗΣ ΥΠΗΡΕΣΙΩΝ', '0'),
 ('TAN', N'ΤΙΜΟΛΟΓΙΟ ΑΝΑΛΩΣΙΜΩΝ', '0'), ('PIS', N'ΠΙΣΤΩΤΙΚΟ ΤΙΜΟΛΟΓΙΟ', '0'), ('AKY', N'ΑΚΥΡΩΤΙΚΟ ΠΑΡΑΣΤΑΤΙΚΟ', '1'),
 ('APL', N'ΑΠΟΔΕΙΞΗ ΛΙΑΝΙΚΗΣ', '0');
CREATE TABLE dbo.PE_PEL_PRO_HEAD (FL_PEL_PRO char(1) NOT NULL, KPP_KOD_ETA varchar(5) NOT NULL, PEL_PRO_CODE varchar(20) NOT NULL,
 EPONYM nvarchar(100) NULL, AFM varchar(12) NULL, DIA_TIT nvarchar(100) NULL);
INSERT INTO dbo.PE_PEL_PRO_HEAD (FL_PEL_PRO, KPP_KOD_ETA, PEL_PRO_CODE, EPONYM, AFM, DIA_TIT) VALUES
 ('1', '001', 'EOP', N'Ε.Ο.Π.Υ.Υ.', '997478553', NULL), ('1', '001', 'dap2', N'ΕΟΠΥΥ ΔΑΠΥ', '997478553', N''),
 ('1', '001', 'ETAA', N'Ε.Τ.Α.Α.', '094079101', NULL), ('2', '001', 'SUP', N'ΠΡΟΜΗΘΕΥΤΗΣ Α.Ε.', '997478553', NULL);
CREATE TABLE dbo.DI_ESYNTAGH_HEAD (RN_DI_ESYNTAGH_HEAD numeric(18, 0) NOT NULL, BARCODE varchar(20) NULL);
CREATE TABLE dbo.DI_PP_EOP_TYP_TIMOL (KOD_ANTIST varchar(10) NOT NULL, PER_EOP_TYP_TIMOL nvarchar(60) NULL);
INSERT INTO dbo.DI_PP_EOP_TYP_TIMOL (KOD_ANTIST, PER_EOP_TYP_TIMOL) VALUES ('FAR', N'Φάρμακα ΕΟΠΥΥ'), ('VAC', N'Εμβόλια');
CREATE TABLE dbo.DP_PAR_HEAD (RN_DP_PAR_HEAD numeric(18, 0) NOT NULL, HME_PAR datetime NULL, KPP_TYP_PAR varchar(10) NULL,
 PAR_NBR nvarchar(20) NULL, FL_PEL_PRO char(1) NULL, KPP_KOD_ETA varchar(5) NULL, PEL_PRO_CODE varchar(20) NULL,
 SYN_AXIA numeric(14, 2) NULL, FL_STATUS char(1) NULL, REFFER_HEAD varchar(10) NULL, PARAT_1 nvarchar(100) NULL,
 PARAT_2 nvarchar(100) NULL, PARAT_3 nvarchar(100) NULL, SXE_DEL_APO nvarchar(20) NULL);
INSERT INTO dbo.DP_PAR_HEAD (RN_DP_PAR_HEAD, HME_PAR, KPP_TYP_PAR, PAR_NBR, FL_PEL_PRO, KPP_KOD_ETA, PEL_PRO_CODE, SYN_AXIA,
 FL_STATUS, REFFER_HEAD, PARAT_1, PARAT_2, PARAT_3, SXE_DEL_APO) VALUES
 (1, '2026-05-10', 'TPY', 'Α  90', '1', '001', 'EOP', 700.00, '1', 'FAR', NULL, NULL, NULL, NULL),
 (2, '2026-06-03', 'TPY', 'Α 101', '1', '001', 'EOP', 1500.00, '1', 'FAR', NULL, NULL, NULL, NULL),
 (3, '2026-06-04', 'TPY', 'Α 102', '1', '001', 'ETAA', 300.00, '1', '', NULL, NULL, NULL, NULL),
 (4, '2026-06-05', 'TAN', 'Α 103', '1', '001', 'DAP2', 80.00, '1', '', NULL, NULL, NULL, NULL),
 (5, '2026-06-06', 'TPY', 'Α 104', '1', '001', 'ETAA', 120.00, '1', '', NULL, NULL, NULL, NULL),
 (6, '2026-06-07', 'PIS', 'Π 5', '1', '001', 'ETAA', 120.00, '1', '', NULL, NULL, NULL, 'Α 104'),
 (7, '2026-06-08', 'TPY', 'Α 106', '1', '001', 'EOP', 200.00, '9', 'FAR', NULL, NULL, NULL, NULL),
 (8, '2026-06-09', 'TPY', 'Α 107', '1', '001', 'EOP', 90.00, '1', 'FAR', NULL, NULL, NULL, NULL),
 (9, '2026-06-10', 'AKY', 'ΑΚ 1', '1', '001', 'EOP', 90.00, '1', 'FAR', NULL, NULL, NULL, 'Α 107'),
 (10, '2026-06-02', 'TPY', 'Α 110', '1', '001', 'ETAA', 45.00, '1', '', NULL, NULL, NULL, NULL),
 (11, '2026-06-11', 'TPY', 'Σ 1', '2', '001', 'SUP', 500.00, '1', '', NULL, NULL, NULL, NULL);
CREATE TABLE dbo.DP_PAR_LINES (RN_DP_PAR_HEAD numeric(18, 0) NOT NULL, RN_DP_PAR_LINES numeric(18, 0) NOT NULL,
 EID_PERIGR nvarchar(200) NULL, AXIA numeric(14, 2) NULL, AXI_FPA numeric(14, 2) NULL);
INSERT INTO dbo.DP_PAR_LINES (RN_DP_PAR_HEAD, RN_DP_PAR_LINES, EID_PERIGR, AXIA, AXI_FPA) VALUES
 (1, 1, N'ΣΥΝΤΑΓΕΣ ΑΠΡΙΛΙΟΣ 2026', 660.38, 39.62),
 (2, 2, N'ΣΥΝΤΑΓΕΣ ΜΑΙΟΣ 2026', 1415.09, 84.91),
 (3, 1, N'ΣΥΝΤΑΓΕΣ ΦΥΚ ΜΑΪΟΥ 2026', 283.02, 16.98),
 (4, 1, N'ΕΙΔΗ ΔΑΠΥ ΜΗΝΑ: 202605', 75.47, 4.53),
 (5, 1, N'ΣΥΝΤΑΓΕΣ ΜΑΙΟΥ 2026', 113.21, 6.79),
 (6, 1, N'ΣΥΝΤΑΓΕΣ ΜΑΙΟΥ 2026', 113.21, 6.79),
 (7, 1, N'ΣΥΝΤΑΓΕΣ ΜΑΙΟΥ 2026', 188.68, 11.32),
 (8, 1, N'ΣΥΝΤΑΓΕΣ ΜΑΙΟΥ 2026', 84.91, 5.09),
 (10, 1, N'ΣΥΝΤΑΓΕΣ ΙΟΥΛΙΟΣ 2026', 42.45, 2.55),
 (2, 1, N'--- ΕΚΚΑΘΑΡΙΣΗ ΕΟΠΥΥ ---', 0, 0);
