/*
 * Sends a batch of document series to the authority as an activation, a cancellation or a
 * finalization. Each public method passes its own validation and sending steps as delegates to one
 * shared loop. That loop checks each series, sends the ones that pass, and hands the error text
 * and communication kind to GravaComunicacaoSerie.
 */
using System;
using Interop.GcpBE900;

namespace Drarotro.TaxCV
{
    public partial class TaxPT : ITaxPT, IDisposable
    {
        /// <summary>
        /// The kind that is recorded with each series. A sending step may replace it through its
        /// ref parameter.
        /// </summary>
        private enum EnumTipoComunicacao
        {
            Ativacao = 1,
            Anulacao = 2,
            Finalizacao = 3
        }

        private delegate bool ValidaSerie(GcpBESerieComunicacao serie, ref string avisos);

        /// <summary>
        /// Returns error text, which is empty when nothing is wrong.
        /// </summary>
        private delegate string ComunicaSerie(GcpBESerieComunicacao serie, ref EnumTipoComunicacao tipoComunicacao);

        public GcpBESeriesComunicacao ComunicaAtivacaoSeriesAT(GcpBESeriesComunicacao objSeriesComunicacao, bool comunicacaoManual)
        {
            // A manual activation was checked with the authority by its validation, so nothing
            // more is sent for it.
            return ComunicaSeries(objSeriesComunicacao, EnumTipoComunicacao.Ativacao, comunicacaoManual,
                (GcpBESerieComunicacao serie, ref string avisos) => ValidaAtivacaoSerie(serie, comunicacaoManual, ref avisos),
                (GcpBESerieComunicacao serie, ref EnumTipoComunicacao tipo) => comunicacaoManual ? "" : ComunicaAtivacaoSerie(ref serie, ref tipo));
        }

        public GcpBESeriesComunicacao ComunicaAnulacaoSeriesAT(GcpBESeriesComunicacao objSeriesComunicacao, bool decNaoEmissao)
        {
            // The lambda captures decNaoEmissao, so one flag applies to every series in the batch.
            return ComunicaSeries(objSeriesComunicacao, EnumTipoComunicacao.Anulacao, false,
                (GcpBESerieComunicacao serie, ref string avisos) => ValidaAnulacaoSerie(serie.Modulo, serie.Documento, serie.Serie, serie.NumeradorInicial, serie.NumeradorInicial, ref avisos),
                (GcpBESerieComunicacao serie, ref EnumTipoComunicacao tipo) => ComunicaAnulacaoSerie(serie, decNaoEmissao));
        }

        public GcpBESeriesComunicacao ComunicaFinalizacaoSeriesAT(GcpBESeriesComunicacao objSeriesComunicacao)
        {
            // Finalization is validated only by module, document and series.
            return ComunicaSeries(objSeriesComunicacao, EnumTipoComunicacao.Finalizacao, false,
                (GcpBESerieComunicacao serie, ref string avisos) => ValidaDesativacaoSerie(serie.Modulo, serie.Documento, serie.Serie, ref avisos),
                (GcpBESerieComunicacao serie, ref EnumTipoComunicacao tipo) => ComunicaFinalizacaoSerie(serie, ref tipo));
        }

        /// <summary>
        /// A series that fails validation gets the warnings as its answer and is not sent; an
        /// exception while communicating one series is recorded as its error and the others go on.
        /// </summary>
        private GcpBESeriesComunicacao ComunicaSeries(GcpBESeriesComunicacao objSeriesComunicacao, EnumTipoComunicacao tipoInicial, bool comunicacaoManual, ValidaSerie valida, ComunicaSerie comunica)
        {
            foreach (GcpBESerieComunicacao serie in objSeriesComunicacao)
            {
                // Reset for each series so that warnings never carry over to the next one.
                string avisos = string.Empty;
                if (!valida(serie, ref avisos))
                {
                    // A series that fails validation is stamped here and never reaches
                    // GravaComunicacaoSerie.
                    serie.Data = DateTime.Now;
                    serie.Resposta = avisos;
                    continue;
                }

                // A fresh copy for each series, so a kind changed by one series does not leak into
                // the next.
                var tipoComunicacao = tipoInicial;
                string erro;
                try
                {
                    erro = comunica(serie, ref tipoComunicacao);
                }
                catch (Exception ex)
                {
                    erro = ex.Message;
                }

                // comunicacaoManual can be true only when called from the activation path.
                GravaComunicacaoSerie(serie, erro, tipoComunicacao, comunicacaoManual);
            }

            // The same collection is returned, with its series updated in place.
            return objSeriesComunicacao;
        }
    }
}
