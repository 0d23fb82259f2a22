/* Stand-in for VMware VDDK (vixDiskLib, vixMntapi): what the two stand-in libraries share. */
#ifndef VIXSTUB_H
#define VIXSTUB_H
#include <stdint.h>
#include <stdio.h>

typedef uint64_t VixError;
#define VIX_OK 0
#define VIX_E_FAIL 1
#define VIX_E_INVALID_ARG 3
#define VIX_E_FILE_NOT_FOUND 4
#define VIX_E_FILE_READ_ONLY 11

/* an open disk: a raw file of 512-byte sectors */
typedef struct {
   FILE *file;
   int readOnly;
   uint64_t sectors;
   char path[4096];
} VixDiskStub;

#endif
