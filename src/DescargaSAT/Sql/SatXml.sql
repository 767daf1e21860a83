-- Tabla de los XML descargados del portal del SAT (SatXml.InsertSatXml, AdministracionXml)
CREATE TABLE dbo.SatXml (
    FolioFiscal nvarchar(36) NOT NULL PRIMARY KEY,
    RFCEmisor nvarchar(13) NOT NULL,
    NombreoRazonSocialdelEmisor nvarchar(300),
    RFCReceptor nvarchar(13),
    NombreoRazonSocialdelReceptor nvarchar(300),
    FechadeEmision datetime,
    FechadeCertificacion datetime,
    PACqueCertifico nvarchar(13),
    Total nvarchar(30),
    EfectodelComprobante nvarchar(20),
    EstadodelComprobante nvarchar(20),
    EmitidasRecibidas nvarchar(10),
    FechadeCancelacion datetime,
    RfcAutenticado nvarchar(13),
    UrlXml nvarchar(max),
    Xml nvarchar(max),
    Empresa nvarchar(10)
);
