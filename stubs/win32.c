/*
 * Stand-in, under Mono on Linux, for the Windows calls that ASASServer makes. It is not Windows.
 * - KERNEL32 GetPrivateProfileStringW and GetPrivateProfileIntW read the INI file for real.
 * - ADVAPI32's service manager calls keep the installed services in the plain text file
 *   installed-services.txt beside this library, a line a service: name, display name and path,
 *   separated by tabs.
 * Built with gcc by src/ASASServer.csproj as libasaswin32.so; ASASServer.exe.config maps the DLL
 * names to it. Strings are UTF-16, as the callers pass them with CharSet.Unicode.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_EXISTS 1073

/* UTF-16 to UTF-8, in memory the caller frees; NULL stays NULL */
static char *to_utf8(const WCHAR *w)
{
    size_t n = 0;
    char *s, *p;

    if (!w)
        return NULL;
    while (w[n])
        n++;
    p = s = malloc(n * 3 + 1);
    for (; *w; w++) {
        if (*w < 0x80) {
            *p++ = (char)*w;
        } else if (*w < 0x800) {
            *p++ = (char)(0xC0 | (*w >> 6));
            *p++ = (char)(0x80 | (*w & 0x3F));
        } else {
            *p++ = (char)(0xE0 | (*w >> 12));
            *p++ = (char)(0x80 | ((*w >> 6) & 0x3F));
            *p++ = (char)(0x80 | (*w & 0x3F));
        }
    }
    *p = 0;
    return s;
}

/* Appends n bytes of UTF-8 text as UTF-16 (a byte that is no UTF-8 counts as Latin-1);
   returns 0 when the text does not fit below room */
static int append(WCHAR *buf, int room, int *pos, const char *s, size_t n)
{
    const unsigned char *p = (const unsigned char *)s, *end = p + n;

    while (p < end) {
        unsigned c = *p++;
        if (c >= 0xE0 && c < 0xF0 && end - p >= 2 && (p[0] & 0xC0) == 0x80 && (p[1] & 0xC0) == 0x80) {
            c = ((c & 0x0F) << 12) | ((p[0] & 0x3Fu) << 6) | (p[1] & 0x3Fu);
            p += 2;
        } else if (c >= 0xC0 && c < 0xE0 && end - p >= 1 && (p[0] & 0xC0) == 0x80) {
            c = ((c & 0x1F) << 6) | (*p++ & 0x3Fu);
        }
        if (*pos >= room)
            return 0;
        buf[(*pos)++] = (WCHAR)c;
    }
    return 1;
}

/* The whole file as a string, with a backslash in its path taken as '/' */
static char *read_file(const char *path)
{
    char *name, *text = NULL, *p;
    FILE *f;
    long n;

    if (!path)
        return NULL;
    name = strdup(path);
    for (p = name; *p; p++)
        if (*p == '\\')
            *p = '/';
    f = fopen(name, "rb");
    free(name);
    if (!f)
        return NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (n = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0) {
        text = malloc(n + 1);
        n = (long)fread(text, 1, n, f);
        text[n] = 0;
    }
    fclose(f);
    return text;
}

static void trim(const char **b, const char **e)
{
    while (*b < *e && (unsigned char)**b <= ' ')
        (*b)++;
    while (*e > *b && (unsigned char)(*e)[-1] <= ' ')
        (*e)--;
}

static int same(const char *b, const char *e, const char *s)
{
    return s && strlen(s) == (size_t)(e - b) && strncasecmp(b, s, e - b) == 0;
}

/*
 * Looks up key in section app of the INI text. With key NULL, writes the section's key names
 * (with app NULL, the section names), each ended by a zero, then one more zero. Else writes the
 * trimmed value, and *found tells whether the key was there. Returns the chars written, less the
 * last zero, as Windows does; a list that does not fit is cut and ends in two zeros.
 */
static int profile(const char *text, const char *app, const char *key, WCHAR *buf, int size, int *found)
{
    const char *line, *b, *e, *eq;
    int in = 0, pos = 0, fits = 1;

    *found = 0;
    for (line = text; line && *line && fits && !*found; line = (*e ? e + 1 : e)) {
        e = strchr(line, '\n');
        if (!e)
            e = line + strlen(line);
        b = line;
        eq = e;
        trim(&b, &eq);
        if (b < eq && *b == '[') {
            const char *close = memchr(b, ']', eq - b);
            const char *nb = b + 1, *ne = (close ? close : eq);
            trim(&nb, &ne);
            in = app && same(nb, ne, app);
            if (!app)
                fits = append(buf, size - 1, &pos, nb, ne - nb) && append(buf, size - 1, &pos, "", 1);
            continue;
        }
        if (!in || !(eq = memchr(b, '=', eq - b)))
            continue;
        {
            const char *kb = b, *ke = eq, *vb = eq + 1, *ve = e;
            trim(&kb, &ke);
            trim(&vb, &ve);
            if (!key) {
                fits = append(buf, size - 1, &pos, kb, ke - kb) && append(buf, size - 1, &pos, "", 1);
            } else if (same(kb, ke, key)) {
                *found = 1;
                append(buf, size - 1, &pos, vb, ve - vb);
            }
        }
    }
    if (!fits) {
        if (size >= 2)
            buf[size - 2] = 0;
        buf[size - 1] = 0;
        return size > 2 ? size - 2 : 0;
    }
    buf[pos] = 0;
    return pos;
}

