-- Tablas que usa el firmador de Facturante (SQL Server)

CREATE TABLE ENVIO_PENDIENE_FACTURANTE (
    ID_DOCUMENTO BIGINT NOT NULL PRIMARY KEY,
    XML_GENERADO NVARCHAR(MAX) NULL,
    Estado INT NOT NULL,
    Mensaje NVARCHAR(MAX) NULL
);

CREATE TABLE Facturante_Contingency_Data (
    POSId BIGINT NOT NULL,
    ID_Sucursal BIGINT NOT NULL,
    DocumentType BIGINT NOT NULL,
    GeneralType BIGINT NOT NULL,
    Prefix NVARCHAR(10) NULL,
    LastNumber BIGINT NOT NULL,
    AuthorizationCode_Current NVARCHAR(20) NULL,
    ValidFrom_Current DATETIME NOT NULL,
    ValidThru_Current DATETIME NOT NULL,
    AuthorizationCode_Next NVARCHAR(20) NULL,
    ValidFrom_Next DATETIME NULL,
    ValidThru_Next DATETIME NULL,
    Fecha_Modificacion DATETIME NULL,
    PRIMARY KEY (POSId, DocumentType, GeneralType)
);

-- Tablas del POS que lee o escribe el firmador
CREATE TABLE Documento (
    ID_Documento BIGINT NOT NULL PRIMARY KEY,
    ID_Sucursal_Emision BIGINT NOT NULL,
    Fecha_Documento DATETIME NOT NULL
);

CREATE TABLE CFE_DATA (
    ID_DOCUMENTO BIGINT NOT NULL PRIMARY KEY,
    Estado INT NOT NULL
);

CREATE TABLE Cliente (
    ID_Cliente BIGINT NOT NULL PRIMARY KEY,
    Email NVARCHAR(100) NULL
);
