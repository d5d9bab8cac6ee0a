-- Tables and procedures that the service calls, in MariaDB's dialect (SQL Server's stand-in here).
-- Loaded anew at every start: tables are kept, procedures replaced.

CREATE TABLE IF NOT EXISTS Equipamentos (Equipamento VARCHAR(20) PRIMARY KEY);

CREATE TABLE IF NOT EXISTS Faixas (
    Equipamento VARCHAR(20) NOT NULL, Faixa VARCHAR(10) NOT NULL,
    UrlServer VARCHAR(255) NOT NULL, LaneKey VARCHAR(100) NOT NULL, EnvOnline CHAR(1) NOT NULL DEFAULT 'S',
    StatusEnvio INT NULL, ImagemEnvio VARCHAR(255) NULL, DataEnvio DATE NULL,
    PRIMARY KEY (Equipamento, Faixa));

CREATE TABLE IF NOT EXISTS VolumetriaVel (
    Id INT AUTO_INCREMENT PRIMARY KEY, Equipamento VARCHAR(20), Faixa VARCHAR(10), Data DATE,
    PeriodoIni VARCHAR(10), PeriodoFim VARCHAR(10), IntervaloVel VARCHAR(20), Quantidade INT, DomEnvio VARCHAR(20));

CREATE TABLE IF NOT EXISTS Infracoes (
    Id INT AUTO_INCREMENT PRIMARY KEY, Equipamento VARCHAR(20), Data DATE, Hora TIME, VMedido VARCHAR(10),
    LimiteLocal VARCHAR(10), VConsiderada VARCHAR(10), Tipo VARCHAR(10), Afericao VARCHAR(20), Certificado VARCHAR(50),
    Faixa VARCHAR(10), Imagem VARCHAR(255), Sequencia INT, Local VARCHAR(100), Placa VARCHAR(10),
    Enquadramento VARCHAR(20), FlagFinal VARCHAR(5), TotalFinal INT);

CREATE TABLE IF NOT EXISTS Cameras (Numero VARCHAR(20) PRIMARY KEY);
CREATE TABLE IF NOT EXISTS LapRadar (Id INT AUTO_INCREMENT PRIMARY KEY, Camera VARCHAR(20), DataHora DATETIME, Placa VARCHAR(10));

CREATE TABLE IF NOT EXISTS Lacos (IdLaco VARCHAR(20) PRIMARY KEY);
CREATE TABLE IF NOT EXISTS RegistrosLaco (
    Id INT AUTO_INCREMENT PRIMARY KEY, Data DATE, Hora TIME, IdLaco VARCHAR(20), Placa VARCHAR(10),
    Faixa VARCHAR(10), Sequencia VARCHAR(10), Tipo CHAR(1), Imagem VARCHAR(255));

CREATE TABLE IF NOT EXISTS Tags (Tag VARCHAR(50) PRIMARY KEY);
CREATE TABLE IF NOT EXISTS Antenas (Dispositivo VARCHAR(50) PRIMARY KEY, Ponto INT NOT NULL);
CREATE TABLE IF NOT EXISTS RegistrosAntena (Id INT AUTO_INCREMENT PRIMARY KEY, Tag VARCHAR(50), Ponto INT, DataHora DATETIME);

CREATE TABLE IF NOT EXISTS Veiculos (Placa VARCHAR(10) PRIMARY KEY, DatCadastro DATETIME NOT NULL);

DELIMITER //

CREATE OR REPLACE PROCEDURE SelLaneKey(pEquipamento VARCHAR(20), pFaixa VARCHAR(10))
BEGIN
    SELECT UrlServer, LaneKey, EnvOnline FROM Faixas WHERE Equipamento = pEquipamento AND Faixa = pFaixa;
END //

CREATE OR REPLACE PROCEDURE UpdEnvio(pEquipamento VARCHAR(20), pFaixa VARCHAR(10), pStatus INT, pImagem VARCHAR(255), pData DATE)
BEGIN
    UPDATE Faixas SET StatusEnvio = pStatus, ImagemEnvio = pImagem, DataEnvio = pData
    WHERE Equipamento = pEquipamento AND Faixa = pFaixa;
END //

CREATE OR REPLACE PROCEDURE RegVolumetriaVelExt(pEquipamento VARCHAR(20), pFaixa VARCHAR(10), pData DATE, pPeriodoIni VARCHAR(10),
    pPeriodoFim VARCHAR(10), pIntervaloVel VARCHAR(20), pQuantidade INT, pDomEnvio VARCHAR(20))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM Equipamentos WHERE Equipamento = pEquipamento) THEN
        SELECT CONCAT('Equipamento nao cadastrado: ', pEquipamento) AS Retorno;
    ELSE
        INSERT INTO VolumetriaVel (Equipamento, Faixa, Data, PeriodoIni, PeriodoFim, IntervaloVel, Quantidade, DomEnvio)
        VALUES (pEquipamento, pFaixa, pData, pPeriodoIni, pPeriodoFim, pIntervaloVel, pQuantidade, pDomEnvio);
        SELECT CONCAT('OK ', LAST_INSERT_ID()) AS Retorno;
    END IF;
END //

