// Replacement for the maker's Portuguese tax authority client (models and responses) and, behind
// it, a small working Portuguese tax authority: series, document transactions and dispatches kept
// in tables of its own (schema at_pt), checked against the accounts registered there.
using System;
using System.Collections.Generic;
using System.Linq;
using Interop.ErpBS900;
using Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest.Models;

namespace Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest
{
    public class ServiceResponse<T>
    {
        public T Result { get; set; }
    }
}

namespace Drarotro.Lithium.TaxAuthority.Portugal.Client.Rest.Models
{
    public enum SeriesDocumentType { FT, FS, FR, ND, NC, GR, GT, GA, GC, GD, CM, CC, FC, FO, NE, OU, OR, PF, RP, RE, CS, LD, RA, RC, RG }

    public enum SeriesDocumentClass { SI, MG, WD, PY }

    public enum SeriesType { Normal, Manual, SelfBilling }

    public enum SeriesState { Approved, ToCancel, ToClose, Finalized, Annulled }

    public enum SeriesStateReason { OTHER }

    public class SeriesResultState
    {
        public string ReturnCode { get; set; }
        public string ReturnMessage { get; set; }
    }

    public class SeriesInfo
    {
        public string Id { get; set; }
        public SeriesDocumentType DocumentType { get; set; }
        public string ValidationCode { get; set; }
        public SeriesState State { get; set; }
    }

    public class GetSeriesRequest
    {
        public SeriesDocumentType? DocumentType { get; set; }
        public SeriesDocumentClass DocumentClass { get; set; }
        public string Id { get; set; }
        public string ValidationCode { get; set; }
    }

    public class RegisterSeriesRequest
    {
        public SeriesDocumentType DocumentType { get; set; }
        public SeriesDocumentClass DocumentClass { get; set; }
        public string Id { get; set; }
        public DateTime StartDate { get; set; }
        public int StartNumber { get; set; }
        public SeriesType Type { get; set; }
        public int CertificationNumber { get; set; }
    }

    public class UnregisterSeriesRequest
    {
        public SeriesDocumentType DocumentType { get; set; }
        public SeriesDocumentClass DocumentClass { get; set; }
        public string Id { get; set; }
        public SeriesStateReason Reason { get; set; }
        public bool NonEmissionDeclaration { get; set; }
        public string ValidationCode { get; set; }
    }

    public class DisableSeriesRequest
    {
        public SeriesDocumentType DocumentType { get; set; }
        public SeriesDocumentClass DocumentClass { get; set; }
        public string Id { get; set; }
        public string Justification { get; set; }
        public int LastNumber { get; set; }
        public string ValidationCode { get; set; }
    }

    public class GetSeriesResult
    {
        public List<SeriesResultState> ResultStates { get; set; }
        public List<SeriesInfo> SeriesList { get; set; } = new List<SeriesInfo>();
    }

    public class SeriesResult
    {
        public List<SeriesResultState> ResultStates { get; set; }
        public SeriesInfo Series { get; set; }
    }

    /// <summary>A transport document to register with the authority.</summary>
    public class DispatchRequest
    {
        public string DocumentNumber { get; set; }
        public string DocumentType { get; set; }
        public DateTime MovementStartTime { get; set; }
        public string CustomerTaxId { get; set; }
        public string LoadingPoint { get; set; }
        public string UnloadingPoint { get; set; }
    }

    public class DispatchResponse
    {
        public string ReturnCode { get; set; }
        public string ReturnMessage { get; set; }
        public string ATDocCodeID { get; set; }
    }

    /// <summary>
    /// The Portuguese tax authority. Every call names the account (user and password) it comes
    /// from; what an account registers is its own.
    /// </summary>
    internal class PortugalTaxAuthority
    {
        internal const string CaracteresCodigo = "23456789QWRTYPSDFGHJKLZXCVBNM";
        private static readonly Random aleatorio = new Random();
        private readonly Db db;
        private readonly string utilizador;
        private readonly bool autenticado;

        internal PortugalTaxAuthority(Db db, string utilizador, string password)
        {
            this.db = db;
            this.utilizador = utilizador;
            autenticado = db.Query("SELECT 1 FROM at_pt.contas WHERE utilizador = $1 AND password = $2", utilizador ?? "", password ?? "").NumLinhas() > 0;
        }

