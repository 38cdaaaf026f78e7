/*
 * Stand-in for the native SIP library evvinia_sip, which we do not have: the C entry points that
 * BrateLinInterop/src/NativeMethods.cs declares, doing the SIP work on libre (Debian's
 * libre-dev 1.1.0). One thread runs re_main; every tsip_* call is handed to it through an mqueue
 * and waits for its result. Accounts register with digest auth through sipreg, calls are sipsess
 * sessions (hold by re-INVITE with a=sendonly, DTMF by INFO application/dtmf-relay, transfer by
 * REFER with the NOTIFY results reported; a call the far end took over is ended), and every change
 * is reported as one JSON event through the callback given to tsip_init. Shutdown waits briefly for
 * the un-REGISTERs and BYEs it sends. Audio is a device and is not rebuilt: an SDP is offered and
 * answered, no RTP is sent, and the device list is a plain stand-in. Transports are UDP and TCP
 * (no TLS, no SRTP).
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/socket.h>
#include <netinet/in.h>
#include <re.h>

#define EXPORT __attribute__((visibility("default")))
#define MAX_ACC 8
#define MAX_CALL 16

enum { E_NOT_STARTED = -1, E_RUNNING = -2, E_ARG = -3, E_NOT_FOUND = -4, E_INTERNAL = -5 };

struct tsip_config {
	const char *user_agent;
	int log_level;
	int sip_port;
	const char *stun_server;
	int enable_ice;
	int ec_tail_ms;
};

struct tsip_account_config {
	const char *id_uri, *registrar_uri, *proxy_uri, *auth_realm, *auth_user, *auth_password;
	int transport, srtp, reg_timeout_s;
	const char *contact_uri_params;
};

typedef void (event_cb)(char *json);

/* User and password, held by every registration, session and REFER that authenticates with them,
 * so a closing one still answers its challenge after its account is gone. */
struct cred {
	char *user, *password;
};

struct account {
	int id;
	char *id_uri, *registrar, *proxy, *params;
	char cuser[80];
	int transport, expires;
	struct cred *cred;
	struct sipreg *reg, *prev;
};

struct call {
	int id;
	struct account *acc;
	struct sipsess *sess;
	struct sipsub *refer;
	char remote_uri[256], callid[128], ltag[64], rtag[64];
	bool incoming, established, local_hold, remote_hold, muted;
	uint64_t estab_ms;
	struct tmr tmr;
	uint32_t sdp_ver;
	uint16_t rtp_port;
};

static struct {
	pthread_t thread;
	bool running;
	volatile int suspended, audio_active;
	event_cb *cb;
	char *user_agent;
	int sip_port;
	struct mqueue *mq;
	struct dnsc *dnsc;
	struct sip *sip;
	struct sipsess_sock *sock;
	struct sipevent_sock *evsock;
	struct sa laddr;
	bool transports;
	struct account acc[MAX_ACC];
	struct call calls[MAX_CALL];
	int next_id, creds;
	struct tmr tmr;
	uint64_t stop_at;
	int capture, playback;
	int init_err;
	pthread_mutex_t mtx;
	pthread_cond_t cond;
	bool init_done;
} g = { .mtx = PTHREAD_MUTEX_INITIALIZER, .cond = PTHREAD_COND_INITIALIZER, .capture = -1, .playback = -1 };

/* --- events ------------------------------------------------------------------------------- */

/* JSON text of s in one of four rotating buffers (re thread only). */
static const char *js(const char *s)
{
	static char buf[4][512];
	static int n;
	char *o = buf[n = (n + 1) % 4];
	size_t k = 0;
	for (; s && *s && k < sizeof(buf[0]) - 7; s++) {
		unsigned char c = (unsigned char)*s;
		if (c == '"' || c == '\\') { o[k++] = '\\'; o[k++] = (char)c; }
		else if (c < 0x20) k += (size_t)sprintf(o + k, "\\u%04x", c);
		else o[k++] = (char)c;
	}
	o[k] = 0;
	return o;
}

static void emit(const char *fmt, ...)
{
	char *s = NULL;
	va_list ap;
	va_start(ap, fmt);
	if (vasprintf(&s, fmt, ap) < 0) s = NULL;
	va_end(ap);
	if (!s) return;
	if (g.cb) g.cb(s); else free(s);
}

static const char *plstr(const struct pl *pl, char *buf, size_t sz)
{
	if (pl && pl_isset(pl)) pl_strcpy(pl, buf, sz); else buf[0] = 0;
	return buf;
}

