// Stand-in for the ERP host that loads this library (its business and platform layers: ErpBS,
// StdPlatBS, StdBE, GcpBE and IGcpBS). The ERP itself is not rebuilt: this gives only the members
// the library calls, backed by a PostgreSQL database (environment variable TAXCV_DB) in place of
// the ERP's SQL Server, one schema per company, plus AbreEmpresaTrabalho to open a company.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Interop.GcpBE900;
using Interop.IGcpBS900;
using Interop.StdBE900;
using Interop.StdPlatBS900;
using Npgsql;

namespace Interop.ErpBS900
{
    public enum EnumLocalizacaoSede { lsPortugalCont = 0, lsAcores = 1, lsMadeira = 2, lsCaboVerde = 3 }

    public class ErpBS
    {
        internal Db Db;

        public ErpBSContexto Contexto { get; private set; }
        public ErpDSO DSO { get; private set; }
        public ErpComercial Comercial { get; private set; }
        public ErpTransaccoesElectronicas TransaccoesElectronicas { get; private set; }

        /// <summary>
        /// Opens the company: its row in Empresas gives the context, its schema holds its data.
        /// </summary>
        public void AbreEmpresaTrabalho(EnumTipoPlataforma tipoPlataforma, string empresa, string utilizador, string password)
        {
            var linha = DaEmpresa(empresa);
            Db = new Db(new NpgsqlConnectionStringBuilder(BaseDados) { SearchPath = empresa.ToLowerInvariant() + ",public" }.ConnectionString);
            Contexto = new ErpBSContexto
            {
                Instancia = "DEFAULT", CodEmp = empresa, UtilizadorActual = utilizador, PasswordUtilizadorActual = password,
                TipoPlataforma = tipoPlataforma, LocalizacaoSede = (EnumLocalizacaoSede)linha.Valor("LocalizacaoSede"), MoedaBase = linha.Valor("MoedaBase")
            };
            DSO = new ErpDSO { Plat = new StdBSPlat(this) };
            Comercial = new ErpComercial(this);
            TransaccoesElectronicas = new ErpTransaccoesElectronicas { ParamsAT = new ParamsAT(this) };
        }

        private static string BaseDados => Environment.GetEnvironmentVariable("TAXCV_DB") ?? throw new InvalidOperationException("TAXCV_DB is not set");

        /// <summary>
        /// The company's row in the register (Empresas); a company not there fails, as the host's does.
        /// </summary>
        internal static StdBELista DaEmpresa(string empresa)
        {
            var linha = new Db(BaseDados).Query("SELECT LocalizacaoSede, MoedaBase FROM Empresas WHERE Codigo = $1", empresa);
            if (linha.Vazia())
                throw new Exception($"A empresa {empresa} não existe.");
            return linha;
        }

        public StdBELista Consulta(string sql) => Db.Query(Db.ParaPostgreSql(sql));

        public StdBELista Consulta(ref string sql) => Consulta(sql);

        public StdBELista ConsultaSP(ref string procedimento, ref StdBECampos parametros)
        {
            var nomes = parametros?.Select((c, i) => $"{c.Nome} => ${i + 1}") ?? Enumerable.Empty<string>();
            return Db.Query($"SELECT * FROM {procedimento}({string.Join(", ", nomes)})", parametros?.Select(c => (object)c.Valor).ToArray() ?? new object[0]);
        }

        internal static string TabelaSeries(string modulo) => modulo == "V" ? "SeriesVendas" : modulo == "C" ? "SeriesCompras" : modulo == "M" ? "SeriesCCT" : null;
    }

    public class ErpBSContexto
    {
        public string Instancia { get; set; }
        public string UtilizadorActual { get; set; }
        public string PasswordUtilizadorActual { get; set; }
        public EnumTipoPlataforma TipoPlataforma { get; set; }
        public string CodEmp { get; set; }
        public EnumLocalizacaoSede LocalizacaoSede { get; set; }
        public string MoedaBase { get; set; }
    }

    public class ErpDSO
    {
        public StdBSPlat Plat { get; set; }
    }

    public class ErpTransaccoesElectronicas
    {
        public ParamsAT ParamsAT { get; set; }
    }

    /// <summary>The authority's access parameters, kept in the company's table ParamsAT.</summary>
    public class ParamsAT
    {
        private readonly ErpBS erp;

        internal ParamsAT(ErpBS erp) { this.erp = erp; }

        public string get_UtilizadorSeries() => erp.Db.Scalar("SELECT UtilizadorSeries FROM ParamsAT");

        public string get_PasswordSeries() => erp.Db.Scalar("SELECT PasswordSeries FROM ParamsAT");
    }

