/*
 * Runs each worker as a compiled process against the SQL Server and web service programs and the
 * real RabbitMQ, then checks note statuses, ilog counts, log rows and queue messages. Each test
 * seeds nfs_ws rows in its own new database, purges the queues it reads, publishes input messages,
 * starts the worker and polls with Ambiente.Esperar or Ambiente.Receber until the expected state
 * appears.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Worker.Shared.Model;
using Worker.Shared.Services;

namespace Worker.Tests;

/// <summary>
/// Um worker compilado rodando como seus usuários o rodam: numa pasta com appsettings.json e um
/// Smart.ini de uma base (nome da base = nome do banco novo no stand-in).
/// </summary>
public sealed class WorkerEmExecucao : IDisposable
{
    readonly StringBuilder _log = new();
    readonly Process _processo;

    public WorkerEmExecucao(Ambiente ambiente, string projeto, string banco, string fature = "stubs/fature.sh", string modo = "M", int maximo = 1, string senhaRabbit = "guest")
    {
        string pasta = Directory.CreateTempSubdirectory("worker").FullName;
        // The Smart.ini has a single base whose name and database are both the new database name,
        // so that name is also the ClienteId the tests publish with.
        File.WriteAllText(Path.Combine(pasta, "Smart.ini"), $"[SMART]\nServerName=127.0.0.1,{ambiente.PortaSql}\nLogId=sa\nLogPass=stub\nUserId=1\nDataBase{banco}={banco}\n[CONEXOES_WLG]\nBases={banco}\n");
        File.WriteAllText(Path.Combine(pasta, "appsettings.json"), JsonSerializer.Serialize(new
        {
            WorkerLoteGuias = new { CaminhoIniWindows = "Smart.ini", FatureExePath = Path.Combine(Ambiente.Raiz, fature), ModoExecucao = modo, MaxProcessosSimultaneos = maximo },
            RabbitMQ = new { User = "guest", Pass = senhaRabbit },
        }));
        // Project names carry a four-character prefix, so "003_WorkerEnviarFilaProcessar" runs
        // WorkerEnviarFilaProcessar.dll from that project's src build folder.
        _processo = Ambiente.Iniciar(Ambiente.Dll(projeto + "/src", projeto[4..]), "", pasta, _log);
    }

    public string Log { get { lock (_log) return _log.ToString(); } }

    public void Dispose()
    {
        _processo.Kill(true);
        // Waiting for exit makes sure the worker is gone before the next test starts its own
        // against the shared queues.
        _processo.WaitForExit();
    }
}

[Collection("Ambiente")]
public class WorkersTests(Ambiente ambiente)
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own database while the RabbitMQ
    /// queues stay shared.
    /// </summary>
    readonly string _banco = Ambiente.NovoNome();

    /// <summary>
    /// Status and Ilogs read straight through SQL, so they see whatever the worker has committed.
    /// </summary>
    string? Status(int id) => (string?)ambiente.Valor(_banco, $"SELECT nfs_ws_status FROM nfs_ws WHERE nfs_ws_id = {id}");

    int Ilogs(int id) => (int)ambiente.Valor(_banco, $"SELECT COUNT(*) FROM nfs_ws_ilog WHERE nfs_ws_ilog_nfs_ws_id = {id}")!;

    /// <summary>
    /// nfs_ws_nfs_numero is 100 plus the id and the XML is &lt;lote id="id"/&gt;, the same values
    /// Envio puts in messages; the default execution date lies in the past.
    /// </summary>
    void Nota(int id, string status, string etapa = "", int? pai = null, string convenio = "N", string url = "", string urlStatus = "", string execucao = "2000-01-01 00:00:00") =>
        ambiente.Sql(_banco, $@"INSERT INTO nfs_ws (nfs_ws_id, nfs_ws_nfs_numero, nfs_ws_nfs_tipo, nfs_ws_nfs_serie, nfs_ws_status, nfs_ws_etapa_processo, nfs_ws_id_pai,
            nfs_ws_comunicar_convenio, nfs_ws_url_envio_lote, nfs_ws_url_solic_stat_protoc, nfs_ws_data_exec_solic_status, nfs_ws_xml, nfs_ws_tipo_guia)
            VALUES ({id}, {100 + id}, 'N', '1', '{status}', '{etapa}', {pai?.ToString() ?? "NULL"}, '{convenio}', '{url}', '{urlStatus}', '{execucao}', '<lote id=""{id}""/>', 'SP')");

    static NfsWsEnvio Envio(int id, string url, int? pai = null) => new(id, 100 + id, "N", "1", "EXPORTANDO", $"<lote id=\"{id}\"/>", "S", url, pai, "SP");

    /// <summary>
    /// Without a client id, the message goes out for this test's database.
    /// </summary>
    void Publicar<T>(string fila, T mensagem, string? clienteId = null) =>
        new QueueSenderService(Ambiente.Config).EnviarParaFila(clienteId ?? _banco, fila, mensagem);

    // A lwl da nota liga o XML enviado e a resposta do stand-in de web service.
    void AssertLogsDoWs(int id, int lwlId)
    {
        // nfs_ws_lwl_id must point at the lwl row whose sent XML is the note's XML and whose reply
        // came from the web service program.
        Assert.Equal(lwlId, ambiente.Valor(_banco, $"SELECT nfs_ws_lwl_id FROM nfs_ws WHERE nfs_ws_id = {id}"));
        Assert.Equal($"<lote id=\"{id}\"/>", ambiente.Valor(_banco, $"SELECT z.ZALRAREL_XML FROM lwl l JOIN zalrarel z ON z.ZALRAREL_ID = l.lwl_zalrarel_id_envio WHERE l.lwl_id = {lwlId}"));
        Assert.Contains("<protocolo>", (string)ambiente.Valor(_banco, $"SELECT z.ZALRAREL_XML FROM lwl l JOIN zalrarel z ON z.ZALRAREL_ID = l.lwl_zalrarel_id_retorno WHERE l.lwl_id = {lwlId}")!);
    }

    [Fact]
    public void Processo1_notas_EM_FILA_da_exportacao_viram_EXPORTANDO_e_vao_para_processar_xml()
    {
        Ambiente.Purgar("processar_xml");
        Nota(1, "EM_FILA", "EXPORTACAO_LOTE_GUIAS");
        Nota(2, "EM_FILA", "EXPORTACAO_LOTE_GUIAS");
        Nota(3, "EM_FILA", "SOLIC_STATUS_PROTOCOLO");
        using var worker = new WorkerEmExecucao(ambiente, "003_WorkerEnviarFilaProcessar", _banco);

        var mensagens = new[] { Ambiente.Receber<NfsWsEnvio>("processar_xml")!, Ambiente.Receber<NfsWsEnvio>("processar_xml")! };

        Assert.Equal([1, 2], mensagens.Select(m => m.Dados.nfsNfsId).Order());
        Assert.All(mensagens, m => Assert.Equal((_banco, "EXPORTANDO"), (m.ClienteId, m.Dados.nfsStatus)));
        // Only the two EXPORTACAO_LOTE_GUIAS notes are taken; note 3 is in another stage and stays
        // EM_FILA.
        Assert.Equal(("EXPORTANDO", "EXPORTANDO", "EM_FILA"), (Status(1), Status(2), Status(3)));
    }

    [Fact]
    public void Processo1_falha_ao_publicar_volta_a_nota_a_EM_FILA_e_a_proxima_passada_tenta_de_novo()
    {
        Nota(4, "EM_FILA", "EXPORTACAO_LOTE_GUIAS");
        using var worker = new WorkerEmExecucao(ambiente, "003_WorkerEnviarFilaProcessar", _banco, senhaRabbit: "senha-errada");

        // With a wrong RabbitMQ password, publishing fails; two or more ilog rows show that the
        // note was tried again on a later pass.
        Assert.True(Ambiente.Esperar(() => Ilogs(4) >= 2), worker.Log);
    }

    [Fact]
    public void Processo2_filhas_que_comunicam_com_o_convenio_vao_para_enviar_xml_ws_com_a_url_da_nota()
    {
        Ambiente.Purgar("processar_xml", "enviar_xml_ws");
        Nota(10, "EXPORTADO");
        Nota(11, "GERADO", pai: 10, convenio: "S");
        Nota(12, "GERADO", pai: 10, convenio: "N");
        Publicar("processar_xml", Envio(10, ambiente.UrlWs));
        using var worker = new WorkerEmExecucao(ambiente, "002_WorkerConsumirFilaProcessar", _banco);

        var mensagem = Ambiente.Receber<NfsWsEnvio>("enviar_xml_ws")!;

        Assert.Equal((11, "COMUNIC_WS", ambiente.UrlWs), (mensagem.Dados.nfsNfsId, mensagem.Dados.nfsStatus, mensagem.Dados.nfsWsUrlEnvioLote));
        // Only the child with convenio S moves on; the child with N and the parent keep their
        // statuses.
        Assert.Equal(("COMUNIC_WS", "GERADO", "EXPORTADO"), (Status(11), Status(12), Status(10)));
        // 110 is the parent's nfs_ws_nfs_numero, 100 plus 10.
        Assert.Contains($"fature stand-in: nfs_ws_fature,10,N,1,110,S,0,'',{_banco}", worker.Log);
    }

    // Nota deixada EXPORTANDO (ou em ERRO_XML) pelo executável, cliente fora do Smart.ini e modo paralelo.
    [Fact]
    public void Processo2_nota_deixada_EXPORTANDO_vira_ERRO_XML_e_cliente_desconhecido_nao_toca_a_nota()
    {
        Ambiente.Purgar("processar_xml", "enviar_xml_ws");
        foreach (int id in new[] { 20, 21, 22, 23 }) Nota(id, "EXPORTANDO");
        Nota(24, "GERADO", pai: 20, convenio: "S");
        Nota(26, "ERRO_XML");
        Nota(27, "GERADO", pai: 26, convenio: "S");
        // Published under a ClienteId missing from Smart.ini, so note 23 must stay EXPORTANDO.
        Publicar("processar_xml", Envio(23, ambiente.UrlWs), "BaseDesconhecida");
        foreach (int id in new[] { 20, 21, 22, 26 }) Publicar("processar_xml", Envio(id, ambiente.UrlWs));
        using var worker = new WorkerEmExecucao(ambiente, "002_WorkerConsumirFilaProcessar", _banco, modo: "P", maximo: 2);

        Assert.True(Ambiente.Esperar(() => new[] { 20, 21, 22 }.All(id => Status(id) == "ERRO_XML")), worker.Log);
        Assert.True(Ambiente.Esperar(() => worker.Log.Contains("Nota ID: 26 - ERRO_XML.")), worker.Log);
        Assert.Contains("ClienteId BaseDesconhecida não encontrado", worker.Log);
        // Children 24 and 27, whose parents failed, are not forwarded.
        Assert.Equal(("EXPORTANDO", "GERADO", "GERADO"), (Status(23), Status(24), Status(27)));
    }

    [Fact]
    public void Processo2_falha_do_executavel_grava_ilog_e_deixa_a_nota()
    {
        Ambiente.Purgar("processar_xml", "enviar_xml_ws");
        Nota(25, "EXPORTANDO");
        Publicar("processar_xml", Envio(25, ambiente.UrlWs));
        using var worker = new WorkerEmExecucao(ambiente, "002_WorkerConsumirFilaProcessar", _banco, "tests/fature-sem-sucesso.sh");

        Assert.True(Ambiente.Esperar(() => Ilogs(25) == 1), worker.Log);
        // The failing executable adds one ilog row and leaves the status as it was.
        Assert.Equal("EXPORTANDO", Status(25));
    }

    [Fact]
    public void Processo3_notas_enviadas_ao_ws_viram_COMUNIC_WS_com_logs_e_vao_para_processar_retorno_xml()
    {
        Ambiente.Purgar("enviar_xml_ws", "processar_retorno_xml");
        Nota(30, "EXPORTADO");
        Nota(31, "COMUNIC_WS", pai: 30);
        Nota(32, "COMUNIC_WS", pai: 30);
        Publicar("enviar_xml_ws", Envio(31, ambiente.UrlWs, 30));
        Publicar("enviar_xml_ws", Envio(32, ambiente.UrlWs, 30));
        using var worker = new WorkerEmExecucao(ambiente, "004_WorkerConsumirFilaWs", _banco);

        var retornos = new[] { Ambiente.Receber<NfsWsRetorno>("processar_retorno_xml")!, Ambiente.Receber<NfsWsRetorno>("processar_retorno_xml")! };

        Assert.Equal([31, 32], retornos.Select(r => r.Dados.nfsNfsId).Order());
        // Each note gets its own lwl row.
        Assert.NotEqual(retornos[0].Dados.nfsLwlId, retornos[1].Dados.nfsLwlId);
        foreach (var retorno in retornos)
        {
            Assert.Equal("COMUNIC_WS", Status(retorno.Dados.nfsNfsId));
            AssertLogsDoWs(retorno.Dados.nfsNfsId, retorno.Dados.nfsLwlId);
        }
    }

    [Fact]
    public void Processo3_url_vazia_da_ERRO_XML_e_resposta_404_vazia_da_ERRO_EWS_na_nota_e_na_mae()
    {
        Ambiente.Purgar("enviar_xml_ws", "processar_retorno_xml");
        foreach (int id in new[] { 40, 42 }) Nota(id, "EXPORTADO");
        Nota(41, "COMUNIC_WS", pai: 40);
        Nota(43, "COMUNIC_WS", pai: 42);
        Publicar("enviar_xml_ws", Envio(41, "", 40));
        // The web service program answers 404 with an empty body for any path outside /ws/.
        Publicar("enviar_xml_ws", Envio(43, $"http://127.0.0.1:{ambiente.PortaWs}/inexistente", 42));
        using var worker = new WorkerEmExecucao(ambiente, "004_WorkerConsumirFilaWs", _banco);

        Assert.True(Ambiente.Esperar(() => Status(43) == "ERRO_EWS" && Status(42) == "ERRO_EWS"), worker.Log);
        // An empty URL marks both the note and its parent ERRO_XML, and each failed note gets one
        // ilog row.
        Assert.Equal(("ERRO_XML", "ERRO_XML"), (Status(41), Status(40)));
        Assert.Equal((1, 1), (Ilogs(41), Ilogs(43)));
    }

    [Theory]
    [InlineData("007_WorkerProcessarRetornoWs", "processar_retorno_xml", "EXPORTACAO_LOTE_GUIAS")]
    [InlineData("001_WorkerProcessarRetornoStatusProt", "processar_retorno_solicitacao_status_protocolo", "SOLIC_STATUS_PROTOCOLO")]
    public void Processos4_e_6_retorno_vai_ao_executavel_e_falha_dele_grava_ilog(string projeto, string fila, string etapa)
    {
        Ambiente.Purgar(fila);
        Nota(50, "COMUNIC_WS");
        Nota(51, "COMUNIC_WS");
        Publicar(fila, new NfsWsRetorno(50, 150, "N", "1", "SP", 7, ""));
        Publicar(fila, new NfsWsRetorno(51, 151, "N", "1", "SP", 8, ""));
        using var worker = new WorkerEmExecucao(ambiente, projeto, _banco, "tests/fature-sem-sucesso.sh");

        Assert.True(Ambiente.Esperar(() => Ilogs(50) == 1 && Ilogs(51) == 1), worker.Log);
        // The line printed for the failing executable must list the stage, note id, N, 1, numero
        // 150 or 151, S, the message's 7 or 8, SP and the database name.
        Assert.Contains($"{etapa},50,N,1,150,S,7,SP,{_banco}", worker.Log);
        Assert.Contains($"{etapa},51,N,1,151,S,8,SP,{_banco}", worker.Log);
        Assert.Equal("COMUNIC_WS", Status(50));
    }

    [Fact]
    public void Processo5_protocolo_vencido_vira_COMUNIC_WS_e_vai_para_a_fila_e_o_futuro_fica()
    {
        Ambiente.Purgar("processar_retorno_solicitacao_status_protocolo");
        Nota(60, "EM_FILA", "SOLIC_STATUS_PROTOCOLO", urlStatus: ambiente.UrlWs);
        // Note 61's next execution date is a day ahead, so it must not be queried yet; note 60
        // keeps the past default.
        Nota(61, "PENDENTE", "SOLIC_STATUS_PROTOCOLO", urlStatus: ambiente.UrlWs, execucao: $"{DateTime.Now.AddDays(1):yyyy-MM-dd HH:mm:ss}");
        using var worker = new WorkerEmExecucao(ambiente, "006_WorkerConsultarStatusProtocolo", _banco);

        var retorno = Ambiente.Receber<NfsWsRetorno>("processar_retorno_solicitacao_status_protocolo")!;

        Assert.Equal((_banco, 60), (retorno.ClienteId, retorno.Dados.nfsNfsId));
        Assert.Equal(("COMUNIC_WS", "PENDENTE"), (Status(60), Status(61)));
        AssertLogsDoWs(60, retorno.Dados.nfsLwlId);
    }

    [Fact]
    public void Processo5_sem_url_so_grava_ilog_e_resposta_404_vazia_da_ERRO_EWS()
    {
        Nota(70, "PENDENTE", "SOLIC_STATUS_PROTOCOLO");
        Nota(71, "EM_FILA", "SOLIC_STATUS_PROTOCOLO", urlStatus: $"http://127.0.0.1:{ambiente.PortaWs}/inexistente");
        using var worker = new WorkerEmExecucao(ambiente, "006_WorkerConsultarStatusProtocolo", _banco);

        Assert.True(Ambiente.Esperar(() => Status(71) == "ERRO_EWS" && Ilogs(70) > 0), worker.Log);
        // Note 70 has no status URL, so it only gains ilog rows and keeps PENDENTE, while 71 takes
        // the 404 path.
        Assert.Equal("PENDENTE", Status(70));
    }
}