static void call_state(struct call *c, const char *state, int status, const char *reason)
{
	emit("{\"type\":\"call_state\",\"call_id\":%d,\"acc_id\":%d,\"state\":\"%s\",\"last_status\":%d,"
	     "\"last_reason\":\"%s\",\"remote_uri\":\"%s\",\"incoming\":%s,\"connect_duration_ms\":%llu}",
	     c->id, c->acc ? c->acc->id : -1, state, status, js(reason), js(c->remote_uri), c->incoming ? "true" : "false",
	     c->established ? (unsigned long long)(tmr_jiffies() - c->estab_ms) : 0ULL);
}

static void media_state(struct call *c)
{
	emit("{\"type\":\"call_media_state\",\"call_id\":%d,\"audio_active\":%s,\"local_hold\":%s,\"remote_hold\":%s}",
	     c->id, c->local_hold || c->remote_hold ? "false" : "true", c->local_hold ? "true" : "false",
	     c->remote_hold ? "true" : "false");
}

/* --- the re thread and handing work to it ------------------------------------------------- */

struct job {
	int (*fn)(void *);
	void *arg;
	int result;
	bool done;
	pthread_mutex_t mtx;
	pthread_cond_t cond;
};

static void mq_handler(int id, void *data, void *arg)
{
	struct job *j = data;
	(void)id; (void)arg;
	int r = j->fn(j->arg);
	pthread_mutex_lock(&j->mtx);
	j->result = r;
	j->done = true;
	pthread_cond_signal(&j->cond);
	pthread_mutex_unlock(&j->mtx);
}

/* Runs fn on the re thread and gives its result; a call from the re thread itself runs at once. */
static int run(int (*fn)(void *), void *arg)
{
	if (!g.running) return E_NOT_STARTED;
	if (pthread_equal(pthread_self(), g.thread)) return fn(arg);
	struct job j = { .fn = fn, .arg = arg };
	pthread_mutex_init(&j.mtx, NULL);
	pthread_cond_init(&j.cond, NULL);
	if (mqueue_push(g.mq, 0, &j)) return E_INTERNAL;
	pthread_mutex_lock(&j.mtx);
	while (!j.done) pthread_cond_wait(&j.cond, &j.mtx);
	pthread_mutex_unlock(&j.mtx);
	pthread_mutex_destroy(&j.mtx);
	pthread_cond_destroy(&j.cond);
	return j.result;
}

/* --- helpers ------------------------------------------------------------------------------ */

static struct account *find_acc(int id)
{
	for (int i = 0; i < MAX_ACC; i++)
		if (g.acc[i].id == id && g.acc[i].id_uri) return &g.acc[i];
	return NULL;
}

static struct call *find_call(int id)
{
	for (int i = 0; i < MAX_CALL; i++)
		if (g.calls[i].id == id && g.calls[i].sess) return &g.calls[i];
	return NULL;
}

static struct call *new_call(struct account *acc, bool incoming)
{
	for (int i = 0; i < MAX_CALL; i++) {
		struct call *c = &g.calls[i];
		if (c->sess || c->id) continue;
		memset(c, 0, sizeof(*c));
		c->id = ++g.next_id;
		c->acc = acc;
		c->incoming = incoming;
		c->rtp_port = (uint16_t)(40000 + 2 * i);
		return c;
	}
	return NULL;
}

static void free_call(struct call *c)
{
	tmr_cancel(&c->tmr);
	c->refer = mem_deref(c->refer);
	c->sess = mem_deref(c->sess);
	c->id = 0;
}

static char *copy(const char *s)
{
	return s && *s ? strdup(s) : NULL;
}

static void cred_destructor(void *arg)
{
	struct cred *cr = arg;
	free(cr->user);
	free(cr->password);
	g.creds--;
}

static int auth_handler(char **user, char **pass, const char *realm, void *arg)
{
	struct cred *cr = arg;
	(void)realm;
	int err = str_dup(user, cr->user);
	return err ? err : str_dup(pass, cr->password);
}

/* An SDP with one audio stream; dir is sendrecv, sendonly (we hold) or recvonly. */
static struct mbuf *sdp(struct call *c)
{
	struct mbuf *mb = mbuf_alloc(512);
	const char *dir = c->local_hold ? (c->remote_hold ? "inactive" : "sendonly") : (c->remote_hold ? "recvonly" : "sendrecv");
	if (!mb) return NULL;
	mbuf_printf(mb, "v=0\r\no=- %u %u IN IP4 %j\r\ns=-\r\nc=IN IP4 %j\r\nt=0 0\r\n"
		    "m=audio %u RTP/AVP 0 8 101\r\na=rtpmap:0 PCMU/8000\r\na=rtpmap:8 PCMA/8000\r\n"
		    "a=rtpmap:101 telephone-event/8000\r\na=fmtp:101 0-15\r\na=%s\r\n",
		    (unsigned)c->id, ++c->sdp_ver, &g.laddr, &g.laddr, c->rtp_port, dir);
	mb->pos = 0;
	return mb;
}

