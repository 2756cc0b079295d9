/*
 * Stand-in for the native library CHM_LIB3, which can't be had here: a small replacement written
 * from the callers in src/, not the real library. This file: the engine, its mapping file, its
 * delimiter configs, and parsing and generating HL7 messages.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "standin.h"

typedef struct chm_delims { char sep[4]; char repeat; char escape; } chm_delims;

typedef struct chm_segdef { char *id; int nfields; chm_column *fields; } chm_segdef;
typedef struct chm_msgdef { char *name; int nsegs; int *segs; } chm_msgdef;
typedef struct chm_cfg {
	char *name, *ack, *ignore;
	int nsegdefs, nmsgs;
	chm_segdef *segdefs;
	chm_msgdef *msgs;
	chm_delims delims;
} chm_cfg;

typedef void (*log_proc)(void *id, const char *text);

typedef struct chm_engine {
	int refs;
	int ncfgs, current, incoming, outgoing, reject;
	chm_cfg *cfgs;
	void *log_id;
	log_proc log;
	char *database[4];
} chm_engine;

/* Text handed out by the engine stays valid until the next such call on the same thread. */
static __thread char *engine_out;

static void *hand_out(char **out, char *text)
{
	free(engine_out);
	*out = engine_out = text;
	return NULL;
}

static const chm_delims default_delims = { { '\r', '|', '^', '&' }, '~', '\\' };


static void engine_log(chm_engine *e, const char *fmt, const char *a, int n)
{
	char text[1024];
	char *encoded;
	if (!e->log)
		return;
	snprintf(text, sizeof text, fmt, a, n);
	encoded = chm_from_utf8(text);
	e->log(e->log_id, encoded);
	free(encoded);
}

static void free_cfgs(chm_cfg *cfgs, int n)
{
	int i, k;
	for (i = 0; i < n; i++) {
		for (k = 0; k < cfgs[i].nsegdefs; k++) {
			int f;
			for (f = 0; f < cfgs[i].segdefs[k].nfields; f++)
				free(cfgs[i].segdefs[k].fields[f].name);
			free(cfgs[i].segdefs[k].fields);
			free(cfgs[i].segdefs[k].id);
		}
		for (k = 0; k < cfgs[i].nmsgs; k++) {
			free(cfgs[i].msgs[k].name);
			free(cfgs[i].msgs[k].segs);
		}
		free(cfgs[i].segdefs);
		free(cfgs[i].msgs);
		free(cfgs[i].name);
		free(cfgs[i].ack);
		free(cfgs[i].ignore);
	}
	free(cfgs);
}

static int segdef_index(const chm_cfg *c, const char *id)
{
	int i;
	for (i = 0; i < c->nsegdefs; i++)
		if (strcmp(c->segdefs[i].id, id) == 0)
			return i;
	return -1;
}

static int msgdef_index(const chm_cfg *c, const char *name)
{
	int i;
	for (i = 0; c && name && i < c->nmsgs; i++)
		if (strcmp(c->msgs[i].name, name) == 0)
			return i;
	return -1;
}

static chm_cfg *current_cfg(chm_engine *e)
{
	return e->current < e->ncfgs ? &e->cfgs[e->current] : NULL;
}

/* ---- the mapping file ---- */

static int column_type(const char *name)
{
	if (!name || strcmp(name, "string") == 0)
		return CHM_STRING;
	if (strcmp(name, "integer") == 0)
		return CHM_INTEGER;
	if (strcmp(name, "double") == 0)
		return CHM_DOUBLE;
	if (strcmp(name, "datetime") == 0)
		return CHM_DATETIME;
	return -1;
}

