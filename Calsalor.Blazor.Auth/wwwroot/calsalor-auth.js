// Kimlik sayfalarının betiği: tema düğmesi (data-calsalor-tema-degistir) ve parola göster düğmesi
// (data-calsalor-parola-goster="kutu-id"). Tema <html data-bs-theme> ile localStorage 'calsalor-theme' içinde tutulur.
(function () {
    document.addEventListener('click', function (e) {
        var tema = e.target.closest('[data-calsalor-tema-degistir]');
        if (tema) {
            var h = document.documentElement;
            var yeni = h.getAttribute('data-bs-theme') === 'dark' ? 'light' : 'dark';
            h.setAttribute('data-bs-theme', yeni);
            try { localStorage.setItem('calsalor-theme', yeni); } catch (_) { }
            return;
        }
        var goster = e.target.closest('[data-calsalor-parola-goster]');
        if (goster) {
            var kutu = document.getElementById(goster.getAttribute('data-calsalor-parola-goster'));
            if (!kutu) return;
            var acik = kutu.type === 'password';
            kutu.type = acik ? 'text' : 'password';
            goster.setAttribute('aria-pressed', acik ? 'true' : 'false');
        }
    });
})();
