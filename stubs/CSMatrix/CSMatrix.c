/*
 * Stand-in for the native CSMatrix library (libCSMatrix.so), the binding of every process to the
 * system's message server. It holds only the functions that braroria's CMatrixSubsystem imports
 * and talks to the matrix server stand-in (stubs/MatrixServer) over loopback TCP.
 *
 * Settings (environment): MATRIX_SERVER = host:port of the server (default localhost:47800),
 * MATRIX_NODE_CONFIG = this node's configuration file (default $HOME/.csmatrix.cfg).
 *
 * Wire: every frame is int32 length of the rest, int32 kind, int32 n1, int32 n2, int32 string
 * count, the zero-terminated strings, then the body bytes (a serialized CPropertyList record).
 */
#include <arpa/inet.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

enum { HELLO = 1, SUB, METHOD, SEND, REQUEST, RESULT, STATE, REFRESH, DELIVER };
#define EVENT_CAT "_cat_C#_message_event"
#define MAXSTR 8

typedef struct msg {
  struct msg *next;
  int n1, n2, nstr, size;
  char *str[MAXSTR];
  unsigned char *body;
} msg_t;

typedef struct { int count; char **items; } list_t;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static int g_sock = -1, g_wake[2] = {-1, -1};
static char g_name[256], g_version[256], g_session[40], g_host[256], g_app[1024];
static int g_runtype, g_state, g_myport;
static long long g_start_ms;
static time_t g_last_try;
static char g_srv_host[256], g_srv_ip[64];
static int g_srv_port;
static list_t g_subs, g_methods, g_hosts, g_aliases, g_cfg;
static int g_cfg_loaded;
static msg_t *g_local, *g_current;
static char *g_cfg_value;

/* ---- helpers ---------------------------------------------------------------------------- */

static long long now_ms(void) {
  struct timeval tv;
  gettimeofday(&tv, NULL);
  return (long long)tv.tv_sec * 1000 + tv.tv_usec / 1000;
}

static void list_set(list_t *l, const char *s, int add) {
  for (int i = 0; i < l->count; i++)
    if (strcmp(l->items[i], s) == 0) {
      if (!add) {
        free(l->items[i]);
        l->items[i] = l->items[--l->count];
      }
      return;
    }
  if (add) {
    l->items = realloc(l->items, sizeof(char *) * (l->count + 1));
    l->items[l->count++] = strdup(s);
  }
}

static void list_clear(list_t *l) {
  for (int i = 0; i < l->count; i++) free(l->items[i]);
  l->count = 0;
}

/* Splits "a,b;c" into the list. */
static void list_split(list_t *l, const char *s) {
  char *copy = strdup(s), *save = NULL;
  list_clear(l);
  for (char *t = strtok_r(copy, ",; ", &save); t; t = strtok_r(NULL, ",; ", &save)) list_set(l, t, 1);
  free(copy);
}

/* Length of one CPropertyList record: name, type, container data, child count, children. */
static int pl_len(const unsigned char *b) {
  const unsigned char *p = b;
  p += strlen((const char *)p) + 1;
  const char *type = (const char *)p;
  p += strlen(type) + 1;
  if (!strcmp(type, "long")) p += 4;
  else if (!strcmp(type, "int64") || !strcmp(type, "double") || !strcmp(type, "date")) p += 8;
  else if (!strcmp(type, "bool")) p += 1;
  else if (!strcmp(type, "uid")) p += 16;
  else p += strlen((const char *)p) + 1;
  int count;
  memcpy(&count, p, 4);
  p += 4;
  for (int i = 0; i < count; i++) {
    p += strlen((const char *)p) + 1;
    p += pl_len(p);
  }
  return (int)(p - b);
}

static void msg_free(msg_t *m) {
  if (!m) return;
  for (int i = 0; i < m->nstr; i++) free(m->str[i]);
  free(m->body);
  free(m);
}