    /// <summary>
    /// The platform's services (Sql, Utils, Strings, FuncoesGlobais, Localizacao, Criptografia,
    /// Registos, Administrador.NovoMotorAdm) in one object.
    /// </summary>
    public class StdBSPlat
    {
        private static readonly Dictionary<string, string> textos = new Dictionary<string, string>
        {
            ["TTE248"] = "A password de comunicação de séries à AT não está definida.",
            ["TTE249"] = "O utilizador de comunicação de séries à AT não está definido.",
            ["GCP16426"] = "O tipo de documento não tem designação fiscal (SAF-T) definida."
        };

        private readonly ErpBS erp;

        internal StdBSPlat(ErpBS erp)
        {
            this.erp = erp;
            Empresas = new TabelaBS(erp, "Empresas", "Codigo");
        }

        public StdBSPlat Sql => this;
        public StdBSPlat Utils => this;
        public StdBSPlat Strings => this;
        public StdBSPlat FuncoesGlobais => this;
        public StdBSPlat Localizacao => this;
        public StdBSPlat Criptografia => this;
        public StdBSPlat Registos => this;
        public StdBSPlat Administrador => this;
        public StdBSPlat NovoMotorAdm => this;
        public TabelaBS Empresas { get; }

        /// <summary>Puts the values in place of @1@, @2@, ...; the templates quote text themselves.</summary>
        public string FormatSQL(string template, params object[] valores)
        {
            for (int i = valores.Length; i >= 1; i--)
            {
                var v = valores[i - 1];
                string texto = v is DateTime d ? "'" + d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'"
                    : v is bool b ? (b ? "1" : "0") : Convert.ToString(v, CultureInfo.InvariantCulture);
                template = template.Replace("@" + i + "@", texto);
            }
            return template;
        }

        public string Formata(string texto, params object[] valores)
        {
            for (int i = valores.Length; i >= 1; i--)
                texto = texto.Replace("%" + i, Convert.ToString(valores[i - 1], CultureInfo.InvariantCulture));
            return texto;
        }

        public int FInt(object valor) => FLng(valor);

        public int FLng(object valor)
        {
            switch (valor)
            {
                case null: return 0;
                case bool b: return b ? 1 : 0;
                case string s: return int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0;
                default: return Convert.ToInt32(valor, CultureInfo.InvariantCulture);
            }
        }

        public string FStr(object valor) => Convert.ToString(valor, CultureInfo.InvariantCulture) ?? "";

        public bool FBool(object valor) => valor is string s ? s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase) : FLng(valor) != 0;

        public DateTime FData(object valor) => valor == null ? DateTime.MinValue : Convert.ToDateTime(valor, CultureInfo.InvariantCulture);

        public string CriaGuid(bool chavetas) => Guid.NewGuid().ToString(chavetas ? "B" : "D").ToUpperInvariant();

        public string DaResStringApl(int id, string aplicacao) => textos.TryGetValue(aplicacao + id, out var texto) ? texto : "";

        /// <summary>Passwords are kept in base 64.</summary>
        public string Descripta(string texto, short tamanho) => string.IsNullOrEmpty(texto) ? "" : Encoding.UTF8.GetString(Convert.FromBase64String(texto));

