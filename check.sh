#!/usr/bin/env bash
# Builds every part, starts a throwaway MariaDB on 127.0.0.1 for the MySQL provider's tests,
# runs all the NUnit tests and stops MariaDB again. Exits non-zero when a test fails or errs.
# './check.sh gui' runs them in the NUnit GUI instead, through TestRunner.
set -u
cd "$(dirname "$0")"
dotnet build monengine4net.slnx || exit 1

d=$(mktemp -d)
mariadb-install-db --no-defaults --datadir=$d/data --auth-root-authentication-method=normal --skip-test-db --user=root >$d/install.log 2>&1 || { cat $d/install.log; exit 1; }
mariadbd --no-defaults --datadir=$d/data --socket=$d/sock --port=3306 --bind-address=127.0.0.1 --skip-name-resolve --user=root >$d/log 2>&1 &
pid=$!
trap 'kill $pid; wait $pid; rm -rf $d' EXIT
for i in $(seq 60); do
  mariadb --no-defaults -h127.0.0.1 -uroot -e 'select 1' >/dev/null 2>&1 && break
  sleep 1
done
kill -0 $pid || { cat $d/log; exit 1; }

cd monengine4net.UnitTests/bin/Debug/net48
if [ "${1:-}" = gui ]; then
  mono monengine4net.UnitTests.exe
else
  nunit-console monengine4net.UnitTests.exe -nologo
fi
