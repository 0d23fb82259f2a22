/* Stand-in for VMware VDDK's vixMntapi: a disk set over open vixDiskLib stand-in disks, one volume per disk.
   Mounting marks the volume mounted and gives the disk's file as its symbolic link; it reads no guest file system,
   so the disk set has no OS. Struct layouts follow the managed declarations in vixMount.cs. */
#include <stdarg.h>
#include <stdlib.h>
#include <string.h>
#include "vixstub.h"

typedef void (*VixDiskLibGenericLogFunc)(const char *fmt, va_list args);

typedef struct {
   int64_t openFlags;
   char *mountPath;
} VixDiskSetInfo;

typedef struct {
   int32_t family; /* VIXMNTAPI_NO_OS */
   uint32_t majorVersion;
   uint32_t minorVersion;
   int32_t osIs64Bit;
   char *vendor;
   char *edition;
   char *osFolder;
} VixOsInfo;

typedef struct {
   int32_t type;
   int32_t isMounted;
   char *symbolicLink;
   int32_t numGuestMountPoints;
   char *inGuestMountPoints;
} VixVolumeInfo;

typedef struct {
   VixDiskStub *disk;
   int mounted;
} Volume;

typedef struct {
   uint32_t openMode;
   int32_t numVolumes;
   Volume *volumes;
} DiskSet;

static char *tmpDirectory;

static char *Copy(const char *s)
{
   return s ? strdup(s) : NULL;
}

VixError VixMntapi_Init(uint32_t majorVersion, uint32_t minorVersion, VixDiskLibGenericLogFunc log,
                        VixDiskLibGenericLogFunc warn, VixDiskLibGenericLogFunc panic, const char *libDir,
                        const char *tmpDir)
{
   free(tmpDirectory);
   tmpDirectory = Copy(tmpDir);
   return VIX_OK;
}

void VixMntapi_Exit(void)
{
   free(tmpDirectory);
   tmpDirectory = NULL;
}

VixError VixMntapi_OpenDiskSet(VixDiskStub **diskHandles, int32_t numberOfDisks, uint32_t openMode, DiskSet **diskSet)
{
   if (diskHandles == NULL || numberOfDisks <= 0 || diskSet == NULL)
      return VIX_E_INVALID_ARG;
   *diskSet = calloc(1, sizeof(DiskSet));
   (*diskSet)->openMode = openMode;
   (*diskSet)->numVolumes = numberOfDisks;
   (*diskSet)->volumes = calloc(numberOfDisks, sizeof(Volume));
   for (int i = 0; i < numberOfDisks; i++)
      (*diskSet)->volumes[i].disk = diskHandles[i];
   return VIX_OK;
}

VixError VixMntapi_GetDiskSetInfo(const DiskSet *diskSet, VixDiskSetInfo **info)
{
   *info = calloc(1, sizeof(VixDiskSetInfo));
   (*info)->openFlags = diskSet->openMode;
   (*info)->mountPath = Copy(tmpDirectory);
   return VIX_OK;
}

void VixMntapi_FreeDiskSetInfo(VixDiskSetInfo *info)
{
   free(info->mountPath);
   free(info);
}

VixError VixMntapi_GetOsInfo(const DiskSet *diskSet, VixOsInfo **info)
{
   *info = calloc(1, sizeof(VixOsInfo));
   return VIX_OK;
}

void VixMntapi_FreeOsInfo(VixOsInfo *info)
{
   free(info);
}

VixError VixMntapi_GetVolumeHandles(const DiskSet *diskSet, int64_t *numberOfVolumes, Volume ***volumeHandles)
{
   *numberOfVolumes = diskSet->numVolumes;
   *volumeHandles = calloc(diskSet->numVolumes, sizeof(Volume *));
   for (int i = 0; i < diskSet->numVolumes; i++)
      (*volumeHandles)[i] = &diskSet->volumes[i];
   return VIX_OK;
}

void VixMntapi_FreeVolumeHandles(Volume **volumeHandles)
{
   free(volumeHandles);
}

VixError VixMntapi_MountVolume(Volume *volume, int readOnly)
{
   if (volume->mounted)
      return VIX_E_FAIL;
   volume->mounted = 1;
   return VIX_OK;
}

VixError VixMntapi_DismountVolume(Volume *volume, int force)
{
   if (!volume->mounted)
      return VIX_E_FAIL;
   volume->mounted = 0;
   return VIX_OK;
}

VixError VixMntapi_GetVolumeInfo(const Volume *volume, VixVolumeInfo **info)
{
   *info = calloc(1, sizeof(VixVolumeInfo));
   (*info)->type = 1; /* VIXMNTAPI_BASIC_PARTITION */
   (*info)->isMounted = volume->mounted;
   (*info)->symbolicLink = volume->mounted ? Copy(volume->disk->path) : NULL;
   return VIX_OK;
}

void VixMntapi_FreeVolumeInfo(VixVolumeInfo *info)
{
   free(info->symbolicLink);
   free(info);
}

VixError VixMntapi_CloseDiskSet(DiskSet *diskSet)
{
   if (diskSet == NULL)
      return VIX_E_INVALID_ARG;
   free(diskSet->volumes);
   free(diskSet);
   return VIX_OK;
}