/* Reads one declaration line into cfgs; returns 0 when the line is wrong. */
static int load_line(char *line, chm_cfg **cfgs, int *ncfgs)
{
	char *words[256], *save = NULL, *w;
	int n = 0, i;
	chm_cfg *c;
	line[strcspn(line, "#\r\n")] = '\0';
	for (w = strtok_r(line, " \t", &save); w && n < 256; w = strtok_r(NULL, " \t", &save))
		words[n++] = w;
	if (n == 0)
		return 1;
	if (strcmp(words[0], "config") == 0 && n == 2) {
		*cfgs = realloc(*cfgs, (*ncfgs + 1) * sizeof **cfgs);
		c = &(*cfgs)[(*ncfgs)++];
		memset(c, 0, sizeof *c);
		c->name = chm_strdup(words[1]);
		c->delims = default_delims;
		return 1;
	}
	if (*ncfgs == 0)
		return 0;
	c = &(*cfgs)[*ncfgs - 1];
	if (strcmp(words[0], "segment") == 0 && n >= 2) {
		chm_segdef *s;
		c->segdefs = realloc(c->segdefs, (c->nsegdefs + 1) * sizeof *c->segdefs);
		s = &c->segdefs[c->nsegdefs++];
		s->id = chm_strdup(words[1]);
		s->nfields = n - 2;
		s->fields = calloc(n, sizeof *s->fields);
		for (i = 2; i < n; i++) {
			char *type = strchr(words[i], ':');
			if (type)
				*type++ = '\0';
			s->fields[i - 2].name = chm_strdup(words[i]);
			if ((s->fields[i - 2].type = column_type(type)) < 0)
				return 0;
		}
		return 1;
	}
	if (strcmp(words[0], "message") == 0 && n >= 2) {
		chm_msgdef *m;
		c->msgs = realloc(c->msgs, (c->nmsgs + 1) * sizeof *c->msgs);
		m = &c->msgs[c->nmsgs++];
		m->name = chm_strdup(words[1]);
		m->nsegs = 0;
		m->segs = malloc(n * sizeof *m->segs);
		for (i = 2; i < n; i++) {
			int k, seg = segdef_index(c, words[i]), seen = 0;
			if (seg < 0)
				return 0;
			for (k = 0; k < m->nsegs; k++)
				seen |= m->segs[k] == seg;
			if (!seen)
				m->segs[m->nsegs++] = seg;
		}
		return 1;
	}
	if ((strcmp(words[0], "ack") == 0 || strcmp(words[0], "ignore") == 0) && n == 2) {
		chm_keep(words[0][0] == 'a' ? &c->ack : &c->ignore, words[1]);
		return 1;
	}
	return 0;
}

void *CHMengineLoad(chm_engine *e, const char *file_name)
{
	FILE *f;
	char line[4096], number[32];
	chm_cfg *cfgs = NULL;
	int ncfgs = 0, lineno = 0;
	CHECK_HANDLE(e);
	if (!file_name || !(f = fopen(file_name, "r")))
		return chm_error(CHM_MAP_CANT_OPEN, "FileName", file_name, "Can't open mapping file %s: %s",
				 file_name ? file_name : "", strerror(errno));
	while (fgets(line, sizeof line, f)) {
		lineno++;
		if (!load_line(line, &cfgs, &ncfgs)) {
			fclose(f);
			free_cfgs(cfgs, ncfgs);
			snprintf(number, sizeof number, "%d", lineno);
			return chm_error(CHM_MAP_PARSE, "Line", number,
					 "Failed grammar parse when reading mapping file %s at line %d", file_name, lineno);
		}
	}
	if (ferror(f)) {
		fclose(f);
		free_cfgs(cfgs, ncfgs);
		return chm_error(CHM_MAP_IO, "FileName", file_name, "Error reading mapping file %s", file_name);
	}
	fclose(f);
	free_cfgs(e->cfgs, e->ncfgs);
	e->cfgs = cfgs;
	e->ncfgs = ncfgs;
	e->current = 0;
	engine_log(e, "Loaded mapping file %s: %d configs", file_name, ncfgs);
	return NULL;
}

/* ---- engine objects and their catalogue ---- */

void *CHMengineCreate(chm_engine **h)
{
	*h = calloc(1, sizeof **h);
	(*h)->incoming = (*h)->outgoing = -1;
	return NULL;
}

void *CHMengineAddRef(chm_engine *e)
{
	CHECK_HANDLE(e);
	e->refs++;
	return NULL;
}

void *CHMengineRelease(chm_engine *e)
{
	int i;
	CHECK_HANDLE(e);
	if (--e->refs <= 0) {
		free_cfgs(e->cfgs, e->ncfgs);
		for (i = 0; i < 4; i++)
			free(e->database[i]);
		free(e);
	}
	return NULL;
}

void *CHMengineGetMajorVersion(chm_engine *e, int *v) { CHECK_HANDLE(e); *v = 3; return NULL; }
void *CHMengineGetMinorVersion(chm_engine *e, int *v) { CHECK_HANDLE(e); *v = 0; return NULL; }
void *CHMengineGetBuildNumber(chm_engine *e, int *v) { CHECK_HANDLE(e); *v = 1; return NULL; }

