/*
 * Stand-in for the SecureDongle X dongle's native library (SDX.dll), built as SDX.dll so that
 * SecureDongleXLicenseImpl runs without a dongle. It is a plain dongle with 512-byte memory
 * blocks kept in the file SDX.dongle in the current folder: the dongle is plugged in while that
 * file exists. The file starts with the dongle's id (4 bytes, given when an empty file is first
 * opened), followed by the blocks; a block never written reads as zeros.
 * Only the functions that SecureDongleXLicenseImpl calls are here. The open value passed to
 * SDX_Open is not checked.
 */
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define DONGLE_FILE "SDX.dongle"
#define BLOCK_SIZE 512
#define BLOCK_COUNT 8
#define MAX_HANDLES 16

#define ERR_NOT_FOUND -1
#define ERR_HANDLE -2
#define ERR_BLOCK -3
#define ERR_IO -4

static FILE *handles[MAX_HANDLES];

int SDX_Find(void)
{
    return access(DONGLE_FILE, F_OK) == 0 ? 1 : 0;
}

int SDX_Open(int mode, int uid, int *hid)
{
    int handle;
    FILE *dongle;
    (void)mode;
    (void)uid;
    for (handle = 0; handle < MAX_HANDLES && handles[handle] != NULL; handle++)
        ;
    if (handle == MAX_HANDLES)
        return ERR_HANDLE;
    dongle = fopen(DONGLE_FILE, "r+b");
    if (dongle == NULL)
        return ERR_NOT_FOUND;
    if (fread(hid, sizeof *hid, 1, dongle) != 1) {
        *hid = (int)(((unsigned)time(NULL) ^ (unsigned)getpid() << 16) & 0x7fffffff) | 1;
        rewind(dongle);
        if (fwrite(hid, sizeof *hid, 1, dongle) != 1 || fflush(dongle) != 0) {
            fclose(dongle);
            return ERR_IO;
        }
    }
    handles[handle] = dongle;
    return handle;
}

void SDX_Close(int handle)
{
    if (handle >= 0 && handle < MAX_HANDLES && handles[handle] != NULL) {
        fclose(handles[handle]);
        handles[handle] = NULL;
    }
}

static FILE *seek_block(int handle, int block, int *error)
{
    if (handle < 0 || handle >= MAX_HANDLES || handles[handle] == NULL) {
        *error = ERR_HANDLE;
        return NULL;
    }
    if (block < 0 || block >= BLOCK_COUNT) {
        *error = ERR_BLOCK;
        return NULL;
    }
    if (fseek(handles[handle], (long)sizeof(int) + (long)block * BLOCK_SIZE, SEEK_SET) != 0) {
        *error = ERR_IO;
        return NULL;
    }
    return handles[handle];
}

int SDX_Read(int handle, int block, unsigned char *buffer512)
{
    int error;
    size_t read;
    FILE *dongle = seek_block(handle, block, &error);
    if (dongle == NULL)
        return error;
    read = fread(buffer512, 1, BLOCK_SIZE, dongle);
    memset(buffer512 + read, 0, BLOCK_SIZE - read);
    return BLOCK_SIZE;
}

int SDX_Write(int handle, int block, const unsigned char *buffer512)
{
    int error;
    FILE *dongle = seek_block(handle, block, &error);
    if (dongle == NULL)
        return error;
    if (fwrite(buffer512, 1, BLOCK_SIZE, dongle) != BLOCK_SIZE || fflush(dongle) != 0)
        return ERR_IO;
    return BLOCK_SIZE;
}
