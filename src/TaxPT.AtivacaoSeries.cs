/*
 * Registers a commercial document series with the Portugal tax authority and records the outcome
 * on the series communication object. Series attributes are read from the business platform and
 * turned into a registration request, which is sent synchronously through a proxy-configured
 * manager. A successful reply stores the validation code. A 4001 reply triggers a lookup of the
 * series already held remotely, whose state picks the communication type. Any other failure stores
 * the reply text.
 */
using System;
using Interop.GcpBE900;
using Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest.Models;
using Drarotro.MicroServices.Base;
using Drarotro.MicroServices.Base.Helpers;
using System.Linq;

namespace Drarotro.TaxCV
{
    public partial class TaxPT : ITaxPT, IDisposable
    {
        #region Métodos privados

        #region Séries

        /// <summary>
        /// Both parameters are ref, so the caller sees the updated CodigoAT, Data, Resposta or
        /// NumeradorInicial and any changed communication type. It returns an empty string on
        /// success and the error text otherwise.
        /// </summary>
        private string ComunicaAtivacaoSerie(ref GcpBESerieComunicacao objSerieComunicacao, ref EnumTipoComunicacao tipoComunicacao)
        {
            var objProxyDRAROTRO = ProxyHelper.ObtemDadosProxyDRAROTRO(BusinessPlatform);
            // The using block disposes the manager when the method returns or throws, including on
            // the exception at the end.
            using (TaxAuthorityPortugalManager mgr = TaxAuthorityPortugal)
            {
                mgr.Platform = this.Platform;
                mgr.ProxyServer = objProxyDRAROTRO.ServidorProxy;
                mgr.ProxyPort = objProxyDRAROTRO.PortoProxy;
                mgr.ProxyUserDomain = objProxyDRAROTRO.DominioProxy;
                mgr.ProxyUserName = objProxyDRAROTRO.UtilizadorProxy;
                mgr.ProxyUserPassword = objProxyDRAROTRO.PasswordProxy;
                var request = new RegisterSeriesRequest();
                var tipoDocumento = DaTipoDocumentoSerie(objSerieComunicacao.Modulo, objSerieComunicacao.Documento);
                // Enum.Parse throws if the type string does not match a SeriesDocumentType name.
                request.DocumentType = (SeriesDocumentType)Enum.Parse(typeof(SeriesDocumentType), tipoDocumento);
                request.Id = DaIdSerie(objSerieComunicacao.Documento, objSerieComunicacao.Serie);
                request.DocumentClass = DaClasseDocumentoSerie(request.DocumentType);
                var dadosSerie = BusinessPlatform.Comercial.Series.DaValorAtributos(objSerieComunicacao.Modulo, objSerieComunicacao.Documento, objSerieComunicacao.Serie, "DataInicial", "Numerador", "Origem");
                DateTime startDate = BusinessPlatform.DSO.Plat.Utils.FData(dadosSerie["DataInicial"].Valor);
                int startNumber = BusinessPlatform.DSO.Plat.Utils.FLng(dadosSerie["Numerador"].Valor);
                int origem = BusinessPlatform.DSO.Plat.Utils.FLng(dadosSerie["Origem"].Valor);
                // A start date already in the past is replaced by the current time. For example, a
                // DataInicial of yesterday is sent as now, while a future date is sent unchanged.
                request.StartDate = startDate < DateTime.Now ? DateTime.Now : startDate;
                // A numerator of 0 is sent as 1, and any other value is sent as is.
                request.StartNumber = startNumber == 0 ? 1 : startNumber;
                // Origin 0 gives Manual and origins 2 and 3 give SelfBilling. Any other origin
                // leaves Type as the request's default.
                switch (origem)
                {
                    case 0:
                        request.Type = SeriesType.Manual;
                        break;
                    case 2:
                    case 3:
                        request.Type = SeriesType.SelfBilling;
                        break;
                }
                request.CertificationNumber = BusinessPlatform.Comercial.SaftExportacoes.DaIDCertificadoActual();
                SetManagerCredentialsSeries(mgr);
                string retorno = string.Empty;
                if (ValidaComunicacao(objSerieComunicacao.Modulo, ref retorno))
                {
                    // The async call is blocked on synchronously. ConfigureAwait(false) keeps the
                    // continuation off any captured synchronization context.
                    var createSeriesResponse = mgr.RegisterSeriesAsync(request).ConfigureAwait(false).GetAwaiter().GetResult();
                    // The communication date is stamped once a reply arrives, whatever the
                    // outcome.
                    objSerieComunicacao.Data = DateTime.Now;
                    if (!createSeriesResponse.Result.ResultStates.Any(x => x.ReturnCode.Equals("0")))
                    {
                        if (createSeriesResponse.Result.ResultStates.Any(x => x.ReturnCode.Equals("4001")))
                        {
                            // Looks up the series already known to the tax authority and reads
                            // only its first entry.
                            var resultSeries = DaDadosSerieAT(objSerieComunicacao, false);

                            if (resultSeries.ResultStates.Any(x => x.ReturnCode.Equals("0")))
                            {
                                if (resultSeries.SeriesList[0].State == SeriesState.Approved)
                                {
                                    objSerieComunicacao.CodigoAT = resultSeries.SeriesList[0].ValidationCode;
                                    tipoComunicacao = EnumTipoComunicacao.Ativacao;
                                }
                                else if (resultSeries.SeriesList[0].State == SeriesState.ToCancel)
                                {
                                    objSerieComunicacao.CodigoAT = resultSeries.SeriesList[0].ValidationCode;
                                    tipoComunicacao = EnumTipoComunicacao.Anulacao;
                                }
                                else if (resultSeries.SeriesList[0].State == SeriesState.ToClose)
                                {
                                    objSerieComunicacao.CodigoAT = resultSeries.SeriesList[0].ValidationCode;
                                    tipoComunicacao = EnumTipoComunicacao.Finalizacao;
                                }
                                // If the remote state is none of the three handled states,
                                // CodigoAT and tipoComunicacao stay unchanged but the call still
                                // counts as successful.
                                retorno = "";
                            }
                            else
                            {
                                // When the lookup also fails, the stored message comes from the
                                // registration reply, not from the lookup.
                                objSerieComunicacao.Resposta = ValidaRespostaMSSeries(createSeriesResponse.Result.ResultStates);
                                retorno = objSerieComunicacao.Resposta;
                            }
                        }
                        else
                        {
                            objSerieComunicacao.Resposta = ValidaRespostaMSSeries(createSeriesResponse.Result.ResultStates);
                            retorno = objSerieComunicacao.Resposta;
                        }
                    }
                    else
                    {

                        objSerieComunicacao.CodigoAT = createSeriesResponse.Result.Series.ValidationCode;
                        // The numerator actually sent, after the 0-to-1 adjustment, is saved back.
                        objSerieComunicacao.NumeradorInicial = request.StartNumber;
                        retorno = "";
                    }
                    return retorno;
                }
                // This is reached only when ValidaComunicacao rejects the module, and the message
                // carries the text it wrote into retorno.
                throw new Exception($"_BasBSTransacoesSeries.ComunicaAtivacaoSerie {retorno}");
            }
        }

        #endregion

        #endregion
    }
}
