/*
 * Stand-in for advapi32.dll's LookupAccountName, which part 008 calls for Everyone: resolves
 * Everyone to S-1-1-0 (a well-known group with no domain) and refuses any other name.
 */
#include <string.h>
#include <strings.h>

enum { SidTypeWellKnownGroup = 5 };

int LookupAccountName(const char *systemName, const char *accountName, unsigned char *sid, int *cbSid,
                      char *domainName, int *cchDomainName, int *peUse)
{
    (void)systemName;
    if (strcasecmp(accountName, "Everyone") != 0) {
        return 0;
    }
    /* revision 1, one sub-authority, authority 1 (world), sub-authority 0 */
    memset(sid, 0, 12);
    sid[0] = 1;
    sid[1] = 1;
    sid[7] = 1;
    *cbSid = 12;
    domainName[0] = '\0';
    *cchDomainName = 0;
    *peUse = SidTypeWellKnownGroup;
    return 1;
}
