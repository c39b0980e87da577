/* Stand-in for kernel32's GetPrivateProfileString, which there is not under Mono off Windows.
   The service's build turns it into libkernel32.so beside FinworkService.exe. It gives the value
   of key in [section] of the ini file at path, or def when the file, section or key is missing,
   writing at most size-1 characters; backslashes in the path are read as slashes. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    char file[4096], line[4096], *p, *sep;
    const char *value = def ? def : "";
    int inSection = 0, len;
    FILE *f;

    snprintf(file, sizeof file, "%s", filePath);
    for (p = file; *p; p++)
        if (*p == '\\')
            *p = '/';

    f = fopen(file, "r");
    while (f && fgets(line, sizeof line, f))
    {
        p = trim(line);
        if (*p == '[' && (sep = strchr(p, ']')) != NULL)
        {
            *sep = '\0';
            inSection = strcasecmp(trim(p + 1), section) == 0;
        }
        else if (inSection && (sep = strchr(p, '=')) != NULL)
        {
            *sep = '\0';
            if (strcasecmp(trim(p), key) == 0)
            {
                value = trim(sep + 1);
                break;
            }
        }
    }

    len = 0;
    if (size > 0)
    {
        len = (int)strnlen(value, size - 1);
        memcpy(retVal, value, len);
        retVal[len] = '\0';
    }
    if (f)
        fclose(f);
    return len;
}
