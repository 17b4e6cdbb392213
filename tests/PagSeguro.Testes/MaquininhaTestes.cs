/*
 * Drives the payment exe from the command line and reads the JSON it writes, checking how the exe
 * parses its arguments, validates amounts before reaching the machine, finds and remembers the
 * port, and maps machine answers to ERRO, REJEITADO or APROVADO. One test calls the wrapper
 * in-process to query and cancel the last approved transaction, and a separate class covers the
 * run where no card is presented.
 */
using System;
using System.IO;
using System.Threading;
using PagSeguroMaquininha;
using Xunit;

namespace PagSeguro.Testes
{
    public class MaquininhaTestes
    {
        private const string Cartao = "PPPAGSEGURO_CARTAO=VISA 4111111111111111 50000";

        /// <summary>
        /// Unlike the integrator, only the exe and the library are copied.
        /// </summary>
        private static string Pasta() => Execucao.NovaPasta("PagSeguroMaquininha.exe", "libPPPagSeguro.so");

        private static string Pagar(string pasta, string argumentos, out string visor, params string[] ambiente)
        {
            visor = Execucao.Rodar(Path.Combine(pasta, "PagSeguroMaquininha.exe"), pasta, argumentos, ambiente);
            // With no --retorno argument, the result is read from retorno.json in the working
            // folder.
            return File.ReadAllText(Path.Combine(pasta, "retorno.json"));
        }

        [Fact]
        public void PagamentoPelaLinhaDeComandoAprovado()
        {
            string pasta = Pasta();
            string retorno = Path.Combine(pasta, "saida.json");
            // The process is started directly rather than through Rodar, so the intermediate
            // result can be read while the payment is still running.
            using (var processo = Execucao.Iniciar(Path.Combine(pasta, "PagSeguroMaquininha.exe"), pasta,
                "--valor 10,50 --pagamento credito --parcelas 2 --referencia 7547 --retorno " + retorno + " --porta com20",
                "PPPAGSEGURO_PORTA=COM20", Cartao))
            {
                while (!File.Exists(retorno)) Thread.Sleep(20);
                // The short pause gives the exe time to finish writing after the file first
                // appears, before its AGUARDANDO status is read.
                Thread.Sleep(100);
                Assert.Equal("AGUARDANDO", Execucao.Campo(File.ReadAllText(retorno), "status"));
                // Stderr is drained before WaitForExit so a full pipe cannot block the child.
                string visor = processo.StandardError.ReadToEnd();
                Assert.True(processo.WaitForExit(60000));
                // Two installments show up on the display as "2x (tipo 2)", where a single one
                // showed "1x (tipo 1)".
                Assert.Contains("CREDITO 2x (tipo 2) R$ 10,50: APROVADA", visor);
            }
            string json = File.ReadAllText(retorno);
            Assert.Equal("APROVADO", Execucao.Campo(json, "status"));
            Assert.Matches("^[0-9]{12}$", Execucao.Campo(json, "nsu"));
            Assert.NotEqual("", Execucao.Campo(json, "codigo_transacao"));
            Assert.Equal("VISA", Execucao.Campo(json, "bandeira_cartao"));
            Assert.Equal("1111", Execucao.Campo(json, "cartao_holder"));
            // The input "10,50" comes back in the JSON as "10.50", and the holder field holds the
            // last four digits of the card.
            Assert.Equal("10.50", Execucao.Campo(json, "valor"));
            Assert.Equal(DateTime.Now.ToString("dd/MM/yyyy"), Execucao.Campo(json, "data"));
            Assert.Matches("^[0-9]{2}:[0-9]{2}:[0-9]{2}$", Execucao.Campo(json, "hora"));
            // Both --porta com20 and the result are upper-cased, and the port is saved to
            // config.json for later runs.
            Assert.Equal("COM20", Execucao.Campo(json, "porta_com"));
            Assert.Contains("\"COM20\"", File.ReadAllText(Path.Combine(pasta, "config.json")));
        }

