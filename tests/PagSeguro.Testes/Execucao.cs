using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace PagSeguro.Testes
{
    /// <summary>
    /// Roda os exes como seus chamadores: "mono X.exe", cada teste numa cópia própria da pasta do exe.
    /// </summary>
    internal static class Execucao
    {
        public static string NovaPasta(params string[] arquivos)
        {
            // A GUID-named folder per call keeps tests that run in parallel from sharing logs, INI
            // or JSON files.
            string pasta = Path.Combine(Path.GetTempPath(), "pagseguro-testes-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            foreach (string arquivo in arquivos)
            {
                // Files come from the test output folder. A file missing there makes File.Copy
                // throw before the test starts.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivo), Path.Combine(pasta, arquivo));
            }
            return pasta;
        }

        // ambiente: "NOME=valor" das variáveis do stand-in da maquininha; as demais PPPAGSEGURO_* ficam ausentes
        public static Process Iniciar(string exe, string pastaTrabalho, string argumentos, params string[] ambiente)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + argumentos)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                WorkingDirectory = pastaTrabalho
            };
            // The in-process test sets PPPAGSEGURO_PORTA and PPPAGSEGURO_CARTAO on this process.
            // Removing them here keeps that value, or one from the shell, out of child runs, so a
            // child sees only the values passed in.
            foreach (string nome in new[] { "PPPAGSEGURO_PORTA", "PPPAGSEGURO_CARTAO", "PPPAGSEGURO_MEMORIA" })
            {
                info.EnvironmentVariables.Remove(nome);
            }
            foreach (string par in ambiente)
            {
                // Each entry needs an '='. Without one, IndexOf gives -1 and Substring throws.
                int igual = par.IndexOf('=');
                info.EnvironmentVariables[par.Substring(0, igual)] = par.Substring(igual + 1);
            }
            return Process.Start(info);
        }

        // Devolve o que a maquininha mostrou no visor (stderr)
        public static string Rodar(string exe, string pastaTrabalho, string argumentos, params string[] ambiente)
        {
            using (Process processo = Iniciar(exe, pastaTrabalho, argumentos, ambiente))
            {
                // Stderr is read to the end before waiting, so a full pipe cannot block the child
                // while the test waits on it.
                string visor = processo.StandardError.ReadToEnd();
                Assert.True(processo.WaitForExit(200000), "o processo não terminou");
                return visor;
            }
        }

        // Valor de uma chave do retorno.json (texto ou número)
        public static string Campo(string json, string chave)
        {
            // Matches one "key": value line of indented JSON and drops the quotes and trailing
            // comma. For example, "valor": "10.50", gives 10.50.
            Match m = Regex.Match(json, "\"" + chave + "\": \"?(.*?)\"?,?\r?$", RegexOptions.Multiline);
            Assert.True(m.Success, "chave ausente: " + chave);
            return m.Groups[1].Value;
        }
    }
}
