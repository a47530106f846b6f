/*
 * Stand-in for BellalioMailDLL.dll, the vendor's native encryption library, which cannot be had
 * here; not the vendor's code, written from the add-in's calls. It keeps one state per session,
 * its options file ("options": keyLocation, plainTextOnly, alwaysSave, deleteAfterClose as
 * name=value lines) and its log (bellalio.log) under $BELLALIO_HOME (default ~/.bellalio), and
 * finds the user's BellalioSignature as the first *.zky file in the key location (default
 * $BELLALIO_HOME/keys): address, expiry date (yyyy-mm-dd) and secret, one a line.
 * Its cipher is a plain stand-in (a keyed XOR stream), not real encryption.
 * Built with gcc into a shared object named BellalioMailDLL.dll beside DrareVio.dll.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef void (*error_callback)(const char *error);
typedef void (*expiring_callback)(const char *emailAddress, const char *expirationDate);
typedef void (*expired_callback)(void);
typedef void (*message_callback)(const char *sender, int toCount, char **to, int ccCount, char **cc,
    const char *subject, int importance, char wantsDeliveryReceipt, const char *plainTextBody,
    const char *rtfBody, int attachmentCount, char **attachmentPaths, char **attachmentNames);

#define RESULT_SIZE 150
#define PAYLOAD_NAME "SecureMessage.bellalio"
#define PAYLOAD_MAGIC "BELLALIO-PAYLOAD 1\n"
#define NOTICE "This message is secured by BellalioMail. Open the attached " PAYLOAD_NAME " with BellalioMail to read it."

typedef struct { int count; char **items; } list;

typedef struct session {
    char id[64];
    list to, cc, attachments;
    char *subject, *plainTextBody, *rtfBody;
    int importance, readReceipt, deliveryReceipt;
    message_callback processed, postProcessed;
    error_callback error;
    expiring_callback expiring;
    expired_callback expired;
    struct session *next;
} session;

typedef struct { char address[256], expiry[64], secret[256]; } signature;
typedef struct { unsigned char *data; size_t length, capacity; } buffer;
typedef struct { const unsigned char *at, *end; int ok; } reader;

static session *sessions;
static int sessionCount;
static const char *optionNames[] = { "keyLocation", "plainTextOnly", "alwaysSave", "deleteAfterClose" };

static void home_file(char *out, size_t size, const char *name)
{
    const char *home = getenv("BELLALIO_HOME");
    char folder[4096];
    if (home && *home)
        snprintf(folder, sizeof folder, "%s", home);
    else
        snprintf(folder, sizeof folder, "%s/.bellalio", getenv("HOME") ? getenv("HOME") : ".");
    mkdir(folder, 0700);
    snprintf(out, size, "%s/%s", folder, name);
}

static void write_log(const char *level, const char *message)
{
    char path[4096], stamp[32];
    time_t now = time(NULL);
    struct tm local;
    home_file(path, sizeof path, "bellalio.log");
    FILE *log = fopen(path, "a");
    if (!log)
        return;
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime_r(&now, &local));
    fprintf(log, "%s %s %s\n", stamp, level, message ? message : "");
    fclose(log);
}

void info(const char *message) { write_log("INFO", message); }

void logerror(const char *message) { write_log("ERROR", message); }

/* The add-in hands over Windows paths. */
static char *unix_path(const char *path)
{
    char *copy = strdup(path ? path : "");
    for (char *c = copy; *c; c++)
        if (*c == '\\')
            *c = '/';
    return copy;
}

static const char *base_name(const char *path)
{
    const char *slash = strrchr(path, '/');
    return slash ? slash + 1 : path;
}

static void list_add(list *l, const char *item)
{
    l->items = realloc(l->items, sizeof(char *) * (l->count + 1));
    l->items[l->count++] = strdup(item ? item : "");
}

static void list_free(list *l)
{
    for (int i = 0; i < l->count; i++)
        free(l->items[i]);
    free(l->items);
    l->items = NULL;
    l->count = 0;
}

static void clear_message(session *s)
{
    list_free(&s->to);
    list_free(&s->cc);
    list_free(&s->attachments);
    free(s->subject);
    free(s->plainTextBody);
    free(s->rtfBody);
    s->subject = s->plainTextBody = s->rtfBody = NULL;
    s->importance = 1;
    s->readReceipt = s->deliveryReceipt = 0;
}