void *CHMengineCountOfConfig(chm_engine *e, int *count)
{
	CHECK_HANDLE(e);
	*count = e->ncfgs;
	return NULL;
}

void *CHMengineConfigName(chm_engine *e, int index, char **name)
{
	CHECK_HANDLE(e);
	if (index < 0 || index >= e->ncfgs)
		return chm_bad_index("config", index);
	*name = e->cfgs[index].name;
	return NULL;
}

void *CHMengineGetCurrentConfig(chm_engine *e, int *index)
{
	CHECK_HANDLE(e);
	*index = e->current;
	return NULL;
}

void *CHMengineSetCurrentConfig(chm_engine *e, int index)
{
	CHECK_HANDLE(e);
	if (index < 0 || index >= e->ncfgs)
		return chm_bad_index("config", index);
	e->current = index;
	return NULL;
}

void *CHMengineGetIncomingConfigIndex(chm_engine *e, int *index)
{
	CHECK_HANDLE(e);
	*index = e->incoming;
	return NULL;
}

void *CHMengineGetOutgoingConfigIndex(chm_engine *e, int *index)
{
	CHECK_HANDLE(e);
	*index = e->outgoing;
	return NULL;
}

void *CHMengineCountOfMessage(chm_engine *e, int *count)
{
	CHECK_HANDLE(e);
	*count = current_cfg(e) ? current_cfg(e)->nmsgs : 0;
	return NULL;
}

void *CHMengineMessageName(chm_engine *e, int index, char **name)
{
	CHECK_HANDLE(e);
	if (!current_cfg(e) || index < 0 || index >= current_cfg(e)->nmsgs)
		return chm_bad_index("message", index);
	*name = current_cfg(e)->msgs[index].name;
	return NULL;
}

static void *unknown_message(const char *name)
{
	return chm_error(CHM_UNKNOWN_TYPE, "MessageType", name, "Unknown message type %s", name);
}

void *CHMengineMessageByName(chm_engine *e, const char *name, int *index)
{
	CHECK_HANDLE(e);
	if ((*index = msgdef_index(current_cfg(e), name)) < 0)
		return unknown_message(name);
	return NULL;
}

void *CHMengineGetAckMessageIndex(chm_engine *e, int *index)
{
	CHECK_HANDLE(e);
	*index = current_cfg(e) ? msgdef_index(current_cfg(e), current_cfg(e)->ack) : -1;
	return NULL;
}

void *CHMengineGetIgnoreMessageIndex(chm_engine *e, int *index)
{
	CHECK_HANDLE(e);
	*index = current_cfg(e) ? msgdef_index(current_cfg(e), current_cfg(e)->ignore) : -1;
	return NULL;
}

void *CHMengineSetLogCallBackPerEngine(chm_engine *e, void *id, log_proc proc)
{
	CHECK_HANDLE(e);
	e->log_id = id;
	e->log = proc;
	return NULL;
}

void *CHMengineSetDefaultDatabase(chm_engine *e, const char *api, const char *database,
				  const char *user, const char *password)
{
	CHECK_HANDLE(e);
	chm_keep(&e->database[0], api);
	chm_keep(&e->database[1], database);
	chm_keep(&e->database[2], user);
	chm_keep(&e->database[3], password);
	return NULL;
}

void *CHMengineSetRejectBadSegmentGrammarFlag(chm_engine *e, int flag)
{
	CHECK_HANDLE(e);
	e->reject = flag;
	return NULL;
}

/* ---- delimiter configs ---- */

void *CHMengineConfig(chm_engine *e, chm_delims **config)
{
	CHECK_HANDLE(e);
	if (!current_cfg(e))
		return chm_error(CHM_ACCESS_DENIED, NULL, NULL, "Access denied: no mapping is loaded");
	*config = &current_cfg(e)->delims;
	return NULL;
}

void *CHMconfigGetCountOfLevel(chm_delims *d, int *count)
{
	CHECK_HANDLE(d);
	*count = 4;
	return NULL;
}

void *CHMconfigGetSepChar(chm_delims *d, int index, int *c)
{
	CHECK_HANDLE(d);
	if (index < 0 || index > 3)
		return chm_bad_index("delimiter", index);
	*c = (unsigned char)d->sep[index];
	return NULL;
}

