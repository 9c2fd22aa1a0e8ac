using Interop.ErpBS900;
using Interop.GcpBE900;
using Interop.StdPlatBS900;
using System;
using System.Runtime.InteropServices;

namespace Drarotro.TaxCV
{
    /// <summary>
    /// Faturação Certificada Cabo Verde
    /// </summary>
    [ComVisible(true)]
    [Guid("BE5C424F-014F-423B-818B-A2C9B29BAB14")]
    public interface ITaxCV
    {
        /// <summary>
        /// Plataforma de Bussiness da instância atual
        /// </summary>
        [DispId(1)]
        ErpBS BusinessPlatform { get; set; }

        /// <summary>
        /// Plataforma Std da instância atual
        /// </summary>  
        [DispId(2)]
        StdPlatBS Platform { get; set; }

        /// <summary>
        /// GetSet de utilização do modo ClientSecret na comunicação com o
        /// serviço de Validação e Certificação de Faturação de Cabo Verde
        /// </summary>      
        [DispId(26)]
        string CVTaxAutority_ClientSecret { get; set; }

        /// <summary>
        /// Verifica se o serviço de autenticação está disponível
        /// </summary>
        [DispId(3)]
        bool ServiceAuthenticated();
        
        /// <summary>
        /// Verifica os tokens de autenticação
        /// </summary>
        [DispId(4)]
        bool CheckTokens();

        /// <summary>
        /// Proxy actualmente em uso na comunicação de invocação dos serviços  Rest da Drarotro
        /// </summary>  
        /// <remarks>
        /// Proxy será considerado para comunicação com serviços Cloud, Microserviços Navigator e de Certificação de Faturação
        /// </remarks>
        [DispId(5)]
        bool UseProxy { get; set; }

        #region Maquinas Fiscais [6-10, 24-25]  
        /// <summary>
        /// Consultar quantidade de series de uma série LED num determinado módulo
        /// </summary>
        [DispId(6)]
        int SeriesMaquinasFiscaisDaLED(string modulo, string tipoDocumento, string codigo);

        /// <summary>
        /// Validar no Packaging o utilizador da aplicação que solicita a operação
        /// </summary>
        [DispId(25)]
        bool SeriesMaquinasFiscaisValidaAplicacaoTerceira(string modulo, string tipoDocumento, string serie);

        /// <summary>
        /// Método ainda em uso pela Package (TAT)
        /// </summary>
        [DispId(7)]
        bool SeriesMaquinasFiscaisExisteSerieLEDRegistada(string id, string TipoDocumento, string Codigo, int LED);

        /// <summary>
        /// Validar se a Série  é única
        /// </summary>
        [DispId(8)]
        bool SeriesMaquinasFiscaisExisteSerieLED(string Codigo, int LED);

        /// <summary>
        /// Método que  é utilizado pelas Regras de Negócio na introdução de séries
        /// </summary>
        [DispId(9)]
        bool SeriesMaquinasFiscaisExiste(string Codigo);

        /// <summary>
        /// Obter os locais de emissão de uma conta bancária através da consulta aos serviços da autoridade tributária
        /// </summary>       
        [DispId(10)]
        GcpBESeriesMaquinasFiscais SeriesMaquinasFiscaisDevolveLocaisEmissaoCaboVerdeWS();

        /// <summary>
        /// utilizado na criação da série
        /// </summary>
        [DispId(24)]
        string SeriesMaquinasFiscaisDaValorAtributo(string Codigo, int LED, string strAtributo);
        #endregion

        #region Vendas  [11-17]      
        /// <summary>
        /// Existem documentos certificados por tipo de documento e serie?
        /// </summary>
        [DispId(11)]
        bool TabVendasExistemDocumentosCertificados(string TipoDoc, string Serie);

        /// <summary>
        /// Cancelar o numerador de um documento de venda certificado
        /// </summary>      
        [DispId(12)]
        bool VendasCancelarNumeradorDocumentoATCaboVerde(string ID, string motivo, string observacoes, ref string strAvisos);

