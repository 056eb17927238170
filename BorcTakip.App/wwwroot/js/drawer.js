// Menü çekmecesi ve tema düğmesi (MainLayout ve NavOgesi onclick'leri).
window.calsalorDrawer = (function () {
    var h = document.documentElement;
    function dar() { return window.innerWidth < 992; }
    return {
        /** Geniş ekranda menüyü daraltır/açar (tercih saklanır); dar ekranda çekmeceyi açar/kapatır. */
        toggle: function () {
            var acik = h.getAttribute('data-sidebar') === 'open';
            if (dar()) { h.setAttribute('data-sidebar', acik ? 'closed' : 'open'); return; }
            var yeni = acik ? 'collapsed' : 'open';
            h.setAttribute('data-sidebar', yeni);
            try { localStorage.setItem('calsalor-sidebar', yeni); } catch (e) { }
        },
        /** Perdeye tıklanınca çekmece kapanır. */
        closeOverlay: function () { if (dar()) h.setAttribute('data-sidebar', 'closed'); },
        /** Dar ekranda menüden bir sayfa seçilince çekmece kapanır. */
        onNavClick: function () { if (dar()) h.setAttribute('data-sidebar', 'closed'); },
        /** Açık/koyu tema arasında geçer; seçim saklanır. */
        toggleTheme: function () {
            var t = h.getAttribute('data-bs-theme') === 'dark' ? 'light' : 'dark';
            h.setAttribute('data-bs-theme', t);
            try { localStorage.setItem('calsalor-theme', t); } catch (e) { }
        }
    };
})();
