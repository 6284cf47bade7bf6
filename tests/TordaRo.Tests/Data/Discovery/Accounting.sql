-- Another program's database on the same server: not FARMAKON's.
CREATE TABLE MASTER_TM (TM_ID int NOT NULL, TM_DATE datetime NULL);
INSERT INTO MASTER_TM (TM_ID, TM_DATE) VALUES (1, '2025-06-30');
