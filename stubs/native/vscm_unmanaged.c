/*
 * Stand-in for vscm.unmanaged.dll, the Windows host library that 004 (Valvavan.VscManagement,
 * UnmanagedScmWrapper) calls to create and delete TPM virtual smart cards.
 *
 * Instead of a TPM, the cards live in a state file named by the environment variable VSCM_STATE_FILE
 * (default: $TMPDIR/vscm_unmanaged_state.txt, or /tmp/... when TMPDIR is not set). The same file holds the
 * Plug and Play entity rows that the System.Management stand-in (stubs/Platform) answers WMI queries from.
 * One record a line, fields separated by tabs:
 *   card  <instance id>  <admin key hex>  <pin hex>  <puk hex, or - without PUK>
 *   pnp   <WMI class>    <property>=<string value> | <property>:boolean=<true|false> ...
 * A created card adds a card row and the Win32_PnPEntity row of its smart card reader (DeviceID = instance id);
 * deleting it removes both. Other readers (e.g. a physical one) may be written into the file as pnp rows.
 *
 * Strings from .NET are LPWStr, i.e. UTF-16 on every platform. The instance id goes back into the caller's
 * buffer (a StringBuilder of 32 characters), with its terminating zero.
 * Results follow HRESULT: 0 on success, negative on failure (bad PIN/PUK/admin key size, unknown card).
 * The admin key is 24 bytes, or NULL with size 0 for the default.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define VSCM_API __declspec(dllexport)
#else
#define VSCM_API __attribute__((visibility("default")))
#endif

#define VSCM_E_FAIL ((int)0x80004005)
#define VSCM_E_INVALIDARG ((int)0x80070057)
#define VSCM_E_OUTOFMEMORY ((int)0x8007000E)
#define VSCM_E_NOT_FOUND ((int)0x80070490) /* HRESULT_FROM_WIN32(ERROR_NOT_FOUND) */

#define SMARTCARD_READER_CLASS_GUID "{50dd5230-ba8a-11d1-bf5d-0000f805f530}"
#define INSTANCE_ID_PREFIX "ROOT\\SMARTCARDREADER\\"
#define MAX_NAME_CHARS 48
#define ADMIN_KEY_SIZE 24

typedef struct
{
    char **lines;
    size_t count;
} state_t;

static void state_path(char *path, size_t size)
{
    const char *env = getenv("VSCM_STATE_FILE");
    if (env && *env)
    {
        snprintf(path, size, "%s", env);
        return;
    }
    const char *tmp = getenv("TMPDIR");
    if (!tmp || !*tmp)
        tmp = "/tmp";
    snprintf(path, size, "%s/vscm_unmanaged_state.txt", tmp);
}

static void state_free(state_t *state)
{
    for (size_t i = 0; i < state->count; i++)
        free(state->lines[i]);
    free(state->lines);
    state->lines = NULL;
    state->count = 0;
}

static int state_add(state_t *state, const char *line)
{
    char **lines = realloc(state->lines, (state->count + 1) * sizeof(char *));
    if (!lines)
        return VSCM_E_OUTOFMEMORY;
    state->lines = lines;
    if (!(lines[state->count] = strdup(line)))
        return VSCM_E_OUTOFMEMORY;
    state->count++;
    return 0;
}

/* A missing file is an empty state. */
static int state_load(state_t *state)
{
    char path[4096];
    char buffer[8192];
    state_path(path, sizeof(path));
    state->lines = NULL;
    state->count = 0;
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    while (fgets(buffer, sizeof(buffer), file))
    {
        buffer[strcspn(buffer, "\r\n")] = 0;
        if (*buffer && state_add(state, buffer) < 0)
        {
            fclose(file);
            state_free(state);
            return VSCM_E_OUTOFMEMORY;
        }
    }
    fclose(file);
    return 0;
}

static int state_save(const state_t *state)
{
    char path[4096];
    state_path(path, sizeof(path));
    FILE *file = fopen(path, "w");
    if (!file)
        return VSCM_E_FAIL;
    for (size_t i = 0; i < state->count; i++)
        fprintf(file, "%s\n", state->lines[i]);
    return fclose(file) == 0 ? 0 : VSCM_E_FAIL;
}

/* Returns the instance id a card row holds (field 2), copied into id. */
static int card_row_id(const char *line, char *id, size_t size)
{
    if (strncmp(line, "card\t", 5) != 0)
        return 0;
    const char *start = line + 5;
    size_t length = strcspn(start, "\t");
    if (length >= size)
        return 0;
    memcpy(id, start, length);
    id[length] = 0;
    return 1;
}

/* True for a pnp row whose DeviceID property equals id. */
static int pnp_row_has_device(const char *line, const char *id)
{
    if (strncmp(line, "pnp\t", 4) != 0)
        return 0;
    const char *field = line;
    size_t idLength = strlen(id);
    while ((field = strchr(field, '\t')) != NULL)
    {
        field++;
        if (strncmp(field, "DeviceID=", 9) == 0 && strncmp(field + 9, id, idLength) == 0 &&
            (field[9 + idLength] == '\t' || field[9 + idLength] == 0))
            return 1;
    }
    return 0;
}

static int state_has_card(const state_t *state, const char *id)
{
    char rowId[256];
    for (size_t i = 0; i < state->count; i++)
    {
        if (card_row_id(state->lines[i], rowId, sizeof(rowId)) && strcmp(rowId, id) == 0)
            return 1;
    }
    return 0;
}