/* The far end holds us when its SDP sends only or nothing. */
static bool sdp_holds(const struct sip_msg *msg)
{
	struct pl body;
	if (!msg || !msg->mb || !mbuf_get_left(msg->mb)) return false;
	pl_set_mbuf(&body, msg->mb);
	return memmem(body.p, body.l, "a=sendonly", 10) || memmem(body.p, body.l, "a=inactive", 10);
}

/* --- registration ------------------------------------------------------------------------- */

static void reg_state(const struct account *acc, bool active, int code, const char *reason)
{
	emit("{\"type\":\"reg_state\",\"acc_id\":%d,\"active\":%s,\"status_code\":%d,\"reason\":\"%s\",\"uri\":\"%s\"}",
	     acc->id, active ? "true" : "false", code, js(reason), js(acc->id_uri));
}

static void reg_resp(int err, const struct sip_msg *msg, void *arg)
{
	struct account *acc = arg;
	char reason[128];
	int code = msg ? msg->scode : 408;
	bool active = !err && msg && msg->scode >= 200 && msg->scode < 300;
	if (msg && msg->scode < 200) return;
	acc->prev = mem_deref(acc->prev);
	plstr(msg ? &msg->reason : NULL, reason, sizeof(reason));
	if (!msg) snprintf(reason, sizeof(reason), "%s", strerror(err));
	reg_state(acc, active, code, reason);
}

/* Each registration has a contact of its own, so the un-REGISTER of the one it replaces can't remove
 * it; the running one stays until the new one is answered (reg_resp). */
static int do_register(struct account *acc)
{
	static unsigned n;
	const char *routev[1] = { acc->proxy };
	struct sipreg *reg = NULL;
	char cuser[sizeof(acc->cuser)];
	snprintf(cuser, sizeof(cuser), "%s-%u", acc->cred->user, ++n);
	int err = sipreg_register(&reg, g.sip, acc->registrar, acc->id_uri, NULL, acc->id_uri, (uint32_t)acc->expires,
				  cuser, routev, acc->proxy ? 1 : 0, 0, auth_handler, acc->cred, true, reg_resp, acc,
				  acc->params, NULL);
	if (err) return err;
	if (acc->reg) {
		mem_deref(acc->prev);
		acc->prev = acc->reg;
	}
	acc->reg = reg;
	memcpy(acc->cuser, cuser, sizeof(cuser));
	return 0;
}

/* The local address is the one the system routes toward the first hop of the first account. */
static int add_transports(struct account *acc)
{
	struct uri uri;
	struct pl pl;
	struct sa dst;
	if (g.transports) return 0;
	pl_set_str(&pl, acc->proxy ? acc->proxy : acc->registrar);
	sa_init(&g.laddr, AF_INET);
	if (!uri_decode(&uri, &pl) && !sa_set(&dst, &uri.host, uri.port ? uri.port : 5060)) {
		int fd = socket(AF_INET, SOCK_DGRAM, 0);
		socklen_t len = sizeof(g.laddr.u.in);
		if (fd < 0 || connect(fd, &dst.u.sa, dst.len) || getsockname(fd, &g.laddr.u.sa, &len))
			sa_set_str(&g.laddr, "127.0.0.1", 0);
		if (fd >= 0) close(fd);
	}
	else if (net_default_source_addr_get(AF_INET, &g.laddr))
		sa_set_str(&g.laddr, "127.0.0.1", 0);
	sa_set_port(&g.laddr, (uint16_t)g.sip_port);
	int err = sip_transp_add(g.sip, SIP_TRANSP_UDP, &g.laddr);
	if (err) return err;
	sip_transp_laddr(g.sip, &g.laddr, SIP_TRANSP_UDP, NULL);
	(void)sip_transp_add(g.sip, SIP_TRANSP_TCP, &g.laddr);
	g.transports = true;
	return 0;
}

struct acc_args { const struct tsip_account_config *cfg; };

