// Replacement for the maker's base library: the Portuguese authority manager, the documents'
// transactions (TransacoesAT in the host database), the fiscal-machine series reader, the proxy,
// constants and currency helpers, and the rounding function of the maker's support library.
using System;
using System.Threading.Tasks;
using Interop.ErpBS900;
using Interop.StdPlatBS900;
using Interop.TteBE900;
using Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest;
using Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest.Models;

namespace Drarotro.MicroServices.Base
{
    /// <summary>The client of the Portuguese tax authority for one company.</summary>
    public class TaxAuthorityPortugalManager : IDisposable
    {
        private string utilizador;
        private string password;

        public ErpBS BusinessPlatform { get; set; }
        public StdPlatBS Platform { get; set; }
        public string ProxyServer { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUserDomain { get; set; }
        public string ProxyUserName { get; set; }
        public string ProxyUserPassword { get; set; }

        /// <summary>Against the authority's test environment, where series codes may also hold 'A'.</summary>
        public bool TestModeAT { get; set; }

        public bool SeriesServiceAvailable { get; set; }

        public void SetServiceClientCredentials(string utilizador, string password)
        {
            this.utilizador = utilizador;
            this.password = password;
        }

        /// <summary>Without credentials of its own, the manager uses the series account of the host's ParamsAT.</summary>
        internal PortugalTaxAuthority Autoridade()
        {
            var parametros = BusinessPlatform.TransaccoesElectronicas.ParamsAT;
            return new PortugalTaxAuthority(BusinessPlatform.Db, utilizador ?? parametros.get_UtilizadorSeries(),
                password ?? BusinessPlatform.DSO.Plat.Descripta(parametros.get_PasswordSeries(), 16));
        }

        private static Task<ServiceResponse<T>> Resposta<T>(T resultado) => Task.FromResult(new ServiceResponse<T> { Result = resultado });

        public Task<ServiceResponse<GetSeriesResult>> GetSeriesAsync(GetSeriesRequest pedido) => Resposta(Autoridade().Consulta(pedido));

        public Task<ServiceResponse<SeriesResult>> RegisterSeriesAsync(RegisterSeriesRequest pedido) => Resposta(Autoridade().Regista(pedido));

        public Task<ServiceResponse<SeriesResult>> UnregisterSeriesAsync(UnregisterSeriesRequest pedido) => Resposta(Autoridade().Anula(pedido));

        public Task<ServiceResponse<SeriesResult>> DisableSeriesAsync(DisableSeriesRequest pedido) => Resposta(Autoridade().Finaliza(pedido));

        public Task<DispatchResponse> RegisterDispatchAsync(DispatchRequest pedido) => Task.FromResult(Autoridade().RegistaGuia(pedido));

        /// <summary>
        /// The XML of a document can be generated when its sales document type has a fiscal (SAF-T)
        /// type the authority knows and its customer has a tax id; message gets what is missing.
        /// </summary>
        public bool ValidateXMLGeneration(string documentType, string documentEntity, ref string message)
        {
            string tipoFiscal = BusinessPlatform.Comercial.TabVendas.DaValorAtributo(documentType, "SAFTTipoDocumento");
            string contribuinte = BusinessPlatform.Db.Scalar("SELECT NumContrib FROM Clientes WHERE Cliente = $1", documentEntity);
            bool valido = true;
            if (!Enum.IsDefined(typeof(SeriesDocumentType), tipoFiscal ?? ""))
            {
                message += $"O tipo de documento {documentType} não tem uma designação fiscal válida." + Environment.NewLine;
                valido = false;
            }
            if (string.IsNullOrWhiteSpace(contribuinte))
            {
                message += $"A entidade {documentEntity} não tem número de contribuinte." + Environment.NewLine;
                valido = false;
            }
            return valido;
        }

        /// <summary>The project disposes this shared manager and goes on using it: nothing is released.</summary>
        public void Dispose() { }
    }
}

namespace Drarotro.MicroServices.Base.Helpers
{
    public static class ProxyHelper
    {
        /// <summary>The proxy settings kept in the host's table ParametrosProxy; empty when none.</summary>
        public static TTEBEParametrosProxy ObtemDadosProxyDRAROTRO(ErpBS erp)
        {
            var l = erp.Db.Query("SELECT ServidorProxy, PortoProxy, DominioProxy, UtilizadorProxy, PasswordProxy FROM ParametrosProxy");
            return l.Vazia() ? new TTEBEParametrosProxy() : new TTEBEParametrosProxy
            {
                ServidorProxy = l.Valor("ServidorProxy"), PortoProxy = l.Valor("PortoProxy") ?? 0, DominioProxy = l.Valor("DominioProxy"),
                UtilizadorProxy = l.Valor("UtilizadorProxy"), PasswordProxy = erp.DSO.Plat.Descripta(l.Valor("PasswordProxy"), 16)
            };
        }
    }

    public static class ConstantsHelper
    {
        public enum enuEstadoComunicacaoMaquinasFiscais { Valido = 1 }

        public enum MOEDASTipoArred { Arred_Total }

        /// <summary>Marks an original document reference that is not available.</summary>
        public const string RefDocOriginal_ND = "N/D";

        public const string MotivosFiscais_DebitoDespesas = "9";
    }

