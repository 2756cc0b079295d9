/*
 * Stand-in for the native library CHM_LIB3, which can't be had here: a small replacement written
 * from the callers in src/, not the real library. This file: tables and their cells.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <locale.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "standin.h"

enum { STATE_VALID = 0, STATE_NULL = 1, STATE_EMPTY = 2, STATE_INVALID = 3 };

/* HL7 numbers always use a point, whatever the process locale: they are read and written in "C". */
static locale_t c_locale(void)
{
	static locale_t c;
	if (!c)
		c = newlocale(LC_ALL_MASK, "C", (locale_t)0);
	return c;
}

chm_table *tbl_new(const char *name)
{
	chm_table *t = calloc(1, sizeof *t);
	t->name = chm_strdup(name);
	return t;
}

void tbl_add_column(chm_table *t, const char *name, int type)
{
	t->cols = realloc(t->cols, (t->ncols + 1) * sizeof *t->cols);
	t->cols[t->ncols].name = chm_strdup(name);
	t->cols[t->ncols++].type = type;
}

void tbl_add_kind(chm_table *t, chm_table *schema)
{
	t->kinds = realloc(t->kinds, (t->nkinds + 1) * sizeof *t->kinds);
	t->kinds[t->nkinds++] = schema;
}

/* A table with the schema's name, columns and kinds, and no rows. */
static chm_table *tbl_copy_schema(const chm_table *schema)
{
	chm_table *t = tbl_new(schema->name);
	int i;
	for (i = 0; i < schema->ncols; i++)
		tbl_add_column(t, schema->cols[i].name, schema->cols[i].type);
	for (i = 0; i < schema->nkinds; i++)
		tbl_add_kind(t, tbl_copy_schema(schema->kinds[i]));
	return t;
}

void tbl_clear(chm_table *t)
{
	int r, c;
	for (r = 0; r < t->nrows; r++) {
		for (c = 0; c < t->ncols; c++) {
			free(t->rows[r].cells[c]);
			free(t->rows[r].dates[c] ? t->rows[r].dates[c]->text : NULL);
			free(t->rows[r].dates[c]);
		}
		for (c = 0; c < t->nkinds; c++)
			tbl_release(t->rows[r].subs[c]);
		free(t->rows[r].cells);
		free(t->rows[r].dates);
		free(t->rows[r].subs);
	}
	for (c = 0; c < t->ncols; c++)
		free(t->cols[c].name);
	for (c = 0; c < t->nkinds; c++)
		tbl_release(t->kinds[c]);
	free(t->rows);
	free(t->cols);
	free(t->kinds);
	free(t->name);
	t->name = chm_strdup("");
	t->rows = NULL;
	t->cols = NULL;
	t->kinds = NULL;
	t->nrows = t->ncols = t->nkinds = 0;
}

void tbl_release(chm_table *t)
{
	if (--t->refs <= 0) {
		tbl_clear(t);
		free(t->name);
		free(t);
	}
}

int tbl_add_row(chm_table *t)
{
	chm_row *row;
	int c;
	t->rows = realloc(t->rows, (t->nrows + 1) * sizeof *t->rows);
	row = &t->rows[t->nrows];
	row->cells = malloc((t->ncols + 1) * sizeof *row->cells);
	row->dates = calloc(t->ncols + 1, sizeof *row->dates);
	row->subs = malloc((t->nkinds + 1) * sizeof *row->subs);
	for (c = 0; c < t->ncols; c++)
		row->cells[c] = chm_strdup("");
	for (c = 0; c < t->nkinds; c++) {
		row->subs[c] = tbl_copy_schema(t->kinds[c]);
		row->subs[c]->refs = 1;
	}
	return t->nrows++;
}

void tbl_set(chm_table *t, int col, int row, const char *text)
{
	chm_keep(&t->rows[row].cells[col], text);
}

int tbl_kind_index(const chm_table *t, const char *name)
{
	int i;
	for (i = 0; i < t->nkinds; i++)
		if (strcmp(t->kinds[i]->name, name) == 0)
			return i;
	return -1;
}

int tbl_column_index(const chm_table *t, const char *name)
{
	int i;
	for (i = 0; i < t->ncols; i++)
		if (strcmp(t->cols[i].name, name) == 0)
			return i;
	return -1;
}

