/*
 * Sends a request to the Portuguese tax authority service to disable (finalize) a commercial
 * document series, and turns the reply into a message string that is empty on success.
 * ComunicaFinalizacaoSerie builds a DisableSeriesRequest. It gets the document type from
 * DaTipoDocumentoSerie, the class from DaClasseDocumentoSerie and the id from DaIdSerie, then
 * reads the series' last number and validation code. SetManagerCredentialsSeries supplies the
 * credentials and caches them in the shared fields _strUtilizador and _strPassword.
 * ValidaRespostaMSSeries turns error replies into localized messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Interop.GcpBE900;
using Interop.StdBE900;
using Interop.TteBE900;
using Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest.Models;
using Drarotro.MicroServices.Base;
using Drarotro.MicroServices.Base.Helpers;
using Drarotro.TaxCV.Properties;

namespace Drarotro.TaxCV
{
    public partial class TaxPT : ITaxPT, IDisposable
    {
        #region Métodos Privados

        /// <summary>
        /// Returns "" when the series ends up closed at the authority, otherwise an error text. It
        /// also writes Data, and either Resposta or CodigoAT, on the passed object. When the
        /// authority shows the series was already closed, it may change tipoComunicacao to
        /// Finalizacao or Anulacao.
        /// </summary>
        private string ComunicaFinalizacaoSerie(GcpBESerieComunicacao objSerieComunicacao, ref EnumTipoComunicacao tipoComunicacao)
        {
            // Obter os dados do Proxy definidos
            TTEBEParametrosProxy proxyCredentials = ProxyHelper.ObtemDadosProxyDRAROTRO(BusinessPlatform);

            // Utilizar o TaxAuthorityPortugalManager para comunicar a serie
            using (TaxAuthorityPortugalManager taxAuthorityPortugal = TaxAuthorityPortugal)
            {
                // The instance returned by TaxAuthorityPortugal is disposed when this using block
                // ends. The proxy settings must be on it before the service call.
                taxAuthorityPortugal.Platform = Platform;
                taxAuthorityPortugal.ProxyServer = proxyCredentials.ServidorProxy;
                taxAuthorityPortugal.ProxyPort = proxyCredentials.PortoProxy;
                taxAuthorityPortugal.ProxyUserDomain = proxyCredentials.DominioProxy;
                taxAuthorityPortugal.ProxyUserName = proxyCredentials.UtilizadorProxy;
                taxAuthorityPortugal.ProxyUserPassword = proxyCredentials.PasswordProxy;

                // Obter objeto para comunicar Série
                var request = new DisableSeriesRequest
                {
                    DocumentType = (SeriesDocumentType) Enum.Parse(typeof(SeriesDocumentType),
                        DaTipoDocumentoSerie(objSerieComunicacao.Modulo, objSerieComunicacao.Documento)),
                    Id = DaIdSerie(objSerieComunicacao.Documento, objSerieComunicacao.Serie)
                };
                // Runs after DocumentType is set because the class is derived from it. An unmapped
                // type yields the cast value -1.
                request.DocumentClass = DaClasseDocumentoSerie(request.DocumentType);

                // Obter informação do documento em causa
                object[] campos = new object[] { "Numerador", "CodigoFiscal" };
                // campos names the two attributes to read. It is passed by ref to the platform
                // call.
                StdBECampos atributos = BusinessPlatform.Comercial.Series.DaValorAtributos(objSerieComunicacao.Modulo, objSerieComunicacao.Documento, objSerieComunicacao.Serie, ref campos);
                int ultNumero = BusinessPlatform.DSO.Plat.Utils.FLng(atributos.get_Item("Numerador").Valor);
                string codigoVal = BusinessPlatform.DSO.Plat.Utils.FStr(atributos.get_Item("CodigoFiscal").Valor);

                // Preencher argumentos
                request.Justification = "";
                // A Numerador of 0 is sent as 1, so the request never carries a last number of
                // zero.
                request.LastNumber = ultNumero == 0 ? 1 : ultNumero;
                request.ValidationCode = codigoVal;

                // Credentials are applied after the request is built and before any call to the
                // service.
                SetManagerCredentialsSeries(taxAuthorityPortugal);

                string erro = string.Empty;
                // If ValidaComunicacao rejects the module, nothing is sent and the exception below
                // carries its erro text.
                if (ValidaComunicacao(objSerieComunicacao.Modulo, ref erro))
                {
                    // Blocks synchronously on the async disable call.
                    var resultado = taxAuthorityPortugal.DisableSeriesAsync(request).ConfigureAwait(false).GetAwaiter().GetResult();

                    // The timestamp is set whenever a reply arrives, whether or not it reports
                    // success.
                    objSerieComunicacao.Data = DateTime.Now;

                    // The call counts as successful if any result state has return code "0".
                    if (!resultado.Result.ResultStates.Any(x => x.ReturnCode.Equals("0")))
                    {
                        // Detetar se existem erros relacionados com a Desativação da série
                        if (resultado.Result.ResultStates.Any(x => x.ReturnCode.Equals("33")))
                        {
                            // On code "33" the series' current state is fetched through
                            // DaDadosSerieAT. If that query returns code "0" and the first listed
                            // series is Finalized or Annulled, the outcome is treated as success.
                            var resultSeries = DaDadosSerieAT(objSerieComunicacao, true);
                            if (resultSeries.ResultStates.Any(x => x.ReturnCode.Equals("0")) &&
                                (resultSeries.SeriesList[0].State == SeriesState.Finalized || resultSeries.SeriesList[0].State == SeriesState.Annulled))
                            {
                                if (resultSeries.SeriesList[0].State == SeriesState.Finalized)
                                {
                                    tipoComunicacao = EnumTipoComunicacao.Finalizacao;
                                }
                                else if (resultSeries.SeriesList[0].State == SeriesState.Annulled)
                                {
                                    tipoComunicacao = EnumTipoComunicacao.Anulacao;
                                }

                                objSerieComunicacao.Resposta = "";
                            }
                            else
                            {
                                // The message comes from the original disable reply, not from the
                                // state query.
                                objSerieComunicacao.Resposta = ValidaRespostaMSSeries(resultado.Result.ResultStates);
                            }

                            return objSerieComunicacao.Resposta;
                        }
                        else if (resultado.Result.ResultStates.Any(x => x.ReturnCode.Equals("4005")))
                        {
                            // Code "4005" is treated as a finalized series with no error.
                            tipoComunicacao = EnumTipoComunicacao.Finalizacao;
                            objSerieComunicacao.Resposta = "";
                            return objSerieComunicacao.Resposta;
                        }
                        else
                        {
                            objSerieComunicacao.Resposta = ValidaRespostaMSSeries(resultado.Result.ResultStates);
                            // The exact success text "Série finalizada com sucesso." is mapped to
                            // "", so callers see it as success.
                            objSerieComunicacao.Resposta = objSerieComunicacao.Resposta == "Série finalizada com sucesso." ? "" : objSerieComunicacao.Resposta;
                            return objSerieComunicacao.Resposta;
                        }

                    }
                    else
                    {
                        // On success only the returned validation code is stored. Resposta is left
                        // unchanged.
                        objSerieComunicacao.CodigoAT = resultado.Result.Series.ValidationCode;
                        return "";
                    }
                }
                else
                {
                    // The prefix names ComunicaDesativacaoSerie, not this method, which matters
                    // when searching logs.
                    throw new Exception(string.Format("_BasBSTransacoesSeries.ComunicaDesativacaoSerie {0}", erro));
                }
            }
        }

        /// <summary>
        /// The checks run in order and the first match wins. Either of the two message texts gives
        /// RES_DesativarSerieSemDocsEmitidos, and a ReturnCode containing Client.Authentication
        /// gives the invalid-credentials resource. Otherwise the first state's message is returned,
        /// so an empty list makes First throw.
        /// </summary>
        private string ValidaRespostaMSSeries(IList<SeriesResultState> resultStates)
        {
            if (resultStates.Any(x =>
                x.ReturnMessage.Contains("SIMPLE-TYPE 1: ELEMENT SEQULTIMODOCEMITIDO VALUE '0'")))
            {
                return Resources.RES_DesativarSerieSemDocsEmitidos;
            }
            else if (resultStates.Any(x => x.ReturnMessage.Contains(
                "O valor indicado no Nr. Último Documento emitido deve ser superior ao indicado no início da sequência")))
            {
                return Resources.RES_DesativarSerieSemDocsEmitidos;
            }
            else if (resultStates.Any(x => x.ReturnCode.Contains("Client.Authentication")))
            {
                return Resources.RES_CredenciaisAutenticacaoInvalidas;
            }
            else
            {
                return resultStates.First().ReturnMessage;
            }
        }

        /// <summary>
        /// The user and password are read from the AT parameters only while their fields are empty.
        /// After the first successful call the cached values are reused.
        /// </summary>
        private void SetManagerCredentialsSeries(TaxAuthorityPortugalManager manager)
        {
            if (string.IsNullOrEmpty(_strUtilizador))
            {
                _strUtilizador = BusinessPlatform.TransaccoesElectronicas.ParamsAT.get_UtilizadorSeries();

                if (string.IsNullOrEmpty(_strUtilizador))
                {
                    // Missing series user: throws with localized TTE resource 249.
                    throw new Exception(string.Format("RegistaTransacao {0}", BusinessPlatform.DSO.Plat.Localizacao.DaResStringApl(249, "TTE")));
                }
            }

            if (string.IsNullOrEmpty(_strPassword))
            {
                // The stored series password is decrypted before use.
                _strPassword = BusinessPlatform.DSO.Plat.Criptografia.Descripta(BusinessPlatform.TransaccoesElectronicas.ParamsAT.get_PasswordSeries(), (short)16);

                if (string.IsNullOrEmpty(_strPassword))
                {
                    // Missing or empty password after decryption: throws with localized TTE
                    // resource 248.
                    throw new Exception(string.Format("RegistaTransacao {0}", BusinessPlatform.DSO.Plat.Localizacao.DaResStringApl(248, "TTE")));
                }
            }

            // Both values are known to be non-empty here.
            manager.SetServiceClientCredentials(_strUtilizador, _strPassword);
        }

        /// <summary>
        /// Groups document types into the four series classes SI, MG, WD and PY. For example, NC
        /// maps to SI and RG maps to PY.
        /// </summary>
        private SeriesDocumentClass DaClasseDocumentoSerie(SeriesDocumentType DocumentType)
        {
            SeriesDocumentClass documentClass;

            switch (DocumentType)
            {
                case SeriesDocumentType.FT:
                case SeriesDocumentType.FS:
                case SeriesDocumentType.FR:
                case SeriesDocumentType.ND:
                case SeriesDocumentType.NC:
                    documentClass = SeriesDocumentClass.SI;
                    break;

                case SeriesDocumentType.GR:
                case SeriesDocumentType.GT:
                case SeriesDocumentType.GA:
                case SeriesDocumentType.GC:
                case SeriesDocumentType.GD:
                    documentClass = SeriesDocumentClass.MG;
                    break;

                case SeriesDocumentType.CM:
                case SeriesDocumentType.CC:
                case SeriesDocumentType.FC:
                case SeriesDocumentType.FO:
                case SeriesDocumentType.NE:
                case SeriesDocumentType.OU:
                case SeriesDocumentType.OR:
                case SeriesDocumentType.PF:
                case SeriesDocumentType.RP:
                case SeriesDocumentType.RE:
                case SeriesDocumentType.CS:
                case SeriesDocumentType.LD:
                case SeriesDocumentType.RA:
                    documentClass = SeriesDocumentClass.WD;
                    break;

                case SeriesDocumentType.RC:
                case SeriesDocumentType.RG:
                    documentClass = SeriesDocumentClass.PY;
                    break;

                default:
                    // Types not listed fall through to this cast of -1 rather than throwing.
                    documentClass = (SeriesDocumentClass)(-1);
                    break;
            }

            return documentClass;
        }

        /// <summary>
        /// Overwrites erro only when the message contains the connection-failure text. Any other
        /// message leaves erro as it was.
        /// </summary>
        private void ValidaErroLigacao(string message, ref string erro)
        {
            if (message.Contains("Erro ao conectar ao endereço"))
            {
                erro = Resources.RES_ErroLigacao;
            }
        }

        /// <summary>
        /// Module "V" reads the sales table, "C" the purchases table and "M" the current-accounts
        /// table. Any other module returns "", and Enum.Parse in the caller then throws.
        /// </summary>
        private string DaTipoDocumentoSerie(string Modulo, string Documento)
        {
            string strTipoDocumento = "";

            switch (Modulo)
            {
                case "V":
                    strTipoDocumento = BusinessPlatform.Comercial.TabVendas.DaValorAtributo(Documento, "SAFTTipoDocumento");
                    break;

                case "C":
                    strTipoDocumento = BusinessPlatform.Comercial.TabCompras.DaValorAtributo(Documento, "SAFTTipoDocumento");
                    break;

                case "M":
                    strTipoDocumento = BusinessPlatform.Comercial.TabCCorrentes.DaValorAtributo(Documento, "SAFTTipoDocumento");
                    break;
            }

            return strTipoDocumento;
        }

        /// <summary>
        /// The branch code "000" omits the branch prefix. For example, branch "001", document "FA"
        /// and series "A" give "001.FA.A", while branch "000" gives "FA.A".
        /// </summary>
        private string DaIdSerie(string Documento, string Serie)
        {
            string Filial = BusinessPlatform.Comercial.Filiais.CodigoFilial;

            if (Filial != "000")
            {
                return string.Format("{0}.{1}.{2}", Filial, Documento, Serie);
            }
            else
            {
                return string.Format("{0}.{1}", Documento, Serie);
            }
        }
        #endregion
    }
}