        /// <summary>
        /// Deve ser utilizado antes de tornar operacional uma série certificada ANTERIOR À COMUNICAÇÃO DO SEU TERMO
        /// </summary>    
        [DispId(13)]
        bool VendasReenviarDocumentoATCaboVerde(GcpBEDocumentoVenda DocumentoVenda, string Motivo, string DescricaoMotivo, ref string Avisos, GcpBETabVenda TabVendas = null);

        /// <summary>
        /// Cancelar um documento de venda certificado
        /// </summary>   
        [DispId(14)]
        bool VendasCancelarDocumentoATCaboVerde(string ID, string motivo, string observacoes, ref string strAvisos);

        /// <summary>
        /// Método que cria a String XML do documento a ser enviado para as Finanças
        /// </summary>
        [DispId(15)]
        string VendasDaXMLDocumentoATCaboVerde(GcpBEDocumentoVenda DocumentoVenda);

        /// <summary>
        /// Efectua o registo do Documento nas Finanças
        /// </summary>
        [DispId(16)]
        bool VendasRegistarDocumentoATCaboVerde(GcpBEDocumentoVenda DocumentoVenda, string Motivo, string DescricaoMotivo, bool reenvio, ref string Erros, GcpBETabVenda TabVendas = null);

        /// <summary>
        /// Documento DeveSerLancadoMaquinasFiscaisCaboVerde
        /// </summary>        
        [DispId(17)]
        bool VendasValidaEdicaoDocumentoMaquinasFiscais(string ID);
        #endregion

        #region Liquidação [18-23]
        /// <summary>
        /// Cancelar o numerador do documento de Liquidação
        /// </summary>
        [DispId(18)]
        bool LiquidacoesCancelarNumeradorDocumentoATCaboVerde(string filial, string tipoDocumento, string serie, int numeroDocumento, string motivoAnulacao, string descricaoMotivo, ref string avisos);

        /// <summary>
        /// Cancelar o Documento de Liquidação
        /// </summary> 
        [DispId(19)]
        bool LiquidacoesCancelarDocumentoATCaboVerde(string filial, string tipoDocumento, string serie, int numeroDocumento, string motivoAnulacao, string descricaoMotivo, ref string avisos);

        /// <summary>
        /// Carregar dados no objecto GcpBELinhasLiqDetalhe
        /// </summary>   
        [DispId(20)]
        GcpBELinhasLiqDetalhe LiquidacoesCarregaDadosDetalhe(string strModulo, string strFilial, string strTipoDoc, string strSerie, int lngNumDoc, string IdLinhaDoc, string MoedaLiquidacao, double dblCambioActual = -1, double dblCambioEsp = -1);

        /// <summary>
        /// Dá o XML para envio do documento de Liquidação para a AT
        /// </summary>     
        [DispId(21)]
        string LiquidacoesDaXMLDocumentoATCaboVerde(GcpBEDocumentoLiq document);

        /// <summary>
        /// Registo do documento de Liquidação
        /// </summary>
        [DispId(22)]
        bool LiquidacoesRegistarDocumentoATCaboVerde(GcpBEDocumentoLiq DocumentoLiq, string Motivo, string DescricaoMotivo, ref string Avisos);

        /// <summary>
        /// Permite validar a actualização dos Doc. de Liquidação (validar editar e pagar) em Cabo Verde, verificando também os documentos no registo
        /// </summary>    
        [DispId(23)]
        bool LiquidacoesValidaActualizacaoCaboVerde(GcpBEDocumentoLiq DocumentoLiq, ref string StrErro, bool ViaRegisto = false);

        #endregion       

        /// <summary>
        /// Obtém o nome fiscal de um contribuinte
        /// </summary>
        [DispId(27)]
        string DaNomeFiscal(int taxId, string name = "", string type = "");
    }
}
