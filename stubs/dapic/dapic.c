/*
 * dapic stand-in: a small in-process replacement for the native dapic client library and the
 * back end behind it. It is NOT the real dapic. It exists so that the connector's managed code
 * (src/Net, src/Net3) can be built, run and tested where neither can be had. It holds only the
 * functions that the managed code calls, with the signatures of its DllImports.
 *
 * Built as libdapic.dll.so (see dapic.targets), which .NET loads for DllImport("dapic.dll").
 *
 * What it does
 * - dapic_initClient reads a plain-text configuration file: client settings, then one section
 *   per Dapi (service). Every failure records an error chain, read by dapic_getErrorInfo.
 * - A request put with dapic_putDapiRequest is answered at once by the back-end stand-in, and
 *   the reply is queued on the client under the request's message ID; the client's listener
 *   is called. The get calls take (or, browsing, read) that reply, waiting as their timeout says.
 * - The back-end stand-in computes its reply from the request: each output parameter gets the
 *   input of the same name and type, the resultset gets the inputset's rows, each output rowset
 *   the input rowset of its name, the response body is the request body. A service's warning
 *   and error (see below) are put on its replies.
 *
 * Configuration syntax (one entry a line; blank lines and lines starting with # are skipped)
 *   Key = value              client settings, before the first section:
 *       text: ClientUserName ServerUserName OriginatingAppID OriginatingSysID
 *             OriginatingOperationID AppLevel DataEncoding (UTF-8) QueueManagerName ReplyQueueName
 *       numbers: ValidateRequest ValidateResponse CreateSignature VerifySignature BesimEnabled
 *             ExternalPersistentCache FileEmulationEnabled EncryptionEnabled Compress (0/1, 0)
 *             AIMReadWaitInterval (ms, 1000)
 *   [SYSTEM NAME VERSION]    starts the definition of a Dapi; then:
 *   in = name:TYPE ...       input parameters; a trailing * marks an encrypted one
 *   out = name:TYPE ...      output parameters
 *   inputset = [setname] name:TYPE ...    inputset columns (a first word without ':' names it)
 *   resultset = [setname] name:TYPE ...   resultset columns
 *   rowset.NAME = name:TYPE ...           columns of the TABULAR parameter NAME (in and out)
 *   extra.NAME = path[*] ...              extra info of the parameter NAME (* encrypted)
 *   timeout = seconds (30)   version = MessageVersion (1)   replyRequired = 0/1 (1)
 *   persistent = 0/1 (0)     warning = CODE text            error = CODE text
 *   fatal = 0/1 (0: the error is not fatal)                 silent = 0/1 (1: never answers)
 *   Types: BOOLEAN LONG DOUBLE STRING BINARY DATE TIME DATETIME TIMESTAMP XML TABULAR OTHER.
 */
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct { short year, month, day; } ADate;
typedef struct { short hour, minute, second; } ATime;
typedef struct { ADate adate; ATime atime; } ADateTime;
typedef struct { ADate adate; ATime atime; unsigned int milisecs; } ATimestamp;
typedef struct AExtraInfo { char *path; int encrypted; struct AExtraInfo *next; } AExtraInfo;
typedef struct AParamDef { char *name; int type; int encrypted; AExtraInfo *extraInfo;
                           struct AParamDef *next; } AParamDef;
typedef struct AErrorInfo { char *msgID; int severity; char *severityString; char *message;
                            struct AErrorInfo *cause; } AErrorInfo;

enum { BOOLEAN, LONG, DOUBLE, STRING, BINARY, DATE, TIME, DATETIME, TIMESTAMP, XML, TABULAR, OTHER };
static const char *typeNames[] = { "BOOLEAN", "LONG", "DOUBLE", "STRING", "BINARY", "DATE", "TIME",
                                   "DATETIME", "TIMESTAMP", "XML", "TABULAR", "OTHER" };
enum { FATAL, ERROR };
static char *severityNames[] = { "FATAL", "ERROR" };

enum { CLIENT_USER, SERVER_USER, APP_ID, SYS_ID, OPERATION_ID, APP_LEVEL, ENCODING, QUEUE_MANAGER,
       REPLY_QUEUE, NTEXT };
static const char *textKeys[] = { "ClientUserName", "ServerUserName", "OriginatingAppID",
                                  "OriginatingSysID", "OriginatingOperationID", "AppLevel",
                                  "DataEncoding", "QueueManagerName", "ReplyQueueName" };
enum { VALIDATE_REQUEST, VALIDATE_RESPONSE, CREATE_SIGNATURE, VERIFY_SIGNATURE, BESIM, EXTERNAL_CACHE,
       FILE_EMULATION, ENCRYPTION, COMPRESS, READ_WAIT, NNUM };
static const char *numKeys[] = { "ValidateRequest", "ValidateResponse", "CreateSignature",
                                 "VerifySignature", "BesimEnabled", "ExternalPersistentCache",
                                 "FileEmulationEnabled", "EncryptionEnabled", "Compress",
                                 "AIMReadWaitInterval" };

typedef int (*Listener)(char *msgID, void *ctx);
typedef int (*EnhancedListener)(const char *queueManager, const char *queue, void *correlationId,
                                const char *systemId, const char *applicationId,
                                const char *functionId, const char *functionVersion, void *ctx);

typedef struct Rows Rows;
typedef struct Client Client;

/* A value; isSet 0 is NULL. Dates and times live in ts, BOOLEAN and LONG in i, TABULAR in rows. */
typedef struct { int isSet; int64_t i; double f; ATimestamp ts; unsigned char *bytes; int size;
                 Rows *rows; } Value;
/* The values of one list of definitions, in its order; v NULL reads as all NULL. */
typedef struct { AParamDef *defs; int n; Value *v; Client *c; } Paramset;
struct Rows { AParamDef *cols; int n; Paramset **row; };

/* The columns of a rowset, or the extra info of a parameter, under its name. */
typedef struct Named { char *name; AParamDef *defs; AExtraInfo *extra; struct Named *next; } Named;

