/*
 * Runs one card sale on a Bluetooth card reader through PlugPagWrapper behind a hidden, zero-size
 * window, and reports the outcome by writing a JSON file at _caminhoRetorno. On load, a two-minute
 * global timer starts, and a worker task first finds a port that answers: the command-line port,
 * then the port cached in config.json, then a sweep of COM2 to COM15. It then runs the payment on
 * that port. UI work goes back to the form thread through Invoke. _transacaoFinalizada lets the
 * first outcome written win, and _pagamentoEmCurso keeps cancel and timeout from closing the
 * window while the reader holds the sale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace PagSeguroMaquininha
{
    /// <summary>
    /// Borderless form whose header works as a drag handle; PanelStatusContainer_Paint draws an
    /// icon chosen by _estadoAtual, and the animation timer repaints it.
    /// </summary>
    public class FormPagamento : Form
    {
        /// <summary>
        /// Used by PanelHeader_MouseDown: releasing capture and then sending WM_NCLBUTTONDOWN with
        /// HT_CAPTION makes Windows treat the press as a click on a title bar, so the borderless
        /// window can be dragged.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        /// <summary>
        /// Sale amount in reais; ExecutarTransacaoAsync turns it into a whole-cent string, and
        /// SalvarRetornoFinal writes it with two decimals.
        /// </summary>
        private double _valorVenda;
        private MetodoPagamento _metodo;
        /// <summary>
        /// Above 1 selects ParceladoVendedor and adds a suffix such as (3X) to the title; 1 or less
        /// means AVista.
        /// </summary>
        private int _parcelas;
        private string _referencia;
        private string _caminhoRetorno;
        /// <summary>
        /// Trimmed and upper-cased in the constructor; an empty value skips the command-line step
        /// of the port search.
        /// </summary>
        private string _portaLinhaComando;

        /// <summary>
        /// Picks the colors in UpdateEstado and the icon in the paint handler, and decides whether
        /// BtnCancelar_Click just closes the window.
        /// </summary>
        private EstadoApp _estadoAtual;
        /// <summary>
        /// Start angle of the spinner arc in degrees; each animation tick adds 12.
        /// </summary>
        private float _spinnerAngle = 0;
        private Timer _timerAnimacao;
        /// <summary>
        /// Created anew by each StartProcessoPagamento and canceled by the cancel button and by the
        /// global timeout.
        /// </summary>
        private CancellationTokenSource _ctsTransacao;
        /// <summary>
        /// Once true, SalvarRetornoFinal ignores further calls; it is reset per attempt and again
        /// just before an approval is saved.
        /// </summary>
        private bool _transacaoFinalizada = false;
        /// <summary>
        /// Set on the worker thread just before SimplePaymentTransaction and cleared on the UI
        /// thread after it returns.
        /// </summary>
        private bool _pagamentoEmCurso = false; // a maquininha está com a venda: só o retorno dela encerra a tela
        /// <summary>
        /// Port that answered InitBTConnection; it is written into the result JSON and stays empty
        /// if no port answered.
        /// </summary>
        private string _portaAtiva = "";
        private Timer _timerTimeoutGlobal;
        /// <summary>
        /// Filled when the sweep ends without a reader; StartProcessoPagamento uses a generic text
        /// when it is still empty.
        /// </summary>
        private string _mensagemErroDetail = "";

        /// <summary>
        /// Filled through ref by SimplePaymentTransaction; SalvarRetornoFinal turns null string
        /// fields into empty strings, or into the current date and time.
        /// </summary>
        private stPPPSTransactionResult _resultadoTransacao;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panelFundo;
        private System.Windows.Forms.Panel panelHeader;
        private System.Windows.Forms.Label lblPortaStatus;
        private System.Windows.Forms.Label lblTituloApp;
        private System.Windows.Forms.Label lblValor;
        private System.Windows.Forms.Label lblTituloMetodo;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Panel panelStatusContainer;
        private System.Windows.Forms.Button btnCancelar;
        private System.Windows.Forms.Button btnTentarNovamente;
        private System.Windows.Forms.Label lblSubStatus;
        private System.Windows.Forms.Timer timerSucesso;

        /// <summary>
        /// Stores the sale data, fills the title labels and hides the window before Load runs; the
        /// spinner timer starts here, so it ticks even while the form is hidden.
        /// </summary>
        public FormPagamento(double valor, MetodoPagamento metodo, int parcelas, string referencia, string caminhoRetorno, string portaLinhaComando = "")
        {
            InitializeComponent();

            _valorVenda = valor;
            _metodo = metodo;
            _parcelas = parcelas;
            // An empty reference becomes PDV plus the current minutes and seconds; at 14:07:34
            // that is PDV-0734.
            _referencia = string.IsNullOrEmpty(referencia) ? "PDV-" + DateTime.Now.ToString("mmss") : referencia;
            // An empty path puts retorno.json in the executable's folder.
            _caminhoRetorno = string.IsNullOrEmpty(caminhoRetorno) ? System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "retorno.json") : caminhoRetorno;
            _portaLinhaComando = (portaLinhaComando ?? "").Trim().ToUpper();
            _resultadoTransacao = new stPPPSTransactionResult();

            // N2 follows the current culture, so 1234.5 shows as R$ 1.234,50 under pt-BR.
            lblValor.Text = string.Format("R$ {0:N2}", _valorVenda);
            lblTituloMetodo.Text = string.Format("PAGAMENTO EM CARTÃO - {0}", _metodo.ToString().ToUpper());
            if (_parcelas > 1)
            {
                lblTituloMetodo.Text += string.Format(" ({0}X)", _parcelas);
            }

            // Minimized, fully transparent, borderless and zero-sized, so the window stays off
            // screen and out of the taskbar.
            this.ShowInTaskbar = false;
            this.WindowState = FormWindowState.Minimized;
            this.Opacity = 0;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Width = 0;
            this.Height = 0;

            // Animação giratória do scanner
            _timerAnimacao = new Timer();
            // 360 / 12 = 30 ticks of 30 ms, so one turn takes about 0.9 s; the modulo keeps the
            // angle in 0 to 359.
            _timerAnimacao.Interval = 30;
            _timerAnimacao.Tick += (s, e) => {
                _spinnerAngle = (_spinnerAngle + 12) % 360;
                panelStatusContainer.Invalidate();
            };
            _timerAnimacao.Start();
        }

        /// <summary>
        /// A Forms Timer ticks on the UI thread. It is started only from Load, so a new attempt
        /// through StartProcessoPagamento does not restart the two minutes.
        /// </summary>
        private void IniciarTimeoutGlobal()
        {
            _timerTimeoutGlobal = new Timer();
            _timerTimeoutGlobal.Interval = 120000; // 2 minutos globais de timeout
            _timerTimeoutGlobal.Tick += (s, e) => {
                _timerTimeoutGlobal.Stop();
                // Writes ERRO unless an outcome is already recorded; an approval arriving later
                // still overwrites it, because the approval path resets _transacaoFinalizada.
                SalvarRetornoFinal("ERRO", "Transação cancelada por inatividade. Excedeu o tempo limite de 2 minutos.", -1099);
                _ctsTransacao?.Cancel();
                try { PlugPagWrapper.UnloadDriverConnection(); } catch { }
                // While the reader holds the sale the window stays open; ExecutarTransacaoAsync
                // closes it when the reader answers.
                if (!_pagamentoEmCurso) Close();
            };
            _timerTimeoutGlobal.Start();
        }

        /// <summary>
        /// By Load the window handle exists, which the worker's Invoke calls need; the timeout
        /// starts before the port search, so the two minutes cover the search as well.
        /// </summary>
        private void FormPagamento_Load(object sender, EventArgs e)
        {
            this.Visible = false;
            IniciarTimeoutGlobal();
            StartProcessoPagamento();
        }

        /// <summary>
        /// Resets per-attempt state and starts the worker. If no reader is found, or an unexpected
        /// exception occurs, it writes ERRO and closes after 3 s.
        /// </summary>
        private void StartProcessoPagamento()
        {
            _ctsTransacao = new CancellationTokenSource();
            _transacaoFinalizada = false;
            btnTentarNovamente.Visible = false;
            btnCancelar.Text = "CANCELAR OPERAÇÃO";
            // Runs on the UI thread before Task.Run, since UpdateEstado touches controls.
            UpdateEstado(EstadoApp.Conectando, "Conectando ao leitor de cartão...");

            Task.Run(async () =>
            {
                try
                {
                    // Passo 1: Obter identificação da porta
                    bool conectado = await ObterConexaoMaquininhaAsync(_ctsTransacao.Token);

                    if (!conectado)
                    {
                        if (string.IsNullOrEmpty(_mensagemErroDetail))
                        {
                            _mensagemErroDetail = "Foi feita uma varredura inteligente em todas as portas COM ativas de COM2 a COM15, mas a maquininha não respondeu. Verifique se o dispositivo está ligado, emparelhado no Bluetooth e dentro do alcance.";
                        }
                        SalvarRetornoFinal("ERRO", _mensagemErroDetail, -1004);
                        // The pause runs on the worker thread; Close is then marshaled through
                        // Invoke because the form belongs to the UI thread.
                        await Task.Delay(3000);
                        this.Invoke((MethodInvoker)(() => Close()));
                        return;
                    }

                    // Passo 2: Executar transação nativa
                    await ExecutarTransacaoAsync(_ctsTransacao.Token);
                }
                catch (OperationCanceledException)
                {
                    SalvarRetornoFinal("CANCELADO", "Operação cancelada pelo operador.", 0);
                    this.Invoke((MethodInvoker)(() => Close()));
                }
                catch (Exception ex)
                {
                    SalvarRetornoFinal("ERRO", "Erro imprevisto na aplicação: " + ex.Message, -9999);
                    await Task.Delay(3000);
                    this.Invoke((MethodInvoker)(() => Close()));
                }
            });
        }

        /// <summary>
        /// Stops at the first port where InitBTConnection returns 0, leaves the driver connected
        /// there and stores the name in _portaAtiva; each port is tried at most once, through
        /// portasTestadas.
        /// </summary>
        private async Task<bool> ObterConexaoMaquininhaAsync(CancellationToken token)
        {
            // Ler porta de config.json como cache
            string configPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            string portaCacheada = "";
            if (System.IO.File.Exists(configPath))
            {
                try
                {
                    string conteudo = System.IO.File.ReadAllText(configPath);
                    // Plain text search, not JSON parsing: "com_port" with its quotes is 10
                    // characters long, so the search resumes right after the key and takes the
                    // text between the next two quotes; "com_port": " com5 " gives COM5. Any read
                    // error leaves the cache empty.
                    int indexPorta = conteudo.IndexOf("\"com_port\"");
                    if (indexPorta != -1)
                    {
                        int inicioAspas = conteudo.IndexOf("\"", indexPorta + 10);
                        if (inicioAspas != -1)
                        {
                            int fimAspas = conteudo.IndexOf("\"", inicioAspas + 1);
                            if (fimAspas != -1)
                            {
                                portaCacheada = conteudo.Substring(inicioAspas + 1, fimAspas - inicioAspas - 1).Trim().ToUpper();
                            }
                        }
                    }
                }
                catch { }
            }

            // Names are already trimmed and upper-cased, so com3 given as an argument matches COM3
            // in the sweep and is not tested twice.
            List<string> portasTestadas = new List<string>();

            // Prioridade: Argumento -port da linha de comando
            if (!string.IsNullOrEmpty(_portaLinhaComando))
            {
                this.Invoke((MethodInvoker)(() => {
                    lblPortaStatus.Text = "Porta COM: " + _portaLinhaComando + " (Args)";
                    lblStatus.Text = "Verificando maquininha na porta da linha de comando " + _portaLinhaComando + "...";
                }));

                if (await TestarPortaCOMAsync(_portaLinhaComando, token))
                {
                    _portaAtiva = _portaLinhaComando;
                    // A working command-line port replaces the whole content of config.json.
                    SalvarPortaNoCache(_portaLinhaComando);
                    return true;
                }
                portasTestadas.Add(_portaLinhaComando);
            }

            // Segundo: Tentar porta do config.json (cache)
            if (!string.IsNullOrEmpty(portaCacheada) && !portasTestadas.Contains(portaCacheada))
            {
                this.Invoke((MethodInvoker)(() => {
                    lblPortaStatus.Text = "Porta COM: " + portaCacheada + " (Cache)";
                    lblStatus.Text = "Verificando maquininha na porta cacheada " + portaCacheada + "...";
                }));

                if (await TestarPortaCOMAsync(portaCacheada, token))
                {
                    _portaAtiva = portaCacheada;
                    // Not written back, since this port already came from config.json.
                    return true;
                }
                portasTestadas.Add(portaCacheada);
            }

            // Terceiro: Varredura completa COM2 até COM15
            this.Invoke((MethodInvoker)(() =>
            {
                lblStatus.Text = "Iniciando varredura em portas COM...";
            }));

            List<string> portasParaTestar = new List<string>();
            // 14 names, COM2 through COM15; COM1 is never swept.
            for (int i = 2; i <= 15; i++)
            {
                portasParaTestar.Add("COM" + i.ToString());
            }

            foreach (string porta in portasParaTestar)
            {
                // Cancellation is checked here only, once per port, so a cancel during a test
                // waits for that test to end; the ERRO written afterwards is dropped if the cancel
                // already recorded CANCELADO.
                if (token.IsCancellationRequested) return false;
                if (portasTestadas.Contains(porta)) continue;

                this.Invoke((MethodInvoker)(() =>
                {
                    lblPortaStatus.Text = "Porta COM: Testando " + porta + "...";
                    lblStatus.Text = "Buscando maquininha na porta " + porta + "...";
                }));

                if (await TestarPortaCOMAsync(porta, token))
                {
                    _portaAtiva = porta;
                    SalvarPortaNoCache(porta);
                    return true;
                }
            }

            // Empty command-line or cache values show as () in this message.
            _mensagemErroDetail = "Varredura finalizada sem conexão. Nenhuma maquininha foi encontrada na porta de comando (" + _portaLinhaComando + "), cache (" + portaCacheada + ") ou varridas de COM2 a COM15.";
            return false;
        }

        private int ExtrairNumeroPorta(string porta)
        {
            string numeracao = "";
            foreach (char c in porta)
            {
                if (char.IsDigit(c)) numeracao += c;
            }
            int num;
            return int.TryParse(numeracao, out num) ? num : 0;
        }

        /// <summary>
        /// Unloads any earlier connection, waits 500 ms, sets the version name and opens the
        /// Bluetooth link; any exception counts as a failed port, and on success the link stays
        /// open.
        /// </summary>
        private async Task<bool> TestarPortaCOMAsync(string porta, CancellationToken token)
        {
            return await Task.Run(() =>
            {
                try
                {
                    PlugPagWrapper.UnloadDriverConnection();
                    Thread.Sleep(500);
                    PlugPagWrapper.SetVersionName("SistemaPDV", "1.0.0");
                    int ret = PlugPagWrapper.InitBTConnection(porta);
                    return ret == 0;
                }
                catch { }
                return false;
            });
        }

        /// <summary>
        /// Reopens the link on _portaAtiva from scratch, then runs SimplePaymentTransaction, which
        /// blocks the worker until the reader answers. Approval closes at once, codes in the listed
        /// set close after 3 s, and all other codes close at once as REJEITADO.
        /// </summary>
        private async Task ExecutarTransacaoAsync(CancellationToken token)
        {
            this.Invoke((MethodInvoker)(() =>
            {
                UpdateEstado(EstadoApp.Conectando, "Preparando maquininha para transação...");
                lblPortaStatus.Text = "Porta COM: " + _portaAtiva;
            }));

            // Converter valor para centavos (ex: R$ 10.50 -> "1050")
            long valorEmCentavos = (long)Math.Round(_valorVenda * 100);
            string valorFormatado = valorEmCentavos.ToString();

            int ret = await Task.Run(() =>
            {
                PlugPagWrapper.UnloadDriverConnection();
                Thread.Sleep(500);
                PlugPagWrapper.SetVersionName("SistemaPDV", "1.0.0");
                
                // Colocar na porta COM
                int retInit = PlugPagWrapper.InitBTConnection(_portaAtiva);
                // A failed reconnect returns its code without starting a payment or setting
                // _pagamentoEmCurso.
                if (retInit != 0)
                {
                    return retInit;
                }

                // Delay de estabilização do barramento Bluetooth RFCOMM
                Thread.Sleep(3000);

                // Enum values are cast to the ints the native call takes.
                int modalidade = (int)(_parcelas > 1 ? TipoParcelamento.ParceladoVendedor : TipoParcelamento.AVista);

                // From here on, cancel and timeout still write their result but leave the window
                // open.
                _pagamentoEmCurso = true;
                // _resultadoTransacao is filled through ref, so the UI-thread block below can read
                // NSU, brand and the other fields.
                return PlugPagWrapper.SimplePaymentTransaction(
                    (int)_metodo,
                    modalidade,
                    (uint)_parcelas,
                    valorFormatado,
                    _referencia,
                    ref _resultadoTransacao);
            });

            this.Invoke((MethodInvoker)(() =>
            {
                // The timeout tick also runs on the UI thread, so once this stops it, no timeout
                // can follow the reader's answer.
                _timerTimeoutGlobal?.Stop();
                _pagamentoEmCurso = false;
                if (ret == 0)
                {
                    UpdateEstado(EstadoApp.Aprovado, "Transação Aprovada!");
                    lblSubStatus.Text = "Código Autorização (NSU): " + _resultadoTransacao.hostNsu + "\nBandeira: " + _resultadoTransacao.cardBrand;
                    
                    _transacaoFinalizada = false; // aprovada na maquininha: vale mesmo após cancelamento ou timeout
                    SalvarRetornoFinal("APROVADO", "Transação realizada com sucesso.", 0);

                    Close();
                }
                else
                {
                    // Combines the return code with the message the reader put in the result.
                    string msg = PlugPagWrapper.ObterMensagemErro(ret, _resultadoTransacao.message);
                    // These codes get the technical-error screen and a delayed close; the status
                    // written is still ERRO, not REJEITADO.
                    bool isRetentavel = (ret == PlugPagWrapper.PPPS_BUFF_SIZE ||
                                         ret == PlugPagWrapper.PPPS_POS_NOT_READY ||
                                         ret == PlugPagWrapper.PPPS_TRANS_DENIED ||
                                         ret == -2004);

                    if (isRetentavel)
                    {
                        UpdateEstado(EstadoApp.Erro, "Erro Técnico na Conexão");
                        SalvarRetornoFinal("ERRO", msg, ret);
                        // Fechar automaticamente em caso de erro técnico (após 3s)
                        Timer timerErro = new Timer();
                        timerErro.Interval = 3000;
                        timerErro.Tick += (s, ev) => {
                            timerErro.Stop();
                            Close();
                        };
                        timerErro.Start();
                    }
                    else
                    {
                        UpdateEstado(EstadoApp.Erro, "Transação Rejeitada ou Cancelada");
                        SalvarRetornoFinal("REJEITADO", msg, ret);
                        Close();
                    }
                }
            }));
        }

        /// <summary>
        /// Must run on the UI thread. It sets the state, clears the sub-status, recolors the panels
        /// and the value label, and repaints the icon. Aprovado and Erro also relabel the cancel
        /// button, and BtnCancelar_Click then treats it as a plain close.
        /// </summary>
        private void UpdateEstado(EstadoApp estado, string mensagem)
        {
            _estadoAtual = estado;
            lblStatus.Text = mensagem;
            lblSubStatus.Text = "";

            switch (estado)
            {
                case EstadoApp.Conectando:
                    panelFundo.BackColor = Color.FromArgb(20, 32, 54); // Deep Blue Dark
                    panelHeader.BackColor = Color.FromArgb(12, 22, 38);
                    lblValor.ForeColor = Color.FromArgb(140, 140, 150);
                    break;
                case EstadoApp.AguardandoCartao:
                    panelFundo.BackColor = Color.FromArgb(30, 30, 36); // Dark base
                    panelHeader.BackColor = Color.FromArgb(20, 20, 24);
                    lblValor.ForeColor = Color.FromArgb(0, 181, 116);
                    break;
                case EstadoApp.Processando:
                    panelFundo.BackColor = Color.FromArgb(10, 92, 214);
                    panelHeader.BackColor = Color.FromArgb(6, 68, 161);
                    lblValor.ForeColor = Color.White;
                    break;
                case EstadoApp.Aprovado:
                    panelFundo.BackColor = Color.FromArgb(0, 168, 107);
                    panelHeader.BackColor = Color.FromArgb(0, 122, 77);
                    lblValor.ForeColor = Color.White;
                    btnCancelar.Text = "FECHAR TELA";
                    break;
                case EstadoApp.Erro:
                    panelFundo.BackColor = Color.FromArgb(217, 56, 56);
                    panelHeader.BackColor = Color.FromArgb(166, 38, 38);
                    lblValor.ForeColor = Color.White;
                    btnCancelar.Text = "FECHAR TELA";
                    break;
            }
            panelStatusContainer.Invalidate();
        }

        /// <summary>
        /// Writes config.json holding only the com_port key, in the shape
        /// ObterConexaoMaquininhaAsync reads back; write errors are ignored.
        /// </summary>
        private void SalvarPortaNoCache(string porta)
        {
            try
            {
                string caminhoConfig = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
                string conteudoConfig = "{\n  \"com_port\": \"" + porta + "\"\n}";
                System.IO.File.WriteAllText(caminhoConfig, conteudoConfig);
            }
            catch { }
        }

        /// <summary>
        /// Builds the JSON by hand. The message is escaped, with newlines turned into spaces and
        /// carriage returns dropped, so it stays on one line. Missing date or time fall back to
        /// now. The amount always uses a dot, so 10.5 becomes "10.50".
        /// </summary>
        private void SalvarRetornoFinal(string status, string mensagem, int codigoRetorno = 0)
        {
            if (_transacaoFinalizada) return;
            _transacaoFinalizada = true;

            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("{");
                sb.AppendLine("  \"status\": \"" + status + "\",");
                sb.AppendLine("  \"mensagem\": \"" + mensagem.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", "") + "\",");
                sb.AppendLine("  \"codigo_retorno\": " + codigoRetorno + ",");
                sb.AppendLine("  \"verificador\": 0,");
                sb.AppendLine("  \"nsu\": \"" + (_resultadoTransacao.hostNsu ?? "").Trim() + "\",");
                sb.AppendLine("  \"codigo_transacao\": \"" + (_resultadoTransacao.transactionCode ?? "").Trim() + "\",");
                sb.AppendLine("  \"bandeira_cartao\": \"" + (_resultadoTransacao.cardBrand ?? "").Trim() + "\",");
                sb.AppendLine("  \"cartao_holder\": \"" + (_resultadoTransacao.holder ?? "").Trim() + "\",");
                sb.AppendLine("  \"valor\": \"" + _valorVenda.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "\",");
                sb.AppendLine("  \"data\": \"" + (_resultadoTransacao.date ?? System.DateTime.Now.ToString("dd/MM/yyyy")).Trim() + "\",");
                sb.AppendLine("  \"hora\": \"" + (_resultadoTransacao.time ?? System.DateTime.Now.ToString("HH:mm:ss")).Trim() + "\",");
                sb.AppendLine("  \"porta_com\": \"" + _portaAtiva + "\"");
                sb.AppendLine("}");

                // Encoding.UTF8 puts a byte order mark at the start of the file.
                System.IO.File.WriteAllText(_caminhoRetorno, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
        }

        private void TimerSucesso_Tick(object sender, EventArgs e)
        {
            timerSucesso.Stop();
            this.Close();
        }

        /// <summary>
        /// In a final state it only closes. Otherwise it cancels the token, unloads the driver on a
        /// pool thread so the UI does not wait, and writes CANCELADO, which is ignored if an
        /// outcome is already recorded. It closes only when no payment is running on the reader.
        /// </summary>
        private void BtnCancelar_Click(object sender, EventArgs e)
        {
            if (_estadoAtual == EstadoApp.Aprovado || _estadoAtual == EstadoApp.Erro)
            {
                this.Close();
                return;
            }

            _ctsTransacao?.Cancel();
            Task.Run(() => {
                try { PlugPagWrapper.UnloadDriverConnection(); } catch { }
            });
            SalvarRetornoFinal("CANCELADO", "Venda cancelada pelo operador.", 0);
            if (!_pagamentoEmCurso) this.Close();
        }

        private void BtnTentarNovamente_Click(object sender, EventArgs e)
        {
            StartProcessoPagamento();
        }

        /// <summary>
        /// Only the left button starts a drag.
        /// </summary>
        private void PanelHeader_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ReleaseCapture();
                SendMessage(this.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }

        /// <summary>
        /// Inset by one pixel, so the 2-pixel pen is not clipped at the panel edges.
        /// </summary>
        private void PanelFundo_Paint(object sender, PaintEventArgs e)
        {
            using (Pen borderPen = new Pen(Color.FromArgb(60, 60, 70), 2))
            {
                e.Graphics.DrawRectangle(borderPen, 1, 1, panelFundo.Width - 2, panelFundo.Height - 2);
            }
        }

        /// <summary>
        /// Draws inside a 10-pixel inset; on the 140×140 panel this is a 120×120 circle. Conectando
        /// and Processando show a faint ring and a 90-degree arc starting at _spinnerAngle.
        /// </summary>
        private void PanelStatusContainer_Paint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int w = panelStatusContainer.Width;
            int h = panelStatusContainer.Height;
            int padding = 10;
            Rectangle rect = new Rectangle(padding, padding, w - padding * 2, h - padding * 2);

            switch (_estadoAtual)
            {
                case EstadoApp.Conectando:
                case EstadoApp.Processando:
                    using (Pen trackPen = new Pen(Color.FromArgb(40, 255, 255, 255), 6))
                    {
                        g.DrawEllipse(trackPen, rect);
                    }
                    using (Pen spinPen = new Pen(Color.White, 6))
                    {
                        spinPen.StartCap = LineCap.Round;
                        spinPen.EndCap = LineCap.Round;
                        g.DrawArc(spinPen, rect, _spinnerAngle, 90);
                    }
                    break;

                case EstadoApp.AguardandoCartao:
                    using (SolidBrush wifiBrush = new SolidBrush(Color.FromArgb(30, 255, 255, 255)))
                    {
                        g.FillEllipse(wifiBrush, rect);
                    }
                    using (Pen wifiPen = new Pen(Color.FromArgb(0, 181, 116), 4))
                    {
                        wifiPen.StartCap = LineCap.Round;
                        wifiPen.EndCap = LineCap.Round;
                        // Three arcs of radius 20, 30 and 40 around the center, each spanning -45
                        // to 45 degrees, so they open to the right.
                        g.DrawArc(wifiPen, w / 2 - 20, h / 2 - 20, 40, 40, -45, 90);
                        g.DrawArc(wifiPen, w / 2 - 30, h / 2 - 30, 60, 60, -45, 90);
                        g.DrawArc(wifiPen, w / 2 - 40, h / 2 - 40, 80, 80, -45, 90);
                    }
                    break;

                case EstadoApp.Aprovado:
                    using (SolidBrush checkBg = new SolidBrush(Color.White))
                    {
                        g.FillEllipse(checkBg, rect);
                    }
                    using (Pen checkPen = new Pen(Color.FromArgb(0, 168, 107), 8))
                    {
                        checkPen.StartCap = LineCap.Round;
                        checkPen.EndCap = LineCap.Round;
                        checkPen.LineJoin = LineJoin.Round;
                        // Points are fractions of the panel size; on 140×140 they are (44.8, 70),
                        // (63, 88.2) and (95.2, 49).
                        PointF[] lines = {
                            new PointF(w * 0.32f, h * 0.50f),
                            new PointF(w * 0.45f, h * 0.63f),
                            new PointF(w * 0.68f, h * 0.35f)
                        };
                        g.DrawLines(checkPen, lines);
                    }
                    break;

                case EstadoApp.Erro:
                    using (SolidBrush xBg = new SolidBrush(Color.White))
                    {
                        g.FillEllipse(xBg, rect);
                    }
                    using (Pen xPen = new Pen(Color.FromArgb(217, 56, 56), 8))
                    {
                        xPen.StartCap = LineCap.Round;
                        xPen.EndCap = LineCap.Round;
                        // The two strokes cross the middle from 35% to 65% of each side, 49 to 91
                        // pixels on the 140-pixel panel.
                        g.DrawLine(xPen, w * 0.35f, h * 0.35f, w * 0.65f, h * 0.65f);
                        g.DrawLine(xPen, w * 0.65f, h * 0.35f, w * 0.35f, h * 0.65f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on every close path: it unloads the driver, then waits 500 ms on the UI thread
        /// before closing continues, ignoring errors.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Encerrar serial do programa ao fechar
            try
            {
                PlugPagWrapper.UnloadDriverConnection();
                Thread.Sleep(500);
            }
            catch { }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a 460×560 borderless window: a header with the title and port label, then the
        /// amount, method title, icon panel, status texts and two buttons. The retry button starts
        /// hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.panelFundo = new System.Windows.Forms.Panel();
            this.lblSubStatus = new System.Windows.Forms.Label();
            this.btnCancelar = new System.Windows.Forms.Button();
            this.btnTentarNovamente = new System.Windows.Forms.Button();
            this.panelStatusContainer = new System.Windows.Forms.Panel();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblValor = new System.Windows.Forms.Label();
            this.lblTituloMetodo = new System.Windows.Forms.Label();
            this.panelHeader = new System.Windows.Forms.Panel();
            this.lblTituloApp = new System.Windows.Forms.Label();
            this.lblPortaStatus = new System.Windows.Forms.Label();
            this.timerSucesso = new System.Windows.Forms.Timer(this.components);
            this.panelFundo.SuspendLayout();
            this.panelHeader.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelFundo
            // 
            this.panelFundo.BackColor = System.Drawing.Color.FromArgb(30, 30, 36);
            this.panelFundo.Controls.Add(this.lblSubStatus);
            this.panelFundo.Controls.Add(this.btnCancelar);
            this.panelFundo.Controls.Add(this.btnTentarNovamente);
            this.panelFundo.Controls.Add(this.panelStatusContainer);
            this.panelFundo.Controls.Add(this.lblStatus);
            this.panelFundo.Controls.Add(this.lblValor);
            this.panelFundo.Controls.Add(this.lblTituloMetodo);
            this.panelFundo.Controls.Add(this.panelHeader);
            this.panelFundo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelFundo.Location = new System.Drawing.Point(0, 0);
            this.panelFundo.Name = "panelFundo";
            this.panelFundo.Size = new System.Drawing.Size(460, 560);
            this.panelFundo.TabIndex = 0;
            this.panelFundo.Paint += new System.Windows.Forms.PaintEventHandler(this.PanelFundo_Paint);
            // 
            // lblSubStatus
            // 
            this.lblSubStatus.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.lblSubStatus.ForeColor = System.Drawing.Color.FromArgb(160, 160, 170);
            this.lblSubStatus.Location = new System.Drawing.Point(20, 420);
            this.lblSubStatus.Name = "lblSubStatus";
            this.lblSubStatus.Size = new System.Drawing.Size(420, 60);
            this.lblSubStatus.TabIndex = 7;
            this.lblSubStatus.Text = "Status adicional...";
            this.lblSubStatus.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // btnCancelar
            // 
            this.btnCancelar.BackColor = System.Drawing.Color.FromArgb(50, 50, 58);
            this.btnCancelar.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnCancelar.FlatAppearance.BorderSize = 0;
            this.btnCancelar.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnCancelar.Font = new System.Drawing.Font("Segoe UI Semibold", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.btnCancelar.ForeColor = System.Drawing.Color.White;
            this.btnCancelar.Location = new System.Drawing.Point(30, 490);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.Size = new System.Drawing.Size(400, 45);
            this.btnCancelar.TabIndex = 6;
            this.btnCancelar.Text = "CANCELAR OPERAÇÃO";
            this.btnCancelar.UseVisualStyleBackColor = false;
            this.btnCancelar.Click += new System.EventHandler(this.BtnCancelar_Click);
            // 
            // btnTentarNovamente
            // 
            this.btnTentarNovamente.BackColor = System.Drawing.Color.FromArgb(0, 181, 116);
            this.btnTentarNovamente.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnTentarNovamente.FlatAppearance.BorderSize = 0;
            this.btnTentarNovamente.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnTentarNovamente.Font = new System.Drawing.Font("Segoe UI Semibold", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.btnTentarNovamente.ForeColor = System.Drawing.Color.White;
            this.btnTentarNovamente.Location = new System.Drawing.Point(30, 435);
            this.btnTentarNovamente.Name = "btnTentarNovamente";
            this.btnTentarNovamente.Size = new System.Drawing.Size(400, 45);
            this.btnTentarNovamente.TabIndex = 5;
            this.btnTentarNovamente.Text = "TENTAR NOVAMENTE";
            this.btnTentarNovamente.UseVisualStyleBackColor = false;
            this.btnTentarNovamente.Visible = false;
            this.btnTentarNovamente.Click += new System.EventHandler(this.BtnTentarNovamente_Click);
            // 
            // panelStatusContainer
            // 
            this.panelStatusContainer.Location = new System.Drawing.Point(160, 160);
            this.panelStatusContainer.Name = "panelStatusContainer";
            this.panelStatusContainer.Size = new System.Drawing.Size(140, 140);
            this.panelStatusContainer.TabIndex = 4;
            this.panelStatusContainer.Paint += new System.Windows.Forms.PaintEventHandler(this.PanelStatusContainer_Paint);
            // 
            // lblStatus
            // 
            this.lblStatus.Font = new System.Drawing.Font("Segoe UI Semibold", 14F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblStatus.ForeColor = System.Drawing.Color.White;
            this.lblStatus.Location = new System.Drawing.Point(20, 315);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(420, 95);
            this.lblStatus.TabIndex = 3;
            this.lblStatus.Text = "Iniciando transação...";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblValor
            // 
            this.lblValor.Font = new System.Drawing.Font("Segoe UI", 36F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblValor.ForeColor = System.Drawing.Color.FromArgb(0, 181, 116);
            this.lblValor.Location = new System.Drawing.Point(20, 90);
            this.lblValor.Name = "lblValor";
            this.lblValor.Size = new System.Drawing.Size(420, 65);
            this.lblValor.TabIndex = 2;
            this.lblValor.Text = "R$ 0,00";
            this.lblValor.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblTituloMetodo
            // 
            this.lblTituloMetodo.Font = new System.Drawing.Font("Segoe UI Semibold", 10F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblTituloMetodo.ForeColor = System.Drawing.Color.FromArgb(140, 140, 150);
            this.lblTituloMetodo.Location = new System.Drawing.Point(20, 70);
            this.lblTituloMetodo.Name = "lblTituloMetodo";
            this.lblTituloMetodo.Size = new System.Drawing.Size(420, 20);
            this.lblTituloMetodo.TabIndex = 1;
            this.lblTituloMetodo.Text = "PAGAMENTO EM CARTÃO";
            this.lblTituloMetodo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // panelHeader
            // 
            this.panelHeader.BackColor = System.Drawing.Color.FromArgb(20, 20, 24);
            this.panelHeader.Controls.Add(this.lblTituloApp);
            this.panelHeader.Controls.Add(this.lblPortaStatus);
            this.panelHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelHeader.Location = new System.Drawing.Point(0, 0);
            this.panelHeader.Name = "panelHeader";
            this.panelHeader.Size = new System.Drawing.Size(460, 50);
            this.panelHeader.TabIndex = 0;
            this.panelHeader.MouseDown += new System.Windows.Forms.MouseEventHandler(this.PanelHeader_MouseDown);
            // 
            // lblTituloApp
            // 
            this.lblTituloApp.AutoSize = true;
            this.lblTituloApp.Font = new System.Drawing.Font("Segoe UI Semibold", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblTituloApp.ForeColor = System.Drawing.Color.White;
            this.lblTituloApp.Location = new System.Drawing.Point(20, 14);
            this.lblTituloApp.Name = "lblTituloApp";
            this.lblTituloApp.Size = new System.Drawing.Size(193, 21);
            this.lblTituloApp.TabIndex = 1;
            this.lblTituloApp.Text = "PagSeguro Moderninha 2";
            // 
            // lblPortaStatus
            // 
            this.lblPortaStatus.Font = new System.Drawing.Font("Segoe UI Semibold", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            this.lblPortaStatus.ForeColor = System.Drawing.Color.FromArgb(140, 140, 150);
            this.lblPortaStatus.Location = new System.Drawing.Point(250, 17);
            this.lblPortaStatus.Name = "lblPortaStatus";
            this.lblPortaStatus.Size = new System.Drawing.Size(190, 20);
            this.lblPortaStatus.TabIndex = 0;
            this.lblPortaStatus.Text = "Porta COM: Buscando...";
            this.lblPortaStatus.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // timerSucesso
            // 
            this.timerSucesso.Interval = 3000;
            this.timerSucesso.Tick += new System.EventHandler(this.TimerSucesso_Tick);
            // 
            // FormPagamento
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(460, 560);
            this.Controls.Add(this.panelFundo);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FormPagamento";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Pagamento PagSeguro";
            this.Load += new System.EventHandler(this.FormPagamento_Load);
            this.panelFundo.ResumeLayout(false);
            this.panelHeader.ResumeLayout(false);
            this.panelHeader.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Each value picks colors in UpdateEstado and an icon in PanelStatusContainer_Paint.
        /// </summary>
        private enum EstadoApp
        {
            Conectando,
            AguardandoCartao,
            Processando,
            Aprovado,
            Erro
        }
    }
}
