-- Stand-in for one company's database of the ERP, in PostgreSQL: the tables and the two
-- procedures the library reads, loaded with search_path set to the company's schema.
CREATE TABLE SeriesVendas (TipoDoc text, Serie text, Descricao text, Numerador int NOT NULL DEFAULT 0, DataInicial timestamp, DataFinal timestamp,
    EstadoComunicacao int NOT NULL DEFAULT 0, CodigoFiscal text, DescricaoEstadoComunicacao text, NumeradorComunicacao int NOT NULL DEFAULT 0,
    ComunicacaoManual boolean NOT NULL DEFAULT false, SerieInactiva boolean NOT NULL DEFAULT false, Origem int NOT NULL DEFAULT 0,
    AutoFacturacao boolean NOT NULL DEFAULT false, Interna boolean NOT NULL DEFAULT false, IdSerieMaquinasFiscais text, PRIMARY KEY (TipoDoc, Serie));
CREATE TABLE SeriesCompras (LIKE SeriesVendas INCLUDING ALL);
CREATE TABLE SeriesCCT (LIKE SeriesVendas INCLUDING ALL);

CREATE TABLE DocumentosVenda (Documento text PRIMARY KEY, Descricao text, TipoDocumento int NOT NULL DEFAULT 0, BensCirculacao boolean NOT NULL DEFAULT false,
    SAFTTipoDocumento text, ValorLimite float8 NOT NULL DEFAULT 0, Natureza text, LiquidacaoAutomatica int NOT NULL DEFAULT 0, DocumentoLiqAGerar text);
CREATE TABLE DocumentosCompra (LIKE DocumentosVenda INCLUDING ALL);
CREATE TABLE DocumentosCCT (LIKE DocumentosVenda INCLUDING ALL);

CREATE TABLE CabecDoc (Id text PRIMARY KEY, Filial text NOT NULL DEFAULT '000', TipoDoc text, Serie text, NumDoc int, Data timestamp, Entidade text,
    Moeda text, Cambio float8 NOT NULL DEFAULT 1, CambioMBase float8 NOT NULL DEFAULT 1, TotalDocumento float8 NOT NULL DEFAULT 0, ATCUD text, Assinatura text);
CREATE TABLE CabecCompras (LIKE CabecDoc INCLUDING ALL);
CREATE TABLE CabLiq (LIKE CabecDoc INCLUDING ALL);

CREATE TABLE SeriesMaquinasFiscais (Id text PRIMARY KEY, Codigo text NOT NULL, LED int NOT NULL, Descricao text);
CREATE TABLE DocumentosMaquinasFiscais (Id text PRIMARY KEY, Estado int NOT NULL);
CREATE TABLE MotivosEstorno (Motivo text PRIMARY KEY, Descricao text, MotivoFiscal text);
CREATE TABLE Moedas (Moeda text PRIMARY KEY, DecArredonda int NOT NULL DEFAULT 2, Cambio float8 NOT NULL DEFAULT 1);
CREATE TABLE Clientes (Cliente text PRIMARY KEY, Nome text, NumContrib text);
CREATE TABLE ParamsAT (UtilizadorSeries text, PasswordSeries text);
CREATE TABLE ParametrosProxy (ServidorProxy text, PortoProxy int, DominioProxy text, UtilizadorProxy text, PasswordProxy text);
CREATE TABLE TransacoesAT (Id text PRIMARY KEY, Filial text NOT NULL, Modulo text NOT NULL, TipoDoc text NOT NULL, Serie text NOT NULL, NumDoc text NOT NULL,
    TipoComunicacao int NOT NULL, Data timestamp NOT NULL, EstadoComunicacao int NOT NULL DEFAULT 0, Estado int NOT NULL DEFAULT -1, Resposta text, CodigoAT text,
    UNIQUE (Filial, Modulo, TipoDoc, Serie, NumDoc, TipoComunicacao));

CREATE TYPE LinhaSerieComunicacao AS (LNIDX bigint, Id text, Modulo text, DescricaoModulo text, Filial text, TipoDoc text, Serie text, NumDoc text,
    TipoComunicacao int, Data timestamp, EstadoComunicacao int, Estado int, Resposta text, CodigoAT text);

-- The documents' AT transactions between two dates, filtered by state (-1: all), communication state
-- (-1: all), series, document type and module (empty: all), numbered (LNIDX) in the order of CamposGrelha.
CREATE FUNCTION GCP_ListaSeriesComunicacao(CamposGrelha text, Estado int, DataInicial timestamp, DataFinal timestamp, EstadoComunicacao int,
    Serie text DEFAULT NULL, TipoDocumento text DEFAULT NULL, Modulo text DEFAULT '', DescricaoVendas text DEFAULT '', DescricaoCompras text DEFAULT '',
    DescricaoCCT text DEFAULT '') RETURNS SETOF LinhaSerieComunicacao LANGUAGE plpgsql AS $$
DECLARE ordem text;
BEGIN
    SELECT string_agg(quote_ident(lower(trim(c))), ', ') INTO ordem FROM regexp_split_to_table(coalesce($1, ''), ',') c WHERE trim(c) <> '';
    RETURN QUERY EXECUTE format('SELECT row_number() OVER (ORDER BY %s), Id, Modulo, CASE Modulo WHEN ''V'' THEN $8 WHEN ''C'' THEN $9 ELSE $10 END, Filial, TipoDoc, Serie, NumDoc,
        TipoComunicacao, Data, EstadoComunicacao, Estado, Resposta, CodigoAT FROM TransacoesAT WHERE ($1 = -1 OR Estado = $1) AND Data BETWEEN $2 AND $3
        AND ($4 = -1 OR EstadoComunicacao = $4) AND ($5 IS NULL OR Serie = $5) AND ($6 IS NULL OR TipoDoc = $6) AND ($7 = '''' OR Modulo = $7) ORDER BY 1', coalesce(ordem, 'Data, Id'))
        USING $2, $3, $4, $5, $6, $7, $8, $9, $10, $11;
END $$;

-- The series whose end date has passed and that are still active at the authority.
CREATE FUNCTION GCP_ListaSeriesComunicacaoExpiradas() RETURNS TABLE (Modulo text, TipoDoc text, Serie text, CodigoFiscal text, EstadoComunicacao int) LANGUAGE sql AS $$
    SELECT 'V', TipoDoc, Serie, CodigoFiscal, EstadoComunicacao FROM SeriesVendas WHERE DataFinal < now() AND EstadoComunicacao = 1
    UNION ALL SELECT 'C', TipoDoc, Serie, CodigoFiscal, EstadoComunicacao FROM SeriesCompras WHERE DataFinal < now() AND EstadoComunicacao = 1
    UNION ALL SELECT 'M', TipoDoc, Serie, CodigoFiscal, EstadoComunicacao FROM SeriesCCT WHERE DataFinal < now() AND EstadoComunicacao = 1
$$;
