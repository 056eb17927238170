#!/usr/bin/env bash
# Uygulamayı yerel stand-in'lerle başlatır: SQL stand-in'i (127.0.0.1:14330, Logo örnek firması LOGO
# veritabanında), dış servisler (stubs/Sunucular, 127.0.0.1:5080) ve uygulama (http://127.0.0.1:5000).
# Windows araçlarının betikleri (stubs/bin) PATH'e eklenir. Veriler .veri/ altında kalır. Ctrl+C hepsini kapatır. Ek argümanlar uygulamaya geçer (ör. --Demo:Enabled=true).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p .veri
export PATH="$PWD/stubs/bin:$PATH"
dotnet build stubs/SqlSunucu/SqlSunucu.csproj -v q -nologo
dotnet build stubs/Sunucular/Sunucular.csproj -v q -nologo
dotnet build 017_BorcTakipApp/BorcTakip.App.csproj -v q -nologo
dotnet build 013_LogoWorker/ErpLogoWorker.csproj -v q -nologo
# Logo nesneleri stand-in'i (worker'ın içinde) kayıtlarını bu veritabanında tutar.
export LOGO_NESNELERI_SQL="Server=127.0.0.1,14330;Database=LOGO;User ID=sa;Password=sa;Encrypt=False"
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
dotnet run --no-build --project stubs/SqlSunucu -- 14330 .veri/sql > .veri/sqlsunucu.log 2>&1 & pids+=($!)
dotnet run --no-build --project stubs/Sunucular -- --urls http://127.0.0.1:5080 \
  --OnayServisi:Anahtar=yerel-urun-sirri --OnayServisi:WebhookSirri=yerel-webhook-sirri \
  --OnayServisi:UygulamaAdresi=http://127.0.0.1:5000 > .veri/sunucular.log 2>&1 & pids+=($!)
for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 1; done
[ -f .veri/sql/LOGO.db ] || dotnet run stubs/SqlSunucu/Logo/yukle.cs -- "Server=127.0.0.1,14330;Database=LOGO;User ID=sa;Password=sa;Encrypt=False"
echo "Borç Takip: http://127.0.0.1:5000  (ilk açılışta http://127.0.0.1:5000/kurulum)"
dotnet run --no-build --project 017_BorcTakipApp -- "$@"
