-- The stand-in's sample company database: a few tables that U8Tables.xml and U8ERPConfig.xml name,
-- with rows, indexes and a date column.
CREATE TABLE so_somain (id int PRIMARY KEY, csocode varchar(30) NOT NULL, ddate timestamp NOT NULL, ccuscode varchar(20));
CREATE INDEX ix_so_somain_ddate ON so_somain (ddate);
CREATE TABLE so_sodetails (autoid int PRIMARY KEY, id int NOT NULL REFERENCES so_somain, cinvcode varchar(20), iquantity numeric(18, 2));
CREATE INDEX ix_so_sodetails_id ON so_sodetails (id);
CREATE TABLE inventory (cinvcode varchar(20) PRIMARY KEY, cinvname varchar(60));

INSERT INTO so_somain VALUES
  (1, '0000000001', '2024-01-05 09:30:00', 'C001'),
  (2, '0000000002', '2024-02-17 14:00:00', 'C002'),
  (3, '0000000003', '2024-03-28 11:15:00', 'C001');
INSERT INTO so_sodetails VALUES
  (1, 1, 'I001', 10), (2, 1, 'I002', 5), (3, 2, 'I001', 8), (4, 3, 'I003', 2), (5, 3, 'I002', 1);
INSERT INTO inventory VALUES ('I001', '螺栓'), ('I002', '螺母'), ('I003', '垫圈'), ('I004', '弹簧');