typedef struct Service {
    char *system, *name, *version, *inputsetName, *resultsetName;
    AParamDef *in, *out, *inputset, *resultset;
    Named *rowsets, *extras;
    int64_t timeout;
    int messageVersion, replyRequired, persistent, fatal, silent;
    char *warnCode, *warnText, *errCode, *errText;
    struct Service *next;
} Service;

typedef struct Reply {
    int refs;
    char msgID[48];
    Service *s;
    Paramset out;
    Rows resultset;
    unsigned char *body;
    int bodySize, hasBody;
    struct Reply *next;
} Reply;

struct Client {
    char *text[NTEXT];
    long num[NNUM];
    Service *services;
    AErrorInfo *error;
    Reply *queue;
    Listener listener;           /* one of the two, or neither */
    EnhancedListener enhancedListener;
    void *ctx;
};

typedef struct {
    Client *c;
    Service *s;
    Paramset in;
    Rows inputset;
    unsigned char *body;
    int bodySize, hasBody;
    char *uuid, *correl, *clientUser, *serverUser;
    int compress;
    char msgID[48];
    Reply *reply;
} Dapi;

/* A row handle: a resultset row, an output rowset row (holding its reply) or an input rowset row. */
typedef struct { Paramset *ps; Reply *hold; } Handle;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static AErrorInfo *libError;
static char *wrapper[3];

/* ---- error information ---- */

static void freeErrors(AErrorInfo *e)
{
    while (e) {
        AErrorInfo *cause = e->cause;
        free(e->msgID);
        free(e->message);
        free(e);
        e = cause;
    }
}

static AErrorInfo *errorNode(const char *id, int severity, const char *fmt, va_list ap)
{
    AErrorInfo *e = calloc(1, sizeof *e);
    char text[1024];

    vsnprintf(text, sizeof text, fmt, ap);
    e->msgID = strdup(id);
    e->severity = severity;
    e->severityString = severityNames[severity];
    e->message = strdup(text);
    return e;
}

/* Records a failure on the client (the library's own with a NULL client) and returns -1. */
static int failed(Client *c, int severity, const char *id, const char *fmt, ...)
{
    AErrorInfo **slot = c ? &c->error : &libError;
    va_list ap;

    va_start(ap, fmt);
    freeErrors(*slot);
    *slot = errorNode(id, severity, fmt, ap);
    va_end(ap);
    return -1;
}
#define fail(c, ...) failed(c, ERROR, __VA_ARGS__)
#define NEED(h) if (!(h)) return fail(NULL, "DAPIC-HANDLE", "%s: the handle is NULL", __func__)

/* Adds a cause under the last failure recorded on the client. */
static void because(Client *c, const char *id, const char *fmt, ...)
{
    AErrorInfo *e = c ? c->error : libError;
    va_list ap;

    while (e->cause) e = e->cause;
    va_start(ap, fmt);
    e->cause = errorNode(id, ERROR, fmt, ap);
    va_end(ap);
}

int dapic_getErrorInfo(Client *c, AErrorInfo **info)
{
    *info = c ? c->error : libError;
    return 0;
}

/* ---- helpers ---- */

static char *copyText(const char *s) { return s ? strdup(s) : NULL; }

static void replace(char **slot, const char *s)
{
    free(*slot);
    *slot = copyText(s);
}

static char *word(char **p)
{
    char *w;

    while (isspace((unsigned char)**p)) (*p)++;
    if (!**p) return NULL;
    w = *p;
    while (**p && !isspace((unsigned char)**p)) (*p)++;
    if (**p) *(*p)++ = 0;
    return w;
}