        public bool ExisteWhere(string tabela, string where) => !erp.Consulta($"SELECT TOP 1 1 FROM {tabela} WHERE {where}").Vazia();
    }

    /// <summary>One table of the company read by its key: the ERP's DaValorAtributo(s), Existe and Edita.</summary>
    public class TabelaBS
    {
        internal readonly ErpBS Erp;
        private readonly string tabela;
        private readonly string[] chaves;

        internal TabelaBS(ErpBS erp, string tabela, params string[] chaves)
        {
            Erp = erp;
            this.tabela = tabela;
            this.chaves = chaves;
        }

        internal StdBECampos Atributos(object[] valoresChave, object[] atributos)
        {
            var onde = string.Join(" AND ", chaves.Select((c, i) => $"{c} = ${i + 1}"));
            var lista = Erp.Db.Query($"SELECT {string.Join(", ", atributos)} FROM {tabela} WHERE {onde}", valoresChave);
            if (lista.Vazia())
                return null;
            var campos = new StdBECampos();
            foreach (string atributo in atributos)
                campos.Insere(new StdBECampo { Nome = atributo, Valor = lista.Valor(atributo) });
            return campos;
        }

        internal void Actualiza(object[] valoresChave, StdBECampos campos)
        {
            var valores = campos.Select(c => (object)c.Valor).Concat(valoresChave).ToArray();
            var sets = string.Join(", ", campos.Select((c, i) => $"{c.Nome} = ${i + 1}"));
            var onde = string.Join(" AND ", chaves.Select((c, i) => $"{c} = ${campos.Count + i + 1}"));
            Erp.Db.Execute($"UPDATE {tabela} SET {sets} WHERE {onde}", valores);
        }

        public dynamic DaValorAtributo(string chave, string atributo) => Atributos(new object[] { chave }, new object[] { atributo })?[atributo].Valor;

        public StdBECampos DaValorAtributos(string chave, params object[] atributos) => Atributos(new object[] { chave }, atributos);

        public StdBECampos DaValorAtributosID(string id, params object[] atributos) => DaValorAtributos(id, atributos);

        public bool Existe(string chave) => Erp.Db.Query($"SELECT 1 FROM {tabela} WHERE {chaves[0]} = $1", chave).NumLinhas() > 0;

        public GcpBETabVenda Edita(string documento)
        {
            var campos = DaValorAtributos(documento, "TipoDocumento", "BensCirculacao", "SAFTTipoDocumento", "ValorLimite");
            return new GcpBETabVenda
            {
                Documento = documento, TipoDocumento = campos["TipoDocumento"].Valor, BensCirculacao = campos["BensCirculacao"].Valor,
                SAFTTipoDoc = campos["SAFTTipoDocumento"].Valor ?? "", ValorLimite = campos["ValorLimite"].Valor
            };
        }
    }

    public class ErpComercial
    {
        private readonly ErpBS erp;

        internal ErpComercial(ErpBS erp)
        {
            this.erp = erp;
            Series = new SeriesBS(erp);
            TabVendas = new TabelaBS(erp, "DocumentosVenda", "Documento");
            TabCompras = new TabelaBS(erp, "DocumentosCompra", "Documento");
            TabCCorrentes = new TabelaBS(erp, "DocumentosCCT", "Documento");
            Vendas = new TabelaBS(erp, "CabecDoc", "Id");
            MaquinasFiscais = new MaquinasFiscaisBS(erp);
            MotivosEstorno = new TabelaBS(erp, "MotivosEstorno", "Motivo");
            Moedas = new TabelaBS(erp, "Moedas", "Moeda");
        }

        public IGcpBSSeries Series { get; }
        public TabelaBS TabVendas { get; }
        public TabelaBS TabCompras { get; }
        public TabelaBS TabCCorrentes { get; }
        public TabelaBS Vendas { get; }
        public MaquinasFiscaisBS MaquinasFiscais { get; }
        public TabelaBS MotivosEstorno { get; }
        public TabelaBS Moedas { get; }
        public ErpComercial Filiais => this;
        public ErpComercial SaftExportacoes => this;

        public string CodigoFilial => erp.DSO.Plat.Empresas.DaValorAtributo(erp.Contexto.CodEmp, "Filial");

        public int DaIDCertificadoActual() => erp.DSO.Plat.Empresas.DaValorAtributo(erp.Contexto.CodEmp, "IdCertificado");
    }

    /// <summary>Fiscal-machine state of the sales documents (DocumentosMaquinasFiscais).</summary>
    public class MaquinasFiscaisBS : TabelaBS
    {
        internal MaquinasFiscaisBS(ErpBS erp) : base(erp, "DocumentosMaquinasFiscais", "Id") { }

        public bool UsaMaquinasFiscais => Erp.DSO.Plat.Empresas.DaValorAtributo(Erp.Contexto.CodEmp, "UsaMaquinasFiscais");
    }

    /// <summary>The series of sales (V), purchases (C) and current accounts (M).</summary>
    public class SeriesBS : IGcpBSSeries
    {
        private readonly ErpBS erp;

        internal SeriesBS(ErpBS erp) { this.erp = erp; }

        private TabelaBS Tabela(string modulo) => new TabelaBS(erp, ErpBS.TabelaSeries(modulo), "TipoDoc", "Serie");

        /// <summary>Null for a series that doesn't exist, as for one of a module without series here.</summary>
        public StdBECampos DaValorAtributos(string modulo, string tipoDoc, string serie, params object[] atributos) =>
            ErpBS.TabelaSeries(modulo) == null ? null : Tabela(modulo).Atributos(new object[] { tipoDoc, serie }, atributos);

        public StdBECampos DaValorAtributos(string modulo, string tipoDoc, string serie, ref object[] atributos) => DaValorAtributos(modulo, tipoDoc, serie, atributos);

        public dynamic DaValorAtributo(string modulo, string tipoDoc, string serie, string atributo) => DaValorAtributos(modulo, tipoDoc, serie, atributo)?[atributo].Valor;

        public void ActualizaValorAtributos(string modulo, string tipoDoc, string serie, StdBECampos campos) => Tabela(modulo).Actualiza(new object[] { tipoDoc, serie }, campos);
    }

    /// <summary>The database: values go as parameters ($1, $2, ...); the SQL Server text of the library is turned into PostgreSQL here.</summary>
    internal class Db
    {
        private readonly string ligacao;

        internal Db(string ligacao) { this.ligacao = ligacao; }

        internal StdBELista Query(string sql, params object[] valores)
        {
            using (var con = new NpgsqlConnection(ligacao))
            {
                con.Open();
                using (var reader = Comando(con, sql, valores).ExecuteReader())
                    return new StdBELista(reader);
            }
        }

        internal int Execute(string sql, params object[] valores)
        {
            using (var con = new NpgsqlConnection(ligacao))
            {
                con.Open();
                return Comando(con, sql, valores).ExecuteNonQuery();
            }
        }

        internal dynamic Scalar(string sql, params object[] valores)
        {
            var lista = Query(sql, valores);
            return lista.Vazia() ? null : lista.Valor(0);
        }

        private static NpgsqlCommand Comando(NpgsqlConnection con, string sql, object[] valores)
        {
            var cmd = new NpgsqlCommand(sql, con);
            foreach (var v in valores)
                cmd.Parameters.Add(new NpgsqlParameter { Value = v ?? DBNull.Value });
            return cmd;
        }

        internal static string ParaPostgreSql(string sql)
        {
            sql = Regex.Replace(sql, @"(WITH\s*)?\(NOLOCK\)", "", RegexOptions.IgnoreCase);
            sql = sql.Replace("[dbo].", "").Replace("[", "").Replace("]", "");
            var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success)
                sql = "SELECT " + sql.Substring(top.Length).TrimEnd() + " LIMIT " + top.Groups[1].Value;
            var exec = Regex.Match(sql, @"^\s*EXEC\s+(\w+)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (exec.Success)
                sql = $"SELECT * FROM {exec.Groups[1].Value}({Regex.Replace(exec.Groups[2].Value, @"@(\w+)\s*=", "$1 =>")})";
            return sql;
        }
    }
}