/* UTF-16 to UTF-8 (tabs and line breaks become spaces so a value stays in its field); NULL on a bad string. */
static char *utf16_to_utf8(const uint16_t *text, size_t maxChars)
{
    size_t length = 0;
    while (text[length] && length < maxChars)
        length++;
    if (length == maxChars && text[length] && text[length - 1] >= 0xD800 && text[length - 1] <= 0xDBFF)
        length--; /* do not cut a surrogate pair */
    char *out = malloc(length * 3 + 1);
    char *p = out;
    if (!out)
        return NULL;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] <= 0xDFFF)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        else if (c >= 0xD800 && c <= 0xDFFF)
        {
            free(out);
            return NULL;
        }
        if (c == '\t' || c == '\r' || c == '\n')
            c = ' ';
        if (c < 0x80)
            *p++ = (char)c;
        else if (c < 0x800)
        {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

static void to_hex(const unsigned char *data, int size, char *out)
{
    static const char digits[] = "0123456789abcdef";
    for (int i = 0; i < size; i++)
    {
        out[2 * i] = digits[data[i] >> 4];
        out[2 * i + 1] = digits[data[i] & 0x0F];
    }
    out[2 * size] = 0;
}

/* PIN and PUK: 8 to 32 bytes, a multiple of 8. */
static int valid_secret_size(int size)
{
    return size >= 8 && size <= 32 && size % 8 == 0;
}

VSCM_API int CreateSmartcard(const uint16_t *vscName,
                             const unsigned char *adminKey, int adminKeySize,
                             const unsigned char *puk, int pukSize,
                             const unsigned char *pin, int pinSize,
                             uint16_t *instanceId,
                             int *reboot)
{
    if (!instanceId || !reboot || !pin || !valid_secret_size(pinSize) ||
        (pukSize != 0 && (!puk || !valid_secret_size(pukSize))) ||
        (adminKeySize != 0 && (!adminKey || adminKeySize != ADMIN_KEY_SIZE)))
        return VSCM_E_INVALIDARG;

    state_t state;
    int result = state_load(&state);
    if (result < 0)
        return result;

    /* the reader takes the lowest free instance number */
    char id[64];
    for (int n = 0;; n++)
    {
        snprintf(id, sizeof(id), INSTANCE_ID_PREFIX "%04d", n);
        if (!state_has_card(&state, id))
            break;
    }

    char *name = NULL;
    if (vscName)
    {
        if (!(name = utf16_to_utf8(vscName, MAX_NAME_CHARS)))
        {
            state_free(&state);
            return VSCM_E_INVALIDARG;
        }
    }
    else
    {
        name = malloc(64);
        if (name)
            snprintf(name, 64, "Virtual Smart Card %s", id + strlen(INSTANCE_ID_PREFIX));
    }

    char key[2 * ADMIN_KEY_SIZE + 1] = "-";
    char pinHex[2 * 32 + 1];
    char pukHex[2 * 32 + 1] = "-";
    if (adminKeySize)
        to_hex(adminKey, adminKeySize, key);
    to_hex(pin, pinSize, pinHex);
    if (pukSize)
        to_hex(puk, pukSize, pukHex);

    size_t size = name ? strlen(name) + 512 : 0;
    char *line = size ? malloc(size) : NULL;
    if (!line)
        result = VSCM_E_OUTOFMEMORY;
    else
    {
        snprintf(line, size, "card\t%s\t%s\t%s\t%s", id, key, pinHex, pukHex);
        result = state_add(&state, line);
        snprintf(line, size,
                 "pnp\tWin32_PnPEntity\tClassGuid=%s\tDeviceID=%s\tName=%s\tDescription=Microsoft Virtual Smart Card"
                 "\tManufacturer=Microsoft\tPresent:boolean=true",
                 SMARTCARD_READER_CLASS_GUID, id, name);
        if (result == 0)
            result = state_add(&state, line);
        if (result == 0)
            result = state_save(&state);
    }
    free(line);
    free(name);
    state_free(&state);
    if (result < 0)
        return result;

    for (size_t i = 0; i <= strlen(id); i++)
        instanceId[i] = (unsigned char)id[i];
    *reboot = 0;
    return 0;
}

VSCM_API int DeleteSmartcard(const uint16_t *vscInstanceId, int *reboot)
{
    if (!vscInstanceId || !reboot)
        return VSCM_E_INVALIDARG;
    char *id = utf16_to_utf8(vscInstanceId, (size_t)-1);
    if (!id)
        return VSCM_E_INVALIDARG;

    state_t state;
    int result = state_load(&state);
    if (result == 0 && !state_has_card(&state, id))
        result = VSCM_E_NOT_FOUND;
    if (result == 0)
    {
        char rowId[256];
        size_t kept = 0;
        for (size_t i = 0; i < state.count; i++)
        {
            char *row = state.lines[i];
            if ((card_row_id(row, rowId, sizeof(rowId)) && strcmp(rowId, id) == 0) || pnp_row_has_device(row, id))
                free(row);
            else
                state.lines[kept++] = row;
        }
        state.count = kept;
        result = state_save(&state);
    }
    state_free(&state);
    free(id);
    if (result == 0)
        *reboot = 0;
    return result;
}
