/*
 * Stand-in for the few Win32 functions Setup calls, which this machine lacks; built and installed
 * by stubs/setup as libcrypt32.so, libkernel32.so and libuser32.so, where Mono's DllImport finds
 * them. CryptProtectData encrypts for real with a key bound to the user (a random per-user secret
 * in $HOME/.win32-stub-key plus the uid) and to the entropy: an HMAC-SHA-256 keystream with a
 * random nonce and an HMAC-SHA-256 tag, so CryptUnprotectData fails on other entropy, another
 * user or damaged data. LocalFree frees what they return. ReleaseCapture and SendMessage are the
 * window manager's part: plain success, nothing moves.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct { uint32_t size; uint8_t *data; } Blob;
typedef struct { uint32_t h[8]; uint8_t block[64]; uint64_t length; size_t used; } Sha;

static const uint32_t K[64] = {
    0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,0xd807aa98,0x12835b01,0x243185be,0x550c7dc3,0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,
    0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,0x06ca6351,0x14292967,
    0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,
    0x19a4c116,0x1e376c08,0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2};
#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))

static void compress(Sha *s)
{
    uint32_t w[64], v[8];
    for (int i = 0; i < 16; i++) w[i] = (uint32_t)s->block[4 * i] << 24 | s->block[4 * i + 1] << 16 | s->block[4 * i + 2] << 8 | s->block[4 * i + 3];
    for (int i = 16; i < 64; i++)
        w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7] + (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    memcpy(v, s->h, sizeof v);
    for (int i = 0; i < 64; i++)
    {
        uint32_t t1 = v[7] + (ROR(v[4], 6) ^ ROR(v[4], 11) ^ ROR(v[4], 25)) + ((v[4] & v[5]) ^ (~v[4] & v[6])) + K[i] + w[i];
        uint32_t t2 = (ROR(v[0], 2) ^ ROR(v[0], 13) ^ ROR(v[0], 22)) + ((v[0] & v[1]) ^ (v[0] & v[2]) ^ (v[1] & v[2]));
        memmove(v + 1, v, 7 * sizeof *v); v[4] += t1; v[0] = t1 + t2;
    }
    for (int i = 0; i < 8; i++) s->h[i] += v[i];
}

static void sha_init(Sha *s)
{
    static const uint32_t iv[8] = {0x6a09e667,0xbb67ae85,0x3c6ef372,0xa54ff53a,0x510e527f,0x9b05688c,0x1f83d9ab,0x5be0cd19};
    memcpy(s->h, iv, sizeof iv); s->length = 0; s->used = 0;
}

static void sha_add(Sha *s, const uint8_t *p, size_t n)
{
    for (; n--; s->length++) { s->block[s->used++] = *p++; if (s->used == 64) { compress(s); s->used = 0; } }
}

static void sha_end(Sha *s, uint8_t out[32])
{
    uint64_t bits = s->length * 8; uint8_t pad = 0x80, zero = 0, len[8];
    sha_add(s, &pad, 1);
    while (s->used != 56) sha_add(s, &zero, 1);
    for (int i = 0; i < 8; i++) len[i] = (uint8_t)(bits >> (56 - 8 * i));
    sha_add(s, len, 8);
    for (int i = 0; i < 32; i++) out[i] = (uint8_t)(s->h[i / 4] >> (24 - 8 * (i % 4)));
}

/* HMAC-SHA-256 over two concatenated parts. */
static void hmac(const uint8_t key[32], const uint8_t *a, size_t an, const uint8_t *b, size_t bn, uint8_t out[32])
{
    uint8_t pad[64], inner[32]; Sha s;
    for (int pass = 0; pass < 2; pass++)
    {
        memset(pad, pass ? 0x5c : 0x36, 64);
        for (int i = 0; i < 32; i++) pad[i] ^= key[i];
        sha_init(&s); sha_add(&s, pad, 64);
        if (pass) sha_add(&s, inner, 32); else { sha_add(&s, a, an); sha_add(&s, b, bn); }
        sha_end(&s, pass ? out : inner);
    }
}

static int random_bytes(uint8_t *p, size_t n)
{
    int fd = open("/dev/urandom", O_RDONLY);
    ssize_t got = fd < 0 ? -1 : read(fd, p, n);
    if (fd >= 0) close(fd);
    return got == (ssize_t)n;
}

/* The user's key: their secret file (made on first use) and uid, hashed with the entropy. */
static int user_key(const Blob *entropy, uint8_t key[32])
{
    char path[4096]; uint8_t secret[32]; uint32_t uid = (uint32_t)getuid(); Sha s;
    const char *home = getenv("HOME");
    snprintf(path, sizeof path, "%s/.win32-stub-key", home ? home : "/tmp");
    FILE *f = fopen(path, "rb");
    if (!f || fread(secret, 1, 32, f) != 32)
    {
        if (f) fclose(f);
        int fd = open(path, O_WRONLY | O_CREAT | O_TRUNC, 0600);
        if (fd < 0 || !random_bytes(secret, 32) || write(fd, secret, 32) != 32) { if (fd >= 0) close(fd); return 0; }
        close(fd);
    }
    else fclose(f);
    sha_init(&s); sha_add(&s, secret, 32); sha_add(&s, (uint8_t *)&uid, 4);
    if (entropy && entropy->data) sha_add(&s, entropy->data, entropy->size);
    sha_end(&s, key);
    return 1;
}

static void keystream(const uint8_t key[32], const uint8_t nonce[16], uint8_t *p, size_t n)
{
    uint8_t block[32], counter[20];
    memcpy(counter, nonce, 16);
    for (uint32_t i = 0; i * 32 < n; i++)
    {
        memcpy(counter + 16, &i, 4); hmac(key, counter, 20, NULL, 0, block);
        for (size_t j = 0; j < 32 && i * 32 + j < n; j++) p[i * 32 + j] ^= block[j];
    }
}

enum { Magic = 4, Nonce = 16, Tag = 32, Head = Magic + Nonce };

int CryptProtectData(Blob *in, const void *description, Blob *entropy, void *reserved, void *prompt, uint32_t flags, Blob *out)
{
    uint8_t key[32], *p;
    if (!in || !out || !user_key(entropy, key) || !(p = malloc(Head + in->size + Tag))) { errno = 87; return 0; }
    memcpy(p, "W32P", Magic);
    if (!random_bytes(p + Magic, Nonce)) { free(p); errno = 87; return 0; }
    memcpy(p + Head, in->data, in->size);
    keystream(key, p + Magic, p + Head, in->size);
    hmac(key, p + Magic, Nonce, p + Head, in->size, p + Head + in->size);
    out->data = p; out->size = Head + in->size + Tag;
    return 1;
}

int CryptUnprotectData(Blob *in, void *description, Blob *entropy, void *reserved, void *prompt, uint32_t flags, Blob *out)
{
    uint8_t key[32], tag[32], *p; uint8_t differ = 0;
    if (!in || !out || in->size < Head + Tag || memcmp(in->data, "W32P", Magic) || !user_key(entropy, key)) { errno = 13; return 0; }
    uint32_t n = in->size - Head - Tag;
    hmac(key, in->data + Magic, Nonce, in->data + Head, n, tag);
    for (int i = 0; i < Tag; i++) differ |= tag[i] ^ in->data[Head + n + i];
    if (differ || !(p = malloc(n ? n : 1))) { errno = 13; return 0; }
    memcpy(p, in->data + Head, n);
    keystream(key, in->data + Magic, p, n);
    out->data = p; out->size = n;
    return 1;
}

void *LocalFree(void *memory) { free(memory); return NULL; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t window, int message, int w, int l) { return 0; }
