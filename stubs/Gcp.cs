// Stand-in for the ERP host's business entities (GcpBE and TteBE): the documents, series and
// collections the library reads and fills, with the members it uses.
using System;
using System.Collections.Generic;

namespace Interop.GcpBE900
{
    public enum EnumEstadoComunicacao { NaoComunicada = 0, Ativa = 1, Anulada = 2, Finalizada = 3 }

    public class GcpBESerieComunicacao
    {
        public string ID { get; set; }
        public string Modulo { get; set; }
        public string Documento { get; set; }
        public string Serie { get; set; }
        public string CodigoAT { get; set; }
        public EnumEstadoComunicacao EstadoComunicacao { get; set; }
        public DateTime Data { get; set; }
        public string Resposta { get; set; }
        public int NumeradorInicial { get; set; }
    }

    public class GcpBESeriesComunicacao : List<GcpBESerieComunicacao>
    {
        public void Insere(GcpBESerieComunicacao serie) => Add(serie);
    }

    public class GcpBETabVenda
    {
        public string Documento { get; set; }
        public int TipoDocumento { get; set; }
        public bool BensCirculacao { get; set; }
        public string SAFTTipoDoc { get; set; }
        public double ValorLimite { get; set; }
    }

    public class GcpBEDocumentoVenda
    {
        private string tipoEntidadeTransporte;
        private string motivoEmissao = null;

        public string ID { get; set; }
        public string Filial { get; set; } = "000";
        public string Tipodoc { get; set; }
        public string Serie { get; set; }
        public int NumDoc { get; set; }
        public DateTime DataDoc { get; set; }
        public string Entidade { get; set; }
        public string Moeda { get; set; }
        public double Cambio { get; set; } = 1;
        public double CambioMBase { get; set; } = 1;
        public double TotalDocumento { get; set; }
        public string NumContribuinteFac { get; set; }
        public string NomeFac { get; set; }
        public string PaisFac { get; set; }
        public string RefTipoDocOrig { get; set; }
        public string EntidadeTransporte { get; set; }
        public bool TransportePropriaEntidade { get; set; }

        public void set_TipoEntidadeTransporte(ref string valor) => tipoEntidadeTransporte = valor;

        public string get_MotivoEmissao() => motivoEmissao;
    }

    public class GcpBEDocumentoLiq
    {
        public string Filial { get; set; } = "000";
        public string Tipodoc { get; set; }
        public string Serie { get; set; }
        public int NumDoc { get; set; }
        public DateTime DataDoc { get; set; }
        public string Entidade { get; set; }
        public string Moeda { get; set; }
        public double TotalDocumento { get; set; }
    }

    public class GcpBELinhaLiqDetalhe
    {
        public string Modulo { get; set; }
        public string Filial { get; set; }
        public string TipoDoc { get; set; }
        public string Serie { get; set; }
        public int NumDoc { get; set; }
        public string IdLinhaDoc { get; set; }
        public string Moeda { get; set; }
        public double Cambio { get; set; }
        public double Valor { get; set; }
    }

    public class GcpBELinhasLiqDetalhe : List<GcpBELinhaLiqDetalhe> { }

    public class GcpBESerieMaquinasFiscais
    {
        public int LED { get; set; }
        public string Descricao { get; set; }
    }

    public class GcpBESeriesMaquinasFiscais : List<GcpBESerieMaquinasFiscais> { }
}

namespace Interop.TteBE900
{
    public class TTEBEParametrosProxy
    {
        public string ServidorProxy { get; set; }
        public int PortoProxy { get; set; }
        public string DominioProxy { get; set; }
        public string UtilizadorProxy { get; set; }
        public string PasswordProxy { get; set; }
    }
}
