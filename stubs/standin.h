/*
 * Stand-in for the native libraries CHM_LIB3 and NETDLL2, which can't be had here: a small
 * replacement written from the callers in src/, not the real libraries. Declarations shared by
 * libCHM_LIB3.so and libNETDLL2.so; the state itself (the current encoding, the error objects)
 * lives in libCHM_LIB3.so alone.
 */
#ifndef STANDIN_H
#define STANDIN_H

#include <stdint.h>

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

/* A new error object; key may be NULL when it has no parameter. */
void *chm_error(int code, const char *key, const char *value, const char *fmt, ...);
char *chm_strdup(const char *s);
/* Keeps a copy of s in *slot, freeing what was there; returns the copy. */
char *chm_keep(char **slot, const char *s);

#endif
