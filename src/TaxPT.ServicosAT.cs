/*
 * Checks AT series validation codes character by character and asks the Portuguese tax authority
 * for a series' data. DaDadosSerieAT copies proxy settings and credentials onto the
 * TaxAuthorityPortugal manager and builds a GetSeriesRequest from the communication series. It
 * calls the service only if the module may communicate, and rethrows any failure as a plain
 * Exception whose message the credential and connection checks may rewrite.
 * DaSeriesExpiradasNaoFinalizadas reads expired open series from a stored procedure into a new
 * collection.
 */
namespace Drarotro.TaxCV
{
    using Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest.Models;
    using System;
    using System.Linq;
    using Interop.GcpBE900;

    public partial class TaxPT : ITaxPT, IDisposable
    {
        #region Funções auxiliares para aceder aos serviços da AT

        /// <summary>
        /// The caller's code is upper-cased through ref even when it then fails. An empty string
        /// passes, and a null one throws on ToUpper.
        /// </summary>
        public bool ValidaCaracteresCodigoFiscal(ref string codigoFiscal)
        {
            //Para ficar em Maisculas as letras das series
            codigoFiscal = codigoFiscal.ToUpper();

            foreach (var letraCodigoFiscal in codigoFiscal)
            {
                char caracter = letraCodigoFiscal;
                // A copy is passed by ref so the upper-cased character is not written back into
                // the code; the first invalid character ends the check.
                if (!ValidaCaracterCodigoFiscalSerie(ref caracter))
                {
                    return false;
                }
            }

            return true;
        }

        public bool ValidaCaracterCodigoFiscalSerie(ref char caracter)
        {
            //Para não ter de trocar para maiusculas em todos os sitios 
            caracter = char.ToUpper(caracter);

            // Only digits 2 to 9 and the listed letters pass. For example, "AB12" fails at A
            // outside test mode, and fails at 1 in test mode once A is appended.
            var stringAlfanumericaValida = "23456789QWRTYPSDFGHJKLZXCVBNM";

            if (TaxAuthorityPortugal.TestModeAT)
            {
                // adiciona o "A" à stringAlfanumericaValida para efeitos de testes na AT.
                stringAlfanumericaValida += "A";
            }

            // verifica se o caractér se insere dentro da string StringAlfaNumericaValida.
            if (!stringAlfanumericaValida.Contains(caracter))
            {
                return false;
            }

            return true;
        }

        public GetSeriesResult DaDadosSerieAT(GcpBESerieComunicacao objSerieComunicacao, bool aplicaFiltroCodigoFiscal = true)
        {
            try
            {
                // Proxy settings are read from the business platform and applied to the manager
                // before every request.
                var ProxyParams = MicroServices.Base.Helpers.ProxyHelper.ObtemDadosProxyDRAROTRO(BusinessPlatform);

                var taxPortugalManager = TaxAuthorityPortugal;
                taxPortugalManager.Platform = Platform;
                taxPortugalManager.ProxyServer = ProxyParams.ServidorProxy;
                taxPortugalManager.ProxyPort = ProxyParams.PortoProxy;
                taxPortugalManager.ProxyUserDomain = ProxyParams.DominioProxy;
                taxPortugalManager.ProxyUserName = ProxyParams.UtilizadorProxy;
                taxPortugalManager.ProxyUserPassword = ProxyParams.PasswordProxy;

                // Enum.Parse throws if the document-type text is not a SeriesDocumentType name,
                // and the catch below rethrows that as a plain Exception.
                var request = new GetSeriesRequest
                {
                    DocumentType = (SeriesDocumentType)Enum.Parse(typeof(SeriesDocumentType), DaTipoDocumentoSerie(objSerieComunicacao.Modulo, objSerieComunicacao.Documento)),
                    Id = DaIdSerie(objSerieComunicacao.Documento, objSerieComunicacao.Serie)
                };

                // This must come after the initializer because the class is derived from the
                // document type parsed there.
                request.DocumentClass = DaClasseDocumentoSerie(request.DocumentType.Value);

                // With the filter off, the request carries no validation code, only the document
                // type, class and id.
                if (aplicaFiltroCodigoFiscal)
                {
                    request.ValidationCode = objSerieComunicacao.CodigoAT;
                }

                SetManagerCredentialsSeries(taxPortugalManager);

                var erro = string.Empty;

                // The AT is called only when ValidaComunicacao accepts the module; otherwise erro
                // holds its reason and is thrown.
                if (ValidaComunicacao(objSerieComunicacao.Modulo, ref erro))
                {
                    // Blocks until the async call completes, and ConfigureAwait(false) keeps the
                    // continuation off the caller's context.
                    var result = taxPortugalManager.GetSeriesAsync(request).ConfigureAwait(false).GetAwaiter().GetResult();

                    return result.Result;
                }
                else
                {
                    throw new Exception($"_BasBSTransacoesSeries.ComunicaDesativacaoSerie {erro}");
                }
            }
            catch (Exception e)
            {
                // Uses the inner exception's message when there is one, otherwise the outer one.
                var error = e.InnerException?.Message ?? e.Message;

                // The credential check may rewrite error, and the connection check runs only when
                // it returns true. Both inspect the outer message, not error.
                if (ValidaRespostaCredenciais(e.Message, ref error))
                {
                    ValidaErroLigacao(e.Message, ref error);
                }

                // Only the message is kept; the caught exception is not attached as inner.
                throw new Exception(error);
            }
        }

        /// <summary>
        /// Retorna as séries expiradas que estão em aberto
        /// </summary>
        /// <returns></returns>
        public GcpBESeriesComunicacao DaSeriesExpiradasNaoFinalizadas()
        {
            var seriesExpiradas = new GcpBESeriesComunicacao();
            var plataformaERP = this.BusinessPlatform;
            Interop.StdBE900.StdBELista situacoes;
            string procedimentoSQL = "GCP_ListaSeriesComunicacaoExpiradas";
            Interop.StdBE900.StdBECampos parametros = null;
            // The stored procedure is called with null parameters.
            situacoes = plataformaERP.ConsultaSP(ref procedimentoSQL, ref parametros);

            // A null or empty result yields an empty collection.
            if (situacoes != null && !situacoes.Vazia())
            {
                while (!situacoes.NoFim())
                {
                    // Each entry gets a newly generated GUID rather than an id from the row. Text
                    // fields go through FStr, and EstadoComunicacao goes through FLng before being
                    // cast to the enum.
                    var seriesComunicacao = new GcpBESerieComunicacao
                    {
                        ID = plataformaERP.DSO.Plat.FuncoesGlobais.CriaGuid(true),
                        Modulo = plataformaERP.DSO.Plat.Utils.FStr(situacoes.Valor("Modulo")),
                        Serie = plataformaERP.DSO.Plat.Utils.FStr(situacoes.Valor("Serie")),
                        Documento = plataformaERP.DSO.Plat.Utils.FStr(situacoes.Valor("TipoDoc")),
                        CodigoAT = plataformaERP.DSO.Plat.Utils.FStr(situacoes.Valor("CodigoFiscal")),
                        EstadoComunicacao = (EnumEstadoComunicacao)plataformaERP.DSO.Plat.Utils.FLng(situacoes.Valor("EstadoComunicacao"))
                    };

                    seriesExpiradas.Insere(seriesComunicacao);

                    // Advancing is what lets NoFim eventually become true and end the loop.
                    situacoes.Seguinte();
                }
            }

            return seriesExpiradas;
        }
        #endregion
    }
}
