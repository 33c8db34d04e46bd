#!/bin/bash
# Builds the launcher, then runs its exe as a user and as the workbench do; the failed start's
# message box needs a display, so the checks run under Xvfb.
cd "$(dirname "$0")/.." || exit 1
[ -n "$DISPLAY" ] || exec xvfb-run -a bash "$0"
dotnet build -nologo -v q || exit 1
out=$PWD/bin/Debug/net48 tmp=$(mktemp -d) passed=0 failed=0
trap 'rm -rf "$tmp"' EXIT

check() {
    if [ "$2" = "$3" ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL $1: [$2] != [$3]"; fi
}

# Presses Return on the message box until the launcher exits, then gives its exit code.
closing_box() {
    "$@" & local pid=$!
    for _ in $(seq 60); do sleep 1; kill -0 $pid 2>/dev/null || break; xdotool key Return; done
    wait $pid
}

check open "$(mono "$out/RenmeNex.exe"; echo $?)" $'workbench opened\n0'
check background "$(mono "$out/RenmeNex.exe" --background; echo $?) $(mono "$out/RenmeNex.exe" --background x)" \
    $'workbench backend started\n0 workbench opened'

cp -r "$out" "$tmp/broken" && rm "$tmp/broken/scripts/start-local.mjs"
closing_box mono "$tmp/broken/RenmeNex.exe" 2>/dev/null
check "failed start" $? 1

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
