-- Stand-in data: the ERP's company table (dbo.Empresa) with two example companies.
CREATE TABLE dbo.Empresa (
    Empresa nvarchar(10) NOT NULL PRIMARY KEY,
    Nombre nvarchar(100),
    RFC nvarchar(13)
);
INSERT INTO dbo.Empresa (Empresa, Nombre, RFC) VALUES ('01', 'Comercializadora del Norte', 'CNO010101AB1');
INSERT INTO dbo.Empresa (Empresa, Nombre, RFC) VALUES ('02', 'Servicios Lantero del Bajío', 'SLB020202CD2');
