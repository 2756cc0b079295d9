/*
 * Stand-in for the native library CHM_LIB3, which can't be had here: a small replacement written
 * from the callers in src/, not the real library. This file: error objects and shared helpers.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "standin.h"

#define MAX_PARAMS 4

typedef struct chm_err {
	int code;
	char *description;
	int count;
	char *keys[MAX_PARAMS];
	char *values[MAX_PARAMS];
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
		e->keys[0] = chm_strdup(key);
		e->values[0] = chm_strdup(value);
		e->count = 1;
	}
	return e;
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
	int i;
	*value = NULL;
	for (i = 0; e && key && i < e->count; i++)
		if (strcmp(e->keys[i], key) == 0)
			*value = e->values[i];
}

void CHMerrorRelease(void *h)
{
	chm_err *e = h;
	int i;
	if (!e)
		return;
	for (i = 0; i < e->count; i++) {
		free(e->keys[i]);
		free(e->values[i]);
	}
	free(e->description);
	free(e);
}
