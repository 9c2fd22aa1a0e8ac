/*
 * Exposes to COM a class that ties an ERP session to a tax authority communications manager. It
 * creates that manager, and a second platform opened for the business platform's company, on first
 * read, and keeps the manager pointed at the same platform object. BusinessPlatform must be set
 * before Platform or TaxAuthorityPortugal is first read, because opening the platform reads the
 * company, user, password and instance from its context. The class also reports whether the series
 * service is available. It lists communication series by running a stored procedure through the
 * business platform.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using Interop.ErpBS900;
using Interop.StdBE900;
using Interop.StdPlatBS900;
using Drarotro.MicroServices.Base;

namespace Drarotro.TaxCV
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("09AB89D0-2B61-419C-A914-DBE9A56A2804"), ProgId("Drarotro_TaxPT")]
    [ComVisible(true)]
    public partial class TaxPT : ITaxPT, IDisposable
    {
        #region class data variables

        /// <summary>
        /// Null until the availability getter first succeeds, and it is only ever set to true.
        /// </summary>
        private bool? _SeriesServiceAvailable = null;

        private String _strUtilizador = String.Empty;
        private String _strPassword = String.Empty;

        private Component component = new Component();

        private IntPtr handle;

        private bool disposed;

        /// <summary>
        /// reference to the internal platform
        /// </summary>
        private StdPlatBS m_Platform;

        /// <summary>
        /// reference to the internal communications manager
        /// </summary>
        private TaxAuthorityPortugalManager m_objCertificacaoSoftwarePT = null;

        #endregion

        /// <summary>
        /// Default constructor 
        /// </summary>
        public TaxPT()
        {
            // This assigns the process-wide protocol setting rather than adding to it, so each new
            // instance limits all later ServicePointManager connections in the process to TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Win32 CloseHandle releases a kernel object handle and returns false if that fails.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Comunications manager
        /// </summary>
        public TaxAuthorityPortugalManager TaxAuthorityPortugal
        {
            get
            {
                if (m_objCertificacaoSoftwarePT == null)
                {
                    // The field is stored before Platform is read below. If the platform is still
                    // closed, the Platform getter opens it and reads this property again, and that
                    // read must find this instance rather than create another one.
                    m_objCertificacaoSoftwarePT = new TaxAuthorityPortugalManager();
                    // BusinessPlatform is copied only here, so setting it later does not reach a
                    // manager that already exists.
                    m_objCertificacaoSoftwarePT.BusinessPlatform = this.BusinessPlatform;
                    m_objCertificacaoSoftwarePT.Platform = this.Platform;
                }

                return m_objCertificacaoSoftwarePT;
            }
        }

        /// <summary>
        /// Client secret
        /// </summary>
        public string TaxAutority_ClientSecret { get; set; }

        /// <summary>
        /// Business platform
        /// </summary>
        public ErpBS BusinessPlatform { get; set; }

        /// <summary>
        /// Platform
        /// </summary>
        public StdPlatBS Platform
        {
            get
            {
                if (m_Platform == null)
                {
                    // Criar um objecto do tipo StdBSConfApl
                    StdBSConfApl AuxStdBSConfApl = new StdBSConfApl();
                    AuxStdBSConfApl.AbvtApl = "GCP";
                    // Throws NullReferenceException if BusinessPlatform has not been set yet.
                    AuxStdBSConfApl.Instancia = BusinessPlatform.Contexto.Instancia;
                    AuxStdBSConfApl.Utilizador = BusinessPlatform.Contexto.UtilizadorActual;
                    AuxStdBSConfApl.PwdUtilizador = BusinessPlatform.Contexto.PasswordUtilizadorActual;
                    AuxStdBSConfApl.LicVersaoMinima = "9.00";

                    // Seleccionar o modo de funcionamento
                    StdBETransaccao AuxStdBETransaccao = new StdBETransaccao();
                    EnumTipoPlataforma EnumTipoPla = BusinessPlatform.Contexto.TipoPlataforma;

                    // Abrir a plataforma
                    StdPlatBS objPlataforma = new StdPlatBS();
                    string CodEmpresaTrabalho = BusinessPlatform.Contexto.CodEmp;
                    string tmpParamAdiccionais = "";
                    // Opens the platform for the company of the current business context, using
                    // the same user, instance and platform type, so both work against the same
                    // company. It is kept only once open, so a failed opening is tried again on the
                    // next read.
                    objPlataforma.AbrePlataformaEmpresa(CodEmpresaTrabalho, AuxStdBETransaccao, AuxStdBSConfApl, EnumTipoPla, tmpParamAdiccionais);
                    m_Platform = objPlataforma;

                    // This runs after m_Platform is stored. If the manager does not exist yet,
                    // this read creates it, and the manager's own read of Platform then gets the
                    // platform that was just opened.
                    TaxAuthorityPortugal.Platform = m_Platform;
                }

                return m_Platform;
            }
            set
            {
                m_Platform = value;
                // Assigning null clears only this field. The manager keeps the previous platform,
                // and the next read opens a new one.
                if (m_Platform != null)
                {
                    TaxAuthorityPortugal.Platform = m_Platform;
                }
            }
        }

        /// <summary>
        /// Indica se o serviço de séries está disponível
        /// </summary>
        public bool SeriesServiceAvailable
        {
            get
            {
                try
                {
                    // The value is cached once the manager has it; afterwards the manager is not
                    // updated again.
                    if (!_SeriesServiceAvailable.HasValue)
                    {
                        // If this assignment throws, the cache stays null and the catch returns
                        // false, so the next read tries again.
                        TaxAuthorityPortugal.SeriesServiceAvailable = true;
                        _SeriesServiceAvailable = true;
                    }

                    return _SeriesServiceAvailable.Value;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public StdBELista ListaSeriesComunicacao(int estado, DateTime dataInicial, DateTime dataFinal, int EstadoComunicacao, string Serie, string TipoDocumento, string Modulo, string CamposSelect)
        {
            StringBuilder sSQL = new StringBuilder();

            sSQL.AppendLine("EXEC [dbo].[GCP_ListaSeriesComunicacao]");
            sSQL.AppendLine(BusinessPlatform.DSO.Plat.Sql.FormatSQL("@CamposGrelha = '@1@',", CamposSelect));
            sSQL.AppendLine(BusinessPlatform.DSO.Plat.Sql.FormatSQL("@Estado = @1@,", estado));
            sSQL.AppendLine(BusinessPlatform.DSO.Plat.Sql.FormatSQL("@DataInicial = @1@,", dataInicial));
            sSQL.AppendLine(BusinessPlatform.DSO.Plat.Sql.FormatSQL("@DataFinal = @1@,", dataFinal));
            sSQL.AppendLine(BusinessPlatform.DSO.Plat.Sql.FormatSQL("@EstadoComunicacao = @1@,", EstadoComunicacao));
            // A blank Serie or TipoDocumento leaves that argument out, so the procedure uses its
            // own default. For example, Serie null and TipoDocumento "FA" add only the
            // @TipoDocumento line.
            if (!string.IsNullOrWhiteSpace(Serie))
            {
                sSQL.AppendLine(BusinessPlatform.DSO.Plat.Sql.FormatSQL("@Serie = '@1@',", Serie));
            }
            if (!string.IsNullOrWhiteSpace(TipoDocumento))
            {
                sSQL.AppendLine(BusinessPlatform.DSO.Plat.Sql.FormatSQL("@TipoDocumento = '@1@',", TipoDocumento));
            }
            // Unlike Serie and TipoDocumento, Modulo is always passed, as an empty string when it
            // is blank.
            sSQL.AppendLine(BusinessPlatform.DSO.Plat.Sql.FormatSQL("@Modulo = '@1@',", !string.IsNullOrWhiteSpace(Modulo) ? Modulo : string.Empty));
            sSQL.AppendLine(BusinessPlatform.DSO.Plat.Sql.FormatSQL("@DescricaoVendas = '@1@',", Properties.Resources.RES_DescricaoModuloVendas));
            sSQL.AppendLine(BusinessPlatform.DSO.Plat.Sql.FormatSQL("@DescricaoCompras = '@1@',", Properties.Resources.RES_DescricaoModuloCompras));
            // Every earlier argument line ends with a comma and this one does not, so it must stay
            // last.
            sSQL.AppendLine(BusinessPlatform.DSO.Plat.Sql.FormatSQL("@DescricaoCCT = '@1@'", Properties.Resources.RES_DescricaoModuloCCT));

            return BusinessPlatform.Consulta(sSQL.ToString());
        }
    }
}
