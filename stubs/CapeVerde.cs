// Replacement for the maker's Cape Verde certified invoicing clients (base manager, sales and
// settlements) and, behind them, a small working Cape Verde tax authority: client secrets that
// earn tokens, taxpayers, the companies' issue locations (LED), documents registered, resent and
// cancelled and numbers cancelled, kept in tables of its own (schema at_cv).
using System;
using System.Globalization;
using System.Xml.Linq;
using Interop.ErpBS900;
using Interop.GcpBE900;
using Interop.StdPlatBS900;
using Drarotro.MicroServices.Base.DS;
using Drarotro.MicroServices.Base.Helpers;
using DrarotroSupportNetSupport.PInvoke.SafeNative;

namespace Drarotro.MicroServices.Base
{
    /// <summary>
    /// What the three clients share: the token earned with the client secret, and the
    /// authority's register of documents and cancelled numbers of the taxpayer the token stands for.
    /// </summary>
    public abstract class CapeVerdeClient
    {
        private string token;

        public ErpBS BusinessPlatform { get; set; }
        public StdPlatBS Platform { get; set; }
        public string CVTaxAutority_ClientSecret { get; set; }

        internal Db Db => BusinessPlatform.Db;

        private string Contribuinte() => token == null ? null : Db.Scalar("SELECT nif FROM at_cv.tokens WHERE token = $1 AND expira > now()", token);

        public bool ServiceAuthenticated => Contribuinte() != null;

        /// <summary>Keeps a valid token: a new one is asked with the client secret when there is none.</summary>
        public bool CheckTokens()
        {
            if (ServiceAuthenticated)
                return true;
            token = null;
            string nif = Db.Scalar("SELECT nif FROM at_cv.clientes WHERE client_secret = $1", CVTaxAutority_ClientSecret ?? "");
            if (nif == null)
                return false;
            token = Guid.NewGuid().ToString("N");
            Db.Execute("INSERT INTO at_cv.tokens (token, nif, expira) VALUES ($1, $2, now() + interval '1 hour')", token, nif);
            return true;
        }

        /// <summary>The taxpayer of the token every call carries; an unknown token is refused.</summary>
        protected string Autentica()
        {
            return Contribuinte() ?? (CheckTokens() ? Contribuinte() : null) ?? throw new Exception("Autoridade Tributária de Cabo Verde: token desconhecido (client secret inválido).");
        }

        protected string Regista(string id, string tipo, string serie, int numero, XElement xml, bool reenvio)
        {
            var nif = Autentica();
            if (Db.Scalar("SELECT 1 FROM at_cv.numeros_anulados WHERE nif = $1 AND tipo = $2 AND serie = $3 AND numero = $4", nif, tipo, serie, numero) != null)
                throw new Exception($"O número {numero} da série {tipo}/{serie} foi anulado.");
            var conflito = reenvio ? "DO UPDATE SET xml = $6, estado = 'Registado', motivo = NULL" : "DO NOTHING";
            if (Db.Execute("INSERT INTO at_cv.documentos (nif, id, tipo, serie, numero, xml, estado) VALUES ($1, $2, $3, $4, $5, $6, 'Registado') ON CONFLICT (nif, id) " + conflito,
                nif, id, tipo, serie, numero, xml.ToString()) == 0)
                throw new Exception($"O documento {id} já está registado na Autoridade Tributária.");
            return $"Documento {id} registado.";
        }

        protected bool Anula(string id, string motivo, string descricao, ref string avisos)
        {
            if (Db.Execute("UPDATE at_cv.documentos SET estado = 'Anulado', motivo = $3 WHERE nif = $1 AND id = $2 AND estado = 'Registado'", Autentica(), id, motivo + " " + descricao) == 1)
                return true;
            avisos += $"O documento {id} não está registado na Autoridade Tributária." + Environment.NewLine;
            return false;
        }