CREATE OR REPLACE PROCEDURE RegInfracoesWExt(pEquipamento VARCHAR(20), pData DATE, pHora TIME, pVMedido VARCHAR(10),
    pLimiteLocal VARCHAR(10), pVConsiderada VARCHAR(10), pTipo VARCHAR(10), pAfericao VARCHAR(20), pCertificado VARCHAR(50),
    pFaixa VARCHAR(10), pImagem VARCHAR(255), pSequencia INT, pLocal VARCHAR(100), pPlaca VARCHAR(10),
    pEnquadramento VARCHAR(20), pFlagFinal VARCHAR(5), pTotalFinal INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM Equipamentos WHERE Equipamento = pEquipamento) THEN
        SELECT CONCAT('Equipamento nao cadastrado: ', pEquipamento) AS Retorno;
    ELSE
        INSERT INTO Infracoes (Equipamento, Data, Hora, VMedido, LimiteLocal, VConsiderada, Tipo, Afericao, Certificado,
            Faixa, Imagem, Sequencia, Local, Placa, Enquadramento, FlagFinal, TotalFinal)
        VALUES (pEquipamento, pData, pHora, pVMedido, pLimiteLocal, pVConsiderada, pTipo, pAfericao, pCertificado,
            pFaixa, pImagem, pSequencia, pLocal, pPlaca, pEnquadramento, pFlagFinal, pTotalFinal);
        SELECT CONCAT('OK ', LAST_INSERT_ID()) AS Retorno;
    END IF;
END //

CREATE OR REPLACE PROCEDURE InsLAPRadar(pCamera VARCHAR(20), pDataHora DATETIME, pPlaca VARCHAR(10))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM Cameras WHERE Numero = pCamera) THEN
        SELECT CONCAT('Camera nao cadastrada: ', pCamera) AS Retorno;
    ELSE
        INSERT INTO LapRadar (Camera, DataHora, Placa) VALUES (pCamera, pDataHora, pPlaca);
        SELECT pPlaca AS Retorno;
    END IF;
END //

-- Answers the image's path under PathImagens, without extension: /<idLaco>/<yyyyMMdd>/<idLaco>_<HHmmss>_<faixa>_<seq>_<tipo>
CREATE OR REPLACE PROCEDURE InsRegistroLaco(pData DATE, pHora TIME, pIdLaco VARCHAR(20), pPlaca VARCHAR(10),
    pFaixa VARCHAR(10), pSequencia VARCHAR(10), pTipo CHAR(1))
BEGIN
    DECLARE vImagem VARCHAR(255);
    IF NOT EXISTS (SELECT 1 FROM Lacos WHERE IdLaco = pIdLaco) THEN
        SELECT CONCAT('Erro: Laco nao cadastrado: ', pIdLaco) AS Retorno;
    ELSE
        SET vImagem = CONCAT('/', pIdLaco, '/', DATE_FORMAT(pData, '%Y%m%d'), '/', pIdLaco, '_', TIME_FORMAT(pHora, '%H%i%s'),
            '_', pFaixa, '_', pSequencia, '_', pTipo);
        INSERT INTO RegistrosLaco (Data, Hora, IdLaco, Placa, Faixa, Sequencia, Tipo, Imagem)
        VALUES (pData, pHora, pIdLaco, pPlaca, pFaixa, pSequencia, pTipo, vImagem);
        SELECT vImagem AS Retorno;
    END IF;
END //

CREATE OR REPLACE PROCEDURE PPSeTag(pTag VARCHAR(50))
BEGIN
    SELECT Tag FROM Tags WHERE Tag = pTag;
END //

CREATE OR REPLACE PROCEDURE PPSePontoAntena(pDispositivo VARCHAR(50))
BEGIN
    SELECT COALESCE((SELECT Ponto FROM Antenas WHERE Dispositivo = pDispositivo), -1) AS Ponto;
END //

CREATE OR REPLACE PROCEDURE PPSeDatRegistro(pTag VARCHAR(50), pDataHora DATETIME)
BEGIN
    SELECT COALESCE(TIMESTAMPDIFF(SECOND, MAX(DataHora), pDataHora), -1) AS Segundos FROM RegistrosAntena WHERE Tag = pTag;
END //

CREATE OR REPLACE PROCEDURE PPInsRegistros(pTag VARCHAR(50), pPonto INT, pDataHora DATETIME)
BEGIN
    INSERT INTO RegistrosAntena (Tag, Ponto, DataHora) VALUES (pTag, pPonto, pDataHora);
END //

CREATE OR REPLACE PROCEDURE PPInsVeiculoVelvitro(pPlaca VARCHAR(10))
BEGIN
    INSERT INTO Veiculos (Placa, DatCadastro) VALUES (pPlaca, NOW()) ON DUPLICATE KEY UPDATE DatCadastro = NOW();
END //

CREATE OR REPLACE PROCEDURE PPDelVeiculoVelvitro(pDataAtual DATETIME)
BEGIN
    DELETE FROM Veiculos WHERE DatCadastro < pDataAtual;
END //

CREATE OR REPLACE PROCEDURE ValidaVeic(pPlaca VARCHAR(10))
BEGIN
    SELECT COUNT(*) AS Retorno FROM Veiculos WHERE Placa = pPlaca;
END //

CREATE OR REPLACE PROCEDURE CadastraVeic(pPlaca VARCHAR(10))
BEGIN
    IF EXISTS (SELECT 1 FROM Veiculos WHERE Placa = pPlaca) THEN
        SELECT '0' AS Retorno;
    ELSE
        INSERT INTO Veiculos (Placa, DatCadastro) VALUES (pPlaca, NOW());
        SELECT '1' AS Retorno;
    END IF;
END //

CREATE OR REPLACE PROCEDURE DeletaVeic(pPlaca VARCHAR(10))
BEGIN
    DELETE FROM Veiculos WHERE Placa = pPlaca;
    SELECT '1' AS Retorno;
END //

DELIMITER ;
