/*
 * Stand-in for the native QMSL library (QMSL_MSVC10R.dll) and for the phones behind it.
 * It is not the real library: it exports only the functions that QCPhone calls, with the
 * parameter types of QCPhone's declarations, and is built as an ELF shared object under the
 * DLL's file name. One simulated phone sits on each COM port number listed in the environment
 * variable QMSL_PHONE_PORTS (for example "3,7"); its state lives in memory for the process.
 * File names handed in are Windows ones: a backslash counts as a path separator too.
 */
#include <libxml/parser.h>
#include <libxml/tree.h>
#include <ctype.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define NV_COUNT 20000 /* NV memory holds the ids below this; higher ones are filesystem files */
#define NV_SIZE 128
#define EFS_IMAGE_SIZE (256 * 1024)
#define QCN_MAGIC "QMSL-STAND-IN-QCN"
#define EFS_MAGIC "QMSL-STAND-IN-EFS"

enum { MODE_PWROFF = 0, MODE_FTM = 1, MODE_OFFLINE = 2, MODE_ONLINE = 5 };
enum { NV_DONE = 0, NV_BADPARM = 4, NV_INACTIVE = 5 };
enum { NV_RESULT_SUCCESS, NV_RESULT_FILE_NOT_FOUND, NV_RESULT_XML_ERROR, NV_RESULT_NOT_CONNECTED,
       NV_RESULT_FILE_WRITE_ERROR }; /* as QMSL_NV_RESULT_CODE names them */

struct efs_file {
    char *path;
    unsigned char *data;
    long size;
    struct efs_file *next;
};

struct phone {
    unsigned port;
    uint64_t mode;
    int download; /* in download mode the diagnostic port no longer answers */
    unsigned char spc[6];
    struct {
        unsigned char active[2][NV_COUNT]; /* per subscription */
        unsigned char data[2][NV_COUNT][NV_SIZE];
    } nv;
    struct efs_file *files;
    struct phone *next;
};

/* One connection handle, with the NV definition, filter and item values loaded through it. */
struct conn {
    struct phone *phone; /* NULL when no phone is on the port */
    unsigned char defined[NV_COUNT], filter[NV_COUNT], loaded[NV_COUNT];
    unsigned char values[NV_COUNT][NV_SIZE];
};

static struct phone *phones;
static int use_qpst;

static int port_listed(unsigned port)
{
    const char *s = getenv("QMSL_PHONE_PORTS");
    char *end;
    while (s && *s) {
        if (strtoul(s, &end, 10) == port && end != s)
            return 1;
        s = strchr(end, ',') ? strchr(end, ',') + 1 : NULL;
    }
    return 0;
}

static struct phone *find_phone(unsigned port)
{
    struct phone *p;
    for (p = phones; p; p = p->next)
        if (p->port == port)
            return p;
    if (!port_listed(port) || !(p = calloc(1, sizeof *p)))
        return NULL;
    p->port = port;
    p->mode = MODE_ONLINE;
    memcpy(p->spc, "000000", 6);
    p->next = phones;
    return phones = p;
}

static struct phone *answering(void *h)
{
    struct conn *c = h;
    return c && c->phone && !c->phone->download ? c->phone : NULL;
}

static char *local_name(const char *name, char *path)
{
    char *s;
    snprintf(path, PATH_MAX, "%s", name);
    for (s = path; *s; s++)
        if (*s == '\\')
            *s = '/';
    return path;
}

static unsigned char *read_file(const char *name, long *size)
{
    char path[PATH_MAX];
    FILE *f = fopen(local_name(name, path), "rb");
    unsigned char *data = NULL;
    if (f && fseek(f, 0, SEEK_END) == 0 && (*size = ftell(f)) >= 0 && (data = malloc(*size + 1))) {
        rewind(f);
        if (fread(data, 1, *size, f) != (size_t)*size) {
            free(data);
            data = NULL;
        }
    }
    if (f)
        fclose(f);
    return data;
}

