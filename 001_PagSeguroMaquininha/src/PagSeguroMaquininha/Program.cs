/*
 * Starts the payment form from command-line arguments. It first points native DLL loading at a
 * folder matching the process bitness, then parses the sale amount, payment method, installments,
 * reference, result-file path and COM port. After parsing, it writes a waiting-status JSON to the
 * result file. Each later validation failure overwrites that file with an error JSON, pauses three
 * seconds and returns without opening a window. FormPagamento runs only when every check passes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace PagSeguroMaquininha
{
    internal static class Program
    {
        /// <summary>
        /// The wrapper's P/Invoke declarations load PPPagSeguro.dll on their first call, so setting
        /// the search directory here, before the form runs, lets that lookup find the copy in the
        /// chosen folder.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>
        /// Entrada principal da aplicação Desktop de pagamentos via Maquininha Bluetooth.
        /// </summary>
        /// <param name="args">Argumentos da linha de comando (ex: --valor 10.50 --pagamento 2 --parcelas 1 --referencia 7547 --retorno caminho.json --porta COM1)</param>
        [STAThread]
        static void Main(string[] args)
        {
            // Configura o diretório de carregamento compatível com a arquitetura x64 ou x86
            string arch = IntPtr.Size == 8 ? "lib\\x64" : "lib\\x86";
            string nativePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arch);
            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so a 64-bit process
            // picks lib\x64. If the folder is absent, the default DLL search order is left
            // unchanged.
            if (Directory.Exists(nativePath))
            {
                SetDllDirectory(nativePath);
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Parâmetros recebidos na execução do EXE
            double valorVenda = 0;
            MetodoPagamento metodoPagamento = MetodoPagamento.Debito;
            int parcelas = 1;
            string referenciaVenda = "";
            // This is the default result location next to the executable. It is replaced if
            // --retorno appears among the arguments.
            string caminhoRetorno = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "retorno.json");
            string portaLinhaComando = ""; // Porta COM enviada pelo navegador

            try
            {
                // Processamento dos argumentos de linha de comando
                for (int i = 0; i < args.Length; i++)
                {
                    // Flags are matched case-insensitively. A recognised flag takes its value with
                    // args[++i], which consumes the next argument. A flag given as the last
                    // argument falls through to the else branch.
                    var arg = args[i].ToLower().Trim();

                    if ((arg == "--valor" || arg == "-v") && i + 1 < args.Length)
                    {
                        // Commas become dots so that "10,50" parses as 10.50 under the invariant
                        // culture. On a parse failure TryParse sets valorVenda to 0, which the R$
                        // 1,00 check below then rejects.
                        double.TryParse(args[++i].Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out valorVenda);
                    }
                    else if ((arg == "--pagamento" || arg == "-p") && i + 1 < args.Length)
                    {
                        var tipo = args[++i].ToLower();
                        // Matching is by substring or digit, so "credito" or "1" selects Credito.
                        // Any unrecognised value leaves the Debito default in place.
                        if (tipo.Contains("cre") || tipo == "1") metodoPagamento = MetodoPagamento.Credito;
                        else if (tipo.Contains("deb") || tipo == "2") metodoPagamento = MetodoPagamento.Debito;
                        else if (tipo.Contains("vou") || tipo == "3") metodoPagamento = MetodoPagamento.Voucher;
                    }
                    else if ((arg == "--parcelas" || arg == "-parc") && i + 1 < args.Length)
                    {
                        // An unparsable value sets parcelas to 0, and the 1 to 12 range check
                        // later rejects it.
                        int.TryParse(args[++i], out parcelas);
                    }
                    else if ((arg == "--referencia" || arg == "-r") && i + 1 < args.Length)
                    {
                        referenciaVenda = args[++i];
                    }
                    else if ((arg == "--retorno" || arg == "-ret") && i + 1 < args.Length)
                    {
                        caminhoRetorno = args[++i];
                    }
                    else if ((arg == "--porta" || arg == "-po" || arg == "--port") && i + 1 < args.Length)
                    {
                        portaLinhaComando = args[++i].ToUpper().Trim();
                    }
                    else
                    {
                        // Caso o primeiro argumento não tenha sido acompanhado de flag e seja um número (ex: Venda.exe 5.00)
                        if (i == 0 && double.TryParse(arg.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double valParsed))
                        {
                            // A bare number is accepted only in the first position, as in
                            // "Venda.exe 5.00". At later positions unknown tokens are ignored.
                            valorVenda = valParsed;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error goes to whichever result path had been parsed before the exception, or
                // to the default path if --retorno had not been reached yet.
                EncerrarComErro(caminhoRetorno, $"Erro de sintaxe nos argumentos de inicialização: {ex.Message}", -1, valorVenda);
                return;
            }

            // Fallback silencioso caso o executável seja clicado sem argumentos do navegador
            if (args.Length == 0 && valorVenda == 0)
            {
                // This branch runs only when there are no arguments at all. It starts a R$ 1,00
                // debit test sale instead of failing.
                valorVenda = 1.00;
                metodoPagamento = MetodoPagamento.Debito;
                referenciaVenda = "TESTE-SILENCIOSO";
            }

            // Grava o arquivo retorno.json imediatamente para o navegador não dar erro de "Arquivo de retorno inacessível"
            CriarRetornoInicial(caminhoRetorno, valorVenda);

            // Validações iniciais de valor local no PC
            if (valorVenda < 1.00)
            {
                string msgVal = "O valor da venda não pode ser menor que R$ 1,00.";
                // This check runs after the waiting file is written, so the error JSON replaces
                // it.
                EncerrarComErro(caminhoRetorno, msgVal, PlugPagWrapper.PPPS_INV_AMOUNT_PARAM, valorVenda);
                return;
            }

            // Validação de parcelamento no cartão de Crédito
            if (parcelas < 1 || parcelas > 12)
            {
                string msgParcError = "O número de parcelas deve estar entre 1 e 12.";
                // The installment range is checked whatever the payment method, so a debit sale
                // with --parcelas 0 is rejected too.
                EncerrarComErro(caminhoRetorno, msgParcError, -1032, valorVenda);
                return;
            }
            else if (parcelas > 1)
            {
                // Worked example: 20.00 in 5 installments gives 4.00 each and is rejected; 25.00
                // in 5 gives exactly 5.00 and is accepted.
                double valorParcela = valorVenda / parcelas;
                if (valorParcela < 5.0)
                {
                    string msgParcMin = $"O valor mínimo de cada parcela deve ser R$ 5,00. Sua venda daria parcelas de R$ {valorParcela:N2}";
                    EncerrarComErro(caminhoRetorno, msgParcMin, -1032, valorVenda);
                    return;
                }
            }

            // Inicia a interface de processamento com os parâmetros recebidos
            Application.Run(new FormPagamento(valorVenda, metodoPagamento, parcelas, referenciaVenda, caminhoRetorno, portaLinhaComando));
        }

        /// <summary>
        /// Writes status AGUARDANDO with verificador 1 and empty transaction fields. The amount
        /// uses F2 with the invariant culture, so 10.5 becomes "10.50" regardless of regional
        /// settings. Write errors are swallowed, so an unwritable path does not stop the sale.
        /// </summary>
        private static void CriarRetornoInicial(string caminho, double valorVenda)
        {
            try
            {
                StringBuilder json = new StringBuilder();
                json.AppendLine("{");
                json.AppendLine("  \"status\": \"AGUARDANDO\",");
                json.AppendLine("  \"mensagem\": \"Aguardando aproximação ou inserção do cartão na maquininha...\",");
                json.AppendLine("  \"codigo_retorno\": 0,");
                json.AppendLine("  \"verificador\": 1,");
                json.AppendLine("  \"nsu\": \"\",");
                json.AppendLine("  \"codigo_transacao\": \"\",");
                json.AppendLine("  \"bandeira_cartao\": \"\",");
                json.AppendLine("  \"cartao_holder\": \"\",");
                json.AppendLine("  \"valor\": \"" + valorVenda.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "\",");
                json.AppendLine("  \"data\": \"" + DateTime.Now.ToString("dd/MM/yyyy") + "\",");
                json.AppendLine("  \"hora\": \"" + DateTime.Now.ToString("HH:mm:ss") + "\",");
                json.AppendLine("  \"porta_com\": \"\"");
                json.AppendLine("}");
                File.WriteAllText(caminho, json.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Writes the same JSON shape as the waiting file, but with status ERRO, verificador 0 and
        /// the given code. Double quotes in the message are escaped so the text stays inside its
        /// JSON string.
        /// </summary>
        private static void EncerrarComErro(string caminho, string mensagem, int codigo, double valorVenda)
        {
            try
            {
                StringBuilder json = new StringBuilder();
                json.AppendLine("{");
                json.AppendLine("  \"status\": \"ERRO\",");
                json.AppendLine("  \"mensagem\": \"" + mensagem.Replace("\"", "\\\"") + "\",");
                json.AppendLine($"  \"codigo_retorno\": {codigo},");
                json.AppendLine("  \"verificador\": 0,");
                json.AppendLine("  \"nsu\": \"\",");
                json.AppendLine("  \"codigo_transacao\": \"\",");
                json.AppendLine("  \"bandeira_cartao\": \"\",");
                json.AppendLine("  \"cartao_holder\": \"\",");
                json.AppendLine("  \"valor\": \"" + valorVenda.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "\",");
                json.AppendLine("  \"data\": \"" + DateTime.Now.ToString("dd/MM/yyyy") + "\",");
                json.AppendLine("  \"hora\": \"" + DateTime.Now.ToString("HH:mm:ss") + "\",");
                json.AppendLine("  \"porta_com\": \"\"");
                json.AppendLine("}");
                File.WriteAllText(caminho, json.ToString(), Encoding.UTF8);
            }
            catch { }

            // The pause runs even when the write failed. It delays the return to Main, and
            // therefore the process exit, by three seconds.
            Thread.Sleep(3000); // Delay para o front-end ler o erro antes do processo fechar
        }
    }
}