/* Reads an HL7 TS, YYYY[MM[DD[HH[MM[SS]]]]] with an optional +ZZZZ/-ZZZZ zone; 0 when malformed. */
static int parse_ts(const char *s, struct tm *tm, int *zone)
{
	int parts[6] = { 0, 1, 1, 0, 0, 0 }, i, n = 0;
	const int width[6] = { 4, 2, 2, 2, 2, 2 };
	while (isdigit((unsigned char)s[n]))
		n++;
	if (n < 4 || n > 14 || n % 2)
		return 0;
	for (i = 0; n > 0; i++) {
		sscanf(s, i ? "%2d" : "%4d", &parts[i]);
		s += width[i];
		n -= width[i];
	}
	*zone = 0;
	if (*s == '+' || *s == '-') {
		for (i = 1; i <= 4; i++)
			if (!isdigit((unsigned char)s[i]))
				return 0;
		if (s[5])
			return 0;
		*zone = atoi(s + 1) * (*s == '-' ? -1 : 1);
	} else if (*s) {
		return 0;
	}
	if (parts[1] < 1 || parts[1] > 12 || parts[2] < 1 || parts[2] > 31 || parts[3] > 23 ||
	    parts[4] > 59 || parts[5] > 59)
		return 0;
	memset(tm, 0, sizeof *tm);
	tm->tm_year = parts[0] - 1900;
	tm->tm_mon = parts[1] - 1;
	tm->tm_mday = parts[2];
	tm->tm_hour = parts[3];
	tm->tm_min = parts[4];
	tm->tm_sec = parts[5];
	return 1;
}

static int cell_state(const chm_table *t, int col, int row)
{
	const char *s = t->rows[row].cells[col], *end = s;
	struct tm tm;
	int zone;
	if (!*s)
		return STATE_EMPTY;
	if (strcmp(s, "\"\"") == 0)
		return STATE_NULL;
	switch (t->cols[col].type) {
	case CHM_INTEGER:
		if (*end == '+' || *end == '-')
			end++;
		if (!isdigit((unsigned char)*end))
			return STATE_INVALID;
		while (isdigit((unsigned char)*end))
			end++;
		return *end ? STATE_INVALID : STATE_VALID;
	case CHM_DOUBLE:
		if (isspace((unsigned char)*s))
			return STATE_INVALID;
		strtod_l(s, (char **)&end, c_locale());
		return *end ? STATE_INVALID : STATE_VALID;
	case CHM_DATETIME:
		return parse_ts(s, &tm, &zone) ? STATE_VALID : STATE_INVALID;
	}
	return STATE_VALID;
}

#define CHECK_CELL(t, col, row) \
	CHECK_HANDLE(t); \
	if ((col) < 0 || (col) >= (t)->ncols) return chm_bad_index("column", col); \
	if ((row) < 0 || (row) >= (t)->nrows) return chm_bad_index("row", row)

void *CHMtableCreate(chm_table **h)
{
	*h = tbl_new("");
	return NULL;
}

void *CHMtableAddRef(chm_table *h)
{
	CHECK_HANDLE(h);
	h->refs++;
	return NULL;
}

void *CHMtableRelease(chm_table *h)
{
	CHECK_HANDLE(h);
	tbl_release(h);
	return NULL;
}

void *CHMtableName(chm_table *h, char **name)
{
	CHECK_HANDLE(h);
	*name = h->name;
	return NULL;
}

void *CHMtableCountOfColumn(chm_table *h, int *count)
{
	CHECK_HANDLE(h);
	*count = h->ncols;
	return NULL;
}

void *CHMtableCountOfRow(chm_table *h, int *count)
{
	CHECK_HANDLE(h);
	*count = h->nrows;
	return NULL;
}

void *CHMtableCountOfSubTable(chm_table *h, int *count)
{
	CHECK_HANDLE(h);
	*count = h->nkinds;
	return NULL;
}

void *CHMtableColumnType(chm_table *h, int col, int *type)
{
	CHECK_HANDLE(h);
	if (col < 0 || col >= h->ncols)
		return chm_bad_index("column", col);
	*type = h->cols[col].type;
	return NULL;
}

void *CHMtableColumnName(chm_table *h, int col, char **name)
{
	CHECK_HANDLE(h);
	if (col < 0 || col >= h->ncols)
		return chm_bad_index("column", col);
	*name = h->cols[col].name;
	return NULL;
}

void *CHMtableColumnIndex(chm_table *h, const char *name, int *col)
{
	CHECK_HANDLE(h);
	if ((*col = tbl_column_index(h, name ? name : "")) < 0)
		return chm_error(CHM_ACCESS_DENIED, "Name", name, "Access denied: no column named %s", name);
	return NULL;
}

void *CHMtableGetSubTableIndex(chm_table *h, const char *name, int *index)
{
	CHECK_HANDLE(h);
	*index = tbl_kind_index(h, name ? name : "") + 1;
	if (*index == 0)
		return chm_error(CHM_ACCESS_DENIED, "Name", name, "Access denied: no sub-table named %s", name);
	return NULL;
}

void *CHMtableSubTable(chm_table *h, int row, int index, chm_table **sub)
{
	CHECK_HANDLE(h);
	if (row < 0 || row >= h->nrows)
		return chm_bad_index("row", row);
	if (index < 1 || index > h->nkinds)
		return chm_bad_index("sub-table", index);
	*sub = h->rows[row].subs[index - 1];
	return NULL;
}

