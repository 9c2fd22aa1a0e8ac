/*
 * Handles annulment of a document series with the Portuguese tax authority: it checks whether a
 * series may be annulled, sends the unregister request, and records the outcome on the series
 * attributes. ValidaAnulacaoSerie looks up the series' communication state and uses
 * ExistemDocumentosComATCUD to block series that already have documents carrying an ATCUD.
 * ComunicaAnulacaoSerie sends an UnregisterSeriesRequest through the TaxAuthorityPortugal manager
 * and fills Data, Resposta and CodigoAT on the passed GcpBESerieComunicacao. It returns an empty
 * string on success. That matches the empty-error branch of GravaComunicacaoSerie, which persists
 * either the new state or only the error description.
 */
namespace Drarotro.TaxCV
{
    #region Usings

    using System;
    using Drarotro.MicroServices.Base;
    using System.Linq;
    using Drarotro.MicroServices.Base.Helpers;
    using Interop.StdBE900;
    using Interop.GcpBE900;
    using Interop.TteBE900;
    using Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest.Models;

    #endregion Usings

    public partial class TaxPT : ITaxPT, IDisposable
    {
        private bool ValidaAnulacaoSerie(string Modulo, string Documento, string Serie, int NumeradorInicial, double NumeradorSerie, ref string Avisos)
        {
            // Both attributes are read in one call; a null result is taken to mean the series does
            // not exist for this module and document type.
            StdBECampos SeriesCampos = this.BusinessPlatform.Comercial.Series.DaValorAtributos(Modulo, Documento, Serie, "EstadoComunicacao", "NumeradorComunicacao");

            if (SeriesCampos == null)
            {
                Avisos += BusinessPlatform.DSO.Plat.Strings.Formata(Properties.Resources.RES_SerieNaoExiste, Serie, Documento) + Environment.NewLine;

                return false;
            }

            // The stored state comes back as a raw value, so it is converted with FLng and cast to
            // the enum.
            EnumEstadoComunicacao EstadoSerie = (EnumEstadoComunicacao)BusinessPlatform.DSO.Plat.Utils.FLng(SeriesCampos["EstadoComunicacao"].Valor);

            // Annulment is only checked when the current localization is Portugal and the module
            // is V, C or M. Otherwise the result is false with the unsupported-module message.
            if (LocalizacaoActualPortugal && ValidaModulosSuportados(Modulo))
            {
                // Because of the guard above, Modulo here is always one of the three values that
                // ExistemDocumentosComATCUD maps to a table.
                if (ExistemDocumentosComATCUD(Modulo, Documento, Serie))
                {
                    Avisos = Properties.Resources.RES_SerieDocsEmitidos;

                    return false;
                }
                else
                {
                    // Only a series whose communication state is Ativa passes. Every other state
                    // yields the not-active message and false.
                    if (EstadoSerie == EnumEstadoComunicacao.Ativa)
                        return true;
                    else
                        Avisos = Properties.Resources.RES_SerieNaoAtivaAT;
                }
            }
            else
                Avisos = Properties.Resources.RES_LocalModuloNaoSuportado;

            return false;
        }

        private bool ExistemDocumentosComATCUD(string Modulo, string Documento, string Serie)
        {
            // @1@, @2@ and @3@ are replaced by FormatSQL with the table name, document type and
            // series. TOP 1 1 only tests for existence.
            string Query = "SELECT TOP 1 1 FROM [@1@] (NOLOCK) WHERE TipoDoc = '@2@' AND Serie = '@3@' AND ATCUD IS NOT NULL";

            // Single quotes are doubled so the value stays inside the SQL literal, e.g. A'B
            // becomes A''B. Null stays null.
            string DocumentoSql = Documento?.Replace("'", "''");
            string SerieSql = Serie?.Replace("'", "''");

            // Each module has its own header table: C uses CabecCompras, V uses CabecDoc, M uses
            // CabLiq.
            switch (Modulo)
            {
                case "C":
                    Query = BusinessPlatform.DSO.Plat.Sql.FormatSQL(Query, "CabecCompras", DocumentoSql, SerieSql);
                    break;
                case "V":
                    Query = BusinessPlatform.DSO.Plat.Sql.FormatSQL(Query, "CabecDoc", DocumentoSql, SerieSql);
                    break;
                case "M":
                    Query = BusinessPlatform.DSO.Plat.Sql.FormatSQL(Query, "CabLiq", DocumentoSql, SerieSql);
                    break;
            }

            // A non-empty result means at least one document in the series already has an ATCUD.
            return !BusinessPlatform.Consulta(Query).Vazia();
        }

        private bool ValidaModulosSuportados(string Modulo)
        {
            if (Modulo == "V" || Modulo == "C" || Modulo == "M")
                return true;
            else
                return false;
        }