static int write_file(const char *name, const void *data, size_t size)
{
    char path[PATH_MAX];
    FILE *f = fopen(local_name(name, path), "wb");
    int ok = f && fwrite(data, 1, size, f) == size;
    return f && fclose(f) == 0 && ok;
}

/* ---- connection ---- */

void *QLIB_ConnectServer(uint32_t comPort)
{
    struct conn *c = calloc(1, sizeof *c);
    if (c)
        c->phone = find_phone(comPort);
    return c;
}

void *QLIB_ConnectServerWithWait(uint32_t comPort, uint64_t wait_ms)
{
    struct conn *c = QLIB_ConnectServer(comPort);
    struct timespec ts = { (time_t)(wait_ms / 1000), (long)(wait_ms % 1000) * 1000000L };
    if (!answering(c))
        nanosleep(&ts, NULL);
    return c;
}

void QLIB_DisconnectServer(void *h)
{
    free(h);
}

unsigned char QLIB_IsPhoneConnected(void *h)
{
    return answering(h) != NULL;
}

unsigned char QLIB_FlushRxBuffer(void *h)
{
    return answering(h) != NULL;
}

unsigned char QLIB_GetAvailablePhonesPortList(uint16_t *numPorts, uint16_t *portList,
                                              uint16_t numIgnore, const uint16_t *ignoreList)
{
    const char *s = getenv("QMSL_PHONE_PORTS");
    uint16_t found = 0, i;
    char *end;
    while (s && *s) {
        unsigned long port = strtoul(s, &end, 10);
        struct phone *p = end != s ? find_phone(port) : NULL;
        for (i = 0; p && i < numIgnore; i++)
            if (ignoreList[i] == port)
                p = NULL;
        if (p && !p->download && found < *numPorts)
            portList[found++] = (uint16_t)port;
        s = strchr(end, ',') ? strchr(end, ',') + 1 : NULL;
    }
    *numPorts = found;
    return 1;
}

void QLIB_SetLibraryMode(unsigned char useQPST)
{
    use_qpst = useQPST;
}

/* ---- operating modes ---- */

unsigned char QLIB_GetPhoneOperatingMode(void *h, uint64_t *mode)
{
    struct phone *p = answering(h);
    if (p)
        *mode = p->mode;
    return p != NULL;
}

unsigned char QLIB_IsFTM_Mode(void *h, unsigned char *isFTM)
{
    struct phone *p = answering(h);
    if (p)
        *isFTM = p->mode == MODE_FTM;
    return p != NULL;
}

unsigned char QLIB_DIAG_CONTROL_F(void *h, int32_t mode)
{
    struct phone *p = answering(h);
    if (!p || (mode != 3 && mode != 4 && mode != 1))
        return 0;
    p->mode = mode == 3 ? MODE_FTM : mode == 4 ? MODE_ONLINE : MODE_OFFLINE;
    return 1;
}

unsigned char QLIB_DIAG_DLOAD_F(void *h)
{
    struct phone *p = answering(h);
    if (p)
        p->download = 1;
    return p != NULL;
}

/* ---- diagnostic requests ---- */

/* NV read 0x26 / write 0x27: cmd, id(2), data(128), status(2). Subsystem form 0x4B 0x30
   0x01 (read) / 0x02 (write) 0x00, id(2), subscription(2), data(128), status(2). */
