/*
 * Checks how Conexao reads Smart.ini and how AddCustomDbContext chooses a provider; each test
 * writes Smart.ini in the working folder and reloads the static connection list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Worker.Shared.Context;
using Worker.Shared.Entities;
using Worker.Shared.Extensions;

namespace Worker.Tests;

/// <summary>
/// Conexao lê o Smart.ini que WorkerLoteGuias:CaminhoIniWindows aponta (Smart.ini ao lado dos
/// testes); AddCustomDbContext.
/// </summary>
public class ConfiguracaoTests
{
    static void CarregarIni(string conteudo)
    {
        File.WriteAllText("Smart.ini", conteudo, System.Text.Encoding.Latin1);
        // Conexoes is static, so it is cleared before every reload to drop entries from earlier
        // tests.
        Conexao.Conexoes.Clear();
        Conexao.CarregarVariaveis();
    }

    [Fact]
    public void CarregarVariaveis_chave_da_base_antes_da_comum_e_base_igual_a_primeira_ignorada()
    {
        CarregarIni("""
            [SMART]
            ServerName=servidor
            ServerNameB=servidorB
            LogId=sa
            LogPass=senha
            UserId=1
            DataBase=comum
            DataBaseA=bancoA
            DataBaseC=bancoA
            [OUTRA]
            Bases=X
            [SMART]
            ServerName=repetida
            [CONEXOES_WLG]
            Bases=A, B ,,C
            """);

        // From Bases "A, B ,,C", names are trimmed and the empty one dropped; C is dropped because
        // DataBaseC repeats DataBaseA, and the Bases line of [OUTRA] is not read.
        Assert.Equal(["A", "B"], Conexao.Conexoes.Keys.Order());
        var a = Conexao.Conexoes["A"];
        var b = Conexao.Conexoes["B"];
        Assert.Equal(("servidor", "bancoA", "senha"), (a.ServerName, a.Database, a.Password));
        // B has its own ServerNameB but no DataBaseB, so it falls back to the common DataBase,
        // while the second [SMART] section does not replace servidor.
        Assert.Equal(("servidorB", "comum"), (b.ServerName, b.Database));
        Assert.Contains("Initial Catalog=bancoA", a.ConnectionString);
    }

    [Fact]
    public void CarregarVariaveis_sem_CONEXOES_WLG_falha_com_ArgumentException()
    {
        Assert.Throws<ArgumentException>(() => CarregarIni("[SMART]\nServerName=servidor\n[conexoes]\nBases=A\n"));
    }

    [Fact]
    public void AddCustomDbContext_usa_o_provedor_pelo_nome_e_recusa_os_outros()
    {
        IDbContextFactory<CntDb> Fabrica(string tipo) => new ServiceCollection()
            .AddCustomDbContext<CntDb>("A", tipo, "Data Source=servidor;User Id=sa;Password=senha")
            .BuildServiceProvider().GetRequiredService<IDbContextFactory<CntDb>>();

        using (var contexto = Fabrica("SqlServer").CreateDbContext())
            Assert.Equal("Microsoft.EntityFrameworkCore.SqlServer", contexto.Database.ProviderName);
        using (var contexto = Fabrica("Oracle").CreateDbContext())
            Assert.Equal("Oracle.EntityFrameworkCore", contexto.Database.ProviderName);
        // Any other provider name fails when the context is created, with a message containing
        // "não suportado".
        Assert.Contains("não suportado", Assert.ThrowsAny<Exception>(() => Fabrica("Postgres").CreateDbContext()).Message);
    }
}
