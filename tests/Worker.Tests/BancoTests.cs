/*
 * Runs the library's LogZalrarelLwl and NfsWsService against the SQL Server program through
 * contexts made by DbContextManager, each test on a fresh database name so counters and ids start
 * empty. The services come from a small provider holding only logging and these two singletons.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Worker.Shared.Context;
using Worker.Shared.Extensions;
using Worker.Shared.Services;

namespace Worker.Tests;

/// <summary>
/// Serviços da biblioteca sobre o stand-in de SQL Server, com contextos do DbContextManager como os
/// workers os pedem.
/// </summary>
[Collection("Ambiente")]
public class BancoTests(Ambiente ambiente)
{
    readonly ServiceProvider _servicos = new ServiceCollection().AddLogging()
        .AddSingleton<LogZalrarelLwl>().AddSingleton<NfsWsService>().BuildServiceProvider();

    /// <summary>
    /// Each call builds a new context; the database name is passed both as the key and inside the
    /// connection string from Ambiente.Banco.
    /// </summary>
    T Contexto<T>(string banco) where T : DbContext =>
        new DbContextManager<T>(_servicos).GetDbContext(banco, ambiente.Banco(banco).ConnectionString);

    [Fact]
    public async Task GerarLogs_liga_as_duas_zalrarel_na_lwl_e_avanca_os_contadores()
    {
        string banco = Ambiente.NovoNome();
        var log = _servicos.GetRequiredService<LogZalrarelLwl>();
        using var lwl = Contexto<LwlDb>(banco);
        using var zalrarel = Contexto<ZalrarelDb>(banco);
        using var cnt = Contexto<CntDb>(banco);

        int primeiro = log.GerarLogs(lwl, zalrarel, cnt, "ENVIO", "<envio/>", "RETORNO", "<retorno/>", "http://ws", "metodo", "", "S");
        int segundo = log.GerarLogs(lwl, zalrarel, cnt, "ENVIO", "<envio2/>", "RETORNO", "<retorno2/>", "http://ws", "metodo", "", "S");

        Assert.Equal(1, primeiro);
        Assert.Equal(2, segundo);
        var linha = lwl.Lwls.AsNoTracking().Single(l => l.LwlId == segundo);
        Assert.Equal("<envio2/>", zalrarel.Zalrarel.AsNoTracking().Single(z => z.ZalrarelId == linha.LwlZalrarelIdEnvio).ZalrarelXml);
        Assert.Equal("<retorno2/>", zalrarel.Zalrarel.AsNoTracking().Single(z => z.ZalrarelId == linha.LwlZalrarelIdRetorno).ZalrarelXml);
        Assert.Equal("http://ws", linha.LwlUrl);
        // Each GerarLogs call makes two zalrarel rows, one for the sent XML and one for the
        // returned XML, and one lwl row, so two calls leave the ZALRAREL counter at 4 and LWL at
        // 2.
        Assert.Equal(4, cnt.Cnts.AsNoTracking().Single(c => c.Tipo == "ZALRAREL").Numero);
        Assert.Equal(2, cnt.Cnts.AsNoTracking().Single(c => c.Tipo == "LWL").Numero);

        // Pedidos ao mesmo tempo, cada um com seu contexto, recebem números diferentes.
        var numeros = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => Task.Run(() =>
        {
            using var outro = Contexto<CntDb>(banco);
            return log.GerarProximoId(outro, "LWL", 0);
        })));
        // After the two lwl ids above, eight concurrent requests must get exactly 3 to 10, with no
        // repeats or gaps.
        Assert.Equal(Enumerable.Range(3, 8), numeros.Order());
    }

    [Fact]
    public async Task NfsWsService_ilog_status_e_leituras()
    {
        string banco = Ambiente.NovoNome();
        var servico = _servicos.GetRequiredService<NfsWsService>();
        using var nfs = Contexto<NfsWsDb>(banco);
        using var ilog = Contexto<NfsWsIlogDb>(banco);
        ambiente.Sql(banco, "INSERT INTO nfs_ws (nfs_ws_id, nfs_ws_status) VALUES (1, 'EM_FILA')");
        ambiente.Sql(banco, "INSERT INTO nfs_ws (nfs_ws_id, nfs_ws_id_pai) VALUES (2, 1)");
        ambiente.Sql(banco, "INSERT INTO nfs_ws (nfs_ws_id, nfs_ws_id_pai) VALUES (3, 2)");

        // O id do ilog é o máximo mais 1, também numa tabela vazia.
        Assert.True(await servico.InserirNfsWsIlog(ilog, 1, "primeiro", "Teste"));
        Assert.Equal(1, ambiente.Valor(banco, "SELECT MAX(nfs_ws_ilog_id) FROM nfs_ws_ilog"));
        // Inserting id 57 makes the next id the maximum plus one, 58, and not the row count plus
        // one.
        ambiente.Sql(banco, "INSERT INTO nfs_ws_ilog (nfs_ws_ilog_id, nfs_ws_ilog_nfs_ws_id, nfs_ws_ilog_data_cadastro) VALUES (57, 1, GETDATE())");
        Assert.True(await servico.InserirNfsWsIlog(ilog, 1, "segundo", "Teste"));
        Assert.Equal("segundo", ambiente.Valor(banco, "SELECT nfs_ws_ilog_texto FROM nfs_ws_ilog WHERE nfs_ws_ilog_id = 58"));

        // The status is passed with spaces and read back trimmed.
        Assert.True(await servico.AtualizarStatusFila(nfs, ilog, 1, "  EXPORTANDO  "));
        Assert.Equal("EXPORTANDO", (await servico.ObterNotaAtualizada(nfs, 1))!.nfsStatus);
        Assert.NotNull(ambiente.Valor(banco, "SELECT nfs_ws_data_alteracao FROM nfs_ws WHERE nfs_ws_id = 1"));

        Assert.Null(await servico.ObterNotaAtualizada(nfs, 99));
        // Only direct children are returned: note 2 has parent 1, while note 3 is a grandchild and
        // is left out.
        Assert.Equal([2], (await servico.ObterNotasFilhas(nfs, 1)).Select(n => n.nfsNfsId));
    }
}