        protected bool AnulaNumero(string tipo, string serie, int numero, string motivo, ref string avisos)
        {
            var nif = Autentica();
            if (Db.Scalar("SELECT 1 FROM at_cv.documentos WHERE nif = $1 AND tipo = $2 AND serie = $3 AND numero = $4", nif, tipo, serie, numero) != null)
                avisos += $"O número {numero} da série {tipo}/{serie} pertence a um documento registado." + Environment.NewLine;
            else if (Db.Execute("INSERT INTO at_cv.numeros_anulados (nif, tipo, serie, numero, motivo) VALUES ($1, $2, $3, $4, $5) ON CONFLICT DO NOTHING", nif, tipo, serie, numero, motivo) == 0)
                avisos += $"O número {numero} da série {tipo}/{serie} já foi anulado." + Environment.NewLine;
            else
                return true;
            return false;
        }

        protected XElement Documento(string modulo, string tipo, string serie, int numero, DateTime data, string moeda, double total, params object[] conteudo)
        {
            return new XElement("Documento", new XElement("Tipo", tipo), new XElement("Serie", serie), new XElement("Numero", numero),
                new XElement("LED", BasDSSeriesMaquinasFiscais.DaLED(BusinessPlatform, modulo, tipo, serie)), new XElement("Data", data.ToString("yyyy-MM-dd")),
                new XElement("Moeda", moeda), new XElement("Total", total.ToString(CultureInfo.InvariantCulture)), conteudo);
        }

        protected static XElement Motivo(XElement documento, string motivo, string descricao)
        {
            documento.Add(new XElement("Motivo", motivo), new XElement("DescricaoMotivo", descricao));
            return documento;
        }
    }

    public class TaxAuthorityCapeVerdeManager : CapeVerdeClient
    {
        public bool UseProxy { get; set; }

        /// <summary>The issue locations (LED) of the company at the authority.</summary>
        public GcpBESeriesMaquinasFiscais GetAllIssues()
        {
            var l = Db.Query("SELECT led, descricao FROM at_cv.leds WHERE nif = $1 ORDER BY led", Autentica());
            var locais = new GcpBESeriesMaquinasFiscais();
            for (; !l.NoFim(); l.Seguinte())
                locais.Add(new GcpBESerieMaquinasFiscais { LED = l.Valor("led"), Descricao = l.Valor("descricao") });
            return locais;
        }

        public string GetTaxpayerName(int taxId, string name, string type)
        {
            Autentica();
            return Db.Scalar("SELECT nome FROM at_cv.contribuintes WHERE nif = $1", taxId) ?? throw new Exception($"O contribuinte {taxId} não existe.");
        }
    }
}

namespace Drarotro.MicroServices.Sales
{
    public class TaxAuthorityCapeVerde : Base.CapeVerdeClient
    {
        public string GetXML(GcpBEDocumentoVenda documento) => Xml(documento).ToString();

        private XElement Xml(GcpBEDocumentoVenda d)
        {
            return Documento("V", d.Tipodoc, d.Serie, d.NumDoc, d.DataDoc, d.Moeda, d.TotalDocumento,
                new XElement("Cliente", new XElement("NIF", d.NumContribuinteFac), new XElement("Nome", d.NomeFac), new XElement("Pais", d.PaisFac)));
        }

        public string RegisterDocument(GcpBEDocumentoVenda documento, string motivo, string descricaoMotivo, GcpBETabVenda tabVenda) => Envia(documento, motivo, descricaoMotivo, false);

        public string ResendDocument(GcpBEDocumentoVenda documento, string motivo, string descricaoMotivo, GcpBETabVenda tabVenda) => Envia(documento, motivo, descricaoMotivo, true);

        /// <summary>A document the authority registers becomes Valido in the host, which then refuses its edition.</summary>
        private string Envia(GcpBEDocumentoVenda d, string motivo, string descricaoMotivo, bool reenvio)
        {
            var resposta = Regista(d.ID, d.Tipodoc, d.Serie, d.NumDoc, Motivo(Xml(d), motivo, descricaoMotivo), reenvio);
            Db.Execute("INSERT INTO DocumentosMaquinasFiscais (Id, Estado) VALUES ($1, $2) ON CONFLICT (Id) DO UPDATE SET Estado = $2",
                d.ID, (int)ConstantsHelper.enuEstadoComunicacaoMaquinasFiscais.Valido);
            return resposta;
        }

