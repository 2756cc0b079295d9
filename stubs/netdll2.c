/*
 * Stand-in for the native library NETDLL2, which can't be had here: a small replacement written
 * from the callers in src/, not the real library. It links against libCHM_LIB3.so and shares its
 * state (the current encoding, the error objects).
 */
#include "standin.h"
