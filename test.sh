#!/usr/bin/env bash
# Builds and runs the tests against a throwaway PostgreSQL cluster on 127.0.0.1, then stops the cluster.
set -euo pipefail
cd "$(dirname "$0")"
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
port=${MATERIALVIEW_TEST_PORT:-54329}
dir=$(mktemp -d)
as=()
if [ "$(id -u)" -eq 0 ]; then chown postgres "$dir"; as=(runuser -u postgres --); fi
"${as[@]}" "$bin/initdb" -D "$dir/data" -U postgres -A trust >/dev/null
"${as[@]}" "$bin/pg_ctl" -D "$dir/data" -o "-h 127.0.0.1 -p $port -k $dir" -l "$dir/log" -w start >/dev/null
trap '"${as[@]}" "$bin/pg_ctl" -D "$dir/data" -m fast -w stop >/dev/null; rm -rf "$dir"' EXIT
MATERIALVIEW_TEST_CONNECTION="Host=127.0.0.1;Port=$port;Username=postgres;Database=postgres" dotnet test tests
