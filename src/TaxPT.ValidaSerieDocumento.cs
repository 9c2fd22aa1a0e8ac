/*
 * Validates that a document series may be used, based on its communication state with the tax
 * authority, for modules "C", "M" and "V". The check runs only when the current localization is
 * Portugal and the company's "EmpresaProdutiva" attribute is true; otherwise every series is
 * accepted. Each branch reads series attributes, accepts series whose Origem is 1, and throws an
 * exception with a formatted resource message when the series must be communicated but is not
 * Ativa. The method either returns true or throws; it never returns false.
 */
using System;
using Interop.GcpBE900;
using Interop.StdBE900;
using Drarotro.TaxCV.Properties;

namespace Drarotro.TaxCV
{
    public partial class TaxPT : ITaxPT, IDisposable
    {
        /// <summary>
        /// Validar se a Serie do documento esta comunicada na AT.
        /// </summary>
        public bool ValidaSerieDocumento(string serie, string modulo, string tipoDocumento)
        {
            // Outside Portugal, or when "EmpresaProdutiva" is false, no attribute is read and the
            // series is accepted at once.
            if (!LocalizacaoActualPortugal || !BusinessPlatform.DSO.Plat.Administrador.NovoMotorAdm.Empresas.DaValorAtributo(BusinessPlatform.Contexto.CodEmp, "EmpresaProdutiva"))
                return true;

            // Holds the series attributes read in each case; each branch requests only the
            // attributes it uses.
            StdBECampos lo_CamposBEAtributos;
            switch (modulo)
            {
                case "C":
                    lo_CamposBEAtributos = BusinessPlatform.Comercial.Series.DaValorAtributos(modulo, tipoDocumento, serie, new object[] { "AutoFacturacao", "EstadoComunicacao", "Origem" });
                    // A series whose Origem is 1 skips the communication check entirely.
                    if (BusinessPlatform.DSO.Plat.Utils.FInt(lo_CamposBEAtributos.get_Item("Origem").Valor) == 1) return true;

                    // Document type attributes come from TabCompras, separately from the series
                    // attributes read above.
                    StdBECampos lo_CamposBEAtributosTipoDoc = BusinessPlatform.Comercial.TabCompras.DaValorAtributos(tipoDocumento, new object[] { "TipoDocumento", "BensCirculacao" });
                    // Rejects two cases when EstadoComunicacao is not Ativa: type "4" with
                    // AutoFacturacao on, or type "3" with BensCirculacao on. For example, type "3"
                    // with BensCirculacao true throws, while the same type with BensCirculacao
                    // false passes.
                    if ((BusinessPlatform.DSO.Plat.Utils.FStr(lo_CamposBEAtributosTipoDoc.get_Item("TipoDocumento").Valor) == "4" &&
                         BusinessPlatform.DSO.Plat.Utils.FBool(lo_CamposBEAtributos.get_Item("AutoFacturacao").Valor) &&
                         (EnumEstadoComunicacao)BusinessPlatform.DSO.Plat.Utils.FLng(lo_CamposBEAtributos.get_Item("EstadoComunicacao").Valor) != EnumEstadoComunicacao.Ativa) ||
                        (BusinessPlatform.DSO.Plat.Utils.FStr(lo_CamposBEAtributosTipoDoc.get_Item("TipoDocumento").Valor) == "3" &&
                         BusinessPlatform.DSO.Plat.Utils.FBool(lo_CamposBEAtributosTipoDoc.get_Item("BensCirculacao").Valor) &&
                         (EnumEstadoComunicacao)BusinessPlatform.DSO.Plat.Utils.FLng(lo_CamposBEAtributos.get_Item("EstadoComunicacao").Valor) != EnumEstadoComunicacao.Ativa))
                    {
                        throw new Exception(BusinessPlatform.DSO.Plat.Strings.Formata(Resources.RES_SerieNaoAtivaAT, new object[] { tipoDocumento, serie }));
                    }
                    break;
                case "M":
                    lo_CamposBEAtributos = BusinessPlatform.Comercial.Series.DaValorAtributos(modulo, tipoDocumento, serie, new object[] { "EstadoComunicacao", "Origem" });
                    if (BusinessPlatform.DSO.Plat.Utils.FInt(lo_CamposBEAtributos.get_Item("Origem").Valor) == 1) return true;

                    // For "M", a type "3" document with a non-empty SAFTTipoDocumento in
                    // TabCCorrentes requires an Ativa series.
                    StdBECampos lo_CamposBEAtributosTipoDocCC = BusinessPlatform.Comercial.TabCCorrentes.DaValorAtributos(tipoDocumento, new object[] { "TipoDocumento", "SAFTTipoDocumento" });
                    if (BusinessPlatform.DSO.Plat.Utils.FStr(lo_CamposBEAtributosTipoDocCC.get_Item("TipoDocumento").Valor) == "3" &&
                        !string.IsNullOrEmpty(lo_CamposBEAtributosTipoDocCC.get_Item("SAFTTipoDocumento").Valor) &&
                        (EnumEstadoComunicacao)BusinessPlatform.DSO.Plat.Utils.FLng(lo_CamposBEAtributos.get_Item("EstadoComunicacao").Valor) != EnumEstadoComunicacao.Ativa)
                    {
                        throw new Exception(BusinessPlatform.DSO.Plat.Strings.Formata(Resources.RES_SerieNaoAtivaAT, new object[] { tipoDocumento, serie }));
                    }
                    break;
                case "V":
                    lo_CamposBEAtributos = BusinessPlatform.Comercial.Series.DaValorAtributos(modulo, tipoDocumento, serie, new object[] { "EstadoComunicacao", "Interna", "Origem" });
                    if (BusinessPlatform.DSO.Plat.Utils.FInt(lo_CamposBEAtributos.get_Item("Origem").Valor) == 1) return true;
                    // For "V", only non-internal series must be Ativa; a series marked Interna
                    // passes whatever its state.
                    if (!BusinessPlatform.DSO.Plat.Utils.FBool(lo_CamposBEAtributos.get_Item("Interna").Valor) && (EnumEstadoComunicacao)BusinessPlatform.DSO.Plat.Utils.FLng(lo_CamposBEAtributos.get_Item("EstadoComunicacao").Valor) != EnumEstadoComunicacao.Ativa) throw new Exception(BusinessPlatform.DSO.Plat.Strings.Formata(Resources.RES_SerieNaoAtivaAT, new object[] { tipoDocumento, serie }));
                    break;
            }
            // A module value other than "C", "M" or "V" matches no case and is accepted here.
            return true;
        }

    }
}
