/*
 * Stand-in for libValvavanService, the maker's native channel library that the SDK imports in
 * 001 Security/Cryptolib_2/Cryptolib2.cs (hsOpen, hsSetCurve, hsReset, hsAuth, hsCommand, hsRelay, hsProcess,
 * hsClose, hsDebugInit). The maker's cipher is not rebuilt: messages travel in the clear.
 *
 * Message ("document", as CommandParser reads it): | id, 2 bytes big-endian | data length, 2 bytes little-endian | data |
 *
 * Packet of the size given to hsOpen (the header that Device/Exchange/HsPacket reads):
 *   [0] number of payload bytes in this packet
 *   [1] header: bits 5-7 channel (1..7; 0 marks control and special packets), bit 4 F (first packet of a message),
 *       bit 3 L (last packet), bits 0-2 high bits of N
 *   [2] low byte of N, the packet's sequence number within its message (0, 1, 2, ...)
 *   [3..] payload (a slice of the document), zero padded to the packet size
 *
 * Channel authorization (hsAuth): VERIFY 0xA000 with data [curve, 1 byte][nonce, 32 bytes]; the vault answers
 * VERIFYREPLY 0xA001 with the nonce; a matching nonce completes as SUCCESS 0xA002, anything else as ERR_WRONG_ANSWER
 * 0xE301 (or the vault's own error).
 * Relay (hsRelay): the remote buffer is [channel, 1 byte][document]; the reply is handed back whole (the document as
 * received, with its id as status), since it belongs to the remote end.
 *
 * hsProcess(ctx, buffer, inlen):
 *   inlen == 0: the next queued packet to send is copied into buffer and its size returned (<= 255), or 0 (nothing).
 *   inlen  > 0: buffer holds a received packet. Returns 0 while a message is incomplete, else a complete reply:
 *       bits 28-30 channel, bit 27 error (status 0xExxx, else 0xAxxx), bits 14-25 low 12 bits of the status,
 *       bits 0-13 size of the data copied to the start of buffer (HsProcessReply in Cryptolib2.cs decodes this).
 * One context per connection, state per channel; every call on a context holds its lock.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>

#define HS_API __attribute__((visibility("default")))

#define MAXMSGSIZE 0x4000          /* as Cryptolib2.MAXMSGSIZE; callers' buffers hold MAXMSGSIZE + 20 bytes */
#define DOCHDR 4
#define PKTHDR 3
#define NCHANNELS 8
#define NONCESIZE 32

#define ID_VERIFY 0xA000
#define ID_VERIFYREPLY 0xA001
#define ID_SUCCESS 0xA002
#define ERR_MESSAGE_TOO_LONG 0xE10A
#define ERR_SC_INVALID_LENGTH 0xE202
#define ERR_SC_INVALID_STATE 0xE206
#define ERR_WRONG_ANSWER 0xE301

enum { MODE_IDLE, MODE_COMMAND, MODE_AUTH, MODE_RELAY };

typedef struct outmsg
{
    struct outmsg *next;
    int channel;
    int len;
    int pos;
    int seq;
    uint8_t doc[];
} outmsg;

typedef struct
{
    int mode;
    uint8_t nonce[NONCESIZE];
    int receiving;
    int inseq;
    int inlen;
    uint8_t in[DOCHDR + MAXMSGSIZE];
} channel_state;

typedef struct
{
    pthread_mutex_t lock;
    int pktsize;
    int curve;
    outmsg *head;
    outmsg *tail;
    channel_state ch[NCHANNELS];
} hs_context;

static int g_debug;

#define TRACE(...) do { if (g_debug) { fprintf(stderr, "hs: " __VA_ARGS__); fputc('\n', stderr); } } while (0)

static int valid_channel(int channel)
{
    return channel > 0 && channel < NCHANNELS;
}

static void reset_channel(hs_context *c, int channel)
{
    outmsg **p = &c->head;
    c->tail = NULL;
    while (*p)
    {
        if ((*p)->channel == channel)
        {
            outmsg *gone = *p;
            *p = gone->next;
            free(gone);
        }
        else
        {
            c->tail = *p;
            p = &(*p)->next;
        }
    }
    memset(&c->ch[channel], 0, sizeof(channel_state));
}