        private static List<SeriesResultState> Estado(string codigo, string mensagem) => new List<SeriesResultState> { new SeriesResultState { ReturnCode = codigo, ReturnMessage = mensagem } };

        private static List<SeriesResultState> NaoAutenticado => Estado("Client.Authentication", "Autenticação inválida: utilizador ou password errados.");

        internal static string Codigo(int tamanho)
        {
            lock (aleatorio)
                return new string(Enumerable.Range(0, tamanho).Select(_ => CaracteresCodigo[aleatorio.Next(CaracteresCodigo.Length)]).ToArray());
        }

        private SeriesInfo Serie(string id, SeriesDocumentType tipo, string codigo = null)
        {
            var l = db.Query("SELECT codigo, estado FROM at_pt.series WHERE utilizador = $1 AND id = $2 AND tipo_documento = $3 AND ($4::text IS NULL OR codigo = $4)",
                utilizador, id, tipo.ToString(), codigo);
            return l.Vazia() ? null : new SeriesInfo { Id = id, DocumentType = tipo, ValidationCode = l.Valor("codigo"), State = (SeriesState)Enum.Parse(typeof(SeriesState), l.Valor("estado")) };
        }

        private void MudaEstado(SeriesInfo serie, SeriesState estado, int? ultimoNumero = null)
        {
            db.Execute("UPDATE at_pt.series SET estado = $1, ultimo_numero = coalesce($2, ultimo_numero) WHERE utilizador = $3 AND id = $4 AND tipo_documento = $5",
                estado.ToString(), ultimoNumero, utilizador, serie.Id, serie.DocumentType.ToString());
            serie.State = estado;
        }

        internal GetSeriesResult Consulta(GetSeriesRequest pedido)
        {
            if (!autenticado)
                return new GetSeriesResult { ResultStates = NaoAutenticado };
            var serie = pedido.DocumentType.HasValue ? Serie(pedido.Id, pedido.DocumentType.Value, pedido.ValidationCode) : null;
            return serie == null
                ? new GetSeriesResult { ResultStates = Estado("4002", "Não foram encontradas séries com os critérios indicados.") }
                : new GetSeriesResult { ResultStates = Estado("0", "Consulta efetuada com sucesso."), SeriesList = { serie } };
        }

        internal SeriesResult Regista(RegisterSeriesRequest pedido)
        {
            if (!autenticado)
                return new SeriesResult { ResultStates = NaoAutenticado };
            var existente = Serie(pedido.Id, pedido.DocumentType);
            if (existente != null)
                return new SeriesResult { ResultStates = Estado("4001", "A série indicada já se encontra registada."), Series = existente };
            if (pedido.StartNumber < 1)
                return new SeriesResult { ResultStates = Estado("4003", "O número inicial da série deve ser superior a zero.") };
            var serie = new SeriesInfo { Id = pedido.Id, DocumentType = pedido.DocumentType, ValidationCode = Codigo(8), State = SeriesState.Approved };
            db.Execute("INSERT INTO at_pt.series (utilizador, id, tipo_documento, classe, tipo, codigo, estado, numero_inicial, data_inicio, certificado) VALUES ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10)",
                utilizador, serie.Id, serie.DocumentType.ToString(), pedido.DocumentClass.ToString(), pedido.Type.ToString(), serie.ValidationCode, serie.State.ToString(), pedido.StartNumber, pedido.StartDate, pedido.CertificationNumber);
            return new SeriesResult { ResultStates = Estado("0", "Série registada com sucesso."), Series = serie };
        }

        internal SeriesResult Anula(UnregisterSeriesRequest pedido)
        {
            if (!autenticado)
                return new SeriesResult { ResultStates = NaoAutenticado };
            var serie = Serie(pedido.Id, pedido.DocumentType, pedido.ValidationCode);
            if (serie == null)
                return new SeriesResult { ResultStates = Estado("4002", "A série indicada não existe ou o código de validação não corresponde.") };
            if (!pedido.NonEmissionDeclaration)
                return new SeriesResult { ResultStates = Estado("4004", "A anulação exige a declaração de não emissão de documentos.") };
            if (serie.State != SeriesState.Approved)
                return new SeriesResult { ResultStates = Estado("33", "A série indicada já não se encontra ativa.") };
            MudaEstado(serie, SeriesState.Annulled);
            return new SeriesResult { ResultStates = Estado("0", "Série anulada com sucesso."), Series = serie };
        }