void *CHMconfigSetSepChar(chm_delims *d, int index, int c)
{
	CHECK_HANDLE(d);
	if (index < 0 || index > 3)
		return chm_bad_index("delimiter", index);
	d->sep[index] = (char)c;
	return NULL;
}

void *CHMconfigGetRepeatChar(chm_delims *d, int level, int *c)
{
	CHECK_HANDLE(d);
	if (level != 1)
		return chm_bad_index("repeat level", level);
	*c = (unsigned char)d->repeat;
	return NULL;
}

void *CHMconfigSetRepeatChar(chm_delims *d, int level, int c)
{
	CHECK_HANDLE(d);
	if (level != 1)
		return chm_bad_index("repeat level", level);
	d->repeat = (char)c;
	return NULL;
}

void *CHMconfigGetEscapeChar(chm_delims *d, int *c)
{
	CHECK_HANDLE(d);
	*c = (unsigned char)d->escape;
	return NULL;
}

void *CHMconfigSetEscapeChar(chm_delims *d, int c)
{
	CHECK_HANDLE(d);
	d->escape = (char)c;
	return NULL;
}

/* ---- flat-wire messages ---- */

/* A message split into segments and fields, with the delimiters that its MSH names. */
typedef struct flat {
	char *text;
	int nsegs;
	char **segs;
	chm_delims d;
} flat;

static void flat_free(flat *m)
{
	free(m->text);
	free(m->segs);
}

/* Splits text into segments at CR or LF; 0 with *err set when it is no HL7 message. */
static int flat_read(const char *text, flat *m, void **err)
{
	char *s, *save = NULL, *enc;
	memset(m, 0, sizeof *m);
	if (!text || !*text) {
		*err = chm_error(CHM_INCOMPLETE, NULL, NULL, "Incomplete data: the message is empty");
		return 0;
	}
	if (strncmp(text, "MSH", 3) != 0 || !text[3] || text[3] == '\r' || text[3] == '\n') {
		*err = chm_error(CHM_ENVELOPE_BAD, NULL, NULL, "Envelope error: the message does not start with MSH");
		return 0;
	}
	m->text = chm_strdup(text);
	m->segs = malloc((strlen(text) + 1) * sizeof *m->segs);
	for (s = strtok_r(m->text, "\r\n", &save); s; s = strtok_r(NULL, "\r\n", &save))
		m->segs[m->nsegs++] = s;
	m->d = default_delims;
	m->d.sep[1] = text[3];
	enc = m->text + 4;
	if (*enc && *enc != m->d.sep[1]) m->d.sep[2] = *enc++;
	if (*enc && *enc != m->d.sep[1]) m->d.repeat = *enc++;
	if (*enc && *enc != m->d.sep[1]) m->d.escape = *enc++;
	if (*enc && *enc != m->d.sep[1]) m->d.sep[3] = *enc++;
	return 1;
}

/* The n-th (1-based) part of s between sep characters, kept in *buf (what was there is freed). */
static char *part(const char *s, char sep, int n, char **buf)
{
	const char *end;
	char *copy;
	while (--n > 0 && s)
		if ((s = strchr(s, sep)))
			s++;
	if (!s)
		return chm_keep(buf, "");
	end = strchr(s, sep);
	copy = strndup(s, end ? (size_t)(end - s) : strlen(s));
	free(*buf);
	return *buf = copy;
}

/* Field n (MSH-1 is the separator itself) of a segment, as written, kept in *buf; "" when absent. */
static char *seg_field(const char *seg, char fs, int n, char **buf)
{
	char sep[2] = { fs, '\0' };
	int msh = strncmp(seg, "MSH", 3) == 0;
	return msh && n == 1 ? chm_keep(buf, sep) : part(seg, fs, n + !msh, buf);
}

/* Turns each of from's component, repeat, sub-component and escape characters into to's. */
static void translate(char *s, const chm_delims *from, const chm_delims *to)
{
	for (; *s; s++) {
		if (*s == from->sep[2]) *s = to->sep[2];
		else if (*s == from->repeat) *s = to->repeat;
		else if (*s == from->sep[3]) *s = to->sep[3];
		else if (*s == from->escape) *s = to->escape;
	}
}