unsigned char QLIB_SendSync(void *h, int16_t reqSize, const unsigned char *req, int16_t *respSize,
                            unsigned char *resp, uint64_t timeout)
{
    struct phone *p = answering(h);
    int hdr = 0, at = 1, sub = 0, write = 0, len, status;
    unsigned id;
    (void)timeout;
    if (!p || reqSize < 0)
        return 0;
    if (reqSize >= 3 && (req[0] == 0x26 || req[0] == 0x27)) {
        hdr = 3;
        write = req[0] == 0x27;
    } else if (reqSize >= 8 && req[0] == 0x4B && req[1] == 0x30 && (req[2] == 1 || req[2] == 2) && !req[3]) {
        hdr = 8;
        at = 4;
        write = req[2] == 2;
        sub = req[6] | req[7] << 8;
    }
    len = hdr ? hdr + NV_SIZE + 2 : 1 + reqSize;
    if (len > *respSize)
        return 0;
    *respSize = (int16_t)len;
    if (!hdr) { /* unknown request: the "bad command" answer, followed by the request */
        resp[0] = 0x13;
        memcpy(resp + 1, req, reqSize);
        return 1;
    }
    memset(resp, 0, len);
    memcpy(resp, req, hdr);
    id = req[at] | req[at + 1] << 8;
    if (id >= NV_COUNT || sub > 1) {
        status = NV_BADPARM;
    } else {
        if (write) {
            memset(p->nv.data[sub][id], 0, NV_SIZE);
            memcpy(p->nv.data[sub][id], req + hdr, reqSize - hdr < NV_SIZE ? reqSize - hdr : NV_SIZE);
            p->nv.active[sub][id] = 1;
        }
        status = p->nv.active[sub][id] ? NV_DONE : NV_INACTIVE;
        memcpy(resp + hdr, p->nv.data[sub][id], NV_SIZE);
    }
    resp[hdr + NV_SIZE] = (unsigned char)status;
    return 1;
}

unsigned char QLIB_DIAG_SPC_F(void *h, const unsigned char *spc, uint16_t *result)
{
    struct phone *p = answering(h);
    if (!p)
        return 0;
    *result = memcmp(spc, p->spc, 6) == 0;
    return (unsigned char)*result;
}

/* ---- filesystem ---- */

static struct efs_file **efs_find(struct phone *p, const char *path)
{
    struct efs_file **f = &p->files;
    while (*f && strcmp((*f)->path, path))
        f = &(*f)->next;
    return f;
}

static void efs_free(struct efs_file *f)
{
    while (f) {
        struct efs_file *next = f->next;
        free(f->path);
        free(f->data);
        free(f);
        f = next;
    }
}

unsigned char QLIB_EfsRead(void *h, const char *efsFile, const char *localFile)
{
    struct phone *p = answering(h);
    struct efs_file *f = p ? *efs_find(p, efsFile) : NULL;
    return f && write_file(localFile, f->data, f->size);
}

unsigned char QLIB_EfsWrite(void *h, const char *localFile, const char *efsFile)
{
    struct phone *p = answering(h);
    struct efs_file **f;
    long size;
    unsigned char *data = p ? read_file(localFile, &size) : NULL;
    if (!data)
        return 0;
    f = efs_find(p, efsFile);
    if (!*f && (*f = calloc(1, sizeof **f)))
        (*f)->path = strdup(efsFile);
    if (!*f) {
        free(data);
        return 0;
    }
    free((*f)->data);
    (*f)->data = data;
    (*f)->size = size;
    return 1;
}

/* The phone has one filesystem, "/": syncing it is done at once; any other path is not found. */
unsigned char QLIB_EFS2_SyncWithWait(void *h, const unsigned char *path, uint32_t timeout, unsigned char *status)
{
    (void)timeout;
    if (!answering(h))
        return 0;
    *status = strcmp((const char *)path, "/") ? 2 : 0;
    return 1;
}

/* The image: magic, then for each file its path length (uint32), path, size (uint32) and
   data; a zero path length ends the list, and zeros fill it up to EFS_IMAGE_SIZE. */
int QLIB_DownloadCEFS_File(void *h, const char *localFile)
{
    struct phone *p = answering(h);
    unsigned char *image = p ? calloc(1, EFS_IMAGE_SIZE) : NULL;
    size_t at = sizeof EFS_MAGIC;
    struct efs_file *f;
    int ok = image != NULL;
    for (f = p ? p->files : NULL; ok && f; f = f->next) {
        uint32_t n = (uint32_t)strlen(f->path), size = (uint32_t)f->size;
        ok = at + 12 + n + size <= EFS_IMAGE_SIZE;
        if (ok) {
            memcpy(image + at, &n, 4);
            memcpy(image + at + 4, f->path, n);
            memcpy(image + at + 4 + n, &size, 4);
            memcpy(image + at + 8 + n, f->data, size);
            at += 8 + n + size;
        }
    }
    if (ok) {
        memcpy(image, EFS_MAGIC, sizeof EFS_MAGIC);
        ok = write_file(localFile, image, EFS_IMAGE_SIZE);
    }
    free(image);
    return ok;
}