/* Sends one frame; the caller holds g_lock. A failed write closes the connection. */
static int send_frame(int kind, int n1, int n2, const char **strs, int nstr, const void *body, int size) {
  if (g_sock < 0) return 0;
  int len = 16 + size;
  for (int i = 0; i < nstr; i++) len += strlen(strs[i]) + 1;
  unsigned char *buf = malloc(len + 4), *p = buf;
  int head[5] = {len, kind, n1, n2, nstr};
  memcpy(p, head, 20);
  p += 20;
  for (int i = 0; i < nstr; i++) {
    size_t l = strlen(strs[i]) + 1;
    memcpy(p, strs[i], l);
    p += l;
  }
  if (size) memcpy(p, body, size);
  int ok = 1;
  for (int sent = 0; sent < len + 4;) {
    ssize_t n = send(g_sock, buf + sent, len + 4 - sent, MSG_NOSIGNAL);
    if (n <= 0) { ok = 0; break; }
    sent += n;
  }
  free(buf);
  if (!ok) {
    close(g_sock);
    g_sock = -1;
  }
  return ok;
}

static int read_all(int fd, void *buf, int len) {
  for (int got = 0; got < len;) {
    ssize_t n = recv(fd, (char *)buf + got, len - got, 0);
    if (n <= 0) return 0;
    got += n;
  }
  return 1;
}

static msg_t *read_frame(int fd) {
  int len;
  if (!read_all(fd, &len, 4) || len < 16) return NULL;
  unsigned char *buf = malloc(len);
  if (!read_all(fd, buf, len)) { free(buf); return NULL; }
  msg_t *m = calloc(1, sizeof(msg_t));
  int head[4];
  memcpy(head, buf, 16);
  m->n1 = head[1];
  m->n2 = head[2];
  unsigned char *p = buf + 16;
  for (int i = 0; i < head[3] && i < MAXSTR; i++, m->nstr++) {
    m->str[i] = strdup((char *)p);
    p += strlen((char *)p) + 1;
  }
  m->size = len - (int)(p - buf);
  m->body = malloc(m->size + 1);
  memcpy(m->body, p, m->size);
  free(buf);
  return m;
}

/* Puts a message for this process alone on the local queue and wakes the wait. */
static void queue_local(const char *type, const char *cat, const void *body, int size) {
  msg_t *m = calloc(1, sizeof(msg_t)), **tail = &g_local;
  m->n1 = g_myport;
  m->nstr = 4;
  m->str[0] = strdup(type);
  m->str[1] = strdup(cat);
  m->str[2] = strdup(g_host);
  m->str[3] = strdup("127.0.0.1");
  m->size = size;
  m->body = malloc(size + 1);
  memcpy(m->body, body, size);
  while (*tail) tail = &(*tail)->next;
  *tail = m;
  if (write(g_wake[1], "", 1) < 0) {}
}

/* Appends one property list record (name, type, data, no children) to buf. */
static unsigned char *pl_add(unsigned char *p, const char *key, const char *type, const void *data, int size) {
  if (key) { strcpy((char *)p, key); p += strlen(key) + 1; }
  strcpy((char *)p, key ? key : "Root"); p += strlen((char *)p) + 1;
  strcpy((char *)p, type); p += strlen(type) + 1;
  memcpy(p, data, size); p += size;
  memset(p, 0, 4);
  return p + 4;
}

/* The result a request gets when it can't be sent: what CMatrixSubsystem's result handler reads. */
static void local_error_result(unsigned int id, const char *text) {
  unsigned char buf[1024], *p = buf;
  int code = 1, count = 3;
  p = pl_add(p, NULL, "void", "", 1);
  memcpy(p - 4, &count, 4);
  p = pl_add(p, "ErrorCode", "long", &code, 4);
  p = pl_add(p, "ErrorMessage", "string", text, strlen(text) + 1);
  p = pl_add(p, "ID", "long", &id, 4);
  queue_local("CEventMethodCallResult", EVENT_CAT, buf, (int)(p - buf));
}

/* Registers this process with the server; the caller holds g_lock. */
static void hello(void) {
  char start[32], *sub, *cat;
  snprintf(start, sizeof start, "%lld", g_start_ms);
  const char *s[] = {g_name, g_version, g_host, g_session, g_app, start};
  send_frame(HELLO, g_runtype, g_state, s, 6, NULL, 0);
  for (int i = 0; i < g_subs.count; i++) {
    sub = strdup(g_subs.items[i]);
    cat = strchr(sub, '\n');
    *cat++ = 0;
    const char *t[] = {sub, cat};
    send_frame(SUB, 1, 1, t, 2, NULL, 0);
    free(sub);
  }
  for (int i = 0; i < g_methods.count; i++) {
    const char *t[] = {g_methods.items[i]};
    send_frame(METHOD, 0, 0, t, 1, NULL, 0);
  }
}