/* The message table of a message: its name, no columns, a sub-table kind per listed segment. */
static void message_schema(const chm_cfg *c, int index, chm_table *t)
{
	const chm_msgdef *m = &c->msgs[index];
	int i, f;
	tbl_clear(t);
	chm_keep(&t->name, m->name);
	for (i = 0; i < m->nsegs; i++) {
		const chm_segdef *s = &c->segdefs[m->segs[i]];
		chm_table *kind = tbl_new(s->id);
		for (f = 0; f < s->nfields; f++)
			tbl_add_column(kind, s->fields[f].name, s->fields[f].type);
		tbl_add_kind(t, kind);
	}
}

static void *parse(chm_engine *e, int cfg, const char *text, int *index, chm_table *t)
{
	char *field = NULL, *piece = NULL, *id = NULL;
	sbuf name = { 0 };
	void *err = NULL;
	chm_cfg *c;
	flat m;
	int i, f;
	if (cfg < 0 || cfg >= e->ncfgs)
		return chm_bad_index("config", cfg);
	c = &e->cfgs[cfg];
	if (!flat_read(text, &m, &err))
		return err;
	seg_field(m.segs[0], m.d.sep[1], 9, &field);
	translate(field, &m.d, &default_delims);
	sb_printf(&name, "%s^", part(field, '^', 1, &piece));
	sb_puts(&name, part(field, '^', 2, &piece));
	if (!*field) {
		err = chm_error(CHM_MISSING_TYPE, NULL, NULL, "MSH-9, the message type, is missing");
	} else if ((*index = msgdef_index(c, name.p)) < 0 &&
		   (*index = msgdef_index(c, part(field, '^', 1, &piece))) < 0) {
		err = unknown_message(field);
	} else {
		message_schema(c, *index, t);
		tbl_add_row(t);
	}
	for (i = 0; !err && i < m.nsegs; i++) {
		chm_table *sub;
		int kind, row;
		part(m.segs[i], m.d.sep[1], 1, &id);
		if ((kind = tbl_kind_index(t, id)) < 0) {
			if (e->reject) {
				err = chm_error(CHM_GRAM_BAD, "Segment", id, "Bad segment grammar: %s is not part of %s", id, t->name);
				break;
			}
			engine_log(e, "Ignored segment %s", id, 0);
			continue;
		}
		sub = t->rows[0].subs[kind];
		row = tbl_add_row(sub);
		for (f = 0; f < sub->ncols; f++) {
			seg_field(m.segs[i], m.d.sep[1], f + 1, &field);
			if (strcmp(id, "MSH") != 0 || f > 1)
				translate(field, &m.d, &default_delims);
			tbl_set(sub, f, row, field);
		}
	}
	flat_free(&m);
	free(field);
	free(piece);
	free(id);
	free(name.p);
	if (!err)
		e->incoming = cfg;
	return err;
}

void *CHMengineParseMessage(chm_engine *e, const char *text, int *index, chm_table *t)
{
	CHECK_HANDLE(e);
	CHECK_HANDLE(t);
	return parse(e, e->current, text, index, t);
}

void *CHMengineCreateEmptyMessageTable(chm_engine *e, int index, chm_table *t)
{
	CHECK_HANDLE(e);
	CHECK_HANDLE(t);
	if (!current_cfg(e) || index < 0 || index >= current_cfg(e)->nmsgs)
		return chm_bad_index("message", index);
	message_schema(current_cfg(e), index, t);
	return NULL;
}

/* The message table back to text with the config's delimiters. */
static void *generate(chm_engine *e, int cfg, int index, chm_table *t, char **out)
{
	const chm_delims *d;
	sbuf b = { 0 };
	int r, k, row, f;
	if (cfg < 0 || cfg >= e->ncfgs)
		return chm_bad_index("config", cfg);
	if (index < 0 || index >= e->cfgs[cfg].nmsgs)
		return chm_bad_index("message", index);
	if (strcmp(t->name, e->cfgs[cfg].msgs[index].name) != 0)
		return chm_error(CHM_BADARG, NULL, NULL, "The table is not a %s message table", e->cfgs[cfg].msgs[index].name);
	d = &e->cfgs[cfg].delims;
	for (r = 0; r < t->nrows; r++) {
		for (k = 0; k < t->nkinds; k++) {
			chm_table *sub = t->rows[r].subs[k];
			int msh = strcmp(sub->name, "MSH") == 0;
			for (row = 0; row < sub->nrows; row++) {
				int last = sub->ncols - 1;
				while (last >= 0 && !*sub->rows[row].cells[last])
					last--;
				sb_puts(&b, sub->name);
				if (msh) {
					sb_putc(&b, d->sep[1]);
					sb_putc(&b, d->sep[2]);
					sb_putc(&b, d->repeat);
					sb_putc(&b, d->escape);
					sb_putc(&b, d->sep[3]);
				}
				for (f = msh ? 2 : 0; f <= last; f++) {
					char *value = chm_strdup(sub->rows[row].cells[f]);
					translate(value, &default_delims, d);
					sb_putc(&b, d->sep[1]);
					sb_puts(&b, value);
					free(value);
				}
				sb_putc(&b, d->sep[0]);
			}
		}
	}
	e->outgoing = cfg;
	*out = sb_done(&b);
	return NULL;
}

