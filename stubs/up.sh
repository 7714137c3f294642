#!/bin/bash
# Brings up what elkcollect's tests and its start need, leaving running what already answers:
# PostgreSQL (Debian's package, installed when missing), the Elasticsearch stand-in (stubs/elastic.py,
# storing into stubs/es-data) and the appliance and freegeoip.net stand-in (stubs/appliance.py).
set -e
cd "$(dirname "$0")"
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_up() {
  for i in $(seq 100); do up "$1" && return; sleep 0.2; done
  echo "nothing answers on port $1" >&2; exit 1
}

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
  installed=1
fi
if [ -n "$installed" ] || ! up 5432; then
  read -r ver name _ < <(pg_lsclusters -h | head -1)
  hba=/etc/postgresql/$ver/$name/pg_hba.conf
  grep -q '^host all all 127.0.0.1/32 trust' "$hba" ||
    sed -i '1i host all all 127.0.0.1/32 trust\nhost all all ::1/128 trust' "$hba"
  pg_ctlcluster "$ver" "$name" restart
fi
up 9200 || { nohup python3 elastic.py es-data elastic changeme >elastic.log 2>&1 & }
up 80 || { nohup python3 appliance.py appliance.json >appliance.log 2>&1 & }
wait_up 5432; wait_up 9200; wait_up 80