void *CHMtableAddRow(chm_table *h)
{
	CHECK_HANDLE(h);
	tbl_add_row(h);
	return NULL;
}

void *CHMtableState(chm_table *h, int col, int row, int *state)
{
	CHECK_CELL(h, col, row);
	*state = cell_state(h, col, row);
	return NULL;
}

void *CHMtableGetIsNull(chm_table *h, int col, int row, int *is_null)
{
	CHECK_CELL(h, col, row);
	*is_null = cell_state(h, col, row) == STATE_EMPTY || cell_state(h, col, row) == STATE_NULL;
	return NULL;
}

void *CHMtableGetString(chm_table *h, int col, int row, char **value)
{
	CHECK_CELL(h, col, row);
	*value = cell_state(h, col, row) == STATE_NULL ? "" : h->rows[row].cells[col];
	return NULL;
}

/* The cell's text when it holds a value, else NULL. */
static const char *cell_value(chm_table *h, int col, int row)
{
	int state = cell_state(h, col, row);
	return state == STATE_VALID ? h->rows[row].cells[col] : NULL;
}

void *CHMtableGetInteger(chm_table *h, int col, int row, int *value)
{
	const char *s;
	CHECK_CELL(h, col, row);
	s = cell_value(h, col, row);
	*value = s ? (int)strtol(s, NULL, 10) : 0;
	return NULL;
}

void *CHMtableGetDouble(chm_table *h, int col, int row, double *value)
{
	const char *s;
	CHECK_CELL(h, col, row);
	s = cell_value(h, col, row);
	*value = s ? strtod_l(s, NULL, c_locale()) : 0;
	return NULL;
}

void *CHMtableGetDateTime(chm_table *h, int col, int row, chm_datetime **value)
{
	chm_datetime **dt;
	const char *s;
	struct tm tm;
	int zone;
	CHECK_CELL(h, col, row);
	dt = &h->rows[row].dates[col];
	if (!*dt)
		*dt = calloc(1, sizeof **dt);
	s = cell_value(h, col, row);
	(*dt)->is_null = !s || !parse_ts(s, &tm, &zone);
	(*dt)->date = (*dt)->is_null ? 0 : chm_tm_to_ole(&tm);
	(*dt)->zone = (*dt)->is_null ? 0 : zone;
	*value = *dt;
	return NULL;
}

void *CHMtableSetString(chm_table *h, int col, int row, const char *value)
{
	CHECK_CELL(h, col, row);
	tbl_set(h, col, row, value);
	return NULL;
}

void *CHMtableSetInteger(chm_table *h, int col, int row, int value)
{
	char text[32];
	CHECK_CELL(h, col, row);
	snprintf(text, sizeof text, "%d", value);
	tbl_set(h, col, row, text);
	return NULL;
}

void *CHMtableSetDouble(chm_table *h, int col, int row, double value)
{
	char text[64];
	locale_t old;
	CHECK_CELL(h, col, row);
	old = uselocale(c_locale());
	snprintf(text, sizeof text, "%.15g", value);
	uselocale(old);
	tbl_set(h, col, row, text);
	return NULL;
}

void *CHMtableSetDateTime(chm_table *h, int col, int row, chm_datetime *value)
{
	char text[64] = "\"\"";
	struct tm tm;
	CHECK_CELL(h, col, row);
	CHECK_HANDLE(value);
	if (!value->is_null) {
		chm_ole_to_tm(value->date, &tm);
		strftime(text, sizeof text, "%Y%m%d%H%M%S", &tm);
		if (value->zone)
			snprintf(text + 14, sizeof text - 14, "%c%04d", value->zone < 0 ? '-' : '+', abs(value->zone));
	}
	tbl_set(h, col, row, text);
	return NULL;
}

static void dump(sbuf *b, const chm_table *t, int indent)
{
	int r, c;
	sb_printf(b, "%*s%s\n", indent, "", t->name);
	for (r = 0; r < t->nrows; r++) {
		sb_printf(b, "%*srow %d\n", indent, "", r);
		for (c = 0; c < t->ncols; c++) {
			sb_printf(b, "%*s%s=", indent + 2, "", t->cols[c].name);
			sb_puts(b, t->rows[r].cells[c]);
			sb_putc(b, '\n');
		}
		for (c = 0; c < t->nkinds; c++)
			dump(b, t->rows[r].subs[c], indent + 2);
	}
}

void *CHMtableDump(chm_table *h, char **out)
{
	sbuf b = { 0 };
	CHECK_HANDLE(h);
	dump(&b, h, 0);
	*out = sb_done(&b);
	return NULL;
}

void *CHMtableFreeBuffer(void **buffer)
{
	if (buffer) {
		free(*buffer);
		*buffer = NULL;
	}
	return NULL;
}