static int job_account_add(void *arg)
{
	const struct tsip_account_config *cfg = ((struct acc_args *)arg)->cfg;
	struct account *acc = NULL;
	if (!cfg->id_uri || !cfg->registrar_uri || !cfg->auth_user) return E_ARG;
	for (int i = 0; i < MAX_ACC && !acc; i++)
		if (!g.acc[i].id_uri) acc = &g.acc[i];
	if (!acc) return E_INTERNAL;
	memset(acc, 0, sizeof(*acc));
	acc->id = ++g.next_id;
	acc->id_uri = copy(cfg->id_uri);
	acc->registrar = copy(cfg->registrar_uri);
	acc->proxy = copy(cfg->proxy_uri);
	if (!(acc->cred = mem_zalloc(sizeof(*acc->cred), cred_destructor))) return E_INTERNAL;
	g.creds++;
	acc->cred->user = copy(cfg->auth_user);
	acc->cred->password = copy(cfg->auth_password);
	acc->params = copy(cfg->contact_uri_params);
	acc->transport = cfg->transport;
	acc->expires = cfg->reg_timeout_s > 0 ? cfg->reg_timeout_s : 300;
	if (add_transports(acc)) return E_INTERNAL;
	if (!g.suspended && do_register(acc)) return E_INTERNAL;
	return acc->id;
}

/* Releasing a registration sends its un-REGISTER. */
static void unregister(struct account *acc)
{
	acc->reg = mem_deref(acc->reg);
	acc->prev = mem_deref(acc->prev);
}

static void account_free(struct account *acc)
{
	unregister(acc);
	acc->cred = mem_deref(acc->cred);
	free(acc->id_uri); free(acc->registrar); free(acc->proxy); free(acc->params);
	memset(acc, 0, sizeof(*acc));
}

struct id_args { int a, b; const char *s; };

static int job_account_remove(void *arg)
{
	struct account *acc = find_acc(((struct id_args *)arg)->a);
	if (!acc) return E_NOT_FOUND;
	for (int i = 0; i < MAX_CALL; i++)
		if (g.calls[i].acc == acc) g.calls[i].acc = NULL;
	account_free(acc);
	return 0;
}

static int job_set_registration(void *arg)
{
	struct id_args *a = arg;
	struct account *acc = find_acc(a->a);
	if (!acc) return E_NOT_FOUND;
	if (a->b) return do_register(acc) ? E_INTERNAL : 0;
	unregister(acc);
	reg_state(acc, false, 200, "OK");
	return 0;
}

/* --- calls -------------------------------------------------------------------------------- */

static int offer_handler(struct mbuf **descp, const struct sip_msg *msg, void *arg)
{
	struct call *c = arg;
	c->remote_hold = sdp_holds(msg);
	*descp = sdp(c);
	media_state(c);
	return *descp ? 0 : ENOMEM;
}

static int answer_handler(const struct sip_msg *msg, void *arg)
{
	struct call *c = arg;
	c->remote_hold = sdp_holds(msg);
	return 0;
}

static void progress_handler(const struct sip_msg *msg, void *arg)
{
	char reason[64];
	if (msg->scode > 100) call_state(arg, "EARLY", msg->scode, plstr(&msg->reason, reason, sizeof(reason)));
}

static void estab_handler(const struct sip_msg *msg, void *arg)
{
	struct call *c = arg;
	plstr(&msg->callid, c->callid, sizeof(c->callid));
	plstr(c->incoming ? &msg->to.tag : &msg->from.tag, c->ltag, sizeof(c->ltag));
	plstr(c->incoming ? &msg->from.tag : &msg->to.tag, c->rtag, sizeof(c->rtag));
	c->established = true;
	c->estab_ms = tmr_jiffies();
	call_state(c, "CONFIRMED", 200, "OK");
	media_state(c);
}

static void info_handler(struct sip *sip, const struct sip_msg *msg, void *arg)
{
	struct call *c = arg;
	struct pl body, digit;
	if (msg->mb && mbuf_get_left(msg->mb)) {
		pl_set_mbuf(&body, msg->mb);
		if (!re_regex(body.p, body.l, "Signal=[ ]*[0-9*#A-D]1", NULL, &digit)) {
			char d[2] = { digit.p[0], 0 };
			emit("{\"type\":\"dtmf\",\"call_id\":%d,\"digit\":\"%s\"}", c->id, js(d));
		}
	}
	(void)sip_reply(sip, msg, 200, "OK");
}

/* A REFER from the far end is reported and declined: transfers start from this side only. */
static void refer_handler(struct sip *sip, const struct sip_msg *msg, void *arg)
{
	struct call *c = arg;
	const struct sip_hdr *hdr = sip_msg_hdr(msg, SIP_HDR_REFER_TO);
	char to[256];
	plstr(hdr ? &hdr->val : NULL, to, sizeof(to));
	emit("{\"type\":\"transfer_request\",\"call_id\":%d,\"dst_uri\":\"%s\"}", c->id, js(to));
	(void)sip_reply(sip, msg, 603, "Decline");
}

