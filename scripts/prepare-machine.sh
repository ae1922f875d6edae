#!/usr/bin/env bash
# Readies this machine for the programs and their tests (run as root; safe to run again):
# packages, host names, the two PostgreSQL clusters with their databases, a certificate
# authority and server certificate for the NAV host names, and the NAV replacement in stubs/.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
certs="$root/.certs"
pg_bin=/usr/lib/postgresql/15/bin

missing=()
command -v mono >/dev/null 2>&1 || missing+=(mono-complete)
command -v Xvfb >/dev/null 2>&1 || missing+=(xvfb)
command -v xauth >/dev/null 2>&1 || missing+=(xauth)
command -v xdotool >/dev/null 2>&1 || missing+=(xdotool)
[ -x "$pg_bin/postgres" ] || missing+=(postgresql-15)
command -v openssl >/dev/null 2>&1 || missing+=(openssl)
command -v locale-gen >/dev/null 2>&1 || missing+=(locales)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi

# The programs run with LANG=hu_HU.UTF-8.
if ! locale -a 2>/dev/null | grep -qi '^hu_HU\.utf8$'; then
  sed -i 's/^# *hu_HU.UTF-8 UTF-8/hu_HU.UTF-8 UTF-8/' /etc/locale.gen
  grep -q '^hu_HU.UTF-8 UTF-8' /etc/locale.gen || echo 'hu_HU.UTF-8 UTF-8' >> /etc/locale.gen
  locale-gen >/dev/null
fi

for host in pg.logserver.example db.example api-test.onlineszamla.nav.gov.hu api.onlineszamla.nav.gov.hu; do
  grep -qE "^127\.0\.0\.1[[:space:]].*\b$host\b" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

# PostgreSQL: the customer databases and the V1 central database on 5432, the V2 central one on 65432.
pg_lsclusters -h | grep -q '^15 infocenter ' || pg_createcluster 15 infocenter -p 65432 >/dev/null
for cluster in main infocenter; do
  pg_lsclusters -h | grep -qE "^15 $cluster .* online" || pg_ctlcluster 15 $cluster start
done
psql_as() { local port=$1; shift; runuser -u postgres -- psql -p "$port" -v ON_ERROR_STOP=1 -qtA "$@"; }
central() { # port user
  psql_as "$1" -c "DO \$\$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$2') THEN CREATE ROLE \"$2\" LOGIN PASSWORD '<password>'; END IF; END\$\$"
  if [ -z "$(psql_as "$1" -c "SELECT 1 FROM pg_database WHERE datname = 'InfoCenter_Data'")" ]; then
    psql_as "$1" -c "CREATE DATABASE \"InfoCenter_Data\" OWNER \"$2\""
    PGPASSWORD='<password>' psql -h 127.0.0.1 -p "$1" -U "$2" -d InfoCenter_Data -v ON_ERROR_STOP=1 -q -f "$root/db/infocenter.sql"
  fi
}
central 5432 InfoCenterUser
central 65432 dbuser
# The customer databases' owner (the example ini's user; the tests make their databases with it).
psql_as 5432 -c "DO \$\$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'onlineszamla') THEN CREATE ROLE onlineszamla LOGIN CREATEDB PASSWORD 'onlineszamla'; END IF; END\$\$"

# A certificate authority and a server certificate for the NAV host names, trusted system-wide
# (update-ca-certificates also updates Mono's store).
if [ ! -f "$certs/server.key" ]; then
  mkdir -p "$certs"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=OnlineSzamla test CA" \
    -keyout "$certs/ca.key" -out "$certs/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api-test.onlineszamla.nav.gov.hu" \
    -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:api-test.onlineszamla.nav.gov.hu,DNS:api.onlineszamla.nav.gov.hu\n' > "$certs/san.ext"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial \
    -days 3650 -extfile "$certs/san.ext" -out "$certs/server.crt" 2>/dev/null
fi
if ! cmp -s "$certs/ca.crt" /usr/local/share/ca-certificates/onlineszamla-test-ca.crt; then
  cp "$certs/ca.crt" /usr/local/share/ca-certificates/onlineszamla-test-ca.crt
  update-ca-certificates >/dev/null
fi
# Mono's TLS reads its own hashed copy of the trusted roots, which cert-sync may leave without it.
mkdir -p /usr/share/.mono/new-certs/Trust
cp "$certs/ca.crt" "/usr/share/.mono/new-certs/Trust/$(openssl x509 -hash -noout -in "$certs/ca.crt").0"

# The NAV replacement (stubs/NavService) on 127.0.0.1:443, (re)started with this folder's certificate.
pkill -f 'NavService.dll --urls' || true
dotnet build "$root/stubs/NavService/NavService.csproj" -c Release -o "$root/.stub-bin" -v q -nologo >/dev/null
while (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; do sleep 0.2; done
nohup dotnet "$root/.stub-bin/NavService.dll" --urls https://127.0.0.1:443 \
  --cert "$certs/server.crt" --key "$certs/server.key" > "$root/.stub-bin/navservice.log" 2>&1 &
for _ in $(seq 1 60); do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.5; done