int QLIB_UploadCEFS_File(void *h, const char *fileName, const char *partitionFileName)
{
    struct phone *p = answering(h);
    struct efs_file *files = NULL, **tail = &files;
    long size = 0;
    unsigned char *image = p ? read_file(fileName, &size) : NULL;
    size_t at = sizeof EFS_MAGIC;
    int ok = image && size == EFS_IMAGE_SIZE && !memcmp(image, EFS_MAGIC, sizeof EFS_MAGIC);
    (void)partitionFileName;
    while (ok) {
        uint32_t n, len;
        memcpy(&n, image + at, 4);
        if (!n)
            break;
        ok = at + 8 + (size_t)n <= EFS_IMAGE_SIZE;
        if (ok) {
            memcpy(&len, image + at + 4 + n, 4);
            ok = at + 12 + (size_t)n + len <= EFS_IMAGE_SIZE && (*tail = calloc(1, sizeof **tail)) &&
                 ((*tail)->path = strndup((char *)image + at + 4, n)) && ((*tail)->data = malloc(len + 1));
        }
        if (ok) {
            memcpy((*tail)->data, image + at + 8 + n, len);
            (*tail)->size = len;
            tail = &(*tail)->next;
            at += 8 + n + len;
        }
    }
    free(image);
    if (!ok) {
        efs_free(files);
        return 0;
    }
    efs_free(p->files);
    p->files = files;
    return 1;
}

/* ---- calibration file (QCN): the phone's whole NV memory, through the QPST server ---- */

int QLIB_DownloadQcnFile_V2(void *h, const char *fileName, const char *spc)
{
    struct phone *p = answering(h);
    unsigned char *qcn;
    int ok;
    if (!p || !use_qpst || memcmp(spc, p->spc, 6) || !(qcn = malloc(sizeof QCN_MAGIC + sizeof p->nv)))
        return 0;
    memcpy(qcn, QCN_MAGIC, sizeof QCN_MAGIC);
    memcpy(qcn + sizeof QCN_MAGIC, &p->nv, sizeof p->nv);
    ok = write_file(fileName, qcn, sizeof QCN_MAGIC + sizeof p->nv);
    free(qcn);
    return ok;
}

int QLIB_UploadQcnFile_V2(void *h, const char *fileName, const char *spc, int allowEsnMismatch)
{
    struct phone *p = answering(h);
    long size = 0;
    unsigned char *qcn = p && use_qpst && !memcmp(spc, p->spc, 6) ? read_file(fileName, &size) : NULL;
    int ok = qcn && size == (long)(sizeof QCN_MAGIC + sizeof p->nv) && !memcmp(qcn, QCN_MAGIC, sizeof QCN_MAGIC);
    (void)allowEsnMismatch; /* the stand-in phones have no ESN */
    if (ok)
        memcpy(&p->nv, qcn + sizeof QCN_MAGIC, sizeof p->nv);
    free(qcn);
    return ok;
}

/* ---- NV items through XML ---- */

static struct conn *nv_conn(void *h, int *rc)
{
    *rc = h ? NV_RESULT_SUCCESS : NV_RESULT_NOT_CONNECTED;
    return h;
}

static struct phone *nv_phone(void *h, int *rc)
{
    struct phone *p = answering(h);
    *rc = p ? NV_RESULT_SUCCESS : NV_RESULT_NOT_CONNECTED;
    return p;
}