static void close_handler(int err, const struct sip_msg *msg, void *arg)
{
	struct call *c = arg;
	char reason[128];
	int code = msg && !msg->req ? msg->scode : c->established ? 200 : err == ETIMEDOUT ? 408 : 487;
	if (msg && !msg->req) plstr(&msg->reason, reason, sizeof(reason));
	else snprintf(reason, sizeof(reason), "%s", code == 200 ? "Normal call clearing" : code == 408 ? "Request Timeout" : "Request Terminated");
	call_state(c, "DISCONNECTED", code, reason);
	free_call(c);
}

static void conn_handler(const struct sip_msg *msg, void *arg)
{
	struct account *acc = NULL;
	struct call *c;
	const struct sip_hdr *alert = sip_msg_hdr(msg, SIP_HDR_ALERT_INFO);
	const struct sip_hdr *contact = sip_msg_hdr(msg, SIP_HDR_CONTACT);
	char callid[128], ct[256], ring[128];
	(void)arg;
	for (int i = 0; i < MAX_ACC && !acc; i++)
		if (g.acc[i].id_uri && !pl_strcmp(&msg->uri.user, g.acc[i].cuser)) acc = &g.acc[i];
	for (int i = 0; i < MAX_ACC && !acc; i++)
		if (g.acc[i].id_uri) acc = &g.acc[i];
	if (!acc || g.suspended || !(c = new_call(acc, true))) {
		(void)sip_treply(NULL, g.sip, msg, 486, "Busy Here");
		return;
	}
	c->remote_hold = sdp_holds(msg);
	re_snprintf(c->remote_uri, sizeof(c->remote_uri), "%r", &msg->from.auri);
	if (sipsess_accept(&c->sess, g.sock, msg, 180, "Ringing", acc->cred->user, "application/sdp", NULL,
			   auth_handler, acc->cred, true, offer_handler, answer_handler, estab_handler, info_handler,
			   refer_handler, close_handler, c, NULL)) {
		(void)sip_treply(NULL, g.sip, msg, 500, "Server Internal Error");
		c->id = 0;
		return;
	}
	emit("{\"type\":\"incoming_call\",\"call_id\":%d,\"acc_id\":%d,\"remote_uri\":\"%s\",\"remote_contact\":\"%s\","
	     "\"call_id_header\":\"%s\",\"ringtone\":\"%s\"}",
	     c->id, acc->id, js(c->remote_uri), js(plstr(contact ? &contact->val : NULL, ct, sizeof(ct))),
	     js(plstr(&msg->callid, callid, sizeof(callid))), js(plstr(alert ? &alert->val : NULL, ring, sizeof(ring))));
	call_state(c, "INCOMING", 180, "Ringing");
}

static int job_call_make(void *arg)
{
	struct id_args *a = arg;
	struct account *acc = find_acc(a->a);
	struct call *c;
	char hdrs[1024] = "";
	size_t k = 0;
	if (!acc) return E_NOT_FOUND;
	if (!a->s || strncmp(a->s, "sip", 3)) return E_ARG;
	if (!(c = new_call(acc, false))) return E_INTERNAL;
	/* One "Name: value" per line in, CRLF-terminated header lines out. */
	for (const char *p = ((struct id_args *)arg)[1].s; p && *p && k < sizeof(hdrs) - 3;) {
		size_t n = strcspn(p, "\r\n");
		if (n) k += (size_t)snprintf(hdrs + k, sizeof(hdrs) - k, "%.*s\r\n", (int)n, p);
		p += n;
		p += strspn(p, "\r\n");
	}
	snprintf(c->remote_uri, sizeof(c->remote_uri), "%s", a->s);
	const char *routev[1] = { acc->proxy };
	struct mbuf *desc = sdp(c);
	int err = sipsess_connect(&c->sess, g.sock, a->s, NULL, acc->id_uri, acc->cred->user, routev, acc->proxy ? 1 : 0,
				  "application/sdp", desc, auth_handler, acc->cred, true, offer_handler, answer_handler,
				  progress_handler, estab_handler, info_handler, refer_handler, close_handler, c,
				  "%s", hdrs);
	mem_deref(desc);
	if (err) {
		c->id = 0;
		return E_INTERNAL;
	}
	call_state(c, "CALLING", 0, "");
	return c->id;
}

