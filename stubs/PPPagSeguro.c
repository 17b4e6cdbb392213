/*
 * Stand-in do PPPagSeguro.dll da PagSeguro: simula uma maquininha Moderninha pareada
 * por Bluetooth, para máquinas sem a maquininha. Não é o driver real.
 *
 * Configuração por variáveis de ambiente:
 *   PPPAGSEGURO_PORTA   porta COM em que a maquininha está pareada (ex: COM7)
 *   PPPAGSEGURO_CARTAO  cartão apresentado: "BANDEIRA NUMERO SALDO" (SALDO em centavos);
 *                       sem ele, o pagamento espera até UnloadDriverConnection
 *   PPPAGSEGURO_MEMORIA arquivo em que a maquininha guarda a última transação aprovada
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <time.h>
#include <unistd.h>
#include <sys/time.h>

#define PPPS_POS_NOT_READY            -1003
#define PPPS_TRANS_DENIED             -1004
#define PPPS_INV_AMOUNT_PARAM         -1006
#define PPPS_INV_USER_REF_PARAM       -1008
#define PPPS_INV_FORMAT_AMOUNT_PARAM  -1012
#define PPPS_INV_LEN_USER_REF_PARAM   -1013
#define PPPS_INV_APP_NAME_PARAM       -1015
#define PPPS_INV_APP_VERSION_PARAM    -1016
#define PPPS_APP_NAME_VERSION_NOT_SET -1017
#define PPPS_TRANS_NODATA             -1018
#define PPPS_COMMUNICATION_ERROR      -1019

#pragma pack(push, 1)
typedef struct
{
    char rawBuffer[65543];
    char message[1024];
    char transactionCode[33];
    char date[11];
    char time[9];
    char hostNsu[13];
    char cardBrand[31];
    char bin[7];
    char holder[5];
    char userReference[11];
    char terminalSerialNumber[66];
} stPPPSTransactionResult;
#pragma pack(pop)

static volatile int conectado = 0;
static char nomeApp[128] = "";
static char versaoApp[128] = "";
static stPPPSTransactionResult ultima;
static int temUltima = 0;
static unsigned long long ultimoNsu = 0;

static void copiar(char *destino, size_t tamanho, const char *origem)
{
    snprintf(destino, tamanho, "%s", origem);
}

static int carregarUltima(stPPPSTransactionResult *r)
{
    const char *arquivo = getenv("PPPAGSEGURO_MEMORIA");
    if (arquivo && *arquivo)
    {
        FILE *f = fopen(arquivo, "rb");
        if (!f) return 0;
        int lidos = (int)fread(r, sizeof *r, 1, f);
        fclose(f);
        return lidos == 1;
    }
    if (temUltima) *r = ultima;
    return temUltima;
}

static void guardarUltima(const stPPPSTransactionResult *r)
{
    const char *arquivo = getenv("PPPAGSEGURO_MEMORIA");
    ultima = *r;
    temUltima = 1;
    if (arquivo && *arquivo)
    {
        FILE *f = fopen(arquivo, "wb");
        if (f)
        {
            fwrite(r, sizeof *r, 1, f);
            fclose(f);
        }
    }
}

static void esquecerUltima(void)
{
    const char *arquivo = getenv("PPPAGSEGURO_MEMORIA");
    temUltima = 0;
    if (arquivo && *arquivo) remove(arquivo);
}

const char *GetVersionLib(void)
{
    return "PPPagSeguro stand-in (simulador de Moderninha) 1.0.0";
}

int InitBTConnection(const char *comport)
{
    const char *porta = getenv("PPPAGSEGURO_PORTA");
    if (!comport || !porta || strcmp(comport, porta) != 0) return PPPS_COMMUNICATION_ERROR;
    conectado = 1;
    return 0;
}

int SetVersionName(const char *appName, const char *version)
{
    if (!appName || !*appName) return PPPS_INV_APP_NAME_PARAM;
    if (!version || !*version) return PPPS_INV_APP_VERSION_PARAM;
    copiar(nomeApp, sizeof nomeApp, appName);
    copiar(versaoApp, sizeof versaoApp, version);
    return 0;
}

void UnloadDriverConnection(void)
{
    conectado = 0;
}

int SimplePaymentTransaction(int paymentMethod, int installmentType, unsigned int installments,
                             const char *amount, const char *userreference, stPPPSTransactionResult *r)
{
    static const char *metodos[] = { "?", "CREDITO", "DEBITO", "VOUCHER" };
    char bandeira[31] = "", numero[64] = "";
    long long saldo = 0, centavos;
    const char *p;

    if (!conectado) return PPPS_POS_NOT_READY;
    if (!*nomeApp || !*versaoApp) return PPPS_APP_NAME_VERSION_NOT_SET;
    if (!amount || !*amount) return PPPS_INV_FORMAT_AMOUNT_PARAM;
    for (p = amount; *p; p++)
        if (!isdigit((unsigned char)*p)) return PPPS_INV_FORMAT_AMOUNT_PARAM;
    centavos = atoll(amount);
    if (centavos < 100) return PPPS_INV_AMOUNT_PARAM;
    if (!userreference) return PPPS_INV_USER_REF_PARAM;
    if (strlen(userreference) > 10) return PPPS_INV_LEN_USER_REF_PARAM;

    const char *cartao = getenv("PPPAGSEGURO_CARTAO");
    if (!cartao || sscanf(cartao, "%30s %63s %lld", bandeira, numero, &saldo) != 3)
    {
        /* Nenhum cartão aproximado: espera até a conexão ser encerrada */
        while (conectado) usleep(100000);
        return PPPS_COMMUNICATION_ERROR;
    }

    const char *metodo = metodos[paymentMethod >= 1 && paymentMethod <= 3 ? paymentMethod : 0];
    fprintf(stderr, "[Moderninha] %s %ux (tipo %d) R$ %lld,%02lld: ", metodo, installments, installmentType,
            centavos / 100, centavos % 100);
    if (centavos > saldo)
    {
        fprintf(stderr, "NEGADA\n");
        copiar(r->message, sizeof r->message, "TRANSACAO NEGADA: SALDO INSUFICIENTE");
        return PPPS_TRANS_DENIED;
    }
    fprintf(stderr, "APROVADA\n");

    struct timeval agora;
    gettimeofday(&agora, NULL);
    unsigned long long nsu = ((unsigned long long)agora.tv_sec * 1000 + agora.tv_usec / 1000) % 1000000000000ULL;
    if (nsu <= ultimoNsu) nsu = ultimoNsu + 1;
    ultimoNsu = nsu;
    struct tm local;
    localtime_r(&agora.tv_sec, &local);

    memset(r, 0, sizeof *r);
    copiar(r->message, sizeof r->message, "TRANSACAO APROVADA");
    snprintf(r->transactionCode, sizeof r->transactionCode, "%08X%012llu", (unsigned)getpid(), nsu);
    strftime(r->date, sizeof r->date, "%d/%m/%Y", &local);
    strftime(r->time, sizeof r->time, "%H:%M:%S", &local);
    snprintf(r->hostNsu, sizeof r->hostNsu, "%012llu", nsu);
    copiar(r->cardBrand, sizeof r->cardBrand, bandeira);
    copiar(r->bin, sizeof r->bin, numero);
    copiar(r->holder, sizeof r->holder, strlen(numero) > 4 ? numero + strlen(numero) - 4 : numero);
    copiar(r->userReference, sizeof r->userReference, userreference);
    copiar(r->terminalSerialNumber, sizeof r->terminalSerialNumber, "SIMULADOR-MODERNINHA-0001");
    guardarUltima(r);
    return 0;
}

int CancelTransaction(stPPPSTransactionResult *r)
{
    if (!conectado) return PPPS_POS_NOT_READY;
    if (!carregarUltima(r)) return PPPS_TRANS_NODATA;
    copiar(r->message, sizeof r->message, "TRANSACAO CANCELADA");
    esquecerUltima();
    return 0;
}

int GetLastApprovedTransactionStatus(stPPPSTransactionResult *r)
{
    if (!conectado) return PPPS_POS_NOT_READY;
    return carregarUltima(r) ? 0 : PPPS_TRANS_NODATA;
}
