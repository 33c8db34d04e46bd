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

# Runs the update as the workbench does: a live process as Pid that exits once the Ready file exists.
update() { # directory installer version
    rm -f "$tmp/ready" "$tmp/report.json"
    (while [ ! -f "$tmp/ready" ]; do sleep 0.1; done) &
    BRINETOR_UPDATE_HANDOFF=$(printf '{"pid": %d, "build": 1, "version": "%s", "directory": "%s", "installer": "%s",
        "ready": "%s/ready", "report": "%s/report.json", "log": "%s/install.log"}' $! "$3" "$1" "$2" "$tmp" "$tmp" "$tmp") \
        mono "$out/RenmeNex.exe" --install-update
    echo "exit $? $(cat "$tmp/ready" "$tmp/report.json" 2>/dev/null)"
}

mkdir "$tmp/app" "$tmp/empty" && echo '{"build": 0, "version": "0.9.0"}' > "$tmp/app/version.json"
check update "$(update "$tmp/app" "$out/setup.exe" 1.0.0) $(cat "$tmp/app/version.json")" \
    $'workbench backend started\nexit 0 ready{"phase":"completed","message":"已更新到 v1.0.0。","build":1,"version":"1.0.0"} {"build": 1, "version": "1.0.0"}'
check "update of another version" "$(update "$tmp/app" "$out/setup.exe" 2.0.0)" \
    $'workbench backend started\nexit 1 ready{"phase":"failed","message":"安装未完成，请在更新面板重试或查看本机安装日志。","build":1,"version":"2.0.0"}'
check "update with no exe to restart" "$(update "$tmp/empty" /bin/false 1.0.0)" \
    'exit 1 ready{"phase":"failed","message":"工作台未能自动启动，请从桌面打开拾客工作台。","build":1,"version":"1.0.0"}'
rm "$tmp/report.json"
check "update with no handoff" "$(mono "$out/RenmeNex.exe" --install-update; echo "exit $?"; ls "$tmp/report.json" 2>/dev/null)" 'exit 1'

echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
