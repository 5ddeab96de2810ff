/*
 * Stand-in for ST's CR95HF.dll (the CR95HF USB reader) and the ISO 15693 tag on its antenna,
 * so that NfcReadWrite runs where neither exists. It is not the vendor's library: it exports
 * only the three calls that NFCRWHandle makes, with the signatures of its DllImport lines.
 *
 * The tag's memory is a file: the path in CR95HF_TAG, else CR95HF.tag in the current
 * directory; block n lies at offset 4n. Each call opens the file, so a missing file is no tag
 * on the antenna, and a write goes into it at once. A tag of at most 256 blocks answers only
 * requests with flags 02 and a one-byte block number; a larger one only flags 0A and a
 * two-byte block number, low byte first. Status 0 is success.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define SMALL_TAG_BYTES 1024

static const char *tag_path(void)
{
    const char *path = getenv("CR95HF_TAG");
    return (path != NULL && path[0] != '\0') ? path : "CR95HF.tag";
}

static int hex_digit(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

/* Hex text to bytes: the byte count, or -1 for an odd length, a bad digit or too many bytes. */
static int parse_hex(const char *text, unsigned char *out, int max)
{
    size_t length = strlen(text);
    if (length % 2 != 0 || length / 2 > (size_t)max) return -1;
    for (size_t i = 0; i < length; i += 2)
    {
        int high = hex_digit(text[i]), low = hex_digit(text[i + 1]);
        if (high < 0 || low < 0) return -1;
        out[i / 2] = (unsigned char)(high * 16 + low);
    }
    return (int)(length / 2);
}

/* ISO 15693 CRC: reflected CCITT polynomial, preset FFFF, complemented. */
static unsigned short iso15693_crc(const unsigned char *data, int length)
{
    unsigned short crc = 0xFFFF;
    for (int i = 0; i < length; i++)
    {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++)
            crc = (crc & 1) ? (unsigned short)((crc >> 1) ^ 0x8408) : (unsigned short)(crc >> 1);
    }
    return (unsigned short)~crc;
}

/* The reader's reply: 80, the count of bytes that follow, response flags 00, the data, the
   frame's CRC (low byte first) and status 00, in uppercase hex. */
static void write_reply(char *reply, const unsigned char *data, int length)
{
    unsigned char frame[1 + 0xFF + 2];
    frame[0] = 0x00;
    if (length > 0) memcpy(frame + 1, data, (size_t)length);
    unsigned short crc = iso15693_crc(frame, length + 1);
    frame[length + 1] = (unsigned char)crc;
    frame[length + 2] = (unsigned char)(crc >> 8);
    reply += sprintf(reply, "80%02X", length + 4);
    for (int i = 0; i < length + 3; i++) reply += sprintf(reply, "%02X", frame[i]);
    sprintf(reply, "00");
}

int CR95HFDLL_USBconnect(void)
{
    return 0;
}

int CR95HFDll_Select(const char *cmd, char *reply)
{
    reply[0] = '\0';
    return strcmp(cmd, "010D") == 0 ? 0 : 1;
}

/* Runs one request on the tag: inventory, read one block (20), write one block (21) or read
   several (23, the count byte being the number of blocks less one). */
static int run_request(FILE *tag, long size, const unsigned char *req, int n, char *reply)
{
    if (n == 3 && req[0] == 0x26 && req[1] == 0x01 && req[2] == 0x00)
    {
        write_reply(reply, NULL, 0);
        return 0;
    }
    int wide = size > SMALL_TAG_BYTES;
    if (n < 3 || req[0] != (wide ? 0x0A : 0x02)) return 1;
    int head = wide ? 4 : 3;
    if (n < head) return 1;
    long block = wide ? (req[2] | (req[3] << 8)) : req[2];
    long count;
    if (req[1] == 0x20 && n == head) count = 1;
    else if (req[1] == 0x21 && n == head + 4) count = 1;
    else if (req[1] == 0x23 && n == head + 1) count = req[head] + 1;
    else return 1;
    if ((block + count) * 4 > size || count * 4 + 4 > 0xFF) return 1;
    if (fseek(tag, block * 4, SEEK_SET) != 0) return 1;
    if (req[1] == 0x21)
    {
        if (fwrite(req + head, 1, 4, tag) != 4 || fflush(tag) != 0) return 1;
        write_reply(reply, NULL, 0);
        return 0;
    }
    unsigned char data[0xFF];
    if (fread(data, 1, (size_t)(count * 4), tag) != (size_t)(count * 4)) return 1;
    write_reply(reply, data, (int)(count * 4));
    return 0;
}

int CR95HFDll_SendReceive(const char *cmd, char *reply)
{
    unsigned char req[16];
    reply[0] = '\0';
    int n = parse_hex(cmd, req, (int)sizeof req);
    FILE *tag = fopen(tag_path(), "r+b");
    if (tag == NULL) return 1;
    int status = 1;
    if (n > 0 && fseek(tag, 0, SEEK_END) == 0)
        status = run_request(tag, ftell(tag), req, n, reply);
    fclose(tag);
    return status;
}
