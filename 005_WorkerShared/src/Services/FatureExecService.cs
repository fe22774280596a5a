/*
 * Runs the external fature.exe for one note and reports the outcome as a bool. The executable path
 * comes from the WorkerLoteGuias:FatureExePath setting read through GerenciadorConfiguracoes, not
 * from the injected IConfiguration. Each method builds a comma-separated argument string, starts
 * the process with stdout and stderr redirected, drains both streams, waits for exit and decides
 * by exit code. A missing path, a launch exception and a non-positive exit code are all logged and
 * returned as false rather than thrown.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Worker.Shared.Context;
using Worker.Shared.Model;

namespace Worker.Shared.Services
{
    public class FatureExecService
    {
        private readonly ILogger<FatureExecService> _logger;
        private readonly IConfiguration _configuration;
        private readonly NfsWsService _nfsWsService;

        public FatureExecService(ILogger<FatureExecService> logger, IConfiguration configuration, NfsWsService nfsWsService)
        {
            _logger = logger;
            _configuration = configuration;
            _nfsWsService = nfsWsService;
        }

        public async Task<bool> ExecutarFatureAsync(string clienteId, NfsWsIlogDb context, NfsWsEnvio nota)
        {
            try
            {
                string? caminho = GerenciadorConfiguracoes.AppSetting["WorkerLoteGuias:FatureExePath"];
                // A null, empty or blank setting ends the call with false before any process is
                // started.
                if (string.IsNullOrWhiteSpace(caminho))
                {
                    string msgErro = "Caminho do fature.exe não configurado no INI.";
                    _logger.LogError(msgErro);
                    return false;
                }
                _logger.LogInformation("PATH configurado: " + caminho);
                // Example: id 10, type NF, series 1, number 55, flag S and client C1 give
                // nfs_ws_fature,10,NF,1,55,S,0,'',C1.
                string argumentos = $"nfs_ws_fature,{nota.nfsNfsId},{nota.nfsTipo},{nota.nfsSerie},{nota.nfsNumero},{nota.nfsComunicarConvenio},0,'',{clienteId}";
                // Redirecting the streams requires UseShellExecute false, and CreateNoWindow keeps
                // a console window from opening for the child.
                ProcessStartInfo pInfo = new ProcessStartInfo
                {
                    FileName = caminho,
                    Arguments = argumentos,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // The using block releases the Process handle only after the exit code has been
                // read and logged.
                using (Process process = new Process { StartInfo = pInfo })
                {
                    // Inicia o processo
                    process.Start();
                    
                    // Lê os logs: as duas leituras correm juntas, para que nenhum pipe cheio pare o processo
                    var leituraOutput = process.StandardOutput.ReadToEndAsync();
                    // Both reads finish only when the child closes its streams, which normally
                    // happens when it exits.
                    string error = await process.StandardError.ReadToEndAsync();
                    string output = await leituraOutput;

                    // Closed streams do not prove the process has exited, and ExitCode throws
                    // until it has, so this wait must come before ExitCode is read.
                    await process.WaitForExitAsync();

                    _logger.LogInformation($"PID: {process.Id}, ExitCode: {process.ExitCode}");

                    // Only an exit code above zero returns true: 1 counts as success, while 0 or a
                    // negative code logs stderr and returns false.
                    if (process.ExitCode > 0)
                    {
                        _logger.LogInformation($"fature.exe finalizado com sucesso para ID: {nota.nfsNfsId}. Output: {output}");
                        return true;
                    }
                    else
                    {
                        string msgErro = $"fature.exe retornou ExitCode {process.ExitCode} para ID: {nota.nfsNfsId}. Erro: {error}";
                        _logger.LogError(msgErro);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                // This also covers launch failures, such as a path that is not an executable,
                // where Start throws a Win32Exception.
                string msgErro = "Erro ao executar fature.exe. Excption: " + ex.Message;
                _logger.LogError(ex, msgErro);
                return false;
            }

        }

        /// <summary>
        /// Same flow for return-side steps: the step name comes from etapa, and the fixed S, the
        /// LWL id and the guide type take the places of the send path's 0 and ''.
        /// </summary>
        public async Task<bool> ExecutarFatureAsyncRet(string clienteId, NfsWsIlogDb context, NfsWsRetorno nota, string etapa)
        {
            try
            {
                var caminho = GerenciadorConfiguracoes.AppSetting["WorkerLoteGuias:FatureExePath"];
                if (string.IsNullOrWhiteSpace(caminho))
                {
                    var msgErro = "Caminho do fature.exe não configurado no INI.";
                    _logger.LogError(msgErro);
                    return false;
                }

                // Example: etapa ret, id 10, type NF, series 1, number 55, LWL id 7, guide GT and
                // client C1 give ret,10,NF,1,55,S,7,GT,C1.
                string argumentos = $"{etapa},{nota.nfsNfsId},{nota.nfsTipo},{nota.nfsSerie},{nota.nfsNumero},S,{nota.nfsLwlId},{nota.nfsWsTipoGuia},{clienteId}";
                ProcessStartInfo pInfo = new ProcessStartInfo
                {
                    FileName = caminho,
                    Arguments = argumentos,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using (Process process = new Process { StartInfo = pInfo })
                {
                    process.Start();
                    var leituraOutput = process.StandardOutput.ReadToEndAsync();
                    string error = await process.StandardError.ReadToEndAsync();
                    string output = await leituraOutput;

                    await process.WaitForExitAsync();
                    _logger.LogInformation($"PID: {process.Id}, ExitCode: {process.ExitCode}");

                    // The same rule as the send path applies here: only positive exit codes count
                    // as success.
                    if (process.ExitCode > 0)
                    {
                        _logger.LogInformation($"fature.exe finalizado com sucesso para ID: {nota.nfsNfsId}. Output: {output}");
                        return true;
                    }
                    else
                    {
                        string msgErro = $"fature.exe retornou ExitCode {process.ExitCode} para ID: {nota.nfsNfsId}. Erro: {error}";
                        _logger.LogError(msgErro);
                        return false;
                    }

                }
            }
            catch (Exception ex)
            {
                string msgErro = "Erro ao executar fature.exe. Excption: " + ex.Message;
                _logger.LogError(ex, msgErro);
                return false;
            }
        }

    }
}
