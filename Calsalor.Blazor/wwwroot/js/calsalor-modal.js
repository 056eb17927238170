// CalsalorModal yardımcıları: başlıktan sürükleme, Esc ile kapatma (en son açılan pencere), odak.
(function () {
    var escKayitlari = [];

    document.addEventListener('keydown', function (e) {
        if (e.key !== 'Escape' || escKayitlari.length === 0) return;
        escKayitlari[escKayitlari.length - 1].invokeMethodAsync('EscKapat');
    });

    window.calsalorModal = {
        enable: function (el) {
            var bas = el && el.querySelector('.calsalor-modal-head');
            if (!bas || el._calsalorSurukle) return;
            el._calsalorSurukle = true;
            bas.addEventListener('mousedown', function (e) {
                if (e.button !== 0 || e.target.closest('button') || el.classList.contains('calsalor-modal--max')) return;
                var r = el.getBoundingClientRect(), dx = e.clientX - r.left, dy = e.clientY - r.top;
                function tasi(m) {
                    el.style.transform = 'none';
                    el.style.left = (m.clientX - dx) + 'px';
                    el.style.top = (m.clientY - dy) + 'px';
                }
                function birak() {
                    document.removeEventListener('mousemove', tasi);
                    document.removeEventListener('mouseup', birak);
                }
                document.addEventListener('mousemove', tasi);
                document.addEventListener('mouseup', birak);
            });
        },
        registerEsc: function (ref) { escKayitlari.push(ref); },
        unregisterEsc: function (ref) {
            escKayitlari = escKayitlari.filter(function (r) { return r._id !== ref._id; });
        },
        // İlk odaklanabilir öğeye, yoksa pencerenin kendisine odaklanır.
        odakla: function (el) {
            if (!el) return false;
            var hedef = el.querySelector('.calsalor-modal-body input, .calsalor-modal-body select, .calsalor-modal-body textarea, .calsalor-modal-body button') || el;
            hedef.focus();
            return true;
        }
    };
})();
