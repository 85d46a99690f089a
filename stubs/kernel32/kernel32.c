/*
 * Stand-in for the three INI-file calls of Windows' kernel32.dll that IniFile imports, for
 * machines without Windows: GetPrivateProfileStringW (UTF-16 strings), WritePrivateProfileString
 * and WritePrivateProfileSection (UTF-8 strings). Mono maps kernel32.dll to this library through
 * DeploymentCommon.dll.config. Section and key names compare without case, as on Windows.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;

/* The file as its lines, without line endings. */
typedef struct
{
    char **lines;
    int count;
} Ini;

static void IniLoad(Ini *ini, const char *path)
{
    ini->lines = NULL;
    ini->count = 0;
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return;
    char *line = NULL;
    size_t capacity = 0;
    ssize_t n;
    while ((n = getline(&line, &capacity, f)) >= 0)
    {
        while (n > 0 && (line[n - 1] == '\n' || line[n - 1] == '\r'))
            line[--n] = '\0';
        ini->lines = realloc(ini->lines, (ini->count + 1) * sizeof(char *));
        ini->lines[ini->count++] = strdup(line);
    }
    free(line);
    fclose(f);
}

static uint32_t IniSave(const Ini *ini, const char *path)
{
    FILE *f = fopen(path, "wb");
    if (f == NULL)
        return 0;
    for (int i = 0; i < ini->count; i++)
        fprintf(f, "%s\r\n", ini->lines[i]);
    return fclose(f) == 0;
}

static void IniFree(Ini *ini)
{
    for (int i = 0; i < ini->count; i++)
        free(ini->lines[i]);
    free(ini->lines);
}

static void IniInsert(Ini *ini, int index, char *line)
{
    ini->lines = realloc(ini->lines, (ini->count + 1) * sizeof(char *));
    memmove(ini->lines + index + 1, ini->lines + index, (ini->count - index) * sizeof(char *));
    ini->lines[index] = line;
    ini->count++;
}

static void IniRemove(Ini *ini, int index)
{
    free(ini->lines[index]);
    memmove(ini->lines + index, ini->lines + index + 1, (ini->count - index - 1) * sizeof(char *));
    ini->count--;
}

static char *Format(const char *format, ...)
{
    char *line;
    va_list args;
    va_start(args, format);
    if (vasprintf(&line, format, args) < 0)
        line = NULL;
    va_end(args);
    return line;
}

static const char *Trim(const char *s, size_t length, size_t *trimmedLength)
{
    while (length > 0 && isspace((unsigned char)*s))
    {
        s++;
        length--;
    }
    while (length > 0 && isspace((unsigned char)s[length - 1]))
        length--;
    *trimmedLength = length;
    return s;
}

/* "[name]" gives the name; any other line gives NULL. */
static const char *SectionName(const char *line, size_t *length)
{
    size_t n;
    const char *s = Trim(line, strlen(line), &n);
    const char *end = memchr(s, ']', n);
    if (n == 0 || s[0] != '[' || end == NULL)
        return NULL;
    return Trim(s + 1, end - s - 1, length);
}

/* "key=value" gives the key and the value; a comment or a line without '=' gives NULL. */
static const char *KeyName(const char *line, size_t *length, const char **value, size_t *valueLength)
{
    const char *equals = strchr(line, '=');
    if (equals == NULL || line[strspn(line, " \t")] == ';')
        return NULL;
    *value = Trim(equals + 1, strlen(equals + 1), valueLength);
    return Trim(line, equals - line, length);
}

static int NameIs(const char *s, size_t length, const char *name)
{
    return strlen(name) == length && strncasecmp(s, name, length) == 0;
}

/* The index of the section's header, or -1; *end is the index past its last line. */
static int FindSection(const Ini *ini, const char *section, int *end)
{
    size_t n;
    for (int i = 0; i < ini->count; i++)
    {
        const char *name = SectionName(ini->lines[i], &n);
        if (name != NULL && NameIs(name, n, section))
        {
            for (*end = i + 1; *end < ini->count && SectionName(ini->lines[*end], &n) == NULL; (*end)++)
                ;
            return i;
        }
    }
    return -1;
}

static int FindKey(const Ini *ini, int header, int end, const char *key, const char **value, size_t *valueLength)
{
    size_t n;
    for (int i = header + 1; i < end; i++)
    {
        const char *name = KeyName(ini->lines[i], &n, value, valueLength);
        if (name != NULL && NameIs(name, n, key))
            return i;
    }
    return -1;
}

