#!/bin/bash
# The test command: installs what is missing and starts the site (host/start.sh) on a database made
# anew from the schema and tests/seed.sql, then runs the tests under Mono.
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
rm -rf "$ROOT/host/run/eventlog" "$ROOT/host/run/test-eventlog" "$ROOT/host/run/mail"
bash "$ROOT/host/start.sh" "$ROOT/tests/seed.sql"
cd "$ROOT/tests/MasterService.Tests"
MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$ROOT/host/run/test-eventlog dotnet test -nologo
