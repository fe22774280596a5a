// Stand-in for SQL Server, which can't be had here: a small TDS server on 127.0.0.1 that speaks as much
// of the protocol as Microsoft.Data.SqlClient needs (PRELOGIN, TLS 1.2, LOGIN7, SQL batch, RPC sp_executesql)
// and hands every statement on to SQLite (Microsoft.Data.Sqlite): one SQLite file per database name,
// made on first use from 005_WorkerShared/src/Schema/schema.sql.
// Uso: dotnet run -- [porta=1433] [pasta de dados=data]
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// Listens on the loopback port and gives each connection its own thread, which does the PRELOGIN
// and TLS handshake and then answers LOGIN7, SQL batches and RPC calls by running the statements
// on one SQLite file per database name. Unlike SQL Server, it checks no user name or password.
int porta = args.Length > 0 ? int.Parse(args[0]) : 1433;
string pasta = Path.GetFullPath(args.Length > 1 ? args[1] : "data");
Directory.CreateDirectory(pasta);

using var rsa = RSA.Create(2048);
var pedido = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
using var certificadoTemp = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
var certificado = X509CertificateLoader.LoadPkcs12(certificadoTemp.Export(X509ContentType.Pfx), null);

var listener = new TcpListener(IPAddress.Loopback, porta);
listener.Start();
Console.WriteLine($"SQL Server stand-in em 127.0.0.1:{porta}, dados em {pasta}");
while (true)
{
    var cliente = listener.AcceptTcpClient();
    new Thread(() => new Sessao(cliente, certificado, pasta).Executar()) { IsBackground = true }.Start();
}

static class Tds
{
    public static byte[] LerExato(Stream s, int n)
    {
        var b = new byte[n];
        s.ReadExactly(b);
        return b;
    }

    // Lê um pacote: cabeçalho de 8 bytes (tipo, status, tamanho big-endian com o cabeçalho, ...)
    public static (byte tipo, byte status, byte[] dados) LerPacote(Stream s)
    {
        var h = LerExato(s, 8);
        return (h[0], h[1], LerExato(s, (h[2] << 8 | h[3]) - 8));
    }

    // Uma mensagem pode ocupar vários pacotes; o último tem o bit 0x01 no status.
    public static byte[] LerMensagem(Stream s, out byte tipo)
    {
        var ms = new MemoryStream();
        while (true)
        {
            var (t, status, dados) = LerPacote(s);
            tipo = t;
            ms.Write(dados);
            if ((status & 1) != 0) return ms.ToArray();
        }
    }

    public static void EscreverMensagem(Stream s, byte tipo, byte[] dados)
    {
        int pos = 0;
        do
        {
            int n = Math.Min(4088, dados.Length - pos);
            bool ultimo = pos + n >= dados.Length;
            s.Write([tipo, (byte)(ultimo ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0]);
            s.Write(dados, pos, n);
            pos += n;
        } while (pos < dados.Length);
        s.Flush();
    }
}

// Durante o handshake TLS os registros viajam dentro de pacotes PRELOGIN (0x12); depois, direto no socket.
class TlsDentroDoTds(Stream interno) : Stream
{
    public bool Direto;
    byte[] _buffer = [];
    int _pos;

    public override int Read(byte[] buffer, int offset, int count)
    {
        if (Direto) return interno.Read(buffer, offset, count);
        if (_pos == _buffer.Length)
        {
            _buffer = Tds.LerPacote(interno).dados;
            _pos = 0;
        }
        int n = Math.Min(count, _buffer.Length - _pos);
        Array.Copy(_buffer, _pos, buffer, offset, n);
        _pos += n;
        return n;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        if (Direto) interno.Write(buffer, offset, count);
        else Tds.EscreverMensagem(interno, 0x12, buffer[offset..(offset + count)]);
    }

    public override void Flush() => interno.Flush();
    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}

// Monta os tokens de uma resposta (little-endian).
class Resposta
{
    readonly MemoryStream _ms = new();
    public readonly BinaryWriter W;
    public Resposta() { W = new BinaryWriter(_ms, Encoding.Unicode); }
    public byte[] ToArray() => _ms.ToArray();

    public void BVarchar(string s) { W.Write((byte)s.Length); W.Write(Encoding.Unicode.GetBytes(s)); }

    // curCmd 0xC1 (SELECT) não soma em RecordsAffected; os outros comandos vão como 0xC5.
    public void Done(byte token, ushort status, long linhas, ushort comando = 0xC5) { W.Write(token); W.Write(status); W.Write(comando); W.Write(linhas); }

