# Stand-in support (Linux), sourced by the Windows stand-ins in this folder; not a program of its own.
# It holds what they share: where Debian's PostgreSQL binaries are, where the service stand-in keeps
# its registrations, which OS account a registered service runs as, and the SSPI sign-in stand-in.
# Settings (environment):
#   PELVEZA_PGBIN              Debian's PostgreSQL binaries (default /usr/lib/postgresql/15/bin)
#   PELVEZA_STUB_SERVICES      the service registrations (default /tmp/pelveza-stub-services)
#   PELVEZA_STUB_SERVICE_USER  the account a service runs as (default: postgres under root, else yourself)
PGBIN=${PELVEZA_PGBIN:-/usr/lib/postgresql/15/bin}
SERVICES=${PELVEZA_STUB_SERVICES:-/tmp/pelveza-stub-services}
if [ "$(id -u)" = 0 ]; then SERVICE_USER=${PELVEZA_STUB_SERVICE_USER:-postgres}; else SERVICE_USER=$(id -un); fi

# PostgreSQL's server programs refuse root, so they run as the service account.
as_service() { if [ "$(id -un)" = "$SERVICE_USER" ]; then "$@"; else runuser -u "$SERVICE_USER" -- "$@"; fi; }

# One field of a registration: registered NAME FIELD.
registered() { sed -n "s/^$2=//p" "$SERVICES/$1" 2>/dev/null; }

# The SSPI sign-in stand-in. SSPI lets Windows vouch for the connecting account; Linux has no SSPI, so
# the server reads a copy of the installation's pg_hba.conf in which each sspi method is "trust": on
# these loopback lines every local client is believed to be the role it names. The original stays as written.
hba_standin() {
  sed -E '/^[[:space:]]*#/! s/[[:space:]]sspi([[:space:]].*)?$/ trust/' "$1/pg_hba.conf" > "$1/pg_hba.sspi-standin.conf"
  chown "$SERVICE_USER" "$1/pg_hba.sspi-standin.conf"
}