/* Queues a document for the channel and sets the mode in which its reply will be read. */
static int queue(hs_context *c, int channel, int mode, int id, const uint8_t *data, int length)
{
    if (!valid_channel(channel) || length < 0 || DOCHDR + length > MAXMSGSIZE)
        return 0;

    outmsg *m = malloc(sizeof(outmsg) + DOCHDR + length);
    if (!m)
        return 0;
    m->next = NULL;
    m->channel = channel;
    m->len = DOCHDR + length;
    m->pos = 0;
    m->seq = 0;
    m->doc[0] = (uint8_t)(id >> 8);
    m->doc[1] = (uint8_t)id;
    m->doc[2] = (uint8_t)length;
    m->doc[3] = (uint8_t)(length >> 8);
    if (length > 0)
        memcpy(m->doc + DOCHDR, data, length);

    /* A new request replaces what the channel was waiting for */
    channel_state *s = &c->ch[channel];
    s->mode = mode;
    s->receiving = 0;

    if (c->tail)
        c->tail->next = m;
    else
        c->head = m;
    c->tail = m;
    TRACE("queue c:%d id:%04X len:%d", channel, id & 0xFFFF, length);
    return 1;
}

static int next_packet(hs_context *c, uint8_t *buffer)
{
    outmsg *m = c->head;
    if (!m)
        return 0;

    int count = m->len - m->pos;
    if (count > c->pktsize - PKTHDR)
        count = c->pktsize - PKTHDR;
    int last = m->pos + count == m->len;

    memset(buffer, 0, c->pktsize);
    buffer[0] = (uint8_t)count;
    buffer[1] = (uint8_t)((m->channel << 5) | (m->seq == 0 ? 0x10 : 0) | (last ? 0x08 : 0) | ((m->seq >> 8) & 7));
    buffer[2] = (uint8_t)m->seq;
    memcpy(buffer + PKTHDR, m->doc + m->pos, count);
    m->pos += count;
    m->seq++;

    if (last)
    {
        c->head = m->next;
        if (!c->head)
            c->tail = NULL;
        free(m);
    }
    return c->pktsize;
}

static int result(int channel, int status, int size)
{
    int error = (status & 0xF000) == 0xE000;
    TRACE("result c:%d status:%04X size:%d", channel, status & 0xFFFF, size);
    return ((channel & 7) << 28) | (error ? 0x08000000 : 0) | ((status & 0xFFF) << 14) | (size & 0x3FFF);
}

/* A whole message arrived on the channel: hand it over as the mode of the channel's request says. */
static int complete(hs_context *c, int channel, uint8_t *buffer)
{
    channel_state *s = &c->ch[channel];
    int mode = s->mode;
    s->mode = MODE_IDLE;

    if (s->inlen < DOCHDR)
        return result(channel, ERR_SC_INVALID_LENGTH, 0);

    int id = (s->in[0] << 8) | s->in[1];
    int dlen = s->in[2] | (s->in[3] << 8);
    if (DOCHDR + dlen > s->inlen)
        return result(channel, ERR_SC_INVALID_LENGTH, 0);

    switch (mode)
    {
        case MODE_RELAY:
            if (DOCHDR + dlen > 0x3FFF)
                return result(channel, ERR_MESSAGE_TOO_LONG, 0);
            memcpy(buffer, s->in, DOCHDR + dlen);
            return result(channel, id, DOCHDR + dlen);

        case MODE_AUTH:
            if (id == ID_VERIFYREPLY && dlen == NONCESIZE && memcmp(s->in + DOCHDR, s->nonce, NONCESIZE) == 0)
                return result(channel, ID_SUCCESS, 0);
            if ((id & 0xF000) == 0xE000)
                return result(channel, id, 0);
            return result(channel, ERR_WRONG_ANSWER, 0);

        default:
            if (dlen > 0x3FFF)
                return result(channel, ERR_MESSAGE_TOO_LONG, 0);
            memcpy(buffer, s->in + DOCHDR, dlen);
            return result(channel, id, dlen);
    }
}