static session *find(const char *id)
{
    for (session *s = sessions; s && id; s = s->next)
        if (strcmp(s->id, id) == 0)
            return s;
    return NULL;
}

static void set_text(char **field, const char *value)
{
    free(*field);
    *field = strdup(value ? value : "");
}

static void default_option(int type, char *out, size_t size)
{
    if (type == 0)
        home_file(out, size, "keys");
    else
        snprintf(out, size, "false");
}

static void read_option(int type, char *out, size_t size)
{
    char path[4096], line[4096];
    size_t length = strlen(optionNames[type]);
    default_option(type, out, size);
    home_file(path, sizeof path, "options");
    FILE *file = fopen(path, "r");
    if (!file)
        return;
    while (fgets(line, sizeof line, file))
    {
        line[strcspn(line, "\r\n")] = 0;
        if (strncmp(line, optionNames[type], length) == 0 && line[length] == '=')
        {
            snprintf(out, size, "%s", line + length + 1);
            break;
        }
    }
    fclose(file);
}

static int read_line(FILE *file, char *out, size_t size)
{
    if (!fgets(out, (int)size, file))
        return 0;
    out[strcspn(out, "\r\n")] = 0;
    return 1;
}

/* The first *.zky file of the key location, by name. */
static int load_signature(signature *key, int *files)
{
    char option[4096];
    struct dirent **names;
    int found = 0;
    read_option(0, option, sizeof option);
    char *folder = unix_path(option);
    int count = scandir(folder, &names, NULL, alphasort);
    *files = 0;
    for (int i = 0; i < count; i++)
    {
        size_t length = strlen(names[i]->d_name);
        if (length > 4 && strcmp(names[i]->d_name + length - 4, ".zky") == 0)
        {
            char path[8192];
            snprintf(path, sizeof path, "%s/%s", folder, names[i]->d_name);
            FILE *file = found ? NULL : fopen(path, "r");
            if (file)
            {
                found = read_line(file, key->address, sizeof key->address) && read_line(file, key->expiry, sizeof key->expiry)
                    && read_line(file, key->secret, sizeof key->secret);
                fclose(file);
            }
            (*files)++;
        }
        free(names[i]);
    }
    if (count >= 0)
        free(names);
    free(folder);
    return found;
}

/* Whole days from today to the expiry date; negative once it has passed or when unreadable. */
static long days_left(const char *expiry)
{
    int year, month, day;
    if (sscanf(expiry, "%d-%d-%d", &year, &month, &day) != 3)
        return -1;
    time_t now = time(NULL);
    struct tm today, until = { 0 };
    localtime_r(&now, &today);
    today.tm_hour = until.tm_hour = 12;
    today.tm_min = today.tm_sec = 0;
    today.tm_isdst = until.tm_isdst = -1;
    until.tm_year = year - 1900;
    until.tm_mon = month - 1;
    until.tm_mday = day;
    double seconds = difftime(mktime(&until), mktime(&today));
    return (long)(seconds / 86400.0 + (seconds >= 0 ? 0.5 : -0.5));
}

static void cipher(unsigned char *data, size_t length, const char *secret)
{
    uint64_t state = 1469598103934665603ULL;
    for (const char *c = secret; *c; c++)
        state = (state ^ (unsigned char)*c) * 1099511628211ULL;
    for (size_t i = 0; i < length; i++)
    {
        state = state * 6364136223846793005ULL + 1442695040888963407ULL;
        data[i] ^= (unsigned char)(state >> 56);
    }
}

static void put_bytes(buffer *b, const void *data, size_t length)
{
    if (b->length + length > b->capacity)
    {
        b->capacity = (b->length + length) * 2;
        b->data = realloc(b->data, b->capacity);
    }
    memcpy(b->data + b->length, data, length);
    b->length += length;
}

static void put_field(buffer *b, const void *data, size_t length)
{
    char head[32];
    put_bytes(b, head, (size_t)snprintf(head, sizeof head, "%zu\n", length));
    put_bytes(b, data, length);
}

static void put_text(buffer *b, const char *text)
{
    put_field(b, text ? text : "", strlen(text ? text : ""));
}

