#!/usr/bin/env bash
# The one test command (README): builds everything, starts a private Docker engine when this
# machine has dockerd, runs every test against it, stops it, and ends with "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
engine=${BOXCAR_ENGINE_DIR:-/tmp/boxcar-engine}
sock=$engine/docker.sock
started=

if command -v dockerd >/dev/null && ! docker -H "unix://$sock" info >/dev/null 2>&1; then
    echo "== starting a private dockerd at $sock (vfs, no iptables)"
    mkdir -p "$engine"
    dockerd --host "unix://$sock" --data-root "$engine/data" --exec-root "$engine/exec" \
        --pidfile "$engine/docker.pid" --iptables=false --storage-driver=vfs >"$engine/dockerd.log" 2>&1 &
    started=$!
    for _ in $(seq 60); do docker -H "unix://$sock" info >/dev/null 2>&1 && break; sleep 0.5; done
fi
stop_engine() { [ -n "$started" ] && kill "$started" && wait "$started" 2>/dev/null; echo "== private dockerd stopped"; }
[ -n "$started" ] && trap stop_engine EXIT

if docker -H "unix://$sock" info >/dev/null 2>&1; then
    echo "== engine answers: $(docker -H "unix://$sock" version --format 'dockerd {{.Server.Version}}')"
    export BOXCAR_DOCKER_HOST="unix://$sock"
    # A small image from busybox-static; no registry serves images here.
    if ! docker -H "unix://$sock" image inspect local/busybox:1 >/dev/null 2>&1; then
        rootfs=$(mktemp -d)
        mkdir -p "$rootfs/bin" "$rootfs/tmp" "$rootfs/etc"
        cp /bin/busybox "$rootfs/bin/busybox"
        for applet in $("$rootfs/bin/busybox" --list); do [ "$applet" = busybox ] || ln -s busybox "$rootfs/bin/$applet"; done
        echo "root:x:0:0:root:/root:/bin/sh" >"$rootfs/etc/passwd"
        tar -C "$rootfs" -c . | docker -H "unix://$sock" import -c 'ENV PATH=/bin' -c 'CMD ["sh"]' - local/busybox:1 >/dev/null
        rm -rf "$rootfs"
    fi
    # The Compose v2 plugin's stand-in (stubs/), unless a real `docker compose` answers.
    plugin=$HOME/.docker/cli-plugins/docker-compose
    if ! docker compose version >/dev/null 2>&1 || grep -qs STAND-IN "$plugin"; then
        install -D -m 755 stubs/docker-compose "$plugin"
    fi
else
    echo "== no Docker engine here: the tests that need one are skipped"
fi

dotnet build BoxCar.slnx -v q -nologo || exit 1
log=$(mktemp)
dotnet test BoxCar.slnx --no-build -nologo 2>&1 | tee "$log"
status=${PIPESTATUS[0]}
# One summary line per test assembly: "Passed!  - Failed: 0, Passed: 12, Skipped: 0, ...".
count() { grep -E '^(Passed|Failed)! ' "$log" | grep -oE "$1: +[0-9]+" | awk '{ n += $2 } END { print n + 0 }'; }
passed=$(count Passed) failed=$(count Failed)
echo "$passed passed, $failed failed"
[ "$status" -eq 0 ] && [ "$passed" -gt 0 ]