static int job_call_answer(void *arg)
{
	struct id_args *a = arg;
	struct call *c = find_call(a->a);
	if (!c) return E_NOT_FOUND;
	if (!c->incoming || c->established) return E_ARG;
	if (a->b >= 300) return sipsess_reject(c->sess, (uint16_t)a->b, "Rejected", NULL) ? E_INTERNAL : 0;
	struct mbuf *desc = sdp(c);
	int err = sipsess_answer(c->sess, 200, "OK", desc, NULL);
	mem_deref(desc);
	if (err) return E_INTERNAL;
	call_state(c, "CONNECTING", 200, "OK");
	return 0;
}

/* Ends the call: a ringing incoming one with the given code, any other with CANCEL or BYE. */
static int job_call_hangup(void *arg)
{
	struct id_args *a = arg;
	struct call *c = find_call(a->a);
	int code = a->b >= 300 ? a->b : (c && c->incoming && !c->established ? 603 : 200);
	if (!c) return E_NOT_FOUND;
	if (c->incoming && !c->established) (void)sipsess_reject(c->sess, (uint16_t)code, code == 486 ? "Busy Here" : "Decline", NULL);
	call_state(c, "DISCONNECTED", code, code == 200 ? "Normal call clearing" : "Rejected");
	free_call(c);
	return 0;
}

static int job_call_hold(void *arg)
{
	struct id_args *a = arg;
	struct call *c = find_call(a->a);
	if (!c) return E_NOT_FOUND;
	if (!c->established) return E_ARG;
	c->local_hold = a->b;
	struct mbuf *desc = sdp(c);
	int err = sipsess_modify(c->sess, desc);
	mem_deref(desc);
	if (err) return E_INTERNAL;
	media_state(c);
	return 0;
}

static int job_call_dtmf(void *arg)
{
	struct id_args *a = arg;
	struct call *c = find_call(a->a);
	if (!c) return E_NOT_FOUND;
	if (!c->established || !a->s) return E_ARG;
	for (const char *d = a->s; *d; d++) {
		struct mbuf *body = mbuf_alloc(64);
		if (!body) return E_INTERNAL;
		mbuf_printf(body, "Signal=%c\r\nDuration=160\r\n", *d);
		body->pos = 0;
		int err = sipsess_info(c->sess, "application/dtmf-relay", body, NULL, NULL);
		mem_deref(body);
		if (err) return E_INTERNAL;
	}
	return 0;
}

/* The far end has taken the call over: this side ends it, as a phone does after a transfer. */
static void transferred(void *arg)
{
	struct call *c = arg;
	call_state(c, "DISCONNECTED", 200, "Normal call clearing");
	free_call(c);
}

static void refer_notify(struct sip *sip, const struct sip_msg *msg, void *arg)
{
	struct call *c = arg;
	struct pl body, code, reason;
	const struct sip_hdr *ss = sip_msg_hdr(msg, SIP_HDR_SUBSCRIPTION_STATE);
	char r[128];
	if (msg->mb && mbuf_get_left(msg->mb)) {
		pl_set_mbuf(&body, msg->mb);
		if (!re_regex(body.p, body.l, "SIP/2.0 [0-9]+ [^\r\n]*", &code, &reason)) {
			bool final = pl_u32(&code) >= 200 || (ss && !re_regex(ss->val.p, ss->val.l, "terminated"));
			emit("{\"type\":\"transfer_status\",\"call_id\":%d,\"status_code\":%u,\"reason\":\"%s\",\"final\":%s}",
			     c->id, pl_u32(&code), js(plstr(&reason, r, sizeof(r))), final ? "true" : "false");
			if (final && pl_u32(&code) / 100 == 2) tmr_start(&c->tmr, 0, transferred, c);
		}
	}
	(void)sip_treply(NULL, sip, msg, 200, "OK");
}

static void refer_close(int err, const struct sip_msg *msg, const struct sipevent_substate *substate, void *arg)
{
	struct call *c = arg;
	(void)substate;
	if (msg && msg->scode >= 300) {
		char r[128];
		emit("{\"type\":\"transfer_status\",\"call_id\":%d,\"status_code\":%u,\"reason\":\"%s\",\"final\":true}",
		     c->id, msg->scode, js(plstr(&msg->reason, r, sizeof(r))));
	}
	(void)err;
	c->refer = mem_deref(c->refer);
}

static int refer(struct call *c, const char *refer_to)
{
	c->refer = mem_deref(c->refer);
	return sipevent_drefer(&c->refer, g.evsock, sipsess_dialog(c->sess), c->acc ? c->acc->cred->user : "",
			       auth_handler, c->acc ? c->acc->cred : NULL, true, refer_notify, refer_close, c,
			       "Refer-To: <%s>\r\nReferred-By: <%s>\r\n", refer_to, c->acc ? c->acc->id_uri : "");
}

