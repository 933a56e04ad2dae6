/*
 * Stand-in for the three Windows kernel32 profile functions that the configuration code
 * (003 IniFile, ConnServIniFile) calls: GetProfileString, GetPrivateProfileString and
 * WritePrivateProfileString. Mono loads it as libkernel32.so for DllImport("kernel32").
 * It works on real INI files: section and key names match without regard to case, values come
 * back trimmed, a file name without a folder is looked up in the Windows folder (the one that the
 * environment variable WINDIR names) and GetProfileString reads win.ini there.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define LINE_MAX_LEN 4096

static void resolve_path(const char *file, char *path, size_t size)
{
    const char *windir = getenv("WINDIR");
    if (strchr(file, '/') == NULL && strchr(file, '\\') == NULL && windir != NULL)
        snprintf(path, size, "%s/%s", windir, file);
    else
        snprintf(path, size, "%s", file);
}

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* Section name of a "[name]" line, or NULL when the line is not a section header. */
static char *section_of(char *line)
{
    char *s = trim(line), *close;
    if (*s != '[' || (close = strchr(s, ']')) == NULL)
        return NULL;
    *close = '\0';
    return trim(s + 1);
}

/* Splits a "key=value" line; returns the key, or NULL for a line without '='. */
static char *key_of(char *line, char **value)
{
    char *eq = strchr(line, '=');
    if (eq == NULL)
        return NULL;
    *eq = '\0';
    *value = trim(eq + 1);
    return trim(line);
}

static int copy_out(const char *value, char *buffer, int size)
{
    int len = (int)strlen(value);
    if (buffer == NULL || size <= 0)
        return 0;
    if (len > size - 1)
        len = size - 1;
    memcpy(buffer, value, (size_t)len);
    buffer[len] = '\0';
    return len;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *file)
{
    char path[LINE_MAX_LEN], line[LINE_MAX_LEN], *value;
    int in_section = 0;
    FILE *f;

    if (def == NULL)
        def = "";
    resolve_path(file, path, sizeof path);
    if (section == NULL || key == NULL || (f = fopen(path, "r")) == NULL)
        return copy_out(def, buffer, size);
    while (fgets(line, sizeof line, f) != NULL) {
        char copy[LINE_MAX_LEN], *name;
        strcpy(copy, line);
        if ((name = section_of(copy)) != NULL) {
            in_section = strcasecmp(name, section) == 0;
        } else if (in_section && (name = key_of(line, &value)) != NULL && strcasecmp(name, key) == 0) {
            fclose(f);
            return copy_out(value, buffer, size);
        }
    }
    fclose(f);
    return copy_out(def, buffer, size);
}

int GetProfileString(const char *section, const char *key, const char *def, char *buffer, int size)
{
    return GetPrivateProfileString(section, key, def, buffer, size, "win.ini");
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char path[LINE_MAX_LEN], line[LINE_MAX_LEN], *text = NULL, *v;
    size_t used = 0, cap = 0;
    int in_section = 0, found_section = 0, done = 0;
    FILE *f;

    if (section == NULL || key == NULL)
        return 0;
    resolve_path(file, path, sizeof path);

#define APPEND(str) do { size_t n_ = strlen(str); \
        if (used + n_ + 1 > cap) { cap = (used + n_ + 1) * 2; text = realloc(text, cap); } \
        memcpy(text + used, str, n_ + 1); used += n_; } while (0)
#define APPEND_KEY() do { if (value != NULL) { APPEND(key); APPEND("="); APPEND(value); APPEND("\n"); } } while (0)

    APPEND("");
    if ((f = fopen(path, "r")) != NULL) {
        while (fgets(line, sizeof line, f) != NULL) {
            char copy[LINE_MAX_LEN], *name;
            strcpy(copy, line);
            if ((name = section_of(copy)) != NULL) {
                if (in_section && !done) {
                    APPEND_KEY();
                    done = 1;
                }
                in_section = strcasecmp(name, section) == 0;
                found_section |= in_section;
            } else if (in_section && !done) {
                strcpy(copy, line);
                if ((name = key_of(copy, &v)) != NULL && strcasecmp(name, key) == 0) {
                    APPEND_KEY();
                    done = 1;
                    continue;
                }
            }
            APPEND(line);
            if (line[strlen(line) - 1] != '\n')
                APPEND("\n");
        }
        fclose(f);
    }
    if (!done && value != NULL) {
        if (!found_section) {
            APPEND("[");
            APPEND(section);
            APPEND("]\n");
        }
        APPEND_KEY();
    }
    if ((f = fopen(path, "w")) == NULL) {
        free(text);
        return 0;
    }
    fputs(text, f);
    fclose(f);
    free(text);
    return 1;
}
