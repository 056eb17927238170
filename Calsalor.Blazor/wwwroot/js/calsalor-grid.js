// CalsalorGrid yardımcıları: kolon genişlikleri, dış tıklamayla menü kapatma, sıralamayı hatırlama,
// seçili satıra kaydırma, yazdırma ve Excel indirme.
(function () {
    var POP = '.calsalor-grid-pop,[data-calsalor-pop],.flatpickr-calendar';

    function basliklar(table) {
        return table && table.tHead && table.tHead.rows.length
            ? Array.prototype.slice.call(table.tHead.rows[0].cells) : [];
    }

    window.calsalorGrid = {
        // Başlık hücreleri elle genişletilebilir olur (her çizimde çağrılır; yeni kolonlar da katılır).
        enable: function (table, key) {
            if (!table) return;
            table.dataset.gridKey = key;
            basliklar(table).forEach(function (th) { th.classList.add('calsalor-resizable'); });
        },
        popDismiss: function (table, ref) {
            if (!table || table._calsalorPop) return;
            var kapat = function (e) {
                if (e.type === 'keydown' ? e.key !== 'Escape' : (e.target.closest && e.target.closest(POP))) return;
                ref.invokeMethodAsync('ClosePopups');
            };
            table._calsalorPop = kapat;
            document.addEventListener('mousedown', kapat, true);
            document.addEventListener('keydown', kapat, true);
        },
        popDismissCleanup: function (table) {
            if (!table || !table._calsalorPop) return;
            document.removeEventListener('mousedown', table._calsalorPop, true);
            document.removeEventListener('keydown', table._calsalorPop, true);
            delete table._calsalorPop;
        },
        sortSave: function (key, json) {
            try {
                if (json == null) localStorage.removeItem('calsalor-grid-sort:' + key);
                else localStorage.setItem('calsalor-grid-sort:' + key, json);
            } catch (e) { }
        },
        sortLoad: function (key) {
            try { return localStorage.getItem('calsalor-grid-sort:' + key); } catch (e) { return null; }
        },
        widths: function (table) {
            var r = {};
            basliklar(table).forEach(function (th) {
                if (th.dataset.col) r[th.dataset.col] = th.style.width || (th.offsetWidth + 'px');
            });
            return r;
        },
        applyWidths: function (table, key, widths) {
            widths = widths || {};
            basliklar(table).forEach(function (th) {
                th.style.width = widths[th.dataset.col] || '';
            });
        },
        scrollToRow: function (table, index, rowPx) {
            var kap = table && table.closest('.calsalor-grid-scroll');
            if (kap) kap.scrollTop = Math.max(0, index * rowPx - kap.clientHeight / 2);
        },
        // Tabloyu kendi stilleriyle yeni pencerede yazdırır; pencere açılamazsa hata atar (çağıran window.print'e düşer).
        print: function (table) {
            var w = window.open('', '_blank');
            if (!w) throw new Error('popup');
            var stiller = Array.prototype.map.call(document.querySelectorAll('link[rel=stylesheet]'),
                function (l) { return '<link rel="stylesheet" href="' + l.href + '">'; }).join('');
            w.document.write('<!DOCTYPE html><html><head><meta charset="utf-8"><title>' + document.title + '</title>' + stiller +
                '</head><body>' + table.outerHTML + '</body></html>');
            w.document.close();
            w.onload = function () { w.print(); w.close(); };
        }
    };

    window.calsalorDownload = function (name, mime, b64) {
        var ikili = atob(b64), dizi = new Uint8Array(ikili.length);
        for (var i = 0; i < ikili.length; i++) dizi[i] = ikili.charCodeAt(i);
        var url = URL.createObjectURL(new Blob([dizi], { type: mime }));
        var a = document.createElement('a');
        a.href = url; a.download = name;
        document.body.appendChild(a); a.click(); a.remove();
        setTimeout(function () { URL.revokeObjectURL(url); }, 1000);
    };
})();