static int job_call_transfer(void *arg)
{
	struct id_args *a = arg;
	struct call *c = find_call(a->a);
	if (!c) return E_NOT_FOUND;
	if (!c->established || !a->s || !c->acc) return E_ARG;
	return refer(c, a->s) ? E_INTERNAL : 0;
}

/* Asks the far end of call a to replace call b: Refer-To carries b's dialog as Replaces. */
static int job_call_transfer_attended(void *arg)
{
	struct id_args *a = arg;
	struct call *c = find_call(a->a), *d = find_call(a->b);
	char to[768];
	if (!c || !d) return E_NOT_FOUND;
	if (!c->established || !d->established || !c->acc) return E_ARG;
	re_snprintf(to, sizeof(to), "%s?Replaces=%H%%3Bto-tag%%3D%s%%3Bfrom-tag%%3D%s",
		    d->remote_uri, uri_header_escape, &(struct pl){ d->callid, strlen(d->callid) }, d->rtag, d->ltag);
	return refer(c, to) ? E_INTERNAL : 0;
}

static int job_call_mute(void *arg)
{
	struct id_args *a = arg;
	struct call *c = find_call(a->a);
	if (!c) return E_NOT_FOUND;
	c->muted = a->b;
	return 0;
}

/* --- process ------------------------------------------------------------------------------ */

static int job_suspend(void *arg)
{
	int on = ((struct id_args *)arg)->a;
	if (on == g.suspended) return 0;
	g.suspended = on;
	for (int i = 0; i < MAX_ACC; i++) {
		struct account *acc = &g.acc[i];
		if (!acc->id_uri) continue;
		if (on) unregister(acc);
		else (void)do_register(acc);
	}
	return 0;
}

static int job_ip_change(void *arg)
{
	(void)arg;
	for (int i = 0; i < MAX_ACC; i++)
		if (g.acc[i].id_uri && !g.suspended) (void)do_register(&g.acc[i]);
	emit("{\"type\":\"ip_change\",\"done\":true,\"status\":0}");
	return 0;
}

/* Stops re_main once every closing un-REGISTER, BYE and REFER has ended (their credentials are
 * gone), or after two seconds. */
static void stop_when_closed(void *arg)
{
	(void)arg;
	if (g.creds > 0 && tmr_jiffies() < g.stop_at) tmr_start(&g.tmr, 20, stop_when_closed, NULL);
	else re_cancel();
}

static int job_shutdown(void *arg)
{
	(void)arg;
	for (int i = 0; i < MAX_CALL; i++)
		if (g.calls[i].sess) free_call(&g.calls[i]);
	for (int i = 0; i < MAX_ACC; i++)
		if (g.acc[i].id_uri) account_free(&g.acc[i]);
	g.stop_at = tmr_jiffies() + 2000;
	stop_when_closed(NULL);
	return 0;
}

static void *re_thread(void *arg)
{
	int err = libre_init();
	(void)arg;
	if (!err) {
		struct sa nsv[4];
		uint32_t nsn = 4;
		char domain[64] = "";
		fd_setsize(1024);
		if (!dns_srv_get(domain, sizeof(domain), nsv, &nsn) && nsn)
			(void)dnsc_alloc(&g.dnsc, NULL, nsv, nsn);
		err = mqueue_alloc(&g.mq, mq_handler, NULL);
		if (!err) err = sip_alloc(&g.sip, g.dnsc, 32, 32, 32, g.user_agent, NULL, NULL);
		if (!err) err = sipsess_listen(&g.sock, g.sip, 32, conn_handler, NULL);
		if (!err) err = sipevent_listen(&g.evsock, g.sip, 32, 32, NULL, NULL);
	}
	pthread_mutex_lock(&g.mtx);
	g.init_err = err;
	g.init_done = true;
	pthread_cond_signal(&g.cond);
	pthread_mutex_unlock(&g.mtx);
	if (err) return NULL;
	emit("{\"type\":\"engine_state\",\"state\":\"started\"}");
	re_main(NULL);
	g.evsock = mem_deref(g.evsock);
	g.sock = mem_deref(g.sock);
	sip_close(g.sip, true);
	g.sip = mem_deref(g.sip);
	g.mq = mem_deref(g.mq);
	g.dnsc = mem_deref(g.dnsc);
	libre_close();
	return NULL;
}

/* --- the C ABI ---------------------------------------------------------------------------- */

EXPORT const char *tsip_version(void)
{
	return "evvinia_sip stand-in 1.0 (libre)";
}