void *CHMengineGenerateMessage(chm_engine *e, char **out, int index, chm_table *t)
{
	char *text = NULL;
	void *err;
	CHECK_HANDLE(e);
	CHECK_HANDLE(t);
	if ((err = generate(e, e->current, index, t, &text)))
		return err;
	return hand_out(out, text);
}

void *CHMengineTransformMessage(chm_engine *e, const char *in, int in_cfg, int out_cfg, char **out,
				int *index, int prm)
{
	chm_table *parsed, *result;
	char *text = NULL;
	void *err;
	int in_index, k, r, c;
	CHECK_HANDLE(e);
	if (out_cfg < 0 || out_cfg >= e->ncfgs)
		return chm_bad_index("config", out_cfg);
	parsed = tbl_new("");
	if ((err = parse(e, in_cfg, in, &in_index, parsed))) {
		tbl_release(parsed);
		return err;
	}
	if ((*index = msgdef_index(&e->cfgs[out_cfg], parsed->name)) < 0) {
		err = unknown_message(parsed->name);
		tbl_release(parsed);
		return err;
	}
	result = tbl_new("");
	message_schema(&e->cfgs[out_cfg], *index, result);
	tbl_add_row(result);
	for (k = 0; k < result->nkinds; k++) {
		chm_table *to = result->rows[0].subs[k], *from;
		int kind = tbl_kind_index(parsed, to->name);
		if (kind < 0)
			continue;
		from = parsed->rows[0].subs[kind];
		for (r = 0; r < from->nrows; r++) {
			tbl_add_row(to);
			for (c = 0; c < to->ncols; c++) {
				int col = tbl_column_index(from, to->cols[c].name);
				if (col >= 0)
					tbl_set(to, c, r, from->rows[r].cells[col]);
			}
		}
	}
	err = generate(e, out_cfg, *index, result, &text);
	tbl_release(parsed);
	tbl_release(result);
	return err ? err : hand_out(out, text);
}

void *CHMengineGenerateAckFromMessage(chm_engine *e, const char *message, char **out)
{
	char *f[9] = { NULL }, now[32], fs;
	static const int from[9] = { 2, 5, 6, 3, 4, 9, 10, 11, 12 };
	void *err = NULL;
	time_t t = time(NULL);
	struct tm tm;
	sbuf b = { 0 };
	flat m;
	int i;
	CHECK_HANDLE(e);
	if (!flat_read(message, &m, &err))
		return err;
	fs = m.d.sep[1];
	for (i = 0; i < 9; i++)
		seg_field(m.segs[0], fs, from[i], &f[i]);
	part(f[5], m.d.sep[2], 2, &f[5]);
	strftime(now, sizeof now, "%Y%m%d%H%M%S", localtime_r(&t, &tm));
	sb_printf(&b, "MSH%c%s%c%s%c%s%c%s%c%s%c%s%c%cACK%c%s%c%s%c%s%c%s\rMSA%cAA%c%s\r",
		  fs, f[0], fs, f[1], fs, f[2], fs, f[3], fs, f[4], fs, now, fs, fs, m.d.sep[2], f[5],
		  fs, f[6], fs, f[7], fs, f[8], fs, fs, f[6]);
	flat_free(&m);
	for (i = 0; i < 9; i++)
		free(f[i]);
	return hand_out(out, sb_done(&b));
}

void *CHMengineMakePrintable(chm_engine *e, const char *in, const char *replacement, char **out)
{
	sbuf b = { 0 };
	CHECK_HANDLE(e);
	for (; in && *in; in++) {
		if ((unsigned char)*in < 0x20 && replacement)
			sb_puts(&b, *replacement ? replacement : "?");
		else
			sb_putc(&b, *in);
	}
	return hand_out(out, sb_done(&b));
}

