/*
 * Runs the integrator exe the way its caller does: each test writes an INI order, starts the exe
 * in a working folder, then checks the display text, the INI as rewritten by the exe, and the log
 * the exe keeps next to itself. The environment variables set per run choose the port that answers
 * and the card that is presented.
 */
using System.IO;
using Xunit;

namespace PagSeguro.Testes
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets fresh exe and working folders
    /// and a log of its own.
    /// </summary>
    public class IntegradorTestes
    {
        private const string Ini = @"C:\CalriTix-Pro\Cofiguracao.ini";
        private const string Porta = "PPPAGSEGURO_PORTA=COM7";
        private const string Cartao = "PPPAGSEGURO_CARTAO=MASTERCARD 5555444433332222 20000";

        private readonly string pastaExe = Execucao.NovaPasta("IntegradorPagSeguro.exe", "libPPPagSeguro.so", "libkernel32.so");
        private readonly string pastaTrabalho = Execucao.NovaPasta();

        /// <summary>
        /// The log is read from the exe folder, not the working folder, and it keeps growing across
        /// the runs within one test.
        /// </summary>
        private string Log => File.ReadAllText(Path.Combine(pastaExe, "IntegradorPagSeguro.log"));

        // Grava o pedido no INI, roda o Integrador e devolve o visor da maquininha
        private string Rodar(string pedido, params string[] ambiente)
        {
            // A null order skips the write, so the exe starts with no INI at all.
            if (pedido != null) File.WriteAllText(Path.Combine(pastaTrabalho, Ini), pedido);
            return Execucao.Rodar(Path.Combine(pastaExe, "IntegradorPagSeguro.exe"), pastaTrabalho, "", ambiente);
        }

        private string IniGravado() => File.ReadAllText(Path.Combine(pastaTrabalho, Ini));

        [Fact]
        public void PagamentoNoDebitoAprovado()
        {
            // Total is in cents: 1050 is shown as R$ 10,50, and TipoPgto 1 maps to DEBITO.
            string visor = Rodar("[GERAL]\r\nLoja=1\r\n[PAGSEGURO]\r\nstatus = 2\r\nPorta=COM7\r\nTipoPgto=1\r\nTotal=1050\r\n\r\n[FIM]\r\nx=1\r\n", Porta, Cartao);
            Assert.Contains("DEBITO 1x (tipo 1) R$ 10,50: APROVADA", visor);
            // Only the status line changes, from "status = 2" to "status=1"; the CRLF endings, the
            // blank line and the other sections come back byte for byte.
            Assert.Equal("[GERAL]\r\nLoja=1\r\n[PAGSEGURO]\r\nstatus=1\r\nPorta=COM7\r\nTipoPgto=1\r\nTotal=1050\r\n\r\n[FIM]\r\nx=1\r\n", IniGravado());
            Assert.Equal("COM7", File.ReadAllText(Path.Combine(pastaTrabalho, "PORTA_COM_BT.txt")));
            Assert.Contains("Resposta da Máquina: 0", Log);
            Assert.Contains("Mensagem Trs: TRANSACAO APROVADA", Log);
            // porta de 8 caracteres: sem o nulo final a DLL lia além do nome
            Rodar("[PAGSEGURO]\nstatus=2\nPorta=" + @"\\.\COM7" + "\nTipoPgto=1\nTotal=1050\n", @"PPPAGSEGURO_PORTA=\\.\COM7", Cartao);
            Assert.Contains("status=1", IniGravado());
        }

        [Fact]
        public void CreditoENegadoPeloCartao()
        {
            // Section and key names match in any case, and the exe writes back lowercase "status"
            // while keeping LF endings and the missing final newline.
            string visor = Rodar("[pagseguro]\nSTATUS=2\nporta=COM7\ntipopgto=2\ntotal=20000", Porta, Cartao);
            Assert.Contains("CREDITO 1x (tipo 1) R$ 200,00: APROVADA", visor);
            Assert.Equal("[pagseguro]\nstatus=1\nporta=COM7\ntipopgto=2\ntotal=20000", IniGravado());
            // The card allows 20000 but refuses 20001 for insufficient balance; a refusal writes
            // status=0 and logs the machine's code -1004.
            visor = Rodar("[PAGSEGURO]\nstatus=2\nPorta=COM7\nTipoPgto=2\nTotal=20001\n", Porta, Cartao);
            Assert.Contains("NEGADA", visor);
            Assert.Contains("status=0", IniGravado());
            Assert.Contains("Resposta da Máquina: -1004", Log);
            Assert.Contains("Mensagem Trs: TRANSACAO NEGADA: SALDO INSUFICIENTE", Log);
        }

        [Fact]
        public void PedidoSemStatus2OuSemIniFicaIntocado()
        {
            Rodar(null);
            Assert.Contains(@"ERRO FATAL: Arquivo C:\CalriTix-Pro\Cofiguracao.ini não encontrado.", Log);
            string pedido = "[PAGSEGURO]\nstatus=1\nPorta=COM7\nTipoPgto=1\nTotal=1050\n";
            // Any status other than 2 is left alone: nothing reaches the display and the INI is
            // unchanged.
            Assert.Equal("", Rodar(pedido, Porta, Cartao));
            Assert.Equal(pedido, IniGravado());
            Assert.Contains("Ignorado: Status atual é pendente/concluída/cancelada (1).", Log);
        }

        [Fact]
        public void PedidosInvalidosTerminamComStatus0()
        {
            foreach (string campos in new[] { "Porta=\nTipoPgto=1\nTotal=1050", "Porta=COM7\nTipoPgto=1\nTotal=10,50", "Porta=COM7\nTipoPgto=3\nTotal=1050" })
            {
                Assert.Equal("", Rodar("[PAGSEGURO]\nstatus=2\n" + campos + "\n", Porta, Cartao));
                Assert.StartsWith("[PAGSEGURO]\nstatus=0\n", IniGravado());
            }
            // The log accumulates across the three runs, so the three messages are checked
            // together after the loop: a blank port, a comma total and an unknown type 3.
            Assert.Contains("ERRO: Campos obrigatórios em branco no INI.", Log);
            Assert.Contains("ERRO DE PARSE: TipoPgto='1' ou Total='10,50' inválidos.", Log);
            Assert.Contains("Tipo de Pagamento Desconhecido: 3", Log);
        }

        [Fact]
        public void CancelaUltimaTransacaoAprovadaDeOutraExecucao()
        {
            string memoria = "PPPAGSEGURO_MEMORIA=" + Path.Combine(pastaTrabalho, "memoria.bin");
            // The memory file is shared between runs, which is how the second run can see the
            // first run's approval.
            Rodar("[PAGSEGURO]\nstatus=2\nPorta=COM7\nTipoPgto=1\nTotal=1050\n", Porta, Cartao, memoria);
            // Total=0 with the same type cancels the last approved sale, and no card is needed for
            // it.
            Rodar("[PAGSEGURO]\nstatus=2\nPorta=COM7\nTipoPgto=1\nTotal=0\n", Porta, memoria);
            Assert.Contains("status=1", IniGravado());
            Assert.Contains("Mensagem Trs: TRANSACAO CANCELADA", Log);
            // TipoPgto 0 is answered with -1018 and ends with status=0.
            Rodar("[PAGSEGURO]\nstatus=2\nPorta=COM7\nTipoPgto=0\nTotal=1050\n", Porta, memoria);
            Assert.Contains("status=0", IniGravado());
            Assert.Contains("Resposta da Máquina: -1018", Log);
        }

        [Fact]
        public void LogAcimaDe1MBRecomeca()
        {
            // The log is 1048577 characters, one over 1 MiB, so a single run must start it over
            // instead of appending.
            File.WriteAllText(Path.Combine(pastaExe, "IntegradorPagSeguro.log"), new string('x', 1048577));
            Rodar("[PAGSEGURO]\nstatus=1\n");
            Assert.DoesNotContain("x", Log.Substring(0, 30));
            Assert.True(Log.Length < 1000);
        }
    }
}
