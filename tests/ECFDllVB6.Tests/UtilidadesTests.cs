/*
 * xUnit tests that drive Utilidades through IUtilidades, feeding it files written into a fresh
 * temporary folder for each test instance. The HTTP members are tested against a one-shot
 * HttpListener on a free loopback port. Firmado builds a small signed e-CF whose eNCF, amount and
 * SignatureValue can vary, and Archivo writes it to disk so members can be given a path. Atender
 * serves one request while the call runs and returns what the server received, so tests check both
 * the returned text and the request itself. Dispose clears QR_API_URL and deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using ECFDllVB6;
using Xunit;

namespace ECFDllVB6.Tests
{
    public class UtilidadesTests : IDisposable
    {
        private readonly IUtilidades util = new Utilidades();
        /// <summary>
        /// A GUID in N format (32 hex digits, no dashes) makes the folder unique per instance, so
        /// tests don't share files.
        /// </summary>
        private readonly string carpeta = Path.Combine(Path.GetTempPath(), "ecf-" + Guid.NewGuid().ToString("N"));

        public UtilidadesTests() { Directory.CreateDirectory(carpeta); }

        public void Dispose()
        {
            // QR_API_URL is process-wide, so clearing it keeps the local URL set in
            // QrImagen_DescargaDelServicioConfigurado from reaching other tests.
            Environment.SetEnvironmentVariable("QR_API_URL", null);
            Directory.Delete(carpeta, true);
        }

        // ============================================================
        // e-CF firmado de prueba
        // ============================================================
        private static string Firmado(string encf = "E310000000001", string monto = "1500.5", string firma = "AbC+dEfGhIjK==") =>
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<ECF><Encabezado><Version>1.0</Version>" +
            "<IdDoc><TipoeCF>" + encf.Substring(1, 2) + "</TipoeCF><eNCF>" + encf + "</eNCF><TipoIngresos>01</TipoIngresos><TipoPago>1</TipoPago></IdDoc>" +
            "<Emisor><RNCEmisor>130000001</RNCEmisor><RazonSocialEmisor>Café Ñoño SRL</RazonSocialEmisor><FechaEmision>01-12-2026</FechaEmision></Emisor>" +
            "<Comprador><RNCComprador>101000002</RNCComprador></Comprador>" +
            "<Totales><MontoTotal>" + monto + "</MontoTotal></Totales></Encabezado>" +
            "<FechaHoraFirma>01-12-2026 10:20:30</FechaHoraFirma>" +
            "<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo /><SignatureValue>" + firma + "</SignatureValue></Signature></ECF>";

        /// <summary>
        /// File.WriteAllText writes UTF-8 without a BOM. With the default name, a second call in
        /// one test overwrites the first file.
        /// </summary>
        private string Archivo(string contenido, string nombre = "firmado.xml")
        {
            string ruta = Path.Combine(carpeta, nombre);
            File.WriteAllText(ruta, contenido);
            return ruta;
        }

        // ============================================================
        // ObtenerCodigoSeguridad
        // ============================================================
        [Fact]
        public void CodigoSeguridad_PrimerosSeisDeLaFirmaRecortada()
        {
            // The code is the first six characters of the trimmed SignatureValue. For example, "\n
            // AbC+dEfGhIjK==\n" trims to "AbC+dEfGhIjK==" and gives "AbC+dE". " AbC " trims to
            // "AbC", which is shorter than six, so all of it comes back.
            Assert.Equal("AbC+dE", util.ObtenerCodigoSeguridad(Archivo(Firmado(firma: "\n  AbC+dEfGhIjK==\n"))));
            Assert.Equal("AbC", util.ObtenerCodigoSeguridad(Archivo(Firmado(firma: " AbC "))));
        }

        [Fact]
        public void CodigoSeguridad_SinArchivoOSinFirma_Lanza()
        {
            string ruta = Path.Combine(carpeta, "no.xml");
            // The messages are compared exactly, including the path of the missing file. An XML
            // with no SignatureValue anywhere gives the second message.
            Assert.Equal("No se encontró el archivo XML en: " + ruta,
                Assert.Throws<Exception>(() => util.ObtenerCodigoSeguridad(ruta)).Message);
            Assert.Equal("No se encontró SignatureValue en el XML.",
                Assert.Throws<Exception>(() => util.ObtenerCodigoSeguridad(Archivo("<ECF><Encabezado /></ECF>"))).Message);
        }

        // ============================================================
        // GenerarResumen / GuardarResumen
        // ============================================================
        [Fact]
        public void Resumen_TieneIdDocEmisorCompradorTotalesYCodigo()
        {
            var rfce = new XmlDocument();
            // Loading the returned string checks that the RFCE is well formed before
            // /RFCE/Encabezado is read.
            rfce.LoadXml(util.GenerarResumen(Archivo(Firmado())));
            var enc = rfce.SelectSingleNode("/RFCE/Encabezado");

            Assert.Equal("1.0", enc["Version"].InnerText);
            // "31" is not written literally anywhere; Firmado takes TipoeCF from encf.Substring(1,
            // 2) of E310000000001.
            Assert.Equal("31|E310000000001|01|1", string.Join("|",
                enc["IdDoc"]["TipoeCF"].InnerText, enc["IdDoc"]["eNCF"].InnerText,
                enc["IdDoc"]["TipoIngresos"].InnerText, enc["IdDoc"]["TipoPago"].InnerText));
            // InnerText joins the children with no separator: 130000001 + Café Ñoño SRL +
            // 01-12-2026. The count of 3 checks that nothing else is added to Emisor.
            Assert.Equal("130000001Café Ñoño SRL01-12-2026", enc["Emisor"].InnerText);
            Assert.Equal(3, enc["Emisor"].ChildNodes.Count);
            Assert.Equal("101000002", enc["Comprador"]["RNCComprador"].InnerText);
            Assert.Equal("1500.5", enc["Totales"]["MontoTotal"].InnerText);
            // The same six-character code that ObtenerCodigoSeguridad returns is stored under
            // CodigoSeguridadeCF.
            Assert.Equal("AbC+dE", enc["CodigoSeguridadeCF"].InnerText);
        }

        [Fact]
        public void Resumen_SinEncabezado_Lanza()
        {
            // SignatureValue is present, so the failure comes only from the missing Encabezado.
            string ruta = Archivo("<ECF><SignatureValue>AbCdEfGh</SignatureValue></ECF>");
            Assert.Equal("No se encontró el nodo Encabezado.",
                Assert.Throws<Exception>(() => util.GenerarResumen(ruta)).Message);
        }

        [Fact]
        public void GuardarResumen_Utf8SinBom()
        {
            string ruta = Path.Combine(carpeta, "resumen.xml");
            util.GuardarResumen(ruta, "<RFCE>Café Ñoño</RFCE>");
            // new UTF8Encoding(false) gives the bytes with no preamble. A BOM, or any other
            // encoding of é and Ñ, would make the arrays differ.
            Assert.Equal(new UTF8Encoding(false).GetBytes("<RFCE>Café Ñoño</RFCE>"), File.ReadAllBytes(ruta));
        }

        // ============================================================
        // GenerarQr
        // ============================================================
        [Fact]
        public void Qr_E31_DesdeRutaYDesdeTexto()
        {
            // MontoTotal 1500.5 appears as 1500.50, and the values are URL-encoded: space as %20,
            // colon as %3A and plus as %2B.
            const string esperado = "https://ecf.dgii.gov.do/certecf/ConsultaTimbre?RncEmisor=130000001&RncComprador=101000002" +
                "&ENCF=E310000000001&FechaEmision=01-12-2026&MontoTotal=1500.50&FechaFirma=01-12-2026%2010%3A20%3A30&CodigoSeguridad=AbC%2BdE";
            Assert.Equal(esperado, util.GenerarQr(Archivo(Firmado())));
            // Passing the XML text instead of a path yields the same URL.
            Assert.Equal(esperado, util.GenerarQr(Firmado()));
            // El resumen RFCE no trae fecha de firma, pero sí CodigoSeguridadeCF
            Assert.EndsWith("&FechaFirma=&CodigoSeguridad=AbC%2BdE", util.GenerarQr(util.GenerarResumen(Archivo(Firmado()))));
        }

        [Fact]
        public void Qr_ReglasPorTipo()
        {
            // For E32, 249999.99 selects the fc.dgii.gov.do consultatimbrefc URL and 250000
            // selects ConsultaTimbre, so the amount threshold lies between these two values.
            Assert.StartsWith("https://fc.dgii.gov.do/certecf/consultatimbrefc?RncEmisor=", util.GenerarQr(Firmado("E320000000002", "249999.99")));
            Assert.StartsWith("https://ecf.dgii.gov.do/certecf/ConsultaTimbre?", util.GenerarQr(Firmado("E320000000002", "250000")));
            // For E43, ENCF follows RncEmisor directly, with no RncComprador between them.
            Assert.StartsWith("https://ecf.dgii.gov.do/certecf/ConsultaTimbre?RncEmisor=130000001&ENCF=E430000000003&", util.GenerarQr(Firmado("E430000000003")));
            // A B-series NCF gives a different host whose URL carries only ncf.
            Assert.Equal("https://consulta-ncf.example/consultaNCF.php?ncf=B0100000004", util.GenerarQr(Firmado("B0100000004")));
            // Unlike ObtenerCodigoSeguridad, a missing file does not throw here; it returns the
            // consultatimbrefc base with an empty query.
            Assert.Equal("https://fc.dgii.gov.do/certecf/consultatimbrefc?", util.GenerarQr(Path.Combine(carpeta, "no.xml")));
        }

        // ============================================================
        // EnviarXml / GenerarQRImagen contra un servidor local
        // ============================================================
        private static int PuertoLibre()
        {
            // Port 0 lets the OS pick a free port. Stopping the listener releases the port for the
            // HttpListener that Atender starts.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return puerto;
        }

        // Atiende una petición con el estado y cuerpo dados; devuelve Authorization, ruta, parámetro data y cuerpo recibidos
        private static string[] Atender(int estado, byte[] respuesta, Action<string> llamada)
        {
            // HttpListener prefixes must end in '/', which is also why the tests append paths such
            // as "recepcion" with no leading slash.
            string url = "http://127.0.0.1:" + PuertoLibre() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            try
            {
                // GetContext blocks until a request arrives, so it runs on another task while
                // llamada sends the request on this thread. Only one request is served.
                var tarea = Task.Run(() =>
                {
                    var ctx = listener.GetContext();
                    string cuerpo = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    ctx.Response.StatusCode = estado;
                    ctx.Response.OutputStream.Write(respuesta, 0, respuesta.Length);
                    ctx.Response.Close();
                    // Tests index peticion by this order: 0 Authorization, 1 path, 2 decoded data
                    // query value, 3 body.
                    return new[] { ctx.Request.Headers["Authorization"], ctx.Request.Url.AbsolutePath, ctx.Request.QueryString["data"], cuerpo };
                });
                llamada(url);
                // Result waits for the served request's details. An exception on the server side
                // surfaces here wrapped in an AggregateException.
                return tarea.Result;
            }
            finally
            {
                // Closing the listener in finally frees the port even when llamada or the task
                // throws.
                listener.Close();
            }
        }

        [Fact]
        public void EnviarXml_EnviaTokenYArchivo_DevuelveRespuesta()
        {
            string ruta = Archivo(Firmado(), "E310000000001.xml"), respuesta = null;
            var peticion = Atender(200, Encoding.UTF8.GetBytes("{\"trackId\":\"t1\"}"),
                url => respuesta = util.EnviarXml(ruta, url + "recepcion", "secreto"));

            Assert.Equal("{\"trackId\":\"t1\"}", respuesta);
            Assert.Equal("Bearer secreto", peticion[0]);
            Assert.Equal("/recepcion", peticion[1]);
            // The file goes as a multipart form-data field named xml, and its filename is taken
            // from the file's name on disk.
            Assert.Contains("Content-Disposition: form-data; name=\"xml\"; filename=\"E310000000001.xml\"\r\n", peticion[3]);
            Assert.Contains(Firmado(), peticion[3]);
        }

        [Fact]
        public void EnviarXml_ErroresDevuelvenTexto()
        {
            string ruta = Archivo(Firmado()), respuesta = null;
            // A 401 reply does not throw; EnviarXml returns the server's body as text.
            Atender(401, Encoding.UTF8.GetBytes("{\"error\":\"token\"}"), url => respuesta = util.EnviarXml(ruta, url, "malo"));
            Assert.Equal("{\"error\":\"token\"}", respuesta);

            // A missing file gives this text and no exception, without depending on anything
            // listening at port 1.
            Assert.Equal("ERROR: El archivo XML no existe", util.EnviarXml(Path.Combine(carpeta, "no.xml"), "http://127.0.0.1:1/", "t"));
            // The freshly freed port has no listener, so the connection fails and EnviarXml
            // reports it as this text.
            Assert.Equal("ERROR: DGII cerró la conexión", util.EnviarXml(ruta, "http://127.0.0.1:" + PuertoLibre() + "/", "t"));
        }

        [Fact]
        public void QrImagen_DescargaDelServicioConfigurado()
        {
            string ruta = Path.Combine(carpeta, "qr.png");
            // The bytes only need to come back unchanged in the saved file; they are not checked
            // as an image.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            var peticion = Atender(200, png, url =>
            {
                // The variable is set inside llamada, once the URL is known; Dispose clears it.
                Environment.SetEnvironmentVariable("QR_API_URL", url + "v1/create-qr-code/");
                util.GenerarQRImagen("https://x.do/a?b=1&c=ñ", ruta);
            });

            Assert.Equal("/v1/create-qr-code/", peticion[1]);
            // The value arrives decoded as the original text with & and ñ intact, so it was sent
            // percent-encoded rather than splitting the query.
            Assert.Equal("https://x.do/a?b=1&c=ñ", peticion[2]);
            Assert.Equal(png, File.ReadAllBytes(ruta));
            // Whitespace-only text is rejected with this message and no listener is running here.
            Assert.Equal("Texto QR vacío", Assert.Throws<Exception>(() => util.GenerarQRImagen(" ", ruta)).Message);
        }
    }
}