static void put_number(buffer *b, long number)
{
    char text[32];
    snprintf(text, sizeof text, "%ld", number);
    put_text(b, text);
}

static char *get_field(reader *r, size_t *length)
{
    size_t size = 0;
    while (r->ok && r->at < r->end && *r->at >= '0' && *r->at <= '9')
        size = size * 10 + (size_t)(*r->at++ - '0');
    if (!r->ok || r->at >= r->end || *r->at != '\n' || (size_t)(r->end - r->at - 1) < size)
    {
        r->ok = 0;
        size = 0;
    }
    else
        r->at++;
    char *field = malloc(size + 1);
    memcpy(field, r->at, size);
    field[size] = 0;
    r->at += size;
    if (length)
        *length = size;
    return field;
}

static int get_count(reader *r)
{
    char *text = get_field(r, NULL);
    long number = strtol(text, NULL, 10);
    free(text);
    if (number < 0 || number > 100000)
        r->ok = 0;
    return r->ok ? (int)number : 0;
}

static unsigned char *read_file(const char *path, size_t *length)
{
    char *local = unix_path(path);
    FILE *file = fopen(local, "rb");
    free(local);
    if (!file)
        return NULL;
    fseek(file, 0, SEEK_END);
    long size = ftell(file);
    fseek(file, 0, SEEK_SET);
    unsigned char *data = malloc(size > 0 ? (size_t)size : 1);
    *length = fread(data, 1, size > 0 ? (size_t)size : 0, file);
    fclose(file);
    return data;
}

static int write_file(const char *path, const void *data, size_t length)
{
    FILE *file = fopen(path, "wb");
    if (!file)
        return 0;
    int written = fwrite(data, 1, length, file) == length;
    return fclose(file) == 0 && written;
}

