/*
 * Stand-in for the native library CHM_LIB3, which can't be had here: a small replacement written
 * from the callers in src/, not the real library. This file: error objects, text buffers, the
 * current encoding with its string conversions, and date/time values.
 */
#define _GNU_SOURCE
#include <math.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "standin.h"

/* An error: its code, its description and, where one applies, one key/value parameter. */
typedef struct chm_err {
	int code;
	char *description, *key, *value;
} chm_err;

char *chm_strdup(const char *s)
{
	return strdup(s ? s : "");
}

char *chm_keep(char **slot, const char *s)
{
	char *copy = chm_strdup(s);
	free(*slot);
	return *slot = copy;
}

void *chm_error(int code, const char *key, const char *value, const char *fmt, ...)
{
	chm_err *e = calloc(1, sizeof *e);
	va_list ap;
	char text[512];
	va_start(ap, fmt);
	vsnprintf(text, sizeof text, fmt, ap);
	va_end(ap);
	e->code = code;
	e->description = chm_strdup(text);
	if (key) {
		e->key = chm_strdup(key);
		e->value = chm_strdup(value);
	}
	return e;
}

void *chm_bad_index(const char *what, int index)
{
	char text[32];
	snprintf(text, sizeof text, "%d", index);
	return chm_error(CHM_ACCESS_DENIED, "Index", text, "Access denied: %s index %d is out of range", what, index);
}

char *CHMerrorGetDescription(void *h, char **description)
{
	*description = h ? ((chm_err *)h)->description : NULL;
	return NULL;
}

char *CHMerrorGetCode(void *h, int *code)
{
	*code = h ? ((chm_err *)h)->code : 0;
	return NULL;
}

void CHMerrorGetParameter(void *h, const char *key, char **value)
{
	chm_err *e = h;
	*value = e && e->key && key && strcmp(e->key, key) == 0 ? e->value : NULL;
}

void CHMerrorRelease(void *h)
{
	chm_err *e = h;
	if (!e)
		return;
	free(e->key);
	free(e->value);
	free(e->description);
	free(e);
}

/* ---- text buffers ---- */

void sb_putn(sbuf *b, const char *s, size_t n)
{
	if (b->n + n + 1 > b->cap) {
		b->cap = (b->n + n + 1) * 2;
		b->p = realloc(b->p, b->cap);
	}
	memcpy(b->p + b->n, s, n);
	b->n += n;
	b->p[b->n] = '\0';
}

void sb_puts(sbuf *b, const char *s)
{
	sb_putn(b, s, strlen(s));
}

void sb_putc(sbuf *b, char c)
{
	sb_putn(b, &c, 1);
}

void sb_printf(sbuf *b, const char *fmt, ...)
{
	char *text;
	va_list ap;
	va_start(ap, fmt);
	if (vasprintf(&text, fmt, ap) >= 0) {
		sb_puts(b, text);
		free(text);
	}
	va_end(ap);
}

char *sb_done(sbuf *b)
{
	if (!b->p)
		sb_putn(b, "", 0);
	return b->p;
}

/* ---- encoding ---- */

const char *const chm_locale_names[CHM_LOCALES] = { "UTF-8", "ISO-8859-1", "US-ASCII" };
static int current_locale = 0;

int chm_get_locale(void)
{
	return current_locale;
}

void chm_set_locale(int index)
{
	current_locale = index;
}

/* Reads one character of s in the given encoding, moving *i past it; 0xFFFD when malformed. */
static uint32_t decode(int locale, const unsigned char *s, size_t *i)
{
	uint32_t c = s[(*i)++];
	int more, k;
	if (c < 0x80 || locale == 1)
		return c;
	if (locale == 2)
		return '?';
	more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : -1;
	if (more < 0)
		return 0xFFFD;
	c &= 0x3F >> more;
	for (k = 0; k < more; k++) {
		if ((s[*i] & 0xC0) != 0x80)
			return 0xFFFD;
		c = (c << 6) | (s[(*i)++] & 0x3F);
	}
	return c;
}

static void encode(int locale, uint32_t c, sbuf *out)
{
	char u[4];
	if (c < 0x80 || (locale == 1 && c < 0x100)) {
		sb_putc(out, (char)c);
	} else if (locale != 0) {
		sb_putc(out, '?');
	} else if (c < 0x800) {
		u[0] = 0xC0 | (c >> 6); u[1] = 0x80 | (c & 0x3F);
		sb_putn(out, u, 2);
	} else if (c < 0x10000) {
		u[0] = 0xE0 | (c >> 12); u[1] = 0x80 | ((c >> 6) & 0x3F); u[2] = 0x80 | (c & 0x3F);
		sb_putn(out, u, 3);
	} else {
		u[0] = 0xF0 | (c >> 18); u[1] = 0x80 | ((c >> 12) & 0x3F);
		u[2] = 0x80 | ((c >> 6) & 0x3F); u[3] = 0x80 | (c & 0x3F);
		sb_putn(out, u, 4);
	}
}

char *chm_from_utf8(const char *s)
{
	sbuf out = { 0 };
	size_t i = 0, n = strlen(s ? s : "");
	while (i < n)
		encode(current_locale, decode(0, (const unsigned char *)s, &i), &out);
	return sb_done(&out);
}

