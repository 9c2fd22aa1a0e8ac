/*
 * Exposes, through COM, the Cape Verde tax-authority steps of the ERP: fiscal-machine series
 * lookups, and the validation, registration, XML building and cancellation of sales documents and
 * account settlements. Almost every public operation first checks that fiscal machines are in use
 * and that the headquarters location is Cape Verde, and returns a neutral value otherwise. The
 * validators read document-type settings from the ERP and append messages to a ref string. Only
 * when validation passes is the document handed to one of three lazily created service objects.
 * Those objects copy BusinessPlatform, Platform and CVTaxAutority_ClientSecret when first used, so
 * the host must set these properties before calling anything that reaches them. Registration turns
 * exceptions into appended messages and a false result, while cancellation throws when validation
 * fails.
 */
using Interop.ErpBS900;
using Interop.GcpBE900;
using Interop.StdBE900;
using Drarotro.MicroServices.Base;
using Drarotro.MicroServices.Base.DS;
using Drarotro.MicroServices.Base.Helpers;
using Drarotro.TaxCV.Properties;
using System;
using System.Runtime.InteropServices;


namespace Drarotro.TaxCV
{
    [ComVisible(true)]
    [ProgId("Drarotro_TaxCV")]
    [Guid("09CB89D0-2B61-419C-A914-DBE9A56A2803")]
    [ClassInterface(ClassInterfaceType.None)]
    public partial class TaxCV : ITaxCV, IDisposable
    {
        #region Inicialização

        /// <summary>
        /// Native handle that Dispose passes to CloseHandle and then resets to IntPtr.Zero.
        /// </summary>
        private IntPtr handle;
        /// <summary>
        /// Guards Dispose(bool) so its release steps run at most once, even when Dispose is
        /// followed by the finalizer or is called twice.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Component released only on an explicit Dispose call, not from the finalizer.
        /// </summary>
        private System.ComponentModel.Component component = new System.ComponentModel.Component();

        /// <summary>
        /// Win32 CloseHandle, used only by Dispose(bool) to release the native handle.
        /// </summary>
        [DllImport("Kernel32", CallingConvention = CallingConvention.StdCall)]
        private extern static Boolean CloseHandle(IntPtr handle);

        #endregion Inicialização

        #region Variáveis Globais

        // Plataforma de Negócio (Aplicação Erp)
        public Interop.ErpBS900.ErpBS BusinessPlatform { get; set; }

        // Plataforma Base
        public Interop.StdPlatBS900.StdPlatBS Platform { get; set; }

        /// <summary>
        /// Backing fields for the three service accessors below; each stays null until its property
        /// is first read and is then reused for the object's lifetime.
        /// </summary>
        private TaxAuthorityCapeVerdeManager m_objCertificacaoSoftwareCV_Base;
        private Drarotro.MicroServices.Sales.TaxAuthorityCapeVerde m_objCertificacaoSoftwareCV_Vendas;
        private Drarotro.MicroServices.PayablesReceivables.TaxAuthorityCapeVerde m_objCertificacaoSoftwareCV_PayablesReceivables;

        // CV Tax Autority Client Secret
        public string CVTaxAutority_ClientSecret { get; set; }

        // Acesso aos Webservices da Certificação Cabo Verde
        public TaxAuthorityCapeVerdeManager CertificacaoSoftwareCV_Base
        {
            // Creates the shared service object on first read and copies the platform objects and
            // client secret into it; changing those properties afterwards does not reach the
            // cached instance.
            get
            {
                // Lazy creation: UseProxy, ServiceAuthenticated, CheckTokens, the issue-location
                // lookup and DaNomeFiscal all go through this instance, so they share its proxy
                // setting and token state.
                if (m_objCertificacaoSoftwareCV_Base is null)
                {
                    m_objCertificacaoSoftwareCV_Base = new TaxAuthorityCapeVerdeManager();
                    m_objCertificacaoSoftwareCV_Base.BusinessPlatform = this.BusinessPlatform;
                    m_objCertificacaoSoftwareCV_Base.Platform = this.Platform;
                    m_objCertificacaoSoftwareCV_Base.CVTaxAutority_ClientSecret = this.CVTaxAutority_ClientSecret;
                }
                return m_objCertificacaoSoftwareCV_Base;
            }
        }

        // Acesso aos Webservices da Certificação Cabo Verde
        public Drarotro.MicroServices.Sales.TaxAuthorityCapeVerde CertificacaoSoftwareCV_Vendas
        {
            // Sales service object, created and configured the same way as
            // CertificacaoSoftwareCV_Base on first read and then cached.
            get
            {
                // Instances are created independently, so each of the three service objects
                // receives the values these properties hold at the moment that object is first
                // used.
                if (m_objCertificacaoSoftwareCV_Vendas is null)
                {
                    m_objCertificacaoSoftwareCV_Vendas = new Drarotro.MicroServices.Sales.TaxAuthorityCapeVerde();
                    m_objCertificacaoSoftwareCV_Vendas.BusinessPlatform = this.BusinessPlatform;
                    m_objCertificacaoSoftwareCV_Vendas.Platform = this.Platform;
                    m_objCertificacaoSoftwareCV_Vendas.CVTaxAutority_ClientSecret = this.CVTaxAutority_ClientSecret;
                }
                return m_objCertificacaoSoftwareCV_Vendas;
            }
        }

        // Acesso aos Webservices da Certificação Cabo Verde - Liquidações
        public Drarotro.MicroServices.PayablesReceivables.TaxAuthorityCapeVerde CertificacaoSoftwareCV_PayablesReceivables
        {
            // Settlement service object, used by the Liquidacoes methods for registration,
            // cancellation, XML and detail loading.
            get
            {
                // Set BusinessPlatform, Platform and CVTaxAutority_ClientSecret before the first
                // settlement call, because they are copied only here.
                if (m_objCertificacaoSoftwareCV_PayablesReceivables is null)
                {
                    m_objCertificacaoSoftwareCV_PayablesReceivables = new Drarotro.MicroServices.PayablesReceivables.TaxAuthorityCapeVerde();
                    m_objCertificacaoSoftwareCV_PayablesReceivables.BusinessPlatform = this.BusinessPlatform;
                    m_objCertificacaoSoftwareCV_PayablesReceivables.Platform = this.Platform;
                    m_objCertificacaoSoftwareCV_PayablesReceivables.CVTaxAutority_ClientSecret = this.CVTaxAutority_ClientSecret;
                }
                return m_objCertificacaoSoftwareCV_PayablesReceivables;
            }
        }

