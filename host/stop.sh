#!/bin/bash
# Stops what host/start.sh started (PostgreSQL stays up).
RUN=$(cd "$(dirname "$0")" && pwd)/run
for pidfile in "$RUN"/*.pid; do [ -f "$pidfile" ] && kill $(cat "$pidfile") 2>/dev/null; rm -f "$pidfile"; done
exit 0