int GetPrivateProfileStringW(const WCHAR *lpAppName, const WCHAR *lpKeyName, const WCHAR *lpDefault, WCHAR *lpReturnedString, int nSize, const WCHAR *lpFileName)
{
    char *app = to_utf8(lpAppName), *key = to_utf8(lpKeyName), *file = to_utf8(lpFileName);
    char *text = read_file(file);
    int found, n = 0;

    if (lpReturnedString && nSize > 0) {
        n = profile(text, app, key, lpReturnedString, nSize, &found);
        if (app && key && !found) {
            for (n = 0; lpDefault && lpDefault[n] && n < nSize - 1; n++)
                lpReturnedString[n] = lpDefault[n];
            lpReturnedString[n] = 0;
        }
    }
    free(app);
    free(key);
    free(file);
    free(text);
    return n;
}

int GetPrivateProfileIntW(const WCHAR *lpAppName, const WCHAR *lpKeyName, int nDefault, const WCHAR *lpFileName)
{
    WCHAR value[64];
    char *app = to_utf8(lpAppName), *key = to_utf8(lpKeyName), *file = to_utf8(lpFileName);
    char *text = read_file(file), *digits;
    int found, result = nDefault;

    if (app && key) {
        profile(text, app, key, value, 64, &found);
        if (found) {
            digits = to_utf8(value);
            result = (int)strtol(digits, NULL, 10);
            free(digits);
        }
    }
    free(app);
    free(key);
    free(file);
    free(text);
    return result;
}

/* ---------------- the service manager ---------------- */

typedef struct
{
    char *name;                 /* NULL for the service manager itself */
} SC_HANDLE_DATA;

static char *services_file(void)
{
    Dl_info info;
    char *path, *slash;

    if (!dladdr((void *)services_file, &info) || !info.dli_fname)
        return strdup("installed-services.txt");
    path = malloc(strlen(info.dli_fname) + 32);
    strcpy(path, info.dli_fname);
    slash = strrchr(path, '/');
    strcpy(slash ? slash + 1 : path, "installed-services.txt");
    return path;
}

/* The line of the installed service name in text, or NULL */
static const char *find_service(const char *text, const char *name)
{
    const char *line, *e;

    for (line = text; line && *line; line = (*e ? e + 1 : e)) {
        e = line + strcspn(line, "\t\n");
        if (same(line, e, name))
            return line;
        e = strchr(e, '\n');
        if (!e)
            break;
    }
    return NULL;
}

static SC_HANDLE_DATA *new_handle(const char *name)
{
    SC_HANDLE_DATA *h = calloc(1, sizeof(SC_HANDLE_DATA));
    h->name = (name ? strdup(name) : NULL);
    return h;
}

void *OpenSCManagerW(const WCHAR *lpMachineName, const WCHAR *lpDatabaseName, unsigned dwDesiredAccess)
{
    return new_handle(NULL);
}

void *CreateServiceW(SC_HANDLE_DATA *hSCManager, const WCHAR *lpServiceName, const WCHAR *lpDisplayName, unsigned dwDesiredAccess,
                     unsigned dwServiceType, unsigned dwStartType, unsigned dwErrorControl, const WCHAR *lpBinaryPathName,
                     const WCHAR *lpLoadOrderGroup, unsigned *lpdwTagId, const WCHAR *lpDependencies,
                     const WCHAR *lpServiceStartName, const WCHAR *lpPassword)
{
    char *path = services_file(), *text = read_file(path);
    char *name = to_utf8(lpServiceName), *display = to_utf8(lpDisplayName), *binary = to_utf8(lpBinaryPathName);
    SC_HANDLE_DATA *h = NULL;
    FILE *f;

    if (!hSCManager || !name) {
        errno = ERROR_INVALID_HANDLE;
    } else if (find_service(text, name)) {
        errno = ERROR_SERVICE_EXISTS;
    } else if (!(f = fopen(path, "a"))) {
        errno = ERROR_ACCESS_DENIED;
    } else {
        fprintf(f, "%s\t%s\t%s\n", name, display ? display : "", binary ? binary : "");
        fclose(f);
        h = new_handle(name);
    }
    free(path);
    free(text);
    free(name);
    free(display);
    free(binary);
    return h;
}

void *OpenServiceW(SC_HANDLE_DATA *hSCManager, const WCHAR *lpServiceName, unsigned dwDesiredAccess)
{
    char *path = services_file(), *text = read_file(path), *name = to_utf8(lpServiceName);
    SC_HANDLE_DATA *h = NULL;

    if (!hSCManager || !name)
        errno = ERROR_INVALID_HANDLE;
    else if (!find_service(text, name))
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
    else
        h = new_handle(name);
    free(path);
    free(text);
    free(name);
    return h;
}

int DeleteService(SC_HANDLE_DATA *hService)
{
    char *path = services_file(), *text = read_file(path);
    const char *line, *rest;
    int ok = 0;
    FILE *f;

    if (!hService || !hService->name) {
        errno = ERROR_INVALID_HANDLE;
    } else if (!(line = find_service(text, hService->name))) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
    } else if (!(f = fopen(path, "w"))) {
        errno = ERROR_ACCESS_DENIED;
    } else {
        rest = strchr(line, '\n');
        fwrite(text, 1, line - text, f);
        if (rest)
            fputs(rest + 1, f);
        fclose(f);
        ok = 1;
    }
    free(path);
    free(text);
    return ok;
}

int CloseServiceHandle(SC_HANDLE_DATA *hSCObject)
{
    if (!hSCObject) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    free(hSCObject->name);
    free(hSCObject);
    return 1;
}