    // Token com tamanho ushort à frente do conteúdo.
    public void Token(byte token, Action<Resposta> conteudo)
    {
        var r = new Resposta();
        conteudo(r);
        var dados = r.ToArray();
        W.Write(token); W.Write((ushort)dados.Length); W.Write(dados);
    }

    public void Erro(string mensagem) => Token(0xAA, r =>
    {
        r.W.Write(50000); r.W.Write((byte)1); r.W.Write((byte)16);
        r.W.Write((ushort)mensagem.Length); r.W.Write(Encoding.Unicode.GetBytes(mensagem));
        r.BVarchar("stub"); r.BVarchar(""); r.W.Write(1);
    });
}

class Sessao(TcpClient cliente, X509Certificate2 certificado, string pasta)
{
    static readonly object TravaSchema = new();
    const RegexOptions I = RegexOptions.IgnoreCase;
    static readonly byte[] Colacao = [0x09, 0x04, 0xD0, 0x00, 0x34];
    SqliteConnection? _conexao;

    public void Executar()
    {
        try
        {
            using var rede = cliente.GetStream();
            // PRELOGIN: responde VERSION e ENCRYPTION = 0x01 (ligada).
            Tds.LerMensagem(rede, out _);
            // The reply ignores what the client asked for and always turns encryption on, where
            // SQL Server negotiates the setting from both sides' options.
            Tds.EscreverMensagem(rede, 0x04, [0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x01]);

            var tunel = new TlsDentroDoTds(rede);
            using var ssl = new SslStream(tunel);
            ssl.AuthenticateAsServer(certificado, false, SslProtocols.Tls12, false);
            tunel.Direto = true;

            while (true)
            {
                var mensagem = Tds.LerMensagem(ssl, out byte tipo);
                var r = new Resposta();
                switch (tipo)
                {
                    case 0x10: Login(r, mensagem); break;
                    case 0x01: Lote(r, Encoding.Unicode.GetString(mensagem[Cabecalhos(mensagem)..]), [], false); break;
                    case 0x03: Rpc(r, mensagem); break;
                    default: r.Done(0xFD, 0x20, 0); break;
                }
                Tds.EscreverMensagem(ssl, 0x04, r.ToArray());
            }
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
        catch (Exception ex) { Console.WriteLine("Sessão encerrada: " + ex); }
        finally { _conexao?.Dispose(); cliente.Dispose(); }
    }

    static int Cabecalhos(byte[] m) => BitConverter.ToInt32(m, 0);

    // LOGIN7: o nome do banco está no par offset/tamanho dos bytes 68/70.
    void Login(Resposta r, byte[] m)
    {
        string banco = Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, 68), BitConverter.ToUInt16(m, 70) * 2);
        if (banco == "") banco = "master";
        _conexao = Abrir(banco);
        r.Token(0xE3, t => { t.W.Write((byte)1); t.BVarchar(banco); t.BVarchar(""); });
        // Collation padrão, que o cliente usa ao mandar parâmetros de texto.
        r.Token(0xE3, t => { t.W.Write((byte)7); t.W.Write((byte)5); t.W.Write(Colacao); t.W.Write((byte)0); });
        r.Token(0xAD, t => { t.W.Write((byte)1); t.W.Write(new byte[] { 0x74, 0, 0, 4 }); t.BVarchar("stub"); t.W.Write(new byte[] { 16, 0, 0, 0 }); });
        r.Done(0xFD, 0, 0);
    }

