/*
 * Stand-in for KDAcl.dll, the native library behind ComplusHelper.ExistEveryoneRight and
 * SetEveryoneRight. It keeps the machine's COM security lists (access and launch/activation
 * permissions) in a state file, one "<list> <account>" line per entry; the setting KDACL_STATE
 * names the file, KDAcl.state in the current folder without it.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static const char *state_file(void)
{
    const char *path = getenv("KDACL_STATE");
    return path != NULL && path[0] != '\0' ? path : "KDAcl.state";
}

/* 1 when the list holds the account, 0 when not (a missing file holds nothing). */
static int list_holds(const char *list, const char *account)
{
    char line[512], entry[512];
    int found = 0;
    FILE *file = fopen(state_file(), "r");
    if (file == NULL)
        return 0;
    snprintf(entry, sizeof entry, "%s %s", list, account);
    while (!found && fgets(line, sizeof line, file) != NULL) {
        line[strcspn(line, "\r\n")] = '\0';
        found = strcmp(line, entry) == 0;
    }
    fclose(file);
    return found;
}

/* Sets *bRight (a Win32 BOOL) when Everyone is on both lists; 0 on success. */
int EveryoneHasRight(int *bRight)
{
    *bRight = list_holds("access", "Everyone") && list_holds("launch", "Everyone");
    return 0;
}

/* Puts Everyone on both lists; 0 on success, nonzero when the state file can't be written. */
unsigned int AddEveryoneRight(void)
{
    static const char *lists[] = { "access", "launch" };
    size_t i;
    for (i = 0; i < 2; i++) {
        if (!list_holds(lists[i], "Everyone")) {
            FILE *file = fopen(state_file(), "a");
            if (file == NULL)
                return 5;
            fprintf(file, "%s Everyone\n", lists[i]);
            if (fclose(file) != 0)
                return 5;
        }
    }
    return 0;
}