    public static class FunctionsHelper
    {
        /// <summary>A value in the document's currency to the base currency (CambioMBase: base units for one unit); totals to two decimals.</summary>
        public static double TransfMOrigMBase(double valor, double cambio, double cambioMBase, ConstantsHelper.MOEDASTipoArred tipoArredondamento)
        {
            return DrarotroSupportNetSupport.PInvoke.SafeNative.u2lpri.Arredonda(valor * cambioMBase, 2);
        }
    }
}

namespace Drarotro.MicroServices.Base.DS
{
    public static class BasDSSeriesMaquinasFiscais
    {
        /// <summary>The LED of the fiscal-machine series of a series; -1 when it has none.</summary>
        public static int DaLED(ErpBS erp, string modulo, string tipoDocumento, string serie)
        {
            return erp.Db.Scalar($"SELECT f.LED FROM {ErpBS.TabelaSeries(modulo)} s JOIN SeriesMaquinasFiscais f ON f.Id = s.IdSerieMaquinasFiscais WHERE s.TipoDoc = $1 AND s.Serie = $2",
                tipoDocumento, serie) ?? -1;
        }

        public static string DaValorAtributo(ErpBS erp, string codigo, int led, string atributo)
        {
            return erp.DSO.Plat.FStr(erp.Db.Scalar($"SELECT {atributo} FROM SeriesMaquinasFiscais WHERE Codigo = $1 AND LED = $2", codigo, led));
        }
    }
}

namespace Drarotro.MicroServices.Base.BS
{
    /// <summary>
    /// The documents' communications to the Portuguese authority, one per document and
    /// communication type, in the host's table TransacoesAT (EstadoComunicacao 0 to send, 7 sent, 9 refused).
    /// </summary>
    public class BasBSTransacoesAT : IDisposable
    {
        private readonly ErpBS erp;
        private readonly TaxAuthorityPortugalManager manager;

        public BasBSTransacoesAT(ErpBS erp, StdPlatBS plataforma, TaxAuthorityPortugalManager manager)
        {
            this.erp = erp;
            this.manager = manager;
        }

        /// <summary>Adds the transaction of the document (any document with Filial, Tipodoc, Serie and NumDoc); an existing one keeps its id.</summary>
        public string RegistaTransacao(string modulo, dynamic documento, Enum tipoComunicacao)
        {
            return erp.Db.Scalar("INSERT INTO TransacoesAT (Id, Filial, Modulo, TipoDoc, Serie, NumDoc, TipoComunicacao, Data) VALUES ($1, $2, $3, $4, $5, $6, $7, $8) " +
                "ON CONFLICT (Filial, Modulo, TipoDoc, Serie, NumDoc, TipoComunicacao) DO UPDATE SET Data = TransacoesAT.Data RETURNING Id",
                Guid.NewGuid().ToString(), (string)documento.Filial, modulo, (string)documento.Tipodoc, (string)documento.Serie,
                (string)Convert.ToString(documento.NumDoc), Convert.ToInt32(tipoComunicacao), DateTime.Now);
        }

        public string DaIDTransacao(string filial, string modulo, string tipoDoc, string serie, string numDoc, Enum tipoComunicacao)
        {
            return erp.Db.Scalar("SELECT Id FROM TransacoesAT WHERE Filial = $1 AND Modulo = $2 AND TipoDoc = $3 AND Serie = $4 AND NumDoc = $5 AND TipoComunicacao = $6",
                filial, modulo, tipoDoc, serie, numDoc, Convert.ToInt32(tipoComunicacao)) ?? "";
        }

        public void EnviaTransacaoID(string id) => Envia(id, false);

        public void ReenviaTransacaoID(string id) => Envia(id, true);

        /// <summary>A send takes a transaction still to send, a resend one that was not accepted; the answer or the refusal is stored.</summary>
        private void Envia(string id, bool reenvio)
        {
            var t = erp.Db.Query("SELECT Filial, Modulo, TipoDoc, Serie, NumDoc, TipoComunicacao, EstadoComunicacao FROM TransacoesAT WHERE Id = $1", id);
            if (t.Vazia())
                throw new Exception($"A transação {id} não existe.");
            int estado = t.Valor("EstadoComunicacao");
            if (estado == 7)
                throw new Exception($"A transação {id} já foi comunicada com sucesso.");
            if (!reenvio && estado != 0)
                throw new Exception($"A transação {id} já foi enviada; use o reenvio.");
            string chave = $"{t.Valor("Modulo")}|{t.Valor("Filial")}|{t.Valor("TipoDoc")}|{t.Valor("Serie")}|{t.Valor("NumDoc")}";
            try
            {
                string codigo = manager.Autoridade().ComunicaDocumento(chave, (int)t.Valor("TipoComunicacao"));
                erp.Db.Execute("UPDATE TransacoesAT SET EstadoComunicacao = 7, Estado = 0, CodigoAT = $2, Resposta = $3, Data = $4 WHERE Id = $1",
                    id, codigo, "Documento comunicado com sucesso.", DateTime.Now);
            }
            catch (Exception ex)
            {
                erp.Db.Execute("UPDATE TransacoesAT SET EstadoComunicacao = 9, Estado = 2, Resposta = $2, Data = $3 WHERE Id = $1", id, ex.Message, DateTime.Now);
            }
        }

        public void Dispose() { }
    }
}

namespace DrarotroSupportNetSupport.PInvoke.SafeNative
{
    public static class u2lpri
    {
        public static double Arredonda(double valor, short casasDecimais) => Math.Round(valor, casasDecimais, MidpointRounding.AwayFromZero);
    }
}