EXPORT int tsip_init(const struct tsip_config *cfg, event_cb *cb)
{
	if (g.running) return E_RUNNING;
	if (!cfg || !cb) return E_ARG;
	free(g.user_agent);
	g.user_agent = strdup(cfg->user_agent ? cfg->user_agent : "evvinia_sip");
	g.sip_port = cfg->sip_port;
	g.cb = cb;
	g.init_done = false;
	g.transports = false;
	g.suspended = 0;
	g.audio_active = 0;
	if (pthread_create(&g.thread, NULL, re_thread, NULL)) return E_INTERNAL;
	pthread_mutex_lock(&g.mtx);
	while (!g.init_done) pthread_cond_wait(&g.cond, &g.mtx);
	pthread_mutex_unlock(&g.mtx);
	if (g.init_err) {
		pthread_join(g.thread, NULL);
		return E_INTERNAL;
	}
	g.running = true;
	return 0;
}

EXPORT int tsip_shutdown(void)
{
	if (!g.running) return E_NOT_STARTED;
	run(job_shutdown, NULL);
	pthread_join(g.thread, NULL);
	g.running = false;
	g.cb = NULL;
	return 0;
}

EXPORT int tsip_account_add(const struct tsip_account_config *cfg)
{
	struct acc_args a = { cfg };
	return cfg ? run(job_account_add, &a) : E_ARG;
}

EXPORT int tsip_account_remove(int acc_id)
{
	struct id_args a = { acc_id, 0, NULL };
	return run(job_account_remove, &a);
}

EXPORT int tsip_account_set_registration(int acc_id, int renew)
{
	struct id_args a = { acc_id, renew, NULL };
	return run(job_set_registration, &a);
}

EXPORT int tsip_suspend(int suspend)
{
	struct id_args a = { suspend ? 1 : 0, 0, NULL };
	return run(job_suspend, &a);
}

EXPORT int tsip_is_suspended(void) { return g.suspended; }

EXPORT int tsip_handle_ip_change(void) { return run(job_ip_change, NULL); }

EXPORT int tsip_call_make_ex(int acc_id, const char *dest_uri, const char *extra_headers)
{
	struct id_args a[2] = { { acc_id, 0, dest_uri }, { 0, 0, extra_headers } };
	return run(job_call_make, a);
}

#define CALL_OP(name, job) EXPORT int name(int call_id, int v) { struct id_args a = { call_id, v, NULL }; return run(job, &a); }
CALL_OP(tsip_call_answer, job_call_answer)
CALL_OP(tsip_call_hangup, job_call_hangup)
CALL_OP(tsip_call_set_mute, job_call_mute)

EXPORT int tsip_call_hold(int call_id) { struct id_args a = { call_id, 1, NULL }; return run(job_call_hold, &a); }
EXPORT int tsip_call_unhold(int call_id) { struct id_args a = { call_id, 0, NULL }; return run(job_call_hold, &a); }

EXPORT int tsip_call_send_dtmf(int call_id, const char *digits)
{
	struct id_args a = { call_id, 0, digits };
	return run(job_call_dtmf, &a);
}

EXPORT int tsip_call_transfer(int call_id, const char *dest_uri)
{
	struct id_args a = { call_id, 0, dest_uri };
	return run(job_call_transfer, &a);
}

EXPORT int tsip_call_transfer_attended(int call_id, int dest_call_id)
{
	struct id_args a = { call_id, dest_call_id, NULL };
	return run(job_call_transfer_attended, &a);
}

/* The device list is a plain stand-in: one capture and one playback device. */
EXPORT char *tsip_audio_devices_json(void)
{
	return strdup("[{\"id\":0,\"name\":\"Mikrofon (Stand-in)\",\"driver\":\"null\",\"input_count\":1,\"output_count\":0},"
		      "{\"id\":1,\"name\":\"Lautsprecher (Stand-in)\",\"driver\":\"null\",\"input_count\":0,\"output_count\":2}]");
}

EXPORT int tsip_audio_set_devices(int capture_id, int playback_id)
{
	if (!g.running) return E_NOT_STARTED;
	if (capture_id < -1 || capture_id > 0 || playback_id < -1 || (playback_id != -1 && playback_id != 1)) return E_ARG;
	g.capture = capture_id;
	g.playback = playback_id;
	return 0;
}

EXPORT int tsip_audio_set_active(int active)
{
	if (!g.running) return E_NOT_STARTED;
	g.audio_active = active ? 1 : 0;
	return 0;
}

EXPORT int tsip_audio_is_active(void) { return g.audio_active; }

EXPORT void tsip_free_string(char *s) { free(s); }
