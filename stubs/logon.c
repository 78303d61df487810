/*
 * Stand-in for Windows' LogonUser (advapi32.dll) and CloseHandle (kernel32.dll), which AdApi calls
 * through DllImport. Stubs.csproj builds it with gcc as advapi32.dll.so and kernel32.dll.so, the
 * names .NET looks for on Linux. LogonUser checks the credentials with an LDAP simple bind to the
 * domain controller named by LDAP_SERVER (host or host:port, default localhost); its token is that
 * LDAP session, which CloseHandle ends. A failure leaves the Win32 error in errno, which .NET takes
 * as the last error for SetLastError = true.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ldap.h>

#define ERROR_NO_LOGON_SERVERS 1311
#define ERROR_LOGON_FAILURE 1326

int LogonUser(const char *user, const char *domain, const char *password, int logonType,
              int logonProvider, void **token)
{
    const char *server = getenv("LDAP_SERVER");
    char uri[512], name[512];
    struct berval credential;
    LDAP *ld = NULL;
    char *message = NULL, *data;
    int version = LDAP_VERSION3, rc, error;

    *token = NULL;
    /* An empty password would be an unauthenticated (anonymous) bind, not a logon. */
    if (password == NULL || *password == '\0')
    {
        errno = ERROR_LOGON_FAILURE;
        return 0;
    }
    snprintf(uri, sizeof uri, "ldap://%s", server != NULL && *server != '\0' ? server : "localhost");
    if (domain != NULL && *domain != '\0')
        snprintf(name, sizeof name, "%s\\%s", domain, user != NULL ? user : "");
    else
        snprintf(name, sizeof name, "%s", user != NULL ? user : "");
    if (ldap_initialize(&ld, uri) != LDAP_SUCCESS)
    {
        errno = ERROR_NO_LOGON_SERVERS;
        return 0;
    }
    ldap_set_option(ld, LDAP_OPT_PROTOCOL_VERSION, &version);
    credential.bv_val = (char *)password;
    credential.bv_len = strlen(password);
    rc = ldap_sasl_bind_s(ld, name, LDAP_SASL_SIMPLE, &credential, NULL, NULL, NULL);
    if (rc == LDAP_SUCCESS)
    {
        *token = ld;
        return 1;
    }
    /* The domain controller names the Win32 error in hex after "data ", e.g. "data 52e". */
    error = rc == LDAP_SERVER_DOWN ? ERROR_NO_LOGON_SERVERS : ERROR_LOGON_FAILURE;
    ldap_get_option(ld, LDAP_OPT_DIAGNOSTIC_MESSAGE, &message);
    if (message != NULL && (data = strstr(message, "data ")) != NULL)
        error = (int)strtol(data + 5, NULL, 16);
    ldap_memfree(message);
    ldap_unbind_ext_s(ld, NULL, NULL);
    errno = error;
    return 0;
}

int CloseHandle(void *handle)
{
    return ldap_unbind_ext_s((LDAP *)handle, NULL, NULL) == LDAP_SUCCESS;
}