static const char *alias_of(const char *host) {
  size_t l = strlen(host);
  for (int i = 0; i < g_aliases.count; i++)
    if (!strncmp(g_aliases.items[i], host, l) && g_aliases.items[i][l] == '=') return g_aliases.items[i] + l + 1;
  return host;
}

static int try_host(const char *entry, const char *defport) {
  char host[256], *colon;
  snprintf(host, sizeof host, "%s", alias_of(entry));
  const char *port = defport;
  if ((colon = strrchr(host, ':'))) { *colon = 0; port = colon + 1; }
  struct addrinfo hints = {0}, *res;
  hints.ai_socktype = SOCK_STREAM;
  if (getaddrinfo(host, port, &hints, &res)) return 0;
  for (struct addrinfo *ai = res; ai && g_sock < 0; ai = ai->ai_next) {
    int fd = socket(ai->ai_family, SOCK_STREAM, 0);
    if (fd >= 0 && connect(fd, ai->ai_addr, ai->ai_addrlen) == 0) {
      struct sockaddr_storage a;
      socklen_t al = sizeof a;
      getsockname(fd, (struct sockaddr *)&a, &al);
      g_myport = ntohs(((struct sockaddr_in *)&a)->sin_port);
      getnameinfo(ai->ai_addr, ai->ai_addrlen, g_srv_ip, sizeof g_srv_ip, NULL, 0, NI_NUMERICHOST);
      snprintf(g_srv_host, sizeof g_srv_host, "%s", host);
      g_srv_port = atoi(port);
      g_sock = fd;
    } else if (fd >= 0)
      close(fd);
  }
  freeaddrinfo(res);
  return g_sock >= 0;
}

/* Tries the available hosts (or the setting's host) at most once a second; g_lock held. */
static void try_connect(void) {
  if (g_sock >= 0 || !g_name[0] || time(NULL) == g_last_try) return;
  g_last_try = time(NULL);
  char setting[256], *colon;
  snprintf(setting, sizeof setting, "%s", getenv("MATRIX_SERVER") ? getenv("MATRIX_SERVER") : "localhost:47800");
  const char *port = "47800";
  if ((colon = strrchr(setting, ':'))) { *colon = 0; port = colon + 1; }
  for (int i = 0; i < g_hosts.count && g_sock < 0; i++) try_host(g_hosts.items[i], port);
  if (g_sock < 0) try_host(setting, port);
  if (g_sock >= 0) hello();
}

static const char *cfg_file(void) {
  static char path[1024];
  if (getenv("MATRIX_NODE_CONFIG")) return getenv("MATRIX_NODE_CONFIG");
  snprintf(path, sizeof path, "%s/.csmatrix.cfg", getenv("HOME") ? getenv("HOME") : ".");
  return path;
}

/* The node configuration as "path=value" items, read from the file on first use. */
static void cfg_load(void) {
  if (g_cfg_loaded) return;
  g_cfg_loaded = 1;
  FILE *f = fopen(cfg_file(), "r");
  char line[4096];
  while (f && fgets(line, sizeof line, f)) {
    line[strcspn(line, "\r\n")] = 0;
    if (strchr(line, '=')) list_set(&g_cfg, line, 1);
  }
  if (f) fclose(f);
}

static int cfg_find(const char *path) {
  size_t l = strlen(path);
  for (int i = 0; i < g_cfg.count; i++)
    if (!strncmp(g_cfg.items[i], path, l) && g_cfg.items[i][l] == '=') return i;
  return -1;
}

/* ---- exported functions ------------------------------------------------------------------- */

