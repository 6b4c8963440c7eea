#!/usr/bin/env bash
# Dựng toàn bộ (lõi, ứng dụng, stubs, kiểm thử) rồi chạy kiểm thử dưới Xvfb.
# Dòng cuối: "N passed, N failed".
set -eu
cd "$(dirname "$0")"
need=""
for p in mono-devel xvfb xauth libgdiplus ffmpeg gcc libgl1 libgl1-mesa-dri libglx-mesa0 python3; do
  dpkg -s "$p" >/dev/null 2>&1 || need="$need $p"
done
if [ -n "$need" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
gcc -shared -fPIC -O2 -o stubs/user32/libuser32.so stubs/user32/user32.c
dotnet build tests/SeldaFen.Tests/SeldaFen.Tests.csproj -v q -nologo
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48)
out=tests/SeldaFen.Tests/bin/Debug
set +e
# llvmpipe của Mesa dừng một số CPU Arm bằng SIGILL khi chạy shader; softpipe chạy được trên mọi máy.
GALLIUM_DRIVER=softpipe xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner/xunit.console.exe" "$out/SeldaFen.Tests.dll" -parallel none -noshadow | tee /tmp/seldafen-tests.log
rc=${PIPESTATUS[0]}
set -e
summary=$(grep -E "Total: [0-9]+" /tmp/seldafen-tests.log | tail -1)
total=$(echo "$summary" | sed -E 's/.*Total: ([0-9]+).*/\1/')
failed=$(echo "$summary" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
errors=$(echo "$summary" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
skipped=$(echo "$summary" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
failed=$(( ${failed:-0} + ${errors:-0} ))
passed=$(( ${total:-0} - ${failed} - ${skipped:-0} ))
echo "${passed} passed, ${failed} failed"
[ "$rc" -eq 0 ] && [ "${total:-0}" -gt 0 ]
