#!/usr/bin/env bash
# Builds Security.exe, its native stand-in library, the example client and the tests into bin/,
# then runs the tests under Mono and Xvfb. Exits non-zero if the build or any test fails.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/Security.Tests.csproj -nologo -v quiet
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
log=$(mktemp)
# The tests write the install-folder key into a registry of their own.
registry=$(mktemp -d)
status=0
MONO_REGISTRY_PATH=$registry xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    bin/Security.Tests.dll -noshadow -parallel none | tee "$log" || status=$?
rm -rf "$registry"
read -r total errors failed skipped < <(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | tail -n 1)
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
exit "$status"
