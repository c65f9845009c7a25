/* A plain stand-in for Windows CE's coredll.dll and the phone's sensor driver SEN0:, so that
   the library runs on Linux. The sensor's readings are five whole numbers, X Y Z A S, in a text
   file SEN0 in the working directory, read anew at each DIO_READ; without that file there is no
   sensor. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define DIO_INIT 0x03000001
#define DIO_QUIT 0x03000002
#define DIO_READ 0x03000003
#define SENSOR_HANDLE ((intptr_t) 0x5E0)
#define INVALID_HANDLE_VALUE ((intptr_t) -1)

static int registered;
static int started;

/* Compares a UTF-16 string with an ASCII one. */
static int same(const uint16_t *wide, const char *ascii) {
  while (*ascii != 0 && *wide == (uint16_t) *ascii) {
    wide++;
    ascii++;
  }
  return *wide == 0 && *ascii == 0;
}

static int sensorPresent(void) {
  FILE *file = fopen("SEN0", "r");
  if (file == NULL) return 0;
  fclose(file);
  return 1;
}

void *LocalAlloc(int flags, int bytes) {
  return (flags & 0x40) ? calloc(1, bytes) : malloc(bytes);
}

void *LocalFree(void *mem) {
  free(mem);
  return NULL;
}

int RegisterService(const uint16_t *type, int index, const uint16_t *lib, int info) {
  if (!same(type, "SEN") || index != 0 || !same(lib, "HTCSensorService.dll") || !sensorPresent()) return 0;
  registered = 1;
  return 1;
}

intptr_t CreateFile(const uint16_t *name, int access, int share, void *security, int disposition, int flags, intptr_t templateFile) {
  if (!same(name, "SEN0:") || !registered || !sensorPresent()) return INVALID_HANDLE_VALUE;
  return SENSOR_HANDLE;
}

int CloseHandle(intptr_t handle) {
  return handle == SENSOR_HANDLE;
}

int DeviceIoControl(intptr_t device, int code, void *in, int inSize, void *out, int outSize, int *returned, void *overlapped) {
  *returned = 0;
  if (device != SENSOR_HANDLE) return 0;
  if (code == DIO_INIT || code == DIO_QUIT) {
    started = code == DIO_INIT;
    return 1;
  }
  if (code != DIO_READ || !started || out == NULL || outSize < 10) return 0;

  FILE *file = fopen("SEN0", "r");
  if (file == NULL) return 0;
  int values[5];
  int count = fscanf(file, "%d %d %d %d %d", &values[0], &values[1], &values[2], &values[3], &values[4]);
  fclose(file);
  if (count != 5) return 0;

  int16_t *shorts = out;
  for (int i = 0; i < 5; i++) shorts[i] = (int16_t) values[i];
  *returned = 10;
  return 1;
}