int mcsStart(const char *name, const char *version, int runtype) {
  pthread_mutex_lock(&g_lock);
  if (g_wake[0] < 0 && pipe(g_wake)) {}
  snprintf(g_name, sizeof g_name, "%s", name);
  snprintf(g_version, sizeof g_version, "%s", version);
  g_runtype = runtype;
  g_state = 1; /* STATE_STARTED */
  g_start_ms = now_ms();
  g_cfg_loaded = 0;
  list_clear(&g_cfg);
  gethostname(g_host, sizeof g_host);
  unsigned char r[16];
  FILE *f = fopen("/dev/urandom", "rb");
  if (!f || fread(r, 1, 16, f) != 16) srand(time(NULL)), memset(r, rand(), 16);
  if (f) fclose(f);
  r[6] = (r[6] & 0x0F) | 0x40;
  r[8] = (r[8] & 0x3F) | 0x80;
  snprintf(g_session, sizeof g_session, "{%02X%02X%02X%02X-%02X%02X-%02X%02X-%02X%02X-%02X%02X%02X%02X%02X%02X}", r[0], r[1],
           r[2], r[3], r[4], r[5], r[6], r[7], r[8], r[9], r[10], r[11], r[12], r[13], r[14], r[15]);
  /* the program a Mono process runs is the .exe on its command line */
  char cmd[4096] = {0};
  f = fopen("/proc/self/cmdline", "rb");
  size_t n = f ? fread(cmd, 1, sizeof cmd - 1, f) : 0;
  if (f) fclose(f);
  g_app[0] = 0;
  for (char *a = cmd; a < cmd + n; a += strlen(a) + 1)
    if (strlen(a) > 4 && !strcasecmp(a + strlen(a) - 4, ".exe") && realpath(a, g_app)) break;
  if (!g_app[0]) {
    ssize_t l = readlink("/proc/self/exe", g_app, sizeof g_app - 1);
    g_app[l > 0 ? l : 0] = 0;
  }
  g_last_try = 0;
  try_connect();
  pthread_mutex_unlock(&g_lock);
  return 1;
}

int mcsStop(void) {
  pthread_mutex_lock(&g_lock);
  if (g_sock >= 0) close(g_sock);
  g_sock = -1;
  g_name[0] = 0;
  pthread_mutex_unlock(&g_lock);
  return 1;
}

void mcsRegisterReceiveMessage(const char *type, const char *cat, int isEvent, int isSubscribe) {
  char key[1024];
  snprintf(key, sizeof key, "%s\n%s", type, cat);
  pthread_mutex_lock(&g_lock);
  int had = g_subs.count;
  list_set(&g_subs, key, isSubscribe);
  if (had != g_subs.count) {
    const char *s[] = {type, cat};
    send_frame(SUB, isEvent, isSubscribe, s, 2, NULL, 0);
  }
  pthread_mutex_unlock(&g_lock);
}

int mcsWaitForMessage(int *size, char **type, char **cat, int *port, char **host, char **ip) {
  msg_free(g_current);
  g_current = NULL;
  pthread_mutex_lock(&g_lock);
  try_connect();
  int fd = g_sock;
  pthread_mutex_unlock(&g_lock);
  struct pollfd p[2] = {{g_wake[0], POLLIN, 0}, {fd, POLLIN, 0}};
  if (poll(p, fd >= 0 ? 2 : 1, 500) > 0) {
    if (p[0].revents) {
      char c;
      if (read(g_wake[0], &c, 1) < 0) {}
      pthread_mutex_lock(&g_lock);
      g_current = g_local;
      if (g_local) g_local = g_local->next;
      pthread_mutex_unlock(&g_lock);
    } else if (fd >= 0 && p[1].revents) {
      g_current = read_frame(fd);
      if (!g_current) {
        pthread_mutex_lock(&g_lock);
        if (g_sock == fd) close(g_sock), g_sock = -1;
        pthread_mutex_unlock(&g_lock);
      }
    }
  }
  if (!g_current || g_current->nstr < 4) return 0;
  *size = g_current->size;
  *type = g_current->str[0];
  *cat = g_current->str[1];
  *port = g_current->n1;
  *host = g_current->str[2];
  *ip = g_current->str[3];
  return 1;
}

int mcsSupplyMessage(unsigned char *buf) {
  if (!g_current) return 0;
  memcpy(buf, g_current->body, g_current->size);
  return 1;
}

int mcsGetMasterAddress(int *port, char **host, char **ip) {
  pthread_mutex_lock(&g_lock);
  *port = g_sock >= 0 ? g_srv_port : 0;
  *host = g_srv_host;
  *ip = g_srv_ip;
  pthread_mutex_unlock(&g_lock);
  return *port != 0;
}

