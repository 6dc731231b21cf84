/*
 * Stand-in for the firmware extractor library FWFileExtractor, which this machine lacks.
 * Firmware file format taken here: the zip archive itself (a file starting with "PK\3\4").
 * It cannot check the maker's firmware signature and does not try to.
 *
 * extractPackage(srcPkg, dstDir) copies the archive to dstDir/IxdalinAppliance.zip and returns 0.
 * Errors: 1 the file cannot be read, 2 it holds no zip archive, 3 the zip cannot be written.
 * On an error no zip is left behind.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

unsigned short extractPackage(const char *srcPkg, const char *dstDir)
{
    FILE *in = fopen(srcPkg, "rb");
    if (in == NULL)
        return 1;

    char magic[4];
    if (fread(magic, 1, sizeof magic, in) != sizeof magic || memcmp(magic, "PK\3\4", 4) != 0)
    {
        fclose(in);
        return 2;
    }

    size_t pathLength = strlen(dstDir) + sizeof "/IxdalinAppliance.zip";
    char *zipPath = malloc(pathLength);
    snprintf(zipPath, pathLength, "%s/IxdalinAppliance.zip", dstDir);
    FILE *out = fopen(zipPath, "wb");
    int failed = out == NULL || fwrite(magic, 1, sizeof magic, out) != sizeof magic;

    char buffer[65536];
    size_t count;
    while (!failed && (count = fread(buffer, 1, sizeof buffer, in)) > 0)
        failed = fwrite(buffer, 1, count, out) != count;
    failed = failed || ferror(in);
    fclose(in);
    if (out != NULL && fclose(out) != 0)
        failed = 1;
    if (failed)
        remove(zipPath);
    free(zipPath);
    return failed ? 3 : 0;
}