        #endregion Variáveis Globais

        /// <summary>
        /// Forces TLS 1.2 for outgoing web service calls as soon as the COM object is created.
        /// ServicePointManager is process-wide, so the setting also applies to every other HTTP
        /// caller in the same process.
        /// </summary>
        public TaxCV()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }


        /// <summary>
        /// Proxy flag stored on the base service object; reading or writing it creates that object,
        /// so platform properties should already be set.
        /// </summary>
        public bool UseProxy
        {
            get
            {
                return CertificacaoSoftwareCV_Base.UseProxy;
            }
            set
            {
                CertificacaoSoftwareCV_Base.UseProxy = value;
            }
        }
        /// <summary>
        /// Reports the authentication state held by the base service object without contacting the
        /// service itself.
        /// </summary>
        public bool ServiceAuthenticated()
        {
            return CertificacaoSoftwareCV_Base.ServiceAuthenticated;
        }
        /// <summary>
        /// Delegates token checking to the base service object; the other two service objects keep
        /// their own state and are not consulted.
        /// </summary>
        public bool CheckTokens()
        {
            return CertificacaoSoftwareCV_Base.CheckTokens();
        }
        #region Séries Máquinas Fiscais       
        /// <summary>
        /// Returns the LED number that the shared series helper finds for the module, document type
        /// and code. Callers treat a negative value as an invalid LED.
        /// </summary>
        public int SeriesMaquinasFiscaisDaLED(string modulo, string tipoDocumento, string codigo)
        {
            return BasDSSeriesMaquinasFiscais.DaLED(this.BusinessPlatform, modulo, tipoDocumento, codigo);
        }