        [Fact]
        public void ArgumentosCurtosEValorSemFlag()
        {
            string pasta = Pasta();
            // The amount can be given positionally without a flag; -p 3 maps to VOUCHER.
            Pagar(pasta, "20.00 -p 3 -parc 1 -r R1 -po COM7", out string visor, "PPPAGSEGURO_PORTA=COM7", Cartao);
            Assert.Contains("VOUCHER 1x (tipo 1) R$ 20,00: APROVADA", visor);
            // "deb" is accepted for debit, and -ret names the result file, relative to the working
            // folder.
            Pagar(pasta, "-v 12,00 -p deb -parc 2 -r R2 -ret outro.json --port COM7", out visor, "PPPAGSEGURO_PORTA=COM7", Cartao);
            Assert.Contains("DEBITO 2x (tipo 2) R$ 12,00: APROVADA", visor);
            Assert.Equal("APROVADO", Execucao.Campo(File.ReadAllText(Path.Combine(pasta, "outro.json")), "status"));
        }

        [Fact]
        public void ValidacoesLocaisAntesDaMaquininha()
        {
            string pasta = Pasta();
            string[] maquininha = { "PPPAGSEGURO_PORTA=COM7", Cartao };
            string json = Pagar(pasta, "--valor 0,99 --porta COM7", out string visor, maquininha);
            Assert.Equal("ERRO", Execucao.Campo(json, "status"));
            Assert.Equal("-1006", Execucao.Campo(json, "codigo_retorno"));
            // 13 installments and the next case both give -1032: 14,99 split in 3 gives about
            // 4,997 per installment, and the message cites R$ 5,00.
            json = Pagar(pasta, "--valor 100 --parcelas 13 --porta COM7", out visor, maquininha);
            Assert.Equal("-1032", Execucao.Campo(json, "codigo_retorno"));
            json = Pagar(pasta, "--valor 14,99 --parcelas 3 --porta COM7", out visor, maquininha);
            Assert.Equal("-1032", Execucao.Campo(json, "codigo_retorno"));
            Assert.Contains("R$ 5,00", Execucao.Campo(json, "mensagem"));
            // Only the last call's display is checked; it stays empty because the check happens
            // before the machine is contacted.
            Assert.Equal("", visor);
        }

        [Fact]
        public void SemArgumentosFazDebitoDeUmRealComReferenciaDeTeste()
        {
            string pasta = Pasta();
            string json = Pagar(pasta, "", out string visor, "PPPAGSEGURO_PORTA=COM7", Cartao);
            // TESTE-SILENCIOSO passa dos 10 caracteres que a maquininha aceita: recusa não retentável, sem mensagem dela
            Assert.Equal("REJEITADO", Execucao.Campo(json, "status"));
            Assert.Equal("-1013", Execucao.Campo(json, "codigo_retorno"));
            Assert.Equal(PlugPagWrapper.ObterMensagemErro(-1013), Execucao.Campo(json, "mensagem"));
            // With no arguments the amount defaults to 1.00.
            Assert.Equal("1.00", Execucao.Campo(json, "valor"));
        }

        [Fact]
        public void PortaDoCacheEVarreduraSalvaNoConfig()
        {
            string pasta = Pasta();
            // COM16 fica fora da varredura: só é achada pelo config.json
            File.WriteAllText(Path.Combine(pasta, "config.json"), "{\n  \"com_port\": \"com16\"\n}");
            // The port in config.json wins over --porta COM3 and is found even in lowercase.
            string json = Pagar(pasta, "--valor 5 --porta COM3", out string visor, "PPPAGSEGURO_PORTA=COM16", Cartao);
            Assert.Equal("COM16", Execucao.Campo(json, "porta_com"));
            // Once the device moves to COM12, the scan finds it and config.json is overwritten.
            json = Pagar(pasta, "--valor 5", out visor, "PPPAGSEGURO_PORTA=COM12", Cartao);
            Assert.Equal("APROVADO", Execucao.Campo(json, "status"));
            Assert.Equal("COM12", Execucao.Campo(json, "porta_com"));
            Assert.Contains("\"COM12\"", File.ReadAllText(Path.Combine(pasta, "config.json")));
        }

