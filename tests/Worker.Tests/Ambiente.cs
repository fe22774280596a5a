/*
 * Starts the SQL Server and web service programs from stubs/ once, as child processes on free
 * loopback ports, and gives tests helpers to reach them: connection data per database name,
 * one-value SQL queries, queue purging and polling reads from RabbitMQ on localhost. Esperar is
 * the polling loop that both startup and queue reads use.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using RabbitMQ.Client;
using Worker.Shared.Entities;
using Worker.Shared.Services;

namespace Worker.Tests;

/// <summary>
/// Sobe uma vez os stand-ins de stubs/ (SQL Server e web service) em portas livres; o RabbitMQ é o
/// broker real em localhost.
/// </summary>
public sealed class Ambiente : IDisposable
{
    public static readonly string Raiz = AcharRaiz(AppContext.BaseDirectory);
    /// <summary>
    /// Name of the folder above the binaries folder, which is the build configuration in a
    /// bin/&lt;configuration&gt;/&lt;framework&gt; layout; Dll uses it so stubs and workers are
    /// taken from the same configuration as the tests.
    /// </summary>
    static readonly string Configuracao = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    public static readonly IConfiguration Config = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build();

    public readonly int PortaSql = PortaLivre();
    public readonly int PortaWs = PortaLivre();
    readonly List<Process> _processos = new();

    public Ambiente()
    {
        // The SQL data goes to a new temporary folder, so every run starts with no database files
        // and each database name is built from the schema on first use.
        _processos.Add(Iniciar(Dll("stubs/SqlServer", "SqlServerStub"), $"{PortaSql} {Directory.CreateTempSubdirectory("sqlstub").FullName}", Raiz, new StringBuilder()));
        _processos.Add(Iniciar(Dll("stubs/WebService", "WebServiceStub"), $"{PortaWs}", Raiz, new StringBuilder()));
        // Startup counts as done only when each port accepts a TCP connection, for up to 90
        // seconds.
        foreach (var porta in new[] { PortaSql, PortaWs })
            Assert.True(Esperar(() => { try { using var c = new TcpClient("127.0.0.1", porta); return true; } catch { return false; } }), $"stand-in na porta {porta} não subiu");
    }

    public string UrlWs => $"http://127.0.0.1:{PortaWs}/ws/loteguias";

    public static string Dll(string pasta, string nome) => Path.Combine(Raiz, pasta, "bin", Configuracao, "net10.0", nome + ".dll");

    /// <summary>
    /// Climbs parent folders until one holds Worker.slnx; trimming the trailing slash makes
    /// GetDirectoryName move up one level instead of only dropping the separator.
    /// </summary>
    static string AcharRaiz(string pasta) => File.Exists(Path.Combine(pasta, "Worker.slnx")) ? pasta : AcharRaiz(Path.GetDirectoryName(pasta.TrimEnd('/'))!);

    static int PortaLivre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int porta = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return porta;
    }

    public static Process Iniciar(string dll, string argumentos, string pasta, StringBuilder saida)
    {
        var p = new Process { StartInfo = new ProcessStartInfo("dotnet", $"\"{dll}\" {argumentos}") { WorkingDirectory = pasta, RedirectStandardOutput = true, RedirectStandardError = true } };
        // Output and error lines arrive on separate threads, so both append under a lock on the
        // same builder, the lock that WorkerEmExecucao.Log also takes to read it.
        p.OutputDataReceived += (_, e) => { lock (saida) saida.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (saida) saida.AppendLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    public static bool Esperar(Func<bool> condicao, int segundos = 90)
    {
        var limite = Stopwatch.StartNew();
        while (limite.Elapsed.TotalSeconds < segundos)
        {
            if (condicao()) return true;
            Thread.Sleep(250);
        }
        // One last check after the deadline, so a condition met during the final sleep still
        // counts.
        return condicao();
    }

    /// <summary>Um banco novo no stand-in, como o Smart.ini o descreve.</summary>
    public DadosConexao Banco(string nome) => new() { ServerName = $"127.0.0.1,{PortaSql}", UserName = "sa", Password = "stub", UserId = "1", Database = nome };

    public static string NovoNome() => "T" + Guid.NewGuid().ToString("N")[..12];

    public void Sql(string banco, string sql) => Valor(banco, sql);

    public object? Valor(string banco, string sql)
    {
        using var c = new SqlConnection(Banco(banco).ConnectionString);
        c.Open();
        using var cmd = new SqlCommand(sql, c);
        var v = cmd.ExecuteScalar();
        return v is DBNull ? null : v;
    }

    public static void Purgar(params string[] filas)
    {
        using var conexao = new ConnectionFactory { HostName = "localhost", UserName = "guest", Password = "guest" }.CreateConnection();
        using var canal = conexao.CreateModel();
        foreach (var fila in filas)
        {
            // Declared durable, non-exclusive and not auto-deleted before the purge, since purging
            // a queue that does not exist yet fails on the broker.
            canal.QueueDeclare(fila, true, false, false, null);
            canal.QueuePurge(fila);
        }
    }

    public static QueueReceiver.MensagemFila<T>? Receber<T>(string fila)
    {
        using var receptor = new QueueReceiver(Config, NullLogger<QueueReceiver>.Instance);
        QueueReceiver.MensagemFila<T>? mensagem = null;
        // Polls the queue for up to 60 seconds and gives null if no message came.
        Esperar(() => (mensagem = receptor.ReceberDaFila<T>(fila)?.Body) != null, 60);
        return mensagem;
    }

    public void Dispose()
    {
        foreach (var p in _processos) p.Kill(true);
    }
}

/// <summary>
/// Test classes marked Collection("Ambiente") share one Ambiente and, being in one collection, do
/// not run in parallel with each other.
/// </summary>
[CollectionDefinition("Ambiente")]
public class ColecaoAmbiente : ICollectionFixture<Ambiente> { }