static xmlNode *load_xml(const char *name, const char *rootName, xmlDoc **doc, int *rc)
{
    char path[PATH_MAX];
    xmlNode *root;
    FILE *f = fopen(local_name(name, path), "rb");
    if (!f) {
        *rc = NV_RESULT_FILE_NOT_FOUND;
        return NULL;
    }
    fclose(f);
    *doc = xmlReadFile(path, NULL, XML_PARSE_NONET | XML_PARSE_NOERROR | XML_PARSE_NOWARNING);
    root = *doc ? xmlDocGetRootElement(*doc) : NULL;
    if (!root || xmlStrcmp(root->name, BAD_CAST rootName)) {
        *rc = NV_RESULT_XML_ERROR;
        return NULL;
    }
    return root;
}

static int is_element(xmlNode *n, const char *name)
{
    return n->type == XML_ELEMENT_NODE && !xmlStrcmp(n->name, BAD_CAST name);
}

/* An item id from attribute "id": below NV_COUNT, else -1. */
static long item_id(xmlNode *n)
{
    xmlChar *s = xmlGetProp(n, BAD_CAST "id");
    char *end = NULL;
    long id = s ? strtol((char *)s, &end, 10) : -1;
    if (!s || end == (char *)s || *end || id < 0 || id >= NV_COUNT)
        id = -1;
    xmlFree(s);
    return id;
}

/* The definition file: <NvDefinition><DataType name=".."/>..<NvItem id=".."/>..</NvDefinition>.
   Counts the elements called `element`; `defined`, where given, marks the item ids. */
static unsigned char load_definition(void *h, const char *path, const char *element,
                                     unsigned char *defined, int *count, int *rc)
{
    xmlDoc *doc = NULL;
    xmlNode *root = nv_conn(h, rc) ? load_xml(path, "NvDefinition", &doc, rc) : NULL, *n;
    if (root && defined)
        memset(defined, 0, NV_COUNT);
    for (*count = 0, n = root ? root->children : NULL; n && !*rc; n = n->next) {
        long id = defined && is_element(n, element) ? item_id(n) : 0;
        if (id < 0)
            *rc = NV_RESULT_XML_ERROR;
        else if (is_element(n, element) && ++*count && defined)
            defined[id] = 1;
    }
    xmlFreeDoc(doc);
    return root && !*rc;
}

unsigned char QLIB_NV_LoadNVDataTypeDictinary(void *h, const char *path, int *count, int *rc)
{
    return load_definition(h, path, "DataType", NULL, count, rc);
}

unsigned char QLIB_NV_LoadNVDefinitionFile(void *h, const char *path, int *count, int *rc)
{
    struct conn *c = h;
    return load_definition(h, path, "NvItem", c ? c->defined : NULL, count, rc);
}

/* The filter: <NvFilter><NV>550,20100</NV>..</NvFilter>; ids of filesystem items are skipped. */
unsigned char QLIB_NV_LoadReadFilter(void *h, const char *path, int *rc)
{
    struct conn *c = nv_conn(h, rc);
    xmlDoc *doc = NULL;
    xmlNode *root = c ? load_xml(path, "NvFilter", &doc, rc) : NULL, *n;
    if (root)
        memset(c->filter, 0, NV_COUNT);
    for (n = root ? root->children : NULL; n && !*rc; n = n->next) {
        xmlChar *text = is_element(n, "NV") ? xmlNodeGetContent(n) : NULL;
        char *s = (char *)text, *end;
        while (s && *s && !*rc) {
            unsigned long id = strtoul(s, &end, 10);
            while (isspace((unsigned char)*end))
                end++;
            if (end == s || (*end && *end != ','))
                *rc = NV_RESULT_XML_ERROR;
            else if (id < NV_COUNT)
                c->filter[id] = 1;
            s = *end ? end + 1 : end;
        }
        xmlFree(text);
    }
    xmlFreeDoc(doc);
    return root && !*rc;
}

