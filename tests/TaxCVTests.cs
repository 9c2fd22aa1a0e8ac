/*
 * Runs the TaxCV library against a Cape Verde company from Empresa.CaboVerde(), plus one Portugal
 * company for the path outside Cape Verde. Venda and Liquidacao build sale and settlement
 * documents whose defaults each test overrides by name. NaAutoridade reads the state the authority
 * holds for a document, and a null result means nothing was sent. Refusals come back in two ways:
 * most calls return false and write a reason into a ref string, while some throw. The tests check
 * both, comparing text with Resources strings formatted with the same arguments.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Drarotro.TaxCV.Properties;
using Interop.GcpBE900;
using Xunit;

namespace Drarotro.TaxCV.Tests
{
    public class TaxCVTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so this initializer calls
        /// Empresa.CaboVerde() once per test.
        /// </summary>
        private readonly Empresa empresa = Empresa.CaboVerde();

        /// <summary>
        /// Defaults describe sale D2: type FT, series A, number 2, a total of 800 CVE at a rate of
        /// 1. Venda(total: 900) changes only the total; the resend test uses this.
        /// </summary>
        private static GcpBEDocumentoVenda Venda(string id = "D2", string tipo = "FT", string serie = "A", int numero = 2, double total = 800, string moeda = "CVE", double cambio = 1) =>
            new GcpBEDocumentoVenda { ID = id, Tipodoc = tipo, Serie = serie, NumDoc = numero, Moeda = moeda, CambioMBase = cambio, TotalDocumento = total, DataDoc = new DateTime(2026, 3, 2), TransportePropriaEntidade = true };

        /// <summary>
        /// Filial is left at its default. The tests look this settlement up as M.000.ND.A.1, which
        /// matches branch 000, type ND, series A and number 1.
        /// </summary>
        private static GcpBEDocumentoLiq Liquidacao(string tipo = "ND", string serie = "A") =>
            new GcpBEDocumentoLiq { Tipodoc = tipo, Serie = serie, NumDoc = 1, Moeda = "EUR", TotalDocumento = 100, Entidade = "200000002" };

        /// <summary>
        /// Returns the estado column for the company's code and the document id. The test at 477
        /// depends on this being null when no row exists.
        /// </summary>
        private object NaAutoridade(string id) => empresa.Sql("SELECT estado FROM at_cv.documentos WHERE nif = $1 AND id = $2", empresa.Codigo, id);

        [Fact]
        public void CheckTokens_EarnsATokenWithTheClientSecretAndRefusesAWrongOne()
        {
            // A new TaxCV holds no token until CheckTokens succeeds.
            var taxCV = empresa.TaxCV();
            Assert.False(taxCV.ServiceAuthenticated());
            Assert.True(taxCV.CheckTokens());
            Assert.True(taxCV.ServiceAuthenticated());

            // With the secret "errado", CheckTokens fails and authentication stays off. A later
            // service call throws rather than returning an empty name.
            var errado = empresa.TaxCV("errado");
            Assert.False(errado.CheckTokens());
            Assert.False(errado.ServiceAuthenticated());
            Assert.Contains("token", Assert.Throws<Exception>(() => errado.DaNomeFiscal(200000002)).Message);
        }

        [Fact]
        public void SeriesMaquinasFiscaisDaLED_AndDaValorAtributo_ReadTheSeriesFiscalMachine()
        {
            var taxCV = empresa.TaxCV();
            // Series A of sale type FT maps to LED 1. Series B of ND under module M has no LED and
            // gives -1.
            Assert.Equal(1, taxCV.SeriesMaquinasFiscaisDaLED("V", "FT", "A"));
            Assert.Equal(-1, taxCV.SeriesMaquinasFiscaisDaLED("M", "ND", "B"));
            Assert.Equal("Praia", taxCV.SeriesMaquinasFiscaisDaValorAtributo("A", 1, "Descricao"));
            // LED 2 exists for the company (see the next test but one) but does not belong to
            // series A, so it gives an empty string rather than an error.
            Assert.Equal("", taxCV.SeriesMaquinasFiscaisDaValorAtributo("A", 2, "Descricao"));
        }

        [Fact]
        public void SeriesMaquinasFiscais_ThirdPartyAndExistenceChecks()
        {
            var taxCV = empresa.TaxCV();
            // EXT is a third-party series, so validation fails for FT. An empty document type at
            // 413 lets the same series pass.
            Assert.False(taxCV.SeriesMaquinasFiscaisValidaAplicacaoTerceira("V", "FT", "EXT"));
            Assert.True(taxCV.SeriesMaquinasFiscaisValidaAplicacaoTerceira("V", "FT", "A"));
            Assert.True(taxCV.SeriesMaquinasFiscaisValidaAplicacaoTerceira("V", "", "EXT"));
            Assert.True(taxCV.SeriesMaquinasFiscaisExisteSerieLEDRegistada("MF1", "FT", "A", 1));
            Assert.False(taxCV.SeriesMaquinasFiscaisExisteSerieLEDRegistada("MF1", "FT", "A", 2));
            // An empty machine code gives false even though the series and LED match the true case
            // at 414.
            Assert.False(taxCV.SeriesMaquinasFiscaisExisteSerieLEDRegistada("", "FT", "A", 1));
            Assert.True(taxCV.SeriesMaquinasFiscaisExisteSerieLED("A", 1));
            Assert.False(taxCV.SeriesMaquinasFiscaisExisteSerieLED("A", 2));
            Assert.True(taxCV.SeriesMaquinasFiscaisExiste("A"));
            // A series containing an apostrophe must return false; an exception here would fail
            // the test.
            Assert.False(taxCV.SeriesMaquinasFiscaisExiste("O'Z"));
        }

        [Fact]
        public void SeriesMaquinasFiscaisDevolveLocaisEmissaoCaboVerdeWS_GivesTheCompanysLEDs()
        {
            var locais = empresa.TaxCV().SeriesMaquinasFiscaisDevolveLocaisEmissaoCaboVerdeWS();
            // LEDs come back in the order 1 then 2, and the second one is Mindelo.
            Assert.Equal(new[] { 1, 2 }, locais.ConvertAll(l => l.LED));
            Assert.Equal("Mindelo", locais[1].Descricao);
        }

        [Fact]
        public void TabVendasExistemDocumentosCertificados_CountsOnlySignedDocuments()
        {
            var taxCV = empresa.TaxCV();
            Assert.True(taxCV.TabVendasExistemDocumentosCertificados("FT", "A"));
            // Only D1 is changed, and the check turns false. So D1 is the only signed FT/A
            // document, and a signature of three spaces does not count as signed.
            empresa.Sql("UPDATE CabecDoc SET Assinatura = '   ' WHERE Id = 'D1'");
            Assert.False(taxCV.TabVendasExistemDocumentosCertificados("FT", "A"));
        }

        [Fact]
        public void VendasRegistar_SendsTheDocumentOnceAndLocksItsEdition()
        {
            var taxCV = empresa.TaxCV();
            string erros = "";
            // Editing is allowed before registration and refused after it (see 449).
            Assert.True(taxCV.VendasValidaEdicaoDocumentoMaquinasFiscais("D2"));
            Assert.True(taxCV.VendasRegistarDocumentoATCaboVerde(Venda(), "", "", false, ref erros));
            Assert.Equal("", erros);
            Assert.Equal("Registado", NaAutoridade("D2"));
            Assert.False(taxCV.VendasValidaEdicaoDocumentoMaquinasFiscais("D2"));

            // A second registration returns false and explains why in erros.
            Assert.False(taxCV.VendasRegistarDocumentoATCaboVerde(Venda(), "", "", false, ref erros));
            Assert.Contains("já está registado", erros);
            // erros is cleared so the resend starts from an empty string.
            erros = "";
            Assert.True(taxCV.VendasReenviarDocumentoATCaboVerde(Venda(total: 900), "", "", ref erros));
            // The resend replaces the stored XML, which now carries the new total of 900.
            Assert.Contains("<Total>900</Total>", (string)empresa.Sql("SELECT xml FROM at_cv.documentos WHERE nif = $1 AND id = 'D2'", empresa.Codigo));
        }

        [Fact]
        public void VendasDaXML_DescribesTheDocumentWithItsLED()
        {
            var xml = empresa.TaxCV().VendasDaXMLDocumentoATCaboVerde(Venda());
            Assert.Contains("<Numero>2</Numero>", xml);
            // LED 1 comes from series A, the LED the fiscal-machine test reads for FT/A.
            Assert.Contains("<LED>1</LED>", xml);
        }

        [Fact]
        public void VendasRegistar_WithoutLED_OverTheLimitWithoutTaxId_OrOfAThirdParty_IsNotSent()
        {
            var taxCV = empresa.TaxCV();
            string semLED = "", limite = "", terceiro = "";
            // Each of these three calls returns true even though nothing is sent. The reason is
            // written to its own ref string.
            Assert.True(taxCV.VendasRegistarDocumentoATCaboVerde(Venda("S1", serie: "B"), "", "", false, ref semLED));
            Assert.Contains(string.Format(Resources.RES_LEDInvalido, "B", "FT"), semLED);
            // 100 EUR are 11026.50 CVE, over the type's limit of 10000 CVE.
            Assert.True(taxCV.VendasRegistarDocumentoATCaboVerde(Venda("S2", "FS", total: 100, moeda: "EUR", cambio: 110.265), "", "", false, ref limite));
            // The limit is formatted with the same pattern, so the expected text matches the
            // library's message for this value.
            Assert.Contains(string.Format(Resources.RES_CapeVerdeValueLimitIdentification, "CVE", string.Format("{0:###,###,##0.00}", 10000.0)), limite);
            // The reason for the third-party series EXT is not checked; only its absence at the
            // authority is.
            Assert.True(taxCV.VendasRegistarDocumentoATCaboVerde(Venda("S3", serie: "EXT"), "", "", false, ref terceiro));
            // The ?? chain is null only when all three lookups are null.
            Assert.Null(NaAutoridade("S1") ?? NaAutoridade("S2") ?? NaAutoridade("S3"));

            string identificado = "";
            var comNIF = Venda("S4", "FS", total: 100, moeda: "EUR", cambio: 110.265);
            comNIF.NumContribuinteFac = "200000002"; comNIF.NomeFac = "Maria Lopes"; comNIF.PaisFac = "CV";
            // This is the same amount as S2 (11026.50 CVE, over the limit). It is sent once the
            // buyer's tax number, name and country are filled in.
            Assert.True(taxCV.VendasRegistarDocumentoATCaboVerde(comNIF, "", "", false, ref identificado));
            Assert.Equal("Registado", NaAutoridade("S4"));
        }

        [Fact]
        public void VendasCancelar_CancelsARegisteredDocumentOnly()
        {
            var taxCV = empresa.TaxCV();
            string erros = "", avisos = "";
            taxCV.VendasRegistarDocumentoATCaboVerde(Venda(), "", "", false, ref erros);
            // D2 was registered just above, so it can be cancelled with reason ERR.
            Assert.True(taxCV.VendasCancelarDocumentoATCaboVerde("D2", "ERR", "", ref avisos));
            Assert.Equal("Anulado", NaAutoridade("D2"));
            // D1 was not registered in this test. Cancelling it returns false and names D1 in
            // avisos.
            Assert.False(taxCV.VendasCancelarDocumentoATCaboVerde("D1", "ERR", "", ref avisos));
            Assert.Contains("D1", avisos);
        }

        [Fact]
        public void VendasCancelar_NeedsAFiscalReasonAndADescriptionOfNineCharacters()
        {
            var taxCV = empresa.TaxCV();
            string avisos = "";
            // These refusals throw instead of returning false through avisos. Reason SEM is
            // rejected outright.
            Assert.Contains(string.Format(Resources.RES_MotivoEstornoFiscal, "SEM"), Assert.Throws<Exception>(() => taxCV.VendasCancelarDocumentoATCaboVerde("D2", "SEM", "", ref avisos)).Message);
            // Reason OUT needs a description. The 5-character "curta" is refused, while the
            // 14-character "Numero saltado" in the next test is accepted.
            Assert.Contains(string.Format(Resources.RES_ObservacoesVazio, "OUT"), Assert.Throws<Exception>(() => taxCV.VendasCancelarDocumentoATCaboVerde("D2", "OUT", "curta", ref avisos)).Message);
            // The number-cancelling call refuses reason SEM in the same way.
            Assert.Throws<Exception>(() => taxCV.VendasCancelarNumeradorDocumentoATCaboVerde("D3", "SEM", "", ref avisos));
        }

        [Fact]
        public void VendasCancelarNumerador_CancelsAnUnregisteredNumberOnce()
        {
            var taxCV = empresa.TaxCV();
            string avisos = "", erros = "";
            Assert.True(taxCV.VendasCancelarNumeradorDocumentoATCaboVerde("D3", "OUT", "Numero saltado", ref avisos));
            // The same number cannot be cancelled twice. The second attempt returns false with a
            // notice.
            Assert.False(taxCV.VendasCancelarNumeradorDocumentoATCaboVerde("D3", "OUT", "Numero saltado", ref avisos));
            Assert.Contains("já foi anulado", avisos);
            // Once number 3 is cancelled, a sale using D3 cannot be registered.
            Assert.False(taxCV.VendasRegistarDocumentoATCaboVerde(Venda("D3", numero: 3), "", "", false, ref erros));
            Assert.Contains("anulado", erros);
        }

        [Fact]
        public void LiquidacoesRegistar_SendsManualDebitSettlementsWithALED()
        {
            var taxCV = empresa.TaxCV();
            string erros = "";
            Assert.True(taxCV.LiquidacoesRegistarDocumentoATCaboVerde(Liquidacao(), "", "", ref erros));
            Assert.Equal("Registado", NaAutoridade("M.000.ND.A.1"));
            Assert.Contains("<Entidade>200000002</Entidade>", taxCV.LiquidacoesDaXMLDocumentoATCaboVerde(Liquidacao()));
            // As with sales, a second registration of the same settlement returns false with a
            // notice.
            Assert.False(taxCV.LiquidacoesRegistarDocumentoATCaboVerde(Liquidacao(), "", "", ref erros));
            Assert.Contains("já está registado", erros);
        }

        [Fact]
        public void LiquidacoesRegistar_OfAnAutomaticTypeOrWithoutLED_IsNotSent()
        {
            var taxCV = empresa.TaxCV();
            string erros = "";
            // Type NA returns true but leaves nothing at the authority (see 538).
            Assert.True(taxCV.LiquidacoesRegistarDocumentoATCaboVerde(Liquidacao("NA"), "", "", ref erros));
            Assert.Null(NaAutoridade("M.000.NA.A.1"));
            Assert.False(taxCV.LiquidacoesValidaActualizacaoCaboVerde(Liquidacao("ND", "B"), ref erros));
            Assert.Contains(string.Format(Resources.RES_LEDInvalido, "B", "ND"), erros);
            // Type RE fails when the third argument is true. The message is not checked here.
            Assert.False(taxCV.LiquidacoesValidaActualizacaoCaboVerde(Liquidacao("RE"), ref erros, true));
        }

        [Fact]
        public void LiquidacoesCarregaDadosDetalhe_GivesTheValueInTheSettlementsCurrency()
        {
            var taxCV = empresa.TaxCV();
            Assert.Equal(100, taxCV.LiquidacoesCarregaDadosDetalhe("M", "000", "ND", "A", 1, "L", "EUR")[0].Valor);
            // Assert.Equal compares the double exactly, so the value in CVE must come out as a
            // whole 11027, not 11026.5.
            Assert.Equal(11027, taxCV.LiquidacoesCarregaDadosDetalhe("M", "000", "ND", "A", 1, "L", "CVE")[0].Valor);
            // A document number with no lines gives an empty list, not an error.
            Assert.Empty(taxCV.LiquidacoesCarregaDadosDetalhe("M", "000", "ND", "A", 9, "L", "CVE"));
        }

        [Fact]
        public void LiquidacoesCancelar_CancelsRegisteredDocumentsAndUnusedNumbersOfDebitTypes()
        {
            var taxCV = empresa.TaxCV();
            string erros = "", avisos = "";
            taxCV.LiquidacoesRegistarDocumentoATCaboVerde(Liquidacao(), "", "", ref erros);
            Assert.True(taxCV.LiquidacoesCancelarDocumentoATCaboVerde("000", "ND", "A", 1, "ERR", "", ref avisos));
            Assert.Equal("Anulado", NaAutoridade("M.000.ND.A.1"));
            // Number 2 was never registered, so cancelling it returns false.
            Assert.False(taxCV.LiquidacoesCancelarDocumentoATCaboVerde("000", "ND", "A", 2, "ERR", "", ref avisos));
            // Cancelling unused number 5 works once and is refused the second time. Number 6 of
            // type RE is accepted too.
            Assert.True(taxCV.LiquidacoesCancelarNumeradorDocumentoATCaboVerde("000", "ND", "A", 5, "-99", "", ref avisos));
            Assert.False(taxCV.LiquidacoesCancelarNumeradorDocumentoATCaboVerde("000", "ND", "A", 5, "-99", "", ref avisos));
            Assert.True(taxCV.LiquidacoesCancelarNumeradorDocumentoATCaboVerde("000", "RE", "A", 6, "-99", "", ref avisos));
            // Reason SEM throws even for a document already cancelled at 559.
            Assert.Throws<Exception>(() => taxCV.LiquidacoesCancelarDocumentoATCaboVerde("000", "ND", "A", 1, "SEM", "", ref avisos));
        }

        [Fact]
        public void DaNomeFiscal_GivesTheTaxpayersName()
        {
            // The taxpayer 200000002 is the same buyer the S4 sale uses.
            Assert.Equal("Maria Lopes", empresa.TaxCV().DaNomeFiscal(200000002));
            Assert.Throws<Exception>(() => empresa.TaxCV().DaNomeFiscal(111111111));
            // A late-bound host calls each member by its DispId.
            var ids = typeof(ITaxCV).GetMembers().Select(m => m.GetCustomAttribute<DispIdAttribute>()?.Value).Where(id => id != null).ToList();
            // Equal counts mean no two members of ITaxCV share a DispId.
            Assert.Equal(ids.Count, ids.Distinct().Count());
        }

        [Fact]
        public void OutsideCapeVerde_DaNomeFiscalIsNotAvailableAndTheOthersPassWithoutACall()
        {
            // The secret "nenhum" is not valid for Cape Verde. The calls below still pass, so this
            // path makes no service call.
            var taxCV = Empresa.Portugal().TaxCV("nenhum");
            Assert.Equal(Resources.RES_MetodoNaoDisponivel, Assert.Throws<Exception>(() => taxCV.DaNomeFiscal(200000002)).Message);
            string erros = "";
            Assert.True(taxCV.VendasRegistarDocumentoATCaboVerde(Venda(), "", "", false, ref erros));
            // This document was never registered here, yet cancelling returns true, unlike the
            // false result at 561 for a Cape Verde company.
            Assert.True(taxCV.LiquidacoesCancelarDocumentoATCaboVerde("000", "ND", "A", 1, "ERR", "", ref erros));
            Assert.Equal("", taxCV.VendasDaXMLDocumentoATCaboVerde(Venda()));
            // None of these calls writes to erros.
            Assert.Equal("", erros);
        }

        [Fact]
        public void Dispose_ClosesOnceAndTheFinalizerDoesNotEndTheProcess()
        {
            var taxCV = empresa.TaxCV();
            taxCV.Dispose();
            // A second Dispose must not throw.
            taxCV.Dispose();
            // This instance is never disposed, so only its finalizer runs, during the collection
            // below. The test would not finish if that finalizer ended the process.
            new TaxCV();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
