-- Base de configuracion: modulos a actualizar por FTP y su ruta de instalacion
CREATE TABLE IF NOT EXISTS Configuracion (
    Modulo VARCHAR(100) NOT NULL PRIMARY KEY,
    versionModulo VARCHAR(100),
    ruta VARCHAR(500)
);

-- Base del terminal: carpeta con los archivos nuevos de cada modulo (update manual)
CREATE TABLE IF NOT EXISTS ConfiguracionTer (
    Modulo VARCHAR(100) NOT NULL,
    ruta VARCHAR(500)
);