        public bool CancelDocument(string id, string motivo, string observacoes, ref string avisos) => Anula(id, motivo, observacoes, ref avisos);

        public bool CancelDocumentNumber(string id, string motivo, string observacoes, ref string avisos)
        {
            var campos = BusinessPlatform.Comercial.Vendas.DaValorAtributosID(id, "TipoDoc", "Serie", "NumDoc");
            if (campos == null)
            {
                avisos += $"O documento {id} não existe." + Environment.NewLine;
                return false;
            }
            return AnulaNumero(campos["TipoDoc"].Valor, campos["Serie"].Valor, campos["NumDoc"].Valor, motivo, ref avisos);
        }
    }
}

namespace Drarotro.MicroServices.PayablesReceivables
{
    public class TaxAuthorityCapeVerde : Base.CapeVerdeClient
    {
        private static string Id(string filial, string tipo, string serie, int numero) => $"M.{filial}.{tipo}.{serie}.{numero}";

        public string GetXML(GcpBEDocumentoLiq documento) => Xml(documento).ToString();

        private XElement Xml(GcpBEDocumentoLiq d) => Documento("M", d.Tipodoc, d.Serie, d.NumDoc, d.DataDoc, d.Moeda, d.TotalDocumento, new XElement("Entidade", d.Entidade));

        public string RegisterDocument(GcpBEDocumentoLiq d, string motivo, string descricaoMotivo)
        {
            return Regista(Id(d.Filial, d.Tipodoc, d.Serie, d.NumDoc), d.Tipodoc, d.Serie, d.NumDoc, Motivo(Xml(d), motivo, descricaoMotivo), false);
        }

        public bool CancelDocument(string filial, string tipo, string serie, int numero, string motivo, string descricao, ref string avisos)
        {
            return Anula(Id(filial, tipo, serie, numero), motivo, descricao, ref avisos);
        }

        public bool CancelDocumentNumber(string filial, string tipo, string serie, int numero, string motivo, string descricao, ref string avisos)
        {
            return AnulaNumero(tipo, serie, numero, motivo, ref avisos);
        }

        /// <summary>
        /// The document's open value in the settlement's currency: through the base currency, at the
        /// special rate, else the current one, else the currency's own; rounded to its decimals.
        /// </summary>
        public GcpBELinhasLiqDetalhe CarregaDadosDetalhe(string modulo, string filial, string tipoDoc, string serie, int numDoc, string idLinhaDoc, string moedaLiquidacao, double cambioActual, double cambioEsp)
        {
            var tabela = modulo == "V" ? "CabecDoc" : modulo == "C" ? "CabecCompras" : "CabLiq";
            var l = Db.Query($"SELECT Moeda, Cambio, CambioMBase, TotalDocumento FROM {tabela} WHERE Filial = $1 AND TipoDoc = $2 AND Serie = $3 AND NumDoc = $4", filial, tipoDoc, serie, numDoc);
            var linhas = new GcpBELinhasLiqDetalhe();
            if (l.Vazia())
                return linhas;
            var moedas = BusinessPlatform.Comercial.Moedas;
            double valor = l.Valor("TotalDocumento");
            double cambio = 1;
            if (l.Valor("Moeda") != moedaLiquidacao)
            {
                cambio = cambioEsp > 0 ? cambioEsp : cambioActual > 0 ? cambioActual : moedas.DaValorAtributo(moedaLiquidacao, "Cambio");
                valor = FunctionsHelper.TransfMOrigMBase(valor, l.Valor("Cambio"), l.Valor("CambioMBase"), ConstantsHelper.MOEDASTipoArred.Arred_Total) / cambio;
            }
            linhas.Add(new GcpBELinhaLiqDetalhe
            {
                Modulo = modulo, Filial = filial, TipoDoc = tipoDoc, Serie = serie, NumDoc = numDoc, IdLinhaDoc = idLinhaDoc, Moeda = moedaLiquidacao, Cambio = cambio,
                Valor = u2lpri.Arredonda(valor, (short)BusinessPlatform.DSO.Plat.FInt(moedas.DaValorAtributo(moedaLiquidacao, "DecArredonda")))
            });
            return linhas;
        }
    }
}