static char *ToUtf8(const WCHAR *w)
{
    if (w == NULL)
        return NULL;
    size_t length = 0;
    while (w[length] != 0)
        length++;
    char *s = malloc(length * 3 + 1), *p = s;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = c;
        else if (c < 0x800)
        {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        }
        else if (c < 0x10000)
        {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
        else
        {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = '\0';
    return s;
}

/* Appends length bytes of UTF-8 to *out as UTF-16, growing it as needed. */
static void AppendUtf16(WCHAR **out, size_t *outLength, const char *s, size_t length)
{
    *out = realloc(*out, (*outLength + length + 1) * sizeof(WCHAR));
    for (size_t i = 0; i < length;)
    {
        unsigned char b = s[i];
        int extra = b >= 0xF0 ? 3 : b >= 0xE0 ? 2 : b >= 0xC0 ? 1 : 0;
        uint32_t c = extra == 0 ? b : b & (0x3F >> extra);
        for (i++; extra > 0 && i < length; extra--, i++)
            c = c << 6 | (s[i] & 0x3F);
        if (c >= 0x10000)
        {
            (*out)[(*outLength)++] = 0xD800 + ((c - 0x10000) >> 10);
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        (*out)[(*outLength)++] = c;
    }
}

/*
 * A key's value, or the default when the file, section or key is missing. With a null key the
 * section's key names, with a null section the section names: each ends in '\0', the list in a
 * second '\0'. Returns the characters copied without the last '\0'; a cut value gives nSize-1, a
 * cut list nSize-2.
 */
uint32_t GetPrivateProfileStringW(const WCHAR *lpAppName, const WCHAR *lpKeyName, const WCHAR *lpDefault, WCHAR *lpReturnedString, uint32_t nSize, const WCHAR *lpFileName)
{
    char *section = ToUtf8(lpAppName), *key = ToUtf8(lpKeyName), *fallback = ToUtf8(lpDefault), *path = ToUtf8(lpFileName);
    WCHAR *result = NULL;
    size_t length = 0, n, valueLength;
    const char *name, *value = NULL;
    int isList = section == NULL || key == NULL, end, header = -1;
    Ini ini;
    IniLoad(&ini, path);
    if (section != NULL)
        header = FindSection(&ini, section, &end);

    if (isList)
    {
        for (int i = header + 1; i < (section == NULL ? ini.count : header >= 0 ? end : 0); i++)
        {
            name = section == NULL ? SectionName(ini.lines[i], &n) : KeyName(ini.lines[i], &n, &value, &valueLength);
            if (name != NULL)
            {
                AppendUtf16(&result, &length, name, n);
                AppendUtf16(&result, &length, "", 1);
            }
        }
    }
    else
    {
        if (header < 0 || FindKey(&ini, header, end, key, &value, &n) < 0)
            value = Trim(fallback != NULL ? fallback : "", fallback != NULL ? strlen(fallback) : 0, &n);
        if (n >= 2 && (value[0] == '"' || value[0] == '\'') && value[n - 1] == value[0])
        {
            value++;
            n -= 2;
        }
        AppendUtf16(&result, &length, value, n);
    }

    uint32_t copied = 0;
    if (nSize > (uint32_t)isList)
    {
        copied = length < nSize ? length : nSize - 1 - isList;
        memcpy(lpReturnedString, result, copied * sizeof(WCHAR));
        lpReturnedString[copied] = 0;
        if (isList && length >= nSize)
            lpReturnedString[copied + 1] = 0;
    }
    IniFree(&ini);
    free(result);
    free(section);
    free(key);
    free(fallback);
    free(path);
    return copied;
}

/* Writes a key, creating the file and the section as needed; a null value deletes the key and a
   null key the whole section. */
uint32_t WritePrivateProfileString(const char *lpAppName, const char *lpKeyName, const char *lpString, const char *lpFileName)
{
    const char *value;
    size_t n;
    int end, line;
    Ini ini;
    if (lpAppName == NULL)
        return 0;
    IniLoad(&ini, lpFileName);
    int header = FindSection(&ini, lpAppName, &end);
    if (header >= 0 && lpKeyName == NULL)
    {
        while (end-- > header)
            IniRemove(&ini, header);
    }
    else if (lpKeyName != NULL && header >= 0 && (line = FindKey(&ini, header, end, lpKeyName, &value, &n)) >= 0)
    {
        IniRemove(&ini, line);
        if (lpString != NULL)
            IniInsert(&ini, line, Format("%s=%s", lpKeyName, lpString));
    }
    else if (lpKeyName != NULL && lpString != NULL)
    {
        if (header < 0)
        {
            header = end = ini.count;
            IniInsert(&ini, end++, Format("[%s]", lpAppName));
        }
        while (end - 1 > header && ini.lines[end - 1][strspn(ini.lines[end - 1], " \t")] == '\0')
            end--;
        IniInsert(&ini, end, Format("%s=%s", lpKeyName, lpString));
    }
    uint32_t saved = IniSave(&ini, lpFileName);
    IniFree(&ini);
    return saved;
}

/* Replaces the section's keys with a '\0'-separated list of "key=value" lines, ended by an
   empty one; an empty list empties the section. */
uint32_t WritePrivateProfileSection(const char *lpAppName, const char *lpString, const char *lpFileName)
{
    const char *value;
    size_t n, valueLength;
    int end;
    Ini ini;
    IniLoad(&ini, lpFileName);
    int header = FindSection(&ini, lpAppName, &end);
    if (header < 0)
    {
        header = end = ini.count;
        IniInsert(&ini, end++, Format("[%s]", lpAppName));
    }
    for (int i = end - 1; i > header; i--)
        if (KeyName(ini.lines[i], &n, &value, &valueLength) != NULL)
            IniRemove(&ini, i);
    for (int i = header + 1; *lpString != '\0'; lpString += strlen(lpString) + 1)
        IniInsert(&ini, i++, strdup(lpString));
    uint32_t saved = IniSave(&ini, lpFileName);
    IniFree(&ini);
    return saved;
}
