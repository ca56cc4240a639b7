/*
 * kernel32 の代わり (Windows 以外で clsINI を動かすためのもの)
 *
 * Mono には kernel32 が無いため、clsINI が呼ぶ二つの関数だけをここに置く。
 *   GetPrivateProfileStringW / WritePrivateProfileStringW
 * 文字列は UTF-16 で受け取り、設定ファイルは UTF-8 の「[section]」「key=value」の行で読み書きする。
 * ビルド時に gcc で libkernel32.so として .exe の横に作られる。
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;

static const WCHAR empty_w[1] = { 0 };

//UTF-16 を UTF-8 に変換(呼び出し側で free する)
static char *to_utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;

    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];

        //サロゲートペア
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }

        if (c < 0x80) { *p++ = (char)c; }
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

//UTF-8 を UTF-16 に変換して size - 1 文字までを ret に入れ、入れた文字数を返す
static int from_utf8(const char *s, size_t len, WCHAR *ret, int size)
{
    int n = 0;
    for (size_t i = 0; i < len && n < size - 1; )
    {
        unsigned char b = (unsigned char)s[i];
        int extra = b >= 0xF0 ? 3 : b >= 0xE0 ? 2 : b >= 0xC0 ? 1 : 0;
        uint32_t c = extra ? b & (0x3F >> extra) : b;
        for (i++; extra > 0 && i < len; extra--, i++)
        {
            c = c << 6 | ((unsigned char)s[i] & 0x3F);
        }

        if (c >= 0x10000 && n < size - 2)
        {
            ret[n++] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
            ret[n++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        }
        else if (c < 0x10000)
        {
            ret[n++] = (WCHAR)c;
        }
        else
        {
            break;
        }
    }
    if (size > 0) ret[n] = 0;
    return n;
}

//ファイル全体を読み込む(無ければ NULL)
static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL) return NULL;

    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);

    char *text = malloc(size + 1);
    size = (long)fread(text, 1, size, f);
    text[size] = 0;
    fclose(f);
    return text;
}

//行の前後の空白を除いた範囲
static void trim(const char **p, size_t *len)
{
    while (*len > 0 && (**p == ' ' || **p == '\t')) { (*p)++; (*len)--; }
    while (*len > 0 && ((*p)[*len - 1] == ' ' || (*p)[*len - 1] == '\t' || (*p)[*len - 1] == '\r')) (*len)--;
}

//セクション見出しなら 1(name と一致)か 0(別のセクション)、見出しでなければ -1
static int is_section(const char *line, size_t len, const char *name)
{
    trim(&line, &len);
    if (len < 2 || line[0] != '[' || line[len - 1] != ']') return -1;
    return len - 2 == strlen(name) && strncasecmp(line + 1, name, len - 2) == 0;
}

//「key=value」の行なら value の位置と長さを返す
static const char *key_value(const char *line, size_t len, const char *key, size_t *vlen)
{
    trim(&line, &len);
    const char *eq = memchr(line, '=', len);
    if (eq == NULL) return NULL;

    const char *k = line, *v = eq + 1;
    size_t klen = (size_t)(eq - line), l = len - klen - 1;
    trim(&k, &klen);
    if (klen != strlen(key) || strncasecmp(k, key, klen) != 0) return NULL;

    trim(&v, &l);
    *vlen = l;
    return v;
}

//iniファイルから読み出し(無ければ defaultValue)
int GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *defaultValue, WCHAR *returnValue, int size, const WCHAR *filePath)
{
    char *path = to_utf8(filePath), *sec = to_utf8(section), *k = to_utf8(key);
    char *def = to_utf8(defaultValue ? defaultValue : empty_w);
    char *text = read_all(path);

    const char *value = def;
    size_t vlen = strlen(def);

    int in_section = 0;
    for (char *line = text; line != NULL && *line; )
    {
        size_t len = strcspn(line, "\n");
        int s = is_section(line, len, sec);
        const char *v;
        if (s >= 0)
        {
            in_section = s;
        }
        else if (in_section && (v = key_value(line, len, k, &vlen)) != NULL)
        {
            value = v;
            break;
        }
        line += len + (line[len] == '\n');
    }

    int n = from_utf8(value, vlen, returnValue, size);

    free(path); free(sec); free(k); free(def); free(text);
    return n;
}

//iniファイルに保存(キーがあれば値を置き換え、無ければセクションの末尾に加える)
long WritePrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *value, const WCHAR *filePath)
{
    char *path = to_utf8(filePath), *sec = to_utf8(section), *k = to_utf8(key), *v = to_utf8(value ? value : empty_w);
    char *text = read_all(path);
    FILE *f = fopen(path, "wb");
    int in_section = 0, found = 0, done = 0;
    size_t vlen;

    for (char *line = text; f != NULL && line != NULL && *line; )
    {
        size_t len = strcspn(line, "\n");
        int s = is_section(line, len, sec);
        if (s >= 0)
        {
            //セクションの終わりまでにキーが無かった
            if (in_section && !done)
            {
                fprintf(f, "%s=%s\n", k, v);
                done = 1;
            }
            in_section = s;
            found |= s;
        }
        else if (in_section && !done && key_value(line, len, k, &vlen) != NULL)
        {
            fprintf(f, "%s=%s\n", k, v);
            done = 1;
            line += len + (line[len] == '\n');
            continue;
        }
        fwrite(line, 1, len, f);
        fputc('\n', f);
        line += len + (line[len] == '\n');
    }

    if (f != NULL && !done)
    {
        if (!found) fprintf(f, "[%s]\n", sec);
        fprintf(f, "%s=%s\n", k, v);
    }

    int ok = f != NULL && fclose(f) == 0;
    free(path); free(sec); free(k); free(v); free(text);
    return ok;
}
