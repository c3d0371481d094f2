/*
 * Stand-in for Windows' kernel32 INI calls (GetPrivateProfileString, WritePrivateProfileString),
 * wininet's InternetGetConnectedState and Shcore's SetProcessDpiAwareness on machines that are not
 * Windows. Mono sends the
 * product's DllImports here through the dllmap files beside the assemblies (*.dll.config).
 * Strings arrive as UTF-8 (the imports name no CharSet). Built with gcc by ../WindowsHost.targets.
 */
#include <ctype.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Trims blanks at both ends in place and returns the start. */
static char *trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t') s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) e--;
    *e = 0;
    return s;
}

/* Reads the whole file; NULL when it cannot be opened. */
static char *read_all(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    char *buf;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(*len + 1);
    *len = (long)fread(buf, 1, *len, f);
    buf[*len] = 0;
    fclose(f);
    return buf;
}

/* The section name of a "[name]" line, or NULL when the line is no section header. */
static char *section_of(char *line)
{
    char *s = trim(line), *e;
    if (*s != '[' || !(e = strchr(s, ']'))) return NULL;
    *e = 0;
    return trim(s + 1);
}

/* The key of a "key=value" line (value through *val), or NULL for comments and other lines. */
static char *key_of(char *line, char **val)
{
    char *s = trim(line), *eq = strchr(s, '=');
    if (*s == ';' || !eq) return NULL;
    *eq = 0;
    *val = trim(eq + 1);
    return trim(s);
}

/* Copies src into buf, cut to size-1 bytes at a whole UTF-8 character; returns the count. */
static int copy_cut(const char *src, char *buf, int size)
{
    int n = (int)strlen(src);
    if (size <= 0) return 0;
    if (n > size - 1)
    {
        n = size - 1;
        while (n > 0 && ((unsigned char)src[n] & 0xC0) == 0x80) n--;
    }
    memcpy(buf, src, n);
    buf[n] = 0;
    return n;
}

/* Returns the value of key in section (matched without case), else the default without its
 * trailing blanks. Quotes around a value are dropped. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buf, int size, const char *path)
{
    long len;
    char *data = (section && key && path) ? read_all(path, &len) : NULL;
    char *line, *next, *name, *val, *d;
    int inSection = 0, n;
    for (line = data; line && *line; line = next)
    {
        next = strchr(line, '\n');
        if (next) *next++ = 0; else next = line + strlen(line);
        if ((name = section_of(line)) != NULL) { inSection = strcasecmp(name, section) == 0; continue; }
        if (!inSection || !(name = key_of(line, &val)) || strcasecmp(name, key) != 0) continue;
        n = (int)strlen(val);
        if (n >= 2 && (val[0] == '"' || val[0] == '\'') && val[n - 1] == val[0])
        {
            val[n - 1] = 0;
            val++;
        }
        n = copy_cut(val, buf, size);
        free(data);
        return n;
    }
    free(data);
    d = strdup(def ? def : "");
    n = copy_cut(trim(d), buf, size);
    free(d);
    return n;
}

/* Sets key=val in section: replaces the value (the key keeps its name as written), or adds the
 * key after the section's last line, or adds the section at the end of the file (created when
 * absent). Returns nonzero on success. */
long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    long len = 0, pos, end, insertAt = -1, keyStart = -1, keyEnd = -1;
    char *data, *line, *name, *v, *keyName = NULL;
    int inSection = 0, ok;
    FILE *f;
    if (!section || !key || !val || !path) return 0;
    data = read_all(path, &len);
    if (!data) data = calloc(1, 1);
    for (pos = 0; pos < len && keyStart < 0; pos = end)
    {
        end = pos;
        while (end < len && data[end] != '\n') end++;
        if (end < len) end++;
        line = strndup(data + pos, end - pos);
        if ((name = section_of(line)) != NULL)
        {
            inSection = strcasecmp(name, section) == 0;
            if (inSection) insertAt = end;
        }
        else if (inSection && *trim(line))
        {
            insertAt = end;
            if ((name = key_of(line, &v)) != NULL && strcasecmp(name, key) == 0)
            {
                keyStart = pos;
                keyEnd = end;
                keyName = strdup(name);
            }
        }
        free(line);
    }
    f = fopen(path, "wb");
    if (!f) { free(data); free(keyName); return 0; }
    if (keyStart >= 0)
    {
        fwrite(data, 1, keyStart, f);
        fprintf(f, "%s=%s%s", keyName, val, data[keyEnd - 1] != '\n' ? "" : keyEnd >= 2 && data[keyEnd - 2] == '\r' ? "\r\n" : "\n");
        fwrite(data + keyEnd, 1, len - keyEnd, f);
    }
    else if (insertAt >= 0)
    {
        fwrite(data, 1, insertAt, f);
        if (data[insertAt - 1] != '\n') fputs("\r\n", f);
        fprintf(f, "%s=%s\r\n", key, val);
        fwrite(data + insertAt, 1, len - insertAt, f);
    }
    else
    {
        fwrite(data, 1, len, f);
        if (len > 0 && data[len - 1] != '\n') fputs("\r\n", f);
        fprintf(f, "[%s]\r\n%s=%s\r\n", section, key, val);
    }
    ok = fclose(f) == 0;
    free(data);
    free(keyName);
    return ok;
}

/* Connected, with INTERNET_CONNECTION_LAN (2) in *flags, when a network interface other than
 * loopback is up and running; otherwise INTERNET_CONNECTION_OFFLINE (0x20). */
int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *list, *a;
    int up = 0;
    (void)reserved;
    if (getifaddrs(&list) == 0)
    {
        for (a = list; a; a = a->ifa_next)
        {
            if ((a->ifa_flags & IFF_UP) && (a->ifa_flags & IFF_RUNNING) && !(a->ifa_flags & IFF_LOOPBACK)) up = 1;
        }
        freeifaddrs(list);
    }
    if (flags) *flags = up ? 0x02 : 0x20;
    return up;
}

/* The display setting has nothing to change here: a level from 0 to 2 is taken with S_OK (0),
 * any other with E_INVALIDARG. */
int SetProcessDpiAwareness(int level)
{
    return level >= 0 && level <= 2 ? 0 : (int)0x80070057;
}
