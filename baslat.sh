#!/usr/bin/env bash
# Uygulamayı yerel stand-in'lerle başlatır: SQL stand-in'i (127.0.0.1:14330, Logo örnek firması LOGO
# veritabanında), dış servisler (stubs/Sunucular, 127.0.0.1:5080) ve uygulama (http://127.0.0.1:5000).
# Logo aracı (013) derlenir; Logo nesnelerinin stand-in'i aynı örnek veritabanını kullanır. Windows
# araçlarının betikleri (stubs/bin) PATH'e eklenir. Veriler .veri/ altında kalır. Ctrl+C hepsini kapatır.
# Ek argümanlar uygulamaya geçer (ör. --Demo:Enabled=true).
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p .veri
export PATH="$PWD/stubs/bin:$PATH"
for p in stubs/SqlSunucu/SqlSunucu.csproj stubs/Sunucular/Sunucular.csproj ErpLogoWorker/ErpLogoWorker.csproj BorcTakip.App/BorcTakip.App.csproj; do
  dotnet build "$p" -v q -nologo
done
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
stubs/SqlSunucu/bin/Debug/net10.0/SqlSunucu 14330 .veri/sql > .veri/sqlsunucu.log 2>&1 & pids+=($!)
(cd stubs/Sunucular && exec bin/Debug/net10.0/Sunucular --urls http://127.0.0.1:5080 \
  --OnayServisi:Anahtar=yerel-urun-sirri --OnayServisi:WebhookSirri=yerel-webhook-sirri \
  --OnayServisi:UygulamaAdresi=http://127.0.0.1:5000) > .veri/sunucular.log 2>&1 & pids+=($!)
for _ in $(seq 60); do (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 1; done
logo="Server=127.0.0.1,14330;Database=LOGO;User ID=sa;Password=sa;Encrypt=False"
[ -f .veri/sql/LOGO.db ] || dotnet run stubs/SqlSunucu/Logo/yukle.cs -- "$logo"
export LOGO_NESNELERI_SQL="$logo" Logo__LogoSqlConnectionString="$logo" Logging__WorkerDirectory="$PWD/.veri/worker"
echo "Borç Takip: http://127.0.0.1:5000  (ilk açılışta http://127.0.0.1:5000/kurulum)"
echo "Logo aracı (Ayarlar > Logo > Gelişmiş): $PWD/ErpLogoWorker/bin/Debug/net10.0/ErpLogoWorker"
dotnet run --no-build --project BorcTakip.App -- "$@"
