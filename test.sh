#!/usr/bin/env bash
# Installs and starts what the tests need (PostgreSQL 15, libgdiplus), makes the role and the
# database, drops the test database, then runs the tests.
set -euo pipefail
cd "$(dirname "$0")"

if ! dpkg -s postgresql libgdiplus >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql libgdiplus >/dev/null
fi
pg_ctlcluster 15 main start 2>/dev/null || true
until pg_isready -q -h localhost; do sleep 1; done

su postgres -c "psql -qtc \"SELECT 1 FROM pg_roles WHERE rolname = 'veltadex'\"" | grep -q 1 \
    || su postgres -c "psql -qc \"CREATE ROLE veltadex LOGIN CREATEDB PASSWORD 'veltadex'\""
su postgres -c "psql -qtc \"SELECT 1 FROM pg_database WHERE datname = 'veltadex'\"" | grep -q 1 \
    || su postgres -c "createdb -O veltadex veltadex"
# The tests start on a new database: the program's start migrates and seeds it.
su postgres -c "dropdb --if-exists --force veltadex_test"

dotnet test tests/VELTADEX.Maintenance.API.Tests "$@"
