// Stand-in for the remote XML web services (the send and status URLs stored on each nfs_ws row), which
// can't be had here: a POST under /ws/ gets an XML reply carrying a protocol number assigned in turn and
// the length of what was received; anything else gets 404 with an empty body.
// Uso: dotnet run -- [porta=8089]
using System.Net;
using System.Text;

int porta = args.Length > 0 ? int.Parse(args[0]) : 8089;
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{porta}/");
listener.Start();
Console.WriteLine($"Web service stand-in em http://127.0.0.1:{porta}/ws/");
int protocolo = 0;
while (true)
{
    var contexto = listener.GetContext();
    using var resposta = contexto.Response;
    if (contexto.Request.HttpMethod != "POST" || !contexto.Request.Url!.AbsolutePath.StartsWith("/ws/"))
    {
        resposta.StatusCode = 404;
        continue;
    }
    string recebido = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
    var xml = Encoding.UTF8.GetBytes($"<?xml version=\"1.0\" encoding=\"UTF-8\"?><retorno><protocolo>{++protocolo}</protocolo><tamanho>{recebido.Length}</tamanho></retorno>");
    resposta.ContentType = "text/xml; charset=utf-8";
    resposta.OutputStream.Write(xml);
    Console.WriteLine($"POST {contexto.Request.Url.AbsolutePath}: protocolo {protocolo}");
}