/* ---- HL7 standard XML ---- */

static void xml_text(sbuf *b, const char *s)
{
	for (; *s; s++) {
		if (*s == '&') sb_puts(b, "&amp;");
		else if (*s == '<') sb_puts(b, "&lt;");
		else if (*s == '>') sb_puts(b, "&gt;");
		else sb_putc(b, *s);
	}
}

/* Writes <name>text</name>, or the parts of text split at sep as <name.i> children (sep2 splits
 * them further); empty parts are left out. */
static void xml_element(sbuf *b, const char *name, const char *text, const char *seps)
{
	char child[64], *value = NULL;
	int i, count = 1;
	const char *p;
	if (!*text)
		return;
	for (p = text; *p && *seps; p++)
		count += strchr(seps, *p) != NULL;
	sb_printf(b, "<%s>", name);
	if (count == 1) {
		xml_text(b, text);
	} else {
		for (p = text, count = 1; *p; p++)
			count += *p == seps[0];
		for (i = 1; i <= count; i++) {
			snprintf(child, sizeof child, "%s.%d", name, i);
			part(text, seps[0], i, &value);
			if (seps[1] && !strchr(value, seps[1]))
				xml_element(b, child, value, "");
			else
				xml_element(b, child, value, seps + 1);
		}
	}
	free(value);
	sb_printf(b, "</%s>", name);
}

void *CHMengineTranslateMessageToHl7StandardXml(chm_engine *e, const char *message, char **out)
{
	char *field = NULL, *rep = NULL, name[96], *id = NULL, seps[3];
	void *err = NULL;
	sbuf b = { 0 }, root = { 0 };
	flat m;
	int i, n, r;
	CHECK_HANDLE(e);
	if (!flat_read(message, &m, &err))
		return err;
	seps[0] = m.d.sep[2];
	seps[1] = m.d.sep[3];
	seps[2] = '\0';
	seg_field(m.segs[0], m.d.sep[1], 9, &field);
	sb_printf(&root, "%s_", part(field, m.d.sep[2], 1, &rep));
	sb_puts(&root, part(field, m.d.sep[2], 2, &rep));
	sb_printf(&b, "<%s>", root.p);
	for (i = 0; i < m.nsegs; i++) {
		const char *p;
		int nfields = 1;
		part(m.segs[i], m.d.sep[1], 1, &id);
		for (p = m.segs[i]; *p; p++)
			nfields += *p == m.d.sep[1];
		sb_printf(&b, "<%s>", id);
		for (n = 1; n < nfields + (strcmp(id, "MSH") == 0); n++) {
			int reps = 1, msh_head = strcmp(id, "MSH") == 0 && n <= 2;
			seg_field(m.segs[i], m.d.sep[1], n, &field);
			snprintf(name, sizeof name, "%s.%d", id, n);
			for (p = field; *p && !msh_head; p++)
				reps += *p == m.d.repeat;
			for (r = 1; r <= reps; r++) {
				if (msh_head)
					xml_element(&b, name, field, "");
				else
					xml_element(&b, name, part(field, m.d.repeat, r, &rep), seps);
			}
		}
		sb_printf(&b, "</%s>", id);
	}
	sb_printf(&b, "</%s>", root.p);
	flat_free(&m);
	free(field);
	free(rep);
	free(id);
	free(root.p);
	return hand_out(out, sb_done(&b));
}

typedef struct xnode {
	char *name;
	sbuf text;
	int nkids;
	struct xnode **kids;
} xnode;

static void xnode_free(xnode *x)
{
	int i;
	if (!x)
		return;
	for (i = 0; i < x->nkids; i++)
		xnode_free(x->kids[i]);
	free(x->kids);
	free(x->name);
	free(x->text.p);
	free(x);
}

static void xml_skip(const char **p)
{
	while (**p == ' ' || **p == '\t' || **p == '\r' || **p == '\n')
		(*p)++;
}

