using System;
using System.Runtime.InteropServices;

namespace PagSeguroMaquininha
{
    /// <summary>
    /// Representação da estrutura stPPPSTransactionResult da biblioteca nativa do PagSeguro (PPPagSeguro.dll).
    /// Utilizada para receber e processar os dados retornados em tempo real pela maquininha.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct stPPPSTransactionResult
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 65543)]
        public string rawBuffer;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
        public string message;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string transactionCode;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
        public string date;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 9)]
        public string time;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 13)]
        public string hostNsu;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 31)]
        public string cardBrand;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 7)]
        public string bin;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 5)]
        public string holder;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
        public string userReference;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 66)]
        public string terminalSerialNumber;
    }

    /// <summary>
    /// Enumeração com os tipos de pagamento suportados pela maquininha.
    /// </summary>
    public enum MetodoPagamento
    {
        Credito = 1,
        Debito = 2,
        Voucher = 3
    }

    /// <summary>
    /// Tipos de parcelamento para pagamento em crédito.
    /// </summary>
    public enum TipoParcelamento
    {
        AVista = 1,
        ParceladoVendedor = 2
    }

    /// <summary>
    /// Wrapper para as funções nativas do SDK Bluetooth de Pagamentos do PagSeguro (PPPagSeguro.dll).
    /// </summary>
    public static class PlugPagWrapper
    {
        // Status de retorno conforme documentação (PlugPag01LibBluetoothPagSeguro.h)
        public const int PPPS_RET_OK = 0;                          // Sucesso (sem erros)
        public const int PPPS_ERR_BASE = -1000;
        public const int PPPS_BUFF_SIZE = -1001;                   // Buffer com tamanho insuficiente
        public const int PPPS_NULL_PTR = -1002;                    // Ponteiro nulo inválido
        public const int PPPS_POS_NOT_READY = -1003;               // POS/maquininha não está pronta para transacionar
        public const int PPPS_TRANS_DENIED = -1004;                // Transação negada pela maquininha
        public const int PPPS_DATA_INV_RESULT_MESSAGE = -1005;     // Mensagem de resultado inválida
        public const int PPPS_INV_AMOUNT_PARAM = -1006;            // Parâmetro de valor de venda inválido
        public const int PPPS_INV_TOT_AMOUNT_PARAM = -1007;        // Parâmetro Amount Total inválido
        public const int PPPS_INV_USER_REF_PARAM = -1008;           // Parâmetro de referência do usuário inválido (nulo)
        public const int PPPS_INV_TRS_RESULT_PARAM = -1009;        // Parâmetro de resultado de transação inválido
        public const int PPPS_DRIVER_NOT_FOUND = -1010;            // Driver de conexão não encontrado
        public const int PPPS_DRIVER_FUNCTION_ERROR = -1011;       // Erro na função do driver de conexão
        public const int PPPS_INV_FORMAT_AMOUNT_PARAM = -1012;     // Formato do valor de venda inválido
        public const int PPPS_INV_LEN_USER_REF_PARAM = -1013;      // Tamanho da referência do usuário inválido (excedido)
        public const int PPPS_INVALID_BUFFER = -1014;              // Buffer de entrada inválido
        public const int PPPS_INV_APP_NAME_PARAM = -1015;          // Nome da aplicação inválido
        public const int PPPS_INV_APP_VERSION_PARAM = -1016;       // Versão da aplicação inválida
        public const int PPPS_APP_NAME_VERSION_NOT_SET = -1017;    // Nome e versão da aplicação não foram definidos
        public const int PPPS_TRANS_NODATA = -1018;                // Transação não possui mais dados
        public const int PPPS_COMMUNICATION_ERROR = -1019;         // Erro de comunicação (maquininha não respondeu corretamente)
        public const int PPPS_SHARE_MODE_NOT_ALLOWED = -1020;      // Modo compartilhado de transações não permitido
        public const int PPPS_ERR_UNKNOWN = -1999;                 // Erro desconhecido

        private static readonly int STRUCT_SIZE = Marshal.SizeOf(typeof(stPPPSTransactionResult));

        // Obtém a versão compilada da biblioteca nativa carregada em memória
        [DllImport("PPPagSeguro.dll", EntryPoint = "GetVersionLib", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr _GetVersionLib();

        /// <summary>
        /// Realiza a conexão física com a maquininha Bluetooth.
        /// </summary>
        [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int InitBTConnection([MarshalAs(UnmanagedType.LPStr)] string comport);

        /// <summary>
        /// Configura o nome e a versão da aplicação para controle do driver na maquininha.
        /// </summary>
        [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int SetVersionName(
            [MarshalAs(UnmanagedType.LPStr)] string appName,
            [MarshalAs(UnmanagedType.LPStr)] string version);

        [DllImport("PPPagSeguro.dll", EntryPoint = "SimplePaymentTransaction", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _SimplePaymentTransaction(
            int paymentMethod,
            int installmentType,
            uint installments,
            [MarshalAs(UnmanagedType.LPStr)] string amount,
            [MarshalAs(UnmanagedType.LPStr)] string userreference,
            IntPtr transactionResult);

        [DllImport("PPPagSeguro.dll", EntryPoint = "CancelTransaction", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _CancelTransaction(IntPtr transactionResult);

        [DllImport("PPPagSeguro.dll", EntryPoint = "GetLastApprovedTransactionStatus", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _GetLastApprovedTransactionStatus(IntPtr transactionResult);

        [DllImport("PPPagSeguro.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void UnloadDriverConnection();

        /// <summary>
        /// Obtém a versão compilada da biblioteca nativa carregada em memória.
        /// </summary>
        public static string GetVersionLib()
        {
            try
            {
                IntPtr ptr = _GetVersionLib();
                return ptr != IntPtr.Zero ? Marshal.PtrToStringAnsi(ptr) : "Desconhecida";
            }
            catch (Exception ex)
            {
                return "Erro ao carregar DLL: " + ex.Message;
            }
        }

        /// <summary>
        /// Realiza uma transação de pagamento na maquininha.
        /// </summary>
        public static int SimplePaymentTransaction(
            int paymentMethod,
            int installmentType,
            uint installments,
            string amount,
            string userreference,
            ref stPPPSTransactionResult transactionResult)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(STRUCT_SIZE);
                ZeroMemory(ptr, STRUCT_SIZE);

                int result = _SimplePaymentTransaction(paymentMethod, installmentType, installments, amount, userreference, ptr);
                transactionResult = (stPPPSTransactionResult)Marshal.PtrToStructure(ptr, typeof(stPPPSTransactionResult));
                return result;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
        }

        public static int CancelTransaction(ref stPPPSTransactionResult transactionResult)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(STRUCT_SIZE);
                ZeroMemory(ptr, STRUCT_SIZE);

                int result = _CancelTransaction(ptr);
                transactionResult = (stPPPSTransactionResult)Marshal.PtrToStructure(ptr, typeof(stPPPSTransactionResult));
                return result;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
        }

        public static int GetLastApprovedTransactionStatus(ref stPPPSTransactionResult transactionResult)
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(STRUCT_SIZE);
                ZeroMemory(ptr, STRUCT_SIZE);

                int result = _GetLastApprovedTransactionStatus(ptr);
                transactionResult = (stPPPSTransactionResult)Marshal.PtrToStructure(ptr, typeof(stPPPSTransactionResult));
                return result;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }
        }

        private static void ZeroMemory(IntPtr ptr, int size)
        {
            byte[] zeros = new byte[size];
            Marshal.Copy(zeros, 0, ptr, size);
        }

        /// <summary>
        /// Obtém a descrição amigável do código de erro retornado pela maquininha.
        /// </summary>
        public static string ObterMensagemErro(int codigo, string mensagemOriginal = "")
        {
            if (!string.IsNullOrEmpty(mensagemOriginal))
            {
                return mensagemOriginal.Trim();
            }

            switch (codigo)
            {
                case PPPS_RET_OK:
                    return "Transação concluída com sucesso.";

                case PPPS_POS_NOT_READY:
                    return "A maquininha não está pronta para transacionar. Certifique-se de que está ligada e pareada.";

                case PPPS_TRANS_DENIED:
                    return "Transação negada/não realizada.";

                case PPPS_INV_AMOUNT_PARAM:
                    return "Valor de venda inválido. O valor mínimo é R$ 1,00.";

                case PPPS_INV_USER_REF_PARAM:
                    return "O código de referência da venda não pode ser nulo.";

                case PPPS_INV_LEN_USER_REF_PARAM:
                    return "Comprimento do código de referência superior ao limite permitido.";

                case PPPS_DRIVER_NOT_FOUND:
                    return "Driver de conexão da maquininha não foi localizado.";

                case PPPS_DRIVER_FUNCTION_ERROR:
                    return "Erro interno ao utilizar o driver de conexão serial.";

                case PPPS_APP_NAME_VERSION_NOT_SET:
                    return "Nome e versão da aplicação de automação não foram definidos.";

                case PPPS_TRANS_NODATA:
                    return "Não existem dados da última transação aprovada.";

                case PPPS_COMMUNICATION_ERROR:
                    return "Falha de comunicação física com a maquininha Bluetooth (resposta inesperada).";

                case -5002:
                    return "A maquininha está sem papel na impressora.";

                case -5005:
                    return "A impressora da maquininha está ocupada.";

                case -5012:
                    return "Bateria muito fraca para realizar transação ou impressão.";

                default:
                    // Códigos positivos equivalentes retornados pela maquininha
                    switch (codigo)
                    {
                        case 1003: return "A maquininha não está pronta para transacionar. Certifique-se de que está ligada e pareada.";
                        case 1004: return "Transação negada/não realizada.";
                        case 1006:
                        case 1012:
                        case 1031:
                        case 1038: return "Valor de venda inválido. O valor mínimo é R$ 1,00.";
                        case 1008: return "O código de referência da venda não pode ser nulo.";
                        case 1013: return "Comprimento do código de referência superior ao limite permitido.";
                        case 1010: return "Driver de conexão da maquininha não foi localizado.";
                        case 1011: return "Erro interno ao utilizar o driver de conexão serial.";
                        case 1017: return "Nome e versão da aplicação de automação não foram definidos.";
                        case 1018: return "Não existem dados da última transação aprovada.";
                        case 1019: return "Falha de comunicação física com a maquininha Bluetooth (resposta inesperada).";
                        default: return $"Erro código {codigo}. Verifique o visor da maquininha ou tente novamente.";
                    }
            }
        }
    }
}
