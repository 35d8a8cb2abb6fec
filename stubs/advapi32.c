/* Stand-in for the Windows service control manager on Linux: a plain replacement, not the SCM.
 * It answers the five advapi32 calls that RegisterService makes and keeps each service's
 * registration where Windows keeps it, the key HKLM\SYSTEM\CurrentControlSet\Services\<name>,
 * here in Mono's file-based registry so that Microsoft.Win32.Registry reads it back. */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

static char manager[] = "service control manager";

/* Writes a UTF-16 string as UTF-8, escaped for XML text where xml is set. */
static void put(FILE *f, const uint16_t *s, int xml)
{
    for (; *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (xml && c == '&') fputs("&amp;", f);
        else if (xml && c == '<') fputs("&lt;", f);
        else if (xml && c == '>') fputs("&gt;", f);
        else if (xml && c == '"') fputs("&quot;", f);
        else if (c < 0x80) fputc(c, f);
        else if (c < 0x800) fprintf(f, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(f, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(f, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

/* The service handle is the key's folder: Mono keeps key names in lower case. */
static char *service_key(const uint16_t *name)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    char *path = NULL;
    size_t size = 0;
    FILE *f = open_memstream(&path, &size);
    if (!f) return NULL;
    fprintf(f, "%s/LocalMachine/system/currentcontrolset/services/", root ? root : "/etc/mono/registry");
    long start = ftell(f);
    put(f, name, 0);
    fclose(f);
    for (char *p = path + start; *p; p++) *p = tolower((unsigned char)*p);
    return path;
}

static int write_values(const char *key, const uint16_t *binary, const uint16_t *display, const uint16_t *account, uint32_t type, uint32_t start, uint32_t error)
{
    const uint16_t *strings[] = { binary, display, account };
    const char *names[] = { "ImagePath", "DisplayName", "ObjectName" };
    char file[4096];
    snprintf(file, sizeof file, "%s/values.xml", key);
    FILE *f = fopen(file, "w");
    if (!f) return 0;
    fputs("<values>\n", f);
    for (int i = 0; i < 3; i++)
    {
        if (!strings[i]) continue;
        fprintf(f, "<value name=\"%s\" type=\"string\">", names[i]);
        put(f, strings[i], 1);
        fputs("</value>\n", f);
    }
    fprintf(f, "<value name=\"Type\" type=\"int\">%d</value>\n", (int)type);
    fprintf(f, "<value name=\"Start\" type=\"int\">%d</value>\n", (int)start);
    fprintf(f, "<value name=\"ErrorControl\" type=\"int\">%d</value>\n", (int)error);
    fputs("</values>\n", f);
    int failed = ferror(f);
    return fclose(f) == 0 && !failed;
}

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
    return manager;
}

void *OpenServiceW(void *scm, const uint16_t *name, uint32_t access)
{
    struct stat st;
    char *key = service_key(name);
    if (key && stat(key, &st) == 0 && S_ISDIR(st.st_mode)) return key;
    free(key);
    errno = 1060; /* ERROR_SERVICE_DOES_NOT_EXIST */
    return NULL;
}

void *CreateServiceW(void *scm, const uint16_t *name, const uint16_t *display, uint32_t access, uint32_t type, uint32_t start, uint32_t error,
    const uint16_t *binary, const uint16_t *group, void *tag, const uint16_t *dependencies, const uint16_t *account, const uint16_t *password)
{
    char *key = service_key(name);
    if (!key) return NULL;
    /* Makes the key and every parent key that is missing. */
    for (char *p = key + 1; ; p++)
    {
        if (*p != '/' && *p) continue;
        char end = *p;
        *p = 0;
        int made = mkdir(key, 0755) == 0 || errno == EEXIST;
        *p = end;
        if (!made) { free(key); return NULL; }
        if (!end) break;
    }
    if (!write_values(key, binary, display, account, type, start, error)) { free(key); return NULL; }
    return key;
}

int ChangeServiceConfigW(void *service, uint32_t type, uint32_t start, uint32_t error, const uint16_t *binary, const uint16_t *group, void *tag,
    const uint16_t *dependencies, const uint16_t *account, const uint16_t *password, const uint16_t *display)
{
    return write_values(service, binary, display, account, type, start, error);
}

int CloseServiceHandle(void *handle)
{
    if (handle != manager) free(handle);
    return 1;
}