        internal SeriesResult Finaliza(DisableSeriesRequest pedido)
        {
            if (!autenticado)
                return new SeriesResult { ResultStates = NaoAutenticado };
            var serie = Serie(pedido.Id, pedido.DocumentType, pedido.ValidationCode);
            if (serie == null)
                return new SeriesResult { ResultStates = Estado("4002", "A série indicada não existe ou o código de validação não corresponde.") };
            if (serie.State == SeriesState.Finalized)
                return new SeriesResult { ResultStates = Estado("4005", "A série indicada já se encontra finalizada.") };
            if (serie.State == SeriesState.Annulled)
                return new SeriesResult { ResultStates = Estado("33", "A série indicada encontra-se anulada.") };
            int inicio = db.Scalar("SELECT numero_inicial FROM at_pt.series WHERE utilizador = $1 AND id = $2 AND tipo_documento = $3", utilizador, serie.Id, serie.DocumentType.ToString());
            if (pedido.LastNumber < inicio)
                return new SeriesResult { ResultStates = Estado("4006", "O valor indicado no Nr. Último Documento emitido deve ser superior ao indicado no início da sequência.") };
            MudaEstado(serie, SeriesState.Finalized, pedido.LastNumber);
            return new SeriesResult { ResultStates = Estado("0", "Série finalizada com sucesso."), Series = serie };
        }

        /// <summary>A document's communication: a register once per document, a change of state only after it. Returns the authority's code or throws its refusal.</summary>
        internal string ComunicaDocumento(string chave, int tipoComunicacao)
        {
            if (!autenticado)
                throw new Exception(NaoAutenticado[0].ReturnMessage);
            bool registado = db.Query("SELECT 1 FROM at_pt.documentos WHERE utilizador = $1 AND chave = $2 AND tipo_comunicacao = 0", utilizador, chave).NumLinhas() > 0;
            if (tipoComunicacao == 0 && registado)
                throw new Exception("O documento já foi comunicado.");
            if (tipoComunicacao != 0 && !registado)
                throw new Exception("O documento não foi comunicado: não é possível alterar o seu estado.");
            var codigo = Codigo(10);
            db.Execute("INSERT INTO at_pt.documentos (utilizador, chave, tipo_comunicacao, codigo) VALUES ($1, $2, $3, $4) ON CONFLICT (utilizador, chave, tipo_comunicacao) DO UPDATE SET codigo = $4",
                utilizador, chave, tipoComunicacao, codigo);
            return codigo;
        }

        internal DispatchResponse RegistaGuia(DispatchRequest guia)
        {
            if (!autenticado)
                return new DispatchResponse { ReturnCode = NaoAutenticado[0].ReturnCode, ReturnMessage = NaoAutenticado[0].ReturnMessage };
            var emFalta = new[] { ("DocumentNumber", guia.DocumentNumber), ("DocumentType", guia.DocumentType), ("CustomerTaxId", guia.CustomerTaxId), ("LoadingPoint", guia.LoadingPoint), ("UnloadingPoint", guia.UnloadingPoint) }
                .Where(c => string.IsNullOrWhiteSpace(c.Item2)).Select(c => c.Item1).ToList();
            if (guia.MovementStartTime == default)
                emFalta.Add("MovementStartTime");
            if (emFalta.Count > 0)
                return new DispatchResponse { ReturnCode = "-1", ReturnMessage = "Guia incompleta: " + string.Join(", ", emFalta) };
            var codigo = Codigo(12);
            if (db.Execute("INSERT INTO at_pt.guias (utilizador, numero, tipo, codigo) VALUES ($1, $2, $3, $4) ON CONFLICT DO NOTHING", utilizador, guia.DocumentNumber, guia.DocumentType, codigo) == 0)
                return new DispatchResponse { ReturnCode = "-2", ReturnMessage = $"A guia {guia.DocumentNumber} já foi comunicada." };
            return new DispatchResponse { ReturnCode = "0", ReturnMessage = "Guia registada com sucesso.", ATDocCodeID = codigo };
        }
    }
}