static char *trim(char *s)
{
    char *e = s + strlen(s);

    while (isspace((unsigned char)*s)) s++;
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static int number(const char *s, long *out)
{
    char *end;

    errno = 0;
    *out = strtol(s, &end, 10);
    return *s && !*end && !errno;
}

static int findDef(AParamDef *defs, const char *name, AParamDef **def)
{
    int i = 0;

    for (; defs; defs = defs->next, i++)
        if (!strcmp(defs->name, name)) {
            if (def) *def = defs;
            return i;
        }
    return -1;
}

static Named *named(Named *list, const char *name)
{
    for (; list; list = list->next)
        if (!strcmp(list->name, name)) return list;
    return NULL;
}

static AParamDef *rowsetCols(Service *s, const char *name)
{
    Named *n = named(s->rowsets, name);
    return n ? n->defs : NULL;
}

/* The bytes calls carry STRING and BINARY alike; every other type must match. */
static int sameKind(int defType, int type)
{
    return defType == type || ((defType == STRING || defType == BINARY) && (type == STRING || type == BINARY));
}

/* A body is XML when its first non-blank byte (after a UTF-8 byte order mark) is '<' and its last '>'. */
static int looksXml(const unsigned char *b, int n)
{
    int i = 0;

    if (n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) i = 3;
    while (i < n && isspace(b[i])) i++;
    while (n > i && isspace(b[n - 1])) n--;
    return i < n && b[i] == '<' && b[n - 1] == '>';
}

static int hasXmlInput(Service *s)
{
    AParamDef *d;

    for (d = s->in; d; d = d->next)
        if (d->type == XML) return 1;
    return 0;
}

/* ---- values ---- */

static void freeRows(Rows *r);

static void clearValue(Value *v)
{
    free(v->bytes);
    if (v->rows) {
        freeRows(v->rows);
        free(v->rows);
    }
    memset(v, 0, sizeof *v);
}

static void initPs(Paramset *ps, AParamDef *defs, Client *c)
{
    ps->defs = defs;
    ps->c = c;
    for (ps->n = 0; defs; defs = defs->next) ps->n++;
    ps->v = calloc(ps->n + 1, sizeof *ps->v);
}

static void freePs(Paramset *ps)
{
    int i;

    for (i = 0; ps->v && i < ps->n; i++) clearValue(&ps->v[i]);
    free(ps->v);
}

static void freeRows(Rows *r)
{
    int i;

    for (i = 0; i < r->n; i++) {
        freePs(r->row[i]);
        free(r->row[i]);
    }
    free(r->row);
}

/* Row n (from 1) of the rows, made (with the rows before it) when it does not exist yet. */
static Paramset *rowAt(Rows *r, unsigned n, Client *c)
{
    if (n == 0) return NULL;
    if (n > (unsigned)r->n) {
        r->row = realloc(r->row, n * sizeof *r->row);
        for (; (unsigned)r->n < n; r->n++) {
            r->row[r->n] = malloc(sizeof(Paramset));
            initPs(r->row[r->n], r->cols, c);
        }
    }
    return r->row[n - 1];
}

/* A copy of the bytes; never NULL, so that an empty value has an address. */
static unsigned char *dupBytes(const unsigned char *b, int size)
{
    unsigned char *copy = malloc(size + 1);

    if (size > 0) memcpy(copy, b, size);
    copy[size] = 0;
    return copy;
}

static void copyPs(Paramset *dst, Paramset *src, Service *s);

static void copyRows(Rows *dst, Rows *src, Service *s, Client *c)
{
    int i;

    for (i = 0; i < src->n; i++) copyPs(rowAt(dst, dst->n + 1, c), src->row[i], s);
}

/* Copies into dst each value of src that has the same name and type. */
static void copyPs(Paramset *dst, Paramset *src, Service *s)
{
    AParamDef *d, *sd;
    int i, j;

    for (d = dst->defs, i = 0; d; d = d->next, i++) {
        if (!src->v || (j = findDef(src->defs, d->name, &sd)) < 0 || sd->type != d->type) continue;
        if (!src->v[j].isSet) continue;
        dst->v[i] = src->v[j];
        dst->v[i].bytes = NULL;
        dst->v[i].rows = NULL;
        if (src->v[j].bytes) dst->v[i].bytes = dupBytes(src->v[j].bytes, src->v[j].size);
        if (src->v[j].rows) {
            dst->v[i].rows = calloc(1, sizeof(Rows));
            dst->v[i].rows->cols = rowsetCols(s, d->name);
            copyRows(dst->v[i].rows, src->v[j].rows, s, dst->c);
        }
    }
}

static int setv(Client *c, Paramset *ps, const char *name, int type, Value *x)
{
    AParamDef *def;
    int i;

    if (!ps) return fail(c, "DAPIC-HANDLE", "No such message, row or parameter set for %s", name);
    if ((i = findDef(ps->defs, name, &def)) < 0)
        return fail(c, "DAPIC-PARAM", "Unknown parameter %s", name);
    if (type >= 0 && !sameKind(def->type, type))
        return fail(c, "DAPIC-TYPE", "Parameter %s is of the %s type, not %s", name, typeNames[def->type],
                    typeNames[type]);
    clearValue(&ps->v[i]);
    ps->v[i] = *x;
    ps->v[i].bytes = NULL;
    if (type == BINARY) ps->v[i].bytes = dupBytes(x->bytes, x->size);
    return 0;
}

static int getv(Client *c, Paramset *ps, const char *name, int type, Value **x)
{
    AParamDef *def;
    int i;

    if (!ps) return fail(c, "DAPIC-HANDLE", "No such message or row for %s", name);
    if ((i = findDef(ps->defs, name, &def)) < 0)
        return fail(c, "DAPIC-PARAM", "Unknown parameter %s", name);
    if (!sameKind(def->type, type))
        return fail(c, "DAPIC-TYPE", "Parameter %s is of the %s type, not %s", name, typeNames[def->type],
                    typeNames[type]);
    if (!ps->v || !ps->v[i].isSet) return 1;
    *x = &ps->v[i];
    return 0;
}

/* The parameters that getParam* reads: the reply's outputs for an output name, else the inputs. */
static Paramset *paramsFor(Dapi *d, const char *name, Paramset *blank)
{
    if (findDef(d->s->out, name, NULL) < 0) return &d->in;
    if (d->reply) return &d->reply->out;
    blank->defs = d->s->out;
    blank->v = NULL;
    return blank;
}

/* The three families of value calls: each names its handle and finds the client and parameters. */
#define SET_Param    Dapi *d,
#define SET_Row      Dapi *d, unsigned row,
#define SET_Paramset Handle *h,
#define PS_SET_Param    NEED(d); Client *c = d->c; Paramset *ps = &d->in;
#define PS_SET_Row      NEED(d); Client *c = d->c; Paramset *ps = rowAt(&d->inputset, row, c);
#define PS_SET_Paramset NEED(h); Client *c = h->ps->c; Paramset *ps = h->ps;
#define GET_Param    Dapi *d,
#define GET_Row      Handle *h,
#define GET_Paramset Handle *h,
#define PS_GET_Param    NEED(d); Client *c = d->c; Paramset blank, *ps = paramsFor(d, n, &blank);
#define PS_GET_Row      NEED(h); Client *c = h->ps->c; Paramset *ps = h->ps;
#define PS_GET_Paramset PS_GET_Row

#define SETTERS(F, NullName) \
int dapic_set##F##Bool(SET_##F const char *n, int v) \
    { PS_SET_##F Value x = { .isSet = 1 }; x.i = v != 0; return setv(c, ps, n, BOOLEAN, &x); } \
int dapic_set##F##Integer(SET_##F const char *n, int64_t v) \
    { PS_SET_##F Value x = { .isSet = 1 }; x.i = v; return setv(c, ps, n, LONG, &x); } \
int dapic_set##F##Double(SET_##F const char *n, double v) \
    { PS_SET_##F Value x = { .isSet = 1 }; x.f = v; return setv(c, ps, n, DOUBLE, &x); } \
int dapic_set##F##Bytes(SET_##F const char *n, unsigned char *v, int size) \
    { PS_SET_##F Value x = { .isSet = 1 }; x.bytes = v; x.size = size; return setv(c, ps, n, BINARY, &x); } \
int dapic_set##F##Date(SET_##F const char *n, ADate *v) \
    { PS_SET_##F Value x = { .isSet = 1 }; x.ts.adate = *v; return setv(c, ps, n, DATE, &x); } \
int dapic_set##F##Time(SET_##F const char *n, ATime *v) \
    { PS_SET_##F Value x = { .isSet = 1 }; x.ts.atime = *v; return setv(c, ps, n, TIME, &x); } \
int dapic_set##F##DateTime(SET_##F const char *n, ADateTime *v) \
    { PS_SET_##F Value x = { .isSet = 1 }; x.ts.adate = v->adate; x.ts.atime = v->atime; return setv(c, ps, n, DATETIME, &x); } \
int dapic_set##F##Timestamp(SET_##F const char *n, ATimestamp *v) \
    { PS_SET_##F Value x = { .isSet = 1 }; x.ts = *v; return setv(c, ps, n, TIMESTAMP, &x); } \
int dapic_set##F##NullName(SET_##F const char *n) \
    { PS_SET_##F Value x = { .isSet = 0 }; return setv(c, ps, n, -1, &x); }

#define GETTERS(F) \
int dapic_get##F##Bool(GET_##F const char *n, int *v) \
    { PS_GET_##F Value *x; int rc = getv(c, ps, n, BOOLEAN, &x); if (!rc) *v = (int)x->i; return rc; } \
int dapic_get##F##Integer(GET_##F const char *n, int64_t *v) \
    { PS_GET_##F Value *x; int rc = getv(c, ps, n, LONG, &x); if (!rc) *v = x->i; return rc; } \
int dapic_get##F##Double(GET_##F const char *n, double *v) \
    { PS_GET_##F Value *x; int rc = getv(c, ps, n, DOUBLE, &x); if (!rc) *v = x->f; return rc; } \
int dapic_get##F##Bytes(GET_##F const char *n, unsigned char **v, int *size) \
    { PS_GET_##F Value *x; int rc = getv(c, ps, n, BINARY, &x); if (!rc) { *v = x->bytes; *size = x->size; } return rc; } \
int dapic_get##F##Date(GET_##F const char *n, ADate *v) \
    { PS_GET_##F Value *x; int rc = getv(c, ps, n, DATE, &x); if (!rc) *v = x->ts.adate; return rc; } \
int dapic_get##F##Time(GET_##F const char *n, ATime *v) \
    { PS_GET_##F Value *x; int rc = getv(c, ps, n, TIME, &x); if (!rc) *v = x->ts.atime; return rc; } \
int dapic_get##F##DateTime(GET_##F const char *n, ADateTime *v) \
    { PS_GET_##F Value *x; int rc = getv(c, ps, n, DATETIME, &x); \
      if (!rc) { v->adate = x->ts.adate; v->atime = x->ts.atime; } return rc; } \
int dapic_get##F##Timestamp(GET_##F const char *n, ATimestamp *v) \
    { PS_GET_##F Value *x; int rc = getv(c, ps, n, TIMESTAMP, &x); if (!rc) *v = x->ts; return rc; }

SETTERS(Param, Null)
SETTERS(Row, Null)
SETTERS(Paramset, ParamNull)
GETTERS(Param)
GETTERS(Row)
GETTERS(Paramset)

/* ---- rows ---- */

static Handle *handle(Paramset *ps, Reply *hold)
{
    Handle *h = malloc(sizeof *h);

    h->ps = ps;
    h->hold = hold;
    if (hold) {
        pthread_mutex_lock(&mu);
        hold->refs++;
        pthread_mutex_unlock(&mu);
    }
    return h;
}

static void releaseReply(Reply *r);

static int release(Handle **h)
{
    NEED(h && *h);
    releaseReply((*h)->hold);
    free(*h);
    *h = NULL;
    return 0;
}

int dapic_releaseParamset(Handle **h) { return release(h); }
int dapic_releaseRsRow(Handle **h) { return release(h); }

/* The index of the TABULAR parameter among the definitions, or -1 after recording why. */
static int rowsetIndex(Dapi *d, AParamDef *defs, const char *name, const char *what)
{
    AParamDef *def;
    int i = findDef(defs, name, &def);

    if (i < 0 || def->type != TABULAR) return fail(d->c, "DAPIC-ROWSET", "%s has no %s rowset %s", d->s->name, what, name);
    return i;
}

Handle *dapic_getInRowsetRow(Dapi *d, const char *name, unsigned index)
{
    Value *v;
    Paramset *row;
    int i;

    if (!d || (i = rowsetIndex(d, d->s->in, name, "input")) < 0) return NULL;
    v = &d->in.v[i];
    if (!v->rows) {
        clearValue(v);
        v->rows = calloc(1, sizeof(Rows));
        v->rows->cols = rowsetCols(d->s, name);
        v->isSet = 1;
    }
    if (!(row = rowAt(v->rows, index, d->c))) {
        fail(d->c, "DAPIC-ROW", "Row %u of the input rowset %s: rows start at 1", index, name);
        return NULL;
    }
    return handle(row, NULL);
}

/* The rows of an output rowset in the message's reply (NULL: none); -1 after recording why. */
static int outRows(Dapi *d, const char *name, Rows **rows)
{
    int i;

    *rows = NULL;
    if (rowsetIndex(d, d->s->out, name, "output") < 0) return -1;
    if (d->reply && (i = findDef(d->reply->out.defs, name, NULL)) >= 0) *rows = d->reply->out.v[i].rows;
    return 0;
}

int dapic_getOutRowsetRowCount(Dapi *d, const char *name)
{
    Rows *r;

    NEED(d);
    if (outRows(d, name, &r) < 0) return -1;
    return r ? r->n : 0;
}

Handle *dapic_getOutRowsetRow(Dapi *d, const char *name, unsigned index)
{
    Rows *r;

    if (!d || outRows(d, name, &r) < 0) return NULL;
    if (!r || index == 0 || index > (unsigned)r->n) {
        fail(d->c, "DAPIC-ROW", "The output rowset %s has no row %u", name, index);
        return NULL;
    }
    return handle(r->row[index - 1], d->reply);
}

int dapic_getRsRowCount(Dapi *d)
{
    NEED(d);
    return d->reply ? d->reply->resultset.n : 0;
}

Handle *dapic_getRsRow(Dapi *d, unsigned index)
{
    if (!d) return NULL;
    if (!d->reply || index == 0 || index > (unsigned)d->reply->resultset.n) {
        fail(d->c, "DAPIC-ROW", "The resultset of %s has no row %u", d->s->name, index);
        return NULL;
    }
    return handle(d->reply->resultset.row[index - 1], d->reply);
}

/* ---- configuration ---- */

static int typeCode(const char *name)
{
    int i;

    for (i = 0; i <= OTHER; i++)
        if (!strcmp(typeNames[i], name)) return i;
    return -1;
}

/* Reads "[setName] name:TYPE[*] ..."; a set name is taken only where setName is given. */
static const char *parseDefs(char *p, AParamDef **list, char **setName, char *err, size_t size)
{
    AParamDef **tail = list;
    char *w, *t;

    if (*list) return "defined twice";
    while ((w = word(&p)) != NULL) {
        size_t len;
        int type, encrypted = 0;

        if (!(t = strchr(w, ':'))) {
            if (!setName || *setName || *list) {
                snprintf(err, size, "'%s' is not name:TYPE", w);
                return err;
            }
            *setName = strdup(w);
            continue;
        }
        *t++ = 0;
        len = strlen(t);
        if (len && t[len - 1] == '*') {
            t[--len] = 0;
            encrypted = 1;
        }
        if ((type = typeCode(t)) < 0) {
            snprintf(err, size, "unknown type name '%s'", t);
            return err;
        }
        *tail = calloc(1, sizeof **tail);
        (*tail)->name = strdup(w);
        (*tail)->type = type;
        (*tail)->encrypted = encrypted;
        tail = &(*tail)->next;
    }
    return NULL;
}

static Named *addNamed(Named **list, const char *name)
{
    Named *n = calloc(1, sizeof *n);

    n->name = strdup(name);
    n->next = *list;
    *list = n;
    return n;
}

/* "CODE text" into its two parts. */
static void codeAndText(char *v, char **code, char **text)
{
    char *w = word(&v);

    replace(code, w ? w : "");
    replace(text, trim(v));
}

static const char *serviceKey(Service *s, const char *key, char *v, char *err, size_t size)
{
    long n;

    if (!strcmp(key, "in")) return parseDefs(v, &s->in, NULL, err, size);
    if (!strcmp(key, "out")) return parseDefs(v, &s->out, NULL, err, size);
    if (!strcmp(key, "inputset")) return parseDefs(v, &s->inputset, &s->inputsetName, err, size);
    if (!strcmp(key, "resultset")) return parseDefs(v, &s->resultset, &s->resultsetName, err, size);
    if (!strncmp(key, "rowset.", 7)) {
        return parseDefs(v, &addNamed(&s->rowsets, key + 7)->defs, NULL, err, size);
    }
    if (!strncmp(key, "extra.", 6)) {
        AExtraInfo **tail = &addNamed(&s->extras, key + 6)->extra;
        char *w;

        while ((w = word(&v)) != NULL) {
            size_t len = strlen(w);

            *tail = calloc(1, sizeof **tail);
            if (len > 1 && w[len - 1] == '*') {
                w[len - 1] = 0;
                (*tail)->encrypted = 1;
            }
            (*tail)->path = strdup(w);
            tail = &(*tail)->next;
        }
        return NULL;
    }
    if (!strcmp(key, "warning")) {
        codeAndText(v, &s->warnCode, &s->warnText);
        return NULL;
    }
    if (!strcmp(key, "error")) {
        codeAndText(v, &s->errCode, &s->errText);
        return NULL;
    }
    if (!number(v, &n)) {
        snprintf(err, size, "'%s' is not a number", v);
        return err;
    }
    if (!strcmp(key, "timeout")) s->timeout = n;
    else if (!strcmp(key, "version")) s->messageVersion = (int)n;
    else if (!strcmp(key, "replyRequired")) s->replyRequired = n != 0;
    else if (!strcmp(key, "persistent")) s->persistent = n != 0;
    else if (!strcmp(key, "fatal")) s->fatal = n != 0;
    else if (!strcmp(key, "silent")) s->silent = n != 0;
    else {
        snprintf(err, size, "unknown key '%s'", key);
        return err;
    }
    return NULL;
}

static const char *clientKey(Client *c, const char *key, const char *v, char *err, size_t size)
{
    int i;

    for (i = 0; i < NTEXT; i++)
        if (!strcmp(key, textKeys[i])) {
            replace(&c->text[i], v);
            return NULL;
        }
    for (i = 0; i < NNUM; i++)
        if (!strcmp(key, numKeys[i])) {
            if (number(v, &c->num[i])) return NULL;
            snprintf(err, size, "'%s' is not a number", v);
            return err;
        }
    snprintf(err, size, "unknown setting '%s'", key);
    return err;
}

static const char *section(Client *c, char *line, Service **s)
{
    char *p = line + 1, *end = strchr(p, ']'), *w[3];
    int i;

    if (!end || *trim(end + 1)) return "a section is [SYSTEM NAME VERSION]";
    *end = 0;
    for (i = 0; i < 3; i++)
        if (!(w[i] = word(&p))) return "a section is [SYSTEM NAME VERSION]";
    if (word(&p)) return "a section is [SYSTEM NAME VERSION]";
    *s = calloc(1, sizeof **s);
    (*s)->system = strdup(w[0]);
    (*s)->name = strdup(w[1]);
    (*s)->version = strdup(w[2]);
    (*s)->timeout = 30;
    (*s)->messageVersion = 1;
    (*s)->replyRequired = 1;
    (*s)->next = c->services;
    c->services = *s;
    return NULL;
}

static void freeDefs(AParamDef *d)
{
    while (d) {
        AParamDef *next = d->next;
        free(d->name);
        free(d);
        d = next;
    }
}

static void freeServices(Service *s)
{
    while (s) {
        Service *next = s->next;
        Named *n;

        freeDefs(s->in);
        freeDefs(s->out);
        freeDefs(s->inputset);
        freeDefs(s->resultset);
        while ((n = s->rowsets) != NULL) {
            s->rowsets = n->next;
            freeDefs(n->defs);
            free(n->name);
            free(n);
        }
        while ((n = s->extras) != NULL) {
            AExtraInfo *e = n->extra;
            s->extras = n->next;
            while (e) {
                AExtraInfo *en = e->next;
                free(e->path);
                free(e);
                e = en;
            }
            free(n->name);
            free(n);
        }
        free(s->system); free(s->name); free(s->version); free(s->inputsetName); free(s->resultsetName);
        free(s->warnCode); free(s->warnText); free(s->errCode); free(s->errText);
        free(s);
        s = next;
    }
}

int dapic_setWrapperSystemType(const char *v) { replace(&wrapper[0], v); return 0; }
int dapic_setWrapperVersion(const char *v) { replace(&wrapper[1], v); return 0; }
int dapic_setWrapperEnvironment(const char *v) { replace(&wrapper[2], v); return 0; }

int dapic_uninitClient(Client **h);

Client *dapic_initClient(const char *path)
{
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[8192], err[512];
    const char *bad = NULL;
    Service *s = NULL;
    Client *c;
    int i, no = 0, why = path ? errno : EINVAL;

    if (!f) {
        fail(NULL, "DAPIC-CFG", "Cannot initialize a client from %s", path ? path : "(null)");
        because(NULL, "DAPIC-CFG", "%s: %s", path ? path : "(null)", strerror(why));
        return NULL;
    }
    c = calloc(1, sizeof *c);
    for (i = 0; i < NTEXT; i++) c->text[i] = strdup(i == ENCODING ? "UTF-8" : "");
    c->num[READ_WAIT] = 1000;
    while (!bad && fgets(line, sizeof line, f)) {
        char *p = trim(line), *eq;

        no++;
        if (!*p || *p == '#') continue;
        if (*p == '[') bad = section(c, p, &s);
        else if (!(eq = strchr(p, '='))) bad = "expected Key = value";
        else {
            *eq = 0;
            bad = s ? serviceKey(s, trim(p), trim(eq + 1), err, sizeof err)
                    : clientKey(c, trim(p), trim(eq + 1), err, sizeof err);
        }
    }
    fclose(f);
    if (bad) {
        fail(NULL, "DAPIC-CFG", "Cannot initialize a client from %s", path);
        because(NULL, "DAPIC-CFG", "%s:%d: %s", path, no, bad);
        dapic_uninitClient(&c);
        return NULL;
    }
    for (s = c->services; s; s = s->next) {
        AParamDef *d;

        Named *n;

        for (d = s->in; d; d = d->next) d->extraInfo = (n = named(s->extras, d->name)) ? n->extra : NULL;
        for (d = s->out; d; d = d->next) d->extraInfo = (n = named(s->extras, d->name)) ? n->extra : NULL;
    }
    return c;
}

int dapic_uninitClient(Client **h)
{
    Client *c;
    int i;

    NEED(h && *h);
    c = *h;
    while (c->queue) {
        Reply *r = c->queue;
        c->queue = r->next;
        releaseReply(r);
    }
    for (i = 0; i < NTEXT; i++) free(c->text[i]);
    freeServices(c->services);
    freeErrors(c->error);
    free(c);
    *h = NULL;
    return 0;
}

/* ---- client settings ---- */

#define TEXT_GET(Name, index) \
int dapic_get##Name(Client *c, char **v) { NEED(c); *v = c->text[index]; return 0; }
#define TEXT_SET(Name, index) \
int dapic_set##Name(Client *c, const char *v) { NEED(c); replace(&c->text[index], v); return 0; }
#define FLAG_GET(Name, index) \
int dapic_get##Name(Client *c, int *v) { NEED(c); *v = (int)c->num[index]; return 0; }

TEXT_GET(ClientClientUserName, CLIENT_USER)
TEXT_SET(ClientClientUserName, CLIENT_USER)
TEXT_GET(ClientServerUserName, SERVER_USER)
TEXT_SET(ClientServerUserName, SERVER_USER)
TEXT_GET(OriginatingAppID, APP_ID)
TEXT_SET(OriginatingAppID, APP_ID)
TEXT_GET(OriginatingSysID, SYS_ID)
TEXT_SET(OriginatingSysID, SYS_ID)
TEXT_GET(OriginatingOperationID, OPERATION_ID)
TEXT_SET(OriginatingOperationID, OPERATION_ID)
TEXT_GET(DataEncoding, ENCODING)
TEXT_GET(AppLevel, APP_LEVEL)
FLAG_GET(ValidateRequest, VALIDATE_REQUEST)
FLAG_GET(ValidateResponse, VALIDATE_RESPONSE)
FLAG_GET(CreateSignature, CREATE_SIGNATURE)
FLAG_GET(VerifySignature, VERIFY_SIGNATURE)
FLAG_GET(BesimEnabled, BESIM)
FLAG_GET(ExternalPersistentCache, EXTERNAL_CACHE)
FLAG_GET(FileEmulationEnabled, FILE_EMULATION)
FLAG_GET(EncryptionEnabled, ENCRYPTION)
FLAG_GET(ClientCompress, COMPRESS)

int dapic_setClientCompress(Client *c, int flag)
{
    NEED(c);
    c->num[COMPRESS] = flag != 0;
    return 0;
}

static int setListener(Client *c, Listener listener, EnhancedListener enhanced, void *ctx)
{
    NEED(c);
    pthread_mutex_lock(&mu);
    c->listener = listener;
    c->enhancedListener = enhanced;
    c->ctx = ctx;
    pthread_mutex_unlock(&mu);
    return 0;
}

int dapic_setEventListener(Client *c, Listener l, void *ctx) { return setListener(c, l, NULL, ctx); }
int dapic_setEnhancedEventListener(Client *c, EnhancedListener l, void *ctx) { return setListener(c, NULL, l, ctx); }

/* ---- messages ---- */

Dapi *dapic_createDapi(Client *c, const char *system, const char *name, const char *version)
{
    Service *s;
    Dapi *d;

    if (!c) {
        fail(NULL, "DAPIC-HANDLE", "dapic_createDapi: the handle is NULL");
        return NULL;
    }
    for (s = c->services; s; s = s->next)
        if (!strcmp(s->system, system) && !strcmp(s->name, name) && !strcmp(s->version, version)) break;
    if (!s) {
        fail(c, "DAPIC-NODAPI", "The Dapi %s %s %s is not defined", system, name, version);
        return NULL;
    }
    d = calloc(1, sizeof *d);
    d->c = c;
    d->s = s;
    initPs(&d->in, s->in, c);
    d->inputset.cols = s->inputset;
    d->uuid = strdup("");
    d->correl = strdup("");
    d->clientUser = copyText(c->text[CLIENT_USER]);
    d->serverUser = copyText(c->text[SERVER_USER]);
    d->compress = c->num[COMPRESS] != 0;
    return d;
}

static void releaseReply(Reply *r)
{
    int last;

    if (!r) return;
    pthread_mutex_lock(&mu);
    last = --r->refs == 0;
    pthread_mutex_unlock(&mu);
    if (!last) return;
    freePs(&r->out);
    freeRows(&r->resultset);
    free(r->body);
    free(r);
}

int dapic_destroyDapi(Dapi **h)
{
    Dapi *d;

    NEED(h && *h);
    d = *h;
    freePs(&d->in);
    freeRows(&d->inputset);
    releaseReply(d->reply);
    free(d->body); free(d->uuid); free(d->correl); free(d->clientUser); free(d->serverUser);
    free(d);
    *h = NULL;
    return 0;
}

#define DAPI_GET(Name, T, expr) \
int dapic_##Name(Dapi *d, T *v) { NEED(d); *v = (expr); return 0; }
#define DAPI_SET(Name, field) \
int dapic_##Name(Dapi *d, const char *v) { NEED(d); replace(&d->field, v); return 0; }
#define R d->reply

DAPI_GET(getDapiMessageID, char *, d->msgID)
DAPI_GET(getRequestCorrelID, char *, d->correl)
DAPI_SET(setRequestCorrelID, correl)
DAPI_GET(getRequestUUID, char *, d->uuid)
DAPI_SET(setRequestUUID, uuid)
DAPI_GET(getDapiClientUserName, char *, d->clientUser)
DAPI_SET(setDapiClientUserName, clientUser)
DAPI_GET(getDapiServerUserName, char *, d->serverUser)
DAPI_SET(setDapiServerUserName, serverUser)
DAPI_GET(getDapiCompress, int, d->compress)
DAPI_GET(getDapiName, char *, d->s->name)
DAPI_GET(isDapiReplyRequired, int, d->s->replyRequired)
DAPI_GET(getDapiTimeout, int64_t, d->s->timeout)
DAPI_GET(getDapiMessageVersion, int, d->s->messageVersion)
DAPI_GET(getDapiRequestPersistence, int, d->s->persistent)
DAPI_GET(getDapiResponsePersistence, int, d->s->persistent)
DAPI_GET(isDapiWarningIssued, int, R && R->s->warnCode)
DAPI_GET(getDapiWarningCode, char *, R ? R->s->warnCode : NULL)
DAPI_GET(getDapiWarningMessage, char *, R ? R->s->warnText : NULL)
DAPI_GET(isDapiErrorIssued, int, R && R->s->errCode)
DAPI_GET(isDapiFatalErrorIssued, int, R && R->s->errCode && R->s->fatal)
DAPI_GET(getDapiErrorCode, char *, R ? R->s->errCode : NULL)
DAPI_GET(getDapiErrorMessage, char *, R ? R->s->errText : NULL)
DAPI_GET(getDapiInParamDefs, AParamDef *, d->s->in)
DAPI_GET(getDapiOutParamDefs, AParamDef *, d->s->out)
DAPI_GET(getDapiInputsetParamDefs, AParamDef *, d->s->inputset)
DAPI_GET(getDapiResultsetParamDefs, AParamDef *, d->s->resultset)
DAPI_GET(getDapiInputsetName, char *, d->s->inputsetName)
DAPI_GET(getDapiResultsetName, char *, d->s->resultsetName)

int dapic_setDapiCompress(Dapi *d, int flag)
{
    NEED(d);
    d->compress = flag != 0;
    return 0;
}

static int rowsetDefs(Dapi *d, AParamDef *defs, const char *name, AParamDef **v, const char *what)
{
    NEED(d);
    if (rowsetIndex(d, defs, name, what) < 0) return -1;
    *v = rowsetCols(d->s, name);
    return 0;
}

int dapic_getDapiInRowsetParamDefs(Dapi *d, const char *name, AParamDef **v)
{
    return rowsetDefs(d, d ? d->s->in : NULL, name, v, "input");
}

int dapic_getDapiOutRowsetParamDefs(Dapi *d, const char *name, AParamDef **v)
{
    return rowsetDefs(d, d ? d->s->out : NULL, name, v, "output");
}

int dapic_generateAndSetRequestUUID(Dapi *d, char **v)
{
    unsigned char b[16];
    FILE *f = fopen("/dev/urandom", "rb");
    char text[37];
    int i;

    NEED(d);
    if (!f || fread(b, 1, sizeof b, f) != sizeof b)
        for (i = 0; i < 16; i++) b[i] = (unsigned char)(rand() ^ (clock() >> 3));
    if (f) fclose(f);
    b[6] = (b[6] & 0x0F) | 0x40;   /* version 4: random */
    b[8] = (b[8] & 0x3F) | 0x80;
    for (i = 0; i < 16; i++) sprintf(text + 2 * i + (i > 3) + (i > 5) + (i > 7) + (i > 9), "%02x", b[i]);
    text[8] = text[13] = text[18] = text[23] = '-';
    replace(&d->uuid, text);
    *v = d->uuid;
    return 0;
}

int dapic_setRequestBytes(Dapi *d, unsigned char *b, int size)
{
    NEED(d);
    if (size > 0 && d->c->num[VALIDATE_REQUEST] && hasXmlInput(d->s) && !looksXml(b, size)) {
        fail(d->c, "DAPIC-VALIDATION", "The request of %s is not XML", d->s->name);
        return -3;
    }
    free(d->body);
    d->body = NULL;
    d->bodySize = 0;
    d->hasBody = b != NULL;
    if (b) {
        d->body = dupBytes(b, size);
        d->bodySize = size;
    }
    return 0;
}

int dapic_getResponseBytes(Dapi *d, unsigned char **b, int *size)
{
    NEED(d);
    if (!R || !R->hasBody) return 1;
    *b = R->body;
    *size = R->bodySize;
    return 0;
}

/* ---- transport ---- */

/* The back-end stand-in: the reply to a request, computed from it. */
static Reply *serve(Dapi *d)
{
    Reply *r = calloc(1, sizeof *r);

    r->refs = 1;
    strcpy(r->msgID, d->msgID);
    r->s = d->s;
    initPs(&r->out, d->s->out, d->c);
    copyPs(&r->out, &d->in, d->s);
    r->resultset.cols = d->s->resultset;
    copyRows(&r->resultset, &d->inputset, d->s, d->c);
    r->hasBody = d->hasBody;
    if (d->hasBody) {
        r->body = dupBytes(d->body, d->bodySize);
        r->bodySize = d->bodySize;
    }
    return r;
}

int dapic_putDapiRequest(Dapi *d)
{
    static unsigned long long counter;
    static unsigned start;
    Client *c;
    Reply *r, **tail;
    Listener listener;
    EnhancedListener enhanced;
    void *ctx;

    NEED(d);
    c = d->c;
    pthread_mutex_lock(&mu);
    if (!start) start = (unsigned)time(NULL);
    snprintf(d->msgID, sizeof d->msgID, "%08x%016llx", start, ++counter);
    pthread_mutex_unlock(&mu);
    if (!d->s->replyRequired || d->s->silent) return 0;

    r = serve(d);
    pthread_mutex_lock(&mu);
    for (tail = &c->queue; *tail; tail = &(*tail)->next) {}
    *tail = r;
    listener = c->listener;
    enhanced = c->enhancedListener;
    ctx = c->ctx;
    pthread_cond_broadcast(&arrived);
    pthread_mutex_unlock(&mu);

    if (enhanced)
        enhanced(c->text[QUEUE_MANAGER], c->text[REPLY_QUEUE], d->msgID, c->text[SYS_ID], c->text[APP_ID],
                 d->s->name, d->s->version, ctx);
    else if (listener)
        listener(d->msgID, ctx);
    return 0;
}

/* Takes (or, keeping it queued, reads) the reply with that ID, waiting up to ms (-1: no limit). */
static Reply *await(Client *c, const char *id, int64_t ms, int keep)
{
    struct timespec until;
    Reply *r, **p;

    clock_gettime(CLOCK_REALTIME, &until);
    if (ms > 0) {
        until.tv_sec += ms / 1000;
        until.tv_nsec += (ms % 1000) * 1000000L;
        if (until.tv_nsec >= 1000000000L) {
            until.tv_sec++;
            until.tv_nsec -= 1000000000L;
        }
    }
    pthread_mutex_lock(&mu);
    for (;;) {
        for (p = &c->queue; *p && strcmp((*p)->msgID, id); p = &(*p)->next) {}
        if ((r = *p) != NULL) {
            if (keep) r->refs++;
            else *p = r->next;
            break;
        }
        if (ms == 0) break;
        if (ms < 0) pthread_cond_wait(&arrived, &mu);
        else if (pthread_cond_timedwait(&arrived, &mu, &until) == ETIMEDOUT) ms = 0;
    }
    pthread_mutex_unlock(&mu);
    return r;
}

static int receive(Dapi *d, const char *id, int64_t timeout, int keep)
{
    Client *c;
    Reply *r;
    Service *s;

    NEED(d);
    c = d->c;
    if (timeout == -2) timeout = c->num[READ_WAIT];
    if (timeout < -1) return fail(c, "DAPIC-TIMEOUT", "Invalid timeout %lld", (long long)timeout);
    if (!id || !*id) return fail(c, "DAPIC-NOREQUEST", "No request of %s has been sent", d->s->name);
    if (!(r = await(c, id, timeout, keep))) {
        fail(c, "DAPIC-TIMEOUT", "No reply to message %s within %lld ms", id, (long long)timeout);
        return 1;
    }
    releaseReply(d->reply);
    d->reply = r;
    s = r->s;
    if (s->errCode) {
        failed(c, s->fatal ? FATAL : ERROR, "DAPIC-BACKEND", "Back-end error on %s %s %s: [%s] %s", s->system,
               s->name, s->version, s->errCode, s->errText);
        return -2;
    }
    if (c->num[VALIDATE_RESPONSE] && hasXmlInput(s) && r->hasBody && !looksXml(r->body, r->bodySize)) {
        fail(c, "DAPIC-VALIDATION", "The response of %s is not XML", s->name);
        return -3;
    }
    return 0;
}

int dapic_getDapiResponse(Dapi *d, int64_t timeout) { return receive(d, d ? d->msgID : NULL, timeout, 0); }
int dapic_getDapiResponseMsgID(Dapi *d, const char *id, int64_t timeout) { return receive(d, id, timeout, 0); }
int dapic_browseDapiResponse(Dapi *d) { return receive(d, d ? d->msgID : NULL, -2, 1); }

int dapic_callDapi(Dapi *d)
{
    NEED(d);
    if (dapic_putDapiRequest(d) != 0) return -1;
    if (!d->s->replyRequired) return 0;
    return receive(d, d->msgID, d->s->timeout * 1000, 0);
}