        /// <summary>
        /// An empty strErro means success and writes the code, state and inactive flag. A non-empty
        /// strErro only stamps time and response on the object, and the description is written in
        /// both cases.
        /// </summary>
        private void GravaComunicacaoSerie(GcpBESerieComunicacao objSerieComunicacao, string strErro, EnumTipoComunicacao tipoComunicacao, bool comunicacaoManual)
        {
            try
            {
                StdBECampos SeriesCampos = new StdBECampos();

                // Null is turned into an empty string so the comparison and Length below work.
                strErro = string.IsNullOrEmpty(strErro) ? string.Empty : strErro;

                if (strErro == "")
                {
                    SeriesCampos.Insere(new StdBECampo()
                    {
                        Nome = "CodigoFiscal",
                        Valor = objSerieComunicacao.CodigoAT
                    });
                    

                    SeriesCampos.Insere(new StdBECampo()
                    {
                        Nome = "EstadoComunicacao",
                        Valor = (int)tipoComunicacao
                    });

                    // Activation clears SerieInactiva and stores the starting numerator, plus the
                    // manual flag when requested. Any other communication type marks the series
                    // inactive.
                    if (tipoComunicacao == EnumTipoComunicacao.Ativacao)
                    {
                        SeriesCampos.Insere(new StdBECampo()
                        {
                            Nome = "SerieInactiva",
                            Valor = false
                        });

                        SeriesCampos.Insere(new StdBECampo()
                        {
                            Nome = "NumeradorComunicacao",
                            Valor = objSerieComunicacao.NumeradorInicial
                        });

                        if (comunicacaoManual)
                            SeriesCampos.Insere(new StdBECampo()
                            {
                                Nome = "ComunicacaoManual",
                                Valor = true
                            });
                    }
                    else
                    {
                        SeriesCampos.Insere(new StdBECampo()
                        {
                            Nome = "SerieInactiva",
                            Valor = true
                        });
                    }
                }
                else
                {
                    objSerieComunicacao.Data = DateTime.Now;
                    objSerieComunicacao.Resposta = strErro;
                }

                // Long errors are cut. A 300-character error is stored as its first 254
                // characters, while one of exactly 255 is stored whole.
                string strLog = strErro.Length > 255 ? strErro.Substring(0, 254) : strErro;

                SeriesCampos.Insere(new StdBECampo()
                {
                    Nome = "DescricaoEstadoComunicacao",
                    Valor = strLog
                });

                // All collected fields are written to the series in a single update.
                BusinessPlatform.Comercial.Series.ActualizaValorAtributos(objSerieComunicacao.Modulo, objSerieComunicacao.Documento, objSerieComunicacao.Serie, SeriesCampos);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private string ComunicaAnulacaoSerie(GcpBESerieComunicacao objSerieComunicacao, bool decNaoEmissao)
        {
            // Only annulment with a non-emission declaration is supported; otherwise an exception
            // is thrown.
            if (decNaoEmissao)
            {
                // The proxy settings read from the platform are copied onto the manager before any
                // call.
                TTEBEParametrosProxy proxy = ProxyHelper.ObtemDadosProxyDRAROTRO(BusinessPlatform);

                // The using block disposes the manager obtained from TaxAuthorityPortugal when the
                // call ends.
                using (TaxAuthorityPortugalManager manager = this.TaxAuthorityPortugal)
                {
                    manager.Platform = this.Platform;
                    manager.ProxyServer = proxy.ServidorProxy;
                    manager.ProxyPort = proxy.PortoProxy;
                    manager.ProxyUserDomain = proxy.DominioProxy;
                    manager.ProxyUserName = proxy.UtilizadorProxy;
                    manager.ProxyUserPassword = proxy.PasswordProxy;

                    var Request = new UnregisterSeriesRequest();

                    // Enum.Parse throws if the returned document type string is not a member name
                    // of SeriesDocumentType.
                    Request.DocumentType = (SeriesDocumentType)Enum.Parse(typeof(SeriesDocumentType), DaTipoDocumentoSerie(objSerieComunicacao.Modulo, objSerieComunicacao.Documento));
                    Request.Id = DaIdSerie(objSerieComunicacao.Documento, objSerieComunicacao.Serie);
                    Request.DocumentClass = this.DaClasseDocumentoSerie(Request.DocumentType);

                    // The code stored on the series at activation is sent back as the request's
                    // ValidationCode.
                    string codigoFiscal = BusinessPlatform.DSO.Plat.Utils.FStr(BusinessPlatform.Comercial.Series.DaValorAtributo(objSerieComunicacao.Modulo, objSerieComunicacao.Documento, objSerieComunicacao.Serie, "CodigoFiscal"));

                    Request.Reason = SeriesStateReason.OTHER;
                    Request.NonEmissionDeclaration = decNaoEmissao;
                    Request.ValidationCode = codigoFiscal;

                    this.SetManagerCredentialsSeries(manager);

                    string mensagem = string.Empty;

                    // ValidaComunicacao fills mensagem on failure, and that text ends up in the
                    // exception thrown below.
                    if (this.ValidaComunicacao(objSerieComunicacao.Modulo, ref mensagem))
                    {
                        // The async call is blocked on synchronously, so this method returns only
                        // after the reply arrives.
                        var res = manager.UnregisterSeriesAsync(Request).ConfigureAwait(false).GetAwaiter().GetResult();

                        objSerieComunicacao.Data = DateTime.Now;

                        // The call counts as successful if any result state has ReturnCode "0".
                        // Otherwise the formatted result states become the response and are
                        // returned as the error.
                        if (!res.Result.ResultStates.Any(x => x.ReturnCode.Equals("0")))
                        {
                            objSerieComunicacao.Resposta = ValidaRespostaMSSeries(res.Result.ResultStates);

                            return objSerieComunicacao.Resposta;
                        }
                        else
                        {
                            // On success the validation code returned for the series is kept on
                            // the object, and an empty string signals no error.
                            objSerieComunicacao.CodigoAT = res.Result.Series.ValidationCode;

                            return "";
                        }

                    }
                    else
                    {
                        throw new Exception($"_BasBSTransacoesSeries.ComunicaAnulacaoSerie {mensagem}");
                    }
                }
            }
            else
                throw new Exception(string.Format("{0} {1}", Properties.Resources.RES_ComunicacaoNaoSuportada, Properties.Resources.RES_AnulacaoSerieDecNaoEmissao));
        }
    }
}
