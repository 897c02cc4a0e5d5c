/* Stand-in for the Windows kernel32 and User32 calls that VRSPatchUtil makes, for Mono off
 * Windows. The build compiles this file into libkernel32.so and libUser32.so beside
 * VRSPatchUtil.exe; App.config maps kernel32.dll to it. Paths may come with backslashes, which
 * are read as '/', as Windows takes both. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

static char *unix_path(const char *path)
{
    char *copy = strdup(path), *c;
    for (c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

/* The whole file as a string, or NULL when it cannot be read. */
static char *read_all(const char *file)
{
    char *path = unix_path(file), *text;
    FILE *f = fopen(path, "rb");
    long n;
    free(path);
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    rewind(f);
    text = malloc(n + 1);
    text[fread(text, 1, n, f)] = 0;
    fclose(f);
    return text;
}

static void trim(const char **s, const char **e)
{
    while (*s < *e && isspace((unsigned char)**s))
        (*s)++;
    while (*e > *s && isspace((unsigned char)(*e)[-1]))
        (*e)--;
}

static int same(const char *s, const char *e, const char *name)
{
    trim(&s, &e);
    return (size_t)(e - s) == strlen(name) && strncasecmp(s, name, e - s) == 0;
}

/* Looks for key in [section]. Found (1): *line and *next bound the key's line. Not found (0):
 * *line is where a new key goes, after the section's last non-blank line, or NULL when the
 * section is missing. */
static int find_key(const char *text, const char *section, const char *key,
                    const char **line, const char **next)
{
    const char *p = text, *s, *e, *n, *mark;
    int inside = 0;
    *line = NULL;
    for (; *p; p = n) {
        e = strchr(p, '\n');
        n = e ? e + 1 : p + strlen(p);
        e = n;
        s = p;
        trim(&s, &e);
        if (s < e && *s == '[') {
            if (inside)
                return 0;
            mark = memchr(s, ']', e - s);
            inside = mark && same(s + 1, mark, section);
            if (inside)
                *line = n;
        } else if (inside && s < e) {
            mark = memchr(s, '=', e - s);
            if (mark && same(s, mark, key)) {
                *line = p;
                *next = n;
                return 1;
            }
            *line = n;
        }
    }
    return 0;
}

unsigned GetPrivateProfileString(const char *section, const char *key, const char *def,
                                 char *buffer, unsigned size, const char *file)
{
    char *text = read_all(file);
    const char *line, *next, *s = def ? def : "", *e = s + strlen(s);
    unsigned n = 0;
    if (text && find_key(text, section, key, &line, &next)) {
        s = (const char *)memchr(line, '=', next - line) + 1;
        e = next;
        trim(&s, &e);
    }
    if (size > 0) {
        n = (unsigned)(e - s) < size - 1 ? (unsigned)(e - s) : size - 1;
        memcpy(buffer, s, n);
        buffer[n] = 0;
    }
    free(text);
    return n;
}

/* Sets the key, adding it (and the section, and the file) when missing; a NULL value deletes it. */
int WritePrivateProfileString(const char *section, const char *key, const char *value,
                              const char *file)
{
    char *text = read_all(file), *path = unix_path(file);
    const char *line, *next;
    int found, has_section, ok = 1;
    FILE *f;
    if (!text)
        text = strdup("");
    found = find_key(text, section, key, &line, &next);
    has_section = line != NULL;
    if (!has_section)
        line = text + strlen(text);
    if (!found)
        next = line;
    if (found || value) {
        ok = (f = fopen(path, "wb")) != NULL;
        if (ok) {
            fwrite(text, 1, line - text, f);
            if (line > text && line[-1] != '\n')
                fputc('\n', f);
            if (!has_section)
                fprintf(f, "[%s]\n", section);
            if (value)
                fprintf(f, "%s=%s\n", key, value);
            fputs(next, f);
            ok = fclose(f) == 0;
        }
    }
    free(text);
    free(path);
    return ok;
}

/* Linux has no 8.3 names: an existing path comes back as it is, read with '/'. */
int GetShortPathName(const char *path, char *buffer, int size)
{
    char *copy = unix_path(path);
    int n = strlen(copy);
    if (access(copy, F_OK) != 0)
        n = 0;
    else if (n < size)
        strcpy(buffer, copy);
    else
        n++;
    free(copy);
    return n;
}

/* User32: there are no windows here. */
int ShowWindow(void *hwnd, int cmd)
{
    return 0;
}
