/*
 * Stand-in for the native libraries CHM_LIB3 and NETDLL2, which can't be had here: a small
 * replacement written from the callers in src/, not the real libraries. Declarations shared by
 * the stand-in's files; the state itself (the current encoding, the error objects) lives in
 * libCHM_LIB3.so alone, and libNETDLL2.so links against it.
 */
#ifndef STANDIN_H
#define STANDIN_H

#include <stddef.h>
#include <stdint.h>
#include <time.h>

#define CHM_BADARG        0x8002
#define CHM_MAP_PARSE     0xb04d
#define CHM_MAP_CANT_OPEN 0xb056
#define CHM_MAP_IO        0xb057
#define CHM_GRAM_BAD      1001
#define CHM_INCOMPLETE    1002
#define CHM_ENVELOPE_BAD  1003
#define CHM_MISSING_TYPE  1004
#define CHM_UNKNOWN_TYPE  1005
#define CHM_ACCESS_DENIED 1009

/* Every export refuses a null handle. */
#define CHECK_HANDLE(h) \
	if (!(h)) return chm_error(CHM_BADARG, NULL, NULL, "Unexpected null handle")

/* A new error object; key may be NULL when it has no parameter. */
void *chm_error(int code, const char *key, const char *value, const char *fmt, ...);
void *chm_bad_index(const char *what, int index);
char *chm_strdup(const char *s);
/* Keeps a copy of s in *slot, freeing what was there; returns the copy. */
char *chm_keep(char **slot, const char *s);

/* A growing text buffer; sb_done hands out its NUL-terminated text (never NULL). */
typedef struct sbuf { char *p; size_t n, cap; } sbuf;
void sb_putn(sbuf *b, const char *s, size_t n);
void sb_puts(sbuf *b, const char *s);
void sb_putc(sbuf *b, char c);
void sb_printf(sbuf *b, const char *fmt, ...);
char *sb_done(sbuf *b);

/* The current encoding ("translation locale"): 0 UTF-8, 1 ISO-8859-1, 2 US-ASCII. */
#define CHM_LOCALES 3
extern const char *const chm_locale_names[CHM_LOCALES];
int chm_get_locale(void);
void chm_set_locale(int index);
/* UTF-8 text in the current encoding, malloc'd. */
char *chm_from_utf8(const char *s);

/* Date/time values: an OLE Automation date, an HL7 zone (-0500 is -500) and a null flag. */
typedef struct chm_datetime {
	int refs;
	double date;
	int16_t zone;
	int is_null;
	char *text;
} chm_datetime;
void chm_ole_to_tm(double date, struct tm *tm);
double chm_tm_to_ole(const struct tm *tm);

/* Tables: typed columns, rows of text cells and, per row, one sub-table of each kind. */
enum { CHM_STRING = 0, CHM_INTEGER = 1, CHM_DOUBLE = 2, CHM_DATETIME = 4 };
typedef struct chm_column { char *name; int type; } chm_column;
typedef struct chm_row {
	char **cells;
	chm_datetime **dates;
	struct chm_table **subs;
} chm_row;
typedef struct chm_table {
	int refs;
	char *name;
	int ncols, nkinds, nrows;
	chm_column *cols;
	struct chm_table **kinds;
	chm_row *rows;
} chm_table;
chm_table *tbl_new(const char *name);
void tbl_add_column(chm_table *t, const char *name, int type);
/* The table takes schema (a table with no rows) as one of its kinds. */
void tbl_add_kind(chm_table *t, chm_table *schema);
void tbl_clear(chm_table *t);
void tbl_release(chm_table *t);
int tbl_add_row(chm_table *t);
void tbl_set(chm_table *t, int col, int row, const char *text);
int tbl_kind_index(const chm_table *t, const char *name);
int tbl_column_index(const chm_table *t, const char *name);

#endif