/* Takes the active items of subscription 0 that are both defined and in the filter. */
unsigned char QLIB_NV_LoadNVsFromMobile(void *h, int *count, int *rc)
{
    struct conn *c = h;
    struct phone *p = nv_phone(h, rc);
    int id;
    *count = 0;
    if (!p)
        return 0;
    for (id = 0; id < NV_COUNT; id++) {
        c->loaded[id] = c->defined[id] && c->filter[id] && p->nv.active[0][id];
        if (c->loaded[id]) {
            memcpy(c->values[id], p->nv.data[0][id], NV_SIZE);
            ++*count;
        }
    }
    return 1;
}

/* The source file: <NvSource><NvItem id="550">hex digits of the 128 bytes</NvItem>..</NvSource>. */
unsigned char QLIB_NV_WriteNVsToSource(void *h, const char *path, int *rc)
{
    struct conn *c = nv_conn(h, rc);
    xmlDoc *doc = c ? xmlNewDoc(BAD_CAST "1.0") : NULL;
    xmlNode *root = doc ? xmlNewNode(NULL, BAD_CAST "NvSource") : NULL;
    char local[PATH_MAX], hex[2 * NV_SIZE + 1], id_text[8];
    int id, i;
    if (!root) {
        xmlFreeDoc(doc);
        return 0;
    }
    xmlDocSetRootElement(doc, root);
    for (id = 0; id < NV_COUNT; id++) {
        if (!c->loaded[id])
            continue;
        for (i = 0; i < NV_SIZE; i++)
            sprintf(hex + 2 * i, "%02X", c->values[id][i]);
        sprintf(id_text, "%d", id);
        xmlNewProp(xmlNewTextChild(root, NULL, BAD_CAST "NvItem", BAD_CAST hex), BAD_CAST "id", BAD_CAST id_text);
    }
    if (xmlSaveFormatFileEnc(local_name(path, local), doc, "UTF-8", 1) < 0)
        *rc = NV_RESULT_FILE_WRITE_ERROR;
    xmlFreeDoc(doc);
    return !*rc;
}

static int hex_digit(int ch)
{
    return isdigit(ch) ? ch - '0' : isxdigit(ch) ? toupper(ch) - 'A' + 10 : -1;
}

/* Takes the items of the source file that are both defined and in the filter. */
unsigned char QLIB_NV_LoadNVsFromSource(void *h, const char *path, int *count, int *rc)
{
    struct conn *c = nv_conn(h, rc);
    xmlDoc *doc = NULL;
    xmlNode *root = c ? load_xml(path, "NvSource", &doc, rc) : NULL, *n;
    *count = 0;
    if (root)
        memset(c->loaded, 0, NV_COUNT);
    for (n = root ? root->children : NULL; n && !*rc; n = n->next) {
        long id = is_element(n, "NvItem") ? item_id(n) : 0;
        xmlChar *text = is_element(n, "NvItem") && id >= 0 ? xmlNodeGetContent(n) : NULL;
        size_t len = text ? strlen((char *)text) : 0, i;
        if (id < 0 || len % 2 || len > 2 * NV_SIZE)
            *rc = NV_RESULT_XML_ERROR;
        for (i = 0; text && !*rc && i < NV_SIZE; i++) {
            int hi = 2 * i < len ? hex_digit(text[2 * i]) : 0, lo = 2 * i < len ? hex_digit(text[2 * i + 1]) : 0;
            if (hi < 0 || lo < 0)
                *rc = NV_RESULT_XML_ERROR;
            c->values[id][i] = (unsigned char)(hi << 4 | lo);
        }
        if (text && !*rc && c->defined[id] && c->filter[id] && !c->loaded[id]) {
            c->loaded[id] = 1;
            ++*count;
        }
        xmlFree(text);
    }
    xmlFreeDoc(doc);
    return root && !*rc;
}

unsigned char QLIB_NV_WriteNVsToMobile(void *h, int *rc)
{
    struct conn *c = h;
    struct phone *p = nv_phone(h, rc);
    int id;
    if (!p)
        return 0;
    for (id = 0; id < NV_COUNT; id++) {
        if (c->loaded[id]) {
            memcpy(p->nv.data[0][id], c->values[id], NV_SIZE);
            p->nv.active[0][id] = 1;
        }
    }
    return 1;
}
