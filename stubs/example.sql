-- The host example's data, in its plainest form: one company seated in Portugal (PT01) and one in
-- Cape Verde (CV01) using fiscal machines, with a few document types and series, and what the two
-- authorities hold for them: the Portuguese account, the Cape Verde client secret, taxpayers and LEDs.
INSERT INTO Empresas (Codigo, Nome, LocalizacaoSede, MoedaBase, UsaMaquinasFiscais, IdCertificado) VALUES
    ('PT01', 'Exemplo Portugal, Lda', 0, 'EUR', false, 1234), ('CV01', 'Exemplo Cabo Verde, Lda', 3, 'CVE', true, 0);
INSERT INTO at_pt.contas VALUES ('500000000/1', 'segredo');
INSERT INTO at_cv.clientes VALUES ('cv01-client-secret', '200000001');
INSERT INTO at_cv.contribuintes VALUES (200000001, 'Exemplo Cabo Verde, Lda'), (200000002, 'Maria Lopes'), (200000003, 'Mercearia da Praia');
INSERT INTO at_cv.leds VALUES ('200000001', 1, 'Sede - Praia'), ('200000001', 2, 'Loja - Mindelo');

CREATE SCHEMA pt01;
SET search_path = pt01, public;
\ir company.sql
INSERT INTO ParamsAT VALUES ('500000000/1', encode('segredo', 'base64'));
INSERT INTO Moedas VALUES ('EUR', 2, 1);
INSERT INTO Clientes VALUES ('C001', 'Joana Silva', '123456789');
INSERT INTO DocumentosVenda (Documento, Descricao, TipoDocumento, BensCirculacao, SAFTTipoDocumento) VALUES
    ('FA', 'Fatura', 4, false, 'FT'), ('GR', 'Guia de remessa', 3, true, 'GR'), ('FI', 'Fatura interna', 4, false, 'FT');
INSERT INTO DocumentosCCT (Documento, Descricao, TipoDocumento, SAFTTipoDocumento, Natureza) VALUES ('RE', 'Recibo', 3, 'RC', 'C');
INSERT INTO SeriesVendas (TipoDoc, Serie, Descricao, Numerador, DataInicial, DataFinal, Interna) VALUES
    ('FA', '2026', 'Faturas 2026', 0, '2026-01-01', '2026-12-31', false), ('GR', '2026', 'Guias 2026', 0, '2026-01-01', '2026-12-31', false),
    ('FI', '2026', 'Internas 2026', 0, '2026-01-01', '2026-12-31', true);
INSERT INTO SeriesCCT (TipoDoc, Serie, Descricao, DataInicial, DataFinal) VALUES ('RE', '2026', 'Recibos 2026', '2026-01-01', '2026-12-31');
INSERT INTO CabecDoc (Id, TipoDoc, Serie, NumDoc, Data, Entidade, Moeda, TotalDocumento) VALUES ('PT-FA-1', 'FA', '2026', 1, '2026-03-02', 'C001', 'EUR', 123);

CREATE SCHEMA cv01;
SET search_path = cv01, public;
\ir company.sql
INSERT INTO Moedas VALUES ('CVE', 0, 1), ('EUR', 2, 110.265);
INSERT INTO SeriesMaquinasFiscais VALUES ('MF1', 'A2026', 1, 'Sede - Praia');
INSERT INTO DocumentosVenda (Documento, Descricao, TipoDocumento, BensCirculacao, SAFTTipoDocumento, ValorLimite) VALUES ('FT', 'Fatura', 4, false, '1', 0);
INSERT INTO DocumentosCCT (Documento, Descricao, TipoDocumento, SAFTTipoDocumento, Natureza) VALUES ('ND', 'Nota de débito', 3, '5', 'D');
INSERT INTO MotivosEstorno VALUES ('ERR', 'Erro de emissão', '1'), ('OUT', 'Outro', '0');
INSERT INTO SeriesVendas (TipoDoc, Serie, Descricao, DataInicial, IdSerieMaquinasFiscais) VALUES ('FT', 'A2026', 'Faturas 2026', '2026-01-01', 'MF1');
INSERT INTO SeriesCCT (TipoDoc, Serie, Descricao, DataInicial, IdSerieMaquinasFiscais) VALUES ('ND', 'A2026', 'Notas de débito 2026', '2026-01-01', 'MF1');
INSERT INTO CabecDoc (Id, TipoDoc, Serie, NumDoc, Data, Entidade, Moeda, TotalDocumento, Assinatura) VALUES
    ('CV-FT-1', 'FT', 'A2026', 1, '2026-03-02', '200000002', 'CVE', 5500, 'assinado'), ('CV-FT-2', 'FT', 'A2026', 2, '2026-03-03', '200000003', 'CVE', 800, NULL);