    SqliteConnection Abrir(string banco)
    {
        string arquivo = Path.Combine(pasta, banco + ".db");
        lock (TravaSchema)
        {
            bool novo = !File.Exists(arquivo);
            var conexao = new SqliteConnection($"Data Source={arquivo};Default Timeout=30");
            conexao.Open();
            // A database name not seen before gets a new file built from schema.sql, where SQL
            // Server refuses a login to a database that does not exist.
            if (novo)
            {
                Executar(conexao, "PRAGMA journal_mode=WAL");
                foreach (var comando in Dividir(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"))))
                    Executar(conexao, Traduzir(comando));
            }
            return conexao;
        }
    }

    static void Executar(SqliteConnection conexao, string sql)
    {
        using var cmd = conexao.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    // RPC: só sp_executesql (id 10): @stmt, @params e os valores.
    void Rpc(Resposta r, byte[] m)
    {
        int p = Cabecalhos(m);
        int nome = BitConverter.ToUInt16(m, p);
        int proc = nome == 0xFFFF ? BitConverter.ToUInt16(m, p + 2) : -1;
        p += nome == 0xFFFF ? 6 : 4 + nome * 2;
        var valores = new List<(string nome, object? valor)>();
        while (p < m.Length)
        {
            int tamanho = m[p++];
            string nomeParametro = Encoding.Unicode.GetString(m, p, tamanho * 2);
            p += tamanho * 2 + 1;
            valores.Add((nomeParametro, LerValor(m, ref p)));
        }
        // Only sp_executesql is run; any other procedure, whether called by id or by name, gets an
        // error, while SQL Server would execute it.
        if (proc != 10)
        {
            r.Erro($"Procedimento {proc} não suportado pelo stand-in.");
            r.Done(0xFE, 0x02, 0);
            return;
        }
        Lote(r, (string)valores[0].valor!, valores.Skip(2).ToList(), true);
        r.W.Write((byte)0x79); r.W.Write(0);
        r.Done(0xFE, 0, 0);
    }

    static object? LerValor(byte[] m, ref int p)
    {
        byte tipo = m[p++];
        switch (tipo)
        {
            case 0x26: case 0x6F:
            {
                p++;
                int n = m[p++];
                if (n == 0) return null;
                var b = m[p..(p + n)];
                p += n;
                return tipo switch
                {
                    0x26 => n switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                    _ => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks(BitConverter.ToUInt32(b, 4) * 100000L / 3),
                };
            }
            case 0x2A:
            {
                int escala = m[p++];
                int n = m[p++];
                if (n == 0) return null;
                long tempo = 0;
                for (int i = n - 4; i >= 0; i--) tempo = tempo << 8 | m[p + i];
                int dias = m[p + n - 3] | m[p + n - 2] << 8 | m[p + n - 1] << 16;
                p += n;
                return new DateTime(0).AddDays(dias).AddTicks(tempo * (long)Math.Pow(10, 7 - escala));
            }
            case 0xE7:
            {
                int maximo = BitConverter.ToUInt16(m, p);
                p += 7;
                if (maximo != 0xFFFF)
                {
                    int n = BitConverter.ToUInt16(m, p);
                    p += 2;
                    if (n == 0xFFFF) return null;
                    p += n;
                    return Encoding.Unicode.GetString(m, p - n, n);
                }
                // PLP: tamanho total de 8 bytes, pedaços com tamanho de 4 bytes, terminados por 0.
                if (BitConverter.ToUInt64(m, p) == ulong.MaxValue) { p += 8; return null; }
                p += 8;
                var ms = new MemoryStream();
                for (int n; (n = BitConverter.ToInt32(m, p)) != 0; p += n) { p += 4; ms.Write(m, p, n); }
                p += 4;
                return Encoding.Unicode.GetString(ms.ToArray());
            }
            default:
                throw new NotSupportedException($"Tipo TDS 0x{tipo:X2} não suportado pelo stand-in.");
        }
    }

    static readonly (Regex de, string para)[] Traducoes =
    [
        (new(@"(?<![\w'])N'"), "'"),
        (new(@"\bGETDATE\(\)", I), "strftime('%Y-%m-%d %H:%M:%f','now','localtime')"),
        (new(@"\bISNULL\(", I), "IFNULL("),
        (new(@"\(MAX\)", I), ""),
    ];

    // T-SQL que o EF Core e o código mandam, no dialeto do SQLite.
    static string Traduzir(string sql)
    {
        // Statements run on SQLite after only these textual rewrites, so syntax and results follow
        // SQLite rather than SQL Server wherever the two differ.
        foreach (var (de, para) in Traducoes) sql = de.Replace(sql, para);
        var top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s*\((\d+)\)", I);
        if (top.Success) sql = "SELECT" + sql[top.Length..] + " LIMIT " + top.Groups[1].Value;
        var output = Regex.Match(sql, @"\sOUTPUT\s+(.+?)\s+(?=WHERE\b|VALUES\b|$)", I | RegexOptions.Singleline);
        if (output.Success)
            sql = sql.Remove(output.Index, output.Length).Insert(output.Index, " ") + " RETURNING " + Regex.Replace(output.Groups[1].Value, @"INSERTED\.", "", I);
        return sql;
    }

    // Separa os comandos por ';' fora de literais.
    static IEnumerable<string> Dividir(string sql)
    {
        var atual = new StringBuilder();
        bool literal = false;
        foreach (char c in sql)
        {
            if (c == '\'') literal = !literal;
            if (c == ';' && !literal)
            {
                if (atual.ToString().Trim() != "") yield return atual.ToString();
                atual.Clear();
            }
            else atual.Append(c);
        }
        if (atual.ToString().Trim() != "") yield return atual.ToString();
    }

    void Lote(Resposta r, string sql, List<(string nome, object? valor)> parametros, bool emProcedimento)
    {
        bool semContagem = false;
        byte token = emProcedimento ? (byte)0xFF : (byte)0xFD;
        try
        {
            foreach (var comando in Dividir(sql))
            {
                // SET statements are not executed; NOCOUNT ON is only remembered until the end of
                // this batch, where in SQL Server it lasts for the session.
                if (Regex.IsMatch(comando, @"^\s*SET\s", I))
                {
                    semContagem |= Regex.IsMatch(comando, @"NOCOUNT\s+ON", I);
                    continue;
                }
                using var cmd = _conexao!.CreateCommand();
                cmd.CommandText = Traduzir(comando);
                foreach (var (nome, valor) in parametros)
                    cmd.Parameters.AddWithValue(nome, valor switch
                    {
                        null => DBNull.Value,
                        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
                        _ => valor,
                    });
                using var leitor = cmd.ExecuteReader();
                bool consulta = leitor.FieldCount > 0;
                long linhas = consulta ? Resultado(r, leitor) : leitor.RecordsAffected;
                r.Done(token, (ushort)(semContagem ? 0x01 : 0x11), linhas, (ushort)(consulta ? 0xC1 : 0xC5));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Erro: {ex.Message}\n  em: {sql}");
            r.Erro(ex.Message);
            r.Done(token, 0x02, 0);
        }
        if (!emProcedimento) r.Done(0xFD, 0, 0);
    }

    // COLMETADATA e ROWs; o tipo de cada coluna vem do tipo declarado ou, numa expressão, dos valores.
    static long Resultado(Resposta r, SqliteDataReader leitor)
    {
        int colunas = leitor.FieldCount;
        var linhas = new List<object[]>();
        var declarados = new string[colunas];
        while (leitor.Read())
        {
            var valores = new object[colunas];
            leitor.GetValues(valores);
            if (linhas.Count == 0)
                for (int i = 0; i < colunas; i++) declarados[i] = leitor.GetDataTypeName(i).ToUpperInvariant();
            linhas.Add(valores);
        }
        var tipos = new char[colunas];
        for (int i = 0; i < colunas; i++)
        {
            string d = declarados[i] ?? "";
            object? primeiro = linhas.Select(l => l[i]).FirstOrDefault(v => v is not DBNull);
            // Every result column is sent as nvarchar(max), datetime2(7), smallint or int,
            // whatever its real type, where SQL Server describes each column by its own type.
            tipos[i] = d.Contains("CHAR") || d.Contains("TEXT") ? 't'
                : d.Contains("DATE") ? 'd'
                : d.Contains("SMALLINT") ? 's'
                : d.Contains("INT") ? 'i'
                : primeiro is string ? 't' : 'i';
        }

        var w = r.W;
        w.Write((byte)0x81); w.Write((ushort)colunas);
        for (int i = 0; i < colunas; i++)
        {
            w.Write(0); w.Write((ushort)0x01);
            switch (tipos[i])
            {
                case 't': w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Colacao); break;
                case 'd': w.Write((byte)0x2A); w.Write((byte)7); break;
                default: w.Write((byte)0x26); w.Write((byte)(tipos[i] == 's' ? 2 : 4)); break;
            }
            r.BVarchar(leitor.GetName(i));
        }

        foreach (var linha in linhas)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < colunas; i++)
            {
                object v = linha[i];
                bool nulo = v is DBNull;
                switch (tipos[i])
                {
                    case 't':
                        if (nulo) { w.Write(ulong.MaxValue); break; }
                        var texto = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)!);
                        w.Write((ulong)texto.Length);
                        if (texto.Length > 0) { w.Write(texto.Length); w.Write(texto); }
                        w.Write(0);
                        break;
                    case 'd':
                        if (nulo) { w.Write((byte)0); break; }
                        var data = v is string s ? DateTime.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDateTime(v);
                        long tempo = data.TimeOfDay.Ticks;
                        int dias = (int)(data.Date.Ticks / TimeSpan.TicksPerDay);
                        w.Write((byte)8);
                        w.Write(BitConverter.GetBytes(tempo), 0, 5);
                        w.Write(BitConverter.GetBytes(dias), 0, 3);
                        break;
                    default:
                        if (nulo) { w.Write((byte)0); break; }
                        long numero = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                        if (tipos[i] == 's') { w.Write((byte)2); w.Write(checked((short)numero)); }
                        else { w.Write((byte)4); w.Write(checked((int)numero)); }
                        break;
                }
            }
        }
        return linhas.Count;
    }
}
