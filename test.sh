#!/usr/bin/env bash
# Builds everything, starts the mail server and the licence stand-in, and runs the tests under
# Mono. Exits non-zero when the build or a test fails.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DiskFerret.slnx
export MAILDIR="$(mktemp -d)/maildir"
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:8025 -c aiosmtpd.handlers.Mailbox "$MAILDIR" &
smtp=$!
mono stubs/LicenseServer/bin/Debug/net48/LicenseServer.exe &
licence=$!
trap 'kill $smtp $licence' EXIT
for port in 8025 8087; do
  until (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
done
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/DiskFerretTests.dll -noshadow
