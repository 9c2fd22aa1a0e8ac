/*
 * Checks whether a tax communication series may be activated or deactivated under the Portuguese
 * localization. Both methods read the series attributes through the business platform, write
 * reasons into the caller's warnings string passed by reference, and return false when a rule
 * fails. Activation checks the local attributes first and, for a manual communication, then
 * confirms the series with the tax authority.
 */
using System;
using System.Linq;
using Interop.GcpBE900;
using Interop.StdBE900;
using Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest.Models;
using Drarotro.TaxCV.Properties;

namespace Drarotro.TaxCV
{
    public partial class TaxPT : ITaxPT, IDisposable
    {
        /// <summary>
        /// Outside the Portuguese localization this returns true with no checks. Otherwise a failed
        /// rule sets the result to false but later rules still run, so several warnings can
        /// accumulate.
        /// </summary>
        private bool
            ValidaAtivacaoSerie(GcpBESerieComunicacao objSerieComunicacao, bool comunicacaoManual, ref string Avisos)
        {
            var retorno = true;

            if (LocalizacaoActualPortugal)
            {
                StdBECampos camposSerie = BusinessPlatform.Comercial.Series.DaValorAtributos(
                    objSerieComunicacao.Modulo, objSerieComunicacao.Documento, objSerieComunicacao.Serie,
                    "EstadoComunicacao", "ComunicacaoManual", "Numerador", "NumeradorComunicacao");

                // A null result means the series does not exist, and the method returns at once
                // because every later check reads these fields.
                if (camposSerie == null)
                {
                    retorno = false;
                    Avisos += BusinessPlatform.DSO.Plat.Strings.Formata(Resources.RES_SerieNaoExiste,
                        objSerieComunicacao.Serie, objSerieComunicacao.Documento) + Environment.NewLine;
                    return retorno;
                }


                if (ValidaModulosSuportados(objSerieComunicacao.Modulo))
                {
                    // For automatic activation, any nonzero communication state counts as already
                    // communicated.
                    if (!comunicacaoManual && BusinessPlatform.DSO.Plat.Utils.FLng(
                        camposSerie["EstadoComunicacao"]
                            .Valor) != 0)
                    {
                        retorno = false;
                        Avisos += Resources.RES_SerieComunicada + Environment.NewLine;
                    }

                    if (comunicacaoManual && 0 !=
                        BusinessPlatform.DSO.Plat.Utils.FLng(camposSerie["EstadoComunicacao"].Valor))
                    {
                        // A communicated series is still accepted for manual communication only
                        // when it is flagged manual and Numerador is one below
                        // NumeradorComunicacao. For example, 5 and 6 pass, while 6 and 6 produce
                        // the warning about issued documents.
                        if (!(BusinessPlatform.DSO.Plat.Utils.FBool(camposSerie["ComunicacaoManual"].Valor) &&
                              BusinessPlatform.DSO.Plat.Utils.FLng(camposSerie["Numerador"].Valor) ==
                              BusinessPlatform.DSO.Plat.Utils.FLng(camposSerie["NumeradorComunicacao"].Valor) - 1))
                        {
                            retorno = false;
                            Avisos += Resources.RES_SerieComunicadaComDocumentosEmitidos + Environment.NewLine;
                        }
                    }

                    if (string.IsNullOrEmpty(DaTipoDocumentoSerie(objSerieComunicacao.Modulo,
                        objSerieComunicacao.Documento)))
                    {
                        retorno = false;
                        Avisos += objSerieComunicacao.Documento + ": " + Resources.RES_DocumentoSemDesignacaoFiscal;
                    }

                    if (comunicacaoManual && string.IsNullOrEmpty(objSerieComunicacao.CodigoAT))
                    {
                        retorno = false;
                        Avisos += Resources.RES_ERRCodigoFiscalVazio + Environment.NewLine;
                    }

                    if (comunicacaoManual)
                    {
                        // The remote query runs only when every local check passed.
                        if (retorno)
                        {
                            try
                            {
                                GetSeriesResult series = DaDadosSerieAT(objSerieComunicacao, true);
                                // Fails when no result state has return code "0", when more than
                                // one series comes back, or when the single series has a
                                // validation code other than CodigoAT. A successful empty list
                                // passes.
                                if ((!series.ResultStates.Any(x => x.ReturnCode.Equals("0"))) ||
                                    series.SeriesList.Count > 1 ||
                                    series.SeriesList.Count > 0 && series.SeriesList[0].ValidationCode !=
                                    objSerieComunicacao.CodigoAT)
                                {
                                    retorno = false;
                                    Avisos += Resources.RES_NaoFoiPossivelValidarSerieNaAT;
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception whose message contains the connection error text is
                                // ignored, so activation still succeeds when the service is
                                // unreachable. Any other message becomes a warning.
                                if (!ex.Message.Contains(Resources.RES_ErroLigacao))
                                {
                                    retorno = false;
                                    Avisos += ex.Message;
                                }
                            }
                        }
                    }
                }
                else
                {
                    retorno = false;
                    Avisos += Resources.RES_LocalModuloNaoSuportado + Environment.NewLine;
                }
            }

            return retorno;
        }

        /// <summary>
        /// Allows deactivation only for an active series that already has documents with ATCUD, in
        /// a supported module under the Portuguese localization. The branches below assign the
        /// warnings instead of appending to them.
        /// </summary>
        private bool ValidaDesativacaoSerie(string Modulo, string Documento, string Serie, ref string Avisos)
        {
            StdBECampos camposSerie =
                BusinessPlatform.Comercial.Series.DaValorAtributos(Modulo, Documento, Serie, "EstadoComunicacao");
            if (camposSerie == null)
            {
                Avisos += BusinessPlatform.DSO.Plat.Strings.Formata(Resources.RES_SerieNaoExiste, Serie, Documento) +
                          Environment.NewLine;
                return false;
            }

            var estadoComunicacao =
                (EnumEstadoComunicacao) BusinessPlatform.DSO.Plat.Utils.FLng(camposSerie["EstadoComunicacao"].Valor);

            if (LocalizacaoActualPortugal && ValidaModulosSuportados(Modulo))
            {
                if (ExistemDocumentosComATCUD(Modulo, Documento, Serie))
                {
                    if (estadoComunicacao == EnumEstadoComunicacao.Ativa)
                    {
                        return true;
                    }

                    // Reached when documents exist but the state is not Ativa.
                    Avisos = Resources.RES_SerieNaoAtivaAT;
                }
                else
                {
                    Avisos = Resources.RES_SerieSemDocsEmitidos;
                }
            }
            else
            {
                // Unlike activation, a non-Portuguese localization also ends up here and returns
                // false.
                Avisos = Resources.RES_LocalModuloNaoSuportado;
            }

            return false;
        }
    }
}
