/*
 * Exposes Portugal tax-authority transaction operations. Each call is handed to a
 * BasBSTransacoesAT helper that is created and disposed within that call and built from the
 * BusinessPlatform, Platform and TaxAuthorityPortugal members. Sending and resending by document
 * key first resolve a transaction ID through DaIDTransacao, then act on that ID. The private
 * checks add user messages to a ref string that the caller shows. Dispatch registration and
 * XML-generation checks go straight to TaxAuthorityPortugal, and the dispose pattern releases a
 * component and a handle once.
 */
using System;
using System.Threading.Tasks;

using Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest.Models;


namespace Drarotro.TaxCV
{
   //------------------------------------------------------
    //-
    //- Interface de serviços do TaxPT
    //-
    //------------------------------------------------------
	public partial class TaxPT : ITaxPT,IDisposable
	{
        /// <summary>
        /// Messages are appended with +=, so text the caller already holds is kept, and more than
        /// one failure reason can accumulate.
        /// </summary>
        private bool ValidaComunicacao(string module, ref string message)
        {
            bool valid = true;

            // The using block disposes the object that TaxAuthorityPortugal returns when the block
            // exits, including on the early return below.
            using (TaxAuthorityPortugal)
            {
                // An unavailable series service ends the check at once, so the productive-company
                // message is not added in that case.
                if (!SeriesServiceAvailable)
                {
                    message += Properties.Resources.RES_ERR_ComunicacaoSerieIndisponivel;
                    return false;
                }

            }

            // The check reads the "EmpresaProdutiva" attribute of the current company
            // (Contexto.CodEmp); when it is false, the result is invalid, but the method still
            // returns normally.
            if (!BusinessPlatform.DSO.Plat.Administrador.NovoMotorAdm.Empresas.DaValorAtributo(BusinessPlatform.Contexto.CodEmp, "EmpresaProdutiva"))
            {
                message += Properties.Resources.RES_ComunicacaoSeriesPTEmpresaProdutiva + Environment.NewLine;
                valid = false;
            }

            return valid;
        }

        private bool ValidaRespostaCredenciais(string message, ref string erro)
        {

            // The message must equal one of the two localized application strings exactly (248 or
            // 249 from "TTE"); any other text, including an empty one, counts as valid.
            if ((message == BusinessPlatform.DSO.Plat.Localizacao.DaResStringApl(249, "TTE")) ||
                (message == BusinessPlatform.DSO.Plat.Localizacao.DaResStringApl(248, "TTE")))
            {
                erro = Properties.Resources.RES_CredenciaisAutenticacaoInvalidas;
                return false;

            }

            return true;

        }


