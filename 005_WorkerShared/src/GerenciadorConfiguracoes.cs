/*
 * Reads appsettings.json from the current working directory once, on first use, into a
 * process-wide configuration; a missing file throws TypeInitializationException on that first
 * access.
 */
using Microsoft.Extensions.Configuration;

namespace Worker.Shared
{
    public static class GerenciadorConfiguracoes
    {
        public static IConfiguration AppSetting { get; }

        static GerenciadorConfiguracoes()
        {
            AppSetting = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory()) // embora queira ignorar diretório, setar isso evita erro
                .AddJsonFile("appsettings.json", optional: false)
                .Build();
        }
    }
}