void *CHMwideCharToMultiByte(const uint16_t *in, int units, char **out)
{
	sbuf b = { 0 };
	int i;
	for (i = 0; in && i < units; i++) {
		uint32_t c = in[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < units && in[i + 1] >= 0xDC00 && in[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (in[++i] - 0xDC00);
		else if (c >= 0xD800 && c < 0xE000)
			c = 0xFFFD;
		encode(current_locale, c, &b);
	}
	*out = sb_done(&b);
	return NULL;
}

void *CHMmultiByteFree(char *in)
{
	free(in);
	return NULL;
}

void *CHMmultiByteToWideCharNullTerminated(const char *in, uint16_t **out)
{
	size_t i = 0, n, k = 0;
	uint16_t *w;
	if (!in)
		return chm_error(CHM_BADARG, NULL, NULL, "Unexpected null argument");
	n = strlen(in);
	w = malloc((2 * n + 1) * sizeof *w);
	while (i < n) {
		uint32_t c = decode(current_locale, (const unsigned char *)in, &i);
		if (c >= 0x10000) {
			w[k++] = 0xD800 + ((c - 0x10000) >> 10);
			w[k++] = 0xDC00 + ((c - 0x10000) & 0x3FF);
		} else {
			w[k++] = c;
		}
	}
	w[k] = 0;
	*out = w;
	return NULL;
}

void *CHMwideCharFree(uint16_t *in)
{
	free(in);
	return NULL;
}

/* ---- date/time ---- */

/* Days from 1970-01-01 to the given civil date, and back. */
static long days_from_civil(long y, int m, int d)
{
	long era, yoe, doy, doe;
	y -= m <= 2;
	era = (y >= 0 ? y : y - 399) / 400;
	yoe = y - era * 400;
	doy = (153 * (m > 2 ? m - 3 : m + 9) + 2) / 5 + d - 1;
	doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
	return era * 146097 + doe - 719468;
}

static void civil_from_days(long z, long *y, int *m, int *d)
{
	long era, doe, yoe, doy, mp;
	z += 719468;
	era = (z >= 0 ? z : z - 146096) / 146097;
	doe = z - era * 146097;
	yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
	doy = doe - (365 * yoe + yoe / 4 - yoe / 100);
	mp = (5 * doy + 2) / 153;
	*d = doy - (153 * mp + 2) / 5 + 1;
	*m = mp < 10 ? mp + 3 : mp - 9;
	*y = yoe + era * 400 + (*m <= 2);
}

#define OLE_EPOCH_DAYS 25569 /* 1899-12-30 lies this many days before 1970-01-01 */

/* Before 30 December 1899 the whole days count back and the fraction still counts forward, as in
 * .NET: -1.25 is 29 December 1899 at 06:00. */
void chm_ole_to_tm(double date, struct tm *tm)
{
	long long seconds = llround(date * 86400.0);
	long days, rest, y;
	int m, d;
	if (seconds < 0)
		seconds -= seconds % 86400 * 2;
	days = (long)(seconds >= 0 ? seconds / 86400 : -((-seconds + 86399) / 86400));
	rest = (long)(seconds - (long long)days * 86400);
	days -= OLE_EPOCH_DAYS;
	civil_from_days(days, &y, &m, &d);
	memset(tm, 0, sizeof *tm);
	tm->tm_year = y - 1900;
	tm->tm_mon = m - 1;
	tm->tm_mday = d;
	tm->tm_hour = rest / 3600;
	tm->tm_min = rest / 60 % 60;
	tm->tm_sec = rest % 60;
	tm->tm_wday = ((days % 7) + 11) % 7; /* 1970-01-01 was a Thursday */
	tm->tm_yday = days - days_from_civil(y, 1, 1);
}

double chm_tm_to_ole(const struct tm *tm)
{
	long days = days_from_civil(tm->tm_year + 1900L, tm->tm_mon + 1, tm->tm_mday) + OLE_EPOCH_DAYS;
	return days + (days < 0 ? -1 : 1) * (tm->tm_hour * 3600 + tm->tm_min * 60 + tm->tm_sec) / 86400.0;
}

void *CHMdateTimeCreate(chm_datetime **h)
{
	*h = calloc(1, sizeof **h);
	(*h)->is_null = 1;
	return NULL;
}


void *CHMdateTimeAddRef(chm_datetime *h)
{
	CHECK_HANDLE(h);
	h->refs++;
	return NULL;
}

void *CHMdateTimeRelease(chm_datetime *h)
{
	CHECK_HANDLE(h);
	if (--h->refs <= 0) {
		free(h->text);
		free(h);
	}
	return NULL;
}

void *CHMdateTimeGetDATE(chm_datetime *h, double *date)
{
	CHECK_HANDLE(h);
	*date = h->date;
	return NULL;
}

void *CHMdateTimeSetDATE(chm_datetime *h, double date)
{
	CHECK_HANDLE(h);
	h->date = date;
	h->is_null = 0;
	return NULL;
}

void *CHMdateTimeGetZone(chm_datetime *h, int16_t *zone)
{
	CHECK_HANDLE(h);
	*zone = h->zone;
	return NULL;
}

void *CHMdateTimeSetZone(chm_datetime *h, int16_t zone)
{
	CHECK_HANDLE(h);
	h->zone = zone;
	return NULL;
}

void *CHMdateTimeGetIsNull(chm_datetime *h, int *is_null)
{
	CHECK_HANDLE(h);
	*is_null = h->is_null;
	return NULL;
}

void *CHMdateTimeFormat(chm_datetime *h, const char *format, char **out)
{
	char text[512] = "";
	struct tm tm;
	CHECK_HANDLE(h);
	if (!h->is_null && format) {
		chm_ole_to_tm(h->date, &tm);
		strftime(text, sizeof text, format, &tm);
	}
	*out = chm_keep(&h->text, text);
	return NULL;
}
