// The host's part and no more: opens the ERP stand-in on the company named on the command line
// (database from TAXCV_DB), creates TaxPT and TaxCV as the host does, and calls the member named
// after it, late-bound by name, with the scalar arguments that follow.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Drarotro.TaxCV;
using Interop.ErpBS900;
using Interop.StdBE900;
using Interop.StdPlatBS900;

static class Program
{
    /// <summary>
    /// Returns the process exit code: 2 after printing the usage text, 1 when the invoked member
    /// throws, 0 when it returns. args[0] is the company and args[1] the member name.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length < 2)
            return Uso();
        var erp = new ErpBS();
        // The company is opened with the operating-system user name and an empty password. A
        // failure here is not caught and ends the program with an exception.
        erp.AbreEmpresaTrabalho(EnumTipoPlataforma.tpEmpresarial, args[0], Environment.UserName, "");
        // Both objects share the one opened company and are disposed when the block ends. The
        // client secret is null when TAXCV_CV_SECRET is unset.
        using (var taxPT = new TaxPT { BusinessPlatform = erp })
        using (var taxCV = new TaxCV { BusinessPlatform = erp, CVTaxAutority_ClientSecret = Environment.GetEnvironmentVariable("TAXCV_CV_SECRET") })
        {
            // Members are looked up on the interfaces, with TaxPT first, so a name that both have
            // runs on TaxPT.
            foreach (var (objeto, tipo) in new (object, Type)[] { (taxPT, typeof(ITaxPT)), (taxCV, typeof(ITaxCV)) })
            {
                // Matching "get_" lets a property be called by its bare name. The first overload
                // is taken whose parameters are all scalar and whose required count fits the
                // arguments given. For example, "EMP Name a b" leaves 2 arguments, so at most 2
                // required parameters.
                var metodo = tipo.GetMethods().FirstOrDefault(m => (m.Name == args[1] || m.Name == "get_" + args[1]) && Escalar(m) && m.GetParameters().Count(p => !p.IsOptional) <= args.Length - 2);
                if (metodo == null)
                    continue;
                var parametros = metodo.GetParameters();
                // Each parameter takes the argument at its position, or its default value when too
                // few arguments were given. Arguments beyond the parameter count are ignored.
                var valores = parametros.Select((p, i) => i + 2 < args.Length ? Converte(args[i + 2], p.ParameterType) : p.DefaultValue).ToArray();
                try
                {
                    Mostra(metodo.Invoke(objeto, valores));
                }
                catch (TargetInvocationException e)
                {
                    // Reflection wraps the member's own exception. Conversion errors from Converte
                    // are not caught here.
                    Console.WriteLine("Erro: " + e.InnerException.Message);
                    return 1;
                }
                // Invoke writes by-ref results back into valores, so they are printed from there.
                foreach (var p in parametros.Where(p => p.ParameterType.IsByRef))
                    Console.WriteLine($"{p.Name} = {valores[p.Position]}");
                return 0;
            }
        }
        // Reached only when neither interface has a matching member.
        return Uso();
    }

    /// <summary>
    /// TypeCode.Object marks anything that is not a primitive, string, decimal, DateTime or enum.
    /// Enums report their underlying type's code, so they count as scalar. A method with no
    /// parameters is always scalar.
    /// </summary>
    static bool Escalar(MethodInfo metodo) => metodo.GetParameters().All(p => Type.GetTypeCode(p.ParameterType.IsByRef ? p.ParameterType.GetElementType() : p.ParameterType) != TypeCode.Object);

    static object Converte(string texto, Type tipo)
    {
        tipo = tipo.IsByRef ? tipo.GetElementType() : tipo;
        // An enum accepts a member name or number. A char takes the first character, so empty text
        // throws. Everything else is parsed with the invariant culture, so decimals use a point.
        return tipo.IsEnum ? Enum.Parse(tipo, texto) : tipo == typeof(char) ? texto[0] : Convert.ChangeType(texto, tipo, CultureInfo.InvariantCulture);
    }

    static void Mostra(object resultado)
    {
        if (resultado is StdBELista lista)
        {
            // The list is read from its current cursor to the end. Each row is one line of
            // Name=Value pairs.
            for (; !lista.NoFim(); lista.Seguinte())
                Console.WriteLine(string.Join(" | ", Enumerable.Range(0, lista.NumColunas()).Select(c => $"{lista.Nome(c)}={lista.Valor(c)}")));
            Console.WriteLine($"({lista.NumLinhas()} linhas)");
        }
        else if (resultado is IEnumerable itens && !(resultado is string))
        {
            // A string is excluded above because it would enumerate its characters. Other
            // sequences print each item's public properties.
            foreach (var item in itens)
                Console.WriteLine(string.Join(" | ", item.GetType().GetProperties().Select(p => $"{p.Name}={p.GetValue(item)}")));
        }
        else
            Console.WriteLine(resultado ?? "(null)");
    }

    static int Uso()
    {
        Console.WriteLine("Uso: COMPANY MEMBER [ARGS...]   (database from TAXCV_DB, Cape Verde client secret from TAXCV_CV_SECRET)");
        Console.WriteLine("MEMBER is one of TaxPT's or TaxCV's members whose arguments are all scalar:");
        // Setters are left out, and so are property getters whose type has TypeCode.Object.
        // Ordinary methods returning objects are still listed.
        foreach (var metodo in typeof(ITaxPT).GetMethods().Concat(typeof(ITaxCV).GetMethods()).Where(m => Escalar(m) && !m.Name.StartsWith("set_") && !(m.IsSpecialName && Type.GetTypeCode(m.ReturnType) == TypeCode.Object)))
            Console.WriteLine($"  {metodo.Name.Replace("get_", "")}({string.Join(", ", metodo.GetParameters().Select(p => $"{p.ParameterType.Name.TrimEnd('&')} {p.Name}"))})");
        return 2;
    }
}
