/*
 * Tests the Portuguese tax authority integration: activating, annulling and finalizing series,
 * looking up and validating series, registering and sending transactions, registering dispatches
 * and disposal. Each test gets a TaxPT from the Empresa fixture, sets up rows with raw SQL, calls
 * one method, and then reads SeriesVendas or TransacoesAT columns back to check what was stored.
 * Rows written to at_pt.series stand for the authority's own record of a series. Serie builds the
 * request collection whose entries the communication methods fill with Resposta and CodigoAT.
 * Members that take the embedded interop enum are reached only through Chama.
 */
using System;
using System.Linq;
using Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest.Models;
using Drarotro.TaxCV.Properties;
using Interop.GcpBE900;
using System.Threading.Tasks;
using Xunit;

namespace Drarotro.TaxCV.Tests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so the empresa field is not shared between
    /// tests.
    /// </summary>
    public class TaxPTTests
    {
        /// <summary>
        /// This is the productive company with valid credentials. Tests that need a failing setup
        /// build their own company with a wrong password or produtiva: false.
        /// </summary>
        private readonly Empresa empresa = Empresa.Portugal();

        /// <summary>
        /// Builds one series "A" entry numbered from 1. When codigo is left null there is no typed
        /// code, and manual activation refuses it. Setting modulo to "X" produces the
        /// series-does-not-exist response.
        /// </summary>
        private static GcpBESeriesComunicacao Serie(string documento = "FA", string modulo = "V", string codigo = null) =>
            new GcpBESeriesComunicacao { new GcpBESerieComunicacao { Modulo = modulo, Documento = documento, Serie = "A", CodigoAT = codigo, NumeradorInicial = 1 } };

        // The communication type is the ERP's embedded interop enum: it is passed as a late-bound caller passes it.
        private static readonly object Registo = Enum.ToObject(typeof(TaxPT).Assembly.GetType("Interop.TteBE900.TTEATTipoComunicacao"), 0);
        /// <summary>
        /// Takes the enum type from Registo, so both values (0 and 1) share the one embedded type
        /// the TaxPT assembly expects.
        /// </summary>
        private static readonly object AlteracaoEstado = Enum.ToObject(Registo.GetType(), 1);

        /// <summary>Calls the member by name, as the late-bound host does: the embedded enum binds no other way.</summary>
        private static object Chama(TaxPT taxPT, string membro, params object[] argumentos)
        {
            // Reflection wraps whatever the target throws in a TargetInvocationException.
            // Unwrapping it lets Assert.Throws<Exception> see the exception the method itself
            // raised.
            try
            {
                // GetMethod is given only the name, so that name must match a single public method
                // of TaxPT.
                return typeof(TaxPT).GetMethod(membro).Invoke(taxPT, argumentos);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        /// <summary>
        /// The column name is spliced into the SQL text, while the document type is bound as $1.
        /// The result comes back as object, so Assert.Equal(1, ...) passes only when the column
        /// boxes to the same type as the expected literal.
        /// </summary>
        private object Campo(string campo, string documento = "FA") => empresa.Sql($"SELECT {campo} FROM SeriesVendas WHERE TipoDoc = $1 AND Serie = 'A'", documento);

        /// <summary>
        /// Calls automatic activation (false) and returns the code the authority assigned, read
        /// from the single response entry.
        /// </summary>
        private string Ativa(string documento = "FA") => empresa.TaxPT().ComunicaAtivacaoSeriesAT(Serie(documento), false)[0].CodigoAT;

        /// <summary>
        /// Pretends the authority already knows series FA.A under document type 'FT', with the
        /// given state and code, numbered from 1.
        /// </summary>
        private void RegistadaNaAT(string estado = "Approved", string codigo = "QWRT2345") =>
            empresa.Sql("INSERT INTO at_pt.series (utilizador, id, tipo_documento, codigo, estado, numero_inicial) VALUES ($1, 'FA.A', 'FT', $2, $3, 1)", empresa.Codigo, codigo, estado);

        [Fact]
        public void Platform_IsOpenedOnFirstReadForTheContextCompany()
        {
            var taxPT = empresa.TaxPT();
            // A platform that fails to open is not kept: the next read opens it.
            empresa.Sql("UPDATE Empresas SET Codigo = Codigo || '-' WHERE Codigo = $1", empresa.Codigo);
            // Renaming the company's code makes the first read fail.
            Assert.ThrowsAny<Exception>(() => taxPT.Platform);
            // Once the code is restored, the same TaxPT opens the platform on the next read. This
            // shows the failure was not cached.
            empresa.Sql("UPDATE Empresas SET Codigo = $1 WHERE Codigo = $1 || '-'", empresa.Codigo);
            Assert.Equal(empresa.Codigo, taxPT.Platform.Empresa);
            // The manager and TaxPT expose the same Platform instance, not two separate ones.
            Assert.Same(taxPT.Platform, taxPT.TaxAuthorityPortugal.Platform);
        }

        [Fact]
        public void SeriesServiceAvailable_IsTrueAndPassedToTheManager()
        {
            var taxPT = empresa.TaxPT();
            // The flag is reported true on TaxPT and on the manager it hands it to.
            Assert.True(taxPT.SeriesServiceAvailable);
            Assert.True(taxPT.TaxAuthorityPortugal.SeriesServiceAvailable);
        }

        [Fact]
        public void AutomaticActivation_RegistersTheSeriesAndStoresItsCode()
        {
            var codigo = Ativa();
            // The assigned code has 8 characters and must pass the same character check that typed
            // codes go through.
            Assert.Equal(8, codigo.Length);
            Assert.True(empresa.TaxPT().ValidaCaracteresCodigoFiscal(ref codigo));
            Assert.Equal(codigo, Campo("CodigoFiscal"));
            // After success, state 1 is stored with an empty description and the code is written
            // to CodigoFiscal.
            Assert.Equal(1, Campo("EstadoComunicacao"));
            Assert.Equal("", Campo("DescricaoEstadoComunicacao"));
            // The authority-side row uses the company code as utilizador, 'FA.A' as id and 'FT' as
            // document type.
            Assert.Equal(codigo, empresa.Sql("SELECT codigo FROM at_pt.series WHERE utilizador = $1 AND id = 'FA.A' AND tipo_documento = 'FT'", empresa.Codigo));
        }

        [Fact]
        public void ManualActivation_ChecksTheTypedCodeWithTheAuthority()
        {
            RegistadaNaAT();
            // A typed code that differs from the authority's QWRT2345 gets the validation-failed
            // response and leaves the state at 0.
            var errada = empresa.TaxPT().ComunicaAtivacaoSeriesAT(Serie(codigo: "ZZZZ2345"), true)[0];
            Assert.Equal(Resources.RES_NaoFoiPossivelValidarSerieNaAT, errada.Resposta);
            Assert.Equal(0, Campo("EstadoComunicacao"));

            var certa = empresa.TaxPT().ComunicaAtivacaoSeriesAT(Serie(codigo: "QWRT2345"), true)[0];
            Assert.Null(certa.Resposta);
            Assert.Equal(1, Campo("EstadoComunicacao"));
            Assert.Equal("QWRT2345", Campo("CodigoFiscal"));
            // A matching code sets state 1, stores the code and flags the series as communicated
            // manually.
            Assert.Equal(true, Campo("ComunicacaoManual"));

            // A series already reported is reported again manually only while nothing was issued since.
            Assert.Null(empresa.TaxPT().ComunicaAtivacaoSeriesAT(Serie(codigo: "QWRT2345"), true)[0].Resposta);
            // Moving Numerador to 1 counts as having issued documents, so the next manual report
            // is refused with that message.
            empresa.Sql("UPDATE SeriesVendas SET Numerador = 1");
            Assert.Contains(Resources.RES_SerieComunicadaComDocumentosEmitidos, empresa.TaxPT().ComunicaAtivacaoSeriesAT(Serie(codigo: "QWRT2345"), true)[0].Resposta);
        }

        [Fact]
        public void ManualActivation_WithoutCodeIsRefusedBeforeAskingTheAuthority()
        {
            var serie = empresa.TaxPT().ComunicaAtivacaoSeriesAT(Serie(), true)[0];
            // With no typed code, manual activation answers with the empty-code message. The test
            // checks only that message.
            Assert.Contains(Resources.RES_ERRCodigoFiscalVazio, serie.Resposta);
        }

        [Fact]
        public void Activation_OfARegisteredSeries_TakesTheAuthoritysCodeAndState()
        {
            RegistadaNaAT();
            // When the series is already registered, activation takes over the existing code
            // instead of receiving a new one.
            Assert.Equal("QWRT2345", Ativa());
            Assert.Equal(1, Campo("EstadoComunicacao"));
        }

        [Fact]
        public void Activation_ThatFailsValidation_IsNotSent()
        {
            // Marking FA as already active makes the first entry fail as already communicated.
            empresa.Sql("UPDATE SeriesVendas SET EstadoComunicacao = 1");
            var series = Serie();
            // AddRange appends the entries of other one-entry collections. The batch ends up as
            // FA/V, SD/V and FA/X, in that order.
            series.AddRange(Serie("SD"));
            series.AddRange(Serie("FA", "X"));
            empresa.TaxPT().ComunicaAtivacaoSeriesAT(series, false);
            Assert.Contains(Resources.RES_SerieComunicada, series[0].Resposta);
            Assert.Contains(Resources.RES_DocumentoSemDesignacaoFiscal, series[1].Resposta);
            // In this message %1 is the series and %2 the document type.
            Assert.Contains(Resources.RES_SerieNaoExiste.Replace("%1", "A").Replace("%2", "FA"), series[2].Resposta);
            // count(*) comes back as a long, hence 0L. No failing entry produced a row at the
            // authority.
            Assert.Equal(0L, empresa.Sql("SELECT count(*) FROM at_pt.series WHERE utilizador = $1", empresa.Codigo));
        }

        [Fact]
        public void Activation_WithWrongCredentials_RecordsInvalidCredentials()
        {
            var e = Empresa.Portugal(password: "errada");
            var serie = e.TaxPT().ComunicaAtivacaoSeriesAT(Serie(), false)[0];
            Assert.Equal(Resources.RES_CredenciaisAutenticacaoInvalidas, serie.Resposta);
            // The invalid-credentials text is both returned and stored as the series' state
            // description.
            Assert.Equal(Resources.RES_CredenciaisAutenticacaoInvalidas, e.Sql("SELECT DescricaoEstadoComunicacao FROM SeriesVendas WHERE TipoDoc = 'FA'"));
        }

        [Fact]
        public void Activation_InACompanyThatIsNotProductive_IsRefused()
        {
            var e = Empresa.Portugal(produtiva: false);
            var serie = e.TaxPT().ComunicaAtivacaoSeriesAT(Serie(), false)[0];
            Assert.Contains(Resources.RES_ComunicacaoSeriesPTEmpresaProdutiva, serie.Resposta);
            // A company that is not productive is refused, and the state stays at 0.
            Assert.Equal(0, e.Sql("SELECT EstadoComunicacao FROM SeriesVendas WHERE TipoDoc = 'FA'"));
        }

        [Fact]
        public void Annulment_WithTheDeclaration_AnnulsTheSeries()
        {
            var codigo = Ativa();
            // Annulment is called with the no-issuance declaration set to true.
            var serie = empresa.TaxPT().ComunicaAnulacaoSeriesAT(Serie(codigo: codigo), true)[0];
            // A null response and an empty response both count as success here.
            Assert.Equal("", serie.Resposta ?? "");
            Assert.Equal(2, Campo("EstadoComunicacao"));
            // Annulment sets state 2, marks the series inactive and sets the authority row to
            // 'Annulled'.
            Assert.Equal(true, Campo("SerieInactiva"));
            Assert.Equal("Annulled", empresa.Sql("SELECT estado FROM at_pt.series WHERE utilizador = $1", empresa.Codigo));
        }

        [Fact]
        public void Annulment_WithoutTheDeclarationOrWithDocuments_IsRefused()
        {
            Ativa();
            var sem = empresa.TaxPT().ComunicaAnulacaoSeriesAT(Serie(), false)[0];
            // Without the declaration the request is refused and the series stays at state 1.
            Assert.Contains(Resources.RES_AnulacaoSerieDecNaoEmissao, sem.Resposta);
            Assert.Equal(1, Campo("EstadoComunicacao"));

            // A CabecDoc row for FA A counts as an issued document.
            empresa.Sql("INSERT INTO CabecDoc (Id, TipoDoc, Serie, NumDoc, ATCUD) VALUES ('1', 'FA', 'A', 1, 'X-1')");
            var comDocumentos = empresa.TaxPT().ComunicaAnulacaoSeriesAT(Serie(), true)[0];
            // With an issued document, annulment is refused even when the declaration is given.
            Assert.Equal(Resources.RES_SerieDocsEmitidos, comDocumentos.Resposta);
        }

        [Fact]
        public void Finalization_SendsTheLastNumberAndFinalizesTheSeries()
        {
            Ativa();
            // The document and Numerador are both set to 5, so the 5 checked below could come from
            // either one.
            empresa.Sql("INSERT INTO CabecDoc (Id, TipoDoc, Serie, NumDoc, ATCUD) VALUES ('1', 'FA', 'A', 5, 'X-5'); UPDATE SeriesVendas SET Numerador = 5");
            Assert.Null(empresa.TaxPT().ComunicaFinalizacaoSeriesAT(Serie())[0].Resposta);
            // Finalization sets state 3 and stores 5 as ultimo_numero on the authority row.
            Assert.Equal(3, Campo("EstadoComunicacao"));
            Assert.Equal(5, empresa.Sql("SELECT ultimo_numero FROM at_pt.series WHERE utilizador = $1", empresa.Codigo));
        }

        [Fact]
        public void Finalization_WithoutDocumentsIsRefused_AndOfASeriesAnnulledAtTheAuthorityRecordsTheAnnulment()
        {
            var codigo = Ativa();
            // Finalizing before any document has been issued is refused.
            Assert.Equal(Resources.RES_SerieSemDocsEmitidos, empresa.TaxPT().ComunicaFinalizacaoSeriesAT(Serie())[0].Resposta);

            empresa.Sql("INSERT INTO CabecDoc (Id, TipoDoc, Serie, NumDoc, ATCUD) VALUES ('1', 'FA', 'A', 1, 'X-1')");
            empresa.Sql("UPDATE at_pt.series SET estado = 'Annulled' WHERE utilizador = $1", empresa.Codigo);
            // With a document issued, the authority row is marked Annulled. Finalization then
            // records state 2 instead of 3; its response is not checked.
            empresa.TaxPT().ComunicaFinalizacaoSeriesAT(Serie(codigo: codigo));
            Assert.Equal(2, Campo("EstadoComunicacao"));
        }

        [Fact]
        public void DaDadosSerieAT_FindsTheSeriesByItsCode()
        {
            var codigo = Ativa();
            var resultado = empresa.TaxPT().DaDadosSerieAT(Serie(codigo: codigo)[0]);
            // Looking up by code returns exactly one series, carrying that code and the Approved
            // state.
            Assert.Equal(codigo, resultado.SeriesList.Single().ValidationCode);
            Assert.Equal(SeriesState.Approved, resultado.SeriesList[0].State);
            // For an unknown code, no result state carries return code "0".
            Assert.DoesNotContain(empresa.TaxPT().DaDadosSerieAT(Serie(codigo: "QQQQ2222")[0]).ResultStates, s => s.ReturnCode == "0");
        }

        [Fact]
        public void DaSeriesExpiradasNaoFinalizadas_ListsTheActiveSeriesPastTheirEnd()
        {
            // Every series is set to end yesterday. GR is set to state 0 and the others to state
            // 1, all with the same code.
            empresa.Sql("UPDATE SeriesVendas SET DataFinal = now() - interval '1 day', EstadoComunicacao = CASE TipoDoc WHEN 'GR' THEN 0 ELSE 1 END, CodigoFiscal = 'QWRT2345'");
            var series = empresa.TaxPT().DaSeriesExpiradasNaoFinalizadas();
            // GR is left out because it is not active, so FA and SD remain.
            Assert.Equal(new[] { "FA", "SD" }, series.Select(s => s.Documento).OrderBy(d => d));
            Assert.All(series, s => Assert.Equal(EnumEstadoComunicacao.Ativa, s.EstadoComunicacao));
            // Every series carries QWRT2345, so checking the first one holds whatever the order.
            Assert.Equal("QWRT2345", series[0].CodigoAT);
        }

        [Fact]
        public void ListaSeriesComunicacao_FiltersTheTransactionsAndLabelsTheirModule()
        {
            var taxPT = empresa.TaxPT();
            // Registers FA A numbers 1 and 2, then sends only number 1.
            foreach (var numero in new[] { 1, 2 })
                Chama(taxPT, "RegistaTransacao", "V", new GcpBEDocumentoVenda { Tipodoc = "FA", Serie = "A", NumDoc = numero }, Registo);
            Chama(taxPT, "EnviaTransacao", "000", "V", "FA", "A", "1", Registo);

            // Filtering on state 7, FA and module V keeps only the sent transaction. Its module is
            // labelled with the sales description.
            var lista = taxPT.ListaSeriesComunicacao(-1, DateTime.Today, DateTime.Today.AddDays(1), 7, null, "FA", "V", "NumDoc");
            Assert.Equal(1, lista.NumLinhas());
            Assert.Equal("1", lista.Valor("NumDoc"));
            Assert.Equal(Resources.RES_DescricaoModuloVendas, lista.Valor("DescricaoModulo"));
            // With -1 in the state position and only series "A" given, both transactions come
            // back.
            Assert.Equal(2, taxPT.ListaSeriesComunicacao(-1, DateTime.Today, DateTime.Today.AddDays(1), -1, "A", null, "", "NumDoc").NumLinhas());
            // A window starting tomorrow contains neither transaction, so the list is empty.
            Assert.True(taxPT.ListaSeriesComunicacao(-1, DateTime.Today.AddDays(1), DateTime.Today.AddDays(2), -1, null, null, null, "").Vazia());
        }

        [Fact]
        public void ValidaSerieDocumento_RefusesASalesSeriesNotActiveAtTheAuthority()
        {
            var taxPT = empresa.TaxPT();
            // A sales series still at state 0 raises a plain Exception. In this message %1 is the
            // document type and %2 the series, the reverse of the order in RES_SerieNaoExiste.
            var erro = Assert.Throws<Exception>(() => taxPT.ValidaSerieDocumento("A", "V", "FA"));
            Assert.Equal(Resources.RES_SerieNaoAtivaAT.Replace("%1", "FA").Replace("%2", "A"), erro.Message);
            empresa.Sql("UPDATE SeriesVendas SET EstadoComunicacao = 1 WHERE TipoDoc = 'FA'");
            Assert.True(taxPT.ValidaSerieDocumento("A", "V", "FA"));
        }

        [Fact]
        public void ValidaSerieDocumento_AcceptsInternalAndThirdPartySeries_OtherModules_AndCompaniesThatAreNotProductive()
        {
            // FA is marked internal and GR gets Origem 1. Neither is active at the authority.
            empresa.Sql("UPDATE SeriesVendas SET Interna = true WHERE TipoDoc = 'FA'; UPDATE SeriesVendas SET Origem = 1 WHERE TipoDoc = 'GR'");
            var taxPT = empresa.TaxPT();
            Assert.True(taxPT.ValidaSerieDocumento("A", "V", "FA"));
            Assert.True(taxPT.ValidaSerieDocumento("A", "V", "GR"));
            // Module "X" is accepted without any check against the authority.
            Assert.True(taxPT.ValidaSerieDocumento("A", "X", "FA"));
            // A company that is not productive accepts the series without it being active.
            Assert.True(Empresa.Portugal(produtiva: false).TaxPT().ValidaSerieDocumento("A", "V", "FA"));
        }

        [Fact]
        public void ValidaSerieDocumento_RefusesSelfBillingPurchasesAndCurrentAccountDocumentsNotActive()
        {
            // Sets up a purchase pair that differs only in AutoFacturacao, and a current-account
            // pair that differs only in whether a SAF-T type is set.
            empresa.Sql(@"INSERT INTO DocumentosCompra (Documento, TipoDocumento) VALUES ('VFA', 4), ('VFO', 4);
                INSERT INTO SeriesCompras (TipoDoc, Serie, AutoFacturacao) VALUES ('VFA', 'A', true), ('VFO', 'A', false);
                INSERT INTO DocumentosCCT (Documento, TipoDocumento, SAFTTipoDocumento) VALUES ('RE', 3, 'RC'), ('NL', 3, NULL);
                INSERT INTO SeriesCCT (TipoDoc, Serie) VALUES ('RE', 'A'), ('NL', 'A')");
            var taxPT = empresa.TaxPT();
            // The self-billing purchase series (AutoFacturacao true) is refused; its counterpart
            // is accepted.
            Assert.Throws<Exception>(() => taxPT.ValidaSerieDocumento("A", "C", "VFA"));
            Assert.True(taxPT.ValidaSerieDocumento("A", "C", "VFO"));
            // RE, which has SAF-T type RC, is refused; NL, with a NULL type, is accepted.
            Assert.Throws<Exception>(() => taxPT.ValidaSerieDocumento("A", "M", "RE"));
            Assert.True(taxPT.ValidaSerieDocumento("A", "M", "NL"));
        }

        [Fact]
        public void ValidaCaracteresCodigoFiscal_UpperCasesAndAcceptsOnlyTheAuthoritysCharacters()
        {
            var taxPT = empresa.TaxPT();
            string codigo = "qw23", invalido = "QW10", vazio = "", comA = "QWA2";
            // Through ref, the code is upper-cased in place as well as being checked.
            Assert.True(taxPT.ValidaCaracteresCodigoFiscal(ref codigo));
            Assert.Equal("QW23", codigo);
            // "QW10" fails where "QW23" passes, and an empty code is accepted.
            Assert.False(taxPT.ValidaCaracteresCodigoFiscal(ref invalido));
            Assert.True(taxPT.ValidaCaracteresCodigoFiscal(ref vazio));
            Assert.False(taxPT.ValidaCaracteresCodigoFiscal(ref comA));
            taxPT.TaxAuthorityPortugal.TestModeAT = true;
            // With TestModeAT set on the manager, the 'A' that was refused before is accepted.
            Assert.True(taxPT.ValidaCaracteresCodigoFiscal(ref comA));
            char caracter = 'a';
            // The single-character variant upper-cases its argument through ref as well.
            Assert.True(taxPT.ValidaCaracterCodigoFiscalSerie(ref caracter));
            Assert.Equal('A', caracter);
        }

        [Fact]
        public void Transactions_AreRegisteredFoundSentAndResent()
        {
            var taxPT = empresa.TaxPT();
            var documento = new GcpBEDocumentoVenda { Tipodoc = "FA", Serie = "A", NumDoc = 7 };
            // The two enum values give the same document two separate transactions.
            var alteracao = (string)Chama(taxPT, "RegistaTransacao", "V", documento, AlteracaoEstado);
            var registo = (string)Chama(taxPT, "RegistaTransacao", "V", documento, Registo);
            Assert.Equal(registo, Chama(taxPT, "DaIDTransacao", "000", "V", "FA", "A", "7", Registo));
            // Registering the same document and type again returns the existing id instead of
            // creating a new transaction.
            Assert.Equal(registo, Chama(taxPT, "RegistaTransacao", "V", documento, Registo));

            taxPT.EnviaTransacaoID(alteracao);
            // Sending the AlteracaoEstado transaction stores state 9. Sending it again by id
            // throws.
            Assert.Equal(9, empresa.Sql("SELECT EstadoComunicacao FROM TransacoesAT WHERE Id = $1", alteracao));
            Assert.Throws<Exception>(() => taxPT.EnviaTransacaoID(alteracao));

            taxPT.EnviaTransacaoID(registo);
            // Sending the Registo transaction stores state 7 and an authority code. Resending it
            // by id throws.
            Assert.Equal(7, empresa.Sql("SELECT EstadoComunicacao FROM TransacoesAT WHERE Id = $1", registo));
            Assert.NotNull(empresa.Sql("SELECT CodigoAT FROM TransacoesAT WHERE Id = $1", registo));
            Assert.Throws<Exception>(() => taxPT.ReenviaTransacaoID(registo));

            // Resending by document keys moves the AlteracaoEstado transaction from 9 to 7.
            Chama(taxPT, "ReenviaTransacao", "000", "V", "FA", "A", "7", AlteracaoEstado);
            Assert.Equal(7, empresa.Sql("SELECT EstadoComunicacao FROM TransacoesAT WHERE Id = $1", alteracao));
        }

        [Fact]
        public async Task RegisterDispatchAsync_RegistersOnceAndRefusesIncompleteOnes()
        {
            var guia = new DispatchRequest { DocumentNumber = "GR A/1", DocumentType = "GT", MovementStartTime = DateTime.Now, CustomerTaxId = "123456789", LoadingPoint = "Porto", UnloadingPoint = "Braga" };
            var resposta = (await empresa.TaxPT().RegisterDispatchAsync(guia));
            // A first registration returns "0" and a 12-character document code.
            Assert.Equal("0", resposta.ReturnCode);
            Assert.Equal(12, resposta.ATDocCodeID.Length);
            // Registering the same DocumentNumber a second time is refused.
            Assert.NotEqual("0", (await empresa.TaxPT().RegisterDispatchAsync(guia)).ReturnCode);
            // The number is changed first, so the next refusal can only come from the missing
            // UnloadingPoint, which the message names.
            guia.DocumentNumber = "GR A/2";
            guia.UnloadingPoint = null;
            Assert.Contains("UnloadingPoint", (await empresa.TaxPT().RegisterDispatchAsync(guia)).ReturnMessage);
        }

        [Fact]
        public void ValidateXMLGeneration_NeedsAFiscalTypeAndTheCustomersTaxId()
        {
            string mensagem = "";
            // FA for C1 passes and leaves the message empty.
            Assert.True(empresa.TaxPT().ValidateXMLGeneration("FA", "C1", ref mensagem));
            Assert.Equal("", mensagem);
            Assert.False(empresa.TaxPT().ValidateXMLGeneration("SD", "C2", ref mensagem));
            // SD for C2 fails, and the message names both the document type and the customer.
            Assert.Contains("SD", mensagem);
            Assert.Contains("C2", mensagem);
        }

        [Fact]
        public void Dispose_ClosesOnceAndTheFinalizerDoesNotEndTheProcess()
        {
            var taxPT = empresa.TaxPT();
            taxPT.Dispose();
            // A second Dispose must not throw.
            taxPT.Dispose();
            // This instance is never disposed. Collect and WaitForPendingFinalizers run its
            // finalizer during the test, so the test passes only if the process is still running
            // afterwards.
            new TaxPT();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
    }
}
