/* Stand-in for Windows' advapi32 LogonUser, which has no Linux library. It checks the user and
 * password against the local account (getspnam and crypt, so the caller must be root): on a match
 * it returns true; otherwise it sets errno to 1326 (Windows' logon failure), which Mono's
 * Marshal.GetLastWin32Error reads, and returns false. It gives no token. */
#include <crypt.h>
#include <errno.h>
#include <shadow.h>
#include <string.h>

int LogonUser(const char *user, const char *domain, const char *password, int logonType, int logonProvider, void **token)
{
    struct spwd *account = getspnam(user);
    const char *hash = account ? crypt(password, account->sp_pwdp) : NULL;
    if (hash != NULL && strcmp(hash, account->sp_pwdp) == 0)
        return 1;
    errno = 1326;
    return 0;
}