/* Reads one element at *p; NULL when the XML is malformed. */
static xnode *xml_parse(const char **p)
{
	static const char *const entities[][2] = {
		{ "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" }
	};
	const char *s = *p, *end;
	xnode *x;
	size_t len;
	int i;
	if (*s != '<' || !(end = strchr(s, '>')))
		return NULL;
	len = strcspn(s + 1, " \t\r\n/>");
	if (len == 0)
		return NULL;
	x = calloc(1, sizeof *x);
	x->name = strndup(s + 1, len);
	s = end + 1;
	if (end[-1] == '/') {
		*p = s;
		return x;
	}
	for (;;) {
		if (*s == '\0')
			break;
		if (strncmp(s, "</", 2) == 0) {
			if (strncmp(s + 2, x->name, strlen(x->name)) != 0 || s[2 + strlen(x->name)] != '>')
				break;
			*p = s + 3 + strlen(x->name);
			sb_done(&x->text);
			return x;
		}
		if (*s == '<') {
			xnode *kid = xml_parse(&s);
			if (!kid)
				break;
			x->kids = realloc(x->kids, (x->nkids + 1) * sizeof *x->kids);
			x->kids[x->nkids++] = kid;
		} else if (*s == '&') {
			for (i = 0; i < 5 && strncmp(s, entities[i][0], strlen(entities[i][0])) != 0; i++)
				;
			if (i == 5)
				break;
			sb_puts(&x->text, entities[i][1]);
			s += strlen(entities[i][0]);
		} else {
			sb_putc(&x->text, *s++);
		}
	}
	xnode_free(x);
	return NULL;
}

/* The position that a name such as PID.5.2 gives its element: the number after the last dot. */
static int xml_position(const xnode *x)
{
	const char *dot = strrchr(x->name, '.');
	return dot ? atoi(dot + 1) : 0;
}

static const char *xml_value(const xnode *x)
{
	return x->text.p ? x->text.p : "";
}

/* Writes the children of x by position, joined with seps[0]; deeper levels use seps + 1. */
static void xml_join(sbuf *b, const xnode *x, const char *seps)
{
	int pos, i, last = 0;
	if (x->nkids == 0) {
		sb_puts(b, xml_value(x));
		return;
	}
	for (i = 0; i < x->nkids; i++)
		if (xml_position(x->kids[i]) > last)
			last = xml_position(x->kids[i]);
	for (pos = 1; pos <= last; pos++) {
		if (pos > 1)
			sb_putc(b, seps[0]);
		for (i = 0; i < x->nkids; i++)
			if (xml_position(x->kids[i]) == pos) {
				xml_join(b, x->kids[i], seps + 1);
				break;
			}
	}
}

void *CHMengineTranslateHl7StandardXmlToMessage(chm_engine *e, const char *xml, char **out)
{
	char fs = '|', enc[5] = "^~\\&", seps[3];
	const char *p = xml ? xml : "";
	xnode *root;
	sbuf b = { 0 };
	int s, i, n, last;
	CHECK_HANDLE(e);
	xml_skip(&p);
	if (!(root = xml_parse(&p)))
		return chm_error(CHM_ENVELOPE_BAD, NULL, NULL, "Envelope error: malformed XML");
	for (s = 0; s < root->nkids; s++)
		for (i = 0; strcmp(root->kids[s]->name, "MSH") == 0 && i < root->kids[s]->nkids; i++) {
			xnode *f = root->kids[s]->kids[i];
			if (xml_position(f) == 1 && *xml_value(f))
				fs = xml_value(f)[0];
			if (xml_position(f) == 2 && *xml_value(f))
				snprintf(enc, sizeof enc, "%s", xml_value(f));
		}
	seps[0] = enc[0];
	seps[1] = enc[3] ? enc[3] : '&';
	seps[2] = '\0';
	for (s = 0; s < root->nkids; s++) {
		xnode *seg = root->kids[s];
		int msh = strcmp(seg->name, "MSH") == 0;
		sb_puts(&b, seg->name);
		if (msh)
			sb_printf(&b, "%c%s", fs, enc);
		for (i = 0, last = 0; i < seg->nkids; i++)
			if (xml_position(seg->kids[i]) > last)
				last = xml_position(seg->kids[i]);
		for (n = msh ? 3 : 1; n <= last; n++) {
			int reps = 0;
			sb_putc(&b, fs);
			for (i = 0; i < seg->nkids; i++)
				if (xml_position(seg->kids[i]) == n) {
					if (reps++)
						sb_putc(&b, enc[1]);
					xml_join(&b, seg->kids[i], seps);
				}
		}
		sb_putc(&b, '\r');
	}
	xnode_free(root);
	return hand_out(out, sb_done(&b));
}
