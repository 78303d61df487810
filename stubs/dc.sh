#!/usr/bin/env bash
# Stand-in for the Active Directory domain controller that AdApiCOM reads on Windows: Debian's Samba
# AD DC, domain EXAMPLE (example.com), LDAP on localhost:389 only, with the sample directory that the
# tests and the example use. It installs what the stand-ins need where it is missing, provisions the
# domain once in a folder outside the repository (DC_DIR), starts samba unless LDAP already answers,
# and creates the sample directory once; a second run finds it all in place.
set -euo pipefail

DC_DIR=${DC_DIR:-/var/lib/adapicom-dc}
CONF=$DC_DIR/etc/smb.conf
SAM=$DC_DIR/private/sam.ldb
ADMIN_PASSWORD='Admin-Pass1'
USER_PASSWORD='Passw0rd-1'

missing=()
command -v samba >/dev/null || missing+=(samba-ad-dc)
[ -d /usr/share/samba/setup/ad-schema ] || missing+=(samba-ad-provision)
command -v gcc >/dev/null || missing+=(gcc)
[ -e /usr/include/ldap.h ] || missing+=(libldap-dev)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
fi

ldap_answers()
{
    (exec 3<>/dev/tcp/127.0.0.1/389) 2>/dev/null
}

if [ ! -e "$SAM" ]; then
    rm -rf "$DC_DIR"
    mkdir -p "$DC_DIR"
    samba-tool domain provision --realm=EXAMPLE.COM --domain=EXAMPLE --server-role=dc \
        --dns-backend=NONE --adminpass="$ADMIN_PASSWORD" --targetdir="$DC_DIR" \
        --option="server services = ldap" --option="ldap server require strong auth = no" \
        --option="interfaces = lo" --option="bind interfaces only = yes" >"$DC_DIR/provision.log" 2>&1 \
        || { cat "$DC_DIR/provision.log" >&2; exit 1; }
fi
# Provisioning writes not every --option into smb.conf: make sure the file holds them.
for option in "server services = ldap" "ldap server require strong auth = no" \
    "interfaces = lo" "bind interfaces only = yes"; do
    grep -qiF "$option" "$CONF" || sed -i "/^\[global\]/a\\	$option" "$CONF"
done

if ! ldap_answers; then
    samba -s "$CONF" -D
    for _ in $(seq 60); do
        ldap_answers && break
        sleep 1
    done
    ldap_answers || { echo "dc.sh: samba does not answer on localhost:389" >&2; exit 1; }
fi

tool()
{
    samba-tool "$@" -s "$CONF" -H "$SAM" >/dev/null
}

if [ ! -e "$DC_DIR/sample-directory" ]; then
    # Anonymous read stands for what Windows' own credentials of the caller give.
    tool forest directory_service dsheuristics 0000002
    tool dsacl set --objectdn=DC=example,DC=com --sddl="(A;CI;RPLCLORC;;;AN)"
    tool domain passwordsettings set --account-lockout-threshold=3
    tool ou create OU=Sales
    tool ou create OU=Global
    tool user create alice "$USER_PASSWORD" --userou=OU=Sales --given-name=Alice --surname=Smith \
        --mail-address=alice@example.com --telephone-number=555-0101
    tool user create bob "$USER_PASSWORD" --userou=OU=Sales
    tool user disable bob
    tool user create carol "$USER_PASSWORD" --userou=OU=Sales
    tool user create dave "$USER_PASSWORD" --userou=OU=Sales --must-change-at-next-login
    tool group add "Sales Team" --groupou=OU=Sales --description="Everyone in sales"
    tool group addmembers "Sales Team" alice,bob
    tool group add "Remote Access (VPN)" --groupou=OU=Global
    tool group addmembers "Remote Access (VPN)" alice
    tool group add "All Staff" --groupou=OU=Global
    tool group addmembers "All Staff" "Remote Access (VPN)"
    touch "$DC_DIR/sample-directory"
fi
echo "domain controller EXAMPLE answers on localhost:389"