int mcsSendRawMessage(const unsigned char *buf, int size, const char *type, const char *cat, int toMe) {
  pthread_mutex_lock(&g_lock);
  int ok = 1;
  if (toMe)
    queue_local(type, cat, buf, size);
  else {
    const char *s[] = {type, cat};
    ok = send_frame(SEND, 0, 0, s, 2, buf, size);
  }
  pthread_mutex_unlock(&g_lock);
  return ok;
}

void mcsTrace(const char *text) {
  char t[32];
  time_t now = time(NULL);
  strftime(t, sizeof t, "%Y-%m-%d %H:%M:%S", localtime(&now));
  fprintf(stderr, "%s [%s] %s\n", t, g_name, text);
}

int mcsSetAvailableHosts(const char *hosts) {
  pthread_mutex_lock(&g_lock);
  list_split(&g_hosts, hosts);
  pthread_mutex_unlock(&g_lock);
  return 1;
}

int mcsSetHostsAliases(const char *aliases) {
  pthread_mutex_lock(&g_lock);
  list_split(&g_aliases, aliases);
  pthread_mutex_unlock(&g_lock);
  return 1;
}

int mcsRefreshSysInfoEvents(void) {
  pthread_mutex_lock(&g_lock);
  int ok = send_frame(REFRESH, 0, 0, NULL, 0, NULL, 0);
  pthread_mutex_unlock(&g_lock);
  return ok;
}

void mcsRegisterMethod(const char *name) {
  pthread_mutex_lock(&g_lock);
  list_set(&g_methods, name, 1);
  const char *s[] = {name};
  send_frame(METHOD, 0, 0, s, 1, NULL, 0);
  pthread_mutex_unlock(&g_lock);
}

void mcsPutMethodResult(const unsigned char *buf) {
  pthread_mutex_lock(&g_lock);
  send_frame(RESULT, 0, 0, NULL, 0, buf, pl_len(buf));
  pthread_mutex_unlock(&g_lock);
}

void mcsSendRequest(const char *component, const char *objectPath, const char *method, const unsigned char *in,
                    unsigned int timeoutMs, int priority, unsigned int id) {
  (void)priority;
  pthread_mutex_lock(&g_lock);
  const char *s[] = {component, objectPath, method};
  if (!send_frame(REQUEST, (int)id, (int)timeoutMs, s, 3, in, pl_len(in)))
    local_error_result(id, "Not connected to the matrix server");
  pthread_mutex_unlock(&g_lock);
}

int mcsSetCfgItem(const char *path, const char *value) {
  pthread_mutex_lock(&g_lock);
  cfg_load();
  int i = cfg_find(path);
  if (i >= 0) list_set(&g_cfg, g_cfg.items[i], 0);
  char *item = malloc(strlen(path) + strlen(value) + 2);
  sprintf(item, "%s=%s", path, value);
  list_set(&g_cfg, item, 1);
  free(item);
  pthread_mutex_unlock(&g_lock);
  return 1;
}

const char *mcsGetCfgItem(const char *path) {
  pthread_mutex_lock(&g_lock);
  cfg_load();
  int i = cfg_find(path);
  free(g_cfg_value);
  g_cfg_value = strdup(i >= 0 ? g_cfg.items[i] + strlen(path) + 1 : "");
  pthread_mutex_unlock(&g_lock);
  return g_cfg_value;
}

int mcsForceSaveConfig(void) {
  pthread_mutex_lock(&g_lock);
  cfg_load();
  FILE *f = fopen(cfg_file(), "w");
  for (int i = 0; f && i < g_cfg.count; i++) fprintf(f, "%s\n", g_cfg.items[i]);
  if (f) fclose(f);
  pthread_mutex_unlock(&g_lock);
  return f != NULL;
}

void mcsSetComponentState(int state) {
  pthread_mutex_lock(&g_lock);
  g_state = state;
  send_frame(STATE, state, 0, NULL, 0, NULL, 0);
  pthread_mutex_unlock(&g_lock);
}

int mcsGetComponentState(void) { return g_state; }

const char *mcsGetVersion(void) { return "CSMatrix stand-in 1.0"; }

const char *mcsGetZXVersion(void) { return "matrix server stand-in 1.0"; }