        [Fact]
        public void NenhumaPortaResponde()
        {
            string pasta = Pasta();
            // With no PPPAGSEGURO_PORTA nothing answers, and nothing is written to config.json.
            string json = Pagar(pasta, "--valor 5 --porta COM3", out string visor, Cartao);
            Assert.Equal("ERRO", Execucao.Campo(json, "status"));
            // -1004 also comes back for a refused card; the message here is what tells the two
            // apart.
            Assert.Equal("-1004", Execucao.Campo(json, "codigo_retorno"));
            Assert.StartsWith("Varredura finalizada sem conexão", Execucao.Campo(json, "mensagem"));
            Assert.False(File.Exists(Path.Combine(pasta, "config.json")));
        }

        [Fact]
        public void CartaoSemSaldoEErroRetentavelComMensagemDaMaquininha()
        {
            string pasta = Pasta();
            // R$ 600 is 60000 cents, over the card's 50000, so the sale is refused. It is a
            // retryable error, reported as ERRO with the machine's own text.
            string json = Pagar(pasta, "--valor 600 --porta COM7", out string visor, "PPPAGSEGURO_PORTA=COM7", Cartao);
            Assert.Contains("NEGADA", visor);
            Assert.Equal("ERRO", Execucao.Campo(json, "status"));
            Assert.Equal("-1004", Execucao.Campo(json, "codigo_retorno"));
            Assert.Equal("TRANSACAO NEGADA: SALDO INSUFICIENTE", Execucao.Campo(json, "mensagem"));
        }

        [Fact]
        public void ConsultaECancelaUltimaTransacaoAprovada()
        {
            Assert.Contains("PPPagSeguro", PlugPagWrapper.GetVersionLib());
            // These variables are set process-wide, because the library is loaded into the test
            // process itself.
            Environment.SetEnvironmentVariable("PPPAGSEGURO_PORTA", "COM4");
            Environment.SetEnvironmentVariable("PPPAGSEGURO_CARTAO", "ELO 6363680000001234 1000");
            var resultado = new stPPPSTransactionResult();
            // Before InitBTConnection the query returns PPPS_POS_NOT_READY, and a cancel with no
            // approved sale returns PPPS_TRANS_NODATA.
            Assert.Equal(PlugPagWrapper.PPPS_POS_NOT_READY, PlugPagWrapper.GetLastApprovedTransactionStatus(ref resultado));
            PlugPagWrapper.SetVersionName("Testes", "1.0");
            Assert.Equal(0, PlugPagWrapper.InitBTConnection("COM4"));
            Assert.Equal(PlugPagWrapper.PPPS_TRANS_NODATA, PlugPagWrapper.CancelTransaction(ref resultado));
            Assert.Equal(0, PlugPagWrapper.SimplePaymentTransaction(2, 1, 1, "990", "F", ref resultado));
            string nsu = resultado.hostNsu;

            Assert.Equal(0, PlugPagWrapper.GetLastApprovedTransactionStatus(ref resultado));
            Assert.Equal(nsu, resultado.hostNsu);
            Assert.Equal("ELO", resultado.cardBrand);
            // The cancel acts on the sale just approved, with the same NSU, and once it succeeds
            // there is no approved transaction left to query.
            Assert.Equal(0, PlugPagWrapper.CancelTransaction(ref resultado));
            Assert.Equal(nsu, resultado.hostNsu);
            Assert.Equal(PlugPagWrapper.PPPS_TRANS_NODATA, PlugPagWrapper.GetLastApprovedTransactionStatus(ref resultado));
            PlugPagWrapper.UnloadDriverConnection();
        }
    }

    public class MaquininhaTempoLimiteTestes
    {
        [Fact]
        public void SemCartaoEncerraPorTempoLimite()
        {
            string pasta = Execucao.NovaPasta("PagSeguroMaquininha.exe", "libPPPagSeguro.so");
            // No PPPAGSEGURO_CARTAO is set, so no card is presented; the exe gives up with -1099
            // within the 200-second wait in Rodar.
            Execucao.Rodar(Path.Combine(pasta, "PagSeguroMaquininha.exe"), pasta, "--valor 5 --porta COM7", "PPPAGSEGURO_PORTA=COM7");
            string json = File.ReadAllText(Path.Combine(pasta, "retorno.json"));
            Assert.Equal("ERRO", Execucao.Campo(json, "status"));
            Assert.Equal("-1099", Execucao.Campo(json, "codigo_retorno"));
        }
    }
}
