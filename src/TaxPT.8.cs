using System;

namespace Drarotro.TaxCV
{
    public partial class TaxPT : ITaxPT, IDisposable
    {
        /// <summary>
        /// Underlying values start at 1, so default(EnumTipoComunicacao) matches no member.
        /// </summary>
        private enum EnumTipoComunicacao
        {
            Ativacao = 1,
            Anulacao = 2,
            Finalizacao = 3
        }
    }
}
