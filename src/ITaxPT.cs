using Interop.ErpBS900;
using Interop.GcpBE900;
using Interop.StdBE900;
using Interop.StdPlatBS900;
using Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest.Models;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Drarotro.TaxCV
{
    /// <summary>
    /// COM clients locate this interface through this Guid. Changing it, or reordering or
    /// renumbering the DispIds below, breaks callers that are already registered.
    /// </summary>
    [ComVisible(true)]
    [Guid("AE5C424F-014F-423B-818B-A2C9B29BAB15")]
    public interface ITaxPT
    {
        /// <summary>
        /// DispIds 1 and 2 mirror ITaxCV, so late-bound callers can set the platforms the same way
        /// on either interface.
        /// </summary>
        [DispId(1)]
        ErpBS BusinessPlatform { get; set; }

        [DispId(2)]
        StdPlatBS Platform { get; set; }

        /// <summary>
        /// This property is read-only, so COM clients can only query it and never set it.
        /// </summary>
        [DispId(3)]
        bool SeriesServiceAvailable { get; }

        /// <summary>
        /// Comunicação da anulação de séries validadas à Autoridade Tributária
        /// </summary>
        [DispId(4)]
        GcpBESeriesComunicacao ComunicaAnulacaoSeriesAT(GcpBESeriesComunicacao objSeriesComunicacao, bool decNaoEmissao);

        /// <summary>
        /// Comunicação da ativação de séries à Autoridade Tributária
        /// </summary>
        [DispId(5)]
        GcpBESeriesComunicacao ComunicaAtivacaoSeriesAT(GcpBESeriesComunicacao objSeriesComunicacao, bool comunicacaoManual);

        /// <summary>
        /// Comunicação da finalização de uma série à Autoridade Tributária
        /// </summary>
        [DispId(6)]
        GcpBESeriesComunicacao ComunicaFinalizacaoSeriesAT(GcpBESeriesComunicacao objSeriesComunicacao);

        /// <summary>
        /// Lista os documentos comunicados através do serviço
        /// </summary>
        /// <param name="estado">Estado do documento comunicado que se pretende listar (Validado|Válidado com Inconsistências|Não Válidado)</param>
        /// <param name="dataInicial">Data Inicial</param>
        /// <param name="dataFinal">Data Final</param>
        /// <param name="EstadoComunicacao">Estado de comunicação (-1:Todas, 0:Á comunicar, 1:Á espera de resposta, 5:A ignorar, 7:Comunicado com sucesso, 9:Não Comunicado)</param>
        /// <param name="Serie">Pesquisa por série</param>
        /// <param name="TipoDocumento">Pesquisa por tipo de documento</param>
        /// <param name="Modulo">Pesquisa por modulo</param>
        /// <param name="CamposSelect">Campos pelos quais pretende criar o índice LNIDX</param>
        /// <returns>Lista de documentos em estado de comunicação</returns>
        [DispId(7)]
        StdBELista ListaSeriesComunicacao(int estado, DateTime dataInicial, DateTime dataFinal, int EstadoComunicacao,
            string Serie, string TipoDocumento, string Modulo, string CamposSelect);

        /// <summary>
        /// Invoca o serviço de validação da série
        /// </summary>
        /// <param name="serie">Código da série</param>
        /// <param name="modulo">CM | GC | TE </param>
        /// <param name="tipoDocumento">Tipo de documento</param>
        /// <returns></returns>
        [DispId(8)]
        bool ValidaSerieDocumento(string serie, string modulo, string tipoDocumento);

        /// <summary>
        /// Valida os caracetes do código fiscal do cliente/fornecedor
        /// </summary>
        /// <param name="codigoFiscal">Código fiscal a validar</param>
        /// <returns></returns>
        [DispId(9)]
        bool ValidaCaracteresCodigoFiscal(ref string codigoFiscal);

        /// <summary>
        /// Valida os caracetes do caracter de uma série
        /// </summary>
        /// <param name="caracter">Caracter a validar</param>
        /// <returns></returns>
        [DispId(10)]
        bool ValidaCaracterCodigoFiscalSerie(ref char caracter);

        /// <summary>
        /// Pesquisa séries com o final de validade atingido e que ainda não foram Finalizadas na AT
        /// </summary>
        /// <returns></returns>
        [DispId(11)]
        GcpBESeriesComunicacao DaSeriesExpiradasNaoFinalizadas();

        /// <summary>
        /// This is the only asynchronous member. It returns a Task instead of a plain COM-friendly
        /// result.
        /// </summary>
        [DispId(12)]
        Task<DispatchResponse> RegisterDispatchAsync(DispatchRequest request);

        /// <summary>
        /// This overload identifies the transaction by branch, module, document type, series and
        /// number. EnviaTransacaoID takes the transaction id instead.
        /// </summary>
        [DispId(13)]
        void EnviaTransacao(string strFilial, string strModulo, string strTipoDoc, string strSerieDoc, string strNumDoc, Interop.TteBE900.TTEATTipoComunicacao tipoComunicacao);

        [DispId(14)]
        void EnviaTransacaoID(string strIdTrans);

        /// <summary>
        /// objDoc is typed as Object, so the document of any module can be passed. strModulo is
        /// what tells them apart.
        /// </summary>
        [DispId(15)]
        string RegistaTransacao(string strModulo, Object objDoc, Interop.TteBE900.TTEATTipoComunicacao tipoComunicacao);

        /// <summary>
        /// This takes the same key as EnviaTransacao and returns the transaction id, which the
        /// ID-based send and resend methods expect.
        /// </summary>
        [DispId(16)]
        string DaIDTransacao(string strFilial, string strModulo, string strTipoDoc, string strSerieDoc, string strNumDoc, Interop.TteBE900.TTEATTipoComunicacao tipoComunicacao);

        [DispId(17)]
        void ReenviaTransacaoID(string strIdTrans);

        [DispId(18)]
        void ReenviaTransacao(string strFilial, string strModulo, string strTipoDoc, string strSerieDoc, string strNumDoc, Interop.TteBE900.TTEATTipoComunicacao tipoComunicacao);

        /// <summary>
        /// On return, message can hold text for the caller, because it is passed by reference.
        /// </summary>
        [DispId(19)]
        bool ValidateXMLGeneration(string documentType, string documentEntity, ref string message);

        /// <summary>
        /// This uses DispId 20 here, while its counterpart in ITaxCV uses 26. The numbers belong to
        /// each interface separately.
        /// </summary>
        [DispId(20)]
        string TaxAutority_ClientSecret { get; set; }        
    }
}

namespace Interop.TteBE900
{
    /// <summary>
    /// The Guid and TypeIdentifier let the runtime treat this local enum as equivalent to the one
    /// in the TteBE900 type library. Both the scope identifier and the full name must match that
    /// library exactly, or calls passing this enum will not bind.
    /// </summary>
    [System.Runtime.InteropServices.Guid("5F116EE9-8100-4A88-B1F9-8820C76B5E84")]
    [System.Runtime.InteropServices.TypeIdentifier("257F3BFE-7095-492B-986D-152BE7A1FA8B", "Interop.TteBE900.TTEATTipoComunicacao")]
    public enum TTEATTipoComunicacao
    {
        /// <summary>
        /// These numeric values cross the COM boundary as plain integers. They must stay equal to
        /// the type library's values, so never renumber them.
        /// </summary>
        Registo = 0,
        AlteracaoEstado = 1,
    }
}