        public void EnviaTransacao(string strFilial, string strModulo, string strTipoDoc, string strSerieDoc, string strNumDoc, Interop.TteBE900.TTEATTipoComunicacao tipoComunicacao)
        {
            try
            {
                // The document key (branch, module, type, series, number, communication type) is
                // resolved to the transaction ID first, and sending then works only on that ID.
                string IDTrans = DaIDTransacao(strFilial, strModulo, strTipoDoc, strSerieDoc, strNumDoc, tipoComunicacao);
                EnviaTransacaoID(IDTrans);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void EnviaTransacaoID(string strIdTrans)
        {
            try
            {
                // Each operation creates its own helper and disposes it once the call completes,
                // so no helper state carries over between calls.
                using (MicroServices.Base.BS.BasBSTransacoesAT transacao = new MicroServices.Base.BS.BasBSTransacoesAT(BusinessPlatform, Platform, TaxAuthorityPortugal))
                {
                    transacao.EnviaTransacaoID(strIdTrans);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public string RegistaTransacao(string strModulo, object objDoc, Interop.TteBE900.TTEATTipoComunicacao tipoComunicacao)
        {
            try
            {
                string strIdTrans = String.Empty;

                using (MicroServices.Base.BS.BasBSTransacoesAT transacao = new MicroServices.Base.BS.BasBSTransacoesAT(BusinessPlatform, Platform, TaxAuthorityPortugal))
                {
                    // The cast to dynamic makes the RegistaTransacao overload be chosen at run
                    // time from objDoc's actual type.
                    strIdTrans = transacao.RegistaTransacao(strModulo, (dynamic)objDoc, tipoComunicacao);
                }
                return strIdTrans;
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        public string DaIDTransacao(string strFilial, string strModulo, string strTipoDoc, string strSerieDoc, string strNumDoc, Interop.TteBE900.TTEATTipoComunicacao tipoTransacao)
        {
            try
            {
                string strIdTrans = String.Empty;

                using (MicroServices.Base.BS.BasBSTransacoesAT transacao = new MicroServices.Base.BS.BasBSTransacoesAT(BusinessPlatform, Platform, TaxAuthorityPortugal))
                {
                    strIdTrans = transacao.DaIDTransacao(strFilial, strModulo, strTipoDoc, strSerieDoc, strNumDoc, tipoTransacao);
                }

                return strIdTrans;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void ReenviaTransacaoID(string strIdTrans)
        {
            try
            {
                using (MicroServices.Base.BS.BasBSTransacoesAT transacao = new MicroServices.Base.BS.BasBSTransacoesAT(BusinessPlatform, Platform, TaxAuthorityPortugal))
                {
                    transacao.ReenviaTransacaoID(strIdTrans);
                }
            }
            catch (Exception ex) 
            {
                throw ex;
            }
        }

        public void ReenviaTransacao(string strFilial, string strModulo, string strTipoDoc, string strSerieDoc, string strNumDoc, Interop.TteBE900.TTEATTipoComunicacao tipoComunicacao)
        {
            try
            {
                // The resend takes the same path as EnviaTransacao: the ID is resolved first, and
                // then ReenviaTransacaoID is called with it.
                ReenviaTransacaoID(DaIDTransacao(strFilial, strModulo, strTipoDoc, strSerieDoc, strNumDoc, tipoComunicacao));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public bool ValidateXMLGeneration(string documentType, string documentEntity, ref string message)
        {
            // The message is passed by ref, so TaxAuthorityPortugal can write validation text back
            // to the caller.
            return TaxAuthorityPortugal.ValidateXMLGeneration(documentType, documentEntity, ref message);
        }

		#region IDisposable members

        #region Propriedades

        bool LocalizacaoActualPortugal
        {
            get
            {
                // True for mainland Portugal, the Azores and Madeira.
                return (BusinessPlatform.Contexto.LocalizacaoSede == Interop.ErpBS900.EnumLocalizacaoSede.lsPortugalCont ||
                                 BusinessPlatform.Contexto.LocalizacaoSede == Interop.ErpBS900.EnumLocalizacaoSede.lsAcores ||
                                 BusinessPlatform.Contexto.LocalizacaoSede == Interop.ErpBS900.EnumLocalizacaoSede.lsMadeira);
            }
        }

        public Task<DispatchResponse> RegisterDispatchAsync(DispatchRequest request)
        {
           // The task is returned without being awaited, so the caller sees its completion and any
           // fault when it awaits.
           return TaxAuthorityPortugal.RegisterDispatchAsync(request);
        }

        #endregion

        public void Dispose()
        {
            Dispose(true);
            // After an explicit dispose the finalizer is suppressed, so the cleanup does not run a
            // second time during garbage collection.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // The managed component is released only on an explicit Dispose; on the finalizer
                // path it is skipped.
                if (disposing)
                {
                    component.Dispose();
                }

                // The handle is closed on both paths, and then zeroed.
                CloseHandle(handle);
                handle = IntPtr.Zero;

                // The disposed flag makes any repeat Dispose call do nothing.
                disposed = true;
            }
        }

        ~TaxPT()
        {
            Dispose(false);
        }

		#endregion
	}

}
