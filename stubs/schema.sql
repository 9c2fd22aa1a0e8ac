-- Stand-in for the ERP's database (SQL Server in the host) in PostgreSQL: what the companies share.
-- The functions the library's T-SQL calls, the company register, and the two authorities' own
-- records (schemas at_pt and at_cv), apart from the ERP's tables. Each company's tables are in
-- company.sql, loaded into a schema named after the company's code.
CREATE OR REPLACE FUNCTION public.len(text) RETURNS int LANGUAGE sql IMMUTABLE AS $$ SELECT length(rtrim($1)) $$;
CREATE OR REPLACE FUNCTION public.isnull(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce($1, $2) $$;

CREATE TABLE public.Empresas (Codigo text PRIMARY KEY, Nome text, LocalizacaoSede int NOT NULL DEFAULT 0,
    EmpresaProdutiva boolean NOT NULL DEFAULT true, MoedaBase text NOT NULL DEFAULT 'EUR', UsaMaquinasFiscais boolean NOT NULL DEFAULT false,
    Filial text NOT NULL DEFAULT '000', IdCertificado int NOT NULL DEFAULT 0);

-- The Portuguese tax authority: its accounts, the series, documents and dispatches each account communicated.
CREATE SCHEMA at_pt;
CREATE TABLE at_pt.contas (utilizador text PRIMARY KEY, password text NOT NULL);
CREATE TABLE at_pt.series (utilizador text, id text, tipo_documento text, classe text, tipo text, codigo text NOT NULL, estado text NOT NULL,
    numero_inicial int NOT NULL, data_inicio timestamp, ultimo_numero int, certificado int, PRIMARY KEY (utilizador, id, tipo_documento));
CREATE TABLE at_pt.documentos (utilizador text, chave text, tipo_comunicacao int, codigo text NOT NULL, PRIMARY KEY (utilizador, chave, tipo_comunicacao));
CREATE TABLE at_pt.guias (utilizador text, numero text, tipo text, codigo text NOT NULL, PRIMARY KEY (utilizador, numero));

-- The Cape Verde tax authority: client secrets, tokens, taxpayers, issue locations, documents and cancelled numbers.
CREATE SCHEMA at_cv;
CREATE TABLE at_cv.clientes (client_secret text PRIMARY KEY, nif text NOT NULL);
CREATE TABLE at_cv.tokens (token text PRIMARY KEY, nif text NOT NULL, expira timestamptz NOT NULL);
CREATE TABLE at_cv.contribuintes (nif int PRIMARY KEY, nome text NOT NULL);
CREATE TABLE at_cv.leds (nif text, led int, descricao text, PRIMARY KEY (nif, led));
CREATE TABLE at_cv.documentos (nif text, id text, tipo text, serie text, numero int, xml text, estado text NOT NULL, motivo text, PRIMARY KEY (nif, id));
CREATE TABLE at_cv.numeros_anulados (nif text, tipo text, serie text, numero int, motivo text, PRIMARY KEY (nif, tipo, serie, numero));
