/*
 * Stand-in das duas chamadas de INI do kernel32 do Windows que a classe IniFile declara
 * (GetPrivateProfileString e WritePrivateProfileString), para rodar fora do Windows.
 * Seções e chaves sem diferença de maiúsculas; valores sem os brancos das pontas.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef struct
{
    const char *linha, *fimLinha, *valor, *fimValor, *fimSecao;
    int achouSecao;
} Busca;

static char *lerArquivo(const char *caminho)
{
    FILE *f = fopen(caminho, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long tamanho = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *texto = malloc(tamanho + 1);
    texto[fread(texto, 1, tamanho, f)] = 0;
    fclose(f);
    return texto;
}

static void aparar(const char **ini, const char **fim)
{
    while (*ini < *fim && isspace((unsigned char)**ini)) (*ini)++;
    while (*fim > *ini && isspace((unsigned char)(*fim)[-1])) (*fim)--;
}

static int igual(const char *ini, const char *fim, const char *nome)
{
    size_t n = strlen(nome);
    return (size_t)(fim - ini) == n && strncasecmp(ini, nome, n) == 0;
}

/* Acha a linha da chave na seção e onde a seção termina (depois da sua última linha não vazia) */
static Busca buscar(const char *texto, const char *secao, const char *chave)
{
    Busca b = { 0 };
    int naSecao = 0;
    const char *p = texto;
    while (*p)
    {
        const char *fimLinha = strchr(p, '\n');
        fimLinha = fimLinha ? fimLinha + 1 : p + strlen(p);
        const char *ini = p, *fim = fimLinha;
        aparar(&ini, &fim);
        if (ini < fim && *ini == '[')
        {
            const char *nome = ini + 1, *fimNome = memchr(ini, ']', fim - ini);
            if (!fimNome) fimNome = fim;
            aparar(&nome, &fimNome);
            naSecao = igual(nome, fimNome, secao);
            if (naSecao && !b.achouSecao)
            {
                b.achouSecao = 1;
                b.fimSecao = fimLinha;
            }
        }
        else if (naSecao && ini < fim)
        {
            const char *sinal = memchr(ini, '=', fim - ini), *fimChave = sinal;
            b.fimSecao = fimLinha;
            if (sinal && !b.linha)
            {
                aparar(&ini, &fimChave);
                if (igual(ini, fimChave, chave))
                {
                    b.linha = p;
                    b.fimLinha = fimLinha;
                    b.valor = sinal + 1;
                    b.fimValor = fim;
                    aparar(&b.valor, &b.fimValor);
                }
            }
        }
        p = fimLinha;
    }
    return b;
}

unsigned int GetPrivateProfileString(const char *secao, const char *chave, const char *padrao,
                                     char *retorno, unsigned int tamanho, const char *arquivo)
{
    char *texto = lerArquivo(arquivo);
    const char *valor = padrao ? padrao : "", *fimValor = valor + strlen(valor);
    Busca b;
    if (texto && (b = buscar(texto, secao, chave)).linha)
    {
        valor = b.valor;
        fimValor = b.fimValor;
    }
    size_t n = fimValor - valor;
    if (tamanho == 0) n = 0;
    else
    {
        if (n > tamanho - 1) n = tamanho - 1;
        memcpy(retorno, valor, n);
        retorno[n] = 0;
    }
    free(texto);
    return (unsigned int)n;
}

long WritePrivateProfileString(const char *secao, const char *chave, const char *valor, const char *arquivo)
{
    char *texto = lerArquivo(arquivo);
    const char *t = texto ? texto : "";
    const char *quebra = strstr(t, "\r\n") ? "\r\n" : "\n";
    Busca b = buscar(t, secao, chave);
    FILE *f = fopen(arquivo, "wb");
    if (!f)
    {
        free(texto);
        return 0;
    }
    if (b.linha)
    {
        fwrite(t, 1, b.linha - t, f);
        fprintf(f, "%s=%s%s%s", chave, valor, quebra, b.fimLinha);
    }
    else if (b.achouSecao)
    {
        fwrite(t, 1, b.fimSecao - t, f);
        fprintf(f, "%s%s=%s%s%s", b.fimSecao[-1] != '\n' ? quebra : "", chave, valor, quebra, b.fimSecao);
    }
    else
    {
        fprintf(f, "%s%s[%s]%s%s=%s%s", t, *t && t[strlen(t) - 1] != '\n' ? quebra : "", secao, quebra, chave, valor, quebra);
    }
    fclose(f);
    free(texto);
    return 1;
}
