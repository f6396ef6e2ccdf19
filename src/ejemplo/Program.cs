// ============================================================
// Ejemplo: hace la parte del programa VB6 que crea
// ECFDllVB6.Utilidades por COM y llama a sus miembros.
// ============================================================
using System;
using ECFDllVB6;

namespace Ejemplo
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            IUtilidades util = new Utilidades();
            try
            {
                string resultado = null;
                // With no arguments the empty string goes to default, which throws the usage text.
                // A known name with too few arguments fails on args[n] with
                // IndexOutOfRangeException. Both end in the catch below with exit code 1.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "GenerarResumen": resultado = util.GenerarResumen(args[1]); break;
                    case "EnviarXml": resultado = util.EnviarXml(args[1], args[2], args[3]); break;
                    case "GuardarResumen": util.GuardarResumen(args[1], args[2]); break;
                    case "ObtenerCodigoSeguridad": resultado = util.ObtenerCodigoSeguridad(args[1]); break;
                    case "GenerarQr": resultado = util.GenerarQr(args[1]); break;
                    case "GenerarQRImagen": util.GenerarQRImagen(args[1], args[2]); break;
                    default:
                        throw new Exception("Uso: ejemplo <GenerarResumen|EnviarXml|GuardarResumen|ObtenerCodigoSeguridad|GenerarQr|GenerarQRImagen> <argumentos...>");
                }
                // GuardarResumen and GenerarQRImagen return nothing, so resultado stays null for
                // them. Only the members that return a string print a line.
                if (resultado != null)
                    Console.WriteLine(resultado);
                // Exit code 0 marks success even when nothing was printed.
                return 0;
            }
            catch (Exception ex)
            {
                // Como VB6 muestra Err.Description
                Console.Error.WriteLine(ex.Message);
                // Exit code 1 marks any failure, whether it comes from the argument handling above
                // or from inside Utilidades.
                return 1;
            }
        }
    }
}