static int receive(hs_context *c, uint8_t *buffer, int inlen)
{
    if (inlen < PKTHDR)
        return 0;

    int header = buffer[1];
    int channel = header >> 5;
    if (channel == 0)
        return 0; /* control and special packets carry nothing for the library */

    int count = buffer[0];
    int seq = ((header & 7) << 8) | buffer[2];
    channel_state *s = &c->ch[channel];

    if (count > inlen - PKTHDR || count > c->pktsize - PKTHDR)
    {
        s->receiving = 0;
        s->mode = MODE_IDLE;
        return result(channel, ERR_SC_INVALID_LENGTH, 0);
    }

    if (header & 0x10)
    {
        s->receiving = 1;
        s->inseq = 0;
        s->inlen = 0;
    }

    if (!s->receiving || seq != s->inseq)
    {
        s->receiving = 0;
        s->mode = MODE_IDLE;
        return result(channel, ERR_SC_INVALID_STATE, 0);
    }

    if (s->inlen + count > (int)sizeof(s->in))
    {
        s->receiving = 0;
        s->mode = MODE_IDLE;
        return result(channel, ERR_MESSAGE_TOO_LONG, 0);
    }

    memcpy(s->in + s->inlen, buffer + PKTHDR, count);
    s->inlen += count;
    s->inseq++;

    if (!(header & 0x08))
        return 0;

    s->receiving = 0;
    return complete(c, channel, buffer);
}

HS_API void *hsOpen(int pktsize)
{
    if (pktsize <= PKTHDR || pktsize > 255)
        return NULL;

    hs_context *c = calloc(1, sizeof(hs_context));
    if (!c)
        return NULL;
    pthread_mutex_init(&c->lock, NULL);
    c->pktsize = pktsize;
    TRACE("open %p pkt:%d", (void *)c, pktsize);
    return c;
}

HS_API void hsSetCurve(void *hsi, int curve)
{
    hs_context *c = hsi;
    pthread_mutex_lock(&c->lock);
    c->curve = curve == 1 || curve == 2 ? curve : 0;
    pthread_mutex_unlock(&c->lock);
}

HS_API void hsReset(void *hsi, int channel)
{
    hs_context *c = hsi;
    if (!valid_channel(channel))
        return;
    pthread_mutex_lock(&c->lock);
    reset_channel(c, channel);
    pthread_mutex_unlock(&c->lock);
    TRACE("reset c:%d", channel);
}

HS_API int hsAuth(void *hsi, int channel)
{
    hs_context *c = hsi;
    uint8_t data[1 + NONCESIZE];
    int ok = 0;

    pthread_mutex_lock(&c->lock);
    if (c->curve != 0 && valid_channel(channel) && getrandom(data + 1, NONCESIZE, 0) == NONCESIZE)
    {
        data[0] = (uint8_t)c->curve;
        ok = queue(c, channel, MODE_AUTH, ID_VERIFY, data, sizeof(data));
        if (ok)
            memcpy(c->ch[channel].nonce, data + 1, NONCESIZE);
    }
    pthread_mutex_unlock(&c->lock);
    return ok;
}

HS_API int hsCommand(void *hsi, int channel, int cmd, const uint8_t *data, int length)
{
    hs_context *c = hsi;
    pthread_mutex_lock(&c->lock);
    int ok = queue(c, channel, MODE_COMMAND, cmd, data, length);
    pthread_mutex_unlock(&c->lock);
    return ok;
}

HS_API int hsRelay(void *hsi, const uint8_t *data, int length)
{
    hs_context *c = hsi;
    if (length < 1 + DOCHDR)
        return 0;

    int dlen = data[3] | (data[4] << 8);
    if (1 + DOCHDR + dlen > length)
        return 0;

    pthread_mutex_lock(&c->lock);
    int ok = queue(c, data[0], MODE_RELAY, (data[1] << 8) | data[2], data + 1 + DOCHDR, dlen);
    pthread_mutex_unlock(&c->lock);
    return ok;
}

HS_API int hsProcess(void *hsi, uint8_t *buffer, int inlen)
{
    hs_context *c = hsi;
    pthread_mutex_lock(&c->lock);
    int r = inlen > 0 ? receive(c, buffer, inlen) : next_packet(c, buffer);
    pthread_mutex_unlock(&c->lock);
    return r;
}

HS_API int hsClose(void *hsi)
{
    hs_context *c = hsi;
    TRACE("close %p", hsi);
    pthread_mutex_lock(&c->lock);
    while (c->head)
    {
        outmsg *m = c->head;
        c->head = m->next;
        free(m);
    }
    pthread_mutex_unlock(&c->lock);
    pthread_mutex_destroy(&c->lock);
    free(c);
    return 0;
}

HS_API int hsDebugInit(int code)
{
    g_debug = code;
    return 0;
}
