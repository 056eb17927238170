#!/usr/bin/env bash
# Örneği başlatır: lisans sunucusunun her zaman reddeden stand-in'i (stubs/Sunucular, 127.0.0.1:5091)
# ve örnek (http://127.0.0.1:5021). Ctrl+C ikisini de kapatır. Ek argümanlar örneğe geçer.
set -euo pipefail
cd "$(dirname "$0")/../.."
for p in stubs/Sunucular/Sunucular.csproj ornekler/CalsalorOrnek/CalsalorOrnek.csproj; do
  dotnet build "$p" -v q -nologo
done
(cd stubs/Sunucular && exec bin/Debug/net10.0/Sunucular --urls http://127.0.0.1:5091) & pid=$!
trap 'kill "$pid" 2>/dev/null || true' EXIT
echo "Calsalor örneği: http://127.0.0.1:5021"
cd ornekler/CalsalorOrnek && dotnet run --no-build -- "$@"
