// CalsalorYenidenBaglan panelinin düğmeleri ve durumları. Blazor devre durumunu
// "components-reconnect-state-changed" olayıyla bildirir; panel durum sınıfıyla gösterilir.
(function () {
    var durumlar = ['show', 'retrying', 'failed', 'rejected', 'paused', 'resume-failed'];
    var yoklama = null;

    function panel() { return document.getElementById('components-reconnect-modal'); }

    function goster(durum) {
        var p = panel();
        if (!p) return;
        durumlar.forEach(function (d) { p.classList.remove('components-reconnect-' + d); });
        if (durum && durum !== 'hide') p.classList.add('components-reconnect-' + durum);
    }

    // Sunucu yeniden yanıt verdiğinde sayfa yenilenir.
    function sunucuyuBekle() {
        if (yoklama) return;
        yoklama = setInterval(function () {
            fetch(location.href, { method: 'HEAD', cache: 'no-store' })
                .then(function (r) { if (r.ok) location.reload(); })
                .catch(function () { });
        }, 5000);
    }

    function durumDegisti(e) {
        var d = e.detail && e.detail.state;
        if (d === 'rejected') { location.reload(); return; }
        goster(d);
        if (d === 'failed') sunucuyuBekle();
    }

    function bagla() {
        var p = panel();
        if (!p || p._calsalorBagli) return;
        p._calsalorBagli = true;
        p.addEventListener('components-reconnect-state-changed', durumDegisti);
        p.addEventListener('click', function (e) {
            var b = e.target.closest('[data-calsalor-reconnect]');
            if (!b) return;
            var is = b.getAttribute('data-calsalor-reconnect');
            if (is === 'yenile') { location.reload(); return; }
            if (is === 'yeniden') {
                goster('show');
                Blazor.reconnect().then(function (ok) { if (!ok) location.reload(); }, function () { goster('failed'); });
            } else if (is === 'devam') {
                Blazor.resumeCircuit().then(function (ok) { goster(ok ? 'hide' : 'resume-failed'); }, function () { goster('resume-failed'); });
            }
        });
    }

    if (document.readyState === 'loading') document.addEventListener('DOMContentLoaded', bagla);
    else bagla();
})();
