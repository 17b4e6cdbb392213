/*
 * Runs one card-terminal operation through a native payment DLL, driven by an INI file, and writes
 * the outcome back to that file. Main trims the log, loads the INI and continues only when the
 * PAGSEGURO status is "2". It then validates and parses port, payment type and total, and passes
 * them to ExecutarTransacao. That method registers the app name, opens the Bluetooth link, then
 * cancels or pays, and reads the result struct back from unmanaged memory. After the status check,
 * each exit tries to write status "1" when the DLL returned 0 and "0" otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace IntegradorPagSeguro
{
    class Program
    {
        // Struct obrigatório da DLL do Fabricante
        public struct result
        {
            /// <summary>
            /// Each ByValTStr field is embedded inline as a fixed array of SizeConst characters, so
            /// field order and sizes set the byte layout the DLL writes into. Each marshaled string
            /// ends at its first null.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65543)] public string rawBuffer;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)] public string message;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)] public string transactionCode;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)] public string date;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)] public string time;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)] public string hostNsu;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)] public string cardBrand;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)] public string bin;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)] public string holder;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)] public string userReference;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 66)] public string terminalSerialNumber;
        }

        /// <summary>
        /// A byte array is passed as a pointer to its first element, so each array handed to these
        /// imports carries its own trailing null.
        /// </summary>
        [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int InitBTConnection(byte[] comport);

        [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetVersionName(byte[] appName, byte[] version);

        /// <summary>
        /// Fills the result struct at the given unmanaged pointer, like the payment call.
        /// </summary>
        [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int CancelTransaction(IntPtr transactionResult);

        /// <summary>
        /// In this code the first argument is 2 for debit and 1 for credit, and the installment
        /// type and installment count are always 1.
        /// </summary>
        [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SimplePaymentTransaction(int paymentMethod, int installmenttype, int installments, byte[] amount, byte[] userreference, IntPtr transactionResult);

        /// <summary>
        /// Stays null until Main loads the INI, so SetIniStatus writes nothing before that point.
        /// </summary>
        private static IniFile ini;
        /// <summary>
        /// Resolved against the executable's folder, not the current directory.
        /// </summary>
        private static string logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IntegradorPagSeguro.log");

        static void Main(string[] args)
        {
            // The outer catch turns any unexpected exception into status "0". On a first run
            // FileInfo.Length throws for the missing log, and the empty catch absorbs it.
            try
            {
                // Se log > 1MB, zera
                try { if (new FileInfo(logFile).Length > 1048576) File.Delete(logFile); } catch { }

                Log("Iniciando Integrador Universal PagSeguro");

                string iniPath = @"C:\CalriTix-Pro\Cofiguracao.ini";
                // With no INI there is nowhere to record a status, so this path only logs.
                if (!File.Exists(iniPath))
                {
                    Log($"ERRO FATAL: Arquivo {iniPath} não encontrado.");
                    return;
                }

                ini = new IniFile(iniPath);

                // Verifica se status é 2 (A Pagar)
                string statusStr = ini.Read("PAGSEGURO", "status");
                
                // Exact string match. A missing key reads as "" and is ignored here without
                // changing anything.
                if (statusStr != "2")
                {
                    Log($"Ignorado: Status atual é pendente/concluída/cancelada ({statusStr}). Esperado status=2 para operar.");
                    return;
                }

                Log("PAGSEGURO configurado com status=2. Extraindo dados...");

                string porta = ini.Read("PAGSEGURO", "Porta");
                string tipoPgtoStr = ini.Read("PAGSEGURO", "TipoPgto");
                string totalStr = ini.Read("PAGSEGURO", "Total");

                if (string.IsNullOrEmpty(porta) || string.IsNullOrEmpty(tipoPgtoStr) || string.IsNullOrEmpty(totalStr))
                {
                    Log("ERRO: Campos obrigatórios em branco no INI.");
                    SetIniStatus("0"); // Erro ou Cancelamento por config ruim
                    return;
                }

                try
                {
                    // Relative path, so the file lands in the current working directory. A failure
                    // is ignored and does not stop the payment.
                    File.WriteAllText("PORTA_COM_BT.txt", porta);
                }
                catch { }

                int tipoPagamento = 0;
                int vlTotal = 0;

                // Both values must be whole integers. For example Total "10.50" fails here and
                // ends as status "0". The short-circuit skips parsing Total once TipoPgto fails.
                if (!int.TryParse(tipoPgtoStr, out tipoPagamento) || !int.TryParse(totalStr, out vlTotal))
                {
                    Log($"ERRO DE PARSE: TipoPgto='{tipoPgtoStr}' ou Total='{totalStr}' inválidos.");
                    SetIniStatus("0");
                    return;
                }

                ExecutarTransacao(porta, tipoPagamento, vlTotal);
            }
            catch (Exception ex)
            {
                Log($"EXCECAO GERAL MAINSTREAM: {ex.Message} -> {ex.StackTrace}");
                SetIniStatus("0");
            }
        }

        private static void ExecutarTransacao(string portaStr, int tipoPagamento, int vlTotal)
        {
            try
            {
                Log($"Iniciando DLL Call | Porta: {portaStr} | TipoPgto: {tipoPagamento} | Total: {vlTotal}");

                int ret = -1;
                
                // Aloca a struct na memoria unmanaged
                result transactionResult = new result();
                // Marshaled size, the byte count of all inline string buffers, which can differ
                // from the managed size.
                int structSize = Marshal.SizeOf(transactionResult);
                IntPtr rstPtr = Marshal.AllocHGlobal(structSize);
                // The memory is freshly allocated, so there is no old content to release.
                Marshal.StructureToPtr(transactionResult, rstPtr, false);

                // Convert strings to ASCII bytes, terminadas em nulo: a DLL lê até o \0
                byte[] byteportstring = Encoding.ASCII.GetBytes(portaStr + "\0");
                byte[] bytereference = Encoding.ASCII.GetBytes("CalriTix\0");

                byte[] byteprgname = Encoding.ASCII.GetBytes("CalriTix Integrador\0");
                byte[] bytevrs = Encoding.ASCII.GetBytes("1.0.0\0");
                
                Log("Chamando SetVersionName...");
                // The return code is not checked.
                SetVersionName(byteprgname, bytevrs);

                // Converter o amount {000000000001}, mais o nulo final
                byte[] byteTotalAmount = new byte[13];
                // The array starts zeroed and ConvertToByte writes only bytes 0 to 11, so byte 12
                // stays as the null terminator. For example 1050 becomes "000000001050" followed
                // by 0.
                unsafe
                {
                    fixed (byte* ptr = byteTotalAmount)
                    {
                        ConvertToByte(ptr, vlTotal);
                    }
                }

                Log("Conectando Bluetooth InitBTConnection...");
                try
                {
                    // The return code is not checked, and an exception is only logged before
                    // moving on to the transaction.
                    InitBTConnection(byteportstring);
                }
                catch (Exception exBT)
                {
                    Log($"InitBT Erro (Não fatal?): {exBT.Message}");
                }

                Log("Realizando transação via SimplePaymentTransaction...");

                // Either value being zero cancels instead of paying. For example Total=0 with
                // TipoPgto=1 calls CancelTransaction.
                if (vlTotal == 0 || tipoPagamento == 0)
                {
                    Log("Iniciando cancelamento de transação (CancelTransaction)");
                    ret = CancelTransaction(rstPtr);
                }
                else
                {
                    // INI type 1 maps to DLL method 2, and INI type 2 maps to DLL method 1.
                    if (tipoPagamento == 1)
                    {
                        // Débito
                        ret = SimplePaymentTransaction(2, 1, 1, byteTotalAmount, bytereference, rstPtr);
                    }
                    else if (tipoPagamento == 2)
                    {
                        // Crédito
                        ret = SimplePaymentTransaction(1, 1, 1, byteTotalAmount, bytereference, rstPtr);
                    }
                    else
                    {
                        Log($"Tipo de Pagamento Desconhecido: {tipoPagamento}");
                        // Any nonzero value makes this case end as status "0".
                        ret = 1; 
                    }
                }

                // ler dados de resposta
                transactionResult = (result)Marshal.PtrToStructure(rstPtr, typeof(result));
                // Copied out first, because the struct cannot be read from rstPtr after this free.
                Marshal.FreeHGlobal(rstPtr);  

                Log($"Resposta da Máquina: {ret}");
                if (!string.IsNullOrEmpty(transactionResult.message))
                {
                    Log($"Mensagem Trs: {transactionResult.message}");
                }

                // Only a zero return from the DLL counts as success, whether it came from a
                // payment or a cancel.
                if (ret == 0)
                {
                    Log("Transação APROVADA / CONCLUÍDA.");
                    SetIniStatus("1"); // 1 = Sucesso
                }
                else
                {
                    Log("Transação CANCELADA / COM ERRO.");
                    SetIniStatus("0"); // 0 = Erro/Cancelado
                }
            }
            catch (Exception ex)
            {
                Log($"EXCECAO DLL PAGSEGURO: {ex.Message} \n {ex.StackTrace}");
                SetIniStatus("0");
            }
        }

        // Converte o valor em 12 digitos ASCII (sem {})
        unsafe private static void ConvertToByte(byte* buff, int vl)
        {
            // Pads to at least 12 digits. A non-negative int has at most 10 digits, so for example
            // 2147483647 becomes "002147483647".
            string str = string.Format("{0:000000000000}", vl);
            for (int i = 0; i < 12; i++)
            {
                // Digit characters are ASCII, so the cast keeps their byte values.
                buff[i] = (byte)str[i];
            }
        }

        /// <summary>
        /// Errors while writing are logged and swallowed, so a status failure never ends the
        /// program.
        /// </summary>
        private static void SetIniStatus(string value)
        {
            try
            {
                if (ini != null)
                {
                    // The Win32 return value is discarded, so a write that fails without throwing
                    // is still logged as written.
                    ini.Write("PAGSEGURO", "status", value);
                    Log($"-> [PAGSEGURO] status gravado como: {value}");
                }
            }
            catch (Exception ex)
            {
                Log($"Falha ao gravar INI: {ex.Message}");
            }
        }

        private static void Log(string msg)
        {
            try
            {
                // Each line is a second-resolution local timestamp and the message. Write failures
                // are dropped silently, because logging must never throw.
                File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} | {msg}\n");
            }
            catch { }
        }
    }

    /// <summary>
    /// Thin wrapper over the Win32 private-profile functions for one fixed file path.
    /// </summary>
    public class IniFile
    {
        private string path;
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);
        public IniFile(string iniPath) { path = iniPath; }
        public void Write(string section, string key, string value) { WritePrivateProfileString(section, key, value, this.path); }
        public string Read(string section, string key)
        {
            StringBuilder retVal = new StringBuilder(255);
            // The 255-character buffer truncates longer values, and a missing key or section
            // returns the "" default.
            GetPrivateProfileString(section, key, "", retVal, 255, this.path);
            return retVal.ToString();
        }
    }
}
