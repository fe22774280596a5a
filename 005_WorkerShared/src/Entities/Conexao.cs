/*
 * Builds the static map Conexoes of named database connections from an INI file whose path comes
 * from the WorkerLoteGuias:CaminhoIniWindows setting. CarregarVariaveis first copies only the
 * first [SMART] and [CONEXOES_WLG] sections to a temporary file and parses that with IniParser. It
 * then reads the comma-separated base names from CONEXOES_WLG.Bases and, for each one, looks up
 * the server, login, user and database in SMART, decoding ELogPass through OfDecrypt when it is
 * present. Conexoes starts empty, so CarregarVariaveis must run before it is read.
 */
namespace Worker.Shared.Entities
{
    public static class Conexao
    {
        /// <summary>
        /// Any failure inside, including a missing file, section or key, is rethrown as an
        /// ArgumentException whose message appends the original one. Entries are added or
        /// overwritten by base name and never removed, so a second call keeps bases that were
        /// dropped from the file.
        /// </summary>
        public static void CarregarVariaveis()
        {
            try
            {
                // Lê do arquivo .ini os parâmetros necessários para criar a conexão
                string[] linhas = File.ReadAllLines(GerenciadorConfiguracoes.AppSetting["WorkerLoteGuias:CaminhoIniWindows"], System.Text.Encoding.Latin1);

                // Names compare case-insensitively, so [smart] and [Smart] both count as SMART.
                var secoesValidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "SMART", "CONEXOES_WLG" };
                var secoesProcessadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var linhasFiltradas = new List<string>();
                // Starts null, so lines before the first section header are dropped.
                string? secaoAtual = null;

                foreach (string linha in linhas)
                {
                    string trimmed = linha.Trim();

                    // Detecta início de qualquer seção
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        string nomeSecao = trimmed[1..^1].Trim();

                        if (!secoesValidas.Contains(nomeSecao))
                        {
                            secaoAtual = null;
                            continue;
                        }

                        // Seção duplicada — ignora todas as ocorrências após a primeira
                        if (secoesProcessadas.Contains(nomeSecao))
                        {
                            secaoAtual = null;
                            continue;
                        }

                        secaoAtual = nomeSecao;
                        secoesProcessadas.Add(nomeSecao);
                        // Written in upper case, the names the parser's lookups below use.
                        linhasFiltradas.Add($"[{nomeSecao.ToUpperInvariant()}]");
                        continue;
                    }

                    // Keys, comments and blank lines are copied as written, untrimmed, and only
                    // while inside a kept section.
                    if (secaoAtual != null)
                        linhasFiltradas.Add(linha);
                }

                if (!secoesProcessadas.Contains("SMART") || !secoesProcessadas.Contains("CONEXOES_WLG"))
                    throw new Exception("O arquivo .ini deve conter as seções [SMART] e [CONEXOES_WLG].");

                var parser = new IniParser.FileIniDataParser();
                // SkipInvalidLines lets the parser pass over lines it cannot read instead of
                // failing the whole read.
                parser.Parser.Configuration.AllowDuplicateKeys = true;
                parser.Parser.Configuration.SkipInvalidLines = true;

                // The filtered lines go through a temporary file because the parser is given a
                // path here; the file is deleted right after reading.
                string tempPath = Path.GetTempFileName();
                File.WriteAllLines(tempPath, linhasFiltradas, System.Text.Encoding.Latin1);
                var iniData = parser.ReadFile(tempPath, System.Text.Encoding.Latin1);
                File.Delete(tempPath);

                // Example: Bases=A, B,,C yields A, B and C, because empty items and surrounding
                // spaces are dropped.
                string[] nomesBase = iniData["CONEXOES_WLG"]["Bases"]
                    .Split(",", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                string? primeiraAssinatura = null;

                foreach (string nomeBase in nomesBase)
                {
                    string section = "SMART";

                    // Looks first for the key with the base name appended, then for the plain key,
                    // and otherwise returns an empty string. Example: for base B, ServerNameB wins
                    // over ServerName.
                    string GetValor(string chaveBase)
                    {
                        var col = iniData[section];
                        if (col.ContainsKey(chaveBase + nomeBase)) return col[chaveBase + nomeBase];
                        if (col.ContainsKey(chaveBase)) return col[chaveBase];
                        return "";
                    }

                    string serverName   = GetValor("ServerName");
                    string logId        = GetValor("LogId");
                    string logPass      = GetValor("LogPass");
                    string elogPass     = GetValor("ELogPass");
                    string userId       = GetValor("UserId");
                    string database     = GetValor("DataBase");

                    // A non-empty ELogPass takes priority over LogPass.
                    string senhaReal = string.IsNullOrEmpty(elogPass) ? logPass : OfDecrypt(elogPass);
                    // The password is left out, so two bases that differ only in password count as
                    // the same.
                    string assinatura = $"{serverName}|{logId}|{userId}|{database}";

                    // Each later base is compared only with the first one. Example: if bases A and
                    // B both have only the plain ServerName, LogId, UserId and DataBase keys, B's
                    // signature equals A's and B is skipped, while two later bases that match each
                    // other but not the first are both kept.
                    if (primeiraAssinatura == null)
                        primeiraAssinatura = assinatura;
                    else if (assinatura == primeiraAssinatura)
                    {
                        Console.WriteLine($"Ignorado: {nomeBase} não foi configurado no Smart.ini corretamente.");
                        continue;
                    }

                    Conexoes[nomeBase] = new DadosConexao
                    {
                        ServerName = serverName,
                        UserName   = logId,
                        Password   = senhaReal,
                        UserId     = userId,
                        Database   = database,
                    };

                    Console.WriteLine($"Carregado: {nomeBase} -> {serverName} / {database}");
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Problema ao realizar a leitura do arquivo Smart.ini." + ex.Message);
            }
        }

        /// <summary>
        /// Subtracts from each character's code the code of the key character at the same position,
        /// going back to the key's first character once the key runs out. Example: with a
        /// five-character key, the sixth encrypted character uses the key's first character again.
        /// </summary>
        private static string OfDecrypt(string encryptedString)
        {
            string EncryptString  = encryptedString;
            string EncryptRef     = "CHAVE_PLACEHOLDER";
            string DecryptedString = "";
            int    RefSub         = 1;
            int    RefLen         = EncryptRef.Length;

            for (int j = 1; j <= EncryptString.Length; j++)
            {
                // Right with length Length - j + 1 starts at index j - 1, so Asc returns the j-th
                // character, counting from one.
                int byByte    = Asc(Right(EncryptString, EncryptString.Length - j + 1));
                int byRefByte = Asc(Right(EncryptRef, RefLen - RefSub + 1));
                DecryptedString += (char)(byByte - byRefByte);
                RefSub++;
                // Resets RefSub to 1 after RefLen, keeping it in the key's 1-based range.
                if (RefSub > RefLen) RefSub = 1;
            }
            return DecryptedString;
        }

        /// <summary>
        /// Right returns the last len characters, and Asc returns the code of the first character
        /// of its argument.
        /// </summary>
        private static string Right(string str, int len) => str.Substring(str.Length - len);
        private static int    Asc(string str)            => str.ToCharArray()[0];

        /// <summary>
        /// Keys are the base names as listed in Bases, compared with the default case-sensitive
        /// string comparer.
        /// </summary>
        public static Dictionary<string, DadosConexao> Conexoes { get; private set; } = new();
    }
}