namespace Interop.IGcpBS900
{
    public interface IGcpBSSeries
    {
        StdBECampos DaValorAtributos(string modulo, string tipoDoc, string serie, params object[] atributos);
        StdBECampos DaValorAtributos(string modulo, string tipoDoc, string serie, ref object[] atributos);
        dynamic DaValorAtributo(string modulo, string tipoDoc, string serie, string atributo);
        void ActualizaValorAtributos(string modulo, string tipoDoc, string serie, StdBECampos campos);
    }
}

namespace Interop.StdPlatBS900
{
    public enum EnumTipoPlataforma { tpEmpresarial = 0, tpProfissional = 1 }

    public class StdBSConfApl
    {
        public string AbvtApl { get; set; }
        public string Instancia { get; set; }
        public string Utilizador { get; set; }
        public string PwdUtilizador { get; set; }
        public string LicVersaoMinima { get; set; }
    }

    public class StdPlatBS
    {
        public string Empresa { get; private set; }

        public void AbrePlataformaEmpresa(string empresa, StdBETransaccao transaccao, StdBSConfApl configuracao, EnumTipoPlataforma tipoPlataforma, string parametrosAdicionais)
        {
            Interop.ErpBS900.ErpBS.DaEmpresa(empresa);
            Empresa = empresa;
        }
    }
}

namespace Interop.StdBE900
{
    public class StdBETransaccao { }

    public class StdBECampo
    {
        public string Nome { get; set; }
        public dynamic Valor { get; set; }
    }

    public class StdBECampos : List<StdBECampo>
    {
        public void Insere(StdBECampo campo) => Add(campo);

        [System.Runtime.CompilerServices.IndexerName("Campo")]
        public StdBECampo this[string nome] => get_Item(nome);

        public StdBECampo get_Item(string nome) => this.First(c => c.Nome.Equals(nome, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A query's rows, read with a cursor; column names without regard to case; null where nothing is stored.</summary>
    public class StdBELista
    {
        private readonly List<string> colunas = new List<string>();
        private readonly List<object[]> linhas = new List<object[]>();
        private int actual;

        internal StdBELista(DbDataReader reader)
        {
            for (int i = 0; i < reader.FieldCount; i++)
                colunas.Add(reader.GetName(i));
            while (reader.Read())
            {
                var linha = new object[reader.FieldCount];
                reader.GetValues(linha);
                linhas.Add(linha.Select(v => v is DBNull ? null : v).ToArray());
            }
        }

        public bool Vazia() => linhas.Count == 0;
        public bool NoFim() => actual >= linhas.Count;
        public void Seguinte() => actual++;
        public int NumLinhas() => linhas.Count;
        public int NumColunas() => colunas.Count;
        public string Nome(int coluna) => colunas[coluna];
        public dynamic Valor(int coluna) => linhas[actual][coluna];
        public dynamic Valor(string coluna) => Valor(colunas.FindIndex(c => c.Equals(coluna, StringComparison.OrdinalIgnoreCase)));
    }
}
