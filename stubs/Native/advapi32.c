/*
 * Stand-in for advapi32.dll's LookupAccountName, which part 008 calls for Everyone: resolves
 * Everyone to S-1-1-0 and the local users and groups of this machine to SIDs under a machine SID
 * derived from the host name, filling the SID, its size, the domain and the use as Windows does.
 */
#include <grp.h>
#include <pwd.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

enum { SidTypeUser = 1, SidTypeAlias = 4, SidTypeWellKnownGroup = 5 };
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NONE_MAPPED 1332

static int last_error;

int GetLastError(void)
{
    return last_error;
}

/* Writes a binary SID: revision, sub-authority count, 48-bit authority, sub-authorities. */
static int make_sid(unsigned char *sid, unsigned char authority, const unsigned int *subs, int count)
{
    int i;
    memset(sid, 0, 8);
    sid[0] = 1;
    sid[1] = (unsigned char)count;
    sid[7] = authority;
    for (i = 0; i < count; i++) {
        sid[8 + i * 4] = subs[i] & 0xff;
        sid[9 + i * 4] = (subs[i] >> 8) & 0xff;
        sid[10 + i * 4] = (subs[i] >> 16) & 0xff;
        sid[11 + i * 4] = (subs[i] >> 24) & 0xff;
    }
    return 8 + count * 4;
}

int LookupAccountName(const char *systemName, const char *accountName, unsigned char *sid, int *cbSid,
                      char *domainName, int *cchDomainName, int *peUse)
{
    unsigned char found[68];
    unsigned int subs[5];
    char host[256] = "";
    const char *domain = "";
    int size, use, i;
    struct passwd *user;
    struct group *group;

    (void)systemName;
    if (accountName == NULL) {
        last_error = ERROR_NONE_MAPPED;
        return 0;
    }
    if (strcasecmp(accountName, "Everyone") == 0) {
        subs[0] = 0;
        size = make_sid(found, 1, subs, 1);
        use = SidTypeWellKnownGroup;
    } else {
        user = getpwnam(accountName);
        group = user == NULL ? getgrnam(accountName) : NULL;
        if (user == NULL && group == NULL) {
            last_error = ERROR_NONE_MAPPED;
            return 0;
        }
        gethostname(host, sizeof host - 1);
        subs[0] = 21;
        subs[1] = subs[2] = subs[3] = 0;
        for (i = 0; host[i] != '\0'; i++)
            subs[1 + i % 3] = subs[1 + i % 3] * 31 + (unsigned char)host[i];
        subs[4] = 1000 + (user != NULL ? (unsigned int)user->pw_uid : (unsigned int)group->gr_gid);
        size = make_sid(found, 5, subs, 5);
        use = user != NULL ? SidTypeUser : SidTypeAlias;
        domain = host;
    }
    if (*cbSid < size || *cchDomainName <= (int)strlen(domain) || sid == NULL || domainName == NULL) {
        *cbSid = size;
        *cchDomainName = (int)strlen(domain) + 1;
        last_error = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(sid, found, size);
    *cbSid = size;
    strcpy(domainName, domain);
    *cchDomainName = (int)strlen(domain);
    *peUse = use;
    return 1;
}
