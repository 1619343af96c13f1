/* Stand-in for the product's native newmemory.dll, which is not in these sources: it hands the
 * API stand-in server's api key (GetMainMemory) and JWT secret (RemoveMainMemory) to the
 * Validator. Both are read from stubs.conf beside this library (lines "api_key=..." and
 * "jwt_secret=..."), the file the API stand-in reads too. SetMainMemory has nothing to give. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *read_setting(const char *key)
{
    Dl_info info;
    char path[4096], line[1024];
    char *result = NULL;
    if (!dladdr((void *)read_setting, &info))
        return NULL;
    snprintf(path, sizeof path, "%s", info.dli_fname);
    snprintf(line, sizeof line, "%s/stubs.conf", dirname(path));
    FILE *file = fopen(line, "r");
    if (!file)
        return NULL;
    size_t length = strlen(key);
    while (fgets(line, sizeof line, file))
    {
        if (strncmp(line, key, length) == 0 && line[length] == '=')
        {
            line[strcspn(line, "\r\n")] = 0;
            result = strdup(line + length + 1);
            break;
        }
    }
    fclose(file);
    return result;
}

char *GetMainMemory(void) { return read_setting("api_key"); }
char *SetMainMemory(void) { return NULL; }
char *RemoveMainMemory(void) { return read_setting("jwt_secret"); }
void FreeMemory(char *pointer) { free(pointer); }
