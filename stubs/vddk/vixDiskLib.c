/* Stand-in for VMware VDDK's vixDiskLib: disks are raw files in the ESXi host stand-in's datastore folders,
   "[DS] path" on server H:P being $ESXI_STANDIN_ROOT/H:P/DS/path. */
#include <stdlib.h>
#include <string.h>
#include "vixstub.h"

#define VIXDISKLIB_FLAG_OPEN_READ_ONLY (1 << 2)

#pragma pack(push, 4)
typedef struct {
   char *vmxSpec;
   char *serverName;
   uint32_t credType;
   union {
      struct { char *userName; char *password; } uid;
      struct { char *cookie; char *userName; char *key; } sessionId;
   } creds;
   uint32_t port;
} VixDiskLibConnectParams;
#pragma pack(pop)

typedef struct { uint32_t cylinders, heads, sectors; } VixDiskLibGeometry;

typedef struct {
   VixDiskLibGeometry biosGeo;
   VixDiskLibGeometry physGeo;
   uint64_t capacity;
   int32_t adapterType;
   int32_t numLinks;
   char *parentFileNameHint;
} VixDiskLibInfo;

typedef struct Connection {
   char serverName[256];
   uint32_t port;
   struct Connection *next;
} Connection;

static Connection *connections; /* the open connections, until VixDiskLib_Disconnect */

VixError VixDiskLib_ConnectEx(const VixDiskLibConnectParams *params, int readOnly, const char *snapshotRef,
                              const char *transportModes, Connection **connection)
{
   if (params == NULL || params->serverName == NULL || params->port == 0 || params->port > 65535 ||
       connection == NULL)
      return VIX_E_INVALID_ARG;
   *connection = calloc(1, sizeof(Connection));
   snprintf((*connection)->serverName, sizeof (*connection)->serverName, "%s", params->serverName);
   (*connection)->port = params->port;
   (*connection)->next = connections;
   connections = *connection;
   return VIX_OK;
}

VixError VixDiskLib_Disconnect(Connection *connection)
{
   for (Connection **c = &connections; *c != NULL; c = &(*c)->next)
      if (*c == connection) {
         *c = connection->next;
         free(connection);
         return VIX_OK;
      }
   return VIX_E_INVALID_ARG;
}

/* the leftover state of a server is the connections to it that were never disconnected: they are removed */
VixError VixDiskLib_Cleanup(const VixDiskLibConnectParams *params, uint32_t *numCleanedUp, uint32_t *numRemaining)
{
   *numCleanedUp = *numRemaining = 0;
   for (Connection **c = &connections; *c != NULL;)
      if (strcmp((*c)->serverName, params->serverName) == 0 && (*c)->port == params->port) {
         Connection *left = *c;
         *c = left->next;
         free(left);
         ++*numCleanedUp;
      } else
         c = &(*c)->next;
   return VIX_OK;
}

VixError VixDiskLib_Open(const Connection *connection, const char *path, uint32_t flags, VixDiskStub **diskHandle)
{
   const char *root = getenv("ESXI_STANDIN_ROOT");
   const char *end = path ? strstr(path, "] ") : NULL;
   if (connection == NULL || root == NULL || end == NULL || path[0] != '[')
      return VIX_E_INVALID_ARG;
   VixDiskStub *disk = calloc(1, sizeof(VixDiskStub));
   snprintf(disk->path, sizeof disk->path, "%s/%s/%.*s/%s", root, connection->serverName,
            (int)(end - path - 1), path + 1, end + 2);
   disk->readOnly = (flags & VIXDISKLIB_FLAG_OPEN_READ_ONLY) != 0;
   disk->file = fopen(disk->path, disk->readOnly ? "rb" : "r+b");
   if (disk->file == NULL) {
      free(disk);
      return VIX_E_FILE_NOT_FOUND;
   }
   fseeko(disk->file, 0, SEEK_END);
   disk->sectors = ftello(disk->file) / 512;
   *diskHandle = disk;
   return VIX_OK;
}

VixError VixDiskLib_GetInfo(const VixDiskStub *disk, VixDiskLibInfo **info)
{
   *info = calloc(1, sizeof(VixDiskLibInfo));
   (*info)->capacity = disk->sectors;
   (*info)->adapterType = 3; /* VIXDISKLIB_ADAPTER_SCSI_LSILOGIC */
   (*info)->numLinks = 1;
   return VIX_OK;
}

void VixDiskLib_FreeInfo(VixDiskLibInfo *info)
{
   free(info);
}

VixError VixDiskLib_Read(VixDiskStub *disk, uint64_t startSector, uint64_t numSectors, uint8_t *buffer)
{
   if (startSector + numSectors > disk->sectors)
      return VIX_E_INVALID_ARG;
   fseeko(disk->file, startSector * 512, SEEK_SET);
   return fread(buffer, 512, numSectors, disk->file) == numSectors ? VIX_OK : VIX_E_FAIL;
}

VixError VixDiskLib_Write(VixDiskStub *disk, uint64_t startSector, uint64_t numSectors, const uint8_t *buffer)
{
   if (disk->readOnly)
      return VIX_E_FILE_READ_ONLY;
   if (startSector + numSectors > disk->sectors)
      return VIX_E_INVALID_ARG;
   fseeko(disk->file, startSector * 512, SEEK_SET);
   if (fwrite(buffer, 512, numSectors, disk->file) != numSectors || fflush(disk->file) != 0)
      return VIX_E_FAIL;
   return VIX_OK;
}

VixError VixDiskLib_Close(VixDiskStub *disk)
{
   if (disk == NULL)
      return VIX_E_INVALID_ARG;
   fclose(disk->file);
   free(disk);
   return VIX_OK;
}