        /// <summary>
        /// Returns false only when both the document type and the series are non-blank and the
        /// series attribute "Origem" converts to 1. Blank input or any other Origem value gives
        /// true. Callers treat false as a signal to skip registration or cancellation for that
        /// series.
        /// </summary>
        public bool SeriesMaquinasFiscaisValidaAplicacaoTerceira(string modulo, string tipoDocumento, string serie)
        {
            // With a blank type or series the attribute lookup is skipped entirely, so such input
            // always passes.
            if (!string.IsNullOrWhiteSpace(tipoDocumento) && !string.IsNullOrWhiteSpace(serie))
            {
                if (BusinessPlatform.DSO.Plat.Utils.FInt(BusinessPlatform.Comercial.Series.DaValorAtributo(modulo, tipoDocumento, serie, "Origem")) == 1)
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Tells whether the fiscal-machine series id is already linked, with the same series code
        /// and LED, to a document type other than TipoDocumento. An empty id returns false without
        /// querying.
        /// </summary>
        public bool SeriesMaquinasFiscaisExisteSerieLEDRegistada(string id, string TipoDocumento, string Codigo, int LED)
        {
            if (!string.IsNullOrEmpty(id))
            {
                string strSQL = "";
                // The first half of the query searches sales series. The document's own type is
                // excluded with <>, so only a different type using the same series counts as a
                // clash.
                strSQL += string.Format("SELECT TipoDoc, Serie, IdSerieMaquinasFiscais FROM SeriesVendas (NOLOCK) S " + "INNER JOIN SeriesMaquinasFiscais	(NOLOCK) SF	ON S.IdSerieMaquinasFiscais = SF.Id " + "WHERE S.IdSerieMaquinasFiscais = '{0}' AND S.TipoDoc <> '{1}' AND S.Serie = '{2}' AND SF.LED = {3} ", EscapeSql(id), EscapeSql(TipoDocumento), EscapeSql(Codigo), LED) + Environment.NewLine;
                // UNION merges sales and current-account series, so a clash in either table makes
                // the row count non-zero.
                strSQL += " UNION " + Environment.NewLine;
                // Same filter against the SeriesCCT table. Text values pass through EscapeSql,
                // while LED is an int and is formatted directly.
                strSQL += string.Format("SELECT TipoDoc, Serie, IdSerieMaquinasFiscais FROM SeriesCCT    (NOLOCK) S " + "INNER JOIN SeriesMaquinasFiscais	(NOLOCK) SF	ON S.IdSerieMaquinasFiscais = SF.Id " + "WHERE S.IdSerieMaquinasFiscais = '{0}' AND S.TipoDoc <> '{1}' AND S.Serie = '{2}' AND SF.LED = {3}", EscapeSql(id), EscapeSql(TipoDocumento), EscapeSql(Codigo), LED);
                return BusinessPlatform.Consulta(strSQL).NumLinhas() != 0;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Checks for any fiscal-machine series with this code and LED; TOP 1 stops the scan at the
        /// first match.
        /// </summary>
        public bool SeriesMaquinasFiscaisExisteSerieLED(string Codigo, int LED)
        {
            string strSQL = string.Format("SELECT TOP 1 Id FROM SeriesMaquinasFiscais WITH (NOLOCK) WHERE Codigo = '{0}' AND LED = '{1}'", EscapeSql(Codigo), LED);
            return BusinessPlatform.Consulta(strSQL).NumLinhas() != 0;
        }

        /// <summary>
        /// Checks only the code, whatever its LED.
        /// </summary>
        public bool SeriesMaquinasFiscaisExiste(string Codigo)
        {
            string strSQL = string.Format("SELECT TOP 1 Id FROM SeriesMaquinasFiscais WITH (NOLOCK) WHERE Codigo = '{0}'", EscapeSql(Codigo));
            return BusinessPlatform.Consulta(strSQL).NumLinhas() != 0;
        }

        /// <summary>
        /// Devolve dataset com informação de locais de emissão em Cabo-Verde, segundo o webservice disponibilizado pela AT.
        /// </summary>
        /// <returns></returns>
        public GcpBESeriesMaquinasFiscais SeriesMaquinasFiscaisDevolveLocaisEmissaoCaboVerdeWS()
        {
            // The web service result is returned as a series business object built by the base
            // service object.
            return CertificacaoSoftwareCV_Base.GetAllIssues();
        }

        /// <summary>
        /// Reads one attribute of the series identified by code and LED through the shared series
        /// helper.
        /// </summary>
        public string SeriesMaquinasFiscaisDaValorAtributo(string Codigo, int LED, string strAtributo)
        {
            return BasDSSeriesMaquinasFiscais.DaValorAtributo(this.BusinessPlatform, Codigo, LED, strAtributo);
        }

        #endregion


        #region Vendas

        /// <summary>
        /// A sales document counts as certified when its Assinatura column is non-empty after
        /// ISNULL. The check looks at the CabecDoc header table only.
        /// </summary>
        public bool TabVendasExistemDocumentosCertificados(string TipoDoc, string Serie)
        {
            string stringSQL = string.Format("TipoDoc = '{0}' AND Serie = '{1}' AND LEN(ISNULL(Assinatura,'')) > 0", EscapeSql(TipoDoc), EscapeSql(Serie));
            return BusinessPlatform.DSO.Plat.Registos.ExisteWhere("CabecDoc", stringSQL);
        }


        /// <summary>
        /// Returns true without contacting the service when fiscal machines are off, the location
        /// is not Cape Verde, or the document's series has Origem 1. Otherwise it validates the
        /// reason and then cancels through the sales service, or throws with the collected
        /// validation messages.
        /// </summary>
        public bool VendasCancelarDocumentoATCaboVerde(string ID, string motivo, string observacoes, ref string strAvisos)
        {
            if (!BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais || BusinessPlatform.Contexto.LocalizacaoSede != EnumLocalizacaoSede.lsCaboVerde)
            {
                return true;
            }

            string strTmp = "";

            if (BusinessPlatform.Contexto.LocalizacaoSede == EnumLocalizacaoSede.lsCaboVerde)
            {

                // The document's type and series are read by ID, because the caller passes only
                // the ID.
                StdBECampos listaCampos = BusinessPlatform.Comercial.Vendas.DaValorAtributosID(ID, "TipoDoc", "Serie");
                var tipoDoc = BusinessPlatform.DSO.Plat.Utils.FStr(listaCampos["TipoDoc"].Valor);
                var serie = BusinessPlatform.DSO.Plat.Utils.FStr(listaCampos["Serie"].Valor);
                if (SeriesMaquinasFiscaisValidaAplicacaoTerceira("V", tipoDoc, serie))
                {
                    // strTmp collects the validator's messages and is used only in the exception
                    // text; strAvisos is filled by the service call.
                    if (VendasValidaCancelamentoCaboVerde(tipoDoc, motivo, observacoes, ref strTmp))
                    {
                        // The "REENVIO|" marker is stripped before sending. The validator skips
                        // its reason checks when the marker is present, so a reason marked this
                        // way still reaches the service.
                        motivo = motivo?.Replace("REENVIO|", "");
                        return CertificacaoSoftwareCV_Vendas.CancelDocument(ID, motivo, observacoes, ref strAvisos);
                    }
                    // Reached only when validation fails; the exception message is the method
                    // label followed by every message collected in strTmp.
                    throw new Exception(string.Format("VndBSVendas.CancelarDocumentoATCaboVerde {0}", strTmp));
                }
                return true;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Works like VendasCancelarDocumentoATCaboVerde but calls CancelDocumentNumber and leaves
        /// the "REENVIO|" marker in motivo. A failed validation throws only when a message was
        /// collected; otherwise control falls through to return false.
        /// </summary>
        public bool VendasCancelarNumeradorDocumentoATCaboVerde(string ID, string motivo, string observacoes, ref string strAvisos)
        {
            if (!BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais || BusinessPlatform.Contexto.LocalizacaoSede != EnumLocalizacaoSede.lsCaboVerde)
            {
                return true;
            }

            string strTmp = "";

            if (BusinessPlatform.Contexto.LocalizacaoSede == EnumLocalizacaoSede.lsCaboVerde)
            {
                StdBECampos listaCampos = BusinessPlatform.Comercial.Vendas.DaValorAtributosID(ID, "TipoDoc", "Serie");
                var tipoDoc = BusinessPlatform.DSO.Plat.Utils.FStr(listaCampos["TipoDoc"].Valor);
                var serie = BusinessPlatform.DSO.Plat.Utils.FStr(listaCampos["Serie"].Valor);
                if (SeriesMaquinasFiscaisValidaAplicacaoTerceira("V", tipoDoc, serie))
                {
                    // Unlike document cancellation, a failed validation with an empty message does
                    // not throw.
                    if (VendasValidaCancelamentoCaboVerde(tipoDoc, motivo, observacoes, ref strTmp))
                        return CertificacaoSoftwareCV_Vendas.CancelDocumentNumber(ID, motivo, observacoes, ref strAvisos);
                    else if (!string.IsNullOrEmpty(strTmp))
                        throw new Exception(string.Format("VndBSVendas.CancelarNumeradorDocumentoATCaboVerde {0}", strTmp));
                }
                else
                {
                    return true;
                }
            }

            // Reached only when validation failed and left no message text.
            return false;
        }


        /// <summary>
        /// Devolve XML com folha de rosto
        /// </summary>
        /// <param name="DocumentoVenda"></param>
        /// <returns></returns>
        public string VendasDaXMLDocumentoATCaboVerde(GcpBEDocumentoVenda DocumentoVenda)
        {
            // Outside Cape Verde, or without fiscal machines, the result is an empty string rather
            // than an exception.
            if (!BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais || BusinessPlatform.Contexto.LocalizacaoSede != EnumLocalizacaoSede.lsCaboVerde)
            {
                return "";
            }

            if (BusinessPlatform.Contexto.LocalizacaoSede == EnumLocalizacaoSede.lsCaboVerde)
            {
                // The XML comes entirely from the sales service object; this class adds no content
                // to it.
                return CertificacaoSoftwareCV_Vendas.GetXML(DocumentoVenda);
            }
            else
                return string.Empty;
        }

        /// <summary>
        /// Resend entry point: runs the same validation as registration and then calls
        /// ResendDocument instead of RegisterDocument.
        /// </summary>
        public bool VendasReenviarDocumentoATCaboVerde(GcpBEDocumentoVenda DocumentoVenda, string Motivo, string DescricaoMotivo, ref string Erros, GcpBETabVenda TabVendas = null)
        {
            return VendasRegistarDocumentoInternoATCaboVerde(DocumentoVenda, Motivo, DescricaoMotivo, true, ref Erros, TabVendas);
        }

        /// <summary>
        /// Calls the internal method with reenvio set to false whatever its own reenvio argument
        /// holds, so this path always ends in RegisterDocument.
        /// </summary>
        public bool VendasRegistarDocumentoATCaboVerde(GcpBEDocumentoVenda DocumentoVenda, string Motivo, string DescricaoMotivo, bool reenvio, ref string Erros, GcpBETabVenda TabVendas = null)
        {
            return VendasRegistarDocumentoInternoATCaboVerde(DocumentoVenda, Motivo, DescricaoMotivo, false, ref Erros, TabVendas);
        }

        public bool VendasValidaEdicaoDocumentoMaquinasFiscais(string ID)
        {
            // Editing is allowed unless the fiscal-machine record's Estado equals the Valido state
            // code.
            return (BusinessPlatform.Comercial.MaquinasFiscais.DaValorAtributo(ID, "Estado") != BusinessPlatform.DSO.Plat.Utils.FInt(ConstantsHelper.enuEstadoComunicacaoMaquinasFiscais.Valido));
        }

        /// <summary>
        /// Cancellation check that applies only to document type 4 and to type 3 with goods in
        /// circulation; every other type passes. Messages are appended to StrErro, so several
        /// failures are all reported together.
        /// </summary>
        private bool VendasValidaCancelamentoCaboVerde(string tabDocumento, string motivoEmissao, string descricaoMotivo, ref string StrErro)
        {
            bool result = true;
            string strTmp = "";

            if (BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais && BusinessPlatform.Contexto.LocalizacaoSede == EnumLocalizacaoSede.lsCaboVerde)
            {
                // Settings are read from the document-type table, not from the document itself.
                StdBECampos listaCampos = BusinessPlatform.Comercial.TabVendas.DaValorAtributos(tabDocumento, "TipoDocumento", "BensCirculacao", "SAFTTipoDocumento");
                int tipoDocumento = BusinessPlatform.DSO.Plat.Utils.FInt(listaCampos["TipoDocumento"].Valor);
                bool bensCirculacao = BusinessPlatform.DSO.Plat.Utils.FBool(listaCampos["BensCirculacao"].Valor);
                string saftTipoDocumento = BusinessPlatform.DSO.Plat.Utils.FStr(listaCampos["SAFTTipoDocumento"].Valor);

                // Example: type 3 with BensCirculacao false skips every check and returns true.
                if (tipoDocumento == 4 || (tipoDocumento == 3 && bensCirculacao))
                {
                    // Reasons containing "REENVIO|" skip the fiscal-reason checks, so a resend is
                    // not blocked by reason rules.
                    if (!string.IsNullOrEmpty(motivoEmissao) && !motivoEmissao.Contains("REENVIO|"))
                    {
                        motivoEmissao = motivoEmissao.Replace("REENVIO|", "");
                        // A reversal reason must have a MotivoFiscal; an empty value is reported
                        // as an error.
                        strTmp = BusinessPlatform.Comercial.MotivosEstorno.DaValorAtributo(motivoEmissao, "MotivoFiscal");
                        if (string.IsNullOrEmpty(strTmp))
                        {
                            StrErro += string.Format(Resources.RES_MotivoEstornoFiscal, motivoEmissao) + Environment.NewLine;
                            result = false;
                        }
                        else if (BusinessPlatform.DSO.Plat.Utils.FInt(strTmp) == 0)
                        {
                            if (string.IsNullOrEmpty(descricaoMotivo))
                            {
                                StrErro += string.Format(Resources.RES_ObservacoesVazio, motivoEmissao) + Environment.NewLine;
                                result = false;
                            }
                            else if (descricaoMotivo.Length < 9)
                            {
                                StrErro += string.Format(Resources.RES_ObservacoesVazio, motivoEmissao) + Environment.NewLine;
                                result = false;
                            }
                        }
                    }

                    motivoEmissao = motivoEmissao?.Replace("REENVIO|", "");
                    // An empty SAFT document type is an error whatever the reason; the message is
                    // application resource string 16426.
                    if (string.IsNullOrEmpty(saftTipoDocumento))
                    {
                        StrErro += BusinessPlatform.DSO.Plat.Localizacao.DaResStringApl(16426, "GCP") + Environment.NewLine;
                        result = false;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Registers or resends a sales document. It returns true when the feature is off, when
        /// validation fails or when the service call finishes; false appears only when an exception
        /// was caught, with its message appended to Erros.
        /// </summary>
        private bool VendasRegistarDocumentoInternoATCaboVerde(GcpBEDocumentoVenda DocumentoVenda, string Motivo, string DescricaoMotivo, bool reenvio, ref string Erros, GcpBETabVenda TabVendas = null)
        {
            if (!BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais || BusinessPlatform.Contexto.LocalizacaoSede != EnumLocalizacaoSede.lsCaboVerde)
            {
                return true;
            }

            try
            {

                if (BusinessPlatform.Contexto.LocalizacaoSede == EnumLocalizacaoSede.lsCaboVerde)
                {
                    // Loads the document-type settings when the caller did not supply them, so
                    // validation and the service call both see the same TabVendas object.
                    if (TabVendas == null)
                    {
                        TabVendas = BusinessPlatform.Comercial.TabVendas.Edita(DocumentoVenda.Tipodoc);
                    }

                    // Validation runs as a transformed document arriving through registration. The
                    // original-document reference and emission reason checks are therefore
                    // skipped, and document types that need no communication make validation
                    // return false.
                    if (VendasValidaActualizacaoCaboVerde(DocumentoVenda, TabVendas, true, ref Erros, true))
                    {
                        if (!reenvio)
                        {
                            // The service result is not checked; success is assumed
                            // unless the call throws.
                            CertificacaoSoftwareCV_Vendas.RegisterDocument(DocumentoVenda, Motivo, DescricaoMotivo, TabVendas);
                        }
                        else
                        {
                            CertificacaoSoftwareCV_Vendas.ResendDocument(DocumentoVenda, Motivo, DescricaoMotivo, TabVendas);
                        }
                        return true;
                    }
                }
                // A failed validation also returns true, so the caller learns of validation
                // problems only through the text appended to Erros.
                return true;

            }
            catch (Exception ex)
            {
                // Any exception from the table load, the validation or the service is reduced to
                // its message, so the stack trace is lost.
                Erros += ex.Message + Environment.NewLine;
            }

            return false;
        }

        /// <summary>
        /// Valida Actualização do documento a ser transmitido para a Autoridade Tributária de Cabo Verde.
        /// </summary>
        /// <param name="clsDocumentoVenda"></param>
        /// <param name="StrErro"></param>
        /// <returns></returns>
        private bool VendasValidaActualizacaoCaboVerde(GcpBEDocumentoVenda clsDocumentoVenda, GcpBETabVenda clsTabVenda, bool DocumentoTransformado, ref string StrErro, bool ViaRegisto = false)
        {
            // Pre-transmission check. A series with Origem 1 returns false immediately with no
            // message. Types 4 and 3 with goods in circulation get carrier, LED,
            // original-reference, SAFT-type, value-limit and reason checks. Any other type passes,
            // unless ViaRegisto is true, in which case it fails silently.
            bool result = true;

            if (BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais && BusinessPlatform.Contexto.LocalizacaoSede == EnumLocalizacaoSede.lsCaboVerde)
            {

                // Validar se a série é gerada de "origem" aplicação externa 
                if (!SeriesMaquinasFiscaisValidaAplicacaoTerceira("V", clsDocumentoVenda.Tipodoc, clsDocumentoVenda.Serie))
                    return false;

                // When no carrier entity is set, the carrier entity type is also set to empty, so
                // the two fields stay consistent.
                if (string.IsNullOrEmpty(clsDocumentoVenda.EntidadeTransporte))
                {
                    string tipoEntidadeTransporte = string.Empty;
                    clsDocumentoVenda.set_TipoEntidadeTransporte(ref tipoEntidadeTransporte);
                }

                if (clsTabVenda.TipoDocumento == 3 && (clsTabVenda.BensCirculacao == true))
                {
                    // A goods-transport document needs either own transport or a non-blank carrier
                    // entity.
                    if ((clsDocumentoVenda.TransportePropriaEntidade == false) && String.IsNullOrWhiteSpace(clsDocumentoVenda.EntidadeTransporte))
                    {
                        result = false;
                        StrErro += Resources.RES_EntidadeTransporte + Environment.NewLine;
                    }
                }

                // Documento Fiscal e Guia de Transporte de Bens             
                if (clsTabVenda.TipoDocumento == 4 || (clsTabVenda.TipoDocumento == 3 && (clsTabVenda.BensCirculacao == true)))
                {
                    // validar se é a ERP ou a AT que vai gerar a série
                    if (BasDSSeriesMaquinasFiscais.DaLED(this.BusinessPlatform, "V", clsDocumentoVenda.Tipodoc, clsDocumentoVenda.Serie) < 0)
                    {
                        result = false;
                        StrErro += String.Format(Resources.RES_LEDInvalido, clsDocumentoVenda.Serie, clsDocumentoVenda.Tipodoc) + Environment.NewLine;
                    }

                    // Only documents created directly, not transformed ones, have their
                    // original-document reference checked.
                    if (!DocumentoTransformado)
                    {
                        // An empty reference or the RefDocOriginal_ND constant skips the check;
                        // any other value must be an existing sales type that has a SAFT document
                        // type.
                        if (!string.IsNullOrWhiteSpace(clsDocumentoVenda.RefTipoDocOrig) && clsDocumentoVenda.RefTipoDocOrig != ConstantsHelper.RefDocOriginal_ND)
                            if (!BusinessPlatform.Comercial.TabVendas.Existe(clsDocumentoVenda.RefTipoDocOrig))
                            {
                                result = false;
                                StrErro += String.Format(Resources.RES_RefenciaTipoDocumentoOriginal, clsDocumentoVenda.RefTipoDocOrig) + Environment.NewLine;
                            }
                            else
                            {
                                var TipoDocSaft = BusinessPlatform.Comercial.TabVendas.DaValorAtributo(clsDocumentoVenda.RefTipoDocOrig, "SAFTTipoDocumento");
                                if (string.IsNullOrEmpty(TipoDocSaft))
                                {
                                    result = false;
                                    StrErro += String.Format(Resources.RES_RefenciaTipoDocumentoSAFT, clsDocumentoVenda.RefTipoDocOrig) + Environment.NewLine;
                                }
                            }
                    }

                    // Leading zeros are removed before comparing, so a SAFT code "03" is handled
                    // as "3".
                    string strSAFTTipoDoc = clsTabVenda.SAFTTipoDoc.TrimStart(new Char[] { '0' });

                    // Tipo Documento
                    if (string.IsNullOrEmpty(clsTabVenda.SAFTTipoDoc))
                    {
                        StrErro += BusinessPlatform.DSO.Plat.Localizacao.DaResStringApl(16426, "GCP") + Environment.NewLine;
                        result = false;
                    }

                    if (!string.IsNullOrEmpty(strSAFTTipoDoc))
                    {
                        if (strSAFTTipoDoc == "3")
                        {
                            // A ValorLimite of zero disables the identification threshold.
                            if ((clsTabVenda.ValorLimite != 0))
                            {
                                // The comparison uses the rounding decimals of the base currency,
                                // so both the document total and the limit are first expressed at
                                // the same precision.
                                int intDecimaisBase = this.BusinessPlatform.DSO.Plat.Utils.FInt(this.BusinessPlatform.Comercial.Moedas.DaValorAtributo(this.BusinessPlatform.Contexto.MoedaBase, "DecArredonda"));
                                double dblValorDocumentoMoedaBase = clsDocumentoVenda.TotalDocumento;

                                // Totals in a foreign currency are converted to the base currency
                                // with the document's exchange rates before being compared with
                                // the limit.
                                if (clsDocumentoVenda.Moeda != this.BusinessPlatform.Contexto.MoedaBase)
                                {
                                    dblValorDocumentoMoedaBase = FunctionsHelper.TransfMOrigMBase(dblValorDocumentoMoedaBase, clsDocumentoVenda.Cambio, clsDocumentoVenda.CambioMBase, MicroServices.Base.Helpers.ConstantsHelper.MOEDASTipoArred.Arred_Total);
                                }

                                // The comparison is strictly greater-than, so a total equal to the
                                // limit after rounding does not require customer identification.
                                if (DrarotroSupportNetSupport.PInvoke.SafeNative.u2lpri.Arredonda(dblValorDocumentoMoedaBase, (short)intDecimaisBase) > DrarotroSupportNetSupport.PInvoke.SafeNative.u2lpri.Arredonda(clsTabVenda.ValorLimite, (short)intDecimaisBase))
                                {
                                    // Above the limit, the customer tax number, name and country
                                    // must all be non-blank; one missing field produces one
                                    // message with the formatted limit.
                                    if (string.IsNullOrWhiteSpace(clsDocumentoVenda.NumContribuinteFac) || string.IsNullOrWhiteSpace(clsDocumentoVenda.NomeFac) || string.IsNullOrWhiteSpace(clsDocumentoVenda.PaisFac))
                                    {
                                        // Example: a limit of 1234567.5 is formatted as
                                        // "1,234,567.50" under the current culture before being
                                        // placed in the message.
                                        string strFormatValueLimit = string.Format("{0:###,###,##0.00}", clsTabVenda.ValorLimite);
                                        StrErro += string.Format(Resources.RES_CapeVerdeValueLimitIdentification, this.BusinessPlatform.Contexto.MoedaBase, strFormatValueLimit);
                                        result = false;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (!DocumentoTransformado)
                            {
                                // The emission reason is read through a late-bound dynamic call.
                                // The non-short-circuit & still runs the reason check when result
                                // is already false, so its messages are added as well.
                                result = (result & VendasValidaMotivoEmissaoCaboVerde(clsTabVenda, ((dynamic)clsDocumentoVenda).get_MotivoEmissao(), ref StrErro));
                            }

                        }

                    }
                }
                else if (ViaRegisto)
                {
                    // Through registration, document types outside the fiscal set are rejected
                    // without a message, which makes the caller skip the service call.
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Checks the emission reason for SAFT codes 5, 6 and 8. A reason that is given must map to
        /// a MotivoFiscal, and for those codes a MotivoFiscal is mandatory and limited to certain
        /// values. Other codes only get the mapping check.
        /// </summary>
        private bool VendasValidaMotivoEmissaoCaboVerde(GcpBETabVenda clsTabVenda, string MotivoEmissao, ref string StrErro)
        {
            bool result = true;

            // Leading zeros are removed again so that "05" matches "5".
            string strSAFTTipoDoc = clsTabVenda.SAFTTipoDoc.TrimStart(new Char[] { '0' });

            string strTipoMotivo = "";

            // Validar Motivo de Emissão - Motivos de Estorno - Tem de estar definido o MotivoFiscal
            if (!string.IsNullOrEmpty(MotivoEmissao))
            {
                // An empty MotivoEmissao leaves strTipoMotivo empty, which the code-specific
                // checks below then report as a missing reason.
                strTipoMotivo = BusinessPlatform.Comercial.MotivosEstorno.DaValorAtributo(MotivoEmissao, "MotivoFiscal");
                if (string.IsNullOrEmpty(strTipoMotivo))
                {
                    StrErro += string.Format(Resources.RES_MotivoEstornoFiscal, MotivoEmissao) + Environment.NewLine;
                    result = false;
                }
            }

            if (strSAFTTipoDoc == "5" || strSAFTTipoDoc == "6" || strSAFTTipoDoc == "8")
            {
                if (string.IsNullOrEmpty(strTipoMotivo))
                {
                    StrErro += Resources.RES_MotivoEstornoNaoDefinido + Environment.NewLine;
                    result = false;
                }

                // For code 5, MotivoFiscal "0", "4" and the DebitoDespesas constant are rejected.
                if (strSAFTTipoDoc == "5")
                {
                    if (strTipoMotivo == "0" || strTipoMotivo == "4"
                                             || strTipoMotivo == MicroServices.Base.Helpers.ConstantsHelper.MotivosFiscais_DebitoDespesas)
                    {
                        StrErro += Resources.RES_MotivoFiscalNaoPermitido + Environment.NewLine;
                        result = false;
                    }
                }

                // For code 6, MotivoFiscal "0" and "7" are rejected.
                if (strSAFTTipoDoc == "6")
                {
                    if (strTipoMotivo == "0" || strTipoMotivo == "7")
                    {
                        StrErro += Resources.RES_MotivoFiscalNaoPermitido + Environment.NewLine;
                        result = false;
                    }
                }

                // For code 8, only "4" is accepted, and the DebitoDespesas constant is rejected as
                // well; every other value produces the not-allowed message.
                if (strSAFTTipoDoc == "8")
                {
                    if (strTipoMotivo != "4" || strTipoMotivo == MicroServices.Base.Helpers.ConstantsHelper.MotivosFiscais_DebitoDespesas)
                    {
                        StrErro += Resources.RES_MotivoFiscalNaoPermitido + Environment.NewLine;
                        result = false;
                    }
                }
            }


            return result;
        }

        #endregion


        #region Liquidações

        /// <summary>
        /// Cancels a settlement number. It applies only to settlement types that are not generated
        /// by automatic liquidation and whose Natureza is "D"; everything else returns true. A
        /// failed validation throws with the collected messages.
        /// </summary>
        public bool LiquidacoesCancelarNumeradorDocumentoATCaboVerde(string filial, string tipoDocumento, string serie, int numeroDocumento, string motivoAnulacao, string descricaoMotivo, ref string avisos)
        {
            if (!BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais || BusinessPlatform.Contexto.LocalizacaoSede != EnumLocalizacaoSede.lsCaboVerde)
            {
                return true;
            }

            // Settlement types that some sales document generates automatically are never sent to
            // the service from here.
            if (!LiquidacaoAutomatica(tipoDocumento))
            {
                string strTmp = "";

                // Natureza is read from the current-account document-type table; only "D" is
                // communicated.
                string natureza = BusinessPlatform.DSO.Plat.Utils.FStr(BusinessPlatform.Comercial.TabCCorrentes.DaValorAtributo(tipoDocumento, "Natureza"));
                if (natureza == "D")
                {
                    if (LiquidacoesValidaCancelamentoCaboVerde(filial, tipoDocumento, serie, numeroDocumento, motivoAnulacao, descricaoMotivo, ref strTmp))
                        return CertificacaoSoftwareCV_PayablesReceivables.CancelDocumentNumber(filial, tipoDocumento, serie, numeroDocumento, motivoAnulacao, descricaoMotivo, ref avisos);
                    else
                        throw new Exception(string.Format("CctBSLiquidacoes.CancelarNumeradorDocumentoATCaboVerde {0}", strTmp));
                }
            }
            return true;
        }

        /// <summary>
        /// Same flow as number cancellation but calls CancelDocument on the settlement service.
        /// </summary>
        public bool LiquidacoesCancelarDocumentoATCaboVerde(string filial, string tipoDocumento, string serie, int numeroDocumento, string motivoAnulacao, string descricaoMotivo, ref string avisos)
        {
            if (!BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais || BusinessPlatform.Contexto.LocalizacaoSede != EnumLocalizacaoSede.lsCaboVerde)
            {
                return true;
            }

            string strTmp = "";

            if (!LiquidacaoAutomatica(tipoDocumento))
            {
                string natureza = BusinessPlatform.DSO.Plat.Utils.FStr(BusinessPlatform.Comercial.TabCCorrentes.DaValorAtributo(tipoDocumento, "Natureza"));
                if (natureza == "D")
                {
                    // The validator fails without a message when the type's TipoDocumento is not
                    // 3, in which case the exception holds only the method label.
                    if (LiquidacoesValidaCancelamentoCaboVerde(filial, tipoDocumento, serie, numeroDocumento, motivoAnulacao, descricaoMotivo, ref strTmp))
                        return CertificacaoSoftwareCV_PayablesReceivables.CancelDocument(filial, tipoDocumento, serie, numeroDocumento, motivoAnulacao, descricaoMotivo, ref avisos);
                    else
                        throw new Exception(string.Format("CctBSLiquidacoes.CancelarDocumentoATCaboVerde {0}", strTmp));
                }
            }
            return true;
        }

        /// <summary>
        /// Passes every argument unchanged to the settlement service; the -1.0 defaults for the
        /// exchange rates reach it as-is.
        /// </summary>
        public GcpBELinhasLiqDetalhe LiquidacoesCarregaDadosDetalhe(string strModulo, string strFilial, string strTipoDoc, string strSerie, int lngNumDoc, string IdLinhaDoc, string MoedaLiquidacao, double dblCambioActual = -1.0, double dblCambioEsp = -1.0)
        {
            return CertificacaoSoftwareCV_PayablesReceivables.CarregaDadosDetalhe(strModulo, strFilial, strTipoDoc, strSerie, lngNumDoc, IdLinhaDoc, MoedaLiquidacao, dblCambioActual, dblCambioEsp);
        }

        public string LiquidacoesDaXMLDocumentoATCaboVerde(GcpBEDocumentoLiq document)
        {
            if (!BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais || BusinessPlatform.Contexto.LocalizacaoSede != EnumLocalizacaoSede.lsCaboVerde)
            {
                return "";
            }

            // Settlement XML comes only from the settlement service object.
            if (BusinessPlatform.Contexto.LocalizacaoSede == EnumLocalizacaoSede.lsCaboVerde)
            {
                return CertificacaoSoftwareCV_PayablesReceivables.GetXML(document);
            }
            else
                return string.Empty;

        }

        /// <summary>
        /// Registers a settlement. Automatic-liquidation types and documents that fail validation
        /// return true without calling the service; an exception appends its message to Erros and
        /// returns false.
        /// </summary>
        public bool LiquidacoesRegistarDocumentoATCaboVerde(GcpBEDocumentoLiq DocumentoLiq, string Motivo, string DescricaoMotivo, ref string Erros)
        {
            if (!BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais || BusinessPlatform.Contexto.LocalizacaoSede != EnumLocalizacaoSede.lsCaboVerde)
            {
                return true;
            }

            try
            {
                // && evaluates the automatic-liquidation check first, so validation and its
                // messages are skipped for those types.
                if (!LiquidacaoAutomatica(DocumentoLiq.Tipodoc) && LiquidacoesValidaActualizacaoCaboVerde(DocumentoLiq, ref Erros, true))
                {
                    CertificacaoSoftwareCV_PayablesReceivables.RegisterDocument(DocumentoLiq, Motivo, DescricaoMotivo);
                }
                return true;
            }
            catch (Exception ex)
            {
                Erros += ex.Message + Environment.NewLine;
            }

            return false;
        }

        /// <summary>
        /// Validates a settlement before registration. Only Natureza "D" with TipoDocumento 3 is
        /// checked, for a valid LED under module "M" and a non-empty SAFT type. Other types pass,
        /// unless ViaRegisto is true, in which case they fail silently.
        /// </summary>
        public bool LiquidacoesValidaActualizacaoCaboVerde(GcpBEDocumentoLiq DocumentoLiq, ref string StrErro, bool ViaRegisto = false)
        {
            bool result = true;

            if (BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais && BusinessPlatform.Contexto.LocalizacaoSede == EnumLocalizacaoSede.lsCaboVerde)
            {

                if (!LiquidacaoAutomatica(DocumentoLiq.Tipodoc))
                {
                    var campos = BusinessPlatform.Comercial.TabCCorrentes.DaValorAtributos(DocumentoLiq.Tipodoc, "SAFTTipoDocumento", "TipoDocumento", "Natureza");
                    // A null attribute set from the type table skips all checks and leaves result
                    // true.
                    if (campos != null)
                    {
                        var tipoDocumento = this.BusinessPlatform.DSO.Plat.Utils.FInt(campos["TipoDocumento"].Valor);
                        string natureza = this.BusinessPlatform.DSO.Plat.Utils.FStr(campos["Natureza"].Valor);

                        if (natureza == "D" && tipoDocumento == 3)
                        {
                            // Settlement series are looked up under module "M", while sales series
                            // use "V".
                            if (BasDSSeriesMaquinasFiscais.DaLED(this.BusinessPlatform, "M", DocumentoLiq.Tipodoc, DocumentoLiq.Serie) < 0)
                            {
                                result = false;
                                StrErro += String.Format(Resources.RES_LEDInvalido, DocumentoLiq.Serie, DocumentoLiq.Tipodoc) + Environment.NewLine;
                            }

                            var saftTipoDocumento = this.BusinessPlatform.DSO.Plat.Utils.FStr(campos["SAFTTipoDocumento"].Valor);
                            // Only a zero-length value is reported: if FStr returned null,
                            // ?.Length would give null, which is not equal to 0.
                            if (saftTipoDocumento?.Length == 0)
                            {
                                StrErro += Resources.RES_DesignacaoFiscalObrigatoria + Environment.NewLine;
                                result = false;
                            }
                        }
                        else if (ViaRegisto)
                        {
                            result = false;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Cancellation check for settlements. TipoDocumento 3 is required, and any other value
        /// fails without a message. The reason must map to a MotivoFiscal, MotivoFiscal 0 needs a
        /// non-empty description, and the SAFT type must be set.
        /// </summary>
        private bool LiquidacoesValidaCancelamentoCaboVerde(string filial, string tipoDocumento, string serie, int numeroDocumento, string motivoAnulacao, string descricaoMotivo, ref string StrErro)
        {
            bool result = true;
            string strTmp = "";

            if (BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais && BusinessPlatform.Contexto.LocalizacaoSede == EnumLocalizacaoSede.lsCaboVerde && !LiquidacaoAutomatica(tipoDocumento))
            {
                StdBECampos listaCampos = BusinessPlatform.Comercial.TabCCorrentes.DaValorAtributos(tipoDocumento, "SAFTTipoDocumento", "TipoDocumento");
                if (listaCampos != null)
                {
                    var saftTipoDocumento = BusinessPlatform.DSO.Plat.Utils.FStr(listaCampos["SAFTTipoDocumento"].Valor);
                    var tipoDocumentoLiq = BusinessPlatform.DSO.Plat.Utils.FInt(listaCampos["TipoDocumento"].Valor);

                    if (tipoDocumentoLiq == 3)
                    {
                        // A null reason, the value "-99" or a reason containing "REENVIO|" skips
                        // the reason checks; the SAFT type check below still runs.
                        if (motivoAnulacao != null && motivoAnulacao != "-99" && !motivoAnulacao.Contains("REENVIO|"))
                        {
                            motivoAnulacao = motivoAnulacao.Replace("REENVIO|", "");
                            if (!string.IsNullOrEmpty(motivoAnulacao))
                            {
                                strTmp = BusinessPlatform.Comercial.MotivosEstorno.DaValorAtributo(motivoAnulacao, "MotivoFiscal");
                                if (string.IsNullOrEmpty(strTmp))
                                {
                                    StrErro += string.Format(Resources.RES_MotivoEstornoFiscal, motivoAnulacao) + Environment.NewLine;
                                    result = false;
                                }
                                else if (BusinessPlatform.DSO.Plat.Utils.FInt(strTmp) == 0 && string.IsNullOrEmpty(descricaoMotivo))
                                {
                                    StrErro += string.Format(Resources.RES_ObservacoesVazio, motivoAnulacao) + Environment.NewLine;
                                    result = false;
                                }
                            }
                        }

                        if (saftTipoDocumento.Length == 0)
                        {
                            StrErro += Resources.RES_DesignacaoFiscalObrigatoria + Environment.NewLine;
                            result = false;
                        }
                    }
                    else
                    {
                        result = false;
                    }
                }
            }

            return result;
        }

        #endregion Liquidações

        #region Métodos auxiliares
        /// <summary>
        /// Returns true when at least one sales document type has LiquidacaoAutomatica set and
        /// names this type as the settlement it generates. Those settlements are excluded from
        /// tax-authority communication.
        /// </summary>
        private bool LiquidacaoAutomatica(string tipoDocumento)
        {
            string Sql = $"SELECT TOP 1 1 FROM DocumentosVenda WHERE LiquidacaoAutomatica = 1 AND DocumentoLiqAGerar = '{EscapeSql(tipoDocumento)}'";
            // A null result set makes the lifted comparison null > 0 evaluate to false, so the
            // type is treated as not automatic.
            var Registo = this.BusinessPlatform.Consulta(ref Sql);

            return Registo?.NumLinhas() > 0;
        }

        /// <summary>
        /// Doubles single quotes so that values can sit inside SQL string literals: "D'Ouro"
        /// becomes "D''Ouro". Null stays null, and string.Format then writes it as an empty
        /// literal.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        #endregion
        #region Métodos Auxiliares Certificação

        /// <summary>
        /// Devolve o Nome Fiscal para um dado NIF na Autoridade Tributária.
        /// </summary>
        /// <param name="taxId"></param>
        /// <returns></returns>
        public string DaNomeFiscal(int taxId, string name = "", string type = "")
        {
            // Outside Cape Verde this method throws; in Cape Verde without fiscal machines it
            // returns an empty string instead.
            if (BusinessPlatform.Contexto.LocalizacaoSede == EnumLocalizacaoSede.lsCaboVerde)
            {
                if (BusinessPlatform.Comercial.MaquinasFiscais.UsaMaquinasFiscais)
                {
                    // The lookup goes through the shared base service object, so it uses the same
                    // proxy setting and tokens as CheckTokens.
                    return CertificacaoSoftwareCV_Base.GetTaxpayerName(taxId, name, type);
                }
                else
                    return string.Empty;
            }
            else
            {
                throw new Exception(Resources.RES_MetodoNaoDisponivel);
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// SuppressFinalize after the explicit release prevents the finalizer from running
        /// Dispose(false) again later.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is true only from Dispose(), so managed objects are touched only then. The
        /// native handle is closed on both paths, and the disposed flag makes repeated calls do
        /// nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.component.Dispose();
                }

                // The handle is reset to zero after closing, so later code never sees the old
                // value.
                TaxCV.CloseHandle(this.handle);
                this.handle = IntPtr.Zero;
                this.disposed = true;
            }
        }

        /// <summary>
        /// Finalizer path: it only closes the native handle, because managed objects may already
        /// have been collected.
        /// </summary>
        ~TaxCV()
        {
            this.Dispose(false);
        }

        #endregion
    }
}
