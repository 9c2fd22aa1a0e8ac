using System;
using System.IO;
using Drarotro.TaxCV;
using Interop.ErpBS900;
using Interop.StdPlatBS900;
using Npgsql;

namespace Drarotro.TaxCV.Tests
{
    /// <summary>A company of its own for each test, in a schema of the test database (TAXCV_DB), opened as the host opens it.</summary>
    public sealed class Empresa
    {
        public readonly string Codigo = "t" + Guid.NewGuid().ToString("N").Substring(0, 16);
        public readonly ErpBS Erp = new ErpBS();

        public Empresa(EnumLocalizacaoSede sede, bool produtiva = true, bool maquinasFiscais = false)
        {
            Sql($"CREATE SCHEMA {Codigo}");
            Sql(File.ReadAllText("company.sql"));
            Sql("INSERT INTO Empresas (Codigo, LocalizacaoSede, EmpresaProdutiva, MoedaBase, UsaMaquinasFiscais) VALUES ($1, $2, $3, $4, $5)",
                Codigo, (int)sede, produtiva, sede == EnumLocalizacaoSede.lsCaboVerde ? "CVE" : "EUR", maquinasFiscais);
            Erp.AbreEmpresaTrabalho(EnumTipoPlataforma.tpEmpresarial, Codigo, "teste", "");
        }

        public object Sql(string sql, params object[] valores)
        {
            var ligacao = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TAXCV_DB")) { SearchPath = Codigo + ",public" };
            using (var con = new NpgsqlConnection(ligacao.ConnectionString))
            {
                con.Open();
                var cmd = new NpgsqlCommand(sql, con);
                foreach (var v in valores)
                    cmd.Parameters.Add(new NpgsqlParameter { Value = v ?? DBNull.Value });
                var resultado = cmd.ExecuteScalar();
                return resultado is DBNull ? null : resultado;
            }
        }

        /// <summary>Seated in Portugal, with its account at the authority, sales types FA (invoice), GR (dispatch) and SD (no fiscal type), and series A of each, not yet communicated.</summary>
        public static Empresa Portugal(bool produtiva = true, string password = "segredo")
        {
            var e = new Empresa(EnumLocalizacaoSede.lsPortugalCont, produtiva);
            e.Sql("INSERT INTO at_pt.contas VALUES ($1, 'segredo')", e.Codigo);
            e.Sql("INSERT INTO ParamsAT VALUES ($1, encode(convert_to($2, 'UTF8'), 'base64'))", e.Codigo, password);
            e.Sql(@"INSERT INTO DocumentosVenda (Documento, TipoDocumento, BensCirculacao, SAFTTipoDocumento) VALUES ('FA', 4, false, 'FT'), ('GR', 3, true, 'GT'), ('SD', 4, false, NULL);
                INSERT INTO SeriesVendas (TipoDoc, Serie, Numerador, DataInicial) VALUES ('FA', 'A', 0, now()), ('GR', 'A', 0, now()), ('SD', 'A', 0, now());
                INSERT INTO Clientes VALUES ('C1', 'Joana', '123456789'), ('C2', 'Sem NIF', NULL)");
            return e;
        }

        public TaxPT TaxPT() => new TaxPT { BusinessPlatform = Erp };
    }
}
