CREATE TABLE Person (
    IdReg int IDENTITY(1,1) PRIMARY KEY,
    firstName nvarchar(50),
    lastName nvarchar(50),
    country nvarchar(50),
    id nvarchar(50),
    gender bit,
    age int,
    date date
);
