/*
 * Exposes helpers for signed electronic fiscal invoice XML to VB6 callers through COM. A signed
 * file on disk is loaded with XmlDocument. From it the code takes the first six characters of its
 * SignatureValue and builds a reduced RFCE summary from its Encabezado, which GuardarResumen can
 * write as UTF-8 without a BOM. GenerarQr reads either that summary or the signed file to build a
 * consultation query URL, and GenerarQRImagen turns any text into a PNG through an HTTP QR
 * service. EnviarXml posts a file as multipart form data with a bearer token, and each method
 * reports failure in its own way: exceptions, "ERROR:" strings, raw server bodies, or a fallback
 * URL.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;

namespace ECFDllVB6
{
    /// <summary>
    /// A dual interface lets VB6 bind either early or through IDispatch. Because the class uses
    /// ClassInterfaceType.None, COM clients see only the members declared here, so public members
    /// outside this interface cannot be reached through COM.
    /// </summary>
    [ComVisible(true)]
    [Guid("E2F6C6F2-2C2A-4A9C-9F89-111111111111")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUtilidades
    {
        /// <summary>
        /// Returns the RFCE summary XML as a string; it does not write it to disk.
        /// </summary>
        string GenerarResumen(string rutaXmlFirmado);
        /// <summary>
        /// Returns the server response body, or a string starting with "ERROR:".
        /// </summary>
        string EnviarXml(string xmlFile, string urlEnvio, string token);
        /// <summary>
        /// Writes the text to the given path, replacing any existing file.
        /// </summary>
        void GuardarResumen(string ruta, string texto);
        /// <summary>
        /// Returns at most the first six characters of the trimmed SignatureValue.
        /// </summary>
        string ObtenerCodigoSeguridad(string rutaXmlFirmado);
        /// <summary>
        /// Genera la URL de consulta (QR) directamente desde un XML firmado.
        ///
        /// Acepta: ruta completa XML  |  XML embebido con <?xml
        /// </summary>
        string GenerarQr(string xmlInput);
        /// <summary>
        /// Downloads a 300x300 PNG encoding the given text to the given path.
        /// </summary>
        void GenerarQRImagen(string texto, string rutaImagenPng);
    }

    [ComVisible(true)]
    [Guid("A9B4FDC4-9C3F-4B8E-8A77-222222222222")]
    [ProgId("ECFDllVB6.Utilidades")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Utilidades : IUtilidades
    {
        // ============================================================
        // Normaliza a encoding ANSI/Windows-1252 para Visual Basic 6
        // ============================================================
        private string ToAnsi(string texto)
        {
            if (string.IsNullOrEmpty(texto))
                return texto;

            // The text is round-tripped through Encoding.Default, so any character that encoding
            // cannot represent comes back as its replacement character. The result is still an
            // ordinary .NET string.
            byte[] data = Encoding.Default.GetBytes(texto);
            return Encoding.Default.GetString(data);
        }

        // ============================================================
        // Guardar texto en archivo usando UTF-8 puro
        // ============================================================
        public void GuardarResumen(string ruta, string texto)
        {
            // UTF8Encoding(false) omits the byte order mark. The target directory must already
            // exist.
            File.WriteAllText(ruta, texto, new UTF8Encoding(false));
        }

        // ============================================================
        // Obtiene SignatureValue y retorna los primeros 6 caracteres
        // ============================================================
        public string ObtenerCodigoSeguridad(string rutaXmlFirmado)
        {
            // The message passes through ToAnsi and reaches the COM caller as an error.
            if (!File.Exists(rutaXmlFirmado))
                throw new Exception(ToAnsi("No se encontró el archivo XML en: " + rutaXmlFirmado));

            var doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            doc.Load(rutaXmlFirmado);

            // local-name() ignores prefixes and namespaces, so a prefixed SignatureValue inside an
            // XML Signature block matches. The first match in document order wins.
            var signatureNode = doc.SelectSingleNode("//*[local-name()='SignatureValue']");

            // A SignatureValue that is present but blank is rejected here as well.
            if (signatureNode == null || string.IsNullOrWhiteSpace(signatureNode.InnerText))
                throw new Exception(ToAnsi("No se encontró SignatureValue en el XML."));

            string signatureValue = signatureNode.InnerText.Trim();

            // Primeros 6 caracteres
            return signatureValue.Length >= 6
                ? signatureValue.Substring(0, 6)
                : signatureValue;
        }

        // ============================================================
        // GENERADOR RESUMEN CON CodigoSeguridadeCF
        // ============================================================
        public string GenerarResumen0(string rutaXmlFirmado)
        {
            // Builds the same RFCE summary as GenerarResumen, step for step.
            if (!File.Exists(rutaXmlFirmado))
                throw new Exception(ToAnsi("No se encontró el archivo XML en: " + rutaXmlFirmado));

            var doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            doc.Load(rutaXmlFirmado);

            // Obtener SignatureValue y cortar primeros 6 caracteres
            var signatureNode = doc.SelectSingleNode("//*[local-name()='SignatureValue']");
            // Unlike ObtenerCodigoSeguridad, an empty SignatureValue passes this check and yields
            // an empty CodigoSeguridadeCF.
            if (signatureNode == null)
                throw new Exception(ToAnsi("No se encontró SignatureValue en el XML."));

            string signatureValue = signatureNode.InnerText.Trim();
            signatureValue = signatureValue.Length >= 6
                ? signatureValue.Substring(0, 6)
                : signatureValue;

            // Obtener Encabezado completo
            var encabezado = doc.SelectSingleNode("//*[local-name()='Encabezado']");
            if (encabezado == null)
                throw new Exception(ToAnsi("No se encontró el nodo Encabezado."));

            // Elements are created without a namespace, so the summary is unqualified whatever
            // namespace the source used.
            XmlDocument res = new XmlDocument();
            res.AppendChild(res.CreateXmlDeclaration("1.0", "UTF-8", null));

            var root = res.CreateElement("RFCE");
            res.AppendChild(root);

            var encabezadoRes = res.CreateElement("Encabezado");
            root.AppendChild(encabezadoRes);

            // The XmlNode indexer returns the first direct child element with that name. When the
            // child is missing, Append still writes an empty element.
            Append(encabezadoRes, "Version", encabezado["Version"]?.InnerText);

            // IdDoc
            var idDoc = res.CreateElement("IdDoc");
            // IdDoc must exist under Encabezado. Only these four of its children are kept, and a
            // missing one becomes an empty element.
            var origIdDoc = encabezado["IdDoc"];
            Append(idDoc, "TipoeCF", origIdDoc["TipoeCF"]?.InnerText);
            Append(idDoc, "eNCF", origIdDoc["eNCF"]?.InnerText);
            Append(idDoc, "TipoIngresos", origIdDoc["TipoIngresos"]?.InnerText);
            Append(idDoc, "TipoPago", origIdDoc["TipoPago"]?.InnerText);
            encabezadoRes.AppendChild(idDoc);

            // Emisor
            var emisor = res.CreateElement("Emisor");
            // A missing Emisor still leaves an empty Emisor element in the summary.
            CopyRecursive(encabezado["Emisor"], emisor);
            encabezadoRes.AppendChild(emisor);

            // Comprador
            var comprador = res.CreateElement("Comprador");
            CopyRecursive(encabezado["Comprador"], comprador);
            encabezadoRes.AppendChild(comprador);

            // Totales
            var totales = res.CreateElement("Totales");
            CopyRecursive(encabezado["Totales"], totales);
            encabezadoRes.AppendChild(totales);

            // ⬅⬅ OBLIGATORIO
            Append(encabezadoRes, "CodigoSeguridadeCF", signatureValue);

            // The whole summary is serialized with indentation and returned as text.
            using (var sw = new StringWriter())
            using (var xw = XmlWriter.Create(sw, new XmlWriterSettings { Indent = true }))
            {
                res.WriteTo(xw);
                xw.Flush();
                return ToAnsi(sw.ToString());
            }
        }

        // --- helpers ---
        private static void Append(XmlNode parent, string name, string value)
        {
            // Creating the element through the parent's OwnerDocument is what allows it to be
            // appended to that document. A null value becomes empty text.
            var el = parent.OwnerDocument.CreateElement(name);
            el.InnerText = value ?? "";
            parent.AppendChild(el);
        }

        private static void CopyRecursive(XmlNode origen, XmlNode destino)
        {
            // A missing source section adds nothing, leaving the destination element empty.
            if (origen == null) return;

            foreach (XmlNode child in origen.ChildNodes)
            {
                // Comments, whitespace and text directly under the section are skipped.
                if (child.NodeType != XmlNodeType.Element)
                    continue;

                // Only direct children are copied. The new element keeps the local name and drops
                // any prefix or namespace.
                var nuevo = destino.OwnerDocument.CreateElement(child.LocalName);
                // Setting InnerText to the source's InnerText flattens nested elements:
                // <Telefonos><Tel>1</Tel><Tel>2</Tel></Telefonos> becomes
                // <Telefonos>12</Telefonos>.
                nuevo.InnerText = child.InnerText;
                destino.AppendChild(nuevo);
            }
        }

        // ============================================================
        // GENERADOR RESUMEN CON CodigoSeguridadeCF
        // ============================================================
        public string GenerarResumen(string rutaXmlFirmado)
        {
            // This is the summary builder reached through IUtilidades.GenerarResumen.
            if (!File.Exists(rutaXmlFirmado))
                throw new Exception(ToAnsi("No se encontró el archivo XML en: " + rutaXmlFirmado));

            var doc = new XmlDocument();
            doc.PreserveWhitespace = false;
            doc.Load(rutaXmlFirmado);

            var signatureNode = doc.SelectSingleNode("//*[local-name()='SignatureValue']");
            if (signatureNode == null)
                throw new Exception(ToAnsi("No se encontró SignatureValue en el XML."));

            string signatureValue = signatureNode.InnerText.Trim();
            signatureValue = signatureValue.Length >= 6
                ? signatureValue.Substring(0, 6)
                : signatureValue;

            // Only the first Encabezado in document order is used.
            var encabezado = doc.SelectSingleNode("//*[local-name()='Encabezado']");
            if (encabezado == null)
                throw new Exception(ToAnsi("No se encontró el nodo Encabezado."));

            XmlDocument res = new XmlDocument();
            res.AppendChild(res.CreateXmlDeclaration("1.0", "UTF-8", null));

            var root = res.CreateElement("RFCE");
            res.AppendChild(root);

            var encabezadoRes = res.CreateElement("Encabezado");
            root.AppendChild(encabezadoRes);

            // Version is the first child of the summary's Encabezado, followed by IdDoc, Emisor,
            // Comprador, Totales and CodigoSeguridadeCF.
            Append(encabezadoRes, "Version", encabezado["Version"]?.InnerText);

            var idDoc = res.CreateElement("IdDoc");
            var origIdDoc = encabezado["IdDoc"];
            Append(idDoc, "TipoeCF", origIdDoc["TipoeCF"]?.InnerText);
            Append(idDoc, "eNCF", origIdDoc["eNCF"]?.InnerText);
            Append(idDoc, "TipoIngresos", origIdDoc["TipoIngresos"]?.InnerText);
            Append(idDoc, "TipoPago", origIdDoc["TipoPago"]?.InnerText);
            encabezadoRes.AppendChild(idDoc);

            var emisor = res.CreateElement("Emisor");
            CopyRecursive(encabezado["Emisor"], emisor);
            encabezadoRes.AppendChild(emisor);

            var comprador = res.CreateElement("Comprador");
            CopyRecursive(encabezado["Comprador"], comprador);
            encabezadoRes.AppendChild(comprador);

            var totales = res.CreateElement("Totales");
            CopyRecursive(encabezado["Totales"], totales);
            encabezadoRes.AppendChild(totales);

            // The element is written even when the value is empty.
            Append(encabezadoRes, "CodigoSeguridadeCF", signatureValue);

            using (var sw = new StringWriter())
            using (var xw = XmlWriter.Create(sw, new XmlWriterSettings { Indent = true }))
            {
                res.WriteTo(xw);
                xw.Flush();
                return ToAnsi(sw.ToString());
            }
        }

        public string EnviarXml(string xmlFile, string urlEnvio, string token)
        {
            // The COM-visible entry simply forwards to the private sender.
            return EnviarXmlDesdeArchivo(xmlFile, urlEnvio, token);
        }

        // ============================================================
        // ENVÍO XML DGII
        // ============================================================
        private string EnviarXmlDesdeArchivo(string xmlFile, string urlEnvio, string token)
        {
            try
            {
                // A missing file is reported as a returned string, not as an exception.
                if (!File.Exists(xmlFile))
                    return "ERROR: El archivo XML no existe";

                // This setting is process-wide and also applies to later requests made elsewhere
                // in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // The boundary embeds the current tick count. It must match the one in the
                // ContentType header.
                string boundary = "----VB6Boundary" + DateTime.Now.Ticks.ToString();
                byte[] xmlBytes = File.ReadAllBytes(xmlFile);
                string fileName = Path.GetFileName(xmlFile);

                // The file is sent as a single form part named "xml", carrying the file's own
                // name.
                string header =
                    "--" + boundary + "\r\n" +
                    "Content-Disposition: form-data; name=\"xml\"; filename=\"" + fileName + "\"\r\n" +
                    "Content-Type: application/xml\r\n\r\n";

                string footer = "\r\n--" + boundary + "--\r\n";

                byte[] headerBytes = Encoding.UTF8.GetBytes(header);
                byte[] footerBytes = Encoding.UTF8.GetBytes(footer);

                // The body is header, file bytes and footer laid end to end. With a 120-byte
                // header and a 3000-byte file, the file starts at offset 120 and the footer at
                // offset 3120.
                byte[] postData = new byte[headerBytes.Length + xmlBytes.Length + footerBytes.Length];
                Buffer.BlockCopy(headerBytes, 0, postData, 0, headerBytes.Length);
                Buffer.BlockCopy(xmlBytes, 0, postData, headerBytes.Length, xmlBytes.Length);
                Buffer.BlockCopy(footerBytes, 0, postData, headerBytes.Length + xmlBytes.Length, footerBytes.Length);

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(urlEnvio);
                req.Method = "POST";
                req.Accept = "application/json";
                req.ContentType = "multipart/form-data; boundary=" + boundary;
                req.Headers.Add("Authorization", "Bearer " + token);
                // ContentLength must equal the exact buffer size written below.
                req.ContentLength = postData.Length;

                using (var stream = req.GetRequestStream())
                    stream.Write(postData, 0, postData.Length);

                // A success body, for example JSON, is returned unparsed.
                using (var response = req.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
            catch (WebException ex)
            {
                // When there is no response at all, as with a timeout or a dropped connection, the
                // method returns a fixed error string. Exceptions that are not WebException, such
                // as a malformed URL, still propagate to the caller.
                if (ex.Response == null)
                    return "ERROR: DGII cerró la conexión";

                // Error-status bodies are returned just like success bodies, so the caller must
                // inspect the content to tell them apart.
                using (var reader = new StreamReader(ex.Response.GetResponseStream()))
                    return reader.ReadToEnd();
            }
        }

        // ============================================================
        // GENERADOR QR
        // ============================================================
        public string GenerarQr(string xmlInput)
        {
            // Any exception anywhere in the steps below lands in the catch and returns the
            // short-invoice base URL with no parameters.
            try
            {
                // ----------------------------------------
                // 1) Determinar si recibió ruta o XML embebido
                // ----------------------------------------
                string xmlCompleto;

                // Only text containing an XML declaration is treated as inline XML. Inline XML
                // without a declaration is taken as a path, fails to load, and produces the
                // fallback URL.
                if (xmlInput.Contains("<?xml"))
                {
                    // Es XML embebido (ej. <RFCE>...)
                    xmlCompleto = xmlInput;
                }
                else
                {
                    // Es ruta de archivo
                    xmlCompleto = File.ReadAllText(xmlInput);
                }

                var doc = new XmlDocument();
                // File.ReadAllText detects a BOM when one is present.
                doc.LoadXml(xmlCompleto);

                // ----------------------------------------
                // 2) Buscar Encabezado
                // ----------------------------------------

                var encabezado = doc.SelectSingleNode("//*[local-name()='Encabezado']");

                // A missing Encabezado, IdDoc, Totales or Emisor raises an exception and triggers
                // the fallback. A missing Comprador is tolerated below.
                var idDoc = encabezado["IdDoc"];
                var emisor = encabezado["Emisor"];
                var comprador = encabezado["Comprador"];
                var totales = encabezado["Totales"];

                string encf = idDoc["eNCF"]?.InnerText ?? "";
                // The type is the first three characters of the eNCF: "E320000000123" gives "E32".
                string tipoCF = encf.Length >= 3 ? encf.Substring(0, 3) : "";
                // The amount is parsed with invariant culture, so "1500.50" works while "1.500,50"
                // throws and triggers the fallback. It also chooses the endpoint: E32 at 249999.99
                // uses the short-invoice base, while 250000 uses the standard one.
                decimal monto = decimal.Parse(totales["MontoTotal"]?.InnerText ?? "0", CultureInfo.InvariantCulture);

                // FechaFirma
                string fechaFirma = doc.SelectSingleNode("//*[local-name()='FechaHoraFirma']")?.InnerText ?? "";

                // CodigoSeguridad (VB6-safe)
                string firma = (doc.SelectSingleNode("//*[local-name()='CodigoSeguridadeCF']") ?? doc.SelectSingleNode("//*[local-name()='SignatureValue']"))?.InnerText ?? "";
                // Unlike ObtenerCodigoSeguridad, a value shorter than six characters yields an
                // empty code here rather than the short value.
                string codigoSeg = firma.Length >= 6 ? firma.Substring(0, 6) : "";

                // ----------------------------------------
                // 3) Tipos de comprobante
                // ----------------------------------------
                var tiposCF = new Dictionary<string, string>
                {
                    {"E31", "Factura de Crédito Fiscal Electrónica"},
                    {"E32", "Factura de Consumo Electrónica"},
                    {"E33", "Nota de Débito Electrónica"},
                    {"E34", "Nota de Crédito Electrónica"},
                    {"E41", "Compras Electrónico"},
                    {"E43", "Gastos Menores Electrónico"},
                    {"E44", "Regímenes Especiales Electrónico"},
                    {"E45", "Gubernamental Electrónico"},
                    {"E46", "Exportaciones Electrónico"},
                    {"E47", "Pagos al Exterior Electrónico"},

                    {"B01", "Factura de Crédito Fiscal"},
                    {"B15", "Factura Gubernamental"}
                };

                // ----------------------------------------
                // 4) Seleccionar URL QR
                // ----------------------------------------

                // Caso B → URL externa
                // ----------------------------------------
                if (tipoCF == "B01" || tipoCF == "B15")
                {
                    // Types B01 and B15 return a fixed consultation address with the eNCF appended
                    // unescaped as the ncf parameter. This happens before any amount rule.
                    return "https://consulta-ncf.example/consultaNCF.php?ncf=" + encf;
                }

                // ----------------------------------------
                // 4) Seleccionar URL QR (E-CF estándar)
                // ----------------------------------------
                string baseUrl;

                // Si es E32 y es menor a $250,000 → Factura Corta
                if (tipoCF == "E32" && monto < 250000)
                    baseUrl = "https://fc.dgii.gov.do/certecf/consultatimbrefc?";
                else
                    baseUrl = "https://ecf.dgii.gov.do/certecf/ConsultaTimbre?";

                // ----------------------------------------
                // 5) Construir parámetros del QR
                // ----------------------------------------
                var body = new Dictionary<string, string>
    {
        { "RncEmisor",       emisor["RNCEmisor"]?.InnerText   ?? "" },
        { "RncComprador",    comprador?["RNCComprador"]?.InnerText ?? "" },
        { "ENCF",            encf },
        { "FechaEmision",    emisor["FechaEmision"]?.InnerText ?? "" },
        { "MontoTotal",      monto.ToString("0.00", CultureInfo.InvariantCulture) },
        { "FechaFirma",      fechaFirma },
        { "CodigoSeguridad", codigoSeg }
    };

                // REGLA: E43 SIN RncComprador
                if (tipoCF == "E43")
                    body.Remove("RncComprador");

                // Construir QueryString
                StringBuilder sb = new StringBuilder();

                // Each value is escaped with Uri.EscapeDataString, so a space in FechaFirma
                // becomes %20. The fixed ASCII keys are appended as they are.
                foreach (var kv in body)
                {
                    // The separator is added only when something is already in the builder, so the
                    // query never starts with "&".
                    if (sb.Length > 0)
                        sb.Append("&");

                    sb.Append(kv.Key).Append("=")
                      .Append(Uri.EscapeDataString(kv.Value));
                }

                // The base URLs already end in "?", so the parameters can be concatenated
                // directly.
                return baseUrl + sb.ToString();
            }
            catch
            {
                // En caso de error se devuelve base por seguridad
                return "https://fc.dgii.gov.do/certecf/consultatimbrefc?";
            }
        }

        public void GenerarQRImagen(string texto, string rutaImagenPng)
        {
            // Null, empty and whitespace-only text are rejected before any network call.
            if (string.IsNullOrWhiteSpace(texto))
                throw new Exception(ToAnsi("Texto QR vacío"));

            // Sets TLS 1.2 for the whole process, as EnviarXml also does.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Usamos API pública que ACEPTA URLs largas
            var url =
                (Environment.GetEnvironmentVariable("QR_API_URL") ?? "https://api.qrserver.com/v1/create-qr-code/") + "?size=300x300&data=" +
                Uri.EscapeDataString(texto);

            using (var wc = new WebClient())
            {
                // DownloadFile writes the service's response to the path. Network and HTTP errors
                // propagate to the COM caller as WebException.
                wc.DownloadFile(url, rutaImagenPng);
            }
        }
    }
}
