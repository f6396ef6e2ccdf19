// ============================================================
// STAND-IN local de dos servicios que no se alcanzan desde aquí:
//  - el servicio de recepción de e-CF de la DGII (POST a cualquier ruta)
//  - el servicio público de imágenes QR api.qrserver.com
//    (GET /v1/create-qr-code/?size=WxH&data=...)
// Uso: dotnet run --project stubs/servidor -- <puerto> <token>
// ============================================================
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Xml;
using QRCoder;

string prefijo = "http://127.0.0.1:" + args[0] + "/", token = args[1];
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var listener = new HttpListener();
listener.Prefixes.Add(prefijo);
listener.Start();
Console.WriteLine("Escuchando en " + prefijo);

while (true)
{
    var ctx = listener.GetContext();
    var req = ctx.Request;
    Console.WriteLine(req.HttpMethod + " " + req.RawUrl);

    // ============================================================
    // Imagen QR
    // ============================================================
    if (req.HttpMethod == "GET" && req.Url!.AbsolutePath == "/v1/create-qr-code/")
    {
        int ancho = int.Parse((req.QueryString["size"] ?? "300x300").Split('x')[0]);
        // Only size and data are read: the error correction level is fixed at M and the reply is
        // always PNG. api.qrserver.com also honors further parameters such as ecc and format.
        using var datos = new QRCodeGenerator().CreateQrCode(req.QueryString["data"] ?? "", QRCodeGenerator.ECCLevel.M);
        Responder(ctx, 200, "image/png", new PngByteQRCode(datos).GetGraphic(Math.Max(1, ancho / datos.ModuleMatrix.Count)));
    }
    // ============================================================
    // Recepción e-CF
    // ============================================================
    else if (req.HttpMethod != "POST")
        ResponderJson(ctx, 404, new { error = "Ruta no encontrada" });
    else if (req.Headers["Authorization"] != "Bearer " + token)
        ResponderJson(ctx, 401, new { error = "Token ausente o no válido" });
    else
    {
        string cuerpo = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        var doc = new XmlDocument();
        try
        {
            doc.LoadXml(ParteXml(cuerpo, req.ContentType ?? ""));
            ResponderJson(ctx, 200, new
            {
                trackId = Guid.NewGuid().ToString(),
                eNCF = doc.SelectSingleNode("//*[local-name()='eNCF']")?.InnerText ?? ""
            });
        }
        catch (XmlException ex)
        {
            ResponderJson(ctx, 400, new { error = "El XML no está bien formado: " + ex.Message });
        }
    }
}

// Contenido de la parte multipart "xml" ("" si no viene)
static string ParteXml(string cuerpo, string contentType)
{
    string boundary = "--" + contentType.Split("boundary=").Last().Trim('"');
    foreach (string parte in cuerpo.Split(boundary))
    {
        int fin = parte.IndexOf("\r\n\r\n");
        if (fin > 0 && parte[..fin].Contains("name=\"xml\""))
            return parte[(fin + 4)..^2].TrimStart('\uFEFF');
    }
    return "";
}

void ResponderJson(HttpListenerContext ctx, int estado, object cuerpo) =>
    Responder(ctx, estado, "application/json", Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cuerpo, json)));

static void Responder(HttpListenerContext ctx, int estado, string tipo, byte[] cuerpo)
{
    ctx.Response.StatusCode = estado;
    ctx.Response.ContentType = tipo;
    ctx.Response.OutputStream.Write(cuerpo);
    ctx.Response.Close();
}
