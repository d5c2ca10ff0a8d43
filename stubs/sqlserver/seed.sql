-- Stand-in for SQL Server (a host this machine lacks): the sample databases, in SQLite, made when a file is missing.
-- A table's SQL Server schema is the comment after its name (none: dbo); datetimes are text 'yyyy-MM-dd HH:mm:ss'.
-- database: master
-- database: SepidarDemo
CREATE TABLE FiscalYear/*FMK*/(FiscalYearId int PRIMARY KEY,Title nvarchar(100) NOT NULL,StartDate datetime NOT NULL,EndDate datetime NOT NULL,Status int NOT NULL);
CREATE TABLE IDGeneration/*FMK*/(TableName nvarchar(100) PRIMARY KEY,LastId int NOT NULL);
CREATE TABLE Configuration/*FMK*/(Name nvarchar(100) PRIMARY KEY,Value nvarchar(400));
CREATE TABLE Account/*ACC*/(AccountId int PRIMARY KEY,ParentAccountRef int NULL,Code nvarchar(50) NOT NULL,Title nvarchar(250) NOT NULL,Type int NOT NULL);
CREATE TABLE DL/*ACC*/(DLId int PRIMARY KEY,Code nvarchar(50) NOT NULL,Title nvarchar(250) NOT NULL,Type int NOT NULL,IsActive bit NOT NULL);
CREATE TABLE Voucher/*ACC*/(VoucherId int PRIMARY KEY,FiscalYearRef int NOT NULL,Number int NOT NULL,Date datetime NOT NULL,Description nvarchar(500),Type int NOT NULL,State int NOT NULL,CreationDate datetime NOT NULL);
CREATE TABLE VoucherItem/*ACC*/(VoucherItemId int PRIMARY KEY,VoucherRef int NOT NULL,RowNumber int NOT NULL,AccountSLRef int NOT NULL,DLRef int NULL,Debit decimal(19,4) NOT NULL,Credit decimal(19,4) NOT NULL,Description nvarchar(500));
CREATE TABLE Party/*GNR*/(PartyId int PRIMARY KEY,DLRef int NULL,Name nvarchar(250),LastName nvarchar(250));
CREATE TABLE Item/*INV*/(ItemId int PRIMARY KEY,Code nvarchar(50) NOT NULL,Title nvarchar(250) NOT NULL);
CREATE TABLE Stock/*INV*/(StockId int PRIMARY KEY,Code nvarchar(50) NOT NULL,Title nvarchar(250) NOT NULL);
CREATE TABLE SaleType/*SLS*/(SaleTypeId int PRIMARY KEY,Title nvarchar(250) NOT NULL);
CREATE TABLE Invoice/*SLS*/(InvoiceId int PRIMARY KEY,Number int NOT NULL,Date datetime NOT NULL,CustomerPartyRef int NOT NULL,FiscalYearRef int NOT NULL,SaleTypeRef int NOT NULL,Price decimal(19,4) NOT NULL);
INSERT INTO Configuration VALUES('CompanyName','شرکت نمونه سپیدار'),('Version','3.0.5');
INSERT INTO FiscalYear VALUES(1,'سال مالی ۱۴۰۲','2023-03-21 00:00:00','2024-03-19 00:00:00',2),(2,'سال مالی ۱۴۰۳','2024-03-20 00:00:00','2025-03-20 00:00:00',1);
INSERT INTO Account VALUES(1,NULL,'1','دارایی‌ها',1),(2,NULL,'2','بدهی‌ها',1),(3,NULL,'3','حقوق صاحبان سهام',1),(4,NULL,'4','درآمدها',1),(5,NULL,'5','هزینه‌ها',1),
(6,1,'11','موجودی نقد و بانک',2),(7,1,'12','حساب‌ها و اسناد دریافتنی',2),(8,1,'13','موجودی کالا',2),(9,2,'21','حساب‌ها و اسناد پرداختنی',2),
(10,3,'31','سرمایه',2),(11,4,'41','فروش',2),(12,5,'51','بهای تمام‌شده',2),(13,5,'52','هزینه‌های عملیاتی',2),
(14,6,'1101','صندوق',3),(15,6,'1102','بانک ملت',3),(16,6,'1103','بانک صادرات',3),(17,7,'1201','حساب‌های دریافتنی تجاری',3),(18,7,'1202','اسناد دریافتنی',3),
(19,8,'1301','موجودی کالای تجاری',3),(20,9,'2101','حساب‌های پرداختنی تجاری',3),(21,9,'2102','مالیات بر ارزش افزوده',3),(22,10,'3101','سرمایه ثبت‌شده',3),
(23,11,'4101','فروش کالا',3),(24,11,'4102','برگشت از فروش',3),(25,12,'5101','بهای تمام‌شده کالای فروش‌رفته',3),(26,13,'5201','هزینه حقوق و دستمزد',3),
(27,13,'5202','هزینه اجاره',3),(28,13,'5203','هزینه آب و برق',3);
INSERT INTO DL VALUES(1,'10001','فروشگاه آفتاب',1,1),(2,'10002','شرکت پارس تجارت',1,1),(3,'10003','بازرگانی البرز',1,1),(4,'10004','صنایع نوین',1,0),
(5,'10005','علی رضایی',2,1),(6,'10006','مریم احمدی',2,1),(7,'10007','حسین کریمی',2,1),(8,'10008','پروژه شعبه شیراز',3,1);
INSERT INTO Party VALUES(1,1,'فروشگاه آفتاب',NULL),(2,2,'شرکت پارس تجارت',NULL),(3,3,'بازرگانی البرز',NULL),(4,4,'صنایع نوین',NULL),(5,5,'علی','رضایی'),(6,NULL,'زهرا','محمدی');
INSERT INTO Item VALUES(1,'I001','لپ‌تاپ'),(2,'I002','چاپگر لیزری'),(3,'I003','کاغذ A4'),(4,'I004','کارتریج'),(5,'I005','ماوس');
INSERT INTO Stock VALUES(1,'S01','انبار مرکزی'),(2,'S02','انبار شعبه');
INSERT INTO SaleType VALUES(1,'فروش نقدی'),(2,'فروش اعتباری');
INSERT INTO Voucher VALUES(1,1,1,'2023-03-21 00:00:00','سند افتتاحیه',1,2,'2023-03-21 09:00:00'),(2,1,2,'2023-04-15 00:00:00','خرید کالا از بازرگانی البرز',1,2,'2023-04-15 10:12:00'),
(3,1,3,'2023-05-10 00:00:00','فروش کالا به فروشگاه آفتاب',1,2,'2023-05-10 11:40:00'),(4,1,4,'2023-07-01 00:00:00','پرداخت اجاره',1,2,'2023-07-01 09:05:00'),
(5,1,5,'2023-09-30 00:00:00','دریافت از فروشگاه آفتاب',1,2,'2023-09-30 13:20:00'),(6,1,6,'2024-02-28 00:00:00','پرداخت حقوق بهمن',1,2,'2024-02-28 15:00:00'),
(7,2,1,'2024-03-20 00:00:00','سند افتتاحیه',1,2,'2024-03-20 09:00:00'),(8,2,2,'2024-04-10 00:00:00','فروش کالا به شرکت پارس تجارت',1,2,'2024-04-10 10:30:00'),
(9,2,3,'2024-05-05 00:00:00','پرداخت به بازرگانی البرز',1,2,'2024-05-05 12:00:00'),(10,2,4,'2024-06-20 00:00:00','هزینه آب و برق',1,1,'2024-06-20 08:45:00'),
(11,2,5,'2024-08-15 00:00:00','تنخواه صندوق',1,1,'2024-08-15 14:10:00'),(12,2,6,'2024-10-01 00:00:00','فروش نقدی',1,1,'2024-10-01 16:25:00');
INSERT INTO VoucherItem VALUES(1,1,1,15,NULL,500000000,0,NULL),(2,1,2,22,NULL,0,500000000,NULL),
(3,2,1,19,NULL,120000000,0,NULL),(4,2,2,20,3,0,120000000,NULL),
(5,3,1,17,1,85000000,0,NULL),(6,3,2,23,NULL,0,85000000,NULL),(7,3,3,25,NULL,60000000,0,NULL),(8,3,4,19,NULL,0,60000000,NULL),
(9,4,1,27,NULL,15000000,0,'اجاره تیر'),(10,4,2,15,NULL,0,15000000,NULL),
(11,5,1,15,NULL,85000000,0,NULL),(12,5,2,17,1,0,85000000,NULL),
(13,6,1,26,5,40000000,0,NULL),(14,6,2,26,6,35000000,0,NULL),(15,6,3,15,NULL,0,75000000,NULL),
(16,7,1,15,NULL,410000000,0,NULL),(17,7,2,19,NULL,60000000,0,NULL),(18,7,3,20,3,0,120000000,NULL),(19,7,4,22,NULL,0,350000000,NULL),
(20,8,1,17,2,49050000,0,NULL),(21,8,2,23,NULL,0,45000000,NULL),(22,8,3,21,NULL,0,4050000,'ارزش افزوده ۹٪'),
(23,9,1,20,3,70000000,0,NULL),(24,9,2,15,NULL,0,70000000,NULL),
(25,10,1,28,NULL,2750000,0,NULL),(26,10,2,14,NULL,0,2750000,NULL),
(27,11,1,14,7,10000000,0,NULL),(28,11,2,15,NULL,0,10000000,NULL),
(29,12,1,14,NULL,12000000,0,NULL),(30,12,2,23,NULL,0,12000000,NULL),(31,12,3,25,NULL,8000000,0,NULL),(32,12,4,19,NULL,0,8000000,NULL);
INSERT INTO Invoice VALUES(1,1,'2023-05-10 00:00:00',1,1,2,85000000),(2,1,'2024-04-10 00:00:00',2,2,2,45000000),(3,2,'2024-10-01 00:00:00',1,2,1,12000000);
INSERT INTO IDGeneration VALUES('FMK.FiscalYear',2),('ACC.Account',28),('ACC.DL',8),('ACC.Voucher',12),('ACC.VoucherItem',32),
('GNR.Party',6),('INV.Item',5),('INV.Stock',2),('SLS.SaleType',2),('SLS.Invoice',3);
-- database: Payroll
CREATE TABLE Employee(EmployeeId int PRIMARY KEY,FullName nvarchar(100) NOT NULL,HireDate datetime NOT NULL,BaseSalary decimal(19,4) NOT NULL);
CREATE TABLE Payslip(PayslipId int PRIMARY KEY,EmployeeRef int NOT NULL,Year int NOT NULL,Month int NOT NULL,Gross decimal(19,4) NOT NULL,Net decimal(19,4) NOT NULL);
INSERT INTO Employee VALUES(1,'علی رضایی','2021-06-01 00:00:00',40000000),(2,'مریم احمدی','2022-01-15 00:00:00',35000000),(3,'حسین کریمی','2023-09-01 00:00:00',30000000);
INSERT INTO Payslip VALUES(1,1,1403,1,40000000,36500000),(2,2,1403,1,35000000,32100000),(3,3,1403,1,30000000,27750000),(4,1,1403,2,40000000,36500000),(5,2,1403,2,35000000,32100000),(6,3,1403,2,30000000,27750000);