static char *new_temp_folder(void)
{
    char folder[4096];
    snprintf(folder, sizeof folder, "%s/bellalio-native-XXXXXX", getenv("TMPDIR") && *getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp");
    return mkdtemp(folder) ? strdup(folder) : NULL;
}

static void report_error(session *s, const char *error)
{
    logerror(error);
    if (s->error)
        s->error(error);
}

static void free_items(char **items, int count)
{
    for (int i = 0; i < count; i++)
        free(items[i]);
    free(items);
}

void startSession(char *result)
{
    session *s = calloc(1, sizeof *s);
    snprintf(s->id, sizeof s->id, "session-%d-%d", (int)getpid(), ++sessionCount);
    s->importance = 1;
    s->next = sessions;
    sessions = s;
    snprintf(result, RESULT_SIZE, "%s", s->id);
}

void finishSession(const char *id)
{
    for (session **link = &sessions; *link; link = &(*link)->next)
        if (strcmp((*link)->id, id) == 0)
        {
            session *s = *link;
            *link = s->next;
            clear_message(s);
            free(s);
            return;
        }
}

void beginSetup(const char *id) { session *s = find(id); if (s) clear_message(s); }
void cleanup(const char *id) { session *s = find(id); if (s) clear_message(s); }

void addAttachment(const char *id, const char *fileName) { session *s = find(id); if (s) list_add(&s->attachments, fileName); }
void addTORecipient(const char *id, const char *email) { session *s = find(id); if (s) list_add(&s->to, email); }
void addCCRecipient(const char *id, const char *email) { session *s = find(id); if (s) list_add(&s->cc, email); }
void setSubject(const char *id, const char *subject) { session *s = find(id); if (s) set_text(&s->subject, subject); }
void setPlainTextBody(const char *id, const char *body) { session *s = find(id); if (s) set_text(&s->plainTextBody, body); }
void setRTFBody(const char *id, const char *body) { session *s = find(id); if (s) set_text(&s->rtfBody, body); }
void setImportance(const char *id, int importance) { session *s = find(id); if (s) s->importance = importance; }
void setReceipt(const char *id) { session *s = find(id); if (s) s->readReceipt = 1; }
void setDeliveryReceipt(const char *id) { session *s = find(id); if (s) s->deliveryReceipt = 1; }

void setMessageProcessedCallback(const char *id, message_callback cb) { session *s = find(id); if (s) s->processed = cb; }
void setMessagePostProcessedCallback(const char *id, message_callback cb) { session *s = find(id); if (s) s->postProcessed = cb; }
void setErrorCallback(const char *id, error_callback cb) { session *s = find(id); if (s) s->error = cb; }
void setKeyExpirationWarningCallback(const char *id, expiring_callback cb) { session *s = find(id); if (s) s->expiring = cb; }
void setKeyExpiredWarningCallback(const char *id, expired_callback cb) { session *s = find(id); if (s) s->expired = cb; }

void getOption(const char *id, int optionType, char *value)
{
    if (optionType < 0 || optionType > 3)
        value[0] = 0;
    else
        read_option(optionType, value, RESULT_SIZE);
}

/* Stands in for the options window: shows the options file, written with its defaults first. */
void options(const char *id)
{
    char path[4096], line[4096];
    home_file(path, sizeof path, "options");
    if (access(path, F_OK) != 0)
    {
        FILE *file = fopen(path, "w");
        for (int type = 0; file && type < 4; type++)
        {
            default_option(type, line, sizeof line);
            fprintf(file, "%s=%s\n", optionNames[type], line);
        }
        if (file)
            fclose(file);
    }
    printf("BellalioMail options (%s):\n", path);
    FILE *file = fopen(path, "r");
    while (file && fgets(line, sizeof line, file))
        fputs(line, stdout);
    if (file)
        fclose(file);
    fflush(stdout);
}

void checkPreviousVersion(const char *id)
{
    char path[4096], keys[4096], message[12288];
    signature key;
    int files;
    home_file(path, sizeof path, "options");
    read_option(0, keys, sizeof keys);
    load_signature(&key, &files);
    snprintf(message, sizeof message, "checkPreviousVersion: options file %s %s; key location %s holds %d BellalioSignature file(s)",
        path, access(path, F_OK) == 0 ? "found" : "not found", keys, files);
    info(message);
}

int encrypt(const char *id)
{
    session *s = find(id);
    signature key;
    int files;
    if (!s)
        return 0;
    if (!load_signature(&key, &files))
    {
        report_error(s, "No BellalioSignature was found in the key location.");
        return 0;
    }
    long left = days_left(key.expiry);
    if (left < 0)
    {
        logerror("encrypt: the BellalioSignature has expired");
        if (s->expired)
            s->expired();
        return 0;
    }
    if (left <= 30 && s->expiring)
        s->expiring(key.address, key.expiry);

    buffer payload = { 0 };
    put_bytes(&payload, PAYLOAD_MAGIC, strlen(PAYLOAD_MAGIC));
    put_text(&payload, key.address);
    put_text(&payload, s->subject);
    put_number(&payload, s->importance);
    put_number(&payload, s->readReceipt);
    put_number(&payload, s->deliveryReceipt);
    put_text(&payload, s->plainTextBody);
    put_text(&payload, s->rtfBody);
    put_number(&payload, s->to.count);
    for (int i = 0; i < s->to.count; i++)
        put_text(&payload, s->to.items[i]);
    put_number(&payload, s->cc.count);
    for (int i = 0; i < s->cc.count; i++)
        put_text(&payload, s->cc.items[i]);
    put_number(&payload, s->attachments.count);
    for (int i = 0; i < s->attachments.count; i++)
    {
        size_t length;
        unsigned char *content = read_file(s->attachments.items[i], &length);
        if (!content)
        {
            free(payload.data);
            report_error(s, "An attachment could not be read.");
            return 0;
        }
        char *local = unix_path(s->attachments.items[i]);
        put_text(&payload, base_name(local));
        put_field(&payload, content, length);
        free(local);
        free(content);
    }
    cipher(payload.data, payload.length, key.secret);

    char path[8192];
    char *folder = new_temp_folder();
    snprintf(path, sizeof path, "%s/%s", folder ? folder : "/tmp", PAYLOAD_NAME);
    free(folder);
    int written = write_file(path, payload.data, payload.length);
    free(payload.data);
    if (!written)
    {
        report_error(s, "The encrypted message could not be written.");
        return 0;
    }

    char *paths[] = { path }, *names[] = { PAYLOAD_NAME };
    const char *subject = s->subject ? s->subject : "";
    for (int i = 0; s->processed && i < s->to.count; i++)
        s->processed(key.address, 1, &s->to.items[i], 0, NULL, subject, s->importance, (char)s->deliveryReceipt, NOTICE, "", 1, paths, names);
    for (int i = 0; s->processed && i < s->cc.count; i++)
        s->processed(key.address, 0, NULL, 1, &s->cc.items[i], subject, s->importance, (char)s->deliveryReceipt, NOTICE, "", 1, paths, names);
    if (s->postProcessed)
        s->postProcessed(key.address, s->to.count, s->to.items, s->cc.count, s->cc.items, subject, s->importance,
            (char)s->deliveryReceipt, NOTICE, "", 1, paths, names);
    return 1;
}

void decrypt(const char *id)
{
    session *s = find(id);
    signature key;
    int files;
    const char *payloadPath = NULL;
    size_t length;
    if (!s)
        return;
    for (int i = 0; i < s->attachments.count && !payloadPath; i++)
    {
        size_t nameLength = strlen(s->attachments.items[i]);
        if (nameLength > 9 && strcmp(s->attachments.items[i] + nameLength - 9, ".bellalio") == 0)
            payloadPath = s->attachments.items[i];
    }
    if (!payloadPath)
    {
        report_error(s, "The message has no BellalioMail attachment.");
        return;
    }
    if (!load_signature(&key, &files))
    {
        report_error(s, "No BellalioSignature was found in the key location.");
        return;
    }
    unsigned char *data = read_file(payloadPath, &length);
    if (!data)
    {
        report_error(s, "The BellalioMail attachment could not be read.");
        return;
    }
    cipher(data, length, key.secret);
    if (length < strlen(PAYLOAD_MAGIC) || memcmp(data, PAYLOAD_MAGIC, strlen(PAYLOAD_MAGIC)) != 0)
    {
        free(data);
        report_error(s, "The message could not be decrypted with your BellalioSignature.");
        return;
    }

    reader r = { data + strlen(PAYLOAD_MAGIC), data + length, 1 };
    char *sender = get_field(&r, NULL), *subject = get_field(&r, NULL);
    int importance = get_count(&r);
    get_count(&r); /* read receipt: the decrypted copy has no use for it */
    int deliveryReceipt = get_count(&r);
    char *plainTextBody = get_field(&r, NULL), *rtfBody = get_field(&r, NULL);
    int toCount = get_count(&r);
    char **to = calloc((size_t)toCount + 1, sizeof(char *));
    for (int i = 0; i < toCount; i++)
        to[i] = get_field(&r, NULL);
    int ccCount = get_count(&r);
    char **cc = calloc((size_t)ccCount + 1, sizeof(char *));
    for (int i = 0; i < ccCount; i++)
        cc[i] = get_field(&r, NULL);
    int attachmentCount = get_count(&r);
    char **paths = calloc((size_t)attachmentCount + 1, sizeof(char *));
    char **names = calloc((size_t)attachmentCount + 1, sizeof(char *));
    int saved = 1;
    for (int i = 0; i < attachmentCount; i++)
    {
        /* a folder each, so attachments that share a name keep their own files */
        char *folder = new_temp_folder();
        saved = saved && folder != NULL;
        char *name = get_field(&r, NULL);
        char *content = get_field(&r, &length);
        char *local = unix_path(name);
        names[i] = strdup(base_name(local));
        paths[i] = malloc(strlen(folder ? folder : "") + strlen(names[i]) + 2);
        sprintf(paths[i], "%s/%s", folder ? folder : "", names[i]);
        saved = saved && r.ok && write_file(paths[i], content, length);
        free(local);
        free(name);
        free(content);
        free(folder);
    }
    free(data);
    int complete = r.ok && saved;
    if (complete && s->processed)
        s->processed(sender, toCount, to, ccCount, cc, subject, importance, (char)deliveryReceipt, plainTextBody, rtfBody,
            attachmentCount, paths, names);
    free(sender);
    free(subject);
    free(plainTextBody);
    free(rtfBody);
    free_items(to, toCount);
    free_items(cc, ccCount);
    free_items(paths, attachmentCount);
    free_items(names, attachmentCount);
    if (!complete)
        report_error(s, "The BellalioMail attachment is damaged.");
}
