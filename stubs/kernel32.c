/* Stand-in for the two INI functions of Windows' kernel32 that WebX calls (libkernel32.so beside
 * WebX.exe). Paths come with Windows backslashes, mapped here to slashes. Sections and keys match
 * without regard to case; values are trimmed. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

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

static char *read_file(const char *winPath, char *path)
{
    FILE *f;
    long size;
    char *text;
    strcpy(path, winPath);
    for (char *p = path; *p; p++)
        if (*p == '\\')
            *p = '/';
    f = fopen(path, "rb");
    if (!f)
        return calloc(1, 1);
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = calloc(size + 1, 1);
    fread(text, 1, size, f);
    fclose(f);
    return text;
}

/* Finds key in section: sets *line to its line (or NULL) and *sectionEnd to where the section's last non-blank line ends (or NULL). */
static void find(char *text, const char *section, const char *key, char **line, char **sectionEnd)
{
    int inSection = 0;
    *line = *sectionEnd = NULL;
    for (char *p = text; *p; ) {
        char *next = strchr(p, '\n');
        size_t len = next ? (size_t)(next - p) : strlen(p);
        char buf[1024];
        snprintf(buf, sizeof buf, "%.*s", (int)len, p);
        char *t = trim(buf), *eq = strchr(t, '=');
        if (*t == '[') {
            char *close = strchr(t, ']');
            if (close)
                *close = '\0';
            inSection = strcasecmp(trim(t + 1), section) == 0;
        } else if (inSection && eq) {
            *eq = '\0';
            if (strcasecmp(trim(t), key) == 0 && !*line)
                *line = p;
        }
        if (inSection && *t)
            *sectionEnd = next ? next + 1 : p + len;
        p = next ? next + 1 : p + len;
    }
}

int GetPrivateProfileString(const char *section, const char *key, const char *defVal, char *retVal, int size, const char *filePath)
{
    char path[4096], *line, *sectionEnd, value[1024];
    char *text = read_file(filePath, path);
    find(text, section, key, &line, &sectionEnd);
    if (line) {
        snprintf(value, sizeof value, "%.*s", (int)strcspn(line, "\n"), line);
        snprintf(retVal, size, "%s", trim(strchr(value, '=') + 1));
    } else {
        snprintf(retVal, size, "%s", defVal ? defVal : "");
    }
    free(text);
    return (int)strlen(retVal);
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
    char path[4096], *line, *sectionEnd;
    char *text = read_file(filePath, path);
    FILE *f;
    find(text, section, key, &line, &sectionEnd);
    f = fopen(path, "wb");
    if (!f) {
        free(text);
        return 0;
    }
    if (line) {
        char *next = strchr(line, '\n');
        fprintf(f, "%.*s%s=%s\n%s", (int)(line - text), text, key, val, next ? next + 1 : "");
    } else if (sectionEnd) {
        const char *nl = sectionEnd > text && sectionEnd[-1] != '\n' ? "\n" : "";
        fprintf(f, "%.*s%s%s=%s\n%s", (int)(sectionEnd - text), text, nl, key, val, sectionEnd);
    } else {
        const char *nl = *text && text[strlen(text) - 1] != '\n' ? "\n" : "";
        fprintf(f, "%s%s[%s]\n%s=%s\n", text, nl, section, key, val);
    }
    fclose(f);
    free(text);
    return 1;
}
