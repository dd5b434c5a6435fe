/*
 * winapi.c - tiny Linux stand-ins for the few Windows API functions that
 * src/IoT/AWSIoTMqttClientWrapper.cs imports: SetDllDirectory, FormatMessage and GetLastError
 * ("kernel32" / "kernel32.dll") and WSAGetLastError ("ws2_32.dll"). The Makefile builds this
 * one file under each of those library names.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

/* The C# side passes a UTF-8 char* (default CharSet on Linux); nothing to do, report success. */
int32_t SetDllDirectory(const char *path)
{
    (void)path;
    return 1;
}

/* Writes strerror(id) into buf (at most size-1 chars plus NUL); returns the chars written. */
uint32_t FormatMessage(uint32_t flags, void *src, uint32_t id, uint32_t lang, char *buf, int32_t size, void *args)
{
    char tmp[256];
    (void)flags; (void)src; (void)lang; (void)args;
    if (!buf || size <= 0) return 0;
    const char *msg = strerror_r((int)id, tmp, sizeof tmp);
    size_t n = strlen(msg);
    if (n > (size_t)size - 1) n = (size_t)size - 1;
    memcpy(buf, msg, n);
    buf[n] = 0;
    return (uint32_t)n;
}

int32_t GetLastError(void)
{
    return errno;
}

/* The MQTT module leaves the socket error of a failed call in errno. */
int32_t WSAGetLastError(void)
{
    return errno;
}
